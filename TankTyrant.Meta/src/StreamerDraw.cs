using System;
using System.Collections.Generic;

namespace TankTyrant.Meta
{
    /// <summary>
    /// Who is on which team, when more want in than there is room for.
    /// </summary>
    ///
    /// <remarks>
    /// <para>The random source is a parameter: the server seeds from the system, the tests from
    /// nothing mutable.</para>
    /// </remarks>
    public static class StreamerDraw
    {
        /// <summary>Deals the eligible candidates, one seat each, into two teams of up to
        /// <paramref name="teamSize"/>; those who just played go to the back of the queue. A host on
        /// team 0 or 1 takes a seat of their own team. Fewer than two a side is "too_few".</summary>
        public static DrawResult Draw(IList<DrawCandidate> candidates, int teamSize, int hostTeam,
                                      Func<int, int> randomBelow)
        {
            if (candidates == null) throw new ArgumentNullException(nameof(candidates));
            if (randomBelow == null) throw new ArgumentNullException(nameof(randomBelow));
            teamSize = Math.Max(StreamerLobby.MinTeamSize,
                Math.Min(StreamerLobby.MaxTeamSize, teamSize));
            // A host on team 0 or 1 fills one seat themselves, so the pool needs one fewer.
            int hostSeat = hostTeam == 0 || hostTeam == 1 ? 1 : 0;

            var fresh = new List<string>();
            var again = new List<string>();
            var seen = new HashSet<string>();
            foreach (var c in candidates)
            {
                if (c == null || !c.Eligible || string.IsNullOrEmpty(c.Id)) continue;
                // A repeated id keeps its first entry, with that entry's JustPlayed flag.
                if (!seen.Add(c.Id)) continue;                      // one seat per person
                (c.JustPlayed ? again : fresh).Add(c.Id);
            }
            var r = new DrawResult { Pool = fresh.Count + again.Count };

            // Smaller is allowed and reported; fewer than two a side is refused.
            int size = teamSize;
            while (size >= 2 && 2 * size - hostSeat > r.Pool) size--;
            // The size is at least 2, so this second check binds only while MinPlayersToStart is
            // above four.
            if (size < 2 || 2 * size < StreamerLobby.MinPlayersToStart)
            {
                r.Error = "too_few";
                return r;
            }
            r.TeamSize = size;
            r.Smaller = size < teamSize;

            Shuffle(fresh, randomBelow);
            Shuffle(again, randomBelow);
            // Each group is shuffled on its own, so nobody who just played comes before anyone
            // fresh.
            fresh.AddRange(again);                                  // second show at the back of the queue

            // The host sits on their own team, so that team deals one seat fewer.
            int teamA = size - (hostTeam == 0 ? 1 : 0);
            int teamB = size - (hostTeam == 1 ? 1 : 0);
            // Seats are dealt in queue order, team A first; everyone past the last seat stays out.
            for (int i = 0; i < teamA + teamB; i++)
                (i < teamA ? r.TeamA : r.TeamB).Add(fresh[i]);
            r.Ok = true;
            return r;
        }

        private static void Shuffle(List<string> list, Func<int, int> randomBelow)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                // The Fisher–Yates shuffle needs an index from 0 to i inclusive; a source out of
                // that range throws rather than biasing the deal.
                int j = randomBelow(i + 1);
                if (j < 0 || j > i) throw new ArgumentOutOfRangeException(nameof(randomBelow));
                (list[i], list[j]) = (list[j], list[i]);
            }
        }
    }

    public sealed class DrawCandidate
    {
        public string Id;
        /// <summary>Drawn last time and came back: second show at the back.</summary>
        public bool JustPlayed;
        /// <summary>Present and unclaimed at the click; a vanished name is not a seat.</summary>
        public bool Eligible;
    }

    public sealed class DrawResult
    {
        public bool Ok;
        /// <summary>"too_few" when fewer than a 2 × 2 round can be had.</summary>
        public string Error;
        public int TeamSize;
        /// <summary>The teams are smaller than asked.</summary>
        public bool Smaller;
        public int Pool;
        public List<string> TeamA = new List<string>();
        public List<string> TeamB = new List<string>();
    }
}
