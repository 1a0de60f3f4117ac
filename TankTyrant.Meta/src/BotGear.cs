using System;
using TankTyrant.Sim.Math;
using TankTyrant.Sim.Stats;
using TankTyrant.Sim.Tanks;

namespace TankTyrant.Meta;

/// <summary>
/// Bot outfits precomputed at gearup scale (hook_matchmaking_inzet_fix, wat werkt): a bot's stats are its
/// share of the item budget. That share scales with the shown score against the target score, clamped
/// between 80% and 120%, so an offline fight weighs about the same as the online fight it replaces
/// (hook_botwedstrijdstand, season 5).
/// </summary>
public static class BotGear
{
    public static StatBlock For(StatBlock budget, int sharePermille, TankRole role, int shownScore, int targetScore, int seed)
    {
        // The same seed always gives the same bot, so every side computes the same outfit.
        var rng = new Pcg32((uint)seed, 21);
        // Clamped to 800-1200 permille of the share. Example: score 1500 against target 1000 gives
        // 1200.
        int cpuFactor = Math.Max(800, Math.Min(1200, shownScore * 1000 / Math.Max(1, targetScore)));
        int share = sharePermille * cpuFactor / 1000;
        var stats = new StatBlock();
        int offence = 0;
        foreach (StatId id in Enum.GetValues(typeof(StatId)))
        {
            // Integer division truncates each stat's share toward zero.
            int share_ = budget[id] * share / 1000;
            if (id == StatId.Kaliber || id == StatId.Tractie || id == StatId.Focus || id == StatId.Overdrive)
            {
                // All four offence stats are pooled unvaried and then put into the role's primary
                // stat.
                offence += share_;
                continue;
            }
            // Non-offence stats are varied by ±30% from the seeded stream.
            stats[id] = share_ * rng.NextInt(700, 1300) / 1000;
        }
        stats[PrimaryOf(role)] = offence;
        return stats;
    }

    /// <summary>The stat a role's whole offence budget goes into.</summary>
    public static StatId PrimaryOf(TankRole role) => role switch
    {
        TankRole.Tank => StatId.Kaliber,
        TankRole.Precision => StatId.Focus,
        TankRole.Zone => StatId.Overdrive,
        _ => StatId.Tractie,
    };
}
