using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace TankTyrant.Tests
{
    /// <summary>The tutorial, the tour, Target Practice, local matches, saved replays and a resumed match.</summary>
    public partial class GameTests
    {
        /// <summary>From the title's menu to the guide's basics, where the tutorial and the tour start.</summary>
        private const string ToTheBasics = ToHub + "clickat 1246 32\nwait 0.5\nclick MENU.HELP\nwait 1\nclick GUIDE.BASICS.TITLE\n";

        /// <summary>From the title's menu to the battle window (its first visit's hint put away).</summary>
        private const string ToTheBattleWindow = ToHub + "click HUB.TO_BATTLE\nwait 1\nclick ONBOARDING.NEXT\n";

        [Fact]
        public void TheBattleTutorialFromTheGuideTeachesItsTwelveStepsAndItsFirstFinishGivesARarePiece()
        {
            const string lessons = ToTheBasics + "click TUTORIAL.TITLE\nwait 60 hud.your_turn\n"
                + "hold UpArrow 0.5\nexpect tutorial.title  2/12\nclick TUTORIAL.NEXT\nhold Space 1\n"
                + "wait 90 tutorial.title  5/12\nclick TUTORIAL.NEXT\nclick TUTORIAL.NEXT\nclick TUTORIAL.NEXT\n"
                + "expect tutorial.title  8/12\nhold RightArrow 0.6\nhold LeftArrow 0.6\nexpect tutorial.title  9/12\n"
                + "key Digit2\nhold Space 1\nwait 90 tutorial.title  10/12\nclick TUTORIAL.NEXT\nclick TUTORIAL.NEXT\n"
                + "click TUTORIAL.FINISH\nwait 600 RESULT.TO_OVERVIEW\nclick RESULT.TO_OVERVIEW\nwait 1\n"
                + "expect tutorial.done_title\nexpect result.cosmetic_found\nclick TOUR.CLOSE\nexpect HUB.TO_BATTLE\n";
            // The tutorial's bot fights for real and now and then beats a pilot before the last lesson:
            // then a new pilot starts it again (three tries at most).
            string data = null;
            GameRun.Result run = null;
            for (int i = 0; i < 3 && (run == null || run.Exit != 0 && run.Output.Contains("result.defeat")); i++)
                run = GameRun.Play(data = PilotAtTheMenu(), lessons);
            Assert.True(run.Exit == 0, run.ToString());
            var p = Profile(data);
            Assert.True(p.GetProperty("TutorialDone").GetBoolean());
            // The find comes before the match the tutorial turns into is played out; the event set was a gift.
            var gifts = p.GetProperty("GiftedCosmetics").EnumerateArray().Select(k => k.GetString()).ToList();
            string found = p.GetProperty("OwnedCosmetics").EnumerateArray().Select(k => k.GetString()).First(k => !gifts.Contains(k));
            Assert.Equal("zeldzaam", CatalogItem(found).GetProperty("rarity").GetString());
        }

        /// <summary>The piece a cosmetic key names (without its colour) in the shipped Chibi/catalog.json.</summary>
        private static JsonElement CatalogItem(string key)
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "TankTyrant.Presentation"))) dir = dir.Parent;
            var catalog = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir.FullName, "TankTyrant.Presentation", "Resources", "Chibi", "catalog.json")));
            return catalog.RootElement.GetProperty("items").EnumerateArray().Single(i => i.GetProperty("key").GetString() == key.Split('@')[0]);
        }

        [Fact]
        public void TheGuidedTourWalksThroughTheMenusAndEndsOnTheHub()
        {
            string data = PilotAtTheMenu();
            const string next = "click TUTORIAL.NEXT\nwait 0.5\n";
            var run = GameRun.Play(data, ToTheBasics + "click TOUR.TITLE\nwait 0.5\nexpect tour.title  1/12\nexpect hub.your_tank\n"
                + next + next + next + "expect tour.title  4/12\nexpect garage.slots\n" + next + next + next
                + "expect tour.title  7/12\n" + next + "expect medals.title\n" + next + "expect ranks.intro\n"
                + next + "expect board.title\n" + next + "expect guide.topics\n" + next + "expect tour.title  12/12\n"
                + "expect hub.your_tank\nclick TOUR.BACK\nwait 0.5\nexpect tour.title  11/12\n" + next
                + "click TOUR.FINISH\nwait 0.5\nscreen\n");
            Assert.True(run.Exit == 0, run.ToString());
            Assert.Contains("HUB.TO_BATTLE", run.Output);
            Assert.DoesNotContain("tour.title", run.Output);
        }

        [Fact]
        public void TargetPracticeWithALoanerHitsADummyAndTheWindIsSetInTheMatch()
        {
            string data = PilotAtTheMenu();
            // The hawk's tile, tier III, wind 5 from the right; the dummies stand 5,100 strong together.
            var run = GameRun.Play(data, ToTheBattleWindow + "click mode.target_practice\nclickat 640 360\nclick III\n"
                + "click ←\nclick TP.START\nwait 3\nexpect tp.title\nexpect 5 ←\nexpect 5,100 / 5,100\nhold Space 1.6\n"
                + "wait 10\nclick +\nwait 0.5\nclick ↻\nwait 0.5\nexpect 6 ↙\nscreen\nclick HUD.LEAVE_MATCH\nwait 1\n"
                + "expect HUB.TO_BATTLE\n");
            Assert.True(run.Exit == 0, run.ToString());
            Assert.DoesNotContain("5,100 / 5,100", run.Output);
            Assert.Contains(" / 5,100", run.Output);
        }

        [Fact]
        public void AHotSeatMatchPassesTheTurnBetweenItsPlayersAndIsQuitFromItsSettings()
        {
            string data = PilotAtTheMenu();
            // Abe on team A, a second player named on team B (its default name, 16 characters at most, cleared
            // first), no bots; each human turn opens with the hand-over, which names the player.
            using var game = new OnlineTests.Live(GameRun.Start(data, null));
            var input = game.Process.StandardInput;
            input.Write(ToTheBattleWindow + "click battle.local\nexpect LOCAL.TEAMS\n"
                + "clickat 394 401\n" + string.Concat(Enumerable.Repeat("key Backspace\n", 16))
                + "type Bob\nclick MENU.START\nwait 30 LOCAL.TURN\nscreen\n");
            // The turn goes to the lowest delay, which a skip may leave with the same player: Tab at each
            // hand-over (a few at most) until Bob's.
            for (int handovers = 1; handovers < 6; handovers++)
            {
                input.Write("key Tab\nwait 2\nwait 60 LOCAL.TURN\nscreen\n");
                if (game.WaitFor(new Regex(@"^(?:[\s\S]*?LOCAL\.TURN (\w+)){" + (handovers + 1) + "}")) == "BOB") break;
            }
            input.Write("expect LOCAL.TURN BOB\nexpect hud.your_turn\nkey Escape\nwait 1\nclick LOCAL.QUIT\nwait 1\n"
                + "expect HUB.TO_BATTLE\n");
            input.Close();
            var run = game.End();
            Assert.True(run.Exit == 0, run.ToString());
            Assert.Contains("Abe", run.Output);
            Assert.Contains("LOCAL.TURN BOB", run.Output);
            Assert.Contains("hud.your_turn", run.Output);
        }

        [Fact]
        public void ACoopMatchEndsInItsLocalResultAndItsSavedKillReplayPlaysAfterARestart()
        {
            string data = PilotAtTheMenu();
            // Two players against four bots; the players pass their turns (Tab) until the bots decide it.
            string pass = string.Concat(Enumerable.Repeat("key Tab\nwait 3 LOCAL.WINS\n", 200));
            var run = GameRun.Play(data, ToTheBattleWindow + "click battle.local\nclick LOCAL.COOP\nclickat 703 480\n"
                + "click MENU.START\n" + pass + "expect LOCAL.WINS\nexpect result.scoreboard\nclick ONBOARDING.NEXT\nclick REPLAY.BUTTON\n"
                + "expect replay.this_match\nclick REPLAY.SAVE\nexpect replay.saved\n");
            Assert.True(run.Exit == 0, run.ToString());
            string folder = Path.Combine(data, "player", "replays");
            Assert.Single(Directory.GetFiles(folder, "*.ttreplay"));

            // Listed from the gear menu after a restart, played back, and the hub again at its end.
            var watch = GameRun.Play(data, "wait 8\nclick MENU.PLAY\nwait 1\nclickat 1246 32\nwait 0.5\nclick REPLAY.CODE\nwait 0.5\n"
                + "expect replay.saved\nclick ▶ REPLAY.WATCH\nwait 1\nexpect replay.watching\nwait 120 HUB.TO_BATTLE\n"
                + "expect HUB.TO_BATTLE\n");
            Assert.True(watch.Exit == 0, watch.ToString());
        }

        [Fact]
        public void AMatchPutAsideOnAPhoneIsOfferedBackAtTheNextStartAndResumesWhereItWas()
        {
            string data = PilotAtTheMenu();
            // The app goes to the background mid-match (the phone's home button), then is closed.
            var first = GameRun.Play(data, ToTheBattleWindow + "click MENU.START\nwait 20\nscreen\npause\nquit\n", null, "--mobile");
            Assert.True(first.Exit == 0, first.ToString());
            string suspended = Path.Combine(data, "player", "suspended-match.json");
            Assert.True(File.Exists(suspended));

            var second = GameRun.Play(data, "wait 8\nclick MENU.PLAY\nwait 1\nexpect resume.title\n"
                + "click RESUME.CONTINUE\nwait 0.1\nscreen\n", null, "--mobile");
            Assert.True(second.Exit == 0, second.ToString());
            Assert.False(File.Exists(suspended));
            // The turn bar (names and delays) stands as it stood when the app went away.
            string TurnBar(string output) => string.Join("\n", output.Split('\n').Where(l => l.Contains("hud.delay")));
            Assert.NotEmpty(TurnBar(first.Output));
            Assert.Equal(TurnBar(first.Output), TurnBar(second.Output));
        }
    }
}
