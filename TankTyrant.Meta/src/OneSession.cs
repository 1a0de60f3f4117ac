/*
 * Tracks, for each account, which session id is the live one, so that a newer id takes over and
 * the old id goes into a short list of replaced ids. Claim takes over even from a replaced id,
 * while Touch answers Replaced for such an id within ReplacedKeep and leaves the live one alone.
 * All state sits behind one lock, and Use sweeps idle accounts and old replaced entries at most
 * once every ten minutes.
 */
using System;
using System.Collections.Generic;

namespace TankTyrant.Meta;

// A classic player is on one device at a time. The newest login gets a fresh session id and the
// previous session is switched off. The short replaced record makes the old session's requests
// see the one-time "other device" answer.
public sealed class OneSession
{
    /// <summary>
    /// Active means the id is already live (or was rejected by Clean); Taken means it just became
    /// live, with Result.Previous holding the id it displaced or null; Replaced means it was
    /// displaced earlier.
    /// </summary>
    public enum Outcome { Active, Taken, Replaced }
    public readonly struct Result
    {
        public readonly Outcome Outcome;
        public readonly string Previous;
        public Result(Outcome outcome, string previous) { Outcome = outcome; Previous = previous; }
    }

    public const int MaxReplaced = 16;
    public static readonly TimeSpan ReplacedKeep = TimeSpan.FromHours(24);
    public static readonly TimeSpan Idle = TimeSpan.FromHours(24);

    sealed class Account
    {
        public string Active;
        public DateTime LastSeen;
        public readonly List<KeyValuePair<string, DateTime>> Replaced = new List<KeyValuePair<string, DateTime>>();
    }

    readonly Dictionary<Guid, Account> _accounts = new Dictionary<Guid, Account>();
    readonly object _gate = new object();
    DateTime _lastSweep;

    /// <summary>
    /// Returns null for ids shorter than 8 or longer than 64 characters, or with anything but ASCII
    /// letters, digits and '-'; callers then treat the request as having no session at all.
    /// </summary>
    public static string Clean(string session)
    {
        if (string.IsNullOrEmpty(session) || session.Length < 8 || session.Length > 64) return null;
        foreach (char c in session)
            if (!(c >= 'a' && c <= 'z') && !(c >= 'A' && c <= 'Z') && !(c >= '0' && c <= '9') && c != '-') return null;
        return session;
    }

    public Result Touch(Guid account, string session, DateTime now) { return Use(account, session, now, false); }
    public Result Claim(Guid account, string session, DateTime now) { return Use(account, session, now, true); }

    public string ActiveOf(Guid account)
    {
        lock (_gate) { Account a; return _accounts.TryGetValue(account, out a) ? a.Active : null; }
    }

    public bool Known(Guid account)
    {
        lock (_gate) { Account a; return _accounts.TryGetValue(account, out a) && a.Active != null; }
    }

    /// <summary>
    /// A rejected id, an unknown account or an account with no live id all count as still active,
    /// so only a clash with a different live id gives false.
    /// </summary>
    public bool StillActive(Guid account, string session)
    {
        session = Clean(session);
        if (session == null) return true;
        lock (_gate)
        {
            Account a;
            return !_accounts.TryGetValue(account, out a) || a.Active == null || a.Active == session;
        }
    }

    public bool IsReplaced(Guid account, string session, DateTime now)
    {
        lock (_gate)
        {
            Account a;
            return _accounts.TryGetValue(account, out a) && WasReplaced(a, session, now);
        }
    }

    public int Count { get { lock (_gate) return _accounts.Count; } }

    Result Use(Guid account, string session, DateTime now, bool claim)
    {
        session = Clean(session);
        if (session == null) return new Result(Outcome.Active, null); // pre-session client: no claim, no lockout

        lock (_gate)
        {
            Sweep(now);
            Account a;
            if (!_accounts.TryGetValue(account, out a)) { a = new Account(); _accounts[account] = a; }
            a.LastSeen = now;
            if (a.Active == session) return new Result(Outcome.Active, null);
            if (!claim && WasReplaced(a, session, now)) return new Result(Outcome.Replaced, null);
            string previous = a.Active;
            // Dropping the new id from the replaced list first keeps a reclaimed id from later
            // being seen as replaced while it is live.
            a.Replaced.RemoveAll(r => r.Key == session);
            if (previous != null)
            {
                a.Replaced.Add(new KeyValuePair<string, DateTime>(previous, now));
                // Trims from the front, so the 17th replacement pushes out the oldest entry.
                if (a.Replaced.Count > MaxReplaced) a.Replaced.RemoveAt(0);
            }
            a.Active = session;
            return new Result(Outcome.Taken, previous);
        }
    }

    static bool WasReplaced(Account a, string session, DateTime now)
    {
        session = Clean(session);
        if (session == null) return false;
        foreach (var r in a.Replaced)
            if (r.Key == session && now - r.Value < ReplacedKeep) return true;
        return false;
    }

    void Sweep(DateTime now)
    {
        // _lastSweep starts at the default DateTime, so the very first Use sweeps.
        if (now - _lastSweep < TimeSpan.FromMinutes(10)) return;
        _lastSweep = now;
        List<Guid> stale = new List<Guid>();
        foreach (var pair in _accounts)
        {
            pair.Value.Replaced.RemoveAll(r => now - r.Value >= ReplacedKeep);
            // An account untouched for a full Idle span is forgotten along with its live id.
            if (now - pair.Value.LastSeen >= Idle) stale.Add(pair.Key);
        }
        foreach (Guid id in stale) _accounts.Remove(id);
    }
}
