/*
 * Turns lifetime profile statistics and recorded feats into tiered medals and the bonuses they
 * grant. Each MedalDefinition reads its progress through a delegate. Tier compares that progress
 * against goals from GoalFor and BaseGoal, while a hidden feat jumps straight to FeatTier once
 * recorded. Bonuses scale by tier through BonusShare, and CombatBonus and CreditBonus sum them
 * over the equipped medals that are still earned, returning nothing in ranked play. Toggle equips
 * only known, earned ids while a slot is free, DropUnearned prunes the rest, and AddFeat grants
 * LivingLegend once every match feat is held.
 */
using System;
using System.Collections.Generic;
using TankTyrant.Sim.Stats;

namespace TankTyrant.Meta
{
    // Medals: earned from lifetime statistics or from hidden feats. Up to
    // MaxActive medals can be equipped; equipped, earned medals grant a
    // stat or credit bonus, and none at all in ranked play.
    public static class Medals
    {
        public const int MaxActive = 5;
        public const int Tiers = 5;    // effort tiers on a statistic

        // Share of Goal (permille) needed for each tier, and share of the
        // medal's bonus paid at each tier.
        private static readonly int[] GoalShare = { 100, 400, 1000, 2500, 6000 };
        /// <summary>
        /// Tier 3 pays the full listed bonus, and tier 5 pays two and a half times it.
        /// </summary>
        private static readonly int[] BonusShare = { 250, 500, 1000, 1500, 2500 };
        /// <summary>
        /// Multiplies every non-hidden goal, explicit TierGoals included; hidden feats use their
        /// goals unscaled.
        /// </summary>
        public const int GoalScale = 5;

        // Tier goals of the hidden feats.
        private static readonly long[] FeatGoals = { 1, 3, 10, 25, 50 };
        /// <summary>
        /// AddFeat grants this once every id in FeatIds is recorded; it is not itself in FeatIds.
        /// </summary>
        public const string LivingLegend = "living_legend";
        public const string Globetrotter = "globetrotter";
        /// <summary>
        /// These feats are not in FeatIds, so LivingLegend does not require them and a match cannot
        /// record them.
        /// </summary>
        public static readonly string[] CollectionFeatIds =
            { "crash_test_hero", Globetrotter };
        /// <summary>
        /// Feats a match may report; MatchRewards records only these, and holding all of them earns
        /// LivingLegend.
        /// </summary>
        public static readonly string[] FeatIds =
        {
            "one_shot_wonder", "double_trouble", "headwind_hero", "nice",
            "splashdown", "sky_sniper", "backstabber", "untouchable",
            "last_stand", "ace", "lifesaver", "crate_sniper",
            "mayhem_champion", "quad_kill", "famous", "nice_knowing_you",
            "serial_killer"
        };

        /// <summary>
        /// A recorded hidden feat reports this tier, which pays its full bonus because BonusShare
        /// is 1000 there.
        /// </summary>
        public const int FeatTier = 3;

        /// <summary>
        /// Statistic medals come first, then the hidden feats; Get returns the first entry with a
        /// given Id.
        /// </summary>
        public static readonly MedalDefinition[] All =
        {
            new MedalDefinition {
                // Explicit TierGoals replace the GoalShare split; scaled by 5 they become 5, 25,
                // 100, 200 and 375 matches, and tier 1 pays no bonus.
                Id = "first_steps",
                Progress = p => p.MatchesPlayed,
                Goal = 20, TierGoals = new long[] { 1, 5, 20, 40, 75 },
                CreditBonus = 10, TinIsPatOnTheBack = true },
            new MedalDefinition {
                Id = "sharp_eye",
                Progress = p => p.TotalDamage,
                Goal = 50000, Stat = StatId.Precision, StatValue = 10 },
            new MedalDefinition {
                Id = "field_medic",
                Progress = p => p.TotalHealing,
                Goal = 10000, Stat = StatId.HealingPower, StatValue = 20 },
            new MedalDefinition {
                Id = "veteran",
                Progress = p => p.MatchesPlayed,
                Goal = 50, Stat = StatId.Mobility, StatValue = 30 },
            new MedalDefinition {
                Id = "victor",
                Progress = p => p.MatchesWon,
                Goal = 25, Stat = StatId.Stamina, StatValue = 30 },
            new MedalDefinition {
                Id = "treasurer",
                Progress = p => p.CreditsEarned,
                Goal = 1000000, CreditBonus = 20 },
            new MedalDefinition {
                Id = "warlord",
                Progress = p => p.MatchesWon,
                Goal = 250, Stat = StatId.WindResist, StatValue = 10 },
            new MedalDefinition {
                Id = "destroyer",
                Progress = p => p.TotalDamage,
                Goal = 1000000, Stat = StatId.BlastRadius, StatValue = 30 },
            new MedalDefinition {
                Id = "unbroken",
                Progress = p => p.WinsAlive,
                Goal = 20, Stat = StatId.Shield, StatValue = 40 },
            new MedalDefinition {
                Id = "hard_as_nails",
                Progress = p => p.HardWins,
                Goal = 10, Stat = StatId.Armor, StatValue = 6 },
            new MedalDefinition {
                Id = "heavy_hitter",
                Progress = p => p.BigDamageMatches,
                Goal = 15, Stat = StatId.Firepower, StatValue = 20 },
            new MedalDefinition {
                Id = "tactician",
                Progress = p => p.AbilitiesUsedTotal,
                Goal = 30, Stat = StatId.SpecialCharge, StatValue = 10 },
            new MedalDefinition {
                Id = "collector",
                Progress = p => p.OwnedCosmetics.FindAll(k => p.GiftedCosmetics == null || !p.GiftedCosmetics.Contains(k)).Count,
                Goal = 8, CreditBonus = 10 },
            new MedalDefinition {
                Id = "benefactor",
                Progress = p => p.ClanTyriumDonated / 10000,
                Goal = 20, CreditBonus = 15 },
            new MedalDefinition {
                Id = "big_battles",
                Progress = p => p.BigBattles,
                Goal = 15, Stat = StatId.CritDamage, StatValue = 40 },
            Feat("one_shot_wonder", StatId.Precision, 8),
            Feat("double_trouble", StatId.BlastRadius, 20),
            Feat("headwind_hero", StatId.Haste, 30),
            Feat("nice", null, 0, 10),
            Feat("splashdown", StatId.Firepower, 15),
            Feat("sky_sniper", StatId.WindResist, 8),
            Feat("backstabber", StatId.BlastRadius, 20),
            Feat("untouchable", StatId.Armor, 5),
            Feat("last_stand", StatId.Stamina, 25),
            Feat("ace", StatId.SpecialCharge, 8),
            Feat("lifesaver", StatId.HealingPower, 15),
            Feat("crate_sniper", StatId.WindResist, 6),
            Feat("mayhem_champion", StatId.Precision, 8),
            Feat("quad_kill", StatId.BlastRadius, 20),
            Feat("famous", null, 0, 10),
            Feat("serial_killer", StatId.BlastRadius, 20),
            Feat("nice_knowing_you", StatId.Stamina, 25),
            Feat(LivingLegend, null, 0),
            Feat("crash_test_hero", null, 0),
            Feat(Globetrotter, null, 0),
        };

        /// <summary>
        /// A feat medal is hidden, shares FeatGoals and takes the feat's stored count as its
        /// progress; a null stat means it gives no stat bonus.
        /// </summary>
        private static MedalDefinition Feat(string id, StatId? stat, int value, int credits = 0) =>
            new MedalDefinition
            {
                Id = id, Hidden = true, TierGoals = FeatGoals, Goal = FeatGoals[2],
                Progress = p => FeatCount(p, id), Stat = stat, StatValue = value,
                CreditBonus = credits
            };

        /// <summary>
        /// Hidden medals use the base goal unscaled.
        /// </summary>
        public static long GoalFor(MedalDefinition medal, int tier) =>
            (medal.Hidden ? 1 : GoalScale) * BaseGoal(medal, tier);

        /// <summary>
        /// Returns the count of the first matching entry, or 0 when the feat was never recorded.
        /// </summary>
        public static long FeatCount(PlayerProfile p, string id)
        {
            foreach (var f in p.Feats) if (f.Id == id) return f.Count;
            return 0;
        }

        public static void AddFeat(PlayerProfile p, string id)
        {
            // A feat is stored once with count 1; repeats change nothing.
            foreach (var f in p.Feats) if (f.Id == id) return;
            p.Feats.Add(new FeatCount { Id = id, Count = 1 });
            // Skips the LivingLegend check when LivingLegend was just added or is already held.
            if (id == LivingLegend || FeatCount(p, LivingLegend) != 0) return;
            if (Array.TrueForAll(FeatIds, f => FeatCount(p, f) > 0))
                p.Feats.Add(new FeatCount { Id = LivingLegend, Count = 1 });
        }
        private static long BaseGoal(MedalDefinition medal, int tier)
        {
            // Tier is clamped to 1..5 before indexing, so tier 0 reads the first goal.
            if (medal.TierGoals != null)
                return medal.TierGoals[Math.Max(1, Math.Min(Tiers, tier)) - 1];
            long goal = 0;
            // Each tier takes its GoalShare of Goal but at least one more than the tier before, so
            // goals keep rising: collector's Goal 8 gives 1, 3, 8, 20, 48 before scaling.
            for (int i = 1; i <= tier; i++)
                goal = Math.Max(goal + 1, medal.Goal * GoalShare[i - 1] / 1000);
            return goal;
        }

        public static int Tier(PlayerProfile p, MedalDefinition medal)
        {
            long progress = medal.Progress(p);
            // Hidden feats ignore their tier goals; any recorded count gives FeatTier.
            if (medal.Hidden)
                return progress < 1 ? 0 : FeatTier;
            int earned = 0;
            // Keeps the highest tier whose goal is met; because goals rise, this equals the number
            // of tiers met.
            for (int i = 1; i <= Tiers; i++)
                if (progress >= GoalFor(medal, i)) earned = i;
            return earned;
        }

        /// <summary>
        /// Only tier 1 of a medal flagged TinIsPatOnTheBack grants no bonus.
        /// </summary>
        public static bool IsPatOnTheBack(MedalDefinition medal, int tier)
            => medal.TinIsPatOnTheBack && tier == 1;

        /// <summary>
        /// Tier 1 pays a quarter: veteran's StatValue 30 gives 30*250/1000 = 7.
        /// </summary>
        public static int StatBonus(MedalDefinition medal, int tier) =>
            tier > 0 && !IsPatOnTheBack(medal, tier) ? medal.StatValue * BonusShare[tier - 1] / 1000 : 0;

        /// <summary>
        /// first_steps at tier 2 gives 10*500/1000 = 5 permille of credits.
        /// </summary>
        public static int CreditBonusFor(MedalDefinition medal, int tier) =>
            tier > 0 && !IsPatOnTheBack(medal, tier) ? medal.CreditBonus * BonusShare[tier - 1] / 1000 : 0;

        /// <summary>
        /// Returns null when no medal has this id.
        /// </summary>
        public static MedalDefinition Get(string id) => Array.Find(All, m => m.Id == id);

        public static bool Earned(PlayerProfile p, MedalDefinition medal) =>
            Tier(p, medal) > 0;

        // Unequips an active medal, or equips an earned one while a slot is free.
        public static bool Toggle(PlayerProfile p, string id)
        {
            // Unequipping always succeeds, even for a medal that is no longer earned.
            if (p.ActiveMedals.Remove(id)) return true;
            var m = Get(id);
            // Unknown, unearned and over-cap medals are refused with false.
            if (m == null || !Earned(p, m)) return false;
            if (p.ActiveMedals.Count >= MaxActive) return false;
            p.ActiveMedals.Add(id);
            return true;
        }

        /// <summary>
        /// Removes equipped ids that are unknown or whose progress no longer reaches tier 1.
        /// </summary>
        public static void DropUnearned(PlayerProfile p) =>
            p.ActiveMedals.RemoveAll(id =>
            {
                var m = Get(id);
                return m == null || !Earned(p, m);
            });

        // Stat bonus of the equipped, earned medals; none in ranked play.
        public static StatBlock CombatBonus(PlayerProfile p, bool ranked)
        {
            var block = new StatBlock();
            // Ranked play gets an empty block.
            if (ranked) return block;
            foreach (var id in p.ActiveMedals)
            {
                var m = Get(id);
                // Feats without a stat, such as nice, add nothing here.
                if (m != null && m.Stat.HasValue && Earned(p, m))
                    block.Add(m.Stat.Value, StatBonus(m, Tier(p, m)));
            }
            return block;
        }

        /// <summary>
        /// Sums the credit permille of equipped, earned medals; MatchRewards adds this sum to 1000
        /// to get MedalPermille.
        /// </summary>
        public static int CreditBonus(PlayerProfile p, bool ranked)
        {
            if (ranked) return 0;
            int sum = 0;
            foreach (var id in p.ActiveMedals)
            {
                var m = Get(id);
                if (m != null && Earned(p, m)) sum += CreditBonusFor(m, Tier(p, m));
            }
            return sum;
        }
    }
}
