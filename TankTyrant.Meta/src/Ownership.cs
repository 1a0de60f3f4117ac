using System;
using System.Collections.Generic;
using System.Linq;

namespace TankTyrant.Meta
{
    /// <summary>
    /// What an owned item IS — each spend and each purchase grants exactly one of these
    /// into the wardrobe, so you only ever own what you paid for.
    /// </summary>
    public static class Ownership
    {
        // Flat, single-purchase perks.
        public const string InventorySlot = "inventory_slot";
        public const string TankSlot = "tank_slot";
        public const string Booster = "booster";
        public const string BoosterWeekend = "booster_weekend";
        public const string BoosterMonth = "booster_month";
        public const string RankSet = "rank_set";
        public const string BlackTyrant = "black_tyrant";

        // Parameterised ids — "cosmetic:" + Cosmetics.Key for one look, a set id (see SetPrices),
        // and "rank_piece:<type>" for one rank-card piece.
        public const string CosmeticPrefix = "cosmetic:";
        public const string RankPiecePrefix = "rank_piece:";

        /// <summary>"cosmetic:" + Cosmetics.Key — how every owned look appears in the wardrobe.</summary>
        public static string Cosmetic(string ownedKey) => CosmeticPrefix + ownedKey;

        /// <summary>
        /// "rank_piece:" + type — how one rank-card piece appears in the wardrobe.
        /// </summary>
        public static string RankPiece(string type) => RankPiecePrefix + type;

        /// <summary>
        /// A booster's wardrobe id. The id is not the duration: weekend and monthly are
        /// the same kind of booster, and the wardrobe keeps the longer one — so two ids,
        /// not one id with two lengths.
        /// </summary>
        public static string BoosterItem(Boosters.Kind kind) =>
            kind == Boosters.Kind.Weekend ? BoosterWeekend : BoosterMonth;

        /// <summary>
        /// Ids are short tokens of letters, digits and the separators the grammar uses,
        /// so a signed blob (and its label on the settle screen) can never carry anything
        /// stranger than an id from the shop catalog.
        /// </summary>
        public static bool ValidId(string item) =>
            !string.IsNullOrEmpty(item)
            && item.Length <= 100
            && item.All(ch => ch < 128 && (char.IsLetterOrDigit(ch) || "_./@:-".IndexOf(ch) >= 0));

        /// <summary>
        /// What a spend grants: the wardrobe id, and for boosters how long it runs.
        /// </summary>
        public readonly struct Grant
        {
            public readonly string Item;
            public readonly TimeSpan? Extends;   // boosters only: how long, added to any still-running one
            public Grant(string item, TimeSpan? extends = null) { Item = item; Extends = extends; }
        }

        /// <summary>
        /// One owned wardrobe id, with an expiry for boosters.
        /// </summary>
        public sealed class Owned
        {
            public readonly string Item;
            public readonly long Until;      // UTC ticks; 0 = never (every non-booster)
            public Owned(string item, long until = 0) { Item = item; Until = until; }
        }

        public static Grant? ForSpend(string item, long units, int inventoryOwned, int tankOwned,
            IEnumerable<string> rankPiecesOwned = null, IEnumerable<string> looksOwned = null)
        {
            // Null and non-positive amounts are refused before any pricing; units are
            // ten-thousandths of a tyrium, so 10000 units buy one tyrium.
            if (!ValidId(item) || units <= 0) return null;
            // Integer division drops any fraction, so 259999 units count as 25 tyrium; only the
            // slot prices accept that, and every other kind also requires whole.
            var tyrium = units / 10000;
            var whole = units % 10000 == 0;
            switch (item)
            {
                case InventorySlot:
                    // The inventory slot price rises by 5 per slot already bought and stops at
                    // 100: with 3 owned it costs 40, and from 15 owned on it stays at 100.
                    var price = Math.Min(100L, 25L + 5L * inventoryOwned);
                    // Slots take at least the price rather than exactly it, so overpaying still
                    // grants the slot.
                    return tyrium < price ? (Grant?)null
                        : new Grant(InventorySlot + ":" + (inventoryOwned + 1));
                case TankSlot:
                    // The length check comes first so the price lookup never indexes past the
                    // table; once every tank slot is owned, no spend can buy another.
                    return tankOwned >= Tyrium.TankSlotPrices.Length || tyrium < Tyrium.TankSlotPrices[tankOwned]
                        ? (Grant?)null : new Grant(TankSlot + ":" + (tankOwned + 1));
                case BoosterWeekend:
                case BoosterMonth:
                    var kind = item == BoosterWeekend ? Boosters.Kind.Weekend : Boosters.Kind.Month;
                    // A booster must match its price exactly, and both kinds grant the same
                    // Booster id with only the duration differing.
                    return whole && tyrium == Boosters.Price(kind)
                        ? new Grant(Booster, Boosters.Duration(kind)) : (Grant?)null;
                case RankSet:
                    return whole && RankSetPriceFits(tyrium, rankPiecesOwned)
                        ? new Grant(RankSet) : (Grant?)null;
                case BlackTyrant:
                    // The supporter perk takes exactly 2500 whole tyrium.
                    return whole && tyrium == 2500 ? new Grant(BlackTyrant) : (Grant?)null;
            }

            // A set is priced by its parts (SetPrices), and a part you already own
            // is never bought again.
            if (SetPrices.TryParse(item, out var set, out var sets))
                return whole && SetPriceFits(set, sets, tyrium, looksOwned) ? new Grant(item) : (Grant?)null;

            // A rank-card piece, priced by its type.
            if (item.StartsWith(Ownership.RankPiecePrefix, StringComparison.Ordinal))
            {
                var type = item.Substring(Ownership.RankPiecePrefix.Length);
                return whole && Cosmetics.RankPiecePrices.TryGetValue(type, out var rp)
                       && tyrium == Cosmetics.TyriumPrice(rp.Item2)
                    ? new Grant(item) : (Grant?)null;
            }

            // One look, at its listed price.
            if (item.StartsWith(Ownership.CosmeticPrefix, StringComparison.Ordinal)
                && item.Length > Ownership.CosmeticPrefix.Length
                && item.IndexOf('/') > 0)  // <slot>/<id> — never "cosmetic:rank_piece:<type>"
            {
                return whole && LookPrices.Of(item.Substring(Ownership.CosmeticPrefix.Length)) == tyrium
                    ? new Grant(item) : (Grant?)null;
            }
            // Any id that fits no kind buys nothing.
            return null;
        }

        /// <summary>Every look the given wardrobe ids name — one per cosmetic id, and one
        /// per bought part of each set id.</summary>
        public static IEnumerable<string> LooksOf(IEnumerable<string> items)
        {
            foreach (var item in items ?? Enumerable.Empty<string>())
            {
                if (item == null) continue;
                if (item.StartsWith(CosmeticPrefix, StringComparison.Ordinal))
                {
                    var key = item.Substring(CosmeticPrefix.Length);
                    // A key cut at its first '@' keeps only the part before it; an '@' at position
                    // 0 leaves the key whole.
                    var cut = key.IndexOf('@');
                    yield return Cosmetics.Current(cut > 0 ? key.Substring(0, cut) : key);
                }
                else if (SetPrices.TryParse(item, out var s, out var n))
                {
                    var parts = SetPrices.Part(s, true);
                    // Bit i of the mask marks part i as bought, so mask 5 yields parts 0 and 2.
                    for (int i = 0; i < parts.Count; i++)
                        if ((n & (1 << i)) != 0)
                            yield return Cosmetics.Key(parts[i].Slot, parts[i].Id);
                }
            }
        }

        /// <summary>
        /// Does this whole-tyrium price buy these parts of the set, with none of them
        /// already owned?
        /// </summary>
        public static bool SetPriceFits(string set, int mask, long whole, IEnumerable<string> looksOwned)
        {
            // The price is checked before ownership so an unpriced mask fails without building the
            // owned set.
            if (whole <= 0 || SetPrices.PriceOf(set, true, mask) != whole) return false;
            var owned = new HashSet<string>(looksOwned ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            var parts = SetPrices.Part(set, true);
            for (int i = 0; i < parts.Count; i++)
                if ((mask & (1 << i)) != 0 && owned.Contains(Cosmetics.Key(parts[i].Slot, parts[i].Id)))
                    return false;   // a held piece doesn't buy again
            return true;
        }

        /// <summary>
        /// Does this whole-tyrium price match the rank set's price less the prices of some
        /// combination of piece types — one that covers every type already owned and is
        /// not every type?
        /// </summary>
        public static bool RankSetPriceFits(long whole, IEnumerable<string> rankPiecesOwned)
        {
            // 1500 is the full rank set price, so no discounted price can be above it or zero.
            if (whole <= 0 || whole > 1500) return false;
            var owned = new HashSet<string>(rankPiecesOwned ?? Enumerable.Empty<string>());
            var types = Cosmetics.RankPiecePrices.Keys.ToList();
            // Every subset of types that could be taken off the price.
            for (int mask = 0; mask < (1 << types.Count); mask++)
            {
                long sum = 0; int takes = 0; bool stray = false;
                for (int i = 0; i < types.Count; i++)
                {
                    if ((mask & (1 << i)) != 0) { sum += Cosmetics.TyriumPrice(Cosmetics.RankPiecePrices[types[i]].Item2); takes++; }
                    else if (owned.Contains(types[i])) stray = true;
                }
                // A subset must include every owned type, and can't include all types, since then
                // there would be nothing left to buy.
                if (stray || takes >= types.Count) continue;  // an owned type left in, or nothing left to buy
                // Math.Max keeps the price from going negative, but the zero check above means a
                // result of zero never matches.
                if (Math.Max(0, 1500 - sum) == whole) return true;
            }
            return false;
        }

        // The reason a refused spend reports: the item's own kind, or the given reason.
        public static string SpendReason(string item, string reason) =>
            item != null && item.StartsWith("set:", StringComparison.Ordinal) ? "set"
            : item == InventorySlot ? "inventory" : item == TankSlot ? TankSlot
            : item == BoosterWeekend ? "booster_weekend" : item == BoosterMonth ? "booster_month"
            : item == RankSet ? "rank_set" : item == BlackTyrant ? "black_tyrant" : reason;

        /// <summary>
        /// Only a refusal by the shop can be undone.
        /// </summary>
        public static bool Undoable(string reason) => reason == "shop";

        // Adds what was bought to the profile. Returns whether the profile
        // changed; callers save.
        public static bool Apply(PlayerProfile p, IEnumerable<Owned> owned,
                                 IEnumerable<string> supporterKeys = null)
        {
            var spends = owned?.Where(o => o != null && ValidId(o.Item)).ToList() ?? new List<Owned>();
            var changed = false;
            // Slot counts come from the number of granted slot ids, not their ordinals, so a
            // duplicate grant counts twice.
            var invBought = spends.Count(o => o.Item.StartsWith(InventorySlot + ":", StringComparison.Ordinal));
            // The bought counts only ever grow here; a shorter list never lowers them.
            if (invBought > p.InventorySlotsBought)
            {
                p.InventorySlotsBought = invBought;
                // 25 base slots plus one per bought slot.
                p.InventorySlots = 25 + invBought;
                changed = true;
            }
            // The count is capped at the table length, the same limit ForSpend enforces.
            var tankBought = Math.Min(Tyrium.TankSlotPrices.Length,
                spends.Count(o => o.Item.StartsWith(TankSlot + ":", StringComparison.Ordinal)));
            if (tankBought > p.TankSlotsBought)
            {
                p.TankSlotsBought = tankBought;
                changed = true;
            }
            // Older profiles predate the wardrobe: start it empty rather than null.
            p.OwnedCosmetics ??= new List<string>();
            p.RankPieces ??= new List<string>();
            // The wardrobe lists are filled through AddOnce, so applying the same spends again
            // changes nothing.
            foreach (var o in spends)
            {
                if (o.Item == Booster)
                {
                    // The wardrobe keeps the LONGER of the two, so a later shorter
                    // buy must not read as a downgrade.
                    if (o.Until > p.BoostUntil) { p.BoostUntil = o.Until; changed = true; }
                    continue;
                }
                if (o.Item == RankSet)
                {
                    // Every rank-card type as one grant.
                    foreach (var rk in Cosmetics.RankPiecePrices.Keys) changed |= AddOnce(p.RankPieces, rk);
                    continue;
                }
                if (o.Item == BlackTyrant)
                {
                    // The supporter perk — lifetime, plus the supporter looks passed in.
                    if (!p.BlackTyrant) { p.BlackTyrant = true; changed = true; }
                    foreach (var key in supporterKeys ?? Enumerable.Empty<string>())
                        changed |= AddOnce(p.OwnedCosmetics, key);
                    continue;
                }
                // A single rank-card piece.
                if (o.Item.StartsWith(RankPiecePrefix, StringComparison.Ordinal))
                {
                    var t = o.Item.Substring(RankPiecePrefix.Length);
                    // Unknown piece types are ignored rather than stored.
                    if (Cosmetics.RankPiecePrices.ContainsKey(t))
                        changed |= AddOnce(p.RankPieces, t);
                    continue;
                }
                if (SetPrices.TryParse(o.Item, out var set, out var setMask))
                {
                    // One wardrobe entry per bought part — never the catalog's
                    // full set.
                    foreach (var key in SetPrices.KeysOf(set, true, setMask))
                        changed |= AddOnce(p.OwnedCosmetics, key);
                    continue;
                }
                // One look, under its current catalog key.
                if (o.Item.StartsWith(CosmeticPrefix, StringComparison.Ordinal))
                    changed |= AddOnce(p.OwnedCosmetics,
                        Cosmetics.Current(o.Item.Substring(CosmeticPrefix.Length)));
            }
            return changed;
        }

        /// <summary>
        /// Linear search; the lists stay small enough that a set isn't kept.
        /// </summary>
        static bool AddOnce(List<string> list, string value)
        {
            if (list.Contains(value)) return false;
            list.Add(value);
            return true;
        }
    }
}
