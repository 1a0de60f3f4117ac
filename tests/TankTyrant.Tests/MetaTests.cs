/*
 * Checks the meta-game rules with xUnit facts that call each rule directly and compare its result
 * with fixed values; no server or engine runs. The first fact follows one profile through a
 * purchase, equipping, a whole bot-driven match and the settlement that pays it, so its steps
 * depend on each other in order. The other facts are independent, and each one steps a single rule
 * set through its boundary cases. Time-dependent rules all measure from the shared instant T0
 * rather than the clock, which keeps every expected value repeatable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using TankTyrant.Bots;
using TankTyrant.Meta;
using TankTyrant.Meta.Steam;
using TankTyrant.Sim.Match;
using TankTyrant.Sim.Stats;
using TankTyrant.Sim.Tanks;
using Xunit;

namespace TankTyrant.Tests
{
    /// <summary>A pilot's progress from the shop to a paid match, and the rules the server shares.</summary>
    public class MetaTests
    {
        /// <summary>
        /// A fixed UTC instant used in place of the current time, so windows, waits and month
        /// boundaries land on the same values in every run.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2030, 3, 4, 10, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void A_new_pilot_buys_and_equips_an_item_fights_with_its_loadout_and_is_paid()
        {
            PlayerProfile p = PlayerProfile.CreateNew(7);
            OwnedTank tank = p.Current;
            // A uid of zero marks an empty slot, so the new profile's current tank starts with
            // four slots filled.
            Assert.Equal(4, tank.Equipped.Count(uid => uid != 0));
            p.Credits = 3_000;
            // Takes the first empty slot, so the item bought below has somewhere to go without
            // displacing a starting item.
            ItemSlot slot = Enum.GetValues<ItemSlot>().First(s => tank.Equipped[(int)s] == 0);
            ItemDefinition item = ItemCatalog.Item(ItemCatalog.StreamItemId(slot, Stream.Chameleon, 1));
            Assert.True(ProgressOps.Run(p, ProgressOps.BuyModuleOp(item.Id, false)));
            // The purchase costs exactly Economy.CreditPrice of the item, which leaves too little
            // for the second purchase that follows.
            Assert.Equal(3_000 - Economy.CreditPrice(item), p.Credits);
            // The second one is more than the pilot has left, and nothing changes.
            Assert.False(ProgressOps.Run(p, ProgressOps.BuyModuleOp(item.Id, false)));
            // The refused second purchase added nothing, so the last inventory entry is the item
            // just bought.
            Assert.Equal(5, p.Inventory.Count);
            long uid = p.Inventory.Last().Uid;
            Assert.True(ProgressOps.Run(p, ProgressOps.EquipOp(0, uid)));
            // The item is now equipped, and selling it is refused.
            Assert.False(ProgressOps.Run(p, ProgressOps.SellOp(uid)));

            LoadoutCalculator.Result loadout = LoadoutCalculator.Compute(p, tank);
            // Five equipped: the four starting items plus the new one, all counted by the
            // calculator.
            Assert.Equal(5, loadout.Equipped);
            Assert.True(loadout.Stats[StatId.Stamina] > 0);
            var settings = new MatchSettings { Seed = 11 };
            settings.Players.Add(new PlayerSlot { Team = 0, TankId = tank.TankId, Stats = loadout.Stats,
                UniqueEffects = loadout.UniqueEffects, IsBot = true, BotSkill = 70 });
            settings.Players.Add(new PlayerSlot { Team = 1, IsBot = true, BotSkill = 70 });
            var match = new Match(settings);
            // Stamina adds directly to the tank's base hit points, so the match's MaxHp is the
            // catalog Hp plus the stat.
            Assert.Equal(TankCatalog.Get(tank.TankId).Hp + loadout.Stats[StatId.Stamina], match.Tanks[0].MaxHp);
            // Both seats are bots, so one driver supplies every input; the list is cleared each
            // step because CollectInputs adds to it.
            var driver = new BotDriver(11);
            var inputs = new List<MatchInput>();
            // The 60000-step cap keeps a match that never ends from hanging the test; the assert
            // below then fails instead.
            for (int step = 0; step < 60000 && match.WinnerTeam == -1; step++)
            {
                inputs.Clear();
                driver.CollectInputs(match, inputs);
                match.Step(inputs);
            }
            Assert.NotEqual(-1, match.WinnerTeam);

            long before = p.Credits;
            // Both clocks are the same instant, the local one converted from T0.
            MatchSettle.Result result = MatchSettle.Apply(p, new MatchSettle.Facts
            {
                Me = match.Tanks[0], Won = match.WinnerTeam == 0, TeamSize = 1,
                LocalNow = T0.ToLocalTime(), UtcNow = T0,
            });
            Assert.True(result.Rewards.Credits > 0);
            // Credits grow by the rewards plus the trade-in amount the settlement reports, and by
            // nothing else.
            Assert.Equal(before + result.Rewards.Credits + result.TradedIn, p.Credits);
            Assert.Equal(1, p.MatchesPlayed);
            // The settlement copies the tank's damage from the match into the profile's lifetime
            // total.
            Assert.Equal(match.Tanks[0].DamageDealt, p.TotalDamage);
        }

        [Fact]
        public void A_casual_pilots_short_tier_list_keeps_its_tiers_through_the_gear_sync_and_an_upgrade()
        {
            PlayerProfile p = PlayerProfile.CreateNew(7);
            p.EasyMode = true;
            p.EasyTiers = new[] { 3, 2, 4 };
            // Syncing pads the three-entry tier list to 18 entries and leaves the three given
            // tiers where they were.
            Economy.SyncCasualFromGear(p);
            Assert.Equal(18, p.EasyTiers.Length);
            Assert.Equal(new[] { 3, 2, 4 }, p.EasyTiers.Take(3));

            // Resets to the short list so the upgrade is also checked on a list shorter than 18.
            p.EasyTiers = new[] { 3, 2, 4 };
            p.Credits = 1_000_000;
            Assert.True(Economy.EasyUpgrade(p, ItemSlot.Ammo, false));
            // Only the second entry moved, from 2 to 3, which is the position the upgrade for
            // ItemSlot.Ammo changes.
            Assert.Equal(new[] { 3, 3, 4 }, p.EasyTiers.Take(3));
        }

        [Fact]
        public void Sessions_proxies_and_sharing_signals_follow_the_servers_rules()
        {
            var sessions = new OneSession();
            Guid account = Guid.NewGuid();
            Assert.Equal(OneSession.Outcome.Taken, sessions.Claim(account, "device-aaaa", T0).Outcome);
            // A claim from a second device takes the session over and reports which device held it
            // before.
            Assert.Equal("device-aaaa", sessions.Claim(account, "device-bbbb", T0.AddMinutes(1)).Previous);
            Assert.False(sessions.StillActive(account, "device-aaaa"));
            // The displaced device learns on its next touch that it was replaced.
            Assert.Equal(OneSession.Outcome.Replaced, sessions.Touch(account, "device-aaaa", T0.AddMinutes(2)).Outcome);
            Assert.Equal(OneSession.Outcome.Active, sessions.Touch(account, "x", T0).Outcome);

            var trust = new ProxyTrust(null);
            Assert.Equal("203.0.113.7", trust.Address(IPAddress.Parse("172.20.0.5"), "203.0.113.7"));
            Assert.Equal("198.51.100.1", trust.Address(IPAddress.Parse("198.51.100.1"), "203.0.113.7"));
            Assert.False(trust.Trusts(IPAddress.Parse("172.32.0.1")));
            // A country header from a peer that isn't trusted is ignored.
            Assert.Null(trust.Country(IPAddress.Parse("198.51.100.1"), "NL"));
            // The "none" setting trusts no peer, not even loopback.
            Assert.False(new ProxyTrust("none").Trusts(IPAddress.Loopback));

            var limits = new SharingSignals.Limits();
            var signals = Enumerable.Range(0, 4).Select(i => new SharingSignals.Signal(SharingSignals.Kind.Device, "d" + i, T0.AddDays(-i)))
                .Append(new SharingSignals.Signal(SharingSignals.Kind.Country, "NL", T0))
                .Append(new SharingSignals.Signal(SharingSignals.Kind.Country, "NL", T0.AddDays(-1)))
                .Append(new SharingSignals.Signal(SharingSignals.Kind.Country, "DE", T0.AddDays(-8))).ToList();
            // Four devices within four days are enough to raise the "devices" signal.
            Assert.Equal("devices", SharingSignals.Evaluate(signals, null, T0, limits).SignalList);
            // NL counts once although it appears twice, and DE, eight days old, falls outside the
            // window, so one country.
            Assert.Equal(1, SharingSignals.Count(signals, T0, limits).Countries);
            // With three days back as the second argument, nothing is reported.
            Assert.Null(SharingSignals.Evaluate(signals, T0.AddDays(-3), T0, limits));
            // Country codes are trimmed and upper-cased.
            Assert.Equal("GB", SharingSignals.Country(" gb "));
            Assert.True(SharingSignals.IsOverlap("a", true, "b"));
            Assert.False(SharingSignals.IsOverlap("a", false, "b"));
        }

        [Fact]
        public void Wallets_follow_the_login_key_before_the_header()
        {
            // The steam login key decides the wallet over the apple header, and the disagreement
            // is flagged.
            WalletPlatforms.Choice steam = WalletPlatforms.Choose(true, "steam", "apple", "apple");
            Assert.Equal("pc", steam.Wallet);
            Assert.True(steam.Mismatch);
            // An anonymous login takes its wallet from the header, trimmed and lower-cased, and
            // asks for it to be bound.
            WalletPlatforms.Choice anonymous = WalletPlatforms.Choose(true, "anonymous", null, " Apple ");
            Assert.Equal("apple", anonymous.Wallet);
            Assert.True(anonymous.Bind);
            Assert.Null(WalletPlatforms.Choose(true, "anonymous", null, "web").Wallet);
            Assert.Equal("pc", WalletPlatforms.Choose(true, "steam", null, "web").Wallet);
            // With the first argument false, the wallet is pc even for an anonymous login with a
            // google header.
            Assert.Equal("pc", WalletPlatforms.Choose(false, "anonymous", null, "google").Wallet);
            Assert.Null(WalletPlatforms.AtCreation("web"));
            Assert.Equal("google", WalletPlatforms.ForStore("google"));
        }

        [Fact]
        public void Maintenance_closes_matches_five_minutes_ahead_and_refuses_bad_windows()
        {
            const long start = 1_000_000;
            // Closing starts exactly 300 seconds (five minutes) before the start; one second
            // earlier the window is only announced.
            Assert.Equal(Maintenance.Phase.Announced, Maintenance.PhaseAt(start, 60, start - 301));
            Assert.Equal(Maintenance.Phase.Closing, Maintenance.PhaseAt(start, 60, start - 300));
            Assert.Equal(Maintenance.Phase.Underway, Maintenance.PhaseAt(start, 60, start + 5399));
            Assert.Equal(Maintenance.Phase.None, Maintenance.PhaseAt(start, 60, start + 5400));
            Assert.True(Maintenance.BlocksNewMatches(start, 60, start - 10));
            // A length of 241 is refused as "minutes", while 60 passes.
            Assert.Equal("minutes", Maintenance.Refusal(start, 241, start));
            Assert.Equal("past", Maintenance.Refusal(start, 60, start + 61));
            // A start more than eight days (8 × 86400 s) ahead is refused.
            Assert.Equal("too_far", Maintenance.Refusal(start + 8 * 86400 + 1, 60, start));
            Assert.Null(Maintenance.Refusal(start, 60, start));
            // 3750 s is 1 h, 2 min and 30 s, so the minutes and seconds are padded to two digits.
            Assert.Equal("1:02:30", Maintenance.Countdown(3750));
        }

        [Fact]
        public void Error_reports_fold_one_bug_into_one_scrubbed_report_and_keep_it_when_the_upload_fails()
        {
            var reports = new ErrorReports();
            reports.Breadcrumb("opened C:\\Users\\anna\\save.json");
            // This report and the next differ only in the item number and the stack's addresses,
            // so they fold into one entry.
            reports.Add("exception", "Item 17 missing for bob@example.com", "at Game.Load () [0x00012] in <abc123>:0", "");
            reports.Add("exception", "Item 42 missing for bob@example.com", "at Game.Load () [0x00034] in <def456>:0", "");
            List<ErrorReports.Entry> batch = reports.TakeBatch();
            ErrorReports.Entry entry = Assert.Single(batch);
            Assert.Equal(2, entry.Count);
            // The first message is kept, with the email address replaced by a placeholder.
            Assert.Equal("Item 17 missing for <email>", entry.Message);
            // The user folder name in a path is scrubbed from breadcrumbs too.
            Assert.Equal("opened C:\\Users\\<user>\\save.json", entry.Breadcrumbs);
            Assert.False(reports.HasPending);
            // Returning a batch whose upload failed makes it pending again, so it is sent on a
            // later try.
            reports.Return(batch);
            Assert.True(reports.HasPending);
        }

        [Fact]
        public void Spectators_are_checked_in_order_and_the_feed_holds_back_its_delay()
        {
            var facts = new WatchFacts { Kind = WatchKind.StreamerLobby, MatchRunning = true, LobbyState = "waiting", Spectators = 199 };
            // 199 spectators is still below the limit.
            Assert.Null(SpectatorRules.Check(facts));
            facts.Spectators = SpectatorRules.MaxSpectators;
            Assert.Equal("watch_full", SpectatorRules.Check(facts));
            facts.LobbyState = "kicked";
            // A kicked lobby state is reported before a full room, so the checks run in a fixed
            // order.
            Assert.Equal("lobby_banned", SpectatorRules.Check(facts));
            Assert.Equal("watch_not_member", SpectatorRules.Check(new WatchFacts { Kind = WatchKind.ClanBattle, MatchRunning = true, ClanBattlesOpen = true }));
            Assert.False(SpectatorRules.IsValidDelay(20));

            var feed = new SpectatorFeed();
            feed.Add("a", 1000);
            feed.Add("b", 500);
            // Two empty entries in a row from the same source merge into one; the count of 3 and
            // the text "quiet 2" show it.
            feed.Add("quiet 1", 2000, "bot", empty: true);
            feed.Add("quiet 2", 3000, "bot", empty: true);
            Assert.Equal(3, feed.Count);
            Assert.Equal("quiet 2", feed[2]);
            // With times taken as milliseconds and a 30 s delay, only entries at or before 1000
            // are due at 31000; "b" at 500 is among them although it was added later.
            Assert.Equal(2, feed.DueCount(31000, 30));
            // The merged entry keeps the first entry's time, 2000, so it falls due at 32000.
            Assert.Equal(3, feed.DueCount(32000, 30));
        }

        [Fact]
        public void Asks_wait_out_their_limits_and_the_queue_retries_a_transient_refusal()
        {
            var allowance = new AskAllowance();
            Assert.Null(allowance.Take(T0).Error);
            // A second ask two seconds after the first must wait.
            Assert.Equal("ask_wait", allowance.Take(T0.AddSeconds(2)).Error);
            // Asks spaced ten seconds apart are allowed until PerHour of them have been taken
            // since T0.
            for (int i = 1; i < AskAllowance.PerHour; i++) Assert.Null(allowance.Take(T0.AddSeconds(10 * i)).Error);
            AskAllowance.Result hour = allowance.Take(T0.AddMinutes(10));
            Assert.Equal("ask_hour", hour.Error);
            // The hour counts from the first ask at T0, so at ten minutes in the wait is the
            // remaining fifty.
            Assert.Equal(TimeSpan.FromMinutes(50), hour.RetryAfter);

            var queue = new AskQueue();
            queue.Add("hi", 0);
            queue.Add("there", 1);
            // Waiting lines are sent together, joined by newlines, and nothing more is handed out
            // while they are in flight.
            Assert.Equal("hi\nthere", queue.Next(1));
            Assert.Null(queue.Next(1));
            // A timeout gives no reply and holds the lines; they are not offered at 3 but are
            // offered again at 4.
            Assert.Equal(AskQueue.Kind.None, queue.Done(2, null, "timeout", 0).Kind);
            Assert.True(queue.Held);
            Assert.Null(queue.Next(3));
            Assert.Equal("hi\nthere", queue.Next(4));
            AskQueue.Reply answer = queue.Done(5, "hello", null, 0);
            Assert.Equal(AskQueue.Kind.Answer, answer.Kind);
            Assert.Equal(2, answer.Lines);
            // A remaining wait of 61 comes out as 2, rounded up rather than down.
            Assert.Equal(("ask.error.ask_hour_in", "2"), AskQueue.RefusalText("ask_hour", 61, T0));
        }

        [Fact]
        public void Founders_need_a_hundred_spaced_finished_matches()
        {
            // MatchesNeeded tickets ten minutes apart, each finished two minutes after it started.
            var tickets = Enumerable.Range(0, FounderRule.MatchesNeeded)
                .Select(i => (T0.AddMinutes(10 * i), (DateTime?)T0.AddMinutes(10 * i + 2))).ToList();
            Assert.True(FounderRule.IsFounder(tickets));
            // A single match finished after only 30 seconds is enough to lose founder status.
            tickets[0] = (tickets[0].Item1, tickets[0].Item1.AddSeconds(30));
            Assert.False(FounderRule.IsFounder(tickets));
            // Of two tickets with the same start, lasting 100 s and 200 s, only one counts as
            // finished.
            Assert.Equal(1, FounderRule.Finished(new[] { (T0, (DateTime?)T0.AddSeconds(100)), (T0, (DateTime?)T0.AddSeconds(200)) }));
        }

        [Fact]
        public void Spend_limits_hold_minors_and_run_by_the_Amsterdam_month()
        {
            Assert.Equal(SpendLimit.Verdict.Allowed, SpendLimit.Check(false, true, null, 0, 10_000));
            Assert.Equal(SpendLimit.Verdict.OverLimit, SpendLimit.Check(true, true, null, 0, 1));
            Assert.Equal(SpendLimit.Verdict.OverLimit, SpendLimit.Check(true, false, 500, 400, 200));
            Assert.Equal(SpendLimit.Verdict.Allowed, SpendLimit.Check(true, false, null, 0, 99_999));
            Assert.False(SpendLimit.ValidLimit(false, 1_050));
            Assert.False(SpendLimit.ValidLimit(true, null));
            // Spending above the limit leaves zero rather than a negative amount.
            Assert.Equal(0L, SpendLimit.LeftCents(false, 500, 700));
            // The inputs map to waits of none, 15 minutes, an hour and a day.
            Assert.Equal(new[] { 0, 900, 3600, 86400 }, new[] { 6, 5, 10, 25 }.Select(SpendLimit.PinWaitSeconds));
            // Half past eleven UTC on the month's last day is already the next month in Amsterdam
            // summer time (UTC+2), so that month began at 22:00 UTC.
            Assert.Equal(new DateTime(2030, 5, 31, 22, 0, 0, DateTimeKind.Utc),
                SpendLimit.MonthStartUtc(new DateTime(2030, 5, 31, 23, 30, 0, DateTimeKind.Utc)));
        }

        [Fact]
        public void Steam_starts_on_a_dev_id_a_pinned_id_or_a_steam_build_only()
        {
            // Comment and malformed lines are skipped, and keys and values are read without regard
            // to case.
            SteamConfig config = SteamConfig.Parse("# steam\nApp_Id = 480\nenabled = TRUE\nnoise\n");
            Assert.True(config.Active);
            Assert.Equal(480u, config.AppId);
            SteamStart dev = SteamConfig.Decide(null, null, "12345", false);
            Assert.Equal(12345u, dev.AppId);
            Assert.True(dev.Developer);
            // With a pinned id the game starts as it is; without one, a start outside Steam
            // restarts through Steam.
            Assert.False(SteamConfig.Decide(config, "480", null, true).RestartThroughSteam);
            Assert.True(SteamConfig.Decide(config, null, null, true).RestartThroughSteam);
            Assert.False(SteamConfig.Decide(config, null, null, false).On);
            // A config that doesn't enable Steam keeps it off.
            Assert.False(SteamConfig.Decide(SteamConfig.Parse("app_id=480"), null, null, true).On);
            // A negative id cannot be parsed and becomes 0.
            Assert.Equal(0u, SteamConfig.ParseAppId("-1"));
        }

        [Fact]
        public void Clan_ranks_exchange_points_and_break_ties()
        {
            Assert.Equal(1, ClanRanks.RankOf(1_049));
            // 1050 is the first score of rank 2.
            Assert.Equal(2, ClanRanks.RankOf(1_050));
            Assert.Equal(5, ClanRanks.Shown(1_000, 5));
            Assert.Equal(0, ClanRanks.Bonus(0));
            Assert.Equal((10, 10), ClanRanks.Exchange(1_000, 1_000, 20, 20));
            Assert.Equal((20, 4), ClanRanks.Exchange(1_000, 1_000, 4, 20));
            Assert.Equal(1, ClanRanks.Winner(-1, 500, 700, 3, 1));
            // Equal scores fall through to the next tie-breaker, where 2 beats 1.
            Assert.Equal(0, ClanRanks.Winner(-1, 500, 500, 2, 1));
            // 91 days after the first season's start falls in season 2.
            Assert.Equal(2, ClanRanks.SeasonAt(ClanRanks.FirstSeason.AddDays(91)));
        }

        [Fact]
        public void A_clan_flag_round_trips_its_own_grammar_only()
        {
            ClanFlagDesign flag = ClanFlagDesign.Random(new Random(3));
            // A random flag has three distinct colours, and its emblem colour differs from the
            // first of them.
            Assert.Equal(3, flag.Colors.Distinct().Count());
            Assert.NotEqual(flag.Colors[0], flag.EmblemColor);
            ClanFlagDesign back = ClanFlagDesign.Decode(flag.Encode());
            Assert.Equal(flag.Colors, back.Colors);
            Assert.Equal((flag.Pattern, flag.Emblem, flag.EmblemColor), (back.Pattern, back.Emblem, back.EmblemColor));
            string text = ClanFlagDesign.Default.Encode();
            // The text begins with the version and writes colours as upper-case hex, separated by
            // semicolons.
            Assert.Equal("1;2;C8102E;FFFFFF;1E3A8A;2;FFD700", text);
            Assert.False(ClanFlagDesign.IsValid(text.ToLowerInvariant()));
            // A text with a different leading version is not decoded.
            Assert.Null(ClanFlagDesign.Decode("2" + text.Substring(1)));
            Assert.Equal(ClanFlagDesign.Default.EmblemColor, ClanFlagDesign.Default.ColorAt(0.5f, 0.5f));
            // The point near a corner at (0.05, 0.95) takes 1E3A8A, the last of the three colours
            // in the encoded text.
            Assert.Equal(0x1E3A8A, ClanFlagDesign.Default.ColorAt(0.05f, 0.95f));
        }
    }
}
