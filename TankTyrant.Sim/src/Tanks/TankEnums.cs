/*
 * Tank enums: which of three shots fires, the traits and specials a shot can carry, the tank roles
 * and the zone kinds. MatchInput carries a ShotKind as an int in Value2.
 */
namespace TankTyrant.Sim.Tanks
{
    public enum ShotKind
    {
        Shot1,
        Shot2,
        Special,
    }

    public enum ShotTrait : byte
    {
        None,
        Fast,
        Split,
        HealBlast,
        ShieldShot,
        Quake,
        SmallCluster,
        Paralyze,
        Undermine,
    }

    public enum SpecialKind : byte
    {
        None,
        ShieldDome,
        Overpower,
        Corrode,
        KeenEye,
        Cluster,
        ChainLightning,
        HealingWave,
        ImpactCrater,
    }

    public enum TankRole
    {
        Starter,
        Tank,
        Precision,
        Zone,
        Ground,
    }

    public enum ZoneKind : byte
    {
        Fire,
        Electric,
    }
}
