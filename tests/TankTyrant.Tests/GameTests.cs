using System;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace TankTyrant.Tests
{
    /// <summary>The game's jobs, played in the player as a person would.</summary>
    public partial class GameTests
    {
        /// <summary>A new player's pilot card: the name field, a play style, start (the first match follows at once).</summary>
        internal const string PilotCard = "wait 10\nclickat 920 146\ntype Abe\nclick create.casual\nclick CREATE.START\nwait 2\n";

        /// <summary>
        /// Two of the player's turns with KeyBindings' default keys (aim up three steps, drive right, charge
        /// and fire; then fire again), then the rest of the match to its result.
        /// </summary>
        internal const string PlayWithKeys = "wait 100 hud.your_turn\nkey UpArrow\nkey UpArrow\nkey UpArrow\nhold D 0.3\n"
            + "hold Space 1.2\nscreen\nwait 2\nwait 100 hud.your_turn\nhold Space 1.2\nwait 900 result.credits_earned\n";

        private static JsonElement Profile(string data) => JsonDocument.Parse(GameRun.Profile(data)).RootElement;

        /// <summary>The run's last match carried the friendly fire penalty.</summary>
        private static bool Penalised(GameRun.Result run, string data) => run.Exit == 0
            && Profile(data).GetProperty("RecentMatches")[0].GetProperty("Rewards").GetProperty("FriendlyFirePenalty").GetBoolean();

        /// <summary>A screen after a charge showed a power on the aim readout's row (the aim stepped to 48°).</summary>
        private static bool FiredAfterAiming(string output)
        {
            var cells = output.Split('\n').Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Where(c => c.Length == 5).ToList();
            var aimRows = cells.Where(c => c[4] == "48°").Select(c => c[1]).ToHashSet();
            return cells.Any(c => aimRows.Contains(c[1]) && int.TryParse(c[4], out int power) && power > 0);
        }

        [Fact]
        public void TheSplashLeadsAFirstRunToPilotCreationAndALaterStartToTheMainMenu()
        {
            string data = GameRun.NewData();
            var first = GameRun.Play(data, "wait 0.5\nexpect Presents\nwait 10\nexpect create.title\n" + PilotCard);
            Assert.True(first.Exit == 0, first.ToString());

            // A pilot exists: the title's menu, its credits, and Quit ends the run (the last line never runs).
            var later = GameRun.Play(data, "wait 8\nexpect MENU.PLAY\nexpect MENU.SETTINGS\nclick MENU.CREDITS\n"
                + "expect settings.made_by\nclick MENU.BACK\nclick MENU.QUIT\nexpect no.such.text\n");
            Assert.True(later.Exit == 0, later.ToString());
        }

        [Fact]
        public void APilotNeedsANameAndAPlayStyleAndKeepsTheChosenLook()
        {
            string data = GameRun.NewData();
            var run = GameRun.Play(data, "wait 10\nclick CREATE.START\nwait 1\nexpect create.need_name\n"
                + "clickat 920 146\ntype Abe\nclickat 973 337\nexpect chibi.item.haar.knot\nclick create.gamer\n"
                + "click CREATE.START\nwait 3\nexpect HUD.PAUSE\n");
            Assert.True(run.Exit == 0, run.ToString());
            var p = Profile(data);
            Assert.Equal("Abe", p.GetProperty("PlayerName").GetString());
            Assert.False(p.GetProperty("EasyMode").GetBoolean());
            Assert.Contains(p.GetProperty("Avatar").GetProperty("Chibi").EnumerateArray(),
                c => c.GetProperty("Slot").GetString() == "haar" && c.GetProperty("Item").GetString() == "knot");
        }

        [Fact]
        public void TheHubShowsTheRecordDailiesQuestsAndTheChestsOfTheDay()
        {
            string data = PilotAtTheMenu();    // quitting in the first match deserts it
            var run = GameRun.Play(data, "wait 8\nclick MENU.PLAY\nwait 1\nexpect menu.daily_chest\nexpect menu.weekly_chest\n"
                + "click RESULT.OK\nexpect hub.record_title\nexpect missions.daily\nexpect missions.weekly\n"
                + "expect tasks.title\nexpect result.deserted\nexpect HUB.TO_BATTLE\n");
            Assert.True(run.Exit == 0, run.ToString());
            var p = Profile(data);
            Assert.Equal(1, p.GetProperty("MatchesPlayed").GetInt32());
            Assert.NotEqual(0, p.GetProperty("LastDailyChest").GetInt32());
        }

        [Fact]
        public void AMatchVsBotsFromTheBattleWindowIsPlayedWithTheKeysToItsResult()
        {
            string data = PilotAtTheMenu();
            var run = GameRun.Play(data, "wait 8\nclick MENU.PLAY\nwait 1\nclick RESULT.OK\nclick HUB.TO_BATTLE\nwait 1\n"
                + "expect menu.team_size\nclick 2V2\nclick MENU.EASY\nclick ▶\nexpect map.hills.name\nclick MENU.START\n"
                + PlayWithKeys + "expect result.credits_earned\nexpect result.scoreboard\n");
            Assert.True(run.Exit == 0, run.ToString());
            Assert.True(FiredAfterAiming(run.Output), run.Output);
            var match = Profile(data).GetProperty("RecentMatches")[0];
            Assert.False(match.GetProperty("Deserted").GetBoolean());
            Assert.Equal(2, match.GetProperty("PlayersPerTeam").GetInt32());
            Assert.Equal(0, match.GetProperty("Difficulty").GetInt32());
            Assert.Contains(match.GetProperty("Players").EnumerateArray(),
                s => s.GetProperty("Bot").GetBoolean() && s.GetProperty("Damage").GetInt32() > 0);
        }

        [Fact]
        public void TheFirstMatchPaysOnItsResultAndTheProfileKeepsItAfterARestart()
        {
            // Now and then a shot hurts the teammate enough for the friendly fire penalty, which forfeits
            // the match's credits; then a new pilot plays it again (three tries at most).
            string data = null;
            GameRun.Result run = null;
            for (int i = 0; i < 3 && (run == null || Penalised(run, data)); i++)
            {
                data = GameRun.NewData();
                run = GameRun.Play(data, PilotCard + PlayWithKeys + "wait 15 RESULT.FOUND_OK\n"
                    + "expect result.cosmetic_found\nclick RESULT.FOUND_OK\nclick RESULT.TO_OVERVIEW\nwait 1\n"
                    + "expect welcome.your_set.alpha\nclick WELCOME.GO\nexpect hub.last_matches\n");
            }
            Assert.True(run.Exit == 0, run.ToString());
            var p = Profile(data);
            var match = p.GetProperty("RecentMatches")[0];
            Assert.Equal(1, p.GetProperty("MatchesPlayed").GetInt32());
            Assert.True(match.GetProperty("Rewards").GetProperty("Credits").GetInt64() > 0);
            Assert.True(p.GetProperty("Credits").GetInt64() >= match.GetProperty("Rewards").GetProperty("Credits").GetInt64());
            Assert.NotEmpty(p.GetProperty("OwnedCosmetics").EnumerateArray());

            int o = match.GetProperty("Outcome").GetInt32();
            string outcome = o > 0 ? "result.victory" : o < 0 ? "result.defeat" : "result.draw";
            var again = GameRun.Play(data, "wait 8\nclick MENU.PLAY\nwait 1\nexpect hub.last_matches\nexpect " + outcome + "\n");
            Assert.True(again.Exit == 0, again.ToString());
            var kept = Profile(data);
            Assert.Equal(1, kept.GetProperty("MatchesPlayed").GetInt32());
            Assert.Equal(match.GetProperty("PlayedAt").GetInt64(), kept.GetProperty("RecentMatches")[0].GetProperty("PlayedAt").GetInt64());
            Assert.Equal(p.GetProperty("Credits").GetInt64(), kept.GetProperty("Credits").GetInt64());
        }

        [Fact]
        public void TheResultScreenShowsTheCreditsTheFirstMatchPaid()
        {
            // A new pilot has no credits, so the profile's credits are what the match paid (none after the
            // friendly fire penalty); the result's count-up has ended two seconds in.
            string data = GameRun.NewData();
            var run = GameRun.Play(data, PilotCard + PlayWithKeys + "wait 3\nscreen\n");
            Assert.True(run.Exit == 0, run.ToString());
            string shown = run.Output.Split('\n').Last(l => l.Contains("result.credits_earned ")).Split("result.credits_earned ")[1];
            Assert.Equal(Profile(data).GetProperty("Credits").GetInt64(), long.Parse(shown.Trim().Replace(",", "")));
        }
    }
}
