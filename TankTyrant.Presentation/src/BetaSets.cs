using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Meta;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// The event-limited outfit of the current phase: the catalogue's set
    /// named <see cref="Phase"/>, granted and worn through
    /// <see cref="ChibiSets.EventSet"/>. One constant ties the unlock to the
    /// set so it can never point at an unknown one.
    /// </summary>
    public static class BetaSets
    {
        public const string Phase = "alpha";

        /// <summary>Whether the Founder offer can be bought.</summary>
        public static bool FounderForSale => true;

        /// <summary>
        /// Idempotent client-side unlock: add the phase to the set list, and
        /// every item the catalogue knows for it to the roster AND the gift
        /// list (set-bought items earn no rep). Returns whether anything
        /// changed.
        /// </summary>
        public static bool Grant(PlayerProfile p)
        {
            // Returning early once the phase is listed makes repeated grants a no-op.
            if (p.EventSets.Contains(Phase)) return false;
            var set = ChibiSets.EventSet(Phase);
            if (set == null) return false; // catalogue out of date — nothing sells yet anyway
            // The phase is recorded only after the set is known to exist, so a profile never lists
            // a phase without the set having been found.
            p.GiftedCosmetics ??= new System.Collections.Generic.List<string>();
            p.EventSets.Add(Phase);
            foreach (var item in set.items)
            {
                if (!p.OwnedCosmetics.Contains(item)) p.OwnedCosmetics.Add(item);
                // Items also go on the gift list even if already owned, so they never earn rep.
                if (!p.GiftedCosmetics.Contains(item)) p.GiftedCosmetics.Add(item); // event reward — no rep
            }
            WearAll(p, set);
            return true;
        }

        /// <summary>Grant every missing item of the player's event sets. Returns how many items were added.</summary>
        public static int Complete(PlayerProfile p)
        {
            // Older profiles may lack the gift list, so it is created before use.
            p.GiftedCosmetics ??= new System.Collections.Generic.List<string>();
            int grants = 0;
            foreach (var phase in p.EventSets)
            {
                var set = ChibiSets.EventSet(phase);
                if (set == null) continue;
                foreach (var item in set.items)
                {
                    // Only newly owned items are counted. Gift-list additions do not change the
                    // return value.
                    if (!p.OwnedCosmetics.Contains(item)) { p.OwnedCosmetics.Add(item); grants++; }
                    if (!p.GiftedCosmetics.Contains(item)) p.GiftedCosmetics.Add(item); // earned, not bought
                }
            }
            return grants;
        }

        /// <summary>Put every item of the player's event sets on the gift list.</summary>
        public static void MarkGifts(PlayerProfile p)
        {
            // Older profiles may lack the gift list, so it is created before use.
            p.GiftedCosmetics ??= new System.Collections.Generic.List<string>();
            foreach (var phase in p.EventSets)
            {
                var set = ChibiSets.EventSet(phase);
                if (set == null) continue;
                foreach (var item in set.items)
                    if (!p.GiftedCosmetics.Contains(item)) p.GiftedCosmetics.Add(item);
            }
        }

        /// <summary>Dressing-room "Put ... on": redress after unlocking once on the current tank.</summary>
        public static void WearAgain(PlayerProfile p)
        {
            // The sets are tried in this order, and the first owned set the catalogue knows is the
            // only one worn.
            foreach (var phase in new[] { "open_beta", "closed_beta", Phase })
                if (p.EventSets.Contains(phase))
                {
                    var oset = ChibiSets.EventSet(phase);
                    if (oset != null) { WearAll(p, oset); return; }
                }
        }

        /// <summary>Slot the uniform, the flag and the sticker when they aren't already on, and set the garage deck.</summary>
        public static void Wear(PlayerProfile p, ChibiSets.Set set) { WearAll(p, set); }

        static void WearAll(PlayerProfile p, ChibiSets.Set set)
        {
            var tank = p.Current;
            foreach (var id in set.items)
            {
                // Every item id must read "kind/item". An id without a slash makes Substring
                // throw.
                int slash = id.IndexOf('/');
                string kind = id.Substring(0, slash), item = id.Substring(slash + 1);
                if (kind == "vlag")
                {
                    // A missing flags array is created with 3 slots. The flag always goes into
                    // slot 0, replacing whatever was there.
                    if (tank != null && !(tank.Flags ?? new string[0]).Contains(item))
                        (tank.Flags ??= new string[3])[0] = item;
                }
                else if (kind == "sticker")
                {
                    // A missing stickers array is created with 2 slots. The sticker always goes
                    // into slot 0, replacing whatever was there.
                    if (tank != null && !(tank.Stickers ?? new string[0]).Contains(item))
                        (tank.Stickers ??= new string[2])[0] = item;
                }
                else if (kind == "div")
                {
                    if (tank != null) tank.Deck = item; // div/<deck> is exactly what repaints the garage
                }
                else
                {
                    var it = ChibiCatalog.Get(kind, item);
                    // An item unknown to the catalogue is still worn, with colour 0.
                    p.Avatar.Set(kind, item, it != null ? it.defaultColor : 0);
                }
            }
        }
    }
}
