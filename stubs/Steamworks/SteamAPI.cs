// Stand-in for Steam: the API's start, its callback pump and the local user it runs as.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Steamworks
{
    public enum EResult
    {
        k_EResultOK = 1,
    }

    public struct AppId_t
    {
        public uint m_AppId;

        public AppId_t(uint value) { m_AppId = value; }
    }

    /// <summary>The stand-in is the build the game was compiled against, so both checks pass.</summary>
    public static class Packsize
    {
        public static bool Test() => true;
    }

    public static class DllCheck
    {
        public static bool Test() => true;
    }

    /// <summary>
    /// "Steam is running" means a steam_appid.txt in the working folder, as a developer run has.
    /// Without it Init fails and the game goes on as it does without Steam.
    /// </summary>
    public static class SteamAPI
    {
        private const string AppIdFile = "steam_appid.txt";
        /// <summary>Answers wait here until the game pumps them, as Steam's own do.</summary>
        private static readonly Queue<Action> _pending = new Queue<Action>();

        internal static bool Running { get; private set; }
        /// <summary>The one local user: the machine's user name, and an individual account id made from it.</summary>
        internal static string PersonaName { get; private set; }
        internal static ulong SteamId { get; private set; }

        /// <summary>Only a run that Steam did not start asks for a restart; the stand-in starts nothing, so
        /// that is every run without the developer's steam_appid.txt.</summary>
        public static bool RestartAppIfNecessary(AppId_t unOwnAppID) => !File.Exists(AppIdFile);

        public static bool Init()
        {
            if (!File.Exists(AppIdFile)) return false;
            PersonaName = Environment.UserName;
            uint hash = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(PersonaName)) hash = (hash ^ b) * 16777619;
            SteamId = 76561197960265728UL + hash;
            Running = true;
            return true;
        }

        public static void RunCallbacks()
        {
            // Only what was queued before this pump runs now; an answer queued by a handler waits
            // for the next pump.
            for (int n = _pending.Count; n > 0 && Running; n--) _pending.Dequeue()();
        }

        public static void Shutdown()
        {
            Running = false;
            _pending.Clear();
            SteamFriends.Clear();
        }

        internal static void Post<T>(T answer) => _pending.Enqueue(() => Callback<T>.Dispatch(answer));
    }

    /// <summary>A handler for one kind of answer, called from SteamAPI.RunCallbacks.</summary>
    public sealed class Callback<T>
    {
        public delegate void DispatchDelegate(T param);

        private static readonly List<Callback<T>> _registered = new List<Callback<T>>();
        private readonly DispatchDelegate _func;

        private Callback(DispatchDelegate func) { _func = func; }

        public static Callback<T> Create(DispatchDelegate func)
        {
            var callback = new Callback<T>(func);
            _registered.Add(callback);
            return callback;
        }

        internal static void Dispatch(T answer)
        {
            foreach (Callback<T> callback in _registered.ToArray()) callback._func(answer);
        }
    }
}
