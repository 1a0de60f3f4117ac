using System;

namespace TankTyrant.Meta;

/// <summary>
/// Recon flags (design.md 5.12).
/// Up to 3 on the antenna before the match; the credit bonus grows with the count carried.
/// A flag costs ~1% of a match's worth in credits (1 T when bought singly with Tyrium);
/// packs 1/10/50/100 at 0/10/20/30% off in credits.
/// </summary>
public static class Flags
{
    public const int MaxOnAntenna = 3;
    /// <summary>One flag = this fraction (per mille) of the average match reward.</summary>
    public const int PricePermilleOfMatch = 10;           // per mille -> 1%
    /// <summary>Floor so an early flag is not "free".</summary>
    public const long MinPrice = 10;
    /// <summary>A match's assumed worth before there is any history to read (~an average win) -
    /// keeps a day-one flag purchasable instead of pricing off a zero.</summary>
    public const long DefaultMatchCredits = 1200;

    /// <summary>Average credits per match, from the profile's own running history (design calls
    /// for the flag to track the moving average of what the player earns) - the match REWARD, as
    /// recorded on the leaderboard, not the comps bill. Falls back to DefaultMatchCredits until
    /// there are matches on record.</summary>
    public static long AverageMatchCredits(PlayerProfile p)
        => p.MatchesPlayed <= 0 ? DefaultMatchCredits : Math.Max(1, p.CreditsEarned / p.MatchesPlayed);

    /// <summary>Price of one flag now: ~1% of the moving-average match, never below MinPrice.
    /// Shared by Shop and the match fire.</summary>
    public static long PricePerFlag(PlayerProfile p)
        => Math.Max(MinPrice, AverageMatchCredits(p) * MinPrice / 1000);

    // design indexes [is_buy_offer2, is_buy_offer3, is_buy_offer4] = [10, 50, 100] (the 1 is offer [0]).
    public static readonly int[] PackSizes = { 1, 10, 50, 100 };
    /// <summary>
    /// Indexed in step with PackSizes; the three arrays must keep the same order and length.
    /// </summary>
    private static readonly int[] PackDiscount = { 0, 100, 200, 300 };      // per mille off: 0/10/20/30%
    private static readonly long[] PackTyrium = { 1, 8, 35, 60 };

    public static long Price(PlayerProfile p, int count)
    {
        int i = Array.IndexOf(PackSizes, count);
        // Off-menu sizes return -1 so callers can reject them. Example: a per-flag price of 12
        // gives a 10-pack at 12 * 10 * 900 / 1000 = 108 credits. The floor of 1 keeps any pack
        // from being free.
        return i < 0 ? -1 : Math.Max(1, PricePerFlag(p) * count * (1000 - PackDiscount[i]) / 1000);
    }

    /// <summary>T cost of a PACK, or -1 for an off-menu size: 1/8/35/60 T for 1/10/50/100 flags,
    /// so stockpiling T pays off on the bigger packs.</summary>
    public static long PriceTyrium(int count)
    {
        int i = Array.IndexOf(PackSizes, count);
        return i < 0 ? -1 : PackTyrium[i];
    }

    /// <summary>Buy a pack of 1/10/50/100 with TYRIUM at the PriceTyrium cost.</summary>
    public static bool BuyWithTyrium(PlayerProfile p, int count = 1)
    {
        long cost = PriceTyrium(count);
        if (cost < 0 || p.Tyrium < cost)
            return false;
        // Tyrium balances are kept in units of 10,000 per Tyrium, so a 35 T pack removes 350,000
        // units.
        Tyrium.AddUnits(p, -cost * 10000, "flags");
        p.Flags += count;
        return true;
    }

    // Credit multiplier for your flag count (design round 5 STAT s2): 0, +10%, +30%, +60%.
    private static readonly int[] Bonus = { 0, 10, 30, 60 };
    /// <summary>
    /// Counts above 3 get the 3-flag bonus and negatives get none, so the lookup stays in range.
    /// </summary>
    public static int CreditBonus(int flags) => Bonus[Math.Max(0, Math.Min(3, flags))];

    public static bool Buy(PlayerProfile p, int count = 1)
    {
        long cost = Price(p, count);
        // A -1 price from an off-menu size is refused before any credits move.
        if (cost < 0 || p.Credits < cost)
            return false;
        p.Credits -= cost;
        p.Flags += count;
        return true;
    }

    // Tyrium units (10,000 per Tyrium) for 0/1/2/3 flags a match fires beyond those owned:
    // 0 / 0.45 / 0.75 / 1 T.
    private static readonly long[] MatchTyriumUnits = { 0, 4500, 7500, 10000 };

    /// <summary>
    /// What a match with `count` flags FIRES costs (design: the pre-match screen shows
    /// [for_round1], [for_round1x2], [for_round1x3] and the best fires first).
    /// Flags you OWN are used first at no further cost (stockpiling works). In CREDITS mode each
    /// extra flag is paid at PricePerFlag; in TYRIUM mode the extra flags cost a fixed fee
    /// from MatchTyriumUnits.
    /// </summary>
    public static (int used, int extra, long credits, long tyrium) MatchCost(PlayerProfile p, int count)
    {
        // Clamp to 0..MaxOnAntenna so extra indexes MatchTyriumUnits within its four entries.
        count = Math.Max(0, Math.Min(MaxOnAntenna, count));
        // Owned flags cover the fire first; only the shortfall is bought, e.g. 3 wanted with 1
        // owned gives used 1 and extra 2.
        int used = Math.Min(count, p.Flags);
        int extra = count - used;
        if (!p.FlagsPayWithTyrium)
            return (used, extra, extra * PricePerFlag(p), 0);
        return (used, extra, 0, MatchTyriumUnits[extra]);
    }

    /// <summary>Can this fire be paid in the player's CURRENCY mode right now?</summary>
    public static bool CanAfford(PlayerProfile p, int count)
    {
        var m = MatchCost(p, count);
        // Both balances are checked; the cost in the other currency is zero, so only the active
        // mode can fail.
        return p.Credits >= m.credits && Meta.Tyrium.Units(p) >= m.tyrium;
    }

    /// <summary>
    /// STAT s6: take the match's flag fire and pay for it NOW, so a lost match still costs.
    /// Asks for what you picked and steps it DOWN to the HIGHEST fire you
    /// can cover (fewer flags cost less), non-refundable either way.
    /// </summary>
    public static int UseForMatch(PlayerProfile p)
    {
        int want = Math.Max(0, Math.Min(MaxOnAntenna, p.FlagsToUse));
        // Step down one flag at a time until the fire is affordable; zero flags always costs
        // nothing, so the loop ends and the charge below never drives a balance negative.
        while (want > 0 && !CanAfford(p, want))
            want--;
        var m = MatchCost(p, want);
        // Owned flags, credits and Tyrium are all taken before the match is played, so a lost
        // match is still charged.
        p.Flags -= m.used;
        p.Credits -= m.credits;
        Meta.Tyrium.AddUnits(p, -m.tyrium, "match_flags");
        return want;
    }
}
