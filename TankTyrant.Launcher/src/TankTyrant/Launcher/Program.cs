using System;
using System.Windows.Forms;
using TankTyrant.Meta;

namespace TankTyrant.Launcher
{
    internal static class Program
    {
        /// <summary>
        /// Protocol activation starts the launcher with the tanktyrant:// link as an argument; the
        /// link is left in the pending file, which the game takes at its start.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            ApplicationConfiguration.Initialize();
            JoinRequest? link = JoinLink.FromArgs(args);
            if (link != null) JoinLink.WritePending(link.Value, DateTime.UtcNow);
            Application.Run(new LauncherForm());
        }
    }
}
