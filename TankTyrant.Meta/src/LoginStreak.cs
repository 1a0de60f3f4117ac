using System;
using System.Globalization;
using System.Linq;
using TankTyrant.Sim.Stats;

namespace TankTyrant.Meta
{
    /// <summary>
    /// The login streak. A day can be claimed once three matches were
    /// played that day; claiming pays that day's reward and advances the
    /// streak, and a missed day starts it again at day 1. The weekly cycle
    /// pays credits, decor and a token on the 7th day. Credits grow by 15%
    /// and tokens by one each week up to the fourth week; past day 28 every
    /// token day pays one level higher.
    /// </summary>
    public static class LoginStreak
    {
        public enum Kind { Credits, Token, Decor }

        public const int DaysPerWeek = 7;
        public const int Weeks = 4;
        public const int MaxDays = DaysPerWeek * Weeks;
        public const int MatchesNeeded = 3;
        const int BasePercent = 100;
        const int PercentStep = 15;
        const int CreditStep = 50;

        /// <summary>One week of payments.</summary>
        public static readonly (Kind kind, int payment)[] Days =
        {
            (Kind.Credits, 1_000), (Kind.Credits, 1_500), (Kind.Credits, 2_000),
            (Kind.Decor, 3),
            (Kind.Credits, 3_000), (Kind.Credits, 4_000),
            (Kind.Token, 1),
        };

        /// <summary>
        /// Invariant formatting keeps the stored date key stable across user cultures.
        /// </summary>
        static string Key(DateTime day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>Count one match played on a date.</summary>
        public static void MatchPlayed(PlayerProfile p, DateTime today)
        {
            var key = Key(today);
            // A new date resets the count, so matches from earlier days never add up.
            if (p.StreakMatchesDate != key) { p.StreakMatchesDate = key; p.StreakMatches = 0; }
            p.StreakMatches++;
        }

        public static int MatchesToday(PlayerProfile p, DateTime today) =>
            p.StreakMatchesDate == Key(today) ? p.StreakMatches : 0;

        /// <summary>A token day once the first 28 days are past.</summary>
        public static bool NextTier(int index) => index >= MaxDays && Days[index % DaysPerWeek].kind == Kind.Token;

        /// <summary>A day's payment: credits and tokens grow with the week,
        /// capped at the fourth; decor never changes.</summary>
        public static (Kind kind, int amount) DayOf(int index)
        {
            index = Math.Max(0, index);
            // Growth stops at the fourth week: step never exceeds 3.
            var step = Math.Min(index / DaysPerWeek, Weeks - 1);
            var (kind, p) = Days[index % DaysPerWeek];
            switch (kind)
            {
                case Kind.Credits:
                    // Raised by PercentStep per week, rounded down to a
                    // multiple of CreditStep.
                    return (kind, (int)((long)p * (BasePercent + PercentStep * step) / 100
                        / CreditStep * CreditStep));
                case Kind.Token:
                    // Past day 28 the token count drops back to 1; the higher level is paid by
                    // Claim instead.
                    return (kind, NextTier(index) ? 1 : p + step);
                default:
                    return (kind, p);
            }
        }

        /// <summary>
        /// The current tank's credit rating, or 0 without a current tank.
        /// </summary>
        public static int RatingOf(PlayerProfile p) =>
            p.Current != null ? LoadoutCalculator.Compute(p, p.Current).CreditRating : 0;

        /// <summary>Credits for a credits day; 0 for any other day.</summary>
        public static int CreditsFor(int index, int tankRating)
            => DayOf(index).kind == Kind.Credits
                ? MatchRewards.ResultFor(DayOf(index).amount, tankRating) : 0;

        /// <summary>Credits to add where decor could not be had: the prior day's reward.</summary>
        public static int DecorFallbackCredits(int index, int tankRating) =>
            CreditsFor(Math.Max(0, index - 1), tankRating);

        /// <summary>
        /// Pay today's reward and advance. Null if already claimed today or the
        /// three matches have not been played. `giveDecor` tries to grant that
        /// day's decoration and returns whether it could; on failure the day
        /// pays the prior day's credits instead.
        /// </summary>
        public static (int day, int tier)? Claim(PlayerProfile p, DateTime today, int? tankRating = null,
                                                 Func<PlayerProfile, bool> giveDecor = null)
        {
            var key = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Same day blocks a second claim; the match count must be today's.
            if (p.StreakDate == key || MatchesToday(p, today) < MatchesNeeded) return null;
            var yesterday = today.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Only a claim on the day right after the last one continues the streak; any gap
            // restarts at day 1.
            p.StreakDay = p.StreakDate == yesterday ? p.StreakDay + 1 : 1;
            p.StreakDate = key;
            // StreakDay is 1-based while DayOf takes a 0-based index.
            var (kind, amount) = DayOf(p.StreakDay - 1);
            var gotTier = 0;
            switch (kind)
            {
                case Kind.Credits:
                    // The rating is computed lazily only when the caller passed none.
                    p.Credits += CreditsFor(p.StreakDay - 1, tankRating ?? RatingOf(p));
                    break;
                case Kind.Decor:
                    if (giveDecor == null || !giveDecor(p))
                        p.Credits += DecorFallbackCredits(p.StreakDay - 1, tankRating ?? RatingOf(p));
                    break;
                case Kind.Token:
                    // The tier is kept in 1-8 so it indexes Tokens within range.
                    gotTier = p.Current == null ? 1 : Math.Max(1, Math.Min(8, Economy.TokenLevelAtStake(p.Current, p)));
                    if (NextTier(p.StreakDay - 1))
                        gotTier = Math.Min(8, gotTier + 1);
                    p.Tokens[gotTier] += amount;
                    break;
            }
            return (p.StreakDay, gotTier);
        }
    }
}
