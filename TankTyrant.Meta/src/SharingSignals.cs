using System;
using System.Collections.Generic;

namespace TankTyrant.Meta
{
    /// <summary>
    /// Spotting for shared accounts: one account seen on several devices, in several countries, or crossing paths with
    /// itself (a play while another of its plays is still open). Pure rules, no I/O: they count what a sliding window
    /// still holds against the limits, and allow at most one notice per notice window.
    /// </summary>
    public static class SharingSignals
    {
        /// <summary>
        /// Device and Overlap signals are counted one per row, while Country signals are counted
        /// once per distinct value.
        /// </summary>
        public enum Kind { Device, Country, Overlap }

        /// <summary>One evidence of parallel use: a fingerprint it came from, an IP-field's country, or an overlap's time.</summary>
        public readonly struct Signal
        {
            public readonly Kind Kind;
            public readonly string Value;
            public readonly DateTime At;
            public Signal(Kind kind, string value, DateTime at) { Kind = kind; Value = value; At = at; }
        }

        /// <summary>The dials for counting, retention and notices.</summary>
        public sealed class Limits
        {
            /// <summary>
            /// Each count limit is inclusive: reaching it, not passing it, crosses it. With Devices
            /// = 4, four device rows in the window already flag.
            /// </summary>
            public int Devices = 4;
            public int Countries = 3;
            public int Overlaps = 3;
            /// <summary>
            /// Counting looks back WindowDays, while rows live KeepDays; a row between 7 and 30
            /// days old is kept but no longer counted.
            /// </summary>
            public int WindowDays = 7;
            public int KeepDays = 30;
            public int NoticeDays = 7;
            public int OverlapGapHours = 6;
        }

        /// <summary>The counts an evaluation reports, and the limits they crossed.</summary>
        public sealed class Counts
        {
            public int Devices, Countries, Overlaps;
            public readonly List<string> Crossed = new List<string>();
            public bool Flagged { get { return Crossed.Count > 0; } }
            /// <summary>The crossed limits, comma-separated.</summary>
            public string SignalList { get { return string.Join(",", Crossed); } }
        }

        /// <summary>What the window still holds, counted against the limits: the device signals, the distinct countries, the paths crossed.</summary>
        public static Counts Count(IEnumerable<Signal> signals, DateTime now, Limits limits)
        {
            var cutoff = now.AddDays(-limits.WindowDays);
            var c = new Counts();
            var countries = new HashSet<string>();
            foreach (var s in signals)
            {
                // The window excludes its start and includes up to one minute past now. A row
                // exactly WindowDays old is dropped.
                if (s.At <= cutoff || s.At > now.AddMinutes(1)) continue; // too old, or a clock too fast to trust
                switch (s.Kind)
                {
                    case Kind.Device: c.Devices++; break;
                    // Countries are compared ordinally as given, so callers should pass them
                    // through Country first to avoid "nl" and "NL" counting twice.
                    case Kind.Country: if (!string.IsNullOrEmpty(s.Value)) countries.Add(s.Value); break;
                    case Kind.Overlap: c.Overlaps++; break;
                }
            }
            c.Countries = countries.Count;
            if (c.Devices >= limits.Devices) c.Crossed.Add("devices");
            if (c.Countries >= limits.Countries) c.Crossed.Add("countries");
            if (c.Overlaps >= limits.Overlaps) c.Crossed.Add("overlaps");
            return c;
        }

        /// <summary>Due once a notice's window has passed (or none was written yet).</summary>
        public static bool NoticeDue(DateTime? lastNotice, DateTime now, Limits limits)
        {
            // Null means no notice yet. Otherwise it is due at exactly NoticeDays after the last
            // one, not only after it.
            return lastNotice == null || now - lastNotice >= TimeSpan.FromDays(limits.NoticeDays);
        }

        /// <summary>One notice worth writing now: crossed and not noticed inside the window, else null.</summary>
        public static Counts Evaluate(IEnumerable<Signal> signals, DateTime? lastNotice, DateTime now, Limits limits)
        {
            // The cheap due-check comes first, so signals are not enumerated at all while a notice
            // is still inside its window.
            if (!NoticeDue(lastNotice, now, limits)) return null;
            var c = Count(signals, now, limits);
            return c.Flagged ? c : null;
        }

        /// <summary>True once a row is older than KeepDays.</summary>
        public static bool Expired(DateTime at, DateTime now, Limits limits)
        {
            // Strictly greater than: a row exactly KeepDays old is still kept.
            return now - at > TimeSpan.FromDays(limits.KeepDays);
        }

        /// <summary>
        /// An IP field's country as the counter wants it: the CF-IPCountry shape (two letters), uppercased. Unknown
        /// markers (blank, XX) and anything else answer null: a signal without a country.
        /// </summary>
        public static string Country(string header)
        {
            var v = (header ?? "").Trim().ToUpperInvariant();
            // This accepts only two ASCII letters after trimming and uppercasing. So " gb " gives
            // "GB", while "XX", "G1" or "GBR" give null.
            if (v.Length != 2 || v[0] < 'A' || v[0] > 'Z' || v[1] < 'A' || v[1] > 'Z' || v == "XX") return null;
            return v;
        }

        /// <summary>
        /// True when a new session opens while an older one with a different key is still open; false for the same key
        /// or when the old session has already closed.
        /// </summary>
        public static bool IsOverlap(string oldKey, bool oldStillOpen, string newKey)
        {
            // Empty or null keys never count as an overlap, even when the old session is open.
            return oldStillOpen && !string.IsNullOrEmpty(oldKey) && !string.IsNullOrEmpty(newKey) && oldKey != newKey;
        }

        /// <summary>True when a window of OverlapGapHours has passed since the last crossing (or none was written yet).</summary>
        public static bool OverlapDue(DateTime? lastOverlap, DateTime now, Limits limits)
        {
            // This throttles overlap rows: with a 6-hour gap, a second crossing 5 hours later is
            // not written.
            return lastOverlap == null || now - lastOverlap >= TimeSpan.FromHours(limits.OverlapGapHours);
        }
    }
}
