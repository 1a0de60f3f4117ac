// Stand-in for the engine's player: the command line.
using System;
using System.IO;
using UnityEngine;

namespace UnityPlayer
{
    /// <summary>
    /// dotnet run --project stubs/UnityPlayer -- [--data DIR] [--server URL] [--mobile] [--screen WxH] [SCRIPT] [GAME ARGS…]
    /// The script is a file of commands (Player.Run), or standard input when the first other argument
    /// is no file. The game reads its own arguments from the process's command line.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string data = "playerdata", server = null;
            int i = 0;
            for (; i < args.Length; i++)
            {
                // --mobile: a phone's player (Application.isMobilePlatform), as the game's mobile rules need.
                if (args[i] == "--mobile") Application.SetMobile();
                else if (i + 1 < args.Length && args[i] == "--data") data = args[++i];
                else if (i + 1 < args.Length && args[i] == "--server") server = args[++i];
                // --screen WxH: a display of another size than 1280x800.
                else if (i + 1 < args.Length && args[i] == "--screen")
                {
                    string[] size = args[++i].Split('x');
                    Screen.SetDisplay(int.Parse(size[0]), int.Parse(size[1]));
                }
                else break;
            }
            var script = i < args.Length && File.Exists(args[i]) ? File.OpenText(args[i]) : Console.In;

            var player = new Player(data, server, Console.Out);
            try
            {
                player.Boot();
                string line;
                while (!player.Ended && (line = script.ReadLine()) != null) player.Run(line);
                player.Quit();
                return 0;
            }
            catch (ScriptException e)
            {
                Console.Out.WriteLine(e.Message);
                player.PrintScreen();
                return 1;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                return 1;
            }
        }
    }
}
