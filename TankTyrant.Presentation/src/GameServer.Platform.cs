/*
 * Client calls to the game server for feedback, the in-game helper, wallet undo and history,
 * onboarding steps, leaderboard stats and boards, player cards, replays, reports, online counts,
 * and friends and chat. Each method serialises a small body with JsonUtility, calls Send with a
 * path and the profile, and turns the callback's ok flag and JSON into a result plus an error key
 * from ErrorKey, or null when there is no error. Several calls check Registered first and report
 * "offline" or "guest" without sending anything. Step and ReportStats ignore the answer. The
 * online counts, FriendNames and the OnlineHub presence and unread sets are static state,
 * rewritten from server answers.
 */
using System;
using System.Collections.Generic;
using TankTyrant.Meta;
using TankTyrant.Presentation.Platform;
using UnityEngine;
using UnityEngine.Networking;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class GameServer
    {
        // --- FEEDBACK -------------------------------------------------

        /// <summary>
        /// Sends a feedback message (suggestion or bug), with the game version and platform.
        /// </summary>
        public static void SendFeedback(PlayerProfile p, string kind, string text, Action<string> done)
        {
            // An unregistered profile gets "offline" straight away, and no request is made.
            if (!Registered(p))
            {
                done("offline");
                return;
            }
            // A null text is sent as an empty string. The platform comes from FeedbackPlatform, so
            // any unlisted platform reports as "windows".
            var body = new FeedbackBody { kind = kind, text = text ?? "", version = GameVersion.Full,
                                          platform = FeedbackPlatform() };
            // done receives null on success, or otherwise the error key read from the answer.
            Send("POST", "/api/feedback", JsonUtility.ToJson(body), p,
                 (ok, json) => done(ok ? null : ErrorKey(json)));
        }

        // --- ASK ------------------------------------------------------

        [Serializable] sealed class AskBody { public string question, style; }
        /// <summary>
        /// Only the answer text is read from the reply. A reply without it becomes an empty string
        /// below.
        /// </summary>
        [Serializable] sealed class AskAnswer { public string answer; }

        /// <summary>Asks the in-game helper a question; the answer suits the pilot's chosen play style.</summary>
        public static void Ask(PlayerProfile p, string question, Action<string, string, double> done)
        {
            // Guests get a "guest" error and a retry-after of 0, and no request is made.
            if (!Registered(p))
            {
                done(null, "guest", 0);
                return;
            }
            // Noob mode wins over easy mode, so the style sent is "noob" even when both are set.
            string style = p.NoobMode ? "noob" : p.EasyMode ? "casual" : "gamer";
            // LastRetryAfter is read when the callback runs, so it reflects this request's answer.
            // A successful reply with no answer field gives an empty string, not null.
            Send("POST", "/api/ask", JsonUtility.ToJson(new AskBody { question = question, style = style }), p,
                 (ok, json) => done(ok ? JsonUtility.FromJson<AskAnswer>(json)?.answer ?? "" : null,
                                    ok ? null : ErrorKey(json), LastRetryAfter),
                 75);
        }

        // --- WALLET ---------------------------------------------------

        /// <summary>
        /// Gives a purchase back. The server decides whether it can be undone.
        /// </summary>
        public static void UndoBuy(PlayerProfile p, TyriumBuy buy, Action<string> done)
        {
            // As with feedback, an unregistered profile gets "offline" and no request is made.
            if (!Registered(p))
            {
                done("offline");
                return;
            }
            // The server is told the unit count of the purchase, and the reason is always "shop".
            Send("POST", "/api/wallet/undo",
                 JsonUtility.ToJson(new UndoBody { units = buy.Units, reason = "shop" }), p,
                 (ok, json) =>
                 {
                     if (!ok)
                     {
                         done(ErrorKey(json));
                         return;
                     }
                     // Nothing here runs unless the server accepted the undo.
                     var reply = JsonUtility.FromJson<UnitsAnswer>(json);
                     // The purchase is forgotten locally once the server confirms the undo, even
                     // if the reply has no balance in it.
                     Cosmetics.Forget(p, buy);
                     // The local balance is overwritten only when the reply parses. Otherwise it
                     // keeps its old value, while the purchase is still forgotten.
                     if (reply != null)
                     {
                         Tyrium.SetUnits(p, reply.units);
                     }
                     // The forgotten purchase and any new balance are saved together before done
                     // reports success.
                     ProfileStore.Save(p);
                     done(null);
                 });
        }

        /// <summary>The account's wallet history.</summary>
        public static void TyriumHistory(PlayerProfile p, Action<List<HistoryRow>> done)
        {
            // Failure gives null. A successful reply with no rows key gives an empty list, because
            // the field starts as a new list.
            Send("GET", "/api/wallet/history", null, p,
                 (ok, json) => done(ok ? JsonUtility.FromJson<HistoryAnswer>(json)?.rows : null));
        }


        /// <summary>One onboarding step.</summary>
        public static void Step(PlayerProfile p, string step)
        {
            // Unregistered profiles and empty step names are dropped silently.
            if (!Registered(p) || string.IsNullOrEmpty(step))
            {
                return;
            }
            // Every step says which platform this account was on WHEN it happened.
            var body = new StepBody { step = step, platform = StepPlatform(), version = GameVersion.Full };
            // The answer is ignored, so a failed step report is not retried.
            Send("POST", "/api/players/step", JsonUtility.ToJson(body), p, (ok, json) => { });
        }

        /// <summary>
        /// Differs from FeedbackPlatform in two ways: Steam is checked before the OS, and unlisted
        /// platforms report as "pc".
        /// </summary>
        static string StepPlatform()
        {
            // Steam counts as the platform wherever it is available, before the OS is checked.
            if (SteamService.Available) return "steam";
            switch (Application.platform)
            {
                case RuntimePlatform.Android: return "android";
                case RuntimePlatform.IPhonePlayer: return "ios";
                case RuntimePlatform.OSXPlayer: return "mac";
                case RuntimePlatform.LinuxPlayer: return "linux";
                default: return "pc";
            }
        }

        // --- LEADERBOARDS ---------------------------------------------

        /// <summary>Sends the pilot's ranking numbers for the leaderboards.</summary>
        public static void ReportStats(PlayerProfile p)
        {
            if (!Registered(p))
            {
                return;
            }
            // wins is clamped so it never exceeds matches, e.g. 12 won of 10 played is sent as 10.
            // style is 2 for noob, 1 for easy and 0 otherwise, with noob winning, as in Ask.
            var body = new StatsBody
            {
                pve = p.PvERankPoints, pvp = p.PvPRankPoints, ranked = p.RankPoints,
                matches = p.MatchesPlayed, wins = Math.Min(p.MatchesWon, p.MatchesPlayed),
                pveMatches = p.PvEMatches, pvpMatches = p.PvPMatches, rankedMatches = p.RankedMatches,
                style = p.NoobMode ? 2 : p.EasyMode ? 1 : 0,
            };
            // Nothing is done with the answer. A failed report waits for the next call.
            Send("POST", "/api/players/stats", JsonUtility.ToJson(body), p, (ok, json) => { });
        }

        public static void FetchClanBoard(PlayerProfile p, Action<ClanBoard, string> done, bool friendsOnly = false)
        {
            // The friends filter is a query flag. Without it the path has no query string.
            Send("GET", "/api/leaderboard/clans" + (friendsOnly ? "?friends=true" : ""), null, p, (ok, json) =>
                done(ok ? JsonUtility.FromJson<ClanBoard>(json) : null, ok ? null : ErrorKey(json)));
        }

        /// <summary>
        /// realOnly and friendsOnly each add a query flag after mode, so both can be set at once.
        /// </summary>
        public static void FetchLeaderboard(PlayerProfile p, string mode, Action<Board, string> done,
                                            bool realOnly = false, bool friendsOnly = false)
        {
            // mode is added to the query without escaping, so it has to be URL-safe already.
            Send("GET", "/api/leaderboard?mode=" + mode + (realOnly ? "&real=true" : "") + (friendsOnly ? "&friends=true" : ""),
                 null, p, (ok, json) =>
                     done(ok ? JsonUtility.FromJson<Board>(json) : null, ok ? null : ErrorKey(json)));
        }

        public static void FetchPlayerCard(PlayerProfile p, string playerId, Action<PlayerCard, string> done)
        {
            // The id is escaped, unlike in the chat paths. A null id becomes an empty segment.
            Send("GET", "/api/players/" + Uri.EscapeDataString(playerId ?? "") + "/card", null, p, (ok, json) =>
                done(ok ? JsonUtility.FromJson<PlayerCard>(json) : null, ok ? null : ErrorKey(json)));
        }

        // --- REPLAYS AND REPORTS --------------------------------------

        [Serializable] sealed class ReplayBody { public string data, title; }
        [Serializable] sealed class ReplayCode { public string code; }
        [Serializable] sealed class ReplayData { public string data, title; }
        [Serializable] sealed class ReportBody { public string matchId, playerId, reason, note, replay; }

        /// <summary>Uploads a replay and answers with the code others can type to watch it.</summary>
        public static void ShareReplay(PlayerProfile p, ReplayFile file, Action<string, string> done)
        {
            if (!Registered(p))
            {
                done(null, "offline");
                return;
            }
            // The packed replay bytes are Base64-encoded so they can travel as a JSON string.
            var body = new ReplayBody { data = Convert.ToBase64String(file.Pack()), title = file.title };
            Send("POST", "/api/replays", JsonUtility.ToJson(body), p, (ok, json) =>
                done(ok ? JsonUtility.FromJson<ReplayCode>(json)?.code : null, ok ? null : ErrorKey(json)));
        }

        public static void FetchReplay(PlayerProfile p, string code, Action<ReplayFile, string> done)
        {
            // Codes are trimmed and upper-cased, and the "TT-" prefix is removed, so a pasted
            // "tt-ab12" is looked up as "AB12".
            Send("GET", "/api/replays/" + Uri.EscapeDataString((code ?? "").Trim().ToUpperInvariant().Replace("TT-", "")),
                 null, p, (ok, json) =>
                 {
                     if (!ok)
                     {
                         done(null, ErrorKey(json));
                         return;
                     }
                     // A missing data field, or an Unpack that returns null, ends as "replay_bad"
                     // with no replay.
                     var data = JsonUtility.FromJson<ReplayData>(json);
                     ReplayFile replay = data != null && data.data != null
                         ? ReplayFile.Unpack(Convert.FromBase64String(data.data)) : null;
                     done(replay, replay == null ? "replay_bad" : null);
                 });
        }

        public static void SendReport(PlayerProfile p, string matchId, string playerId, string reason, string note,
                                      string replay, Action<string> done)
        {
            if (!Registered(p))
            {
                done("offline");
                return;
            }
            var body = new ReportBody { matchId = matchId, playerId = playerId, reason = reason,
                                        note = note ?? "", replay = replay ?? "" };
            Send("POST", "/api/reports", JsonUtility.ToJson(body), p, (ok, json) => done(ok ? null : ErrorKey(json)));
        }

        // --- ONLINE COUNT ---------------------------------------------

        [Serializable]
        sealed class OnlineCountBody
        {
            /// <summary>
            /// The -1 defaults mark inGame and queue as unknown when the server omits those keys.
            /// </summary>
            public int online, ai;
            public int inGame = -1;
            public int queue = -1;
        }

        /// <summary>
        /// The AI count starts at 0, while the other counts start at -1, meaning unknown until the
        /// first answer.
        /// </summary>
        public static int AiOnlineCount { get; private set; }
        public static int OnlineCount { get; private set; } = -1;
        public static int InGameCount { get; private set; } = -1;
        public static int QueueCount { get; private set; } = -1;
        /// <summary>
        /// Starting at -100 lets the first call pass the 30 s check: at time 0, the gap 0 - (-100)
        /// = 100 is at least 30.
        /// </summary>
        static float _onlineAt = -100f;

        /// <summary>Refreshes the online counts, at most every 30 seconds.</summary>
        public static void RefreshOnlineCount()
        {
            // Calls made within 30 s of the last one do nothing and keep the counts already shown.
            if (Time.unscaledTime - _onlineAt < 30f)
            {
                return;
            }
            // The time is stamped before the request goes out. Calls made while it is in flight,
            // or after it fails, are held back for 30 s.
            _onlineAt = Time.unscaledTime;
            Send("GET", "/api/online", null, null, (ok, json) =>
            {
                var counts = ok ? JsonUtility.FromJson<OnlineCountBody>(json) : null;
                // A negative or missing AI count is clamped to 0.
                AiOnlineCount = Math.Max(0, counts != null ? counts.ai : 0);
                // A failed call sets the counts to -1, meaning unknown. The AI count drops to 0
                // instead.
                OnlineCount = counts != null ? Math.Max(0, counts.online) : -1;
                // inGame and queue are not clamped, so they can stay -1 even after a successful
                // answer.
                InGameCount = counts != null ? counts.inGame : -1;
                QueueCount = counts != null ? counts.queue : -1;
            });
        }

        // --- FRIENDS AND CHAT -----------------------------------------

        [Serializable]
        public sealed class Friend { public string playerId, name; public bool online; public int unread; }

        [Serializable]
        public sealed class FoundPlayer { public string playerId, name, status; }

        [Serializable]
        public sealed class ChatMessage { public long id; public bool mine; public string text; public long at; }

        [Serializable]
        public sealed class FriendList
        {
            public string friendCode;
            public List<Friend> friends = new List<Friend>();
            public List<Friend> incoming = new List<Friend>();
            public List<Friend> outgoing = new List<Friend>();
        }

        [Serializable] sealed class FoundList { public List<FoundPlayer> items; }
        [Serializable] sealed class ChatList { public List<ChatMessage> items; }
        [Serializable] sealed class PlayerBody { public string playerId, code; }
        [Serializable] sealed class TextBody { public string text; }

        /// <summary>
        /// Replaced as a whole on each successful Friends call, never edited in place.
        /// </summary>
        public static List<string> FriendNames { get; private set; } = new List<string>();

        public static void Friends(PlayerProfile p, Action<FriendList, string> done)
        {
            Send("GET", "/api/friends", null, p, (ok, json) =>
            {
                var list = ok ? JsonUtility.FromJson<FriendList>(json) : null;
                if (list != null)
                {
                    // The names list follows the server's friend order.
                    FriendNames = list.friends.ConvertAll(f => f.name);
                    // The profile is saved only when the server sends a non-empty friend code that
                    // differs from the stored one.
                    if (!string.IsNullOrEmpty(list.friendCode) && p.FriendCode != list.friendCode)
                    {
                        p.FriendCode = list.friendCode;
                        ProfileStore.Save(p);
                    }
                    // The presence and unread sets are rebuilt from this list, so friends who were
                    // removed disappear from them.
                    OnlineHub.Online.Clear();
                    OnlineHub.Unread.Clear();
                    foreach (var friend in list.friends)
                    {
                        if (friend.online)
                        {
                            OnlineHub.Online.Add(friend.playerId);
                        }
                        if (friend.unread > 0)
                        {
                            OnlineHub.Unread[friend.playerId] = friend.unread;
                        }
                    }
                }
                // On failure list is null and the error key is given. On success the error is
                // null.
                done(list, ok ? null : ErrorKey(json));
            });
        }

        public static void FindPlayers(PlayerProfile p, string text, Action<List<FoundPlayer>, string> done)
        {
            // The server answers with a bare JSON array. JsonUtility cannot parse a top-level
            // array, so the array is wrapped as the items field of an object.
            Send("GET", "/api/players/find?q=" + UnityWebRequest.EscapeURL(text ?? ""), null, p, (ok, json) =>
                done(ok ? JsonUtility.FromJson<FoundList>("{\"items\":" + json + "}").items : null, ok ? null : ErrorKey(json)));
        }

        /// <summary>
        /// This overload sends only the player id through FriendCall. The overload below also sends
        /// the searched text as code, with null sent as empty.
        /// </summary>
        public static void RequestFriend(PlayerProfile p, string playerId, Action<string> done)
        {
            FriendCall(p, "request", playerId, done);
        }

        public static void RequestFriend(PlayerProfile p, string playerId, string searched, Action<string> done)
        {
            Send("POST", "/api/friends/request", JsonUtility.ToJson(new PlayerBody { playerId = playerId, code = searched ?? "" }), p,
                 (ok, json) => done(ok ? null : ErrorKey(json)));
        }

        public static void AcceptFriend(PlayerProfile p, string playerId, Action<string> done)
        {
            FriendCall(p, "accept", playerId, done);
        }

        public static void RemoveFriend(PlayerProfile p, string playerId, Action<string> done)
        {
            FriendCall(p, "remove", playerId, done);
        }

        public static void BlockPlayer(PlayerProfile p, string playerId, Action<string> done)
        {
            FriendCall(p, "block", playerId, done);
        }

        /// <summary>
        /// The action name becomes the last path segment, e.g. "block" posts to /api/friends/block.
        /// </summary>
        static void FriendCall(PlayerProfile p, string what, string playerId, Action<string> done)
        {
            Send("POST", "/api/friends/" + what, JsonUtility.ToJson(new PlayerBody { playerId = playerId }), p,
                 (ok, json) => done(ok ? null : ErrorKey(json)));
        }

        public static void Conversation(PlayerProfile p, string playerId, Action<List<ChatMessage>, string> done)
        {
            // The player id goes into the path without escaping.
            Send("GET", "/api/chat/" + playerId, null, p, (ok, json) =>
            {
                if (ok)
                {
                    // The unread count for this player is cleared locally only when the
                    // conversation loaded.
                    OnlineHub.Unread.Remove(playerId);
                }
                // Same array wrapping as FindPlayers. Failure gives a null list and the error key.
                done(ok ? JsonUtility.FromJson<ChatList>("{\"items\":" + json + "}").items : null, ok ? null : ErrorKey(json));
            });
        }

        public static void SendMessage(PlayerProfile p, string playerId, string text, Action<ChatMessage, string> done)
        {
            // On success the server's message object is returned, not a locally built one.
            Send("POST", "/api/chat/" + playerId, JsonUtility.ToJson(new TextBody { text = text }), p, (ok, json) =>
                done(ok ? JsonUtility.FromJson<ChatMessage>(json) : null, ok ? null : ErrorKey(json)));
        }
    }
}
