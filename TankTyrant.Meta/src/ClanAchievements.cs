/*
 * Scores a clan's combined totals (a ClanTogether) against fixed ascending goal lists, one Def per
 * category. Tier reads a category's value and counts how many goals it meets. BonusPermille adds
 * the tiers of all ten categories, so the result runs from 0 to 50.
 */
using System;

namespace TankTyrant.Meta
{
    /// <summary>Clan achievements: tier goals over the clan's combined member totals
    /// (ClanTogether). The bonus is the sum of the tiers (0..5 per category).</summary>
    public static class ClanAchievements
    {
        public sealed class Def
        {
            public string Id;
            public Func<ClanTogether, long> Value;
            public long[] Goals;
        }

        /// <summary>
        /// The tyrium category divides by 10000, the same as Tyrium.UnitsPerTyrium, so its goals
        /// are in whole tyrium, rounded down.
        /// </summary>
        public static readonly Def[] All =
        {
            new Def { Id = "matches", Value = t => t.matches,
                      Goals = new long[] { 1000, 5000, 15000, 40000, 100000 } },
            new Def { Id = "wins",    Value = t => t.wins,
                      Goals = new long[] { 500, 2500, 7500, 20000, 50000 } },
            new Def { Id = "damage",  Value = t => t.damage,
                      Goals = new long[] { 1000000, 5000000, 15000000, 40000000, 100000000 } },
            new Def { Id = "healing", Value = t => t.healing,
                      Goals = new long[] { 100000, 500000, 1500000, 4000000, 10000000 } },
            new Def { Id = "credits", Value = t => t.credits,
                      Goals = new long[] { 2000000, 10000000, 30000000, 80000000, 200000000 } },
            new Def { Id = "kills",   Value = t => t.kills,
                      Goals = new long[] { 500, 2500, 7500, 20000, 50000 } },
            new Def { Id = "dailies", Value = t => t.dailies,
                      Goals = new long[] { 300, 1500, 5000, 12000, 30000 } },
            new Def { Id = "hard_wins", Value = t => t.hardWins,
                      Goals = new long[] { 200, 1000, 3000, 8000, 20000 } },
            new Def { Id = "feats",   Value = t => t.feats,
                      Goals = new long[] { 25, 100, 300, 800, 2000 } },
            new Def { Id = "tyrium",  Value = t => t.tyriumUnits / 10000,
                      Goals = new long[] { 10, 50, 150, 400, 1000 } },
        };

        /// <summary>0..5: how many goals of the category the clan's total reached.</summary>
        public static int Tier(Def def, ClanTogether together)
        {
            // A null total gives tier 0 in every category, so BonusPermille returns 0 without
            // reading any counter.
            if (together == null)
            {
                return 0;
            }
            long value = def.Value(together);
            int tier = 0;
            // The loop never breaks, so the last goal met sets the tier; with ascending goals that
            // equals the number of goals met. For example, wins of 3000 meet 500 and 2500 but not
            // 7500, giving tier 2.
            for (int i = 0; i < def.Goals.Length; i++)
            {
                if (value >= def.Goals[i])
                {
                    tier = i + 1;
                }
            }
            return tier;
        }

        /// <summary>Permille credit/tyrium bonus: 1 per tier, 50 at full mastery.</summary>
        public static int BonusPermille(ClanTogether together)
        {
            int permille = 0;
            foreach (Def def in All)
            {
                // Each category adds 1 permille per tier, so five tiers in every category gives
                // 50.
                permille += Tier(def, together);
            }
            return permille;
        }
    }
}
