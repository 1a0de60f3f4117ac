using TankTyrant.Sim.Math;
using TankTyrant.Sim.Tanks;

namespace TankTyrant.Sim.Stats
{
    /// <summary>
    /// A tank's effective numbers for one match: its class plus its stat block. MaxHp, Shield and
    /// MoveRange are flat; the rest are permille (1000 = 100%).
    /// </summary>
    public sealed class CombatStats
    {
        /// <summary>A critical hit's multiplier before CritDamage, permille.</summary>
        private const int BaseCritMultiplier = 1400;
        /// <summary>Extra damage of a direct hit, permille.</summary>
        private const int BaseDirectHitBonus = 200;

        public int MaxHp;
        public int Shield;
        public int MoveRange;
        public int Stability;
        /// <summary>Share of the wind the tank's shells feel; 1000 is all of it.</summary>
        public int WindFactor;
        public int BlastRadius;
        public int DamageBonus;
        public int CritChance;
        public int CritMultiplier;
        /// <summary>Damage taken is cut by this permille.</summary>
        public int Armor;
        public int Aiming;
        public int DirectHitBonus;
        public int Haste;
        public int SpecialCharge;
        public int HealingPower;
        public int HealOverTime;
        public int GearPower;
        public int ClassSpecial;
        public int ReflectDome;
        public int AntiAir;

        /// <summary>
        /// <paramref name="stats"/> may be null (no gear). Of the four primaries only the one of
        /// the tank's role counts, as damage; a null role means the class's own.
        /// </summary>
        public static CombatStats Compute(TankDefinition def, StatBlock stats, TankRole? role)
        {
            stats ??= new StatBlock();
            return new CombatStats
            {
                MaxHp = def.Hp + stats[StatId.Stamina],
                Shield = stats[StatId.Shield],
                MoveRange = def.MoveRange + stats[StatId.Mobility],
                Stability = stats[StatId.Stability],
                WindFactor = 1000 - stats[StatId.WindResist],
                BlastRadius = stats[StatId.BlastRadius],
                DamageBonus = stats[StatId.Firepower] + Primary(stats, role ?? def.Role),
                CritChance = stats[StatId.Precision],
                CritMultiplier = BaseCritMultiplier + stats[StatId.CritDamage],
                Armor = stats[StatId.Armor],
                Aiming = stats[StatId.Precision],
                DirectHitBonus = BaseDirectHitBonus,
                Haste = stats[StatId.Haste],
                SpecialCharge = stats[StatId.SpecialCharge],
                HealingPower = stats[StatId.HealingPower],
                HealOverTime = stats[StatId.HealOverTime],
                GearPower = stats[StatId.GearPower],
                ClassSpecial = stats[StatId.ClassMastery],
                ReflectDome = stats[StatId.ReflectDome],
                AntiAir = stats[StatId.AntiAir],
            };
        }

        private static int Primary(StatBlock stats, TankRole role) => role switch
        {
            TankRole.Tank => stats[StatId.Kaliber],
            TankRole.Precision => stats[StatId.Focus],
            TankRole.Zone => stats[StatId.Overdrive],
            TankRole.Ground => stats[StatId.Tractie],
            _ => 0,
        };

        /// <summary>
        /// The attacker's bonus (none from the environment, a null attacker), the crit multiplier,
        /// the class mastery on specials, then the target's armor. Example: 100 with +200 bonus on a
        /// crit of 1400 against 300 armor gives 100 * 1.2 * 1.4 * 0.7 = 117.
        /// </summary>
        public static int ModifyDamage(int damage, CombatStats attacker, CombatStats target, bool critical, bool special)
        {
            long d = damage;
            if (attacker != null)
            {
                d = d * (1000 + attacker.DamageBonus) / 1000;
                if (critical) d = d * attacker.CritMultiplier / 1000;
                if (special) d = d * (1000 + attacker.ClassSpecial) / 1000;
            }
            d = d * (1000 - target.Armor) / 1000;
            return (int)d;
        }

        /// <summary>Every field in declaration order.</summary>
        public void WriteHash(ref StateHasher h)
        {
            h.Add(MaxHp);
            h.Add(Shield);
            h.Add(MoveRange);
            h.Add(Stability);
            h.Add(WindFactor);
            h.Add(BlastRadius);
            h.Add(DamageBonus);
            h.Add(CritChance);
            h.Add(CritMultiplier);
            h.Add(Armor);
            h.Add(Aiming);
            h.Add(DirectHitBonus);
            h.Add(Haste);
            h.Add(SpecialCharge);
            h.Add(HealingPower);
            h.Add(HealOverTime);
            h.Add(GearPower);
            h.Add(ClassSpecial);
            h.Add(ReflectDome);
            h.Add(AntiAir);
        }
    }
}
