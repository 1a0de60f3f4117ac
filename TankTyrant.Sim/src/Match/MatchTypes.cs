/*
 * Small enums and value records shared by the match simulation: abilities, effects, crates and
 * events, plus the dome, event and zone structs.
 */
using System;
using TankTyrant.Sim.Math;
using TankTyrant.Sim.Tanks;

namespace TankTyrant.Sim.Match
{
    /// <summary>
    /// TankState.HasUsed tests bit (1 &lt;&lt; kind) of AbilitiesUsed, so Teleport is bit 0, Dome
    /// is bit 1 and AntiAir is bit 2. A new member takes the next bit.
    /// </summary>
    public enum AbilityKind : byte
    {
        Teleport,
        Dome,
        AntiAir,
    }

    public struct BarrierDome
    {
        public FixVec2 Center;
        public int Owner;
    }

    public enum ClassFxKind : byte
    {
        Earthquake,
        Paralyzed,
        PoisonTick,
        ShieldShot,
        TopGuard,
        BurrowCrater,
        Undermine,
        ImpactCrater,
        MedicSelfHeal,
        BowlBonus,
    }

    /// <summary>
    /// The UseItem input stores these values, so reordering the members would swap Repair (0) and
    /// TeamRepair (1).
    /// </summary>
    public enum ConsumableKind
    {
        Repair,
        TeamRepair,
    }

    public enum CrateKind : byte
    {
        Heal,
        DoubleDamage,
        Shield,
        Fuel,
        Teleport,
        Mystery,
    }

    /// <summary>
    /// One record shape serves every MatchEventKind. Which of Point, Tank, Amount and Value matter
    /// depends on Kind.
    /// </summary>
    public struct MatchEvent
    {
        public MatchEventKind Kind;
        public FixVec2 Point;
        public int Tank;
        public int Amount;
        public int Value;
    }

    public enum MatchEventKind : byte
    {
        TurnStarted,
        Fired,
        Explosion,
        Damaged,
        Healed,
        CriticalHit,
        StatusApplied,
        ZoneCreated,
        ItemUsed,
        UniqueEffectTriggered,
        SpecialEffect,
        AbilityUsed,
        DomeBlocked,
        AntiAirLaunch,
        Intercepted,
        TankDied,
        MatchFinished,
        TurnEffects,
        Skipped,
        CrateDropped,
        CratePicked,
        CrateDestroyed,
        ShellInWater,
        WaveStarted,
        ZonePushed,
        Salvo,
        ShellInPool,
        ClassFx,
        Collapse,
        TargetDown,
        TargetsReset,
        PlayerRespawned,
        ShellVanished,
        CeilingMoving,
    }

    public enum StatusKind : byte
    {
        Burn,
        HealOverTime,
        Dome,
        AntiAir,
        Poison,
        Paralyzed,
    }

    /// <summary>
    /// A tank can hold several of these at once. TankState.Has and Unused test them with bitwise
    /// AND, so each member must stay a distinct power of two.
    /// </summary>
    [Flags]
    public enum UniqueEffect
    {
        None = 0,
        ColdStart = 1,
        LastStand = 2,
        Untouchable = 4,
        Overcharge = 8,
        DoubleTap = 16,
    }

    public struct Zone
    {
        public FixVec2 Center;
        public int Radius;
        public int Amount;
        public int TurnsLeft;
        public int Owner;
        public int Team;
        public ZoneKind Kind;
    }
}
