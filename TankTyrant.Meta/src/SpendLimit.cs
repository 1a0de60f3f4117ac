using System;

namespace TankTyrant.Meta
{
    /// <summary>The parental spending-limit rules, apart from their storage: which limits may be set,
    /// whether an order fits, what is left of a month, the PIN and the waits after failed tries, and
    /// the month itself, which runs on Amsterdam time. The server stores the bookkeeping and supplies
    /// the clock; the decisions are these.</summary>
    public static class SpendLimit
    {
        /// <summary><para>The limits offered, in cents.</para>
        /// <para>Zero is a limit: it buys nothing until a parent raises it, and is where a minor without
        /// a limit stops.</para></summary>
        public static readonly int[] Choices = new int[] { 0, 500, 1_000, 2_500, 5_000 };

        public const int MaxCents = 100_000;

        /// <summary>Five failed tries to a wait.</summary>
        public const int PinTriesPerWait = 5;

        public enum Verdict
        {
            Allowed,
            OverLimit,
        }

        /// <summary>May an order costing <paramref name="orderCents"/> go through? Only an account with
        /// parents set is checked. A minor without a limit is held to zero; an adult without one
        /// passes.</summary>
        public static Verdict Check(bool parentsSet, bool minor, int? limitCents, long spentCents,
                                    long orderCents)
        {
            // Without parents set, no limit applies at all, whatever the minor flag or the stored
            // limit says.
            if (!parentsSet) return Verdict.Allowed;
            // A minor's missing limit becomes zero, so a minor buys nothing until a limit is
            // saved; an adult's missing limit stays null and passes.
            var limit = minor ? limitCents ?? 0 : limitCents;
            if (limit == null) return Verdict.Allowed;
            // Negative spent or order amounts count as zero, so a refund entry cannot raise the
            // room left. Both sides are long, so no int overflow: 400 spent plus a 200 order
            // against a 500 limit is 600 > 500, OverLimit.
            return Math.Max(0L, spentCents) + Math.Max(0L, orderCents) <= (long)limit
                ? Verdict.Allowed : Verdict.OverLimit;
        }

        /// <summary>May a limit be saved as <paramref name="limitCents"/>? Any whole-euro amount from
        /// nothing to <see cref="MaxCents"/>; blank only for an adult, since a minor cannot have
        /// "no limit".</summary>
        public static bool ValidLimit(bool minor, int? limitCents)
        {
            // Whole euros only: 1 050 cents is refused, 1 000 accepted; anything above MaxCents or
            // below zero is refused.
            if (limitCents != null)
                return limitCents >= 0 && limitCents <= MaxCents && limitCents % 100 == 0;
            // A blank limit is allowed only for an adult.
            return !minor;
        }

        /// <summary>What is still left of a month, or null where there is no limit. A minor without a
        /// limit has nothing left.</summary>
        public static long? LeftCents(bool minor, int? limitCents, long spentCents)
        {
            // Same rule as Check: a minor without a limit is held to zero, so the result is 0
            // rather than null.
            var limit = minor ? limitCents ?? 0 : limitCents;
            // Never below zero: 500 limit with 700 spent gives 0, not -200.
            return limit == null ? null : Math.Max(0L, (long)limit - Math.Max(0L, spentCents));
        }

        /// <summary>A PIN of four digits.</summary>
        public static bool PinOk(string pin)
        {
            if (pin == null || pin.Length != 4) return false;
            // Only ASCII digits pass; other Unicode digits fail this range check.
            foreach (var c in pin) if (c < '0' || c > '9') return false;
            return true;
        }

        /// <summary>How long a wait is, by how many tries have failed: a wait comes at every fifth
        /// failed try, fifteen minutes the first time and four times as long at every further one,
        /// up to a day. <paramref name="failedTries"/> is the count the server holds.</summary>
        public static int PinWaitSeconds(int failedTries)
        {
            // A wait comes only on an exact multiple of five; the tries in between wait nothing.
            if (failedTries <= 0 || failedTries % PinTriesPerWait != 0) return 0;
            int waits = failedTries / PinTriesPerWait;
            const long StepSeconds = 15 * 60;
            const long CapSeconds = 24 * 3600;
            long seconds = StepSeconds;
            // Fifteen minutes, then an hour, then four hours, then sixteen hours; the next step,
            // 64 hours, is cut to the one-day cap. The loop stops once the cap is reached, so a
            // large count cannot overflow.
            for (int w = 1; w < waits && seconds < CapSeconds; w++) seconds *= 4;
            return (int)Math.Min(seconds, CapSeconds);
        }

        // ---- the calendar, in Amsterdam, without zone data ---------------------------------------
        //
        // The month runs on Amsterdam time, and the offset is computed from the date rather than
        // looked up: CET is +1 and CEST +2, CEST runs from the last Sunday of March, 01:00 UTC, to
        // the last Sunday of October, 01:00 UTC. `utc` is UTC; the return is the offset in hours.
        public static int AmsterdamOffsetHours(DateTime utc)
        {
            utc = AsUtc(utc);
            // The switch happens at 01:00 UTC on both dates, so the bounds are the last Sundays
            // shifted by one hour, compared in UTC.
            DateTime from = LastSunday(utc.Year, 3).AddHours(1);
            DateTime to = LastSunday(utc.Year, 10).AddHours(1);
            // The lower bound is inclusive and the upper exclusive, so the instant of the October
            // switch is already +1.
            return utc >= from && utc < to ? 2 : 1;
        }

        /// <summary>The first of the month, as a UTC instant: midnight that morning in Amsterdam.</summary>
        public static DateTime MonthStartUtc(DateTime utc)
        {
            // The offset is taken at the UTC instant, then added to find the Amsterdam date; 23:30
            // UTC on 31 May becomes 01:30 on 1 June, so June.
            DateTime local = AsUtc(utc).AddHours(AmsterdamOffsetHours(utc));
            return FirstOfMonthUtc(local.Year, local.Month);
        }

        public static DateTime NextMonthStartUtc(DateTime utc)
        {
            DateTime local = AsUtc(utc).AddHours(AmsterdamOffsetHours(utc));
            // A day-one date plus one month rolls December into January of the next year.
            var first = new DateTime(local.Year, local.Month, 1).AddMonths(1);
            return FirstOfMonthUtc(first.Year, first.Month);
        }

        // Midnight on the first in Amsterdam, as UTC: midnight UTC less that day's offset.
        private static DateTime FirstOfMonthUtc(int year, int month)
        {
            var eveOfFirst = new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Utc);
            // April to October start in summer time and the others in winter time; the first of
            // each month lies clear of both switch dates, so the month alone fixes the offset.
            return eveOfFirst.AddHours(month >= 4 && month <= 10 ? -2 : -1);
        }

        private static DateTime LastSunday(int year, int month)
        {
            var last = new DateTime(year, month, DateTime.DaysInMonth(year, month), 0, 0, 0,
                DateTimeKind.Utc);
            // Subtracting the weekday, Sunday being 0, steps back to the last Sunday on or before
            // the month's last day.
            return last.AddDays(-(int)last.DayOfWeek);
        }

        /// <summary>
        /// An Unspecified kind is taken as UTC as it stands, not converted.
        /// </summary>
        private static DateTime AsUtc(DateTime t) => t.Kind switch
        {
            DateTimeKind.Utc => t,
            DateTimeKind.Local => t.ToUniversalTime(),
            _ => DateTime.SpecifyKind(t, DateTimeKind.Utc),
        };

        // ---- refunds --------------------------------------------------------------------------

        /// <summary>A store-side refund status, into what we keep. Anything else is no change: a store
        /// can say other things of a purchase.</summary>
        public static string RefundStatus(string storeStatus) => storeStatus switch
        {
            "Refunded" or "RefundedSuspectedFraud" or "RefundedFriendlyFraud" => "refunded",
            "Chargedback" => "chargeback",
            _ => null,
        };

        /// <summary>Cents as a label: whole euros without decimals, anything else with two.</summary>
        public static string Euros(long cents) =>
            cents % 100L == 0
                ? "€ " + (cents / 100L).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "€ " + ((decimal)cents / 100m).ToString("0.00",
                    System.Globalization.CultureInfo.InvariantCulture);
    }
}
