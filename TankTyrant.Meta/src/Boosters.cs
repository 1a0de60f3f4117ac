using System;

namespace TankTyrant.Meta;

/// <summary>
/// Tijdelijke multiplier-boosters (hook_boosters): een weekend voor 3,00 of een maand voor 9,90 (PLAN.md).
/// 25%, alleen nieuwe creditsverdiening, alleen eigen account, niet overdraagbaar, nooit
/// tyriumverdiening. Een booster stapelt met alles wat al in de credits zit en doet niets anders.
/// </summary>
public static class Boosters
{
    /// <summary>
    /// 250 permille adds 25% to credit earnings.
    /// </summary>
    public const int BonusPermille = 250;

    public enum Kind { Weekend, Month }

    /// <summary>
    /// Prices are in tyrium: 300 for a weekend, 990 for a month, spent at 10000 units each.
    /// </summary>
    public static int Price(Kind kind) => kind == Kind.Month ? 990 : 300;

    /// <summary>
    /// A weekend lasts 96 hours, matching its Friday-to-Monday sale days.
    /// </summary>
    public static TimeSpan Duration(Kind kind) => kind == Kind.Month ? TimeSpan.FromDays(30) : TimeSpan.FromHours(96);

    /// <summary>Is this booster open for sale right now? A weekend (3,00) only on Fri-Mon in the player's
    /// local time; a month (9,90) is always on offer (PLAN.md).</summary>
    public static bool ForSale(Kind kind, DateTime localNow)
        => kind != Kind.Weekend
            || localNow.DayOfWeek is DayOfWeek.Friday or DayOfWeek.Saturday or DayOfWeek.Sunday or DayOfWeek.Monday;

    /// <summary>
    /// SpecifyKind makes sure the value is read as UTC whatever Kind it arrived with.
    /// </summary>
    private static long Unix(DateTime utc) => new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeSeconds();

    /// <summary>Whole seconds left on the player's booster, 0 when none.</summary>
    public static TimeSpan Left(PlayerProfile p, DateTime utcNow)
        => TimeSpan.FromSeconds(Math.Max(0, p.BoostUntil - Unix(utcNow)));

    public static bool Active(PlayerProfile p, DateTime utcNow) => p.BoostUntil > Unix(utcNow);

    /// <summary>Credit permille right now: 1000, plus BonusPermille while a booster runs.</summary>
    public static int Permille(PlayerProfile p, DateTime utcNow) => !Active(p, utcNow) ? 1000 : BonusPermille + 1000;

    /// <summary>Buys (or extends) the booster for the set price in tyrium. Extra time always adds on.</summary>
    public static bool Buy(PlayerProfile p, Kind kind, DateTime utcNow, DateTime localNow)
    {
        if (!ForSale(kind, localNow) || Tyrium.Units(p) < Price(kind) * 10000L) return false;
        Tyrium.AddUnits(p, -Price(kind) * 10000L, kind == Kind.Weekend ? "booster_weekend" : "booster_month", Ownership.BoosterItem(kind));
        // Extends from the later of now and the current end, so leftover time is never lost.
        long baseline = Math.Max(p.BoostUntil, Unix(utcNow));
        p.BoostUntil = baseline + (long)Duration(kind).TotalSeconds;
        return true;
    }
}
