// Stand-in for Steam: the user's persona, rich presence and achievements, kept in memory for the run.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamFriends
    {
        private static readonly Dictionary<string, string> _richPresence = new Dictionary<string, string>();

        public static string GetPersonaName() => SteamAPI.Running ? SteamAPI.PersonaName : "";

        /// <summary>A null or empty value withdraws the key. No friends list shows it here, so each change is
        /// written to the log.</summary>
        public static bool SetRichPresence(string pchKey, string pchValue)
        {
            if (!SteamAPI.Running || string.IsNullOrEmpty(pchKey)) return false;
            if (string.IsNullOrEmpty(pchValue)) _richPresence.Remove(pchKey);
            else _richPresence[pchKey] = pchValue;
            Console.Error.WriteLine("[Steam] rich presence " + pchKey + "=" + pchValue);
            return true;
        }

        internal static void Clear() => _richPresence.Clear();
    }

    /// <summary>The app's achievement list lives on Steam's side; here every named achievement exists,
    /// unset until the game sets it, and stays set for the process as Steam keeps it across runs.</summary>
    public static class SteamUserStats
    {
        private static readonly HashSet<string> _achieved = new HashSet<string>();

        public static bool GetAchievement(string pchName, out bool pbAchieved)
        {
            pbAchieved = pchName != null && _achieved.Contains(pchName);
            return SteamAPI.Running && !string.IsNullOrEmpty(pchName);
        }

        /// <summary>No overlay pops up here, so a newly unlocked achievement is written to the log.</summary>
        public static bool SetAchievement(string pchName)
        {
            if (!SteamAPI.Running || string.IsNullOrEmpty(pchName)) return false;
            if (_achieved.Add(pchName)) Console.Error.WriteLine("[Steam] achievement " + pchName);
            return true;
        }

        /// <summary>Memory is the store, so there is nothing further to write.</summary>
        public static bool StoreStats() => SteamAPI.Running;
    }
}
