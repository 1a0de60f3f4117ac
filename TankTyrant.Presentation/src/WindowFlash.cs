using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// Flashes the taskbar button of the game via Win32 while the game window does not have focus.
    /// Unity has no cross-platform equivalent (FlashWindow is Windows only), so we only call FlashWindowEx here.
    /// </summary>
    internal static class WindowFlash
    {
        /// <summary>Flashes until the window comes to the foreground, only while our window isn't active. Flags: FLASHW_ALL | FLASHW_TIMERNOFG.</summary>
        public static void Flash()
        {
            // Flashing is skipped while the game has focus.
            if (Application.isFocused) return;
            try
            {
                var info = new FlashInfo
                {
                    hwnd = FindGameWindow(),
                    dwFlags = 0x0000000F,
                    uCount = 0,
                    dwTimeout = 0
                };
                // The size must be set after the struct exists, because Win32 checks cbSize
                // against the layout it expects.
                info.cbSize = (uint)Marshal.SizeOf(info);
                FlashWindowEx(ref info);
            }
            catch (Exception)
            {
                // No flash when there's no window (batchmode, etc.) - the game carries on regardless.
            }
        }

        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FlashInfo info);

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumThreadWindows(uint dwThreadId, EnumWindowsProc lpfn, IntPtr lParam);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        private static IntPtr _foundWindow;

        // Finds the visible top-level window of the calling (main) thread, whether focused or not.
        private static IntPtr FindGameWindow()
        {
            _foundWindow = IntPtr.Zero;
            EnumThreadWindows(GetCurrentThreadId(), OnThreadWindow, IntPtr.Zero);
            return _foundWindow;
        }

        [AOT.MonoPInvokeCallback(typeof(EnumWindowsProc))]
        private static bool OnThreadWindow(IntPtr hWnd, IntPtr lParam)
        {
            if (!IsWindowVisible(hWnd)) return true;
            _foundWindow = hWnd;
            return false;
        }

        /// <summary>
        /// Sequential layout keeps the field order Win32 expects for FLASHWINFO.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FlashInfo
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }
    }
}
