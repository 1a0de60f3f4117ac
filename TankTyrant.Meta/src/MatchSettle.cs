using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TankTyrant.Sim.Match;
using TankTyrant.Sim.Stats;

namespace TankTyrant.Meta
{
    /// <summary>
    /// What a finished match does to your profile: the ordinary one through
    /// MatchRewards, and a Mayhem finish.
    /// </summary>
    public static class MatchSettle
    {
        /// <summary>How many recent matches a profile remembers.</summary>
        public const int Recent = 10;
        /// <summary>
        /// Caps on what an older match record seeds into the recent lists.
        /// </summary>
        public const long MaxRecentCredits = 60000;
        public const int MaxRecentDamage = 20000;

        /// <summary>
        /// How many feats one match may bank.
        /// </summary>
        public const int MaxFeatsPerMatch = 4;

        public sealed class Facts
        {
            public TankState Me;
            public int TeamSize = 2;
            public bool Won;
            public bool TrainingGrounds;
            public bool Ranked;
            public bool Pvp;
            public bool FriendsVersus;
            public int Difficulty = 1;
            public int ClanMembers;
            public int ClanBattleRank;
            public int SetCreditPermille;
            public int SetTyriumPermille;
            public bool RandomMap;
            public int Tank = -1;
            public IList<string> Titles;
            public IList<string> Feats;
            public DateTime LocalNow;
            public DateTime UtcNow;
            public bool NoAutoGrow;
            /// The finish's rank for the ranked mode, handed in by the caller.
            public int Rank;
        }

        /// <summary>
        /// Ceilings for a claimed set bonus, in permille.
        /// </summary>
        public const int MaxSetCreditPermille = 600, MaxSetTyriumPermille = 12000;

        public sealed class Result
        {
            public MatchRewards.Summary Rewards;
            public int NoobGrown;
            public long ArcadeWelcome;
            public int TokenLevel;
            public long TradedIn;
            public long DailyCredits, WeeklyCredits;
            public List<DailyMission> MissionsDone = new List<DailyMission>();
        }

        public static Result Apply(PlayerProfile p, Facts f)
        {
            // An out-of-range or negative tank index keeps the profile's current selection.
            if (f.Tank >= 0 && f.Tank < p.Tanks.Count) p.SelectedTank = f.Tank;
            OwnedTank tank = p.Current;
            var r = new Result();
            // The credit rating is computed against the tank selected just above, and is 0 with no
            // tank.
            r.Rewards = MatchRewards.Apply(p, f.Me, f.Won, f.TrainingGrounds, f.Ranked, tank,
                f.TeamSize, f.ClanMembers, false, f.Difficulty, f.SetCreditPermille,
                f.SetTyriumPermille, tank == null ? 0 : LoadoutCalculator.Compute(p, tank, (StatBlock)null).CreditRating, f.Titles, f.Feats,
                f.RandomMap, 0, 0, f.ClanBattleRank, f.LocalNow, f.UtcNow, f.Rank);
            // Growth and the welcome bonus are worked out after rewards land, so they see the
            // updated profile.
            r.NoobGrown = f.NoAutoGrow ? 0 : Economy.NoobAutoGrow(p);
            r.ArcadeWelcome = Economy.ArcadeWelcome(p);
            // A friends-versus match never awards a token; a non-PvP match is handed to the token
            // award as such.
            r.TokenLevel = f.FriendsVersus ? 0 : Economy.AwardMatchToken(p, f.Won, !f.Pvp, f.Difficulty);
            r.TradedIn = Economy.TradeInUselessTokens(p);
            // Outside onboarding missions always count; during it they count once the matches
            // before this one reach the daily step's count.
            if (!Onboarding.IsActive(p) || p.MatchesPlayed - 1 >= Onboarding.Step("daily").Matches)
            {
                // Daily credits come from the credit change across Record, less any weekly reward,
                // so the two are not counted twice.
                long before = p.Credits;
                r.MissionsDone = DailyMissions.Record(p, Day(f.LocalNow),
                    f.Me.DamageDealt, f.Me.HealingDone, f.Won, f.Me.Alive, f.Pvp,
                    !f.Pvp && f.Difficulty == 2).Item1;
                r.WeeklyCredits = r.MissionsDone.Contains(p.Weekly) ? p.WeeklyReward : 0;
                r.DailyCredits = p.Credits - before - r.WeeklyCredits;
            }
            // Recent lists take the match's credits and damage, each floored at zero.
            Remember(p, r.Rewards.Credits, f.Me.DamageDealt);
            return r;
        }

        /// <summary>
        /// A Mayhem finish pays as a one-tank team with difficulty -1; a place of 1 counts as a
        /// win.
        /// </summary>
        public static Result ApplyMayhem(PlayerProfile p, TankState me, int place, int paidAs,
            int setCreditPermille, IList<string> titles, IList<string> feats,
            DateTime localNow, DateTime utcNow)
        {
            var r = new Result();
            // Unlike Apply, growth here always runs, before the tank is read.
            Economy.NoobAutoGrow(p);
            OwnedTank tank = p.Current;
            r.Rewards = MatchRewards.Apply(p, me, place == 1, false, false, tank, 1,
                0, false, -1, setCreditPermille, 0,
                tank == null ? 0 : LoadoutCalculator.Compute(p, tank, (StatBlock)null).CreditRating, titles, feats,
                false, place, paidAs, 0, localNow, utcNow, 0);
            // A place of zero or less earns no tokens and is not remembered.
            int tokens = place > 0 ? MayhemRewards.Tokens(place, paidAs) : 0;
            r.TokenLevel = Economy.AwardMayhemTokens(p, tokens);
            if (place > 0) Remember(p, r.Rewards.Credits, me.DamageDealt);
            return r;
        }

        /// <summary>
        /// Newest first; each list is trimmed to Recent entries from the old end.
        /// </summary>
        private static void Remember(PlayerProfile p, long credits, int damage)
        {
            (p.RecentCredits ?? (p.RecentCredits = new List<long>())).Insert(0, Math.Max(0, credits));
            (p.RecentDamage ?? (p.RecentDamage = new List<int>())).Insert(0, Math.Max(0, damage));
            while (p.RecentCredits.Count > Recent) p.RecentCredits.RemoveAt(p.RecentCredits.Count - 1);
            while (p.RecentDamage.Count > Recent) p.RecentDamage.RemoveAt(p.RecentDamage.Count - 1);
        }

        /// <summary>Fills empty recent lists from a profile's saved match
        /// records, without moving its credits or missions; each seeded value
        /// is capped.</summary>
        public static void SeedRecent(PlayerProfile p)
        {
            p.RecentCredits ??= new List<long>();
            p.RecentDamage ??= new List<int>();
            // Seeding only happens while the credit list is empty, so it never mixes with
            // remembered matches.
            if (p.RecentCredits.Count > 0 || p.RecentMatches == null) return;
            // Deserted matches and those without rewards are skipped, and at most Recent records
            // are read.
            foreach (var m in p.RecentMatches.Where(x => x != null && !x.Deserted && x.Rewards != null).Take(Recent))
            {
                p.RecentCredits.Add(Math.Max(0, Math.Min(MaxRecentCredits, m.Rewards.Credits)));
                // A record with no player marked You seeds zero damage.
                p.RecentDamage.Add(Math.Max(0, Math.Min(MaxRecentDamage,
                    (m.Players ?? new List<ScoreLine>()).Where(l => l.You).Select(l => l.Damage).FirstOrDefault())));
            }
        }

        /// <summary>
        /// Invariant culture keeps the day key the same on every machine.
        /// </summary>
        public static string Day(DateTime local) => local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        static readonly string[] KillTitles = { "kill", "double_kill", "first_blood", "comeback", "revenge", "shutdown", "clutch" },
            ShotTitles = { "long_shot", "back_shot", "high_angle", "bungee", "great_shot", "good_shot" };

        /// Keeps the known titles a match could have earned: kill titles at
        /// most once per kill (double kills once per two, first blood once),
        /// shot titles at most once per shot.
        public static List<string> LimitTitles(IList<string> claimed, int kills, int shots)
        {
            var out_ = new List<string>();
            if (claimed == null) return out_;
            var left = new Dictionary<string, int>();
            foreach (string t in claimed)
            {
                if (t == null) continue;
                bool kill = Array.IndexOf(KillTitles, t) >= 0, shot = Array.IndexOf(ShotTitles, t) >= 0;
                if (!kill && !shot) continue;
                // Kill titles are capped by kills, double kills by kills / 2 (3 kills allow one),
                // first blood at one; shot titles by shots.
                int cap = kill ? (t == "double_kill" ? kills / 2 : t == "first_blood" ? Math.Min(1, kills) : kills) : shots;
                // n stays 0 for a title not yet kept.
                int n; left.TryGetValue(t, out n);
                // A cap of zero drops every claim of that title.
                if (n >= cap) continue;
                left[t] = n + 1;
                out_.Add(t);
            }
            return out_;
        }

        /// Keeps known feats and collection feats, each once, and at most
        /// <see cref="MaxFeatsPerMatch"/> of them.
        public static List<string> LimitFeats(IList<string> claimed)
        {
            var out_ = new List<string>();
            // A null list gives an empty result; duplicates and anything past the fourth are
            // dropped in claimed order.
            foreach (string f in claimed ?? Array.Empty<string>())
                if (f != null && (Array.IndexOf(Medals.FeatIds, f) >= 0 || Array.IndexOf(Medals.CollectionFeatIds, f) >= 0)
                    && !out_.Contains(f) && out_.Count < MaxFeatsPerMatch)
                    out_.Add(f);
            return out_;
        }

        /// Clamps a claimed rank to at least 1, at most <see cref="Recent"/>
        /// and at most three above the profile's rank in that mode; a claim
        /// of zero or less gives 0.
        public static int LimitRank(int claimed, PlayerProfile p, RankMode mode) =>
            claimed > 0 ? Math.Max(1, Math.Min(claimed,
                Math.Min(Recent, RankedRanks.RankOf(p, mode) + 3))) : 0;

        /// Clamps a claimed set credit to 0 up to
        /// <see cref="MaxSetCreditPermille"/>.
        public static int LimitSetCredits(int claimed)
            => Math.Max(0, Math.Min(MaxSetCreditPermille, claimed));

        /// <summary>Clamps a claimed set tyrium to 0 up to
        /// <see cref="MaxSetTyriumPermille"/>.</summary>
        public static int LimitSetTyrium(int claimed)
            => Math.Max(0, Math.Min(MaxSetTyriumPermille, claimed));
    }
}
