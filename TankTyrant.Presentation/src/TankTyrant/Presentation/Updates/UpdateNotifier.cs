using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using TankTyrant.Presentation.Game;
using UnityEngine;
using UnityEngine.Networking;

namespace TankTyrant.Presentation.Updates {
    /// <summary>
    /// Desktop builds poll an update feed: on Windows the feed the launcher updates from (launcher.json next to the exe),
    /// on Mac and Linux the feed the build updates itself from (SelfUpdateFeed: launcher.json's feedUrl beside the
    /// build when it names one, else the fixed feed).
    /// </summary>
    public sealed class UpdateNotifier : MonoBehaviour
    {
        const string LauncherExe = "TankTyrantLauncher.exe";
        /// <summary>Where a Mac or Linux build looks for a newer build.</summary>
        const string MacFeed = "https://updates.example";
        const float CheckIntervalSeconds = 600f;

        static readonly Regex VersionShape = new Regex(@"^\d{1,3}\.\d{1,3}\.\d{1,3}([-+][0-9A-Za-z.+-]{0,40})?$");
        static readonly Regex ShaShape = new Regex(@"^[0-9a-f]{64}$");

        /// <summary>Mac and Linux builds replace themselves: download the archive, let a helper script wait for us to quit, swap the bundle or folder, reopen.</summary>
        static bool IsMac => UnityEngine.Application.platform == RuntimePlatform.OSXPlayer;
        static bool IsLinux => UnityEngine.Application.platform == RuntimePlatform.LinuxPlayer;
        static bool SelfUpdating => IsMac || IsLinux;

        static bool ShaMatches(string path, string expected)
        {
            // No checksum published: nothing to verify the download against, so it does not match.
            if (string.IsNullOrEmpty(expected)) return false;
            using var sha = SHA256.Create();
            using var stream = File.OpenRead(path);
            var hex = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            return hex.ToLowerInvariant() == expected;
        }

        [Serializable] class LauncherConfig { public string feedUrl; }
        [Serializable] class Feed { public FeedAsset[] Assets; }
        [Serializable] class FeedAsset { public string Version; public string Type; }
        [Serializable] class MacVersion { public string version; public string sha256; }

        string _availableSha;
        string _installDir;
        string _feedUrl;
        string _availableVersion;
        static UpdateNotifier _instance;
        bool _checkNow;
        internal static bool ShotsFake;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create()
        {
            if (UnityEngine.Application.isEditor) return;
            var go = new GameObject("UpdateNotifier");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<UpdateNotifier>();
        }

        void Start()
        {
            _instance = this;
            if (SelfUpdating)
            {
                _feedUrl = SelfUpdateFeed();
                if (string.IsNullOrEmpty(_feedUrl)) { enabled = false; return; }
                StartCoroutine(CheckLoop());
                return;
            }
            _installDir = Path.GetDirectoryName(UnityEngine.Application.dataPath);
            var configFile = Path.Combine(_installDir, "launcher.json");
            // Windows and other launcher-driven builds need launcher.json beside the exe; without
            // it the component disables itself, which also makes CanUpdate false.
            if (!File.Exists(configFile)) { enabled = false; return; } // running from the editor or a dev folder: nothing to update
            var config = JsonUtility.FromJson<LauncherConfig>(File.ReadAllText(configFile));
            _feedUrl = config.feedUrl?.TrimEnd('/');
            if (string.IsNullOrEmpty(_feedUrl)) { enabled = false; return; }
            StartCoroutine(CheckLoop());
        }

        /// <summary>The feed Mac and Linux builds update themselves from: launcher.json's feedUrl beside the
        /// build when it names one (the setting that points a build at another feed), else the fixed feed.</summary>
        static string SelfUpdateFeed()
        {
            var configFile = Path.Combine(Path.GetDirectoryName(UnityEngine.Application.dataPath), "launcher.json");
            string feed = File.Exists(configFile) ? JsonUtility.FromJson<LauncherConfig>(File.ReadAllText(configFile))?.feedUrl?.TrimEnd('/') : null;
            return string.IsNullOrEmpty(feed) ? MacFeed : feed;
        }

        /// <summary>What the Options panel shows next to the version: latest, update found, or that the check failed. Null until the first answer lands.</summary>
        public static string Status { get; private set; }
        /// <summary>True while a check is in flight — drives the panel's button label.</summary>
        public static bool Checking { get; private set; }
        /// <summary>True in a standalone build that runs its own update check — false in the editor or without a feed.</summary>
        public static bool CanUpdate => _instance != null && _instance.enabled;
        /// <summary>True once the check in OnGUI would show "update now" — the match screen reads this instead of reaching into _instance, which is meant to be private.</summary>
        public static bool UpdateAvailable => ShotsFake || (CanUpdate && !string.IsNullOrEmpty(_instance._availableVersion));

        /// <summary>Launch the updater and quit — or, on Mac and Linux, download and swap in place.</summary>
        public static void UpdateNow()
        {
            if (_instance == null || !UpdateAvailable) return;
            // Clearing the dismissal keeps the progress panel drawn while the download runs.
            if (IsMac || IsLinux) { _instance._dismissedVersion = null; _instance.StartCoroutine(IsMac ? _instance.MacUpdate() : _instance.LinuxUpdate()); return; }
            _instance.StartLauncherAndQuit();
        }

        /// <summary>Re-check the feed now instead of waiting out the poll interval — the Options panel calls this.</summary>
        public static void CheckNow()
        {
            if (_instance == null || !_instance.enabled) return;
            _instance._dismissedVersion = null;
            _instance._checkNow = true;
        }

        IEnumerator CheckLoop()
        {
            while (true)
            {
                Checking = true;
                // Mac and Linux fetch their own small feed; other platforms fetch the launcher's
                // Windows release list.
                using (var request = UnityWebRequest.Get(IsMac ? _feedUrl + "/mac.json" : IsLinux ? _feedUrl + "/linux.json" : _feedUrl + "/releases.win.json"))
                {
                    request.timeout = 10;
                    yield return request.SendWebRequest();
                    if (request.result == UnityWebRequest.Result.Success)
                    {
                        var newest = SelfUpdating ? MacNewer(request.downloadHandler.text) : NewestVersionAbove(request.downloadHandler.text, GameVersion.Full);
                        // A check that finds nothing does not clear an update already found.
                        if (newest != null) _availableVersion = newest;
                        Status = newest != null ? GameText.Get("game.update_found", newest.Split('+')[0])
                            : GameText.Get("game.update_latest", GameVersion.Full.Split('+')[0]);
                    }
                    else Status = GameText.Get("game.update_check_failed");
                }
                Checking = false;
                float until = Time.realtimeSinceStartup + CheckIntervalSeconds;
                while (Time.realtimeSinceStartup < until && !_checkNow) yield return null;
                _checkNow = false;
            }
        }

        /// <summary>The Mac and Linux feed is one small file with the newest build's version and the archive's checksum.</summary>
        string MacNewer(string json)
        {
            // The version goes into the helper script, so anything that does not look like a version is refused here.
            var feed = JsonUtility.FromJson<MacVersion>(json);
            string v = feed?.version;
            if (string.IsNullOrEmpty(v) || !VersionShape.IsMatch(v)) return null;
            // Only a strictly newer version is offered, and its checksum is stored alongside it.
            if (SemVer.Compare(v, GameVersion.Full) <= 0) return null;
            string sha = (feed.sha256 ?? "").Trim().ToLowerInvariant();
            // With no valid checksum, ShaMatches later rejects every download, so the update
            // cannot install.
            _availableSha = ShaShape.IsMatch(sha) ? sha : null; // a malformed checksum counts as none
            return v;
        }

        /// <summary>The newest full package in the feed above the current version, or null.</summary>
        static string NewestVersionAbove(string feedJson, string current)
        {
            string best = null;
            foreach (var a in JsonUtility.FromJson<Feed>(feedJson)?.Assets ?? Array.Empty<FeedAsset>())
            {
                // Only full packages count; any other Type in the feed is skipped.
                if (a.Type != "Full") continue;
                if (SemVer.Compare(a.Version, current) <= 0) continue;
                if (best == null || SemVer.Compare(a.Version, best) > 0) best = a.Version;
            }
            return best;
        }

        public static Func<bool> InBattle = () => false;
        string _dismissedVersion;
        // IMGUI on purpose: an OnGUI window is reliably drawn above the match's uGUI canvases.
        void OnGUI()
        {
            // "Later" hides only this version; a newer one found later shows the panel again.
            if (_availableVersion == null || _availableVersion == _dismissedVersion || InBattle()) return;
            GUI.depth = -20; // above the match UI and the title screen alike
            var saved = GUI.matrix;
            GUI.matrix = NeonGui.Matrix;
            float w = NeonGui.Width, h = NeonGui.Height;
            // 16 px margin from the right and bottom, plus 28 px for the version line beneath it.
            var box = new Rect(w - 360 - 16, h - 104 - 16 - 28, 360, 104); // above the version line the title screen shows
            UiKit.Draw(box, "panel");
            UiKit.Text(new Rect(box.x + 16, box.y + 10, 328, 26), GameText.Get("game.update_available", _availableVersion.Split('+')[0]), 16, TextAnchor.MiddleLeft, UiKit.Gold, 0f, font: UiKit.Body);
            float buttonW = (328 - 10) / 2;
            if (_macProgress >= 0)
            {
                // One full-width bar for the whole download-and-restart, labelled with whatever is happening.
                var bar = new Rect(box.x + 16, box.yMax - 46, 328, 22);
                NeonGui.Fill(bar, new Color(0, 0, 0, 0.4f));
                NeonGui.Fill(new Rect(bar.x, bar.y, bar.width * Mathf.Clamp01(_macProgress), bar.height), UiKit.Gold);
                UiKit.Text(bar, _macError ?? GameText.Get("game.update_downloading", Mathf.RoundToInt(_macProgress * 100)), 13, TextAnchor.MiddleCenter, Color.white, 1f, font: UiKit.Body);
            }
            else
            {
                if (UiKit.Button(new Rect(box.x + 16, box.yMax - 54, buttonW, 40), GameText.Get("game.update_now"), UiKit.Kind.Primary, null, 16))
                {
                    if (IsMac) StartCoroutine(MacUpdate());
                    else if (IsLinux) StartCoroutine(LinuxUpdate());
                    else StartLauncherAndQuit();
                }
                if (UiKit.Button(new Rect(box.x + 26 + buttonW, box.yMax - 54, buttonW, 40), GameText.Get("game.update_later"), UiKit.Kind.Plate, null, 16))
                    _dismissedVersion = _availableVersion;
            }
            GUI.matrix = saved;
        }

        /// <summary>
        /// Set to 0 before any download starts, which swaps the buttons for the progress bar and
        /// blocks a second start.
        /// </summary>
        float _macProgress = -1f; // -1: idle; 0..1: downloading
        string _macError;

        IEnumerator MacUpdate()
        {
            _macProgress = 0;
            _macError = null;
            string zip = Path.Combine(UnityEngine.Application.temporaryCachePath, "TankTyrant-mac-arm64.zip");
            // The version in the query string makes each release a distinct URL, so a cached older
            // archive is not served.
            using (var request = UnityWebRequest.Get(_feedUrl + "/TankTyrant-mac-arm64.zip?v=" + Uri.EscapeDataString(_availableVersion ?? "")))
            {
                request.downloadHandler = new DownloadHandlerFile(zip) { removeFileOnAbort = true };
                var op = request.SendWebRequest();
                while (!op.isDone) { _macProgress = request.downloadProgress; yield return null; }
                // On failure the message stays for four seconds, then the buttons come back so the
                // user can retry.
                if (request.result != UnityWebRequest.Result.Success) { _macError = GameText.Get("game.update_failed"); yield return new WaitForSecondsRealtime(4); _macProgress = -1; yield break; }
            }
            _macProgress = 1;
            // A download that does not match the published checksum is thrown away.
            if (!ShaMatches(zip, _availableSha))
            {
                try { File.Delete(zip); } catch (Exception) { }
                _macError = GameText.Get("game.update_failed"); yield return new WaitForSecondsRealtime(4); _macProgress = -1;
            }
            else
            {
            string bundle = Path.GetDirectoryName(UnityEngine.Application.dataPath); // the .app bundle
            // Translocated or not inside an .app: there is nothing to replace in place, so install into ~/Applications instead.
            string target = bundle.Contains("/AppTranslocation/") || !bundle.EndsWith(".app") ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Applications", "Tank Tyrant.app") : bundle;
            string script = Path.Combine(UnityEngine.Application.temporaryCachePath, "tanktyrant-update.sh");
            // The script waits for this process id to exit before removing the running app and
            // copying the new one in.
            File.WriteAllText(script, string.Format(
                 @"#!/bin/bash
# Tank Tyrant updates itself: wait for the game to quit, swap in the new app, open it.
# Every step goes to ~/Library/Logs/TankTyrant-update.log (05-10-2026), so a failed update can be traced.
LOG=""$HOME/Library/Logs/TankTyrant-update.log""
exec >>""$LOG"" 2>&1
echo ""=== $(date) update from {0} to {1}""
PID={2}
ZIP=""{3}""
TARGET=""{4}""
echo ""running from: {5}""
echo ""installing to: $TARGET""
while kill -0 $PID 2>/dev/null; do sleep 0.5; done
TMP=$(mktemp -d)
/usr/bin/unzip -q ""$ZIP"" -d ""$TMP"" || {{ echo ""unzip failed""; exit 1; }}
NEW=$(find ""$TMP"" -maxdepth 2 -name '*.app' -type d | head -1)
[ -n ""$NEW"" ] || {{ echo ""no app in the zip""; exit 1; }}
echo ""downloaded version: $(/usr/bin/defaults read ""$NEW/Contents/Info"" CFBundleShortVersionString 2>/dev/null)""
mkdir -p ""$(dirname ""$TARGET"")""
rm -rf ""$TARGET""
/usr/bin/ditto ""$NEW"" ""$TARGET"" || echo ""copy failed""
/usr/bin/xattr -dr com.apple.quarantine ""$TARGET"" 2>/dev/null
echo ""installed version: $(/usr/bin/defaults read ""$TARGET/Contents/Info"" CFBundleShortVersionString 2>/dev/null)""
rm -rf ""$TMP"" ""$ZIP""
/usr/bin/open ""$TARGET"" && echo ""opened""
",
                GameVersion.Full, _availableVersion, Process.GetCurrentProcess().Id, zip, target, bundle));
            // Tells the user the game will reopen from a new location before quitting.
            if (target != bundle)
            {
                _macError = GameText.Get("game.update_moved");
                yield return new WaitForSecondsRealtime(5);
            }
            Process.Start(new ProcessStartInfo("/bin/bash", "\"" + script + "\"") { UseShellExecute = false, CreateNoWindow = true });
            UnityEngine.Application.Quit();
            }
        }

        IEnumerator LinuxUpdate()
        {
            _macProgress = 0;
            _macError = null;
            string dir = Path.GetDirectoryName(UnityEngine.Application.dataPath); // the folder holding the executable
            // Checked before downloading, so an unwritable install folder fails at once instead of
            // after the download.
            if (!Writable(dir))
            {
                _macError = GameText.Get("game.update_failed");
                yield return new WaitForSecondsRealtime(4);
                _macProgress = -1;
                yield break;
            }
            string tgz = Path.Combine(UnityEngine.Application.temporaryCachePath, "TankTyrant-linux-x64.tar.gz");
            using (var request = UnityWebRequest.Get(_feedUrl + "/TankTyrant-linux-x64.tar.gz?v=" + Uri.EscapeDataString(_availableVersion ?? "")))
            {
                request.downloadHandler = new DownloadHandlerFile(tgz) { removeFileOnAbort = true };
                var op = request.SendWebRequest();
                while (!op.isDone) { _macProgress = request.downloadProgress; yield return null; }
                if (request.result != UnityWebRequest.Result.Success) { _macError = GameText.Get("game.update_failed"); yield return new WaitForSecondsRealtime(4); _macProgress = -1; yield break; }
            }
            _macProgress = 1;
            // Same rule as Mac: a download that does not match the published checksum is thrown away, and the button says so.
            if (!ShaMatches(tgz, _availableSha))
            {
                try { File.Delete(tgz); } catch (Exception) { }
                _macError = GameText.Get("game.update_failed"); yield return new WaitForSecondsRealtime(4); _macProgress = -1;
                yield break;
            }
            string script = Path.Combine(UnityEngine.Application.temporaryCachePath, "tanktyrant-update.sh");
            File.WriteAllText(script, string.Format(
                @"#!/bin/bash
# Tank Tyrant updates itself: wait for the game to quit, unpack the new version over this folder, start it.
PID={0}
TGZ=""{1}""
DIR=""{2}""
while kill -0 $PID 2>/dev/null; do sleep 0.5; done
TMP=$(mktemp -d)
tar -xzf ""$TGZ"" -C ""$TMP"" || exit 1
[ -x ""$TMP/TankTyrant/TankTyrant.x86_64"" ] || exit 1
cp -a ""$TMP/TankTyrant/."" ""$DIR/""
rm -rf ""$TMP"" ""$TGZ""
cd ""$DIR"" && nohup ./TankTyrant.x86_64 >/dev/null 2>&1 &
", Process.GetCurrentProcess().Id, tgz, dir));
            // The game quits right after starting the script, which is waiting on this process id.
            Process.Start(new ProcessStartInfo("/bin/bash", "\"" + script + "\"") { UseShellExecute = false, CreateNoWindow = true });
            UnityEngine.Application.Quit();
        }

        /// <summary>A test write is the only reliable check that the game folder can be replaced.</summary>
        static bool Writable(string dir)
        {
            string probe = Path.Combine(dir, ".tanktyrant-write-test");
            try { File.WriteAllText(probe, ""); File.Delete(probe); return true; }
            catch (Exception) { return false; }
        }

        void StartLauncherAndQuit()
        {
            var launcher = Path.Combine(_installDir, LauncherExe);
            // With no launcher present nothing happens and the game keeps running.
            if (!File.Exists(launcher)) return;
            Process.Start(new ProcessStartInfo(launcher) { WorkingDirectory = _installDir, UseShellExecute = true });
            UnityEngine.Application.Quit();
        }
    }
}
