using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;

namespace TankTyrant.Tests
{
    /// <summary>
    /// Runs the game the way a person starts it: the player (stubs/UnityPlayer) in its own process, with a
    /// script, a data folder of its own and its own home, so runs don't share engine or game state.
    /// </summary>
    internal static class GameRun
    {
        public sealed class Result
        {
            public int Exit;
            public string Output;
            public string Errors;
            public override string ToString() => $"exit {Exit}\n{Output}\n{Errors}";
        }

        /// <summary>A fresh data folder (with its own HOME and settings folder beside it).</summary>
        public static string NewData()
        {
            string dir = Path.Combine(Path.GetTempPath(), "tt-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Plays the script (one command a line) in the game with that data folder.</summary>
        public static Result Play(string data, string script, string server = null, params string[] gameArgs)
        {
            using var p = Start(data, script, server, gameArgs);
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            if (!p.WaitForExit(300_000)) p.Kill(true);
            return new Result { Exit = p.ExitCode, Output = output, Errors = err.Result };
        }

        /// <summary>
        /// Starts the game on the script (with none, on the commands the caller writes to its standard input) and
        /// leaves it running; the caller reads its output.
        /// </summary>
        public static Process Start(string data, string script, string server = null, params string[] gameArgs)
        {
            string scriptFile = Path.Combine(data, "script.txt");
            if (script != null) File.WriteAllText(scriptFile, script);
            var psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                WorkingDirectory = data,
            };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "UnityPlayer.dll"));
            psi.ArgumentList.Add("--data");
            psi.ArgumentList.Add(Path.Combine(data, "player"));
            if (server != null)
            {
                psi.ArgumentList.Add("--server");
                psi.ArgumentList.Add(server);
            }
            // The player's own switches (--mobile, --screen WxH) go before the script, the game's arguments after it.
            bool[] own = gameArgs.Select((a, k) => a.StartsWith("--") || (k > 0 && gameArgs[k - 1] == "--screen")).ToArray();
            for (int k = 0; k < gameArgs.Length; k++) if (own[k]) psi.ArgumentList.Add(gameArgs[k]);
            if (script != null) psi.ArgumentList.Add(scriptFile);
            for (int k = 0; k < gameArgs.Length; k++) if (!own[k]) psi.ArgumentList.Add(gameArgs[k]);
            psi.Environment["HOME"] = Path.Combine(data, "home");
            psi.Environment["XDG_CONFIG_HOME"] = Path.Combine(data, "config");
            psi.Environment["XDG_DATA_HOME"] = Path.Combine(data, "share");
            var p = Process.Start(psi);
            if (script != null) p.StandardInput.Close();
            return p;
        }

        /// <summary>The game's saved profile in that data folder.</summary>
        public static string Profile(string data) => File.ReadAllText(Path.Combine(data, "player", "profile.json"));

        /// <summary>Sets saved fields of the pilot in that data folder, as a pilot further along has them.</summary>
        public static void Further(string data, params (string Field, JsonNode Value)[] fields)
        {
            var profile = JsonNode.Parse(Profile(data));
            foreach (var (field, value) in fields) profile[field] = value;
            File.WriteAllText(Path.Combine(data, "player", "profile.json"), profile.ToJsonString());
        }
    }

    /// <summary>The game server's stand-in (stubs/GameServer) on a free loopback port, for one test class.</summary>
    public sealed class ServerRun : IDisposable
    {
        private readonly Process _process;
        public readonly string Url;

        public ServerRun() : this(Array.Empty<string>()) { }

        internal ServerRun(params string[] settings)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port;
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TankTyrant.GameServer.dll"));
            psi.ArgumentList.Add("--urls");
            psi.ArgumentList.Add(Url);
            foreach (string s in settings) psi.ArgumentList.Add(s);
            _process = Process.Start(psi);
            _process.OutputDataReceived += (_, _) => { };
            _process.ErrorDataReceived += (_, _) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            using var http = new HttpClient();
            for (int i = 0; i < 200; i++)
            {
                try
                {
                    if (http.GetAsync(Url + "/api/health").Result.IsSuccessStatusCode) return;
                }
                catch (AggregateException) { }
                Thread.Sleep(100);
            }
            throw new InvalidOperationException("the server stand-in did not start");
        }

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill(true);
            _process.Dispose();
        }
    }
}
