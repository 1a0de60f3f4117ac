using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;

namespace TankTyrant.Presentation.Platform
{
    /// <summary>Makes the Linux desktop know where tanktyrant:// belongs.</summary>
    /// <remarks>
    /// The desktop only finds a handler in XDG_DATA_HOME/applications, so a Linux launch writes
    /// one there, pointing at the running binary, and makes it the default for
    /// x-scheme-handler/tanktyrant. A file that already says exactly this is left alone.
    /// Without the binary on disk, nothing is touched.
    /// </remarks>
    public static class LinuxUrlHandler
    {
        /// <summary>
        /// The desktop file's name is also what xdg-mime is told to make the default, so the two
        /// must stay the same.
        /// </summary>
        private const string DesktopFile = "tanktyrant-url.desktop";

        // What xdg-mime writes into mimeapps.list, so reading it back needs the name that file
        // actually uses rather than the scheme.
        private const string MimeType = "x-scheme-handler/tanktyrant";

        /// <summary>Once per run, from the menu boot. Never throws: nothing here may block a launch.</summary>
        public static void EnsureRegistered()
        {
            // Other platforms return before any file or process work is done.
            if (UnityEngine.Application.platform != RuntimePlatform.LinuxPlayer) return;
            try
            {
                // argv[0] is assumed to hold the binary's path. A relative path or a missing file
                // means the code leaves without writing.
                string exe = Environment.GetCommandLineArgs()[0];
                // Only the game's own file may ever be written, and only as an argument.
                if (!Path.IsPathRooted(exe) || !File.Exists(exe) || exe.IndexOfAny(new[] { '"', '\n', '\r', '%', '`', '$', '\\' }) >= 0)
                    return;

                string home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                // An unset or empty XDG_DATA_HOME falls back to the default of ~/.local/share.
                if (string.IsNullOrEmpty(home))
                    home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
                string dir = Path.Combine(home, "applications");
                string file = Path.Combine(dir, DesktopFile);

                // The text is built whole so that it can be compared byte for byte with the file
                // already on disk.
                string want =
                    "[Desktop Entry]\n" +
                    "Type=Application\n" +
                    "Name=Tank Tyrant\n" +
                    "NoDisplay=true\n" +
                    // Exec takes the binary and the argument quoted, so a path with spaces in it is
                    // still one argument rather than two.
                    "Exec=\"" + exe + "\" %u\n" +
                    "MimeType=" + MimeType + ";\n";

                // Identical content skips both the write and the xdg-mime call, so running this
                // again on every launch does nothing.
                if (File.Exists(file) && File.ReadAllText(file) == want) return;

                Directory.CreateDirectory(dir);
                File.WriteAllText(file, want);
                // This is started and then left to run; the code never waits for it and never
                // reads its exit code. A missing xdg-mime throws, and the catch below logs it.
                var psi = new ProcessStartInfo("xdg-mime", "default " + DesktopFile + " " + MimeType);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                using (Process.Start(psi)) { }
            }
            catch (Exception e)
            {
                // The message is logged at info level because a failure here leaves the game fully
                // playable.
                UnityEngine.Debug.Log("App link not registered: " + e.Message);
            }
        }
    }
}
