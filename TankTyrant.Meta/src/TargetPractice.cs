using System;
using System.Collections.Generic;

namespace TankTyrant.Meta
{
    /// <summary>
    /// Target practice rewards: credits per target shot, up to <see cref="CreditsPerDay"/> a day,
    /// and a piece of the crash-test kit every <see cref="TargetsPerPiece"/> targets, up to
    /// <see cref="PiecesPerDay"/> a day, until the player owns every piece.
    /// </summary>
    /// <remarks>
    /// Shared rather than written twice, so that both ends use one definition.
    /// </remarks>
    public static class TargetPractice
    {
        /// <summary>Credits for one target shot.</summary>
        public const int CreditsPerTarget = 25;
        public const int CreditsPerDay = 2500;
        /// <summary>Targets to a piece of the kit.</summary>
        public const int TargetsPerPiece = 5;
        /// <summary>Two pieces and there is no more to be earned today.</summary>
        public const int PiecesPerDay = 2;
        /// <summary>The most targets one report may claim, and the fewest seconds each of them takes.</summary>
        public const int MaxPerReport = 5;
        public const int MinSecondsPerTarget = 4;
        /// <summary>The medal for owning every piece.</summary>
        public const string HeroMedal = "crash_test_hero";

        /// <summary>A target's hit points, by variant.</summary>
        public static int TargetHp(string variant) => variant switch
        {
            "iron" => 600 + 3 * 300,
            "gold" => 200 * 3,
            _ => 1000,
        };
        public static int TargetArmor(string variant) => variant == "iron" ? 300 : 0;

        /// <summary>What the player has done today, and what they own.</summary>
        public sealed class State
        {
            public string Day = "";
            public int Counter;
            public int PiecesToday;
            /// <summary>What target practice has paid out today, so the daily cap means what it says.</summary>
            public int CreditsToday;
            public List<string> Owned = new List<string>();
        }

        public sealed class Result
        {
            public int Targets;
            public int Credits;
            public List<string> NewPieces = new List<string>();
            public bool Hero;
            public bool DailyCapReached;
            /// <summary>True once the day's practice credits are spent, whatever the targets still say.</summary>
            public bool CreditsCapReached;
        }

        /// <summary>Where the player spawns and the targets stand.</summary>
        [Serializable]
        public sealed class Layout
        {
            public int playerSpawnX = 380;
            public List<Target> targets = new List<Target>();
        }
        [Serializable]
        public sealed class Target
        {
            public string id;
            public string variant;
            public int x;
        }

        /// <summary>Which pieces remain to earn, in the order they drop.</summary>
        public static List<string> Missing(State s)
        {
            var left = new List<string>();
            foreach (var piece in Pieces)
                if (!s.Owned.Contains(piece)) left.Add(piece);
            return left;
        }

        /// <summary>Apply a report: the targets claimed are held to <see cref="MaxPerReport"/> and to one
        /// per <see cref="MinSecondsPerTarget"/> seconds of play, then paid in credits up to the day's cap
        /// and counted toward pieces. <paramref name="pick"/> is given the "how many are left" count.</summary>
        public static Result Report(State s, int targets, int seconds, string today, Func<int, int> pick)
        {
            if (s.Day != today)
            {
                s.Day = today;
                s.PiecesToday = 0;
                s.CreditsToday = 0;
            }
            // Capped at five per report and at one per four seconds: ten seconds allow at most two
            // targets; negative input gives zero.
            targets = Math.Max(0, Math.Min(Math.Min(targets, MaxPerReport),
                Math.Max(0, seconds) / MinSecondsPerTarget));
            var r = new Result { Targets = targets };
            // The day's cap on credits, taken out of what this report is worth rather than applied to
            // the day afterwards, so one report can never leave the player holding more than the cap
            // says — and a second one finds nothing left to count.
            int credits = Math.Min(targets * CreditsPerTarget,
                Math.Max(0, CreditsPerDay - s.CreditsToday));
            s.CreditsToday += credits;
            r.Credits = credits;
            r.CreditsCapReached = s.CreditsToday >= CreditsPerDay;
            for (int i = 0; i < targets; i++)
            {
                // A player who has everything, or has had today's pieces, still gets the credits;
                // the counter stays where it is.
                var missing = Missing(s);
                // The counter stops advancing too, so earned progress is neither lost nor made
                // past the day's pieces.
                if (missing.Count == 0 || s.PiecesToday >= PiecesPerDay)
                    break;
                // Every fifth counted target drops a piece; the counter carries across reports and
                // days.
                if (++s.Counter >= TargetsPerPiece)
                {
                    s.Counter = 0;
                    // The pick result is clamped into range, so a bad pick gives the first or last
                    // missing piece rather than throwing.
                    int choice = Math.Max(0, Math.Min(missing.Count - 1, pick(missing.Count)));
                    s.Owned.Add(missing[choice]);
                    s.PiecesToday++;
                    r.NewPieces.Add(missing[choice]);
                    if (Missing(s).Count == 0)
                        r.Hero = true;
                }
            }
            // True only while pieces remain to earn, so an owner of every piece is never told of a
            // cap.
            r.DailyCapReached = s.PiecesToday >= PiecesPerDay && Missing(s).Count > 0;
            return r;
        }

        /// <summary>slot/id, in the order the pieces drop.</summary>
        public static readonly string[] Pieces =
        {
            "hoofddeksel/crash_helm",
            "boven/crash_pak",
            "onder/crash_broek",
            "schoenen/crash_laarzen",
            "rug/crash_meetset",
            "vlag/fun_crashtest",
            "sticker/stk_crashtest",
            "div/div_crashtest",
            "paint/lak_crashtest",
        };
    }
}
