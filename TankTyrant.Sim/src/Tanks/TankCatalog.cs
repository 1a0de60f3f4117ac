/*
 * Builds one ordered, read-only list of tank definitions, each with a role, hit points, move
 * range, angle limits, a base delay and three shots (two regular ones and a special), some with
 * extra tuning fields such as speed, dive gravity or team heals. Get looks a class up by its Id by
 * walking that list in order. Nothing here changes after the static initializer runs, so every
 * caller, and every peer, sees the same entries in the same positions.
 */
using System.Collections.Generic;

namespace TankTyrant.Sim.Tanks
{
    /// <summary>
    /// The nine tank classes. The order is fixed: seeded shuffles of this list (bot rosters) must
    /// pick the same classes on every peer.
    /// </summary>
    public static class TankCatalog
    {
        /// <summary>
        /// The array is created once, when the class first initializes, and handed out as
        /// IReadOnlyList so callers read entries by index without replacing them. Each Role feeds
        /// CombatStats.Primary: Tank, Precision, Zone and Ground each pick one primary stat as
        /// extra damage, while Starter falls through to the default arm there and gets no primary
        /// bonus at all.
        /// </summary>
        public static readonly IReadOnlyList<TankDefinition> Tanks = new[]
        {
            // The recruit: plain shells, its special a big one.
            new TankDefinition
            {
                // Hp and MoveRange are base values, not final ones: CombatStats.Compute adds
                // Stamina to Hp and Mobility to MoveRange. For example, the starter with 50
                // Stamina and 10 Mobility ends up with a MaxHp of 650 and a MoveRange of 70.
                Id = "starter", Role = TankRole.Starter, Hp = 600, MoveRange = 60, MinAngle = 10, MaxAngle = 80, BaseDelay = 100,
                Shot1 = new ShotDefinition { Damage = 150, Radius = 30 },
                Shot2 = new ShotDefinition { Damage = 210, Radius = 36, ExtraDelay = 20 },
                Special = new ShotDefinition { Damage = 300, Radius = 44, ExtraDelay = 40 },
            },
            new TankDefinition
            {
                Id = "bulwark", Role = TankRole.Tank, Hp = 900, MoveRange = 45, MinAngle = 15, MaxAngle = 75, BaseDelay = 110,
                Shot1 = new ShotDefinition { Damage = 140, Radius = 30 },
                Shot2 = new ShotDefinition { Damage = 180, Radius = 34, ExtraDelay = 20, Trait = ShotTrait.ShieldShot },
                Special = new ShotDefinition { Damage = 120, Radius = 30, ExtraDelay = 40, Effect = SpecialKind.ShieldDome },
            },
            new TankDefinition
            {
                Id = "hammer", Role = TankRole.Tank, Hp = 850, MoveRange = 45, MinAngle = 20, MaxAngle = 80, BaseDelay = 110,
                Shot1 = new ShotDefinition { Damage = 150, Radius = 32 },
                Shot2 = new ShotDefinition { Damage = 200, Radius = 36, ExtraDelay = 20, Trait = ShotTrait.Quake },
                Special = new ShotDefinition { Damage = 260, Radius = 40, ExtraDelay = 40, Effect = SpecialKind.Overpower },
            },
            new TankDefinition
            {
                Id = "viper", Role = TankRole.Precision, Hp = 650, MoveRange = 60, MinAngle = 5, MaxAngle = 75, BaseDelay = 95,
                Shot1 = new ShotDefinition { Damage = 110, Radius = 26 },
                Shot2 = new ShotDefinition { Damage = 60, Radius = 20, ExtraDelay = 20, Trait = ShotTrait.SmallCluster },
                Special = new ShotDefinition { Damage = 140, Radius = 30, ExtraDelay = 40, Effect = SpecialKind.Corrode,
                    Zone = new ZoneDefinition { Radius = 40, Amount = 40, Turns = 3, Kind = ZoneKind.Fire } },
            },
            new TankDefinition
            {
                Id = "hawk", Role = TankRole.Precision, Hp = 600, MoveRange = 65, MinAngle = 0, MaxAngle = 70, BaseDelay = 95,
                SpeedPermille = 1100,
                Shot1 = new ShotDefinition { Damage = 160, Radius = 24 },
                Shot2 = new ShotDefinition { Damage = 190, Radius = 24, ExtraDelay = 20, Trait = ShotTrait.Fast },
                Special = new ShotDefinition { Damage = 280, Radius = 28, ExtraDelay = 40, Effect = SpecialKind.KeenEye },
            },
            new TankDefinition
            {
                Id = "rattle", Role = TankRole.Zone, Hp = 700, MoveRange = 55, MinAngle = 20, MaxAngle = 85, BaseDelay = 100,
                Shot1 = new ShotDefinition { Damage = 130, Radius = 30 },
                Shot2 = new ShotDefinition { Damage = 110, Radius = 28, ExtraDelay = 20, Trait = ShotTrait.Split },
                Special = new ShotDefinition { Damage = 40, Radius = 16, ExtraDelay = 50, Effect = SpecialKind.Cluster },
            },
            new TankDefinition
            {
                Id = "tempest", Role = TankRole.Zone, Hp = 650, MoveRange = 55, MinAngle = 15, MaxAngle = 80, BaseDelay = 100,
                Shot1 = new ShotDefinition { Damage = 140, Radius = 30 },
                Shot2 = new ShotDefinition { Damage = 120, Radius = 30, ExtraDelay = 20, Trait = ShotTrait.Paralyze },
                Special = new ShotDefinition { Damage = 200, Radius = 34, ExtraDelay = 40, Effect = SpecialKind.ChainLightning,
                    Zone = new ZoneDefinition { Radius = 36, Amount = 30, Turns = 2, Kind = ZoneKind.Electric } },
            },
            // Its shells dive steeply once they fall.
            new TankDefinition
            {
                Id = "mole", Role = TankRole.Ground, Hp = 750, MoveRange = 70, MinAngle = 10, MaxAngle = 80, BaseDelay = 100,
                DiveGravityPermille = 1400,
                Shot1 = new ShotDefinition { Damage = 140, Radius = 28 },
                Shot2 = new ShotDefinition { Damage = 170, Radius = 30, ExtraDelay = 20, Trait = ShotTrait.Undermine },
                Special = new ShotDefinition { Damage = 220, Radius = 34, ExtraDelay = 40, Effect = SpecialKind.ImpactCrater },
            },
            // The medic: its special is the healing wave, which fires no shell.
            new TankDefinition
            {
                Id = "anchor", Role = TankRole.Ground, Hp = 700, MoveRange = 55, MinAngle = 10, MaxAngle = 80, BaseDelay = 100,
                TeamHealCharges = 2, TeamHealPermille = 1500,
                Shot1 = new ShotDefinition { Damage = 130, Radius = 30 },
                Shot2 = new ShotDefinition { Damage = 150, Radius = 32, ExtraDelay = 20, Trait = ShotTrait.HealBlast },
                Special = new ShotDefinition { ExtraDelay = 50, Effect = SpecialKind.HealingWave },
            },
        };

        /// <summary>Null for an unknown id.</summary>
        public static TankDefinition Get(string id)
        {
            // A linear scan over the entries with an ordinal, case-sensitive string comparison, so
            // "Hawk" does not match "hawk". If two entries ever shared an Id, the earlier one
            // would win. A null id matches none of the entries, because every Id in the list is
            // set.
            foreach (TankDefinition tank in Tanks)
                if (tank.Id == id) return tank;
            // Callers must check for null before they use the result. CombatStats.Compute reads
            // def.Hp and def.MoveRange straight away, so passing it an unknown id's result would
            // throw a NullReferenceException.
            return null;
        }
    }
}
