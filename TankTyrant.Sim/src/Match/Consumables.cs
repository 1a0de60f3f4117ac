namespace TankTyrant.Sim.Match;

/// <summary>
/// Consumable rules: the per-team charge kit, the base amount per kind,
/// the delay before an activation takes effect and the follow-up turns.
/// </summary>
public static class Consumables
{
    /// <summary>Number of consumable kinds.</summary>
    public const int Count = 2;

    /// <summary>Kit per team: [smallKindCharges, teamKindCharges].</summary>
    public static int[] DefaultCharges(int teamHeals = 1)
        => new int[] { 2, teamHeals };

    /// <summary>Base amount per kind: 44 for Repair, 22 for Team Repair.</summary>
    public static int BaseAmount(ConsumableKind kind)
        => kind == ConsumableKind.Repair ? 44 : 22;

    /// <summary>Ticks between activation and effect.</summary>
    public const int Delay = 80;

    /// <summary>Follow-up turns after the instant part.</summary>
    public const int HotTurns = 3;
}
