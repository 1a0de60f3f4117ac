using System;
using System.Collections.Generic;
using TankTyrant.Sim.Tanks;

namespace TankTyrant.Meta;

[Serializable]
public sealed class ClassXpEntry
{
    public string Class;
    public int Xp;
}

/// <summary>XP earned per tank class from matches, and the purchase discount it gives.</summary>
public static class ClassXp
{
    public const int MaxLevel = 100;
    /// <summary>An ordinary completed match.</summary>
    public const int MatchXp = 100;
    /// <summary>A bot match's reward: a quarter of <c>MatchXp</c>.</summary>
    public const int BotMatchXp = MatchXp / 4;

    /// <summary>
    /// Level 100 at 1.5 permille per level reaches 150 permille, the cap in BonusPermille.
    /// </summary>
    private const int TenthPermillePerLevel = 15;   // 1.5 permille per level, in tenths of a permille

    // 35 XP for level 1, 20 more for each level after it.
    public static int Cost(int level) => level >= 1 ? 35 + 20 * (level - 1) : 0;

    /// <summary>Total XP at the start of <paramref name="level"/>, Level 1 = 0 —
    /// `sum(35 + 20*(k-1), k=1..level-1) = 35*(level-1) + 10*(level-1)*(level-2)` by its closed form.</summary>
    public static int TotalFor(int level) { level = Math.Max(1, Math.Min(MaxLevel, level)); var n = level - 1; return 35 * n + 10 * n * (n - 1); }

    /// <summary>Level and thousandths of the way to the next level.</summary>
    public static (int Level, int Eighths) LevelOf(int xp)
    {
        // Negative XP counts as 0, which gives level 1.
        xp = Math.Max(0, xp);
        var level = 1;
        while (level < MaxLevel && xp >= TotalFor(level + 1)) level++;
        if (level >= MaxLevel) return (MaxLevel, 0);
        var left = xp - TotalFor(level);
        // Progress is given in thousandths: 20 XP into level 1 (cost 35) gives 20000 / 35 = 571.
        return (level, (int)(left * 1_000L / Cost(level)));
    }

    /// <summary>Permille off on the player's next purchase with this class.</summary>
    public static int BonusPermille(int xp)
    {
        if (xp <= 0) return 0;
        var (level, eighths) = LevelOf(xp);
        // Level and progress joined into one value in thousandths: level 3 at 500 gives 3500.
        var tenths = level * 1_000L + eighths;   // level in thousandths
        // Capped at 150 permille. Level 10 exactly gives 10000 * 15 / 10000 = 15 permille.
        return (int)Math.Min(15 * 10L, tenths * TenthPermillePerLevel / (100L * 100));
    }

    /// <summary>The level a class shows; 0 without any XP.</summary>
    public static int Shown(int xp) => xp > 0 ? LevelOf(xp).Level : 0;

    /// <summary>The last multiple of ten the shown level has reached.</summary>
    public static int Milestone(int xp) => Shown(xp) / 10 * 10;

    /// <summary>500-Tyrium rounding for the purchase.</summary>
    public static long DiscountedPrice(long price, int xp)
    {
        var off = price * BonusPermille(xp) / 1000L;
        // Rounds to the nearest 500 with halves going up: 12345 becomes 12500.
        return Math.Max(0L, ((price - off + 250L) / 500L) * 500L);
    }

    /// <summary>Only a real tank class gains; never the starter or an unknown tank.</summary>
    public static bool Earns(string tankId) =>
        !string.IsNullOrEmpty(tankId) && tankId != "starter" && TankCatalog.Get(tankId) != null;

    /// <summary>The stored XP for one class on one profile.</summary>
    public static int Of(PlayerProfile p, string tankId)
    {
        if (p?.ClassXp == null || tankId == null) return 0;
        foreach (var entry in p.ClassXp) if (entry.Class == tankId) return entry.Xp;
        return 0;
    }

    /// <summary>Writes a class's XP, replacing any stored amount.</summary>
    public static void Set(PlayerProfile p, string tankId, int xp)
    {
        if (p == null || string.IsNullOrEmpty(tankId)) return;
        p.ClassXp ??= new List<ClassXpEntry>();
        foreach (var entry in p.ClassXp)
            if (entry.Class == tankId) { entry.Xp = Math.Max(0, xp); return; }
        p.ClassXp.Add(new ClassXpEntry { Class = tankId, Xp = Math.Max(0, xp) });
    }

    /// <summary>Matches until the next Level (0 once the Tank is mastered).</summary>
    public static int MatchesToNext(int xp, int perMatch = MatchXp)
    {
        var level = LevelOf(xp).Level;
        if (level >= MaxLevel) return 0;
        // Ceiling division: 30 XP left at 100 per match needs one match.
        return (TotalFor(level + 1) - xp + perMatch - 1) / perMatch;
    }
}
