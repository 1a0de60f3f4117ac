using System;
using System.Collections.Generic;

namespace TankTyrant.Meta
{
    /// <summary>
    /// What makes a match watchable: a streamer's lobby, or a clan battle.
    /// </summary>
    public enum WatchKind
    {
        StreamerLobby,
        ClanBattle
    }

    /// <summary>
    /// The inputs that decide whether an account may watch a match, and whether there is room.
    /// </summary>
    public sealed class WatchFacts
    {
        public WatchKind Kind;
        /// <summary>The kind's own match is running.</summary>
        public bool MatchRunning;
        /// <summary>The account is a player in this match, on either kind.</summary>
        public bool PlaysInMatch;
        /// <summary>The account plays or is queued in another match or tournament: one thing at a time.</summary>
        public bool Busy;
        public int Spectators;
        /// <summary>StreamerLobby: the watcher's state in the streamer lobby.</summary>
        public string LobbyState;
        public bool Banned;
        /// <summary>StreamerLobby: the watcher runs a streamer lobby themselves.</summary>
        public bool RunsLobby;
        /// <summary>ClanBattle: the watcher is a member of a clan in this event.</summary>
        public bool ClanMember;
        /// <summary>ClanBattle: the event is waiting and the clan still accepts inschrijvingen.</summary>
        public bool ClanBattlesOpen;
    }

    public static class SpectatorRules
    {
        /// <summary>The fixed delay choices, in seconds.</summary>
        public static readonly int[] Delays = { 0, 15, 30, 60 };
        /// <summary>Spectators per match.</summary>
        public const int MaxSpectators = 200;

        /// <summary>True for the delay choices.</summary>
        public static bool IsValidDelay(int seconds) { return Array.IndexOf(Delays, seconds) >= 0; }

        /// <summary>Null when the account may watch; otherwise the error code.</summary>
        public static string Check(WatchFacts f)
        {
            // The checks run in a fixed order, so the first failing rule decides the code. A full
            // match of a banned viewer reports "lobby_banned", not "watch_full".
            if (f == null) return "watch_not_allowed";
            if (!f.MatchRunning) return "watch_no_match";
            if (f.PlaysInMatch) return "watch_playing";
            if (f.Busy) return "watch_busy";
            switch (f.Kind)
            {
                case WatchKind.StreamerLobby:
                    // Being kicked counts the same as a ban, even for a lobby runner.
                    if (f.Banned || f.LobbyState == "kicked") return "lobby_banned";
                    // A lobby runner may watch without a lobby state. Anyone else needs "waiting"
                    // or "picked", and a null state fails.
                    if (!f.RunsLobby && f.LobbyState != "waiting" && f.LobbyState != "picked") return "watch_not_in_lobby";
                    break;
                case WatchKind.ClanBattle:
                    // A closed event is reported as "watch_not_allowed" before membership is
                    // looked at.
                    if (!f.ClanBattlesOpen) return "watch_not_allowed";
                    if (!f.ClanMember) return "watch_not_member";
                    break;
                default:
                    return "watch_not_allowed";
            }
            // The room check comes last. At 200 watchers the match is full, because the cap is
            // inclusive.
            return f.Spectators >= MaxSpectators ? "watch_full" : null;
        }
    }

    /// <summary>
    /// The spectator channel's feed, held back by a delay: each entry's timestamp clamps to the last entry's, so nothing
    /// ever orders earlier than what was already due. Repeated empty entries from the same sender collapse into the last
    /// one while it is unsent.
    /// </summary>
    public sealed class SpectatorFeed
    {
        /// <summary>
        /// These four lists are parallel and always grow or change together; index i describes one
        /// entry.
        /// </summary>
        readonly List<long> _at = new List<long>();
        readonly List<string> _messages = new List<string>();
        readonly List<bool> _empty = new List<bool>();
        readonly List<string> _from = new List<string>();

        public int Count { get { return _messages.Count; } }
        public string this[int index] { get { return _messages[index]; } }

        /// <param name="empty">The event's empty marker: an empty slot in a quiet sequence, behind its delay like any event.</param>
        /// <param name="lastUnsent">False once the newest entry has been sent: an empty event then arrives as its own message and queues behind it.</param>
        public void Add(string message, long nowMs, string from = null, bool empty = false, bool lastUnsent = true)
        {
            int last = _messages.Count - 1;
            // Collapsing only replaces the text: the entry keeps its first timestamp, so a
            // repeated quiet event is not delayed further. A null sender never collapses.
            if (empty && lastUnsent && last >= 0 && _empty[last] && _from[last] == from && from != null)
            {
                _messages[last] = message; // multiple firings of one quiet sequence collapse
                return;
            }
            // This clamps to the previous timestamp, so a clock step backwards still leaves _at
            // non-decreasing, which DueCount's binary search relies on.
            long at = last >= 0 ? Math.Max(nowMs, _at[last]) : nowMs;
            _at.Add(at); _messages.Add(message); _empty.Add(empty); _from.Add(from);
        }

        /// <summary>How many entries are due under the delay (they form a prefix: the clamp keeps the timestamps sorted).</summary>
        public int DueCount(long nowMs, int delaySeconds)
        {
            // A negative delay is treated as 0. For example, with nowMs 100000 and a 30 s delay,
            // the cutoff is 70000, and entries at or before it are due.
            long cutoff = nowMs - Math.Max(0, delaySeconds) * 1000L;
            int lo = 0, hi = _at.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                // This is an upper-bound search: lo ends at the first entry later than the cutoff,
                // which equals the number of due entries.
                if (_at[mid] <= cutoff) lo = mid + 1; else hi = mid;
            }
            return lo;
        }
    }
}
