using System;
using TankTyrant.Sim.Tanks;

namespace TankTyrant.Meta
{
    /// <summary>Rank ladder: ten ranks by rank points, kept separately per mode
    /// (PvE, PvP, Ranked), with a credit/tyrium bonus per rank. A win gains points
    /// scaled by the relative team strength (and in the training grounds by the
    /// difficulty), a loss costs points the same way; points never fall below
    /// zero. A desert drops points, but never below the rank's floor.</summary>
    public static class RankedRanks
    {
        /// <summary>Number of ranks on the ladder.</summary>
        public const int Count = 10;

        /// <summary>Rank point thresholds: rank n starts at Thresholds[n - 1].</summary>
        public static readonly int[] Thresholds = { 0, 100, 250, 450, 700, 1000, 1400, 1900, 2500, 3200 };

        /// <summary>Per-rank bonus in permille.</summary>
        private static readonly int[] Bonus = { 0, 10, 20, 30, 45, 60, 75, 95, 125, 150 };

        /// <summary>Nominal points for a win and a loss at even strength.</summary>
        public const int WinPoints = 30;
        /// <summary>
        /// At even strength and normal difficulty, a loss costs Count * 1000 / 1000 = 10 points;
        /// Apply computes the values itself and does not read these constants.
        /// </summary>
        public const int LossPoints = -10;

        /// <summary>Points lost on a desert, limited by the rank's floor.</summary>
        public const int DesertPoints = -30;

        /// <summary>A rank's floor: the lowest points the rank covers.</summary>
        public static int Floor(int rank) =>
            Thresholds[Math.Max(1, Math.Min(Count, rank)) - 1];

        /// <summary>
        /// Walks up while the next threshold is reached: 450 points give rank 4, negative points
        /// give rank 1.
        /// </summary>
        public static int RankOf(int points)
        {
            int r = 1;
            while (r < Count && points >= Thresholds[r])
            {
                r++;
            }
            return r;
        }

        /// <summary>The rank screen's progress bar: how far of the way to the next
        /// rank the points already are, from zero to one. The top reads full.</summary>
        public static float Progress(int points)
        {
            int rank = RankOf(points);
            // At 325 points (rank 3, from 250 to 450) the bar reads 0.375.
            return rank >= Count ? 1f
                : (float)(points - Thresholds[rank - 1])
                    / (Thresholds[rank] - Thresholds[rank - 1]);
        }

        /// <summary>The rank's bonus in permille; ranks outside the ladder are
        /// clamped to it.</summary>
        public static int CreditBonus(int rank) =>
            Bonus[Math.Max(1, Math.Min(Count, rank)) - 1];

        /// <summary>
        /// Permille times Count gives basis points; PvE gets half, so rank 10 gives 750 bp in PvE
        /// and 1500 elsewhere.
        /// </summary>
        public static int CreditBonusBp(int rank, RankMode mode) => CreditBonus(rank)
            * (mode == RankMode.PvE ? Count / 2 : Count);

        /// <summary>Tyrium bonus in basis points: only in Ranked.</summary>
        public static int TyriumBonusBp(int rank, RankMode mode) => mode == RankMode.Ranked
            ? CreditBonus(rank) * Count : 0;

        /// <summary>
        /// The training grounds take precedence, so a ranked training-grounds flag still counts as
        /// PvE.
        /// </summary>
        public static RankMode ModeOf(bool trainingGrounds, bool ranked)
            => trainingGrounds ? RankMode.PvE
                : ranked ? RankMode.Ranked : RankMode.PvP;

        /// <summary>The rank points of the given mode.</summary>
        public static int Points(PlayerProfile p, RankMode mode) => mode switch
        {
            RankMode.PvP => p.PvPRankPoints,
            RankMode.Ranked => p.RankPoints,
            _ => p.PvERankPoints,
        };

        public static int RankOf(PlayerProfile p, RankMode mode) =>
            RankOf(Points(p, mode));

        /// <summary>Whether he has played the mode at all. PvE always counts as
        /// played.</summary>
        public static bool Played(PlayerProfile p, RankMode mode) => mode switch
        {
            RankMode.PvP => p.PvPMatches > 0 || p.PvPRankPoints > 0,
            RankMode.Ranked => p.RankedMatches > 0 || p.RankPoints > 0,
            _ => true,
        };

        /// <summary>Which of his rows the rank screen can lead with.</summary>
        public static RankMode ShownMode(PlayerProfile p) =>
            Played(p, RankMode.Ranked) ? RankMode.Ranked
                : Played(p, RankMode.PvP) ? RankMode.PvP
                : RankMode.PvE;

        /// <summary>The rank the screen opens on: the rank of the shown mode.</summary>
        public static int ShownRank(PlayerProfile p) => RankOf(p, ShownMode(p));

        /// <summary>Enemy team rating over own team rating, in permille, clamped
        /// from half to twice; 1000 when a rating is missing.</summary>
        public static int StrengthPermille(int myTeamRating, int enemyTeamRating) =>
            myTeamRating > 0 && enemyTeamRating > 0
                ? Math.Max(500, Math.Min(2000, enemyTeamRating * 1000 / myTeamRating))
                : 1000;

        /// <summary>Point multiplier per training-grounds difficulty, in permille.</summary>
        public static readonly int[] PvEDifficultyPermille = { 500, 1000, 1500 };

        /// <summary>Applies a finished fight to the mode's points and match count and
        /// returns the change in points. A win scales with the strength ratio, a loss
        /// inversely; in the training grounds both scale with the difficulty.</summary>
        public static int Apply(PlayerProfile p, bool won, RankMode mode,
            int myTeamRating = 0, int enemyTeamRating = 0, int difficulty = -1)
        {
            int before = Points(p, mode);
            int strengthPermille = StrengthPermille(myTeamRating, enemyTeamRating);
            // An unknown or absent difficulty, or any mode other than PvE, leaves the scale at
            // 1000.
            int difficultyPermille = mode == RankMode.PvE && difficulty >= 0
                && difficulty < PvEDifficultyPermille.Length
                ? PvEDifficultyPermille[difficulty] : 1000;
            // A win rounds to the nearest point: at 2000 strength and 1500 difficulty it gives 90,
            // and at 500 and 500 it gives 8. A loss at 2000 strength gives -5, and at 500 gives
            // -20.
            int raw = won
                ? (int)((30L * strengthPermille * difficultyPermille
                    + 500000) / 1000000)
                : -((Count * difficultyPermille + strengthPermille / 2)
                    / strengthPermille);
            // Clamping at zero means the returned change can be smaller than raw.
            int after = Math.Max(0, before + raw);
            switch (mode)
            {
                case RankMode.PvP:
                    p.PvPRankPoints = after; p.PvPMatches++; break;
                case RankMode.Ranked:
                    p.RankPoints = after; p.RankedMatches++; break;
                default:
                    p.PvERankPoints = after; p.PvEMatches++; break;
            }
            return after - before;
        }

        /// <summary>Settling a desert: the rank never falls - DesertPoints off, but
        /// not below the rank's floor. Counts the match as well.</summary>
        public static int Desert(PlayerProfile p, RankMode mode)
        {
            int before = Points(p, mode);
            // At 260 points (rank 3, floor 250) a desert costs only 10, and at 250 it costs
            // nothing.
            int after = Math.Max(Floor(RankOf(before)), before + DesertPoints);
            switch (mode)
            {
                case RankMode.PvP:
                    p.PvPRankPoints = after; p.PvPMatches++; break;
                case RankMode.Ranked:
                    p.RankPoints = after; p.RankedMatches++; break;
                default:
                    p.PvERankPoints = after; p.PvEMatches++; break;
            }
            // Only a desert raises MatchesPlayed here, so Apply's callers must count it themselves
            // if needed.
            p.MatchesPlayed++;
            return after - before;
        }

        /// <summary>Splitting the old single table: PvE keeps at least the old
        /// points, Ranked starts over from zero.</summary>
        public static void Split(PlayerProfile p)
        {
            // The flag makes the split one-time; running it again would wipe the Ranked points
            // earned since.
            if (p.RanksSplit)
            {
                return;
            }
            p.PvERankPoints = Math.Max(p.PvERankPoints, p.RankPoints);
            p.RankPoints = 0;
            p.RanksSplit = true;
        }

        /// <summary>Old profiles know only MatchesPlayed: matches not counted in any
        /// mode are credited to PvE.</summary>
        public static void CountOldMatches(PlayerProfile p)
        {
            // Negative when the per-mode counts exceed the old total; then nothing changes.
            int less = p.MatchesPlayed - p.PvEMatches - p.PvPMatches - p.RankedMatches;
            if (less > 0)
            {
                p.PvEMatches += less;
            }
        }

        /// <summary>Which mode's rank is shown in battles: his selection (stored as
        /// the mode plus one), or the shown mode when he has made none.</summary>
        public static RankMode BattleMode(PlayerProfile p) =>
            p.RankShownInBattle <= 0 ? ShownMode(p) : (RankMode)(p.RankShownInBattle - 1);

        /// <summary>Whether the mode's rank is the one shown in battles.</summary>
        public static bool ShowInBattle(PlayerProfile p, RankMode mode) => BattleMode(p) == mode;

        /// <summary>
        /// Stored as the mode plus one so that zero means no selection was made.
        /// </summary>
        public static void SetShowInBattle(PlayerProfile p, RankMode mode) =>
            p.RankShownInBattle = (int)mode + 1;

        /// <summary>Localization key of the rank's name.</summary>
        public static string NameKey(int rank) => "rank.name." + Math.Max(1, Math.Min(Count, rank));
    }
}
