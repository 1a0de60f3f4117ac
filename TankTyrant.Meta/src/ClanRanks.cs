using System;

namespace TankTyrant.Meta;

/// <summary>
/// Clan ranks, the points that earn them, and the seasons they are counted in.
/// </summary>
public static class ClanRanks
{
    /// <summary>
    /// Ranks run 1..Count; Thresholds and BonusTenThousandths each hold Count entries.
    /// </summary>
    public const int Count = 10;
    /// <summary>The points a clan starts with.</summary>
    public const int StartPoints = 1_000;
    /// <summary>(wiki: "A new clan is placed on rank 0 upon foundation and has to wait for 10 battles until showing up in the rankings")</summary>
    public const int NewClanBattles = 10;
    /// <summary>A season is 13 weeks; season N opens at <c>FirstSeason + (N - 1) * 91 days</c>.</summary>
    public const int SeasonWeeks = 13;

    /// <summary>The start of season 1.</summary>
    public static readonly DateTime FirstSeason = new(2026, 10, 12, 0, 0, 0, DateTimeKind.Utc);

    /// <summary><c>Thresholds[r]</c> is the lowest point total that ranks a clan above rank <c>r</c>.</summary>
    public static readonly int[] Thresholds = { 0, 1_050, 1_100, 1_150, 1_225, 1_300, 1_400, 1_500, 1_625, 1_750 };

    /// <summary>The bonus each rank gives, in ten-thousandths, indexed by rank - 1.</summary>
    public static readonly int[] BonusTenThousandths = { 0, 50, 100, 150, 225, 300, 375, 475, 625, 750 };

    /// <summary>The rank a point total shows, from 1 up to <see cref="Count"/>.</summary>
    public static int RankOf(int points) { var rank = 1; while (rank < Count && points >= Thresholds[rank]) rank++; return rank; }

    /// <summary>The rank a clan is <i>shown</i>: its ladder rank, but never below the best it reached
    /// this season.</summary>
    public static int Shown(int points, int seasonBest) => Math.Max(RankOf(points), Math.Max(1, Math.Min(Count, seasonBest)));

    /// <summary>The bonus a rank gives on received points, in ten-thousandths.</summary>
    public static int Bonus(int rank) => rank is >= 1 and <= 10 ? BonusTenThousandths[rank - 1] : 0;   // Rank 0 means "not ranked yet" — no bonus either, so this never throws

    /// <summary>The point band a rank spans; rank 10 has no band above it.</summary>
    public static (int Low, int High) Band(int rank) => rank < 10 ? (rank <= 1 ? StartPoints : Thresholds[rank - 1], Thresholds[rank]) : (Thresholds[9], Thresholds[9]);

    /// <summary>Elo expectation that a clan at <paramref name="mine"/> points beats one at <paramref name="theirs"/>.</summary>
    public static double Expected(int mine, int theirs) => 1d / (1d + Math.Pow(10d, (theirs - mine) / 400d));
    /// <summary>The points a winner takes: 40 times the square of its chance of having lost, rounded.</summary>
    public static int Gain(int winner, int loser) { var favorite = 1d - Expected(winner, loser); return (int)Math.Round(40d * favorite * favorite); }

    /// <summary>What a decided clan war scores. Each side's award is the gain scaled down by its battles while it is under
    /// <see cref="NewClanBattles"/>; a side still under that count gives the other side twice the gain.</summary>
    public static (int Winner, int Loser) Exchange(int winnerPoints, int loserPoints, int winnerBattles, int loserBattles)
    {
        var won = Gain(winnerPoints, loserPoints);
        // A newer side's share is scaled by battles/10: 4 battles and a gain of 10 give 10 * 4 /
        // 10 = 4.
        var loserAward = loserBattles < NewClanBattles ? won * Math.Max(0, loserBattles) / NewClanBattles : won;
        var winnerAward = winnerBattles < NewClanBattles ? won * Math.Max(0, winnerBattles) / NewClanBattles : won;
        // These overrides run after the scaling and replace it for the opposite side.
        if (winnerBattles < NewClanBattles) loserAward = won * 2;
        if (loserBattles < NewClanBattles) winnerAward = won * 2;
        // The tuple is returned loser-first, in the order the return names give as Winner and
        // Loser.
        return (loserAward, winnerAward);
    }

    /// <summary>
    /// The season length is 91 days; any time before FirstSeason counts as season 1.
    /// </summary>
    public static int SeasonAt(DateTime utc) => utc >= FirstSeason ? 1 + (int)((utc - FirstSeason).TotalDays / (SeasonWeeks * 7.0)) : 1;

    /// <summary>The winning side of a simulated match: the decisive team if there is one;
    /// otherwise more damage, then more survivors, then side 0.</summary>
    public static int Winner(int matchWinner, long damage0, long damage1, int lastStanding0, int lastStanding1)
    {
        // Any value other than 0 or 1 means no decisive team and falls to the tie-breaks.
        if (matchWinner is 0 or 1) return matchWinner;
        if (damage0 != damage1) return damage0 > damage1 ? 0 : 1;
        if (lastStanding0 != lastStanding1) return lastStanding0 > lastStanding1 ? 0 : 1;
        return 0;
    }
}
