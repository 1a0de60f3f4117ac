using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Sim.Match;
using TankTyrant.Sim.Stats;
using TankTyrant.Sim.Tanks;

namespace TankTyrant.Meta
{
    /// <summary>
    /// Turns owned items into the gameplay numbers a match uses. Free of
    /// save I/O, so that the bazaar preview and the real match compute
    /// identical values from this single source.
    /// </summary>
    public static class LoadoutCalculator
    {
        public const int EasyRoll = 1000;
        public const int RankFirepowerPermille = 80;
        public const int RankCreditsStep = 80;

        /// <summary>
        /// Class experience is applied after either mode, so easy and normal loadouts both get it.
        /// </summary>
        public static Result Compute(PlayerProfile p, OwnedTank tank, StatBlock medals = null)
        {
            var result = p.EasyMode
                ? ComputeEasy(tank, p.EasyTiers, medals)
                : Compute(tank, p.Find, medals);

            // The tank's class experience adds a per-mille bonus, which also
            // lifts the gear score by the same share.
            var classPermille = tank != null ? ClassXp.BonusPermille(ClassXp.Of(p, tank.TankId)) : 0;
            if (classPermille > 0)
            {
                result.Stats[StatId.ClassMastery] = classPermille;
                // Example: gear score 500 with 100 per-mille class bonus gives 500*1100/1000 =
                // 550, still capped at 1000.
                result.GearScore = Clamp(result.GearScore * (EasyRoll + classPermille) / EasyRoll, 1, EasyRoll);
            }
            return result;
        }

        /// <summary>
        /// Token bonuses granted by a tier: returns (absolute, variable).
        /// Below tier 6 there are none.
        /// </summary>
        public static (int absolute, int variable) EasyAbilities(int coreTier) => coreTier switch
        {
            >= 8 => (300, 200),
            7 => (200, 100),
            6 => (100, 0),
            _ => (0, 0),
        };

        /// <summary>
        /// Integer steps truncate in this order; reordering the divisions changes results by a
        /// point or so, and the preview must agree with the match.
        /// </summary>
        public static int EasyStatValue(StatId stat, int tier, int tankMultiplier)
            => (int)((long)BaseValues.Of(stat) * (EasyRoll + ItemLevels.BarePower(tier))
                     / EasyRoll * 1000 / EasyRoll * tankMultiplier / EasyRoll);

        /// <summary>
        /// Easy mode's rules: every slot's tier sets its stats directly,
        /// scaled by the tank's rank multiplier.
        /// </summary>
        public static Result ComputeEasy(OwnedTank tank, int[] tiers, StatBlock medals = null)
        {
            var result = new Result();

            // Tank rank multiplier, as a per-mille number.
            var tankMultiplier = result.TankMultiplier = TankMultiplier(tank.Level);

            var tankDef = TankCatalog.Get(tank.TankId ?? "starter");
            if (tankDef != null) result.Stats.Add(StatId.Stamina, RankHp(tankDef.Hp, tank.Level));
            result.Stats.Add(StatId.Firepower, RankFirepower(tank.Level));
            var equipped = 0;
            var powerSum = 0;
            var scoreSum = 0;
            // Slots past index 17 are ignored, matching the 18-slot denominator of the gear score.
            for (var slot = 0; tiers != null && slot < tiers.Length && slot < 18; slot++)
            {
                // Tiers are clamped to 0-8; tier 0 marks an empty slot and is skipped.
                var tier = System.Math.Max(0, System.Math.Min(8, tiers[slot]));
                if (tier == 0) continue;
                var power = ItemLevels.BarePower(tier);
                foreach (var stat in ItemCatalog.EasyStats((ItemSlot)slot, tier))
                    result.Stats.Add(stat, EasyStatValue(stat, tier, tankMultiplier));
                powerSum += power;
                scoreSum += ItemLevels.Score(power);
                equipped++;
            }

            // Tokens from the special module's tier: an absolute and a variable amount.
            var (tokenStat, tokenVariable) = EasyAbilities(tiers != null && (int)ItemSlot.SpecialModule < tiers.Length ? tiers[(int)ItemSlot.SpecialModule] : 0);
            var tokenAbsolute = tokenStat;
            var (tokenFire, tokenBlood) = (tokenAbsolute, tokenVariable);
            if (tokenFire > 0) result.Stats.Add(StatId.AntiAir, tokenFire);
            if (tokenBlood > 0) result.Stats.Add(StatId.ReflectDome, tokenBlood);

            result.Equipped = equipped;
            result.ItemPower = equipped == 0 ? 0 : powerSum / equipped;
            result.GearScore = GearScoreOf(scoreSum, tank.Level);
            result.CreditRating = CreditRatingOf(scoreSum, tank.Level);
            // (1000+avg)*tankRank/1000 - 1000, only while at least one item is equipped.
            result.Stats.Add(StatId.GearPower, equipped == 0 ? 0 : (EasyRoll + result.ItemPower) * tankMultiplier / EasyRoll - EasyRoll);
            if (medals != null) result.Stats.AddAll(medals);
            return result;
        }

        public static Result Compute(OwnedTank tank, Func<long, ItemInstance> findItem, StatBlock medals = null)
        {
            var result = new Result();

            // Tank rank multiplier: a per-mille number, 1.00-2.50x across
            // ranks 1-8.
            var tankMultiplier = result.TankMultiplier = TankMultiplier(tank.Level);

            var tankDef = TankCatalog.Get(tank.TankId ?? "starter");
            if (tankDef != null)
                result.Stats.Add(StatId.Stamina, RankHp(tankDef.Hp, tank.Level));
            result.Stats.Add(StatId.Firepower, RankFirepower(tank.Level));

            var items = new List<(ItemInstance inst, ItemDefinition def)>();
            foreach (var uid in tank.Equipped)
            {
                // A uid of 0 is an empty slot; items whose definition cannot be found are skipped
                // and count nowhere.
                if (uid == 0) continue;
                var inst = findItem(uid);
                var def = inst != null ? ItemCatalog.Item(inst.DefinitionId) : null;
                if (def == null) continue;
                items.Add((inst, def));
                if (def.Set != null)
                    result.SetPieces[def.Set] = result.SetPieces.TryGetValue(def.Set, out var n) ? n + 1 : 1;
                if (def.Level == 8) result.GodlikeCount++;
                result.UniqueEffects |= def.Unique;
            }

            // The set bonus is summed before any item is scored because every property below uses
            // it.
            foreach (var count in result.SetPieces.Values)
                result.SetBonus += SetDefinition.BonusFor(count);

            var powerSum = 0;
            var scoreSum = 0;
            long[] kitTotals = new long[StatBlock.Count];
            long kitWeight = 0;

            foreach (var (inst, def) in items)
            {
                var bare = ItemLevels.BarePower(def.Level);
                var abilityBonus = 0;

                // Every rolled property scales with its weight, the item's
                // power plus the set bonus, its roll and the tank's rank.
                for (var pi = 0; pi < def.Properties.Length; pi++)
                {
                    var stat = def.Properties[pi];
                    var roll = pi < inst.Rolls.Length ? inst.Rolls[pi] : EasyRoll;
                    // Done in long to keep the chain of multiplications from overflowing; the
                    // order of truncating divisions is shared with PreviewValues and ItemValues.
                    long sValue = (long)BaseValues.Of(stat) * ItemCatalog.PropertyWeight(def, pi)
                        / 1000 * (EasyRoll + bare + result.SetBonus) / EasyRoll
                        * roll / EasyRoll * tankMultiplier / EasyRoll;
                    result.Stats.Add(stat, (int)sValue);
                }

                // Primary-property item: the primary adds its base at the
                // item's power plus the set bonus.
                var locked = def.PrimaryWith(inst);
                if (locked != PrimaryStat.Universal)
                {
                    var ps = BaseValues.StatOf(locked);
                    result.Stats.Add(ps, BaseValues.Of(ps) * (EasyRoll + bare + result.SetBonus) / EasyRoll * tankMultiplier / EasyRoll);
                }

                // Gems. A special gem only acts in a special module, where it
                // adds its own value. Every other gem is a kit: it raises the
                // item's power and adds to the tank's shared kit totals.
                for (var gi = 0; gi < inst.Gems.Length; gi++)
                {
                    var gem = ItemCatalog.Gem(inst.Gems[gi]);
                    // A special gem outside a special module adds neither a stat nor power.
                    if (gem != null && gem.Special)
                    {
                        if (def.Slot == ItemSlot.SpecialModule)
                            result.Stats.Add(gem.Stat, gem.Value);
                    }
                    else if (gem != null)
                    {
                        abilityBonus += ItemLevels.PowerPerSocket(def.Level);
                        kitTotals[(int)gem.Stat] += ItemLevels.KitStatHundredths(gem, def.Level);
                        kitWeight += ItemLevels.KitWeight(def.Level);
                    }
                }

                var itemPower = bare + abilityBonus;
                powerSum += itemPower;
                scoreSum += ItemLevels.Score(itemPower);
            }

            // Every kit's stat is taken once over the tank's combined kit
            // weight, so the truncation is paid once for all of them.
            result.KitWeight = kitWeight;
            for (var k = 0; k < kitTotals.Length; k++)
            {
                if (kitTotals[k] == 0) continue;
                // Kit stats are held in hundredths, hence the final division by 100 after the tank
                // multiplier.
                result.Stats.Add((StatId)k, (int)(ItemLevels.KitShared(kitTotals[k], kitWeight) * tankMultiplier / EasyRoll / 100));
            }
            // Unique effects only work with enough Godlike parts mounted.
            if (!result.UniquesActive) result.UniqueEffects = UniqueEffect.None;

            result.Equipped = items.Count;
            result.ItemPower = items.Count == 0 ? 0 : powerSum / items.Count;
            result.GearScore = GearScoreOf(scoreSum, tank.Level);
            result.CreditRating = CreditRatingOf(scoreSum, tank.Level);
            // (1000+avg+setBonus)*rank/1000 - 1000, only while at least one item is equipped.
            result.Stats.Add(StatId.GearPower, items.Count == 0 ? 0 : (EasyRoll + result.ItemPower + result.SetBonus) * tankMultiplier / EasyRoll - EasyRoll);
            if (medals != null) result.Stats.AddAll(medals);
            return result;
        }

        /// <summary>
        /// The tank's own share of a credit rating: 0 at rank 1 up to 1,000
        /// at rank 8.
        /// </summary>
        public static int TankScore(int rank)
            => (Clamp(rank, 1, 8) - 1) * EasyRoll / 7;

        /// <summary>
        /// One loadout's gear score: its total item score scaled by the tank's
        /// rank multiplier, against eighteen slots at the top multiplier,
        /// clamped to 1-1,000.
        /// </summary>
        public static int GearScoreOf(int totalItemScore, int tankRank)
            => Clamp((int)((long)totalItemScore * TankMultiplier(tankRank)
                / (18L * TankMultipliers[TankMultipliers.Length - 1])), 1, EasyRoll);

        /// <summary>
        /// One loadout's credit base: its item score with the tank's score
        /// folded in, over nineteen, clamped to 1-1,000.
        /// </summary>
        public static int CreditRatingOf(int totalItemScore, int tankRank)
            => Clamp((totalItemScore + TankScore(tankRank)) / 19, 1, EasyRoll);

        /// <summary>
        /// An item's power including every inserted non-special gem.
        /// </summary>
        public static int ItemPowerWithKits(ItemInstance instance)
        {
            var d = ItemCatalog.Item(instance.DefinitionId);
            if (d == null) return 0;
            var p = ItemLevels.BarePower(d.Level);
            for (var i = 0; i < instance.Gems.Length; i++)
            {
                var g = ItemCatalog.Gem(instance.Gems[i]);
                if (g != null && !g.Special) p += ItemLevels.PowerPerSocket(d.Level);
            }
            return p;
        }

        /// <summary>
        /// Gems inserted, and the item's socket count.
        /// </summary>
        public static (int inserted, int total) Kits(ItemInstance instance)
        {
            var d = ItemCatalog.Item(instance.DefinitionId);
            var inserted = 0;
            foreach (var gid in instance.Gems)
                if (!string.IsNullOrEmpty(gid)) inserted++;
            return (inserted, d != null ? ItemLevels.Sockets(d.Level) : 0);
        }

        // Each rank past the first adds a tenth of the base HP and a fixed
        // per-mille step of Firepower and credits.
        public static int RankHp(int baseHp, int level) => baseHp * (Clamp(level, 1, 8) - 1) / 10;
        /// <summary>
        /// Example: rank 3 adds 2*80 = 160 Firepower.
        /// </summary>
        public static int RankFirepower(int level) => (Clamp(level, 1, 8) - 1) * RankFirepowerPermille;
        public static int RankCreditsPermille(int level) => (Clamp(level, 1, 8) - 1) * RankCreditsStep;
        /// <summary>Combined per-mille multiplier from the tank's rank.</summary>
        public static int TankMultiplier(int level) => TankMultipliers[Clamp(level, 1, 8) - 1];

        /// <summary>
        /// The range a property of an unrolled item can take, from the lowest
        /// to the highest roll.
        /// </summary>
        public static List<(StatId stat, int min, int max)> PreviewValues(ItemDefinition item, int setBonus, int tankMultiplier)
        {
            var values = new List<(StatId stat, int min, int max)>();
            var bare = ItemLevels.BarePower(item.Level);
            for (var pi = 0; pi < item.Properties.Length; pi++)
            {
                var stat = item.Properties[pi];
                long sValue = (long)BaseValues.Of(stat) * ItemCatalog.PropertyWeight(item, pi)
                    / 1000 * (EasyRoll + bare + setBonus) / EasyRoll * tankMultiplier / EasyRoll;
                // The base value is truncated before the roll is applied; ItemValues rolls before
                // truncating, so its values can differ slightly from this range.
                values.Add((stat, (int)(sValue * ItemRoller.RollMin / EasyRoll), (int)(sValue * ItemRoller.RollMax / EasyRoll)));
            }
            return values;
        }

        /// <summary>The points an item's primary adds, as Kaliber.</summary>
        public static int PrimaryPoints(ItemDefinition item, int setBonus, int tankMultiplier)
            => BaseValues.Of(StatId.Kaliber) * (EasyRoll + ItemLevels.BarePower(item.Level) + setBonus) / EasyRoll * tankMultiplier / EasyRoll;

        /// <summary>
        /// What one owned item adds: its rolled properties, then its kits'
        /// shares over the tank's kit weight, merged per stat.
        /// </summary>
        public static List<(StatId stat, int value)> ItemValues(ItemInstance instance, int setBonus, int tankMultiplier, long tankKitWeight = 0)
        {
            var values = new List<(StatId stat, int value)>();
            var def = ItemCatalog.Item(instance.DefinitionId);
            if (def == null) return values;
            var bare = ItemLevels.BarePower(def.Level);
            for (var pi = 0; pi < def.Properties.Length; pi++)
            {
                var stat = def.Properties[pi];
                var roll = pi < instance.Rolls.Length ? instance.Rolls[pi] : EasyRoll;
                var rolled = (int)((long)BaseValues.Of(stat) * ItemCatalog.PropertyWeight(def, pi)
                    / 1000 * (EasyRoll + bare + setBonus) / EasyRoll * roll / EasyRoll);
                // The tank multiplier is applied after truncation to int, unlike Compute, which
                // applies it within the long expression.
                values.Add((stat, (int)((long)rolled * tankMultiplier / EasyRoll)));
            }

            var kitTotals = new long[StatBlock.Count];
            for (var gi = 0; gi < instance.Gems.Length; gi++)
            {
                var gem = ItemCatalog.Gem(instance.Gems[gi]);
                if (gem != null && !gem.Special)
                    kitTotals[(int)gem.Stat] += ItemLevels.KitStatHundredths(gem, def.Level);
            }

            for (var k = 0; k < kitTotals.Length; k++)
            {
                if (kitTotals[k] == 0) continue;
                // With a tank kit weight of 0 the share comes from KitShared with that weight;
                // callers pass the tank's weight for values that match the match totals.
                var kit = (int)(ItemLevels.KitShared(kitTotals[k], tankKitWeight) * tankMultiplier / EasyRoll / 100);
                var kitStat = (StatId)k;
                // Kit values merge into an existing entry of the same stat so each stat appears
                // once.
                var at = values.FindIndex(v => v.stat == kitStat);
                if (at >= 0) values[at] = (kitStat, values[at].value + kit);
                else values.Add((kitStat, kit));
            }
            return values;
        }

        /// <summary>
        /// Assumes min is no greater than max.
        /// </summary>
        private static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;

        /// <summary>
        /// Per-mille multipliers by rank; ranks past 8 resolve as 8.
        /// </summary>
        public static readonly int[] TankMultipliers = { 1000, 1100, 1230, 1400, 1610, 1860, 2150, 2500 };

        public sealed class Result
        {
            public readonly StatBlock Stats = new StatBlock();
            public readonly Dictionary<string, int> SetPieces = new Dictionary<string, int>();
            /// <summary>Tank HP/Firepower multiplier, per-mille.</summary>
            public int TankMultiplier = 1000;
            public int SetBonus;
            public int ItemPower;
            public int GodlikeCount;
            public int Equipped;
            public int GearScore = 1;
            /// <summary>Earning power of the loadout, 1-1,000.</summary>
            public int CreditRating = 1;
            public UniqueEffect UniqueEffects;
            /// <summary>
            /// 18 slots halved: at least 9 Godlike items are needed.
            /// </summary>
            public bool UniquesActive => GodlikeCount * 2 >= 18;
            /// <summary>The combined weight of every kit the tank mounts.</summary>
            public long KitWeight;
            public int KitSharePermille => ItemLevels.KitSharePermille(KitWeight);
        }
    }
}
