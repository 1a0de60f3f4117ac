// Stand-in for the engine's player: runs the game's frames and the script commands that drive it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace UnityPlayer
{
    /// <summary>A script command that cannot be done (no such text to click, an expected text missing).</summary>
    public sealed class ScriptException : Exception
    {
        public ScriptException(string message) : base(message) { }
    }

    /// <summary>
    /// Does the engine's part and no more: points the game at its data folder (and, for a development
    /// build, at a server), loads the presentation, calls its start-up methods and runs frames of 1/60 s
    /// of virtual time, with input from script commands (see Run).
    /// </summary>
    public sealed class Player
    {
        public const string GameAssembly = "TankTyrant.Presentation";
        public const float FrameSeconds = 1f / 60f;

        private readonly TextWriter _out;

        /// <summary>Set by the quit command or by the game's Application.Quit; no frame runs after it.</summary>
        public bool Ended { get; private set; }

        public Player(string dataDir, string serverUrl, TextWriter output)
        {
            _out = output;
            var data = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(data);
            Application.SetPersistentDataPath(data);
            if (serverUrl != null)
            {
                // The saved address counts only in a development build (GameSettings.ServerUrl).
                Debug.isDebugBuild = true;
                PlayerPrefs.SetString("tt.server", serverUrl);
                PlayerPrefs.Save();
            }
        }

        public void Boot() => EngineHost.Boot(Assembly.Load(GameAssembly));

        public IReadOnlyList<DrawnText> Screen => ImguiHost.LastRepaint;

        /// <summary>
        /// Runs frames for that many seconds of virtual time, stopping if the game quits or, with a text,
        /// once the text is on the screen (a turn or a result whose moment the match's seed decides).
        /// </summary>
        public void Wait(float seconds, string until = null)
        {
            int frames = Mathf.RoundToInt(seconds / FrameSeconds);
            for (int i = 0; i < frames && !Ended && (until == null || Find(until) == null); i++) Frame();
        }

        public void Frame()
        {
            if (Ended) return;
            EngineHost.Frame(FrameSeconds);
            if (Application.QuitRequested) Quit();
            // A web request answers in real time, which virtual frames would otherwise outrun: while
            // one is in flight, frames take their real length, as the engine's do.
            else if (EngineHost.AwaitingOperation) Thread.Sleep(TimeSpan.FromSeconds(FrameSeconds));
        }

        /// <summary>
        /// Runs frames until one of the texts ("A|B") is on the screen ("!A": until it is gone), and fails
        /// after that many seconds of real time: what comes from another player or the server arrives in
        /// real time.
        /// </summary>
        public void Until(string texts, float seconds)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            bool gone = texts.StartsWith("!");
            while (!Ended && (FindAny(texts.TrimStart('!')) != null) == gone)
            {
                if (clock.Elapsed.TotalSeconds > seconds) throw new ScriptException("until: no text \"" + texts + "\" on the screen after " + seconds + " s");
                Frame();
            }
        }

        /// <summary>OnApplicationQuit and the objects' OnDestroy, then PlayerPrefs are written, as the engine does on quit.</summary>
        public void Quit()
        {
            if (Ended) return;
            Ended = true;
            EngineHost.Quit();
            PlayerPrefs.Save();
        }

        /// <summary>
        /// One script line: wait S [TEXT] | until TEXT S | click TEXT | clickat X Y | wheel X Y LINES | type TEXT | key NAME | hold NAME S |
        /// pad NAME [down|up] | stick X Y S [right] | pause [up] | copy TEXT | screen | expect TEXT | quit. Blank lines and lines starting with # are skipped.
        /// </summary>
        public void Run(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return;
            int space = line.IndexOf(' ');
            string command = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            string[] a = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (command)
            {
                case "wait": Wait(Number(a, 0), a.Length > 1 ? rest.Substring(rest.IndexOf(' ') + 1).Trim() : null); break;
                case "until":
                    int cut = rest.LastIndexOf(' ');
                    if (cut < 0) throw new ScriptException("until: TEXT S");
                    Until(rest.Substring(0, cut), Number(new[] { rest.Substring(cut + 1) }, 0));
                    break;
                case "click":
                    var target = FindAny(rest) ?? throw new ScriptException("click: no text \"" + rest + "\" on the screen");
                    ClickAt(target.Rect.center.x, target.Rect.center.y);
                    break;
                case "clickat": ClickAt(Number(a, 0), Number(a, 1)); break;
                case "wheel":
                    EngineHost.MoveMouse(Number(a, 0), Number(a, 1));
                    EngineHost.Wheel(Number(a, 2));
                    Frame();
                    break;
                case "type":
                    EngineHost.Type(rest);
                    Frame();
                    break;
                case "key":
                    EngineHost.KeyboardKey(rest, true);
                    Frame();
                    EngineHost.KeyboardKey(rest, false);
                    Frame();
                    break;
                case "hold":
                    float held = Number(a, 1);
                    EngineHost.KeyboardKey(a[0], true);
                    Wait(held);
                    EngineHost.KeyboardKey(a[0], false);
                    Frame();
                    break;
                case "pad":
                    // "pad NAME down" / "pad NAME up" keep a button held across other commands.
                    if (a.Length < 2 || a[1] != "up") { EngineHost.PadButton(a[0], true); Frame(); }
                    if (a.Length < 2 || a[1] != "down") { EngineHost.PadButton(a[0], false); Frame(); }
                    break;
                case "stick":
                    bool right = a.Length > 3 && a[3] == "right";
                    EngineHost.Stick(Number(a, 0), Number(a, 1), right);
                    Wait(Number(a, 2));
                    EngineHost.Stick(0f, 0f, right);
                    Frame();
                    break;
                case "pause":
                    // "pause" sends the app to the background (a phone's home button); "pause up" brings it back.
                    // As the engine does, the window loses its focus before the pause and gets it back after.
                    bool away = a.Length < 1 || a[0] != "up";
                    if (away) EngineHost.Focus(false);
                    EngineHost.Pause(away);
                    if (!away) EngineHost.Focus(true);
                    Frame();
                    break;
                case "copy": GUIUtility.systemCopyBuffer = rest; break;
                case "screen": PrintScreen(); break;
                case "expect":
                    if (Find(rest) == null) throw new ScriptException("expect: no text \"" + rest + "\" on the screen");
                    break;
                case "quit": Quit(); break;
                default: throw new ScriptException("unknown command: " + line);
            }
        }

        /// <summary>The text drawn in the last repaint: the exact text first, then the first text containing it.</summary>
        public DrawnText? Find(string text)
        {
            foreach (var t in Screen) if (t.Text == text) return t;
            foreach (var t in Screen) if (t.Text.Contains(text)) return t;
            return null;
        }

        /// <summary>The first of the texts ("A|B") that is on the screen.</summary>
        public DrawnText? FindAny(string texts) => texts.Split('|').Select(Find).FirstOrDefault(t => t != null);

        public void PrintScreen()
        {
            foreach (var t in Screen)
            {
                var r = t.Rect;
                _out.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0,6:0} {1,6:0} {2,6:0} {3,6:0} {4} {5}",
                    r.x, r.y, r.width, r.height, t.IsControl ? "[control]" : "", t.Text.Replace("\r", "").Replace("\n", " / ")));
            }
        }

        /// <summary>Presses in one frame and releases in the next, at a point in GUI space (from the top left).</summary>
        private void ClickAt(float x, float y)
        {
            EngineHost.MoveMouse(x, y);
            EngineHost.MouseButton(0, true);
            Frame();
            EngineHost.MouseButton(0, false);
            Frame();
        }

        private static float Number(string[] args, int index)
        {
            if (index >= args.Length || !float.TryParse(args[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                throw new ScriptException("a number is missing");
            return value;
        }
    }
}
