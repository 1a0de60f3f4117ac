using System;
using System.Collections.Generic;
using System.Linq;

namespace TankTyrant.Meta
{
    // The founders' "first 100 finished matches". Decided here rather than
    // read off the roster, because it is a ranking rule: it has to work
    // from any data source and be testable with one.
    //
    // "Finished" means the match ran its course — its end was recorded
    // with a duration long enough to have been a match at all. A match
    // somebody quit at second twelve is not a match.
    //
    // The simulation is deterministic and CPU play is free, so bots can
    // grind a ladder far faster than anyone can be bothered to — and far
    // faster than real feedback can say whether a balance change holds.
    // Quick matches therefore do not count: a second match within the
    // gap window is the same sitting, not a second commitment to the
    // game. Without this rule the title is worth writing a grind script;
    // with it, it is worth playing.
    public static class FounderRule
    {
        public const int MatchesNeeded = 100;
        public const int MinMatchSeconds = 90;
        public const int MinGapSeconds = 120;

        /// <summary>
        /// Counts spaced finished matches. Tickets with no end are skipped, and so are ones shorter
        /// than MinMatchSeconds.
        /// </summary>
        public static int Finished(IEnumerable<(DateTime Opened, DateTime? Ended)> tickets)
        {
            var ends = tickets
                .Where(t => t.Ended != null && (t.Ended.Value - t.Opened).TotalSeconds >= MinMatchSeconds)
                .Select(t => t.Ended.Value)
                .OrderBy(t => t)
                .ToList();

            var counted = 0;
            for (var i = 0; i < ends.Count; i++)
            {
                // The gap is measured from the previous qualifying end, even if that one was
                // skipped. Example: ends at 0 s, 100 s and 200 s count only once, because each gap
                // is 100 s, under 120 s.
                if (i > 0 && (ends[i] - ends[i - 1]).TotalSeconds < MinGapSeconds) continue;
                counted++;
            }
            return counted;
        }

        public static bool IsFounder(IEnumerable<(DateTime Opened, DateTime? Ended)> tickets)
        {
            // Duplicate tickets with equal end times count once, since their gap is zero.
            return Finished(tickets) >= MatchesNeeded;
        }
    }
}
