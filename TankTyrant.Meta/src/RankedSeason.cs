using System;
using TankTyrant.Sim.Stats;
using TankTyrant.Sim.Tanks;

namespace TankTyrant.Meta
{
    /// <summary>The Ranked season's tuning: every class at the same level with the
    /// same gear for everyone.</summary>
    public static class RankedSeason
    {
        /// <summary>The tank classes playable in Ranked; anything else plays as the
        /// starter.</summary>
        public static readonly string[] Classes =
        {
            "starter", "bulwark", "hammer", "viper", "hawk",
            "rattle", "tempest", "mole", "anchor",
        };

        /// <summary>The current season.</summary>
        public const int Season = 1;

        /// <summary>The tank level held during the season.</summary>
        public const int TankRank = 1;

        /// <summary>The module tier every slot gets in Ranked.</summary>
        public const int ModuleTier = 4;

        /// <summary>Matches a player must have played before Ranked opens.</summary>
        public const int MatchesNeeded = 50;

        /// <summary>
        /// Case-sensitive exact match against the class list.
        /// </summary>
        public static bool IsClass(string tankId) =>
            Array.IndexOf(Classes, tankId) >= 0;

        /// <summary>The class's Ranked stats: the tank at the season's level with
        /// every slot at the season's module tier.</summary>
        public static StatBlock Stats(string tankId)
        {
            // Unknown ids quietly become the starter, so every id yields some stats.
            OwnedTank tank = new OwnedTank
            {
                TankId = IsClass(tankId) ? tankId : "starter",
                Level = TankRank,
            };
            // Eighteen module slots, all at the season's tier.
            int[] tiers = new int[18];
            for (int i = 0; i < tiers.Length; i++)
            {
                tiers[i] = ModuleTier;
            }
            // Passing null leaves out any player-specific input, so everyone gets the same stats
            // per class.
            return LoadoutCalculator.ComputeEasy(tank, tiers, null).Stats;
        }

        public static int[] StatsArray(string tankId)
        {
            StatBlock stats = Stats(tankId);
            int[] values = new int[StatBlock.Count];
            for (int i = 0; i < values.Length; i++)
            {
                // Assumes that StatId values run from 0 to StatBlock.Count - 1.
                values[i] = stats[(StatId)i];
            }
            return values;
        }

        /// <summary>
        /// Counts every match played, including deserts; a null profile is never open.
        /// </summary>
        public static bool Open(PlayerProfile p) =>
            p != null && p.MatchesPlayed >= MatchesNeeded;
    }
}
