using System;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// Amounts as the screens show them. In Arcade a big balance or reward reads short ("12k",
    /// "1.5M") for a young player; a price always stays exact, so it can be held against the balance.
    /// Outside Arcade every amount is exact.
    /// </summary>
    public static class KidAmount
    {
        /// <summary>Credits; <paramref name="asCredits"/> marks a price, exact and with its unit ("1,200 Cr").</summary>
        public static string Cr(long amount, bool asCredits = false) =>
            asCredits ? Format(amount, true) + " Cr" : Format(amount, false);

        /// <summary>A whole amount without its unit, short in Arcade unless <paramref name="exact"/>.</summary>
        public static string Format(long amount, bool exact)
        {
            long size = Math.Abs(amount);
            if (exact || !GameApp.Arcade || size < 10_000) return amount.ToString("N0");
            // Both cut rather than round, so a balance never reads higher than it is: 12,999 is "12k".
            return size >= 1_000_000 ? $"{Math.Truncate(amount / 100_000d) / 10:0.#}M" : $"{amount / 1000}k";
        }

        /// <summary>Tyrium with its glyph. In Arcade, unless exact, whole tyrium from 10 up and one
        /// decimal below, rounded down; otherwise two decimals.</summary>
        public static string TyriumAmount(decimal tyrium, bool exact)
        {
            if (exact || !GameApp.Arcade) return "\uE001 " + tyrium.ToString("#,0.00");
            return "\uE001 " + (tyrium >= 10m
                ? Math.Floor(tyrium).ToString("N0")
                : (Math.Floor(tyrium * 10m) / 10m).ToString("0.#"));
        }
    }
}
