using System;
using System.Collections.Generic;
using TankTyrant.Sim.Match;
using TankTyrant.Sim.Stats;
using TankTyrant.Sim.Tanks;

namespace TankTyrant.Meta
{
    // The most a player may *have*, in each stat, with everything at once.
    //
    // One number per stat, bounded by the tank and the rank, and checked against what is stored
    // for a player or a bot.
    public static class StatCaps
    {
        /// <summary>Every unique effect there is; a stored set with any other bit is refused.</summary>
        public static readonly UniqueEffect AllUniqueEffects =
            UniqueEffect.ColdStart | UniqueEffect.LastStand |
            UniqueEffect.Untouchable | UniqueEffect.Overcharge | UniqueEffect.DoubleTap;

        /// <summary>The number of gear slots.</summary>
        public const int Slots = 18;

        /// <summary>Per-mille: a whole share.</summary>
        public const int BotShareMax = 1000;

        /// <summary>The stored bot's strength, per-mille: 120 %.</summary>
        public const int BotStrengthMax = 1200;

        /// <summary>Its rolls, per-mille: 130 %.</summary>
        public const int BotRollMax = 1300;

        /// <summary>The caps of a tank at a rank and highest item level, one per stat; null for an
        /// unknown tank.</summary>
        public static int[] Max(string tankId, int rank, int maxTier = 8)
        {
            var tank = Tank(tankId);
            if (tank == null) return null;
            // Rank and tier are clamped before the cache key is built, so out-of-range requests
            // share the entry of the nearest valid rank or tier.
            rank = Clamp(rank, 1, LoadoutCalculator.TankMultipliers.Length);
            maxTier = Clamp(maxTier, 1, 8);
            // The cache is a plain Dictionary, so every read and write goes through this lock; the
            // returned array is shared and must not be changed by callers.
            lock (Cache)
            {
                if (Cache.TryGetValue((tank.Id, rank, maxTier), out var cached)) return cached;
                var caps = Compute(tank, rank, maxTier);
                Cache[(tank.Id, rank, maxTier)] = caps;
                return caps;
            }
        }

        /// <summary>The highest cap of any tank, per stat, at the top rank.</summary>
        public static int[] MaxAnyClass()
        {
            var caps = new int[StatBlock.Count];
            foreach (var tank in TankCatalog.Tanks)
            {
                // Assumes Max finds every catalog tank; a null here would throw.
                var c = Max(tank.Id, LoadoutCalculator.TankMultipliers.Length);
                for (int i = 0; i < caps.Length; i++)
                    caps[i] = Math.Max(caps[i], c[i]);
            }
            return caps;
        }

        /// <summary>What a bot may have been stored at: the caps of any tank, scaled by the bot's
        /// strength and rolls.</summary>
        ///
        /// <remarks>
        /// The primaries are scaled by the strength alone, and each of them is capped at the highest
        /// primary, since the stored points may be split between them in any way.
        /// </remarks>
        public static int[] BotMax()
        {
            // Not locked: two threads may both compute, and they produce the same values, so the
            // later write only replaces the earlier one.
            if (_botCaps != null) return _botCaps;
            var anyTank = MaxAnyClass();
            var caps = new int[StatBlock.Count];
            for (int stat = 0; stat < caps.Length; stat++)
                if (!IsPrimary((StatId)stat))
                    caps[stat] = (int)((long)anyTank[stat] * BotStrengthMax / 1000
                        * BotRollMax / 1000);
            // Primaries get the strength alone, on the highest single primary cap, and every
            // primary is given that same value, since stored points may sit on any one of them.
            int primaryCap = (int)((long)PrimarySum(anyTank) * BotStrengthMax / 1000);
            foreach (var primary in ItemCatalog.Primaries)
                caps[(int)BaseValues.StatOf(primary)] = primaryCap;
            return _botCaps = caps;
        }

        public static List<Violation> Check(int[] stats, int[] caps)
        {
            var violations = new List<Violation>();
            // A null stats array yields no violations; extra entries past the caps are ignored.
            for (int i = 0; stats != null && i < stats.Length && i < caps.Length; i++)
                if (stats[i] < 0 || stats[i] > caps[i])
                    violations.Add(new Violation((StatId)i, stats[i], caps[i]));
            return violations;
        }

        /// <summary>A player's stored stats, against the caps of the tank and rank; rank 0 is checked
        /// at the top rank. Returns a reason, or null.</summary>
        public static string CheckPlayer(string tankId, int rank, int[] stats, int uniqueEffects = 0)
        {
            if (Tank(tankId) == null) return $"tank {tankId}";
            // Rank 0 is allowed here and checked at the top rank below.
            if (rank < 0 || rank > LoadoutCalculator.TankMultipliers.Length) return $"rank {rank}";
            if ((uniqueEffects & ~(int)AllUniqueEffects) != 0) return $"unique {uniqueEffects}";

            var caps = Max(tankId, rank == 0 ? LoadoutCalculator.TankMultipliers.Length : rank);
            var violations = Check(stats, caps);
            var problems = new List<string>();
            foreach (var violation in violations)
                problems.Add(violation.ToString());
            // Primaries are also checked together: their sum, negatives counted as zero, may not
            // exceed the highest single primary cap.
            long personal = 0;
            foreach (var primary in ItemCatalog.Primaries)
                if (stats != null && (int)BaseValues.StatOf(primary) < stats.Length)
                    personal += Math.Max(0, stats[(int)BaseValues.StatOf(primary)]);
            if (personal > PrimarySum(caps))
                problems.Add($"primaries {personal} > {PrimarySum(caps)}");
            return problems.Count == 0 ? null : $"{tankId} r{(rank == 0 ? "?" : rank.ToString())}: " + string.Join(", ", problems);
        }

        /// <summary>A bot's stored stats, against <see cref="BotMax"/>. Returns a reason, or null.</summary>
        public static string CheckBot(string tankId, int[] stats)
        {
            if (Tank(tankId) == null) return $"tank {tankId}";
            // Stored hit points may sit below zero by as much as the tank's starter cut.
            const int hpSlot = (int)StatId.Stamina;
            // Only a value between minus the cut and -1 is lifted to zero; anything lower still
            // fails as negative.
            if (stats != null && hpSlot < stats.Length
                && stats[hpSlot] < 0 && stats[hpSlot] >= -BotRoster.StarterHpCut(tankId))
            {
                // Cloned so the caller's array is left unchanged.
                stats = (int[])stats.Clone();
                stats[hpSlot] = Math.Max(0, stats[hpSlot]);
            }
            var violations = Check(stats, BotMax());
            return violations.Count == 0 ? null : "bot " + tankId + ": " + string.Join(", ", violations);
        }

        private static int[] Compute(TankDefinition tank, int rank, int maxTier)
        {
            int rankMultiplier = LoadoutCalculator.TankMultiplier(rank);
            var caps = new int[StatBlock.Count];
            foreach (StatId stat in Enum.GetValues(typeof(StatId)))
            {
                long gear = 0;
                if (stat == StatId.GearPower)
                {
                    // The points the top item level's full power and the best set bonus add at this rank.
                    foreach (var (bonus, _) in SetBonusOptions(maxTier))
                        gear = Math.Max(gear, ((1000L + ItemLevels.FullPower(maxTier) + bonus)
                            * rankMultiplier / 1000 - 1000));
                }
                else if (stat == StatId.ClassMastery)
                {
                    // A fixed allowance for this stat, with no gear or rank scaling.
                    gear = 150;
                }
                else if (stat == StatId.AntiAir || stat == StatId.ReflectDome)
                {
                    var gem = AbilityKit(stat);
                    // Percentage stats come from the special kit only, one per socket at the top
                    // tier, with no rank scaling.
                    gear = gem == null ? 0 : (long)ItemLevels.Sockets(maxTier) * gem.Value;
                }
                else
                {
                    // Every reachable set bonus is tried, each with its fewest pieces, and the
                    // best total kept.
                    foreach (var (bonus, setPieces) in SetBonusOptions(maxTier))
                        gear = Math.Max(gear, GearMax(stat, bonus, setPieces, maxTier, rankMultiplier));
                    gear += KitMax(stat, maxTier, rankMultiplier);
                }
                if (stat == StatId.Stamina) gear += LoadoutCalculator.RankHp(tank.Hp, rank);
                if (stat == StatId.Firepower) gear += LoadoutCalculator.RankFirepower(rank);
                gear += MedalMax(stat);
                // Summed in long and cut to int.MaxValue so the stored int cannot wrap.
                caps[(int)stat] = (int)Math.Min(int.MaxValue, gear);
            }
            return caps;
        }

        /// <summary>The best item in every slot, with <paramref name="setPieces"/> slots given over to
        /// the best set piece there at the least loss.</summary>
        private static long GearMax(StatId stat, int setBonus, int setPieces, int maxTier, int mult)
        {
            var slotBest = new long[Slots];
            var slotSet = new long[Slots];
            foreach (var item in ItemCatalog.Items)
            {
                if (item.Level > maxTier) continue;
                int slot = (int)item.Slot;
                long max = ItemMax(item, stat, setBonus, mult);
                slotBest[slot] = Math.Max(slotBest[slot], max);
                if (item.Kind == ItemKind.SetPiece) slotSet[slot] = Math.Max(slotSet[slot], max);
            }
            long total = 0;
            var losses = new long[Slots];
            // Loss is what a slot gives up by holding its best set piece instead of its best item;
            // a slot with no set piece loses its whole best value.
            for (int slot = 0; slot < Slots; slot++) { total += slotBest[slot]; losses[slot] = slotBest[slot] - slotSet[slot]; }
            // Sorted ascending so the cheapest slots are given over to set pieces first.
            Array.Sort(losses);
            for (int k = 0; k < setPieces && k < Slots; k++) total -= losses[k];
            return total;
        }

        /// <summary>What one item can give a stat: its matching properties, and the primary of a set
        /// piece or a stream item.</summary>
        private static long ItemMax(ItemDefinition item, StatId stat, int setBonus, int mult)
        {
            int bare = ItemLevels.BarePower(item.Level);
            long amount = 0;
            for (int i = 0; i < item.Properties.Length; i++)
                if (item.Properties[i] == stat)
                    amount += (long)BaseValues.Of(stat) * ItemCatalog.PropertyWeight(item, i) / 1000
                        * (1000 + bare + setBonus) / 1000 * 1100 / 1000 * mult / 1000;
            // A set piece adds to its own primary only, never when Universal; a stream item adds
            // to every primary.
            if (IsPrimary(stat) && (item.Kind == ItemKind.SetPiece
                    ? item.Primary != PrimaryStat.Universal && BaseValues.StatOf(item.Primary) == stat
                    : item.Kind == ItemKind.Stream))
                amount += BaseValues.Of(stat) * (1000 + bare + setBonus) / 1000 * mult / 1000;
            return amount;
        }

        /// <summary>The stat's kit in every socket of every slot, in hundredths, scaled by rank and
        /// rounded up to whole points.</summary>
        private static long KitMax(StatId stat, int maxTier, int mult)
        {
            var gem = ItemCatalog.Gem("gem_" + stat.ToString().ToLowerInvariant());
            // Special kit is counted elsewhere; counting it here too would count it twice.
            if (gem == null || gem.Special) return 0;   // special kit is counted elsewhere
            // The fixed 18 equals Slots.
            long sockets = 18L * ItemLevels.Sockets(maxTier);
            long hundredths = ItemLevels.KitShared(sockets * ItemLevels.KitStatHundredths(gem, maxTier),
                sockets * ItemLevels.KitWeight(maxTier));
            // Scaled per-mille by rank, then hundredths rounded up: 250 becomes 3 points.
            return (hundredths * mult / 1000 + 100 - 1) / 100;
        }

        /// <summary>Every set bonus a loadout can reach, each with the fewest pieces that reach it.
        /// Sets start at item level four.</summary>
        private static List<(int bonus, int pieces)> SetBonusOptions(int maxTier)
        {
            var fewest = new Dictionary<int, int> { [0] = 0 };
            // No set can be worn below item level four, so only the zero bonus is offered.
            if (maxTier >= 4)
                Partitions(0, 0, 0, ItemCatalog.Sets.Count, fewest);
            var options = new List<(int, int)>();
            foreach (var pair in fewest)
                options.Add((pair.Key, pair.Value));
            return options;
        }

        /// <summary>Splits the slots between sets, one threshold per set, recording for each total bonus
        /// the fewest pieces that earn it.</summary>
        private static void Partitions(int from, int pieces, int bonus, int setsLeft,
                                       Dictionary<int, int> fewest)
        {
            // The empty combination is recorded too, so each level keeps the bonus reached so far.
            if (!fewest.TryGetValue(bonus, out int best) || pieces < best)
                fewest[bonus] = pieces;
            if (setsLeft == 0) return;
            // Thresholds are tried from the current index up, so each combination is seen once in
            // non-decreasing order.
            for (int size = from; size < SetDefinition.Thresholds.Length; size++)
            {
                int count = SetDefinition.Thresholds[size];
                // Pieces across all sets may not exceed the slot count.
                if (pieces + count <= Slots)
                    Partitions(size, pieces + count, bonus + SetDefinition.Bonus[size], setsLeft - 1, fewest);
            }
        }

        /// <summary>The five best medal bonuses for a stat; a hidden medal counts at level three, any
        /// other at five.</summary>
        private static long MedalMax(StatId stat)
        {
            var values = new List<int>();
            foreach (var medal in Medals.All)
                if (medal.Stat == stat) values.Add(Medals.StatBonus(medal, medal.Hidden ? 3 : 5));
            values.Sort((a, b) => b.CompareTo(a));
            long total = 0;
            for (int i = 0; i < values.Count && i < 5; i++)
                total += Math.Max(0, values[i]);
            return total;
        }

        private static GemDefinition AbilityKit(StatId stat)
        {
            foreach (var gem in ItemCatalog.Gems)
                if (gem.Special && gem.Stat == stat) return gem;
            return null;
        }

        /// <summary>The highest cap among the primaries.</summary>
        public static int PrimarySum(int[] caps)
        {
            // Despite the name, this is the highest primary cap, not a sum; a shortfall among
            // primaries adds nothing.
            int max = 0;
            foreach (var primary in ItemCatalog.Primaries)
                max = Math.Max(max, caps[(int)BaseValues.StatOf(primary)]);
            return max;
        }

        private static TankDefinition Tank(string id)
        {
            foreach (var tank in TankCatalog.Tanks)
                if (tank.Id == id) return tank;
            return null;
        }

        public static bool IsPrimary(StatId stat) =>
            stat == StatId.Kaliber || stat == StatId.Tractie
            || stat == StatId.Focus || stat == StatId.Overdrive;

        private static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;

        private static readonly Dictionary<(string, int, int), int[]> Cache = new();
        private static int[] _botCaps;

        public readonly struct Violation
        {
            public readonly StatId Stat;
            public readonly int Value;
            public readonly int Cap;

            public Violation(StatId stat, int value, int cap) { Stat = stat; Value = value; Cap = cap; }
            public override string ToString() =>
                Value < 0 ? $"{Stat} {Value} < 0" : $"{Stat} {Value} > {Cap}";
        }
    }
}
