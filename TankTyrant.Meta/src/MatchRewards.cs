/*
 * Works out what a player earns from one battle and records it on the profile. Apply first settles
 * the match rules, with mayhem overriding several of them. It then builds a Summary of multipliers
 * and sums a flat base from damage, healing, the match result and titles. Each multiplier's extra
 * is taken from that same base and added in display order, and the training-grounds share scales
 * the total at the end. It then pays credits and Tyrium into the PlayerProfile, bumps the lifetime
 * counters that Medals reads, and compares medal tiers before and after to list new ones.
 */
using System;
using System.Collections.Generic;
using TankTyrant.Sim.Match;

namespace TankTyrant.Meta
{
    // Match rewards: credits and Tyrium paid after each battle, plus the
    // lifetime counters behind the medals. Summary keeps every step of the
    // credit arithmetic so the results screen can show it.
    public static class MatchRewards
    {
        /// <summary>
        /// Flat result credits, scaled by tank rating in MatchResultFor; in Apply a win takes
        /// precedence over a draw.
        /// </summary>
        public const int WinCredits = 1500, DrawCredits = 1000, LossCredits = 500;
        /// <summary>
        /// Dealing at least this much damage in one match counts toward BigDamageMatches, which is
        /// the heavy_hitter medal's progress.
        /// </summary>
        public const int BigDamage = 1000;
        /// <summary>
        /// Extra permille for a random map, giving 1025 in total; TitleValue also pays this value
        /// as a flat 25 credits for several titles.
        /// </summary>
        public const int RandomMapPermille = 25;
        // Training grounds pay a quarter of the credits.
        public const int TrainingGroundsPermille = 250;

        /// <summary>
        /// Lists each standing credit bonus as an extra over the 1000 baseline, keyed for display;
        /// match-only multipliers such as team size, map and difficulty are absent. Tank rank
        /// counts only outside ranked play, and the rank entry turns basis points into permille by
        /// dividing by 10.
        /// </summary>
        public static List<(string Key, int Permille)> StandingBonuses(PlayerProfile p, RankMode mode, int setCreditPermille)
        {
            // Members count only while the profile has a clan name.
            int members = string.IsNullOrEmpty(p.Clan) ? 0 : p.ClanMembers;
            int rank = RankedRanks.RankOf(p, mode);
            return new List<(string, int)>
            {
                ("bonus.medals", Medals.CreditBonus(p, mode == RankMode.Ranked)),
                ("bonus.modules", Economy.GearCreditBonus(p.Current, p.Find)),
                ("bonus.tank_rank", mode == RankMode.Ranked ? 0
                    : LoadoutCalculator.RankCreditsPermille(p.Current?.Level ?? 1)),
                ("bonus.clan", Clans.CreditBonus(members)
                    + (members > 0 ? ClanAchievements.BonusPermille(p.ClanTogether) : 0)),
                ("bonus.sets", Math.Max(0, setCreditPermille)),
                ("bonus.rank", RankedRanks.CreditBonusBp(rank, mode) / 10),
                ("bonus.booster", Boosters.Permille(p, DateTime.UtcNow) - 1000),
            };
        }

        /// <summary>
        /// Adds up the extras, e.g. medals 20 + clan 30 + booster 500 gives 550 permille on top of
        /// 1000.
        /// </summary>
        public static int StandingBonusTotal(PlayerProfile p, RankMode mode, int setCreditPermille)
        {
            int sum = 0;
            foreach (var (_, permille) in StandingBonuses(p, mode, setCreditPermille)) sum += permille;
            return sum;
        }

        /// <summary>
        /// Each player per team beyond two adds 50 permille: 2 players give 1000 and 4 give 1100;
        /// fewer than two are clamped to 1000.
        /// </summary>
        public static int TeamSizeMultiplier(int playersPerTeam) =>
            1000 + 50 * Math.Max(0, playersPerTeam - 2);

        /// <summary>
        /// The rating is clamped to 0..1000 and adds one percent per point: 1500 at rating 50 gives
        /// 1500*150/100 = 2250.
        /// </summary>
        public static int ResultFor(int baseCredits, int tankRating) =>
            baseCredits * (100 + Math.Max(0, Math.Min(1000, tankRating))) / 100;

        /// <summary>
        /// Uses the same clamp, but each point adds 1/500 of the base: 1500 at rating 100 gives
        /// 1500*600/500 = 1800, and rating 1000 triples it. Apply uses this one.
        /// </summary>
        public static int MatchResultFor(int baseCredits, int tankRating) =>
            baseCredits * (LossCredits + Math.Max(0, Math.Min(1000, tankRating))) / LossCredits;

        /// <summary>
        /// Integer division truncates, so fractions of a credit are lost.
        /// </summary>
        private static long Times(long credits, int permille) => credits * permille / 1000;

        // Credit share by the difficulty of the training grounds bots.
        public static int DifficultyPermille(int difficulty) => difficulty switch
        {
            0 => 750, 2 => 1250, _ => 1000
        };

        /// <summary>
        /// Flat credits per title key; good_shot and unknown keys give 0, and Apply leaves them out
        /// of the Summary.
        /// </summary>
        public static int TitleValue(string key)
        {
            switch (key)
            {
                case "kill": return 50;
                case "double_kill": return 100;
                case "first_blood": return RandomMapPermille;
                case "comeback": return RandomMapPermille;
                case "revenge": return RandomMapPermille;
                case "shutdown": return 50;
                case "clutch": return 50;
                case "long_shot": return RandomMapPermille;
                case "back_shot": return 10;
                case "high_angle": return RandomMapPermille;
                case "bungee": return 50;
                case "great_shot": return 10;
                case "good_shot": return 0;
                default: return 0;
            }
        }

        /// <summary>
        /// Holds each multiplier in permille or basis points and the running After* total after
        /// every stage, so the whole credit chain can be replayed on screen.
        /// </summary>
        [Serializable]
        public sealed class Summary
        {
            public int Damage, Healing, ResultCredits;
            // 1 won, 0 draw, -1 lost; -2 not set.
            public int Outcome = -2;
            public bool TrainingGrounds;
            public int PlayersPerTeam;
            public int MayhemPlace;
            public int MayhemPlayers;
            public bool FriendlyFirePenalty;
            /// <summary>
            /// Stays -1 outside training grounds.
            /// </summary>
            public int Difficulty = -1;
            public int DifficultyPermille = 1000;
            public long AfterDifficulty;
            public int MedalPermille;
            public int ModePermille;
            public int GearBonusPermille;
            public int TankRankPermille;
            public int TeamPermille;
            public int ClanPermille;
            /// <summary>
            /// A given rank is capped at 10; RankBp and TyriumRankBp are basis points, where 10000
            /// is 100%.
            /// </summary>
            public int Rank = 1, RankMode, RankBp, TyriumRankBp;
            public int RankPermille = 1000;
            public int RankPointsDelta, TeamRating, EnemyRating;
            public int PointsMode, PointsRank, PointsRankBefore;
            public int MapPermille;
            public int SetPermille = 1000;
            public int BoostPermille = 1000;
            public long AfterMap, AfterBoost;
            public long BaseCredits;
            public int TitleCredits;
            /// <summary>
            /// Holds one entry per distinct title key, with its count and summed credits.
            /// </summary>
            public List<TitleCount> Titles = new();
            public long AfterMedals, AfterGear, AfterTankRank, AfterTeam, AfterClan;
            public int Order;
            public int ClanRank, ClanRankBp;
            public long AfterClanRank;
            public long AfterRank, AfterSets, AfterMode;
            public long Credits;
            public List<string> NewMedals = new();
            /// <summary>
            /// Tyrium from a non-mayhem win; Apply adds it to PendingTyrium.
            /// </summary>
            public long TyriumWon;
        }

        /// <summary>
        /// localNow picks the login-streak day and utcNow the moment boosters are checked; both
        /// default to the current clock.
        /// </summary>
        public static Summary Apply(
            PlayerProfile p, TankState me, bool won, bool trainingGrounds, bool ranked,
            OwnedTank tank = null, int playersPerTeam = 2, int clanMembers = 0, bool draw = false,
            int difficulty = -1, int setCreditPermille = 0, int setTyriumPermille = 0, int tankRating = 0,
            IList<string> titles = null, IList<string> feats = null,
            bool randomMap = false, int mayhemPlace = 0, int mayhemPlayers = 0, int clanBattleRank = 0,
            DateTime? localNow = null, DateTime? utcNow = null, int rank = 0)
        {
            DateTime localDay = localNow ?? DateTime.Now;
            DateTime restUtc = utcNow ?? DateTime.UtcNow;
            // Mayhem is free-for-all: the team, clan, ranked, training and map bonuses are
            // switched off, and only first place counts as a win.
            bool mayhem = mayhemPlayers > 0;
            if (mayhem)
            {
                trainingGrounds = false;
                ranked = false;
                playersPerTeam = 1;
                clanMembers = 0;
                randomMap = false;
                won = mayhemPlace == 1;
                draw = false;
            }
            // Medal tiers taken before this match changes any counters, compared at the end to
            // fill NewMedals.
            var before = new Dictionary<string, int>();
            foreach (var m in Medals.All) before[m.Id] = Medals.Tier(p, m);

            var mode = RankedRanks.ModeOf(trainingGrounds, ranked);
            // An explicit rank overrides the profile's own rank.
            int rankPosition = rank > 0 ? Math.Min(10, rank) : RankedRanks.RankOf(p, mode);
            // Most multipliers are 1000 plus one source's extra, so a zero extra leaves credits
            // unchanged. The tank-rank bonus uses the passed tank rather than the profile's
            // current one and is zero in ranked play.
            var s = new Summary {
                Damage = me.DamageDealt, Healing = me.HealingDone,
                ResultCredits = MatchResultFor(mayhem ? MayhemRewards.ResultBase(mayhemPlace, mayhemPlayers)
                    : won ? WinCredits : draw ? DrawCredits : LossCredits, tankRating),
                Outcome = won ? 1 : draw ? 0 : -1,
                TrainingGrounds = trainingGrounds, PlayersPerTeam = playersPerTeam,
                FriendlyFirePenalty = me.FriendlyFirePenalty,
                MedalPermille = 1000 + Medals.CreditBonus(p, ranked),
                ModePermille = trainingGrounds ? TrainingGroundsPermille : 1000,
                GearBonusPermille = 1000 + Economy.GearCreditBonus(tank, p.Find),
                TankRankPermille = 1000 + (ranked ? 0 : LoadoutCalculator.RankCreditsPermille(tank?.Level ?? 1)),
                TeamPermille = TeamSizeMultiplier(playersPerTeam),
                ClanPermille = 1000 + Clans.CreditBonus(clanMembers)
                    + (clanMembers > 0 ? ClanAchievements.BonusPermille(p.ClanTogether) : 0),
                Rank = rankPosition, RankMode = (int)mode,
                RankBp = RankedRanks.CreditBonusBp(rankPosition, mode),
                TyriumRankBp = RankedRanks.TyriumBonusBp(rankPosition, mode),
                MapPermille = randomMap ? 1000 + RandomMapPermille : 1000,
                SetPermille = 1000 + Math.Max(0, setCreditPermille),
                Difficulty = trainingGrounds ? difficulty : -1,
                DifficultyPermille = trainingGrounds ? DifficultyPermille(difficulty) : 1000,
                MayhemPlace = mayhemPlace, MayhemPlayers = mayhemPlayers,
                ClanRank = mayhem ? 0 : Math.Max(0, Math.Min(10, clanBattleRank))
            };
            // Clan battle rank pays basis points on credits and later also scales Tyrium.
            s.ClanRankBp = ClanRanks.Bonus(s.ClanRank);
            // Mayhem gets no ranked credit or Tyrium bonus.
            if (mayhem)
            {
                s.TeamPermille = 1000;
                s.RankBp = 0;
                s.TyriumRankBp = 0;
            }
            // Titles pay nothing under the friendly-fire penalty. Repeated keys merge, so two kill
            // titles make one entry with Count 2 and Credits 100.
            if (titles != null && !me.FriendlyFirePenalty)
                foreach (var key in titles)
                {
                    int value = TitleValue(key);
                    if (value <= 0) continue;
                    var slot = s.Titles.Find(t => t.Key == key);
                    if (slot == null)
                    {
                        slot = new TitleCount { Key = key };
                        s.Titles.Add(slot);
                    }
                    slot.Count++; slot.Credits += value; s.TitleCredits += value;
                }
            // Healing counts half, rounded up: damage 800, healing 301, result 1500 and titles 50
            // give 800 + 151 + 1500 + 50 = 2501. The friendly-fire penalty zeroes the whole base.
            s.BaseCredits = me.FriendlyFirePenalty ? 0
                : me.DamageDealt + (me.HealingDone + 1) / 2 + s.ResultCredits + s.TitleCredits;
            // A mayhem match without a valid place earns nothing.
            if (mayhem && mayhemPlace <= 0) s.BaseCredits = 0;
            s.Order = 1;
            // Extra never writes flat, so every stage draws its extra from this same base and the
            // bonuses add rather than compound. Base 2000 with difficulty 1250 and team 1100 gives
            // 2500, then 2700.
            long flat = s.BaseCredits;
            // Apply in the display order.
            s.AfterDifficulty = flat + Extra(s.DifficultyPermille, ref flat);
            s.AfterTeam = s.AfterDifficulty + Extra(s.TeamPermille, ref flat);
            s.AfterMedals = s.AfterTeam + Extra(s.MedalPermille, ref flat);
            s.AfterGear = s.AfterMedals + Extra(s.GearBonusPermille, ref flat);
            s.AfterTankRank = s.AfterGear + Extra(s.TankRankPermille, ref flat);
            s.AfterClan = s.AfterTankRank + Extra(s.ClanPermille, ref flat);
            // Clan rank and rank bonuses are in basis points, so they divide by 10000 rather than
            // 1000.
            s.AfterClanRank = s.AfterClan + flat * s.ClanRankBp / 10000;
            s.AfterRank = s.AfterClanRank + flat * s.RankBp / 10000;
            s.AfterMap = s.AfterRank + Extra(s.MapPermille, ref flat);
            s.AfterSets = s.AfterMap + Extra(s.SetPermille, ref flat);
            // The booster rate is stored so the summary shows the rate that was used.
            s.BoostPermille = Boosters.Permille(p, restUtc);
            s.AfterBoost = s.AfterSets + Extra(s.BoostPermille, ref flat);
            // The training-grounds share multiplies the whole total, not just the base: 250 turns
            // 4000 into 1000.
            s.AfterMode = Times(s.AfterBoost, s.ModePermille);
            s.Credits = s.AfterMode;
            // Tyrium is based on the total before the booster, still scaled by the mode share.
            long unbountyCredits = Times(s.AfterSets, s.ModePermille);
            // Only a non-mayhem win earns Tyrium; the set bonus in permille applies after the rank
            // bonus.
            s.TyriumWon = won && !mayhem ? Tyrium.FromCredits(unbountyCredits, s.TyriumRankBp)
                * (1000 + Math.Max(0, setTyriumPermille)) / 1000 : 0;
            // Clan battle rank raises Tyrium too; a zero stays zero.
            s.TyriumWon = s.TyriumWon * (10000 + s.ClanRankBp) / 10000;
            p.PendingTyrium += s.TyriumWon;
            p.Credits += s.Credits;
            p.CreditsEarned += s.Credits;
            p.TotalDamage += me.DamageDealt;
            p.TotalHealing += me.HealingDone;
            p.MatchesPlayed++;
            // The login streak advances by the local day, not UTC.
            LoginStreak.MatchPlayed(p, localDay);
            if (won) p.MatchesWon++;
            if (won && me.Alive) p.WinsAlive++;
            if (won && trainingGrounds && difficulty == 2) p.HardWins++;
            if (me.DamageDealt >= BigDamage) p.BigDamageMatches++;
            // Counts the set bits of the AbilitiesUsed mask by clearing the lowest set bit on each
            // pass: 0b1011 adds 3.
            for (int m = me.AbilitiesUsed; m != 0; m &= m - 1) p.AbilitiesUsedTotal++;
            // Mayhem forced playersPerTeam to 1, so a mayhem match never counts here.
            if (playersPerTeam >= 4) p.BigBattles++;
            // Only ids in FeatIds are recorded, so LivingLegend and the collection feats are never
            // granted from a match.
            if (feats != null)
                foreach (var id in feats)
                    if (Array.IndexOf(Medals.FeatIds, id) >= 0) Medals.AddFeat(p, id);
            // A medal counts as new when its tier rose, including a first tier.
            foreach (var m in Medals.All)
                if (Medals.Tier(p, m) > before[m.Id]) s.NewMedals.Add(m.Id);
            return s;
        }

        /// <summary>
        /// Returns the amount above or below the base for a permille; flat is passed by ref but
        /// left unchanged.
        /// </summary>
        private static long Extra(int permille, ref long flat) => flat * (permille - 1000) / 1000;
    }
}
