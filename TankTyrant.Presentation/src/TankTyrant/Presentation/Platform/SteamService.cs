using System;
using System.Collections.Generic;
using System.IO;
using Steamworks;
using TankTyrant.Meta;
using TankTyrant.Meta.Steam;
using TankTyrant.Presentation.Game;
using UnityEngine;

namespace TankTyrant.Presentation.Platform
{
    /// <summary>The game's whole connection to Steam.</summary>
    /// <remarks>
    /// Whether Steam starts at all is decided from the bundled config, the SteamAppId environment
    /// variable and a steam_appid.txt next to the game. When it does start, this object pumps its
    /// callbacks and shuts it down with the game; everything else asks through the statics here.
    /// </remarks>
    public sealed class SteamService : MonoBehaviour
    {
        private static SteamService _instance;

        /// <summary>
        /// This is false until Init succeeds and is cleared first thing in Shutdown, so every
        /// static below checks it.
        /// </summary>
        public static bool Available { get; private set; }
        public static uint AppId { get; private set; }
        public static string PersonaName { get; private set; }
        public static ulong SteamId { get; private set; }
        /// <summary>Kept alive for as long as Steam is on, so its answers reach us.</summary>
        private Callback<GetTicketForWebApiResponse_t> _ticketAnswer;
        private Callback<MicroTxnAuthorizationResponse_t> _microTxn;
        /// <summary>
        /// The event passes the order ID and whether the order was authorised; only answers for
        /// this app ID are raised.
        /// </summary>
        public static event System.Action<ulong, bool> MicroTxnAnswered;
        private Action<string> _ticketDone;
        private HAuthTicket _ticket = HAuthTicket.Invalid;
        private static SteamAchievementMap _achievements;
        // What was last said about this player, so a frame that changes nothing changes nothing.
        private static readonly Dictionary<string, string> _presence = new Dictionary<string, string>();

        /// <summary>Whether this is the store build. Always false here.</summary>
        public static bool SteamBuild
        {
            // Since this is false, SteamConfig.Decide always sees a non-store build.
            get { return false; }
        }

        /// <summary>Creates the one service object, kept across scenes.</summary>
        public static void Boot()
        {
            // A second call does nothing, so there is only ever one object pumping callbacks.
            if (_instance != null) return;
            var go = new GameObject("Steam");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<SteamService>();
        }

        /// <summary>
        /// A missing config asset is passed on as null, and SteamConfig decides what that means.
        /// </summary>
        private static SteamConfig LoadConfig()
        {
            var asset = Resources.Load<TextAsset>("Steam/steam_config");
            return SteamConfig.Parse(asset != null ? asset.text : null);
        }

        /// <summary>The steam_appid.txt in the working directory, or else the one next to the data
        /// folder. Null if there is none.</summary>
        private static string DevAppIdFile()
        {
            try
            {
                // The bare name is looked up relative to the current working directory.
                if (File.Exists("steam_appid.txt")) return File.ReadAllText("steam_appid.txt");
                // In a player build, dataPath is the _Data folder, so this looks next to it, where
                // the executable is.
                string up = Path.Combine(Path.GetDirectoryName(Application.dataPath) ?? "", "steam_appid.txt");
                return File.Exists(up) ? File.ReadAllText(up) : null;
            }
            catch (Exception) { return null; }
        }

        private void Awake()
        {
            SteamStart start = SteamConfig.Decide(
                LoadConfig(), Environment.GetEnvironmentVariable("SteamAppId"),
                DevAppIdFile(), SteamBuild);
            // When the config says off, Available stays false and no Steam API is touched at all.
            if (!start.On) return;

            // DllCheck verifies the runtime is the build Steamworks.NET was generated against.
            // Packsize verifies struct sizes also: .NET tolerates the wrong size, the native side
            // corrupts memory, and a crash like that names nothing.
            if (!Packsize.Test() || !DllCheck.Test())
            {
                Debug.LogWarning("[Steam] Steamworks binaries do not match; Steam stays off.");
                return;
            }
            try
            {
                // Restart through the store if we were launched outside it; the returned true
                // asks us to quit so Steam can start the real copy.
                if (start.RestartThroughSteam && SteamAPI.RestartAppIfNecessary(new AppId_t(start.AppId)))
                { Application.Quit(); return; }
                // Init can return false without throwing, for example when Steam is not running.
                // That case is handled by the check below.
                Available = SteamAPI.Init();
            }
            catch (DllNotFoundException e)
            {
                Debug.LogWarning("[Steam] steam_api library missing; Steam stays off. " + e.Message);
                Available = false;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Steam] could not start; Steam stays off. " + e.Message);
                Available = false;
            }
            if (!Available) return;

            AppId = start.AppId;
            PersonaName = SteamFriends.GetPersonaName();
            SteamId = SteamUser.GetSteamID().m_SteamID;
            // Callbacks are registered only after Init has succeeded. The fields hold them so they
            // are not collected.
            _ticketAnswer = Callback<GetTicketForWebApiResponse_t>.Create(OnTicket);
            _microTxn = Callback<MicroTxnAuthorizationResponse_t>.Create(OnMicroTxn);
            Debug.Log("[Steam] on as " + PersonaName + " (app " + AppId + (start.Developer ? ", developer" : "") + ")");
        }

        /// <summary>Pump Steam's callbacks.</summary>
        private void Update()
        {
            // Answers to callbacks, such as tickets, arrive only from this pump, so nothing
            // arrives while Steam is off.
            if (Available) SteamAPI.RunCallbacks();
        }

        // === the keyboard =========================================================

        private static bool? _onSteamDeck;

        /// <summary>True when the launch sets SteamDeck=1 or Steam says it runs on a Deck.
        /// Asked once and remembered.</summary>
        public static bool OnSteamDeck
        {
            get
            {
                if (_onSteamDeck.HasValue) return _onSteamDeck.Value;
                bool deck = Environment.GetEnvironmentVariable("SteamDeck") == "1";
                // Steam is only asked when it is up. A throw leaves the environment variable's
                // answer in place.
                if (Available) { try { deck = deck || SteamUtils.IsSteamRunningOnSteamDeck(); } catch (Exception) { } }
                _onSteamDeck = deck;
                return deck;
            }
        }
        /// <summary>The pad layer calls this when a name field gains its cursor, anchored to
        /// that field so the overlay docks below what it would cover.</summary>
        public static void ShowKeyboard(Rect field)
        {
            if (!Available) return;
            try
            {
                // field is in IMGUI pixels (origin top left); the overlay wants display pixels
                // as ints. The single-line box is the one name tags need.
                SteamUtils.ShowFloatingGamepadTextInput(EFloatingGamepadTextInputMode.k_EFloatingGamepadTextInputModeModeSingleLine,
                    Mathf.RoundToInt(field.x), Mathf.RoundToInt(field.y),
                    Mathf.RoundToInt(field.width), Mathf.RoundToInt(field.height));
            }
            catch (Exception e) { Debug.LogWarning("[Steam] keyboard: " + e.Message); }
        }

        // === lifetime and anything else Steam offers the game ======================

        private void OnApplicationQuit() { Shutdown(); }
        private void OnDestroy() { Shutdown(); }
        private static void Shutdown()
        {
            if (!Available) return;
            // Both OnApplicationQuit and OnDestroy call this, and clearing the flag makes the
            // second call do nothing.
            Available = false;     // first, so nothing asks Steam while it goes down
            SteamAPI.Shutdown();
        }

        /// <summary>A web API auth ticket for this player, as one hex string, or null.</summary>
        public static void RequestServerTicket(Action<string> done)
        {
            // Only one request runs at a time. An overlapping call is answered null straight away,
            // not queued.
            if (!Available || _instance == null || _instance._ticketDone != null)
            { done(null); return; }
            _instance._ticketDone = done;
            // Any earlier ticket is cancelled before a new one is asked for, so at most one stays
            // live.
            if (_instance._ticket != HAuthTicket.Invalid) SteamUser.CancelAuthTicket(_instance._ticket);
            _instance._ticket = SteamUser.GetAuthTicketForWebApi("tanktyrant-server");
            // An invalid handle means no callback will ever come, so the caller is answered here
            // and the slot is freed.
            if (_instance._ticket == HAuthTicket.Invalid) { _instance._ticketDone = null; done(null); }
        }

        private void OnTicket(GetTicketForWebApiResponse_t answer)
        {
            // Answers for tickets that have since been cancelled or replaced are ignored.
            if (answer.m_hAuthTicket != _ticket || _ticketDone == null) return;
            // The slot is cleared before the callback is invoked, so the callback can start a new
            // request.
            Action<string> done = _ticketDone; _ticketDone = null;
            done(answer.m_eResult == EResult.k_EResultOK ? SteamTicket.ToHex(answer.m_rgubTicket, answer.m_cubTicket) : null);
        }

        private void OnMicroTxn(MicroTxnAuthorizationResponse_t answer)
        {
            if (answer.m_unAppID == AppId) MicroTxnAnswered?.Invoke(answer.m_ulOrderID, answer.m_bAuthorized != 0);
        }

        /// <summary>Synchronise Steam achievements with this player's progress.</summary>
        /// <remarks>Every achievement the profile has earned that Steam does not show yet is set,
        /// and the stats are stored once if anything changed.</remarks>
        public static void SyncAchievements(PlayerProfile profile)
        {
            if (!Available || profile == null) return;
            if (_achievements == null)
            {
                var asset = Resources.Load<TextAsset>("Steam/achievements");
                // The map is parsed once per run and then kept, even if it came from a missing
                // asset.
                _achievements = SteamAchievementMap.Parse(asset != null ? asset.text : null);
            }
            bool changed = false;
            foreach (string name in _achievements.Earned(profile))
            {
                // An achievement name Steam does not know makes GetAchievement return false, and
                // that entry is skipped.
                if (SteamUserStats.GetAchievement(name, out bool already) && !already)
                    changed |= SteamUserStats.SetAchievement(name);
            }
            if (changed) SteamUserStats.StoreStats();
        }

        /// <summary>What the friends list says about this player, and nothing the game's own
        /// screens do not already show.</summary>
        /// <remarks>Only values that changed are sent, and an empty value is how a key is
        /// withdrawn.</remarks>
        public static void SetPresence(Dictionary<string, string> values)
        {
            if (!Available || values == null) return;
            foreach (var kv in values)
            {
                // A key counts as sent even if the call below fails, so the same value is not sent
                // again.
                if (_presence.TryGetValue(kv.Key, out string was) && was == kv.Value) continue;
                _presence[kv.Key] = kv.Value;
                // An empty value is sent as null, which clears that key on Steam.
                SteamFriends.SetRichPresence(kv.Key, string.IsNullOrEmpty(kv.Value) ? null : kv.Value);
            }
        }
    }
}
