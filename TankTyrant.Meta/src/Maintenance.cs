namespace TankTyrant.Meta
{
    /// A scheduled maintenance window.
    public static class Maintenance
    {
        public enum Phase
        {
            None,       // nothing scheduled, or it has already ended
            Announced,  // more than five minutes out: ordinary play
            Closing,    // within five minutes: no new matches
            Underway    // from its start until its minutes and the grace have passed
        }

        /// A window lasts at most four hours and starts at most eight days ahead.
        public const int CloseMinutes = 5, MaxMinutes = 240, MaxDaysAhead = 8;
        /// After its minutes pass the announcement lingers for a while, then
        /// it lets go on its own.
        public const int GraceMinutes = 30;

        public static Phase PhaseAt(long startsAt, int minutes, long now)
        {
            // A window needs a positive start and length; the grace is added in seconds, so a
            // 60-minute window from startsAt ends at startsAt + 5400.
            if (startsAt <= 0 || minutes <= 0 || now >= startsAt + (minutes + GraceMinutes) * 60L) return Phase.None;
            // Checked after the end test, so Underway covers the window's minutes and the grace
            // together.
            if (now >= startsAt) return Phase.Underway;
            // Closing starts 300 seconds before startsAt; anything earlier is still Announced.
            return now >= startsAt - CloseMinutes * 60L ? Phase.Closing : Phase.Announced;
        }

        /// True while the window is closing or under way.
        public static bool BlocksNewMatches(long startsAt, int minutes, long now)
        {
            Phase p = PhaseAt(startsAt, minutes, now);
            return p == Phase.Closing || p == Phase.Underway;
        }

        /// Why a posted window would be refused: "minutes", "past" or "too_far".
        public static string Refusal(long startsAt, int minutes, long now)
        {
            // Length is checked before time, so a bad length and a past start together report
            // "minutes".
            if (minutes < 1 || minutes > MaxMinutes) return "minutes";
            // A minute of grace for the form that was open while its opening
            // time went by; a window in the past would move things for nobody.
            if (startsAt < now - 60) return "past";
            // Eight days is 691200 seconds past now; a start exactly there is still accepted.
            if (startsAt > now + MaxDaysAhead * 86400L) return "too_far";
            return null;
        }

        /// "2:05", or with an hour: "1:02:30".
        public static string Countdown(long seconds)
        {
            // A countdown that has run out shows "0:00" rather than a negative time.
            if (seconds < 0) seconds = 0;
            // For example 3750 seconds gives h=1, m=2, s=30, shown as "1:02:30".
            long h = seconds / 3600, m = (seconds / 60) % 60, s = seconds % 60;
            return h > 0 ? $"{h}:{m:00}:{s:00}" : $"{m}:{s:00}";
        }
    }
}
