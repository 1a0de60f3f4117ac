using System;
using System.Globalization;

namespace TankTyrant.Meta
{
    /// <summary>Tyrium: the premium currency. Stored as whole tyrium (Tyrium) plus
    /// ten-thousandths of a tyrium (TyriumFraction); all arithmetic runs in those units.</summary>
    public static class Tyrium
    {
        public const long UnitsPerTyrium = 10000;

        /// <summary>Tyrium units earned per credit.</summary>
        public const int EarnFactor = 2;

        /// <summary>Tyrium units for the given credits.</summary>
        public static long FromCredits(long credits)
        {
            // Multiplying and dividing by UnitsPerTyrium cancels, so 7 credits give 14 units.
            return (EarnFactor * credits * UnitsPerTyrium / UnitsPerTyrium);
        }

        /// <summary>
        /// The product must stay within a long; with a 500 bp bonus, 100 credits give 2 * 100 *
        /// 10000 * 10500 / 100000000 = 210 units.
        /// </summary>
        public static long FromCredits(long credits, int bonusBp)
        {
            // bonus in basis points (1 = 0.01%), applied in one step, rounded down
            return EarnFactor * credits * UnitsPerTyrium * (10000 + bonusBp) / 100000000;
        }

        /// <summary>Total tyrium in units.</summary>
        public static long Units(PlayerProfile p)
        {
            // For example, 3 tyrium and a fraction of 2500 come to 32500 units.
            return p.Tyrium * UnitsPerTyrium + p.TyriumFraction;
        }

        /// <summary>Adds units (removes them when negative) and announces the change.</summary>
        public static void AddUnits(PlayerProfile p, long units,
            string reason = "spend", string item = null)
        {
            // The event reports the requested change, not the clamped one, so a removal larger
            // than the balance is announced in full.
            SetUnits(p, Units(p) + units);
            UnitsChanged?.Invoke(p, units, reason, item);
        }

        /// <summary>Sets the total in units, never below zero.</summary>
        public static void SetUnits(PlayerProfile p, long total)
        {
            // Clamping here keeps Tyrium and TyriumFraction both non-negative, so the fraction
            // stays in 0..9999.
            total = Math.Max(0L, total);
            p.Tyrium = total / UnitsPerTyrium;
            p.TyriumFraction = (int)(total % UnitsPerTyrium);
        }

        /// <summary>Raised on every AddUnits: profile, signed units, reason, item.</summary>
        public static event System.Action<PlayerProfile, long, string, string> UnitsChanged;

        /// <summary>
        /// Truncates to two decimals instead of rounding: 12345 units show as "1.23".
        /// </summary>
        public static string Format(long units) =>
            (Math.Floor((decimal)units / 100) / 100)
            .ToString("#,0.00", CultureInfo.InvariantCulture);

        /// <summary>Tyrium earned in a battle, shown with four decimals.</summary>
        public static string FormatEarned(long units) =>
            ((decimal)units / UnitsPerTyrium)
            .ToString("0.0000", CultureInfo.InvariantCulture);

        /// <summary>Keeps the tyrium pending from a victory: these are yours now,
        /// to spend.</summary>
        public static void KeepPending(PlayerProfile p)
        {
            // Announces the change before the pending amount is cleared; zero pending still raises
            // the event.
            AddUnits(p, p.PendingTyrium, "won");
            p.PendingTyrium = 0;
        }

        /// <summary>Or donates it to the clan instead: only in a clan, and only
        /// when something is pending.</summary>
        public static bool DonatePending(PlayerProfile p)
        {
            // Nothing pending or no clan leaves the pending amount untouched and returns false.
            if (string.IsNullOrEmpty(p.Clan) || p.PendingTyrium <= 0)
            {
                return false;
            }
            // Donated tyrium goes to the donation tally, not to the balance, and raises no
            // UnitsChanged.
            p.ClanTyriumDonated += p.PendingTyrium;
            p.PendingTyrium = 0;
            return true;
        }

        /// <summary>The first slot costs 25 whole tyrium, every one bought five
        /// more, up to 100.</summary>
        public static long NextInventorySlotPrice(PlayerProfile p) =>
            Math.Min(InventorySlotMax, InventorySlotFirst + InventorySlotStep * p.InventorySlotsBought);

        /// <summary>Tank slots a player starts with.</summary>
        public const int StartTankSlots = 2;

        /// <summary>Prices of the tank slots that can be bought, in order; the
        /// p.TankSlotsBought-th entry is the next price.</summary>
        public static readonly long[] TankSlotPrices = { 100, 250, 500 };

        /// <summary>
        /// Two starting slots plus three for sale make 5.
        /// </summary>
        public static int MaxTankSlots => StartTankSlots + TankSlotPrices.Length;

        /// <summary>
        /// -1 marks that every slot has been bought; BuyTankSlot treats it as not purchasable.
        /// </summary>
        public static long NextTankSlotPrice(PlayerProfile p) =>
            p.TankSlotsBought < TankSlotPrices.Length ? TankSlotPrices[p.TankSlotsBought] : -1;

        public static bool BuyTankSlot(PlayerProfile p)
        {
            long price = NextTankSlotPrice(p);
            // Only whole tyrium is compared, so a fraction never counts towards the price.
            if (price < 0 || p.Tyrium < price)
            {
                return false;
            }
            AddUnits(p, -price * UnitsPerTyrium,
                "tank_slot", "tank_slot");
            // The purchase is counted only after the payment, which also moves the next price
            // along the table.
            p.TankSlotsBought++;
            return true;
        }

        /// <summary>First slot 25 tyrium, every next one five more, up to 100.</summary>
        public const long InventorySlotFirst = 25;
        /// <summary>
        /// After 15 purchases the price is capped: 25 + 5 * 15 = 100.
        /// </summary>
        public const long InventorySlotStep = 5;
        public const long InventorySlotMax = 100;

        public static bool BuyInventorySlot(PlayerProfile p)
        {
            long price = NextInventorySlotPrice(p);
            if (p.Tyrium < price)
            {
                return false;
            }
            AddUnits(p, -price * UnitsPerTyrium,
                "inventory", "inventory_slot");
            p.InventorySlots++;
            // InventorySlots gives the capacity and InventorySlotsBought sets the price, so both
            // rise together.
            p.InventorySlotsBought++;
            return true;
        }

        /// <summary>Tyrium packages: amount and price in euro cents; Supporter
        /// marks the supporter pack.</summary>
        public sealed class Pack
        {
            /// <summary>
            /// Amount is in whole tyrium, not units.
            /// </summary>
            public int Amount;
            public int EuroCents;
            public bool Supporter;
        }

        public static readonly Pack[] Packs =
        {
            new Pack { Amount = 100, EuroCents = 99 },
            new Pack { Amount = 250, EuroCents = 199 },
            new Pack { Amount = 550, EuroCents = 399 },
            new Pack { Amount = 1150, EuroCents = 799 },
            new Pack { Amount = 2500, EuroCents = 1499, Supporter = true },
        };
    }
}
