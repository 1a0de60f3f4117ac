using System;
using System.Collections.Generic;

namespace TankTyrant.Meta
{
    /// <summary>
    /// A DREAM BUILD: aim and price the setup — a tank, a rank, one item per slot,
    /// its sockets filled with the best kit — and get the bill: every item still
    /// to buy and what it costs. It only shows the bill; nothing charges.
    /// </summary>
    [Serializable]
    public sealed class DreamSetup
    {
        public bool WithKits;
        public string TankId = "starter";
        public int Rank = 1;
        /// <summary>
        /// Indexed by slot number; Stats and CostFrom read all 18 entries.
        /// </summary>
        public string[] Items = new string[18]; // item ids; "" = none
    }

    public static class Planner
    {
        /// <summary>The RESULTING SETUP's stats — computed by the same LoadoutCalculator
        /// the game uses.</summary>
        public static LoadoutCalculator.Result Stats(DreamSetup setup)
        {
            var t = new OwnedTank { TankId = setup.TankId, Level = setup.Rank };
            var instances = new Dictionary<long, ItemInstance>();
            var primary = Meta.Economy.PrimaryOfRole(Sim.Tanks.TankCatalog.Get(setup.TankId).Role);
            for (int s = 0; s < 18; s++)
            {
                var item = ItemCatalog.Item(setup.Items[s]);
                // An item placed in a slot other than its own is ignored.
                if (item == null || (int)item.Slot != s) continue;
                // Negative uids keep these made-up instances apart from real inventory uids.
                var uid = -(s + 1);
                instances[uid] = Instance(item, uid, setup.WithKits);
                // Only the tank role's primary is set; without one the item keeps no specialty.
                if (item.TakesSpecialty && primary.HasValue) instances[uid].Specialty = (int)primary.Value;
                t.Equipped[s] = uid;
            }
            return LoadoutCalculator.Compute(t, uid => instances.TryGetValue(uid, out var ii) ? ii : null);
        }

        // The dream's version of a built item: full rolls, the item's sockets
        // prismatic in its level's count, and with kits every socket filled
        // with the best kit for the item.
        static ItemInstance Instance(ItemDefinition item, long uid, bool withKits)
        {
            int sockets = ItemLevels.Sockets(item.Level);
            var ii = new ItemInstance { Uid = uid, DefinitionId = item.Id,
                Rolls = new int[item.Properties.Length], SocketColors = new SocketColor[sockets], Gems = new string[sockets] };
            // Every roll is set to 1000, the full roll.
            for (int i = 0; i < ii.Rolls.Length; i++) ii.Rolls[i] = 1000;
            for (int i = 0; i < sockets; i++)
            {
                ii.SocketColors[i] = SocketColor.Prismatic;
                // Every socket gets the same kit; with no matching kit the sockets stay empty.
                ii.Gems[i] = withKits ? BestKit(item)?.Id ?? "" : "";
            }
            return ii;
        }

        /// <summary>The first non-special gem for the first of the item's properties
        /// that has one; null when none does.</summary>
        public static GemDefinition BestKit(ItemDefinition item)
        {
            foreach (var stat in item.Properties)
                foreach (var k in ItemCatalog.Gems)
                    if (k.Stat == stat && !k.Special) return k;
            return null;
        }

        /// <summary>What a dream setup still costs.</summary>
        public sealed class Cost
        {
            public long TankCredits, ItemCredits, KitCredits, SpecialtyCredits;
            public long TotalCredits => TankCredits + ItemCredits + KitCredits + SpecialtyCredits;
            public readonly int[] Tokens = new int[9];
            public int ItemsOwned, ItemsMissing;
        }

        /// <summary>The bill against what you already OWN: an item you hold is not
        /// bought again, and every socket your copy already filled doesn't buy its
        /// kit again.</summary>
        public static Cost CostFrom(PlayerProfile profile, DreamSetup setup)
        {
            var c = new Cost { TankCredits = TankCost(profile.Current, setup.TankId, setup.Rank) };
            for (int s = 0; s < 18; s++)
            {
                var item = ItemCatalog.Item(setup.Items[s]);
                if (item == null) continue;
                // Only the first held copy counts, even if a later copy has more sockets filled.
                var held = profile.Inventory.Find(i => i.DefinitionId == item.Id);
                // An item that takes a specialty needs one bought when the tank names a
                // primary, unless your copy already has one.
                if (item.TakesSpecialty
                    && Meta.Economy.PrimaryOfRole(Sim.Tanks.TankCatalog.Get(setup.TankId).Role).HasValue
                    && (held == null || held.Specialty < 0)) c.SpecialtyCredits += 100000;
                if (setup.WithKits)
                {
                    int needed = ItemLevels.Sockets(item.Level);
                    // Kit cost counts before the ownership check, so owned items still bill their
                    // empty sockets at 25000 each.
                    if (held != null) foreach (var g in held.Gems) if (!string.IsNullOrEmpty(g)) needed--;
                    // Math.Max stops a copy with more filled gems than its level's socket count
                    // from lowering the bill.
                    c.KitCredits += Math.Max(0, needed) * 25000L;
                }
                if (held != null) { c.ItemsOwned++; continue; }
                c.ItemsMissing++;
                c.ItemCredits += Economy.CreditPrice(item);
                // Tokens are kept per item level, so Tokens must cover every level that occurs.
                c.Tokens[item.Level] += Economy.TokenPrice(item);
            }
            return c;
        }

        // The tank's share of the bill from your CURRENT tank: a recruit pays its
        // first upgrade, a different tank pays a switch, then every rank up to the
        // target is paid for; the starter costs nothing.
        public static long TankCost(OwnedTank from, string targetId, int targetRank)
        {
            if (from == null) return 0;
            if (targetId == "starter") return 0;
            long total = 0;
            int at = from.Level;
            // A recruit pays the first upgrade and is then treated as rank 2, instead of paying a
            // switch.
            if (Economy.IsRecruit(from)) { total += Economy.TankUpgradePrice(1); at = 2; }
            else if (from.TankId != targetId) total += Economy.SwitchPrice(at);
            // No ranks are charged when the target is at or below the current rank.
            while (at < targetRank) { total += Economy.TankUpgradePrice(at); at++; }
            return total;
        }
    }
}
