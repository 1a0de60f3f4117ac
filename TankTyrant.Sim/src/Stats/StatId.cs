/*
 * Names the 22 stat kinds, numbered 0 to 21 in declared order because no values are given.
 */
namespace TankTyrant.Sim.Stats
{
    public enum StatId
    {
        Kaliber,
        Focus,
        Overdrive,
        Tractie,
        Firepower,
        Precision,
        CritDamage,
        BlastRadius,
        Stamina,
        Armor,
        Shield,
        Stability,
        Haste,
        Mobility,
        SpecialCharge,
        HealingPower,
        HealOverTime,
        WindResist,
        GearPower,
        AntiAir,
        ReflectDome,
        ClassMastery,
    }
}
