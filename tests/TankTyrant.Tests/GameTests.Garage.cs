using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using TankTyrant.Meta;
using Xunit;

namespace TankTyrant.Tests
{
    /// <summary>History, medals, the planner, the day's missions and chests, the garage and the shops.</summary>
    public partial class GameTests
    {
        /// <summary>From the title's menu to the hub; its first visit of the day shows the chests first.</summary>
        private const string ToHub = "wait 8\nclick MENU.PLAY\nwait 1\nclick RESULT.OK\n";

        private static readonly Regex ScreenLine = new Regex(@"^\s*(-?\d+)\s+(-?\d+)\s+\d+\s+\d+\s+(?:\[control\])?\s*(.*?)\s*$");

        /// <summary>The texts of the run's `screen` prints, in order, each with its top left corner.</summary>
        private static List<(float X, float Y, string Text)> Texts(string output) => output.Split('\n')
            .Select(l => ScreenLine.Match(l)).Where(m => m.Success)
            .Select(m => (float.Parse(m.Groups[1].Value), float.Parse(m.Groups[2].Value), m.Groups[3].Value)).ToList();

        /// <summary>The credits the header showed, one entry per `screen` print.</summary>
        private static List<long> CreditsShown(string output)
        {
            var texts = Texts(output);
            return texts.Select((t, i) => (t, i)).Where(x => x.t.Text == "CREDITS")
                .Select(x => long.Parse(texts[x.i + 1].Text, NumberStyles.AllowThousands, CultureInfo.InvariantCulture)).ToList();
        }

        /// <summary>
        /// A gamer pilot at the title's menu and its garage's inventory row of the level II item every
        /// pilot starts with, worn (its Unequip/Equip button sits 60 px under the name, Sell beside it).
        /// </summary>
        private static (string Data, float Row, long Credits, List<(float X, float Y, string Text)> Garage) GamerWithItsGarage()
        {
            string data = PilotAtTheMenu("create.gamer");
            var run = GameRun.Play(data, ToHub + "click NAV.GARAGE\nwait 1\nscreen\n");
            Assert.True(run.Exit == 0, run.ToString());
            var garage = Texts(run.Output);
            var worn = garage.Single(t => t.Text.StartsWith("● slot.") && t.Text.EndsWith(" II"));
            return (data, worn.Y + 60, CreditsShown(run.Output).Last(), garage);
        }

        [Fact]
        public void TheHubsLastMatchOpensTheHistoryWithItsReportAndTheFirstVisitPays()
        {
            string data = PilotAtTheMenu();
            var run = GameRun.Play(data, ToHub + "screen\nclick result.deserted\nwait 1\nexpect history.title\n"
                + "expect menu.training_grounds\nexpect result.scoreboard\nexpect REPLAY.WINDOW\nscreen\n");
            Assert.True(run.Exit == 0, run.ToString());
            var credits = CreditsShown(run.Output);
            Assert.Equal(credits[0] + 500, credits[1]);     // the onboarding task "open the history"
            var p = Profile(data);
            Assert.Contains(p.GetProperty("TasksDone").EnumerateArray(), t => t.GetString() == "credits");
            Assert.True(p.GetProperty("RecentMatches")[0].GetProperty("Deserted").GetBoolean());
        }

        [Fact]
        public void FiveMatchesEarnTheFirstMedalWhichIsWornFromTheMedalsPage()
        {
            string data = PilotAtTheMenu();     // one match left already
            const string leave = "wait 3\nkey Escape\nclick DESERT.BUTTON\nclick DESERT.YES\nwait 1\n";
            var run = GameRun.Play(data, "wait 8\n" + ToATrainingMatch + string.Join("click RESULT.AGAIN\n", Enumerable.Repeat(leave, 4))
                + "click RESULT.TO_OVERVIEW\nwait 1\nclick NAV.MEDALS\nwait 1\nexpect medal.first_steps.name\n"
                + "expect MEDAL.TIER.1\nclick MEDALS.ACTIVATE\nwait 1\nexpect MEDALS.DEACTIVATE\n");
            Assert.True(run.Exit == 0, run.ToString());
            var p = Profile(data);
            Assert.Equal(5, p.GetProperty("MatchesPlayed").GetInt32());
            Assert.Equal(new[] { "first_steps" }, p.GetProperty("ActiveMedals").EnumerateArray().Select(m => m.GetString()));
        }

        [Fact]
        public void ThePlannerPricesADreamBuildAndChargesNothing()
        {
            string data = PilotAtTheMenu("create.gamer");
            // Clear the copied loadout, take another class, then the picker at its level VI (above what the day's
            // chests give a new pilot, so never owned), its first barrel; Back closes it.
            var run = GameRun.Play(data, ToHub + "click NAV.PLANNER\nwait 1\nexpect planner.owned\nscreen\nclick PLANNER.CLEAR\n"
                + "click TANK.NAME.HAMMER\nclickat 400 150\nexpect planner.pick\nclickat 500 206\nwait 1\n"
                + "expect slot.Barrel  200k\nclickat 400 196\nexpect planner.pick\nclick MENU.BACK\nwait 1\nexpect planner.total\nscreen\n");
            Assert.True(run.Exit == 0, run.ToString());
            var credits = CreditsShown(run.Output);
            Assert.Equal(credits[0], credits[1]);
            Assert.Equal(credits[0], Profile(data).GetProperty("Credits").GetInt64());
        }

        [Fact]
        public void TheDaysChestsOpenOnceAndEachMissionSwapsOnce()
        {
            string data = PilotAtTheMenu();
            var first = GameRun.Play(data, "wait 8\nclick MENU.PLAY\nwait 1\nexpect menu.daily_chest\nclick RESULT.OK\nexpect streak.strip_title\n");
            Assert.True(first.Exit == 0, first.ToString());
            var before = Profile(data);
            Assert.Equal(Chests.DayKey(DateTime.Now), before.GetProperty("LastDailyChest").GetInt32());

            // The same day: no chests; the first daily's ↻, then the weekly's.
            var again = GameRun.Play(data, "wait 8\nclick MENU.PLAY\nwait 1\nscreen\nclick ↻\nclickat 874 548\nwait 1\nscreen\n");
            Assert.True(again.Exit == 0, again.ToString());
            Assert.DoesNotContain("menu.daily_chest", again.Output);
            var p = Profile(data);
            var daily = p.GetProperty("Daily");
            Assert.True(daily[0].GetProperty("Swapped").GetBoolean());
            Assert.NotEqual(before.GetProperty("Daily")[0].GetProperty("Kind").GetString(), daily[0].GetProperty("Kind").GetString());
            Assert.False(daily[1].GetProperty("Swapped").GetBoolean());
            Assert.True(p.GetProperty("Weekly").GetProperty("Swapped").GetBoolean());
            Assert.Equal(2, Texts(again.Output.Substring(again.Output.LastIndexOf("NAV.HUB"))).Count(t => t.Text == "↻"));
        }

        [Fact]
        public void TheLoginStreakPaysEachDayOfThreeMatchesOnceAndAMissedDayStartsItOver()
        {
            var p = PlayerProfile.CreateNew(7);
            var day = new DateTime(2026, 3, 2, 18, 0, 0);
            void Play3(DateTime d) { for (int i = 0; i < LoginStreak.MatchesNeeded; i++) LoginStreak.MatchPlayed(p, d); }

            LoginStreak.MatchPlayed(p, day);
            Assert.Null(LoginStreak.Claim(p, day, 0));          // two matches short
            Play3(day);
            Assert.Equal((1, 0), LoginStreak.Claim(p, day, 0));
            Assert.Equal(1_000, p.Credits);
            Assert.Null(LoginStreak.Claim(p, day, 0));          // once a day
            Play3(day.AddDays(1));
            Assert.Equal((2, 0), LoginStreak.Claim(p, day.AddDays(1), 0));
            Assert.Equal(2_500, p.Credits);
            Play3(day.AddDays(3));
            Assert.Equal((1, 0), LoginStreak.Claim(p, day.AddDays(3), 0));
        }

        [Fact]
        public void TheGarageEquipsSellsAndUpgradesItemsAndRefusesAClassItCannotPay()
        {
            var (data, row, credits, garage) = GamerWithItsGarage();
            // A worn level I item's upgrade arrow sits right of its "Tier I" line in the slots panel.
            var tierI = garage.First(t => t.Text.StartsWith("Tier I ·"));
            var before = Items(Profile(data));
            var equipped = Profile(data).GetProperty("Tanks")[0].GetProperty("Equipped").EnumerateArray().Select(u => u.GetInt64()).ToList();
            long sold = equipped.Single(u => before.TryGetValue(u, out var id) && id.EndsWith("_2")), upgraded = equipped[SlotAt(tierI.X, tierI.Y)];
            var run = GameRun.Play(data, FormattableString.Invariant(
                $"wait 8\nclick MENU.PLAY\nwait 1\nclick NAV.GARAGE\nwait 1\nclickat 1102 {row}\nclickat 1102 {row}\nclickat 1102 {row}\n")
                + FormattableString.Invariant($"clickat 1190 {row}\nexpect garage.sell_confirm\nclick GARAGE.YES_PLAIN\nhold Enter 1\n")
                + FormattableString.Invariant($"clickat {tierI.X + 174} {tierI.Y + 2}\nexpect garage.upgrade_item\nclick SHOP.PRICE_CREDITS\nhold Enter 1\n")
                + "click GARAGE.CHOOSE_CLASS\nclickat 628 533\nexpect garage.action_choose\nclickat 1150 727\nhold Enter 1\nwait 1\n");
            Assert.True(run.Exit == 0, run.ToString());
            var p = Profile(data);
            var after = Items(p);
            // Unequipped, equipped again (the onboarding task pays 750), unequipped and sold at 65% of 6,000;
            // the level I item upgraded to II at 75% of 6,000.
            Assert.False(after.ContainsKey(sold));
            Assert.Equal(before[upgraded][..^1] + "2", after[upgraded]);
            Assert.Equal(credits + 750 + 3_900 - 4_500, p.GetProperty("Credits").GetInt64());
            Assert.Equal("starter", p.GetProperty("Tanks")[0].GetProperty("TankId").GetString()); // a class costs 100,000
        }

        private static Dictionary<long, string> Items(JsonElement p) => p.GetProperty("Inventory").EnumerateArray()
            .ToDictionary(i => i.GetProperty("Uid").GetInt64(), i => i.GetProperty("DefinitionId").GetString());

        /// <summary>The slot of the garage's slot row whose "Tier" line is at (x, y): two columns of six, then three rows of two.</summary>
        private static int SlotAt(float x, float y)
        {
            int column = x < 600 ? 0 : 1, row = (int)((y - 179) / 54);
            return row < 6 ? column * 6 + row : 12 + column * 3 + row - 6;
        }

        [Fact]
        public void TheShopSellsAnItemForCreditsAndRefusesWhatThePilotCannotPay()
        {
            var (data, row, _, _) = GamerWithItsGarage();
            var before = Profile(data).GetProperty("Inventory").GetArrayLength();
            // Selling the worn level II item pays for a level I one; level V (100,000) and a booster (Tyrium) are refused.
            var run = GameRun.Play(data, FormattableString.Invariant(
                $"wait 8\nclick MENU.PLAY\nwait 1\nclick NAV.GARAGE\nwait 1\nclickat 1102 {row}\nclickat 1190 {row}\n")
                + "click GARAGE.YES_PLAIN\nhold Enter 1\nclick NAV.SHOP\nwait 1\nclick SHOP.ITEMS\nwait 1\nscreen\n"
                + "click SHOP.BUY_CRED\nexpect shop.buy_confirm\nclick SHOP.BUY\nhold Enter 1\nwait 1\nscreen\n"
                + string.Concat(Enumerable.Repeat("clickat 826 131\n", 4)) + "expect lvl.heroic\nclick SHOP.BUY_CRED\nhold Enter 1\n"
                + "click SHOP.TANKLOOK\nclick LOOK.BOOSTERS\nclick 990 ◆\nexpect shop.buy_confirm\nclick SHOP.BUY\nhold Enter 1\n"
                + "wait 1\nexpect booster.none\n");
            Assert.True(run.Exit == 0, run.ToString());
            var credits = CreditsShown(run.Output);
            Assert.Equal(credits[0] - 2_500, credits[1]);
            var p = Profile(data);
            Assert.Equal(credits[1], p.GetProperty("Credits").GetInt64());
            var items = p.GetProperty("Inventory").EnumerateArray().Select(i => i.GetProperty("DefinitionId").GetString()).ToList();
            Assert.Equal(before, items.Count);                              // one sold, one bought
            Assert.DoesNotContain(items, id => id.EndsWith("_5"));
            Assert.Equal(0, p.GetProperty("BoostUntil").GetInt64());
        }

        [Fact]
        public void APetBoughtForCreditsIsWornAndADeckThePilotCannotPayIsRefused()
        {
            string data = PilotAtTheMenu();
            GameRun.Further(data, ("Credits", 30_000));     // enough for the pet, not the deck, with the most the first chests pay (64,000)
            // The pets tab lists the deck pieces too: the pet at 10,000, a deck at 100,000.
            var run = GameRun.Play(data, ToHub + "click NAV.SHOP\nwait 1\nclick SHOP.TANKLOOK\nclick LOOK.PETS\nwait 1\nscreen\n"
                + "click 10,000 CR\nhold Enter 1\nwait 1\nexpect NOOB.WORN\nclick 100,000 CR\nhold Enter 1\nwait 1\n"
                + "expect noob.set_short_credits\nscreen\n");
            Assert.True(run.Exit == 0, run.ToString());
            var credits = CreditsShown(run.Output);
            Assert.Equal(credits[0] - 10_000, credits[1]);
            var p = Profile(data);
            Assert.Equal("div_hond", p.GetProperty("Tanks")[0].GetProperty("Pet").GetString());
            var owned = p.GetProperty("OwnedCosmetics").EnumerateArray().Select(k => k.GetString()).ToList();
            Assert.Contains("div/div_hond", owned);
            Assert.DoesNotContain("div/div_krat", owned);
        }

        [Fact]
        public void ARankSetBoughtAtCadetPutsItsPiecesInTheWardrobe()
        {
            string data = PilotAtTheMenu();
            GameRun.Further(data, ("Credits", 335_000));     // the rank set's pieces sold for credits (the helm and tunic want Tyrium)
            var run = GameRun.Play(data, ToHub + "click NAV.SHOP\nwait 1\nclick NOOB.SETS\nwait 1\nclickat 383 430\nhold Enter 1\nwait 1\n"
                + "click SHOP.AVATAR\nwait 1\nclickat 1129 89\nwait 1\nclickat 150 172\ntype cadet\nwait 0.5\nexpect chibi.item.onder.pve_cadet_broek\n");
            Assert.True(run.Exit == 0, run.ToString());
            var owned = Profile(data).GetProperty("OwnedCosmetics").EnumerateArray().Select(k => k.GetString()).ToList();
            Assert.Contains("onder/pve_cadet_broek", owned);
            Assert.DoesNotContain("hoofddeksel/pve_cadet_helm", owned);
        }

        [Fact]
        public void TheArcadeShopRefusesASetThePilotCannotPay()
        {
            string data = PilotAtTheMenu("create.noob");
            var run = GameRun.Play(data, "wait 8\nclick MENU.PLAY\nwait 1\nclick NAV.SHOP\nwait 1\nclick NOOB.SETS\nwait 1\n"
                + "expect noob.set_basic\nclickat 383 430\nhold Enter 1\nwait 1\nexpect noob.set_short_credits\n");   // the rank set's, beside the Founder pack
            Assert.True(run.Exit == 0, run.ToString());
            var p = Profile(data);
            Assert.Equal(0, p.GetProperty("Credits").GetInt64());
            Assert.Equal(0, p.GetProperty("RankPieces").GetArrayLength());
        }
    }
}
