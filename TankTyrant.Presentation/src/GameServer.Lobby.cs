/*
 * Steam sign-in and purchases, then streamer lobbies for the signed-in pilot. SteamLogin gets a
 * ticket from SteamService and posts it, sending credentials only when the device is already
 * registered. A device without an account adopts the returned one, then reconnects, refreshes its
 * details and starts cloud sync. Most streamer actions go through Act, which posts and then
 * reloads /api/streamers/me into Streamer, so the caller's callback fires only after that reload.
 * Lobby errors pass through LobbyError, and ParseMe and Info turn placeholder objects that
 * JsonUtility leaves behind into null.
 */
using System;
using System.Collections.Generic;
using TankTyrant.Meta;
using UnityEngine;
using UnityEngine.Networking;
using TankTyrant.Presentation.Platform;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class GameServer
    {
        // --- STEAM ----------------------------------------------------

        [Serializable] sealed class SteamLoginBody { public string ticket; }
        /// <summary>
        /// The answer is read for the account credentials and the name; linked is not read here.
        /// </summary>
        [Serializable] sealed class SteamLoginAnswer { public string playerId, secret, name; public bool linked; }
        /// <summary>
        /// The order id is sent as a decimal string made from the ulong that SteamFinalize
        /// receives.
        /// </summary>
        [Serializable] sealed class SteamOrderBody { public string orderId; }
        [Serializable]
        sealed class SteamOrderAnswer { public string orderId; public long units; }

        /// <summary>
        /// Signs in with Steam. A device without an account takes the one keyed to this Steam ID;
        /// a device that already holds an account keeps it.
        /// </summary>
        public static void SteamLogin(PlayerProfile p, Action<string> done)
        {
            // Without Steam nothing is sent and the callback gets steam_off.
            if (!SteamService.Available)
            {
                done("steam_off");
                return;
            }
            SteamService.RequestServerTicket(ticket =>
            {
                // A missing ticket stops here with steam_ticket, before any request.
                if (ticket == null)
                {
                    done("steam_ticket");
                    return;
                }
                // Taken before the request, so the answer is judged by the state at send time; it
                // also decides whether credentials go along.
                bool registered = Registered(p);
                Send("POST", "/api/steam/login", JsonUtility.ToJson(new SteamLoginBody { ticket = ticket }),
                     registered ? p : null, (ok, json) =>
                     {
                         if (!ok)
                         {
                             done(ErrorKey(json));
                             return;
                         }
                         var answer = JsonUtility.FromJson<SteamLoginAnswer>(json);
                         // Only an unregistered device adopts the account, and only if the answer
                         // has a secret; a registered device keeps its own and just gets success.
                         if (!registered && !string.IsNullOrEmpty(answer.secret))
                         {
                             p.ServerPlayerId = answer.playerId;
                             p.ServerSecret = answer.secret;
                             if (!string.IsNullOrEmpty(answer.name)) p.PlayerName = answer.name;
                             p.NameRejected = false;
                             // The credentials are saved before the reconnect and the follow-up
                             // calls; CloudStart needs Registered to hold, which it now does.
                             ProfileStore.Save(p);
                             // Reconnect so the online connection belongs to the account just signed in.
                             OnlineHub.Reconnect();
                             RefreshMe(p, _ => { });
                             CloudStart(p);
                         }
                         done(null);
                     });
            });
        }

        /// <summary>Starts a Steam purchase of a pack; Steam's overlay takes it from there.</summary>
        public static void SteamCheckout(PlayerProfile p, int pack, Action<string> done)
        {
            // Success only means the purchase was opened on the server; the wallet is not touched
            // until SteamFinalize.
            Send("POST", "/api/steam/purchase/init", JsonUtility.ToJson(new PackBody { pack = pack }), p,
                 (ok, json) => done(ok ? null : ErrorKey(json)));
        }

        /// <summary>Finalises what Steam's overlay approved, then syncs the wallet again.</summary>
        public static void SteamFinalize(PlayerProfile p, ulong orderId, Action<string> done)
        {
            // The wallet is resynced only on success; SyncWallet then loads or imports it.
            Send("POST", "/api/steam/purchase/finalize",
                 JsonUtility.ToJson(new SteamOrderBody { orderId = orderId.ToString() }), p,
                 (ok, json) =>
                 {
                     if (ok) SyncWallet(p);
                     string error = ok ? null : ErrorKey(json);
                     // Only these two refusals are kept in PurchaseRefused; a later success does
                     // not clear it here.
                     if (error == "purchase_limit" || error == "purchase_failed")
                     {
                         PurchaseRefused = error;
                     }
                     done(error);
                 });
        }

        // --- STREAMERS ------------------------------------------------

        [Serializable]
        public sealed class LobbyPlace { public string state; public int place; public int team = -1; }

        /// <summary>
        /// Lobby state as the server reports it; Info nulls me when the pilot holds no place.
        /// </summary>
        [Serializable]
        public sealed class StreamerLobbyInfo
        {
            public string code, link, platform, channelName, kind, joinMode, version, status;
            /// <summary>
            /// OpenLobby always asks for maxPlayers of twice the team size.
            /// </summary>
            public int teamSize, maxPlayers, waiting, picked;
            public bool isHost, hostPlays, showChannel, runs;
            public int spectatorDelay;
            public LobbyPlace me;
        }

        [Serializable] sealed class InviteAnswer { public string code; }

        [Serializable]
        public sealed class Helper { public string playerId, name; }

        /// <summary>
        /// A linked streaming account; delegates lists the helpers added with AddHelper.
        /// </summary>
        [Serializable]
        public sealed class Channel
        {
            public long channel;
            public string platform, login, displayName, invite;
            public bool approved;
            public List<Helper> delegates = new List<Helper>();
        }

        /// <summary>
        /// Result of /api/streamers/me; ParseMe nulls lobby when it has no code, so a null lobby
        /// means the pilot runs none.
        /// </summary>
        [Serializable]
        public sealed class StreamerMe
        {
            public StreamerLobbyInfo lobby;
            public bool mega;
            public List<Channel> accounts = new List<Channel>();
            public List<Channel> delegated = new List<Channel>();
            public List<string> platforms = new List<string>();
        }

        [Serializable] sealed class InviteLinkAnswer { public string invite; }

        /// <summary>
        /// Body for OpenLobby, which fixes kind to pvp and joinMode to queue.
        /// </summary>
        [Serializable]
        sealed class LobbyBody
        {
            public long channel;
            public string kind, joinMode, version;
            public int teamSize, maxPlayers;
            public bool hostPlays, showChannel;
        }

        [Serializable] sealed class PlaysBody { public bool plays; }
        [Serializable] sealed class ShowBody { public bool showChannel; }
        [Serializable] sealed class HelperBody { public string platform, friendId, playerId; }
        /// <summary>
        /// SetShowChannel and SetSpectatorDelay post to the same settings path, each with a body
        /// holding only its own setting.
        /// </summary>
        [Serializable] sealed class DelayBody { public int spectatorDelay; }
        [Serializable] sealed class KindBody { public string kind; }

        /// <summary>
        /// team stays -1 unless the pilot has been picked; LobbyQueue forces it back to -1 for
        /// every other state.
        /// </summary>
        [Serializable]
        public sealed class QueuedPlayer { public string playerId, name, state; public int team = -1; }

        [Serializable]
        sealed class QueueAnswer { public List<QueuedPlayer> players = new List<QueuedPlayer>(); }

        /// <summary>True once the server has answered the streamer endpoints.</summary>
        public static bool StreamersEnabled { get; private set; }

        /// <summary>What the signed-in pilot owns: channels, their lobby, and the lobbies they help with.</summary>
        public static StreamerMe Streamer { get; private set; }

        /// <summary>Asks whether the server offers streamer lobbies, and loads the pilot's own.</summary>
        public static void CheckStreamers(PlayerProfile p, Action<bool> done)
        {
            // Any failure, offline included, marks streamers as unavailable, unlike
            // RefreshStreamer.
            Send("GET", "/api/streamers/me", null, p, (ok, json) =>
            {
                StreamersEnabled = ok;
                if (ok)
                {
                    Streamer = ParseMe(json);
                }
                done(ok);
            });
        }

        /// <summary>
        /// Parses /api/streamers/me. A lobby without a code means there is none.
        /// </summary>
        static StreamerMe ParseMe(string json)
        {
            var me = JsonUtility.FromJson<StreamerMe>(json);
            if (me?.lobby != null && string.IsNullOrEmpty(me.lobby.code))
            {
                me.lobby = null;    // JsonUtility cannot null out a class field, so it is read off the code
            }
            return me;
        }

        /// <summary>
        /// A failure keeps the previous Streamer and leaves StreamersEnabled untouched; success
        /// sets both.
        /// </summary>
        public static void RefreshStreamer(PlayerProfile p, Action<string> done)
        {
            Send("GET", "/api/streamers/me", null, p, (ok, json) =>
            {
                if (ok)
                {
                    Streamer = ParseMe(json);
                    StreamersEnabled = true;
                }
                done(ok ? null : LobbyError(json));
            });
        }

        /// <summary>
        /// Starts linking a platform. The server answers with the page the pilot must sign in on;
        /// opening that page is the game's business, not the network layer's.
        /// </summary>
        public static void StartLink(PlayerProfile p, string platform, Action<string, string> done)
        {
            // The platform name is escaped into the path; the callback gets the sign-in page, or
            // null and an error.
            Send("POST", "/api/streamers/link/" + Uri.EscapeDataString(platform), "{}", p, (ok, json) =>
                done(ok ? JsonUtility.FromJson<UrlAnswer>(json)?.url : null, ok ? null : LobbyError(json)));
        }

        /// <summary>
        /// A null body is sent as {}; the callback fires only after the follow-up reload, with that
        /// reload's error if it fails.
        /// </summary>
        static void Act(PlayerProfile p, string path, string body, Action<string> done)
        {
            Send("POST", path, body ?? "{}", p, (ok, json) =>
            {
                if (!ok)
                {
                    done(LobbyError(json));
                    return;
                }
                // The screen is rebuilt from one fresh /me rather than each action guessing at its own aftermath.
                RefreshStreamer(p, done);
            });
        }

        public static void Unlink(PlayerProfile p, string platform, Action<string> done)
        {
            Act(p, "/api/streamers/unlink/" + Uri.EscapeDataString(platform), null, done);
        }

        /// <summary>
        /// For example a team size of 3 gives a lobby of 6 players; the game version goes along
        /// with the request.
        /// </summary>
        public static void OpenLobby(PlayerProfile p, long channel, int teamSize, bool hostPlays, bool showChannel, Action<string> done)
        {
            Act(p, "/api/streamers/lobbies", JsonUtility.ToJson(new LobbyBody
            {
                channel = channel, kind = "pvp", joinMode = "queue", version = GameVersion.Full,
                teamSize = teamSize, maxPlayers = teamSize * 2,
                hostPlays = hostPlays, showChannel = showChannel,
            }), done);
        }

        public static void SetHostPlays(PlayerProfile p, string code, bool plays, Action<string> done)
        {
            Act(p, "/api/streamers/lobbies/" + Uri.EscapeDataString(code) + "/host",
                JsonUtility.ToJson(new PlaysBody { plays = plays }), done);
        }

        public static void SetShowChannel(PlayerProfile p, string code, bool show, Action<string> done)
        {
            Act(p, "/api/streamers/lobbies/" + Uri.EscapeDataString(code) + "/settings",
                JsonUtility.ToJson(new ShowBody { showChannel = show }), done);
        }

        public static void SetSpectatorDelay(PlayerProfile p, string code, int seconds, Action<string> done)
        {
            Act(p, "/api/streamers/lobbies/" + Uri.EscapeDataString(code) + "/settings",
                JsonUtility.ToJson(new DelayBody { spectatorDelay = seconds }), done);
        }

        /// <summary>Chooses pvp or pve.</summary>
        public static void SetLobbyKind(PlayerProfile p, string code, string kind, Action<string> done)
        {
            Act(p, "/api/streamers/lobbies/" + Uri.EscapeDataString(code) + "/kind",
                JsonUtility.ToJson(new KindBody { kind = kind }), done);
        }

        public static void CloseLobby(PlayerProfile p, string code, Action<string> done)
        {
            // Like every action sent through Act, success reloads Streamer, which then has no
            // lobby once the server has dropped it.
            Act(p, "/api/streamers/lobbies/" + Uri.EscapeDataString(code) + "/close", null, done);
        }

        public static void MakeInvite(PlayerProfile p, string platform, Action<string> done)
        {
            // The reload through Act brings back the channel's invite in Streamer.
            Act(p, "/api/streamers/invite/" + Uri.EscapeDataString(platform), null, done);
        }

        public static void RemoveInvite(PlayerProfile p, string platform, Action<string> done)
        {
            Act(p, "/api/streamers/invite/" + Uri.EscapeDataString(platform) + "/remove", null, done);
        }

        /// <summary>
        /// Adding sends the helper's platform friend id, while RemoveHelper names the helper by
        /// player id.
        /// </summary>
        public static void AddHelper(PlayerProfile p, string platform, string friendId, Action<string> done)
        {
            Act(p, "/api/streamers/delegates", JsonUtility.ToJson(
                new HelperBody { platform = platform, friendId = friendId }), done);
        }

        // --- HOSTING --------------------------------------------------

        public static void LobbyQueue(PlayerProfile p, string code, Action<List<QueuedPlayer>, string> done)
        {
            Send("GET", "/api/streamers/lobbies/" + Uri.EscapeDataString(code) + "/queue", null, p, (ok, json) =>
            {
                if (!ok)
                {
                    done(null, LobbyError(json));
                    return;
                }
                // A missing list becomes an empty one, so the callback never gets a null queue on
                // success.
                var queue = JsonUtility.FromJson<QueueAnswer>(json)?.players ?? new List<QueuedPlayer>();
                foreach (var player in queue)
                {
                    // Only picked players keep a team; every other state is shown as unassigned.
                    if (player.state != "picked")
                    {
                        player.team = -1;
                    }
                }
                done(queue, null);
            });
        }

        public static void Pick(PlayerProfile p, string code, string playerId, int team, Action<string> done)
        {
            // Written by hand because a negative team must go out as JSON null, which JsonUtility
            // cannot write for an int; team -1 gives {"playerId":"…","team":null}.
            Send("POST", "/api/streamers/lobbies/" + Uri.EscapeDataString(code) + "/pick",
                 "{\"playerId\":" + Json(playerId) + ",\"team\":" + (team < 0 ? "null" : team.ToString()) + "}", p,
                 (ok, json) => done(ok ? null : LobbyError(json)));
        }

        public static void KickFromLobby(PlayerProfile p, string code, string playerId, bool ban, Action<string> done)
        {
            // ban is written as a JSON literal, and the player id is escaped through Json.
            Send("POST", "/api/streamers/lobbies/" + Uri.EscapeDataString(code) + "/kick",
                 "{\"playerId\":" + Json(playerId) + ",\"ban\":" + (ban ? "true" : "false") + "}", p,
                 (ok, json) => done(ok ? null : LobbyError(json)));
        }

        public static void RemoveHelper(PlayerProfile p, string platform, string playerId, Action<string> done)
        {
            Act(p, "/api/streamers/delegates/remove", JsonUtility.ToJson(
                new HelperBody { platform = platform, playerId = playerId }), done);
        }

        /// <summary>Resolves a delegate invitation into the lobby code it leads to.</summary>
        public static void LobbyOfInvite(PlayerProfile p, string token, Action<string, string> done)
        {
            // The token is escaped into the path; the callback gets the lobby code, or null and an
            // error.
            Send("GET", "/api/streamers/invites/" + Uri.EscapeDataString(token), null, p, (ok, json) =>
                done(ok ? JsonUtility.FromJson<InviteAnswer>(json)?.code : null, ok ? null : LobbyError(json)));
        }

        public static void JoinLobby(PlayerProfile p, string code, Action<StreamerLobbyInfo, string> done)
        {
            // The game version rides in the query string, escaped like the code.
            Send("POST", "/api/streamers/lobbies/" + Uri.EscapeDataString(code) + "/join?version=" + Uri.EscapeDataString(GameVersion.Full),
                 "{}", p, (ok, json) => done(ok ? Info(json) : null, ok ? null : LobbyError(json)));
        }

        public static void LobbyStatus(PlayerProfile p, string code, Action<StreamerLobbyInfo, string> done)
        {
            Send("GET", "/api/streamers/lobbies/" + Uri.EscapeDataString(code), null, p, (ok, json) =>
                done(ok ? Info(json) : null, ok ? null : LobbyError(json)));
        }

        /// <summary>The pilot walking away; the seat goes to someone else.</summary>
        public static void LeaveLobby(PlayerProfile p, string code, Action done = null)
        {
            // The answer is ignored and done runs whether or not the leave succeeded.
            Send("POST", "/api/streamers/lobbies/" + Uri.EscapeDataString(code) + "/leave", "{}", p,
                 (_, _) => done?.Invoke());
        }

        // A place without a state means the pilot holds no place; it is read as null.
        static StreamerLobbyInfo Info(string json)
        {
            // Null when the body cannot be read into a lobby; otherwise me is cleared when its
            // state is empty.
            var info = JsonUtility.FromJson<StreamerLobbyInfo>(json);
            if (info?.me != null && string.IsNullOrEmpty(info.me.state))
            {
                info.me = null;
            }
            return info;
        }

        /// <summary>A generic error from the lobby endpoints is reported as an unknown lobby.</summary>
        static string LobbyError(string json)
        {
            // Only the generic key is rewritten; offline and specific keys pass through unchanged.
            var code = ErrorKey(json);
            return code == "error" ? "lobby_unknown" : code;
        }

        static string Json(string text)
        {
            // Backslashes are doubled before quotes are escaped; in the other order the backslash
            // added to each quote would be doubled too. For example a"b becomes "a\"b", and null
            // becomes "".
            return "\"" + (text ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
