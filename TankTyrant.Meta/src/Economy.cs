using System.Collections.Generic;
using System.Linq;
using TankTyrant.Sim.Math;
using TankTyrant.Sim.Stats;
using TankTyrant.Sim.Tanks;

namespace TankTyrant.Meta
{
    /// <summary>Prices and shop rules: credit base by item tier, token buy = tier, sell = 65 % of base.</summary>
    public static class Economy
    {
        public const long KitPrice = 25_000;
        public const long SpecialtyPrice = 100_000;
        public const long ArcadeWelcomeCredits = 1_500;
        public const int NoobSteps = 144;
        public const int NoobMaxLevel = 100;

        // --- item shop prices ---

        public static int TokenPrice(ItemDefinition item) => item.Level + (item.Kind == ItemKind.SetPiece ? 2 : 0);

        public static long CreditPrice(ItemDefinition item)
        {
            long baseCredits = CreditPrice(item.Level);
            // SetPieces cost 1.5x the Standard version.
            return item.Kind == ItemKind.SetPiece ? baseCredits * 3 / 2 : baseCredits;
        }

        public static long CreditPrice(int level) => level switch
        {
            1 => 2_500, 2 => 6_000, 3 => 15_000, 4 => 40_000,
            5 => 100_000, 6 => 200_000, 7 => 500_000, _ => 1_250_000,
        };

        /// <summary>Gem prices: standard kit 25k; special kit 100k; prism specialty 250k.</summary>
        public static long GemPrice(GemDefinition gem)
        {
            if (!gem.Special) return KitPrice;
            // Non-special gems always cost KitPrice. Only ReflectDome is priced above
            // SpecialtyPrice.
            return gem.Stat == StatId.ReflectDome ? 250_000 : SpecialtyPrice;
        }

        /// <summary>
        /// Level 3 standard item: 15,000 × 65 / 100 = 9,750. An item missing from the catalog
        /// (null) sells for 0.
        /// </summary>
        public static long SellValue(ItemDefinition item) => item == null ? 0 : CreditPrice(item) * 65 / 100;

        /// <summary>Reforge cost: 1000 × lvl × (rerolls+1) credits.</summary>
        public static long ReforgePrice(ItemInstance item, int level) => 1000L * level * (item.Reforges + 1);

        /// <summary>Equipped-gear credit bonus: the sum of the equipped items' Level.</summary>
        public static int GearCreditBonus(OwnedTank tank, System.Func<long, ItemInstance> find)
        {
            if (tank == null) return 0;
            int sum = 0;
            foreach (long uid in tank.Equipped)
                if ((uid != 0 ? find(uid) : null) is ItemInstance inst &&
                    ItemCatalog.Item(inst.DefinitionId) is ItemDefinition def) sum += def.Level;
            return sum;
        }

        /// <summary>Tokens pay the tier at stake: average equipped item level + 1 (capped 8).</summary>
        public static int TokenLevelAtStake(OwnedTank tank, PlayerProfile profile)
        {
            int sum = 0, count = 0;
            foreach (long uid in tank.Equipped)
                if ((uid != 0 ? ItemCatalog.Item(profile.Find(uid)?.DefinitionId ?? "") : null) is ItemDefinition def) { sum += def.Level; count++; }
            // Integer average, floored. Levels 3, 4, 4 give 11 / 3 = 3, so tier 4 is at stake.
            // With nothing equipped the average is 1, giving tier 2.
            int avg = count == 0 ? 1 : sum / count;
            // Tier is at most 8, so Tokens must have at least 9 entries; index 0 is never credited
            // here.
            return System.Math.Min(8, avg + 1);
        }

        public static int AwardMayhemTokens(PlayerProfile profile, int count)
        {
            if (count <= 0) return 0;
            int tier = TokenLevelAtStake(profile.Current, profile);
            profile.Tokens[tier] += count;
            return tier;
        }

        // --- buy-only casual track (Training Grounds): levels are selected, not farmed ---

        public static int LowestSlotTier(PlayerProfile p)
        {
            // On the casual track the lowest slot is the lowest casual tier. A missing or empty
            // array gives 0, so nothing is traded in.
            if (p.EasyMode) return p.EasyTiers != null && p.EasyTiers.Length > 0 ? p.EasyTiers.Min() : 0;
            int lowest = 8;
            foreach (var tank in p.Tanks)
                foreach (long uid in tank.Equipped)
                    lowest = System.Math.Min(lowest, (uid != 0 ? ItemCatalog.Item(p.Find(uid)?.DefinitionId ?? "") : null)?.Level ?? 0);
            return lowest;
        }

        /// <summary>What a useless stack is worth on the casual track — price(tier)/tier/2.
        /// Drives trade-in and the token-spend estimate.</summary>
        public static long TokenWorth(int tier) => tier < 1 ? 0 : CreditPrice(tier) / tier / 2;

        /// <summary>Trade in tokens at or below the lowest equipped tier for credits.</summary>
        public static long TradeInUselessTokens(PlayerProfile p)
        {
            // Beginners keep all their tokens, because NoobAutoGrow spends them.
            if (p.NoobMode || p.Tokens == null) return 0;
            int lowest = LowestSlotTier(p);
            long credits = 0;
            // Starts at 1, because tier 0 tokens are never awarded. Trades every tier up to and
            // including the lowest equipped tier.
            for (int t = 1; t < p.Tokens.Length && t <= lowest; t++)
                if (p.Tokens[t] > 0) { credits += p.Tokens[t] * TokenWorth(t); p.Tokens[t] = 0; }
            // Trade-in also counts towards CreditsEarned, unlike sales.
            if (credits > 0) { p.Credits += credits; p.CreditsEarned += credits; }
            return credits;
        }

        public static int AwardMatchToken(PlayerProfile profile, bool won, bool trainingGrounds, int difficulty)
        {
            if (!won) return 0;
            // Training Grounds: difficulty 2 only, and one tier below the tier at stake.
            if (trainingGrounds && difficulty != 2) return 0;
            int tier = TokenLevelAtStake(profile.Current, profile);
            // The tier drops by one but never below 1, so a tier at stake of 1 still pays tier 1.
            if (trainingGrounds) tier = System.Math.Max(1, tier - 1);
            profile.Tokens[tier] += 1;
            return tier;
        }

        // --- removed kits: re-file saved gems into the surviving 8 ---

        /// <summary>Gems of removed kits are re-filed into the surviving kit of the same family
        /// (firepower, haste or stamina), and every socket is reset to Prismatic.</summary>
        public static void MigrateRemovedKits(PlayerProfile profile)
        {
            string Replace(string id)
            {
                // Ids the catalog still knows, and empty sockets, pass through unchanged, so
                // running the migration again changes nothing.
                if (string.IsNullOrEmpty(id) || ItemCatalog.Gem(id) != null) return id;
                if (!id.StartsWith("gem_")) return id;
                string[] p = id.Split('_');
                if (p.Length < 2) return id;
                string stat = p[1];
                // An id with extra segments (gem_stat_x) first collapses to gem_stat if that kit
                // still exists.
                if (ItemCatalog.Gem("gem_" + stat) != null) return "gem_" + stat;
                string[] damage = { "penetration", "mastery", "aiming", "lifesteal" };
                string[] speed = { "quickhands", "disruption", "digger", "grounded", "effectpower", "effectduration" };
                // Stats starting with "power" or on the damage list become firepower, the speed
                // list becomes haste, and every other unknown stat falls to stamina.
                string target = stat.StartsWith("power") || System.Array.IndexOf(damage, stat) >= 0 ? "firepower"
                              : System.Array.IndexOf(speed, stat) >= 0 ? "haste" : "stamina";
                return "gem_" + target;
            }
            for (int i = 0; i < profile.GemInventory.Count; i++)
                profile.GemInventory[i] = Replace(profile.GemInventory[i]);
            foreach (var inst in profile.Inventory)
            {
                for (int i = 0; i < inst.Gems.Length; i++) inst.Gems[i] = Replace(inst.Gems[i]);
                // Every socket is reset to Prismatic, including sockets on items whose gems were
                // not renamed.
                for (int i = 0; i < inst.SocketColors.Length; i++) inst.SocketColors[i] = SocketColor.Prismatic;
            }
        }

        // --- specialties ---

        public static bool CanTakeSpecialty(ItemDefinition item, ItemInstance instance) =>
            item != null && instance != null && item.TakesSpecialty && instance.Specialty < 0;

        public static bool BuySpecialty(PlayerProfile profile, long uid, PrimaryStat specialty)
        {
            var instance = profile.Find(uid);
            var item = CanTakeSpecialty(instance != null ? ItemCatalog.Item(instance.DefinitionId) : null, instance) ? ItemCatalog.Item(instance.DefinitionId) : null;
            // Universal is refused as a specialty, and the item must take specialties and have
            // none yet (Specialty < 0).
            if (item == null || specialty == PrimaryStat.Universal || profile.Credits < SpecialtyPrice) return false;
            profile.Credits -= SpecialtyPrice;
            instance.Specialty = (int)specialty;
            return true;
        }

        /// <summary>Maps a class role to the primary stat its specialty enhances.</summary>
        public static PrimaryStat? PrimaryOfRole(TankRole role) => role switch
        {
            TankRole.Tank => PrimaryStat.Kaliber,
            TankRole.Precision => PrimaryStat.Focus,
            TankRole.Zone => PrimaryStat.Overdrive,
            TankRole.Ground => PrimaryStat.Tractie,
            _ => null,
        };

        /// <summary>Old-style modules are mapped to their current ids, carry their specialty over
        /// when none is set, and get their rolls resized to the current properties.</summary>
        public static void MigrateOldStyleModules(PlayerProfile profile)
        {
            foreach (var inst in profile.Inventory)
            {
                var vintage = ItemCatalog.OldStyleId(inst.DefinitionId);
                if (vintage == null) continue;
                var (modern, specialty) = vintage.Value;
                var def = ItemCatalog.Item(modern);
                inst.DefinitionId = def.Id;
                // The old module's specialty only fills an unset one (negative); a specialty
                // already bought is kept.
                if (inst.Specialty < 0) inst.Specialty = specialty;
                var rolls = new int[def.Properties.Length];
                // Properties missing from the old rolls get 1000, the centre of the 900–1100
                // reforge band. Rolls beyond the new property count are dropped.
                for (int i = 0; i < rolls.Length; i++) rolls[i] = i < inst.Rolls.Length ? inst.Rolls[i] : 1000;
                inst.Rolls = rolls;
            }
        }

        /// <summary>Items no longer in the catalog are unequipped, their gems go back to the garage,
        /// their shop price is refunded and they leave the bag.</summary>
        public static void MigrateRemovedItems(PlayerProfile profile)
        {
            // Walks backwards so that RemoveAt does not shift entries that have not been visited
            // yet.
            for (int i = profile.Inventory.Count - 1; i >= 0; i--)
            {
                var inst = profile.Inventory[i];
                if (ItemCatalog.Item(inst.DefinitionId) != null) continue;
                foreach (var tank in profile.Tanks)
                    for (int s = 0; s < tank.Equipped.Length; s++)
                        if (tank.Equipped[s] == inst.Uid) tank.Equipped[s] = 0;
                foreach (string gem in inst.Gems) if (!string.IsNullOrEmpty(gem)) profile.GemInventory.Add(gem);
                string id = inst.DefinitionId ?? "";
                string[] bits = id.Split('_');
                // "broad_" ids carry the level in the second-to-last segment; all others carry it
                // in the last. The parsed level is clamped to 1..8, and an id that does not parse
                // refunds as level 1.
                int level = System.Int32.TryParse(id.StartsWith("broad_") && bits.Length >= 2 ? bits[bits.Length - 2] : bits[bits.Length - 1], out int l) ? System.Math.Max(1, System.Math.Min(8, l)) : 1;
                // Ids starting with "set_" are refunded at the 1.5× set-piece rate, the same as
                // CreditPrice(ItemDefinition).
                profile.Credits += id.StartsWith("set_") ? CreditPrice(level) * 3 / 2 : CreditPrice(level);
                profile.Inventory.RemoveAt(i);
            }
        }

        /// <summary>Create an inventory instance of the given item with a rolled property band.</summary>
        public static ItemInstance Grant(PlayerProfile profile, ItemDefinition item)
        {
            // Each operation draws from its own stream (7 grant, 8 reforge, 10 upgrade) over one
            // shared state. The state is written back so that the next call continues the sequence
            // instead of repeating it.
            var rng = new Pcg32((ulong)profile.RngState, 7);
            // NextUid is post-incremented, so the instance takes the current value and the next
            // grant gets a new one.
            var instance = ItemRoller.Roll(item, profile.NextUid++, ref rng);
            profile.RngState = (long)rng.State;
            profile.Inventory.Add(instance);
            return instance;
        }

        public static bool InventoryFull(PlayerProfile profile) => profile.Inventory.Count >= profile.InventorySlots;

        // --- casual track ---

        /// <summary>Next tier for a slot — max 8 per slot; -1 when capped.</summary>
        public static int EasyNextTier(PlayerProfile p, ItemSlot slot)
        {
            int current = p.EasyTiers != null && (int)slot < p.EasyTiers.Length ? p.EasyTiers[(int)slot] : 0;
            return current < 8 ? current + 1 : -1;
        }

        /// <summary>Raise a casual slot one tier: tokens cost the tier in tokens of that tier,
        /// credits cost the tier's credit price.</summary>
        public static bool EasyUpgrade(PlayerProfile p, ItemSlot slot, bool withTokens)
        {
            int next = EasyNextTier(p, slot);
            if (next < 0) return false;
            // A missing or short tier array is padded with zeros to 18 entries before writing.
            // EasyNextTier reads a short array's missing slots as tier 0.
            if (p.EasyTiers == null || p.EasyTiers.Length < 18) System.Array.Resize(ref p.EasyTiers, 18);
            if (withTokens)
            {
                // Going to tier n costs n tokens of tier n. Tier 3 takes three tier-3 tokens.
                if (p.Tokens[next] < next) return false;
                p.Tokens[next] -= next;
            }
            else
            {
                long cost = CreditPrice(next);
                if (p.Credits < cost) return false;
                p.Credits -= cost;
            }
            p.EasyTiers[(int)slot] = next;
            return true;
        }

        /// <summary>"I'm new": switches to the casual track with beginner rules.</summary>
        public static void StartNoob(PlayerProfile p)
        {
            p.EasyMode = true; p.NoobMode = true;
        }

        /// <summary>Beginner track: the current tank's rank never falls behind the beginner level.</summary>
        public static void NoobCatchUpRank(PlayerProfile p)
        {
            // Recruits are skipped; their rank moves only through ChooseClass.
            if (p.NoobMode && p.Current != null && !IsRecruit(p.Current))
                p.Current.Level = System.Math.Max(p.Current.Level, NoobRankFor(NoobLevel(p)));
        }

        /// <summary>Welcome bonus for beginners during their first three matches.</summary>
        public static long ArcadeWelcome(PlayerProfile p)
        {
            // Pays only when MatchesPlayed is 1, 2 or 3, on each call in that range.
            if (!p.NoobMode || p.MatchesPlayed < 1 || p.MatchesPlayed > 3) return 0;
            p.Credits += ArcadeWelcomeCredits; p.CreditsEarned += ArcadeWelcomeCredits;
            return ArcadeWelcomeCredits;
        }

        /// <summary>Flat beginner class price.</summary>
        public static long NoobClassPrice => TankUpgradePrice(1);

        /// <summary>Spends tokens to raise the lowest casual slots one tier at a time while tokens last.</summary>
        public static int NoobAutoGrow(PlayerProfile p)
        {
            if (!p.NoobMode || !p.EasyMode) return 0;
            int grew = 0;
            for (int step = 0; step < NoobSteps; step++)
            {
                int slot = -1;
                for (int i = 0; i < 18; i++)
                {
                    int n = EasyNextTier(p, (ItemSlot)i);
                    // Picks the slot with the smallest next tier; ties go to the lowest index.
                    // Capped slots return -1 and are excluded by n > 0.
                    if (n > 0 && (slot < 0 || n < EasyNextTier(p, (ItemSlot)slot))) slot = i;
                }
                if (slot < 0) break;
                int next = EasyNextTier(p, (ItemSlot)slot);
                // Stops at the first unaffordable lowest slot rather than raising a higher one.
                // 144 = 18 × 8 bounds the loop at every slot reaching tier 8.
                if (p.Tokens[next] < next || !EasyUpgrade(p, (ItemSlot)slot, withTokens: true)) break;
                grew++;
            }
            return grew;
        }

        // --- beginner upgrade chain ---

        private static int NoobTotal(PlayerProfile p)
        {
            // Each tier is clamped to 0..8 and only the first 18 slots count, so the total never
            // exceeds 144.
            return p.EasyTiers == null ? 0 : p.EasyTiers.Take(18).Sum(t => System.Math.Max(0, System.Math.Min(8, t)));
        }

        /// <summary>Beginner level = sum of casual tiers scaled so that all-tier-8 gear reaches the cap.</summary>
        public static int NoobLevel(PlayerProfile p) => NoobTotal(p) * NoobMaxLevel / NoobSteps;

        /// <summary>The slot raises the next level-up needs: the lowest slots step up until the
        /// tier total reaches the next level.</summary>
        private static List<(int Slot, int Tier)> NoobNextSteps(PlayerProfile p)
        {
            var steps = new List<(int Slot, int Tier)>();
            int level = NoobLevel(p);
            if (level >= NoobMaxLevel) return steps;
            int[] t = new int[18];
            for (int i = 0; i < 18 && p.EasyTiers != null && i < p.EasyTiers.Length; i++) t[i] = p.EasyTiers[i];
            int total0 = t.Sum();
            // Integer ceiling of (level+1) × 144 / 100, so the tier total reached is the first
            // whose NoobLevel is level+1. From level 0 the target is (144 + 99) / 100 = 2, and 2 ×
            // 100 / 144 = 1; a total of 1 still floors to level 0.
            int target = ((level + 1) * NoobSteps + NoobMaxLevel - 1) / NoobMaxLevel; // first total reaching level+1
            while (total0 < target)
            {
                int slot = 0;
                // Raises the lowest slot first, ties to the lowest index. The loop ends once even
                // the lowest slot is at 8.
                for (int i = 1; i < 18; i++) if (t[i] < t[slot]) slot = i;
                if (t[slot] >= 8) break;
                t[slot]++; total0++; steps.Add((slot, t[slot]));
            }
            return steps;
        }

        /// <summary>Rank for a beginner level: 2 plus up to 6 steps across the level range.</summary>
        public static int NoobRankFor(int level) => 2 + System.Math.Min(6, level * 6 / NoobMaxLevel);

        /// <summary>How many ranks the next chain step must grant to keep pace with the beginner level.</summary>
        private static int NoobRankSteps(PlayerProfile p)
        {
            OwnedTank tank = p.Current;
            if (tank == null || IsRecruit(tank)) return 0;
            return System.Math.Max(0, NoobRankFor(NoobLevel(p) + 1) - tank.Level);
        }

        /// <summary>Price of the next beginner level; -1 when the chain is exhausted.</summary>
        public static long NoobUpgradePrice(PlayerProfile p)
        {
            int level = NoobLevel(p) + 1;
            // Returns -1 at level 100 or when no slot can rise.
            if (level > NoobMaxLevel || NoobNextSteps(p).Count == 0) return -1;
            return NoobLevelPrice(level);
        }

        /// <summary>5000 × 1.06743^(level−1), rounded to steps of 500.</summary>
        public static long NoobLevelPrice(int level) =>
            (long)System.Math.Round(5_000 * System.Math.Pow(1.06743, level - 1) / 500) * 500; // the app's price step

        public static bool NoobUpgrade(PlayerProfile p)
        {
            long cost = NoobUpgradePrice(p);
            // A free upgrade adds the cost first so that the normal deduction further down nets to
            // zero. The counter is only spent when an upgrade is priced, that is, when cost is not
            // -1.
            if (cost >= 0 && p.NoobFreeUps > 0) { p.NoobFreeUps--; p.Credits += cost; } // sandbox: free upgrades
            if (cost < 0 || p.Credits < cost) return false;
            if (p.EasyTiers == null || p.EasyTiers.Length < 18) System.Array.Resize(ref p.EasyTiers, 18);
            // NoobRankSteps reads NoobLevel(p) + 1, which the EasyTiers writes below would raise.
            // Reading it afterwards would aim one level too far and grant the wrong number of
            // ranks.
            int rank = NoobRankSteps(p); // computed before the tier chain moves
            foreach (var (slot, tier) in NoobNextSteps(p))
                p.EasyTiers[slot] = System.Math.Max(p.EasyTiers[slot], tier);
            if (p.Current != null) p.Current.Level += rank;
            p.Credits -= cost;
            return true;
        }

        /// <summary>Level of the item equipped in a slot of the tank, 0 when empty.</summary>
        public static int EquippedTier(PlayerProfile p, OwnedTank tank, ItemSlot slot)
        {
            // A null tank, a short Equipped array or an empty slot all read as tier 0.
            if (tank?.Equipped == null || (int)slot >= tank.Equipped.Length || tank.Equipped[(int)slot] == 0) return 0;
            var inst = p.Find(tank.Equipped[(int)slot]);
            return inst != null ? (ItemCatalog.Item(inst.DefinitionId)?.Level ?? 0) : 0;
        }

        /// <summary>Raises each casual tier to the best level equipped in that slot on any tank.</summary>
        public static void SyncCasualFromGear(PlayerProfile p)
        {
            if (p.EasyTiers == null || p.EasyTiers.Length < 18) System.Array.Resize(ref p.EasyTiers, 18);
            foreach (OwnedTank tank in p.Tanks)
                for (int i = 0; i < 18; i++)
                    p.EasyTiers[i] = System.Math.Max(p.EasyTiers[i], EquippedTier(p, tank, (ItemSlot)i));
        }

        /// <summary>Switch to the casual track; coming from gear mode, each tier starts at least at the
        /// current tank's equipped level. <paramref name="noob"/> selects the beginner rules.</summary>
        public static void SwitchToEasy(PlayerProfile p, bool noob)
        {
            if (p.EasyTiers == null || p.EasyTiers.Length < 18) System.Array.Resize(ref p.EasyTiers, 18);
            // Only raised when coming from gear mode. A player already on the casual track keeps
            // their tiers as they are.
            if (!p.EasyMode && p.Current != null)
                for (int i = 0; i < 18; i++) p.EasyTiers[i] = System.Math.Max(p.EasyTiers[i], EquippedTier(p, p.Current, (ItemSlot)i));
            p.EasyMode = true; p.NoobMode = noob;
        }

        /// <summary>Casual→Gamer switch: the slots whose casual tier is above the tank's equipped level,
        /// with the tier to grant.</summary>
        public static System.Collections.Generic.List<(ItemSlot Slot, int Tier)> GamerNeeds(PlayerProfile p, OwnedTank tank)
        {
            var needs = new System.Collections.Generic.List<(ItemSlot, int)>();
            for (int i = 0; p.EasyTiers != null && i < p.EasyTiers.Length && i < 18; i++)
                if (p.EasyTiers[i] > EquippedTier(p, tank, (ItemSlot)i)) needs.Add(((ItemSlot)i, p.EasyTiers[i]));
            return needs;
        }

        public static bool SwitchToGamer(PlayerProfile p, OwnedTank tank, System.Collections.Generic.IDictionary<ItemSlot, Stream> styles)
        {
            var needs = GamerNeeds(p, tank);
            foreach (var (slot, tier) in needs) // refuse (and build nothing) unless every item exists
                if (!styles.TryGetValue(slot, out var style) ||
                    ItemCatalog.Item(ItemCatalog.StreamItemId(slot, style, tier)) == null) return false;
            foreach (var (slot, tier) in needs)
            {
                ItemInstance inst = Grant(p, ItemCatalog.Item(ItemCatalog.StreamItemId(slot, styles[slot], tier)));
                // Equip overwrites the slot, so the item that was there stays in the inventory,
                // unequipped.
                Equip(p, tank, inst.Uid);
            }
            // Leaving the casual track also ends beginner rules.
            p.EasyMode = false; p.NoobMode = false;
            return true;
        }

        // --- shop ---

        public static bool BuyWithTokens(PlayerProfile profile, ItemDefinition item)
        {
            int cost = TokenPrice(item);
            // Tokens are taken from the item's own tier. A set piece costs its level plus 2 tokens
            // of that tier.
            if (InventoryFull(profile) || profile.Tokens[item.Level] < cost) return false;
            profile.Tokens[item.Level] -= cost;
            Grant(profile, item);
            return true;
        }

        public static bool BuyWithCredits(PlayerProfile profile, ItemDefinition item)
        {
            long cost = CreditPrice(item);
            if (InventoryFull(profile) || profile.Credits < cost) return false;
            profile.Credits -= cost;
            Grant(profile, item);
            return true;
        }

        public static bool BuyGem(PlayerProfile profile, GemDefinition gem)
        {
            long cost = GemPrice(gem);
            if (profile.Credits < cost) return false;
            profile.Credits -= cost;
            profile.GemInventory.Add(gem.Id);
            return true;
        }

        public static bool Sell(PlayerProfile profile, long uid)
        {
            var instance = profile.Find(uid);
            // Equipped items cannot be sold and must be unequipped first.
            if (instance == null || IsEquipped(profile, uid)) return false;
            var item = ItemCatalog.Item(instance.DefinitionId);
            profile.Inventory.Remove(instance);
            // Selling does not add to CreditsEarned.
            profile.Credits += SellValue(item);
            return true;
        }

        // --- equipping ---

        public static bool IsEquipped(PlayerProfile profile, long uid)
        {
            foreach (var tank in profile.Tanks)
                if (System.Array.IndexOf(tank.Equipped, uid) >= 0) return true;
            return false;
        }

        public static bool Equip(PlayerProfile profile, OwnedTank tank, long uid)
        {
            var instance = profile.Find(uid);
            var item = instance != null ? ItemCatalog.Item(instance.DefinitionId) : null;
            if (item == null) return false;
            // The uid is cleared from every tank first, so an instance is never equipped twice;
            // moving it strips it from its old tank.
            foreach (var other in profile.Tanks)
                for (int s = 0; s < other.Equipped.Length; s++)
                    if (other.Equipped[s] == uid) other.Equipped[s] = 0;
            // The slot comes from the item definition, not from a caller-chosen slot.
            tank.Equipped[(int)item.Slot] = uid;
            return true;
        }

        public static void Unequip(OwnedTank tank, ItemSlot slot) => tank.Equipped[(int)slot] = 0;

        // --- gem tools ---

        /// <summary>Removes the gem from a socket; the gem is lost.</summary>
        public static bool DestroyKit(PlayerProfile profile, long uid, int socket)
        {
            var instance = profile.Find(uid);
            if (instance == null || socket < 0 || socket >= instance.Gems.Length || string.IsNullOrEmpty(instance.Gems[socket])) return false;
            instance.Gems[socket] = "";
            return true;
        }

        /// <summary>Fits a gem from the garage into a socket; a displaced gem goes back to the garage.
        /// Special gems only fit special modules.</summary>
        public static bool SocketGem(PlayerProfile profile, long uid, int socket, string gemId)
        {
            var instance = profile.Find(uid);
            var gem = ItemCatalog.Gem(gemId);
            // With a special gem, a null instance fails here; otherwise it fails at the next
            // check.
            if (gem != null && gem.Special) // specialties only belong in SPECIAL modules
            {
                var def = ItemCatalog.Item(instance?.DefinitionId);
                if (def?.Slot != ItemSlot.SpecialModule) return false;
            }
            // Remove fails when the garage lacks the gem, and then nothing changes.
            if (instance == null || socket < 0 || socket >= instance.Gems.Length || !profile.GemInventory.Remove(gemId)) return false;
            if (!string.IsNullOrEmpty(instance.Gems[socket])) profile.GemInventory.Add(instance.Gems[socket]); // a displaced kit goes back to the garage
            instance.Gems[socket] = gemId;
            return true;
        }

        // --- reforge: re-roll one property's percentage band, credit sink ---

        public static bool Reforge(PlayerProfile profile, long uid, int property)
        {
            var instance = profile.Find(uid);
            var item = instance != null ? ItemCatalog.Item(instance.DefinitionId) : null;
            if (item == null || property < 0 || property >= instance.Rolls.Length) return false;
            long cost = ReforgePrice(instance, item.Level);
            if (profile.Credits < cost) return false;
            profile.Credits -= cost;
            var rng = new Pcg32((ulong)profile.RngState, 8);
            // The seed stream is 8; the result lies in 900–1100, read as a 0.90–1.10 multiplier.
            instance.Rolls[property] = rng.NextInt(900, 1100); // 0.90–1.10 band
            profile.RngState = (long)rng.State;
            instance.Reforges++;
            return true;
        }

        // --- upgrade chains: next level = same line, one step higher ---

        public static ItemDefinition NextLevel(ItemDefinition item) => item == null || item.Level >= 8 ? null : item.Kind switch
        {
            ItemKind.Stream => ItemCatalog.Item(ItemCatalog.StreamItemId(item.Slot, item.Stream, item.Level + 1)),
            ItemKind.SetPiece => ItemCatalog.Item(($"set_{item.Set}_{item.Slot}_{item.Level + 1}").ToLowerInvariant()),
            _ => null,
        };

        /// <summary>
        /// Three quarters of the next level's buy price. A level 4 standard target costs 40,000 × 3
        /// / 4 = 30,000.
        /// </summary>
        public static long UpgradeCreditPrice(ItemDefinition next) => CreditPrice(next) * 3 / 4;
        public static int UpgradeTokenPrice(ItemDefinition next) => TokenPrice(next);

        /// <summary>Kits currently fitted at an item's sockets.</summary>
        public static int KitsIn(ItemInstance instance)
        {
            int n = 0;
            foreach (var g in instance.Gems) if (!string.IsNullOrEmpty(g)) n++;
            return n;
        }

        public static bool UpgradeItem(PlayerProfile profile, long uid, bool withTokens)
        {
            var instance = profile.Find(uid);
            var next = NextLevel(instance != null ? ItemCatalog.Item(instance.DefinitionId) : null);
            if (next == null) return false;
            if (withTokens)
            {
                int cost = UpgradeTokenPrice(next);
                if (profile.Tokens[next.Level] < cost) return false;
                profile.Tokens[next.Level] -= cost;
            }
            else
            {
                long cost = UpgradeCreditPrice(next);
                if (profile.Credits < cost) return false;
                profile.Credits -= cost;
            }
            var rng = new Pcg32((ulong)profile.RngState, 10);
            // Keeps the instance's Uid so that tank slots holding it stay valid.
            var fresh = ItemRoller.Roll(next, instance.Uid, ref rng);
            profile.RngState = (long)rng.State;
            instance.DefinitionId = next.Id;
            instance.Rolls = fresh.Rolls;
            instance.SocketColors = fresh.SocketColors;
            // Fitted gems are replaced by the fresh roll's array and are not returned to the
            // garage.
            instance.Gems = fresh.Gems;
            instance.Reforges = 0;
            return true;
        }

        // --- tank roster ---

        /// <summary>Price to raise a tank from its current level; -1 at the cap.</summary>
        public static long TankUpgradePrice(int currentLevel) => currentLevel switch
        {
            7 => 5_000_000,
            < 8 => (currentLevel >= 4 ? 80_000 : SpecialtyPrice) * currentLevel * currentLevel,
            _ => -1,
        };

        /// <summary>Rank-up price, discounted by class experience for combat classes.</summary>
        public static long ClassRankPrice(PlayerProfile profile, OwnedTank tank)
        {
            long price = TankUpgradePrice(tank.Level);
            // Recruits and capped tanks (-1) are never discounted.
            return price > 0 && !IsRecruit(tank) ? ClassXp.DiscountedPrice(price, ClassXp.Of(profile, tank.TankId)) : price;
        }

        /// <summary>One Workshop rank-up.</summary>
        public static bool UpgradeTank(PlayerProfile profile, OwnedTank tank)
        {
            // A recruit leaves the starter cell through ChooseClass, which costs the level 1 price
            // of 100,000.
            if (IsRecruit(tank)) return false; // recruits choose a class instead
            long cost = ClassRankPrice(profile, tank);
            if (cost < 0 || profile.Credits < cost) return false;
            profile.Credits -= cost;
            // The cost check rejects -1, so Level never goes past 8 here.
            tank.Level++;
            return true;
        }

        public static readonly string[] Classes = { "bulwark", "hammer", "viper", "hawk", "rattle", "tempest", "mole", "anchor" };
        public static long TankPrice(string tankId) => 60_000;
        /// <summary>
        /// Rank 3 costs 25,000 × 9 = 225,000.
        /// </summary>
        public static long SwitchPrice(int rank) => KitPrice * rank * rank;

        /// <summary>Primary stat each class specializes in.</summary>
        public static PrimaryStat? BranchOf(string tankId) => tankId switch
        {
            "bulwark" => PrimaryStat.Kaliber, "hammer" => PrimaryStat.Kaliber,
            "viper" => PrimaryStat.Focus, "hawk" => PrimaryStat.Focus,
            "rattle" => PrimaryStat.Overdrive, "tempest" => PrimaryStat.Overdrive,
            "mole" => PrimaryStat.Tractie, "anchor" => PrimaryStat.Tractie,
            _ => null,
        };

        public static bool IsRecruit(OwnedTank tank) => tank.TankId == "starter"; // the starter cell

        /// <summary>No role override is active.</summary>
        public static TankRole? RoleOverride(OwnedTank tank) => null;

        public static bool ChooseClass(PlayerProfile profile, OwnedTank tank, string classId)
        {
            if (!IsRecruit(tank) || System.Array.IndexOf(Classes, classId) < 0) return false;
            if (profile.Credits < TankUpgradePrice(1)) return false;
            profile.Credits -= TankUpgradePrice(1);
            // A class always starts at level 2, the lowest rank NoobRankFor can give. The Classes
            // check guarantees that BranchOf is not null.
            tank.TankId = classId; tank.Level = 2; tank.Specialization = (int)BranchOf(classId)!.Value;
            return true;
        }

        /// <summary>Switches a combat tank to another class; costs the switch price of its current level.</summary>
        public static bool SwitchClass(PlayerProfile profile, OwnedTank tank, string classId)
        {
            if (IsRecruit(tank) || tank.TankId == classId || System.Array.IndexOf(Classes, classId) < 0) return false;
            long price = SwitchPrice(tank.Level);
            if (profile.Credits < price) return false;
            profile.Credits -= price;
            // Level is kept across a class switch; only the id and the specialization change.
            tank.TankId = classId; tank.Specialization = (int)BranchOf(classId)!.Value;
            return true;
        }

        public static bool IsUnlocked(PlayerProfile profile, string tankId) => tankId == "starter";

        public static bool BuyTank(PlayerProfile profile, string tankId)
        {
            // Only "starter" tanks can be bought, and only while a tank slot is free.
            if (!IsUnlocked(profile, tankId) || profile.Tanks.Count >= profile.TankSlots) return false;
            long price = TankPrice(tankId);
            if (profile.Credits < price) return false;
            profile.Credits -= price;
            profile.Tanks.Add(new OwnedTank { TankId = tankId, Level = 1 });
            return true;
        }
    }
}
