using System;

namespace TankTyrant.Meta
{
    /// <summary>
    /// What a Mayhem finish pays in credits and tokens.
    /// </summary>
    public static class MayhemRewards
    {
        /// <summary>
        /// The crowd size at which the table pays in full.
        /// </summary>
        public const int FullMatch = 100;

        /// <summary>
        /// What each paying place is owed in a full match.
        /// </summary>
        private static int TableAmount(int place)
        {
            switch (place)
            {
                case 1: return 15000;
                case 2: return 6000;
                case 3: return 4500;
                case 4: case 5: return 3000;
                default: return 2000;
            }
        }

        /// <summary>How many places pay: the square root of the crowd, at
        /// least a fifth of it, at most half of it, and never fewer than one.
        /// </summary>
        public static int TopPlaces(int players)
        {
            // A crowd below one is treated as one player.
            players = Math.Max(1, players);
            int root = 1;
            while (root * root < players) root++;
            // For 100 players the root is 10 and a fifth is 20, so 20 places pay; for 3 players,
            // min(2, 1) gives 1.
            return Math.Max(1, Math.Min(Math.Max(root, players / 5), players / 2));
        }

        /// Whether a place is among the paying ones.
        public static bool InTop(int place, int players) =>
            place >= 1 && place <= TopPlaces(players);

        /// <summary>What a finish pays for its place, scaled by the crowd:
        /// 500 outside the paying places; inside them at least 1500 for a win
        /// and 500 for any other place.
        /// </summary>
        public static int ResultBase(int place, int players)
        {
            if (place <= 0) return 0;
            // Crowds above FullMatch pay the full table, never more.
            players = Math.Max(1, Math.Min(FullMatch, players));
            if (!InTop(place, players)) return 500;
            // Scaled through long to avoid overflow; place 2 with 40 players pays 6000 * 40 / 100
            // = 2400.
            int paid = (int)((long)TableAmount(place) * players / FullMatch);
            // Floors keep small crowds paid: a win with 10 players gets 1500 instead of 1500.
            return Math.Max(place == 1 ? 1500 : 500, paid);
        }

        /// <summary>How many tokens a finish brings: a win 1 to 3 by crowd
        /// size, any other paying place 1.</summary>
        public static int Tokens(int place, int players)
        {
            // A win earns tokens by the unclamped crowd: 70 or more gives 3, 30 to 69 gives 2.
            if (place == 1) return players >= 70 ? 3 : players >= 30 ? 2 : 1;
            return InTop(place, players) ? 1 : 0;
        }

        public static bool SureFind(int place) => place == 1;

        public static bool WinFindChance(int place, int players) =>
            place > 1 && InTop(place, players);
    }

    /// <summary>
    /// A viewer's edges in a Mega match: how fast one may press, and how many
    /// words the whole arena hears in a second.
    /// </summary>
    public sealed class MegaEmoteGate
    {
        /// <summary>Words the arena takes in one second, from anyone.</summary>
        public const int PerSecond = 8;
        /// <summary>How long a viewer waits before they may speak again.</summary>
        public const double ViewerCooldownSeconds = 5;

        private readonly System.Collections.Generic.Dictionary<System.Guid, double> _last = new();
        private long _second = long.MinValue;
        private int _count;

        public bool Allow(System.Guid viewer, double now)
        {
            // Counts reset at each whole second of now, not over a sliding second.
            long s = (long)Math.Floor(now);
            if (s != _second) { _second = s; _count = 0; }
            // The arena cap is checked before the viewer's cooldown, so a refused press leaves the
            // viewer's last time unchanged.
            if (_count >= PerSecond) return false;
            if (_last.TryGetValue(viewer, out double prev) && now - prev < ViewerCooldownSeconds) return false;
            // Only allowed presses restart a viewer's cooldown; entries are never removed.
            _last[viewer] = now;
            _count++;
            return true;
        }
    }
}
