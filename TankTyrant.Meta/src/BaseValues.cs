using System.Collections.Generic;
using TankTyrant.Sim.Stats;

namespace TankTyrant.Meta
{
    /// <summary>
    /// The base value of each stat that item properties and primaries scale
    /// from.
    /// </summary>
    public static class BaseValues
    {
        /// <summary>
        /// Stats absent from this table have a base of 0, so every property or primary scaled from
        /// them contributes nothing.
        /// </summary>
        private static readonly Dictionary<StatId, int> Values = new Dictionary<StatId, int>
        {
            [StatId.Kaliber] = 8,
            [StatId.Focus] = 8,
            [StatId.Overdrive] = 8,
            [StatId.Tractie] = 8,
            [StatId.Firepower] = 12,
            [StatId.BlastRadius] = 9,
            [StatId.Precision] = 6,
            [StatId.Mobility] = 6,
            [StatId.Stamina] = 10,
            [StatId.Armor] = 6,
            [StatId.WindResist] = 10,
            [StatId.Haste] = 8,
            [StatId.SpecialCharge] = 22,
            [StatId.CritDamage] = 11,
            [StatId.Stability] = 5,
            [StatId.HealingPower] = 11,
            [StatId.Shield] = 7,
            [StatId.HealOverTime] = 7,
        };

        /// <summary>
        /// Unknown stats resolve to 0 rather than throwing, which lets callers multiply without a
        /// guard.
        /// </summary>
        public static int Of(StatId stat) => Values.TryGetValue(stat, out var value) ? value : 0;

        /// <summary>
        /// Which stat a primary property raises. Anything other than Kaliber,
        /// Focus or Overdrive raises Tractie.
        /// </summary>
        public static StatId StatOf(PrimaryStat primary) => primary switch
        {
            PrimaryStat.Kaliber => StatId.Kaliber,
            PrimaryStat.Focus => StatId.Focus,
            PrimaryStat.Overdrive => StatId.Overdrive,
            _ => StatId.Tractie,
        };
    }
}
