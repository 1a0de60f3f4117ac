/*
 * Drives the built game through text scripts against a ServerRun each test starts for itself, then
 * checks the saved profile, the game's output and errors, and what the server returns from its
 * /api and /admin endpoints. Scripts are joined from shared fragments (reaching the hub, a bot
 * match, a deserted match) and passed to GameRun.Play with the server's URL. Each Play asserts a
 * zero exit code and returns the run's output. Many tests register a pilot first, edit its saved
 * profile with Further, and then play again on that edited copy. The last two tests run in-process
 * instead: they swap the data path and debug flag around a body and pump engine frames until a
 * condition holds.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TankTyrant.Meta;
using TankTyrant.Presentation.Game;
using UnityEngine;
using Xunit;

namespace TankTyrant.Tests
{
    /// <summary>Matches, rewards, sharing, the helper, the parents' page, notices and Steam, against the server's stand-in.</summary>
    public partial class ServerTests
    {
        /// <summary>
        /// Each run starts at the title's menu, so every script that needs the hub begins with this
        /// fragment.
        /// </summary>
        private const string ToTheHub = "wait 10\nclick MENU.PLAY\nwait 2\n";
        /// <summary>
        /// The final wait names RESULT.TO_OVERVIEW and has the largest bound of any wait in this
        /// file, because it spans a whole match against bots.
        /// </summary>
        private const string VsBots = "click HUB.TO_BATTLE\nwait 1\nclick MENU.START\nwait 900 RESULT.TO_OVERVIEW\nwait 3\n";
        /// <summary>
        /// Starts a match, leaves it with Escape, confirms the desertion and clears the result. The
        /// Steam tests repeat it to rack up matches quickly, since deserted matches count.
        /// </summary>
        private const string Desert = "click HUB.TO_BATTLE\nwait 1\nclick MENU.START\nwait 4\nkey Escape\nwait 1\n"
            + "click DESERT.BUTTON\nwait 1\nclick DESERT.YES\nwait 3\nclick RESULT.TO_OVERVIEW\nwait 3\n";

        /// <summary>
        /// One shared client serves every test. Ask and Operate use it synchronously, through Send
        /// and .Result.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        /// <summary>What the server holds at that path, asked as the pilot (or openly without one).</summary>
        internal static JsonNode Ask(string url, string path, JsonNode pilot = null)
        {
            // With a pilot, the Authorization header carries its server id and secret joined by a
            // colon, the same form the streamer test builds by hand. The status is never checked:
            // the body is parsed as it comes, and JsonNode.Parse throws if it is not JSON.
            var request = new HttpRequestMessage(HttpMethod.Get, url + path);
            if (pilot != null) request.Headers.Add("Authorization", $"Bearer {pilot["ServerPlayerId"]}:{pilot["ServerSecret"]}");
            return JsonNode.Parse(Http.Send(request).Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// EnsureSuccessStatusCode throws on any non-success status, which fails the test before
        /// the game is ever played.
        /// </summary>
        private static void Operate(string url, string path, string json)
            => Http.PostAsync(url + path, new StringContent(json, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();

        /// <summary>A new player's data folder with the steam_appid.txt that starts the Steam stand-in beside the game.</summary>
        private static string SteamData()
        {
            string data = GameRun.NewData();
            // The file is written before the data folder's first run, so the game's first start
            // already sees it.
            File.WriteAllText(Path.Combine(data, "steam_appid.txt"), "480");
            return data;
        }

        private static GameRun.Result Play(ServerRun server, string data, string script)
        {
            var run = GameRun.Play(data, script, server.Url);
            // The run's full text is the assertion message, so a failing script shows everything
            // it printed.
            Assert.True(run.Exit == 0, run.ToString());
            return run;
        }

        /// <summary>A new pilot on a server of the test's own, whose pilots stay off the shared boards.</summary>
        private static string Pilot(ServerRun server, string name)
        {
            string data = GameRun.NewData();
            // NewPilot comes from the other part of this class; its {0} is filled with the name.
            Play(server, data, string.Format(NewPilot, name));
            return data;
        }

        [Fact]
        public void AMatchVsBotsPlaysTheServersTicketReportsItsStatsAndEarnsClassXp()
        {
            using var server = new ServerRun();
            // A class costs 100,000 credits, more than a new pilot holds: this one has chosen the bulwark.
            string data = Pilot(server, "Bram");
            var tanks = Profile(data)["Tanks"];
            // Edits the first tank in place on the parsed profile before it is written back.
            tanks[0]["TankId"] = "bulwark";
            tanks[0]["Level"] = 2;
            tanks[0]["Specialization"] = (int)PrimaryStat.Kaliber;
            // DeepClone is required because the array still has the profile as its parent, and
            // System.Text.Json throws if a parented node is added to another object.
            Further(data, ("Tanks", tanks.DeepClone()));

            // The expect checks within the run that the result screen shows class XP.
            Play(server, data, ToTheHub + VsBots + "expect result.class_xp\n");
            var profile = Profile(data);
            // Only a ticket the server issued earns class XP.
            Assert.Equal("bulwark", (string)profile["ClassXp"][0]["Class"]);
            // The XP equals exactly one BotMatchXp, so a single ticketed match was credited.
            Assert.Equal(ClassXp.BotMatchXp, (int)profile["ClassXp"][0]["Xp"]);
            var card = Ask(server.Url, $"/api/players/{profile["ServerPlayerId"]}/card", profile);
            // Two PvE matches: the one NewPilot deserted plus this bot match.
            Assert.Equal(2, (int)card["pveMatches"]);
        }

        [Fact]
        public void TargetsDownInTargetPracticeArePaidByTheServer()
        {
            using var server = new ServerRun();
            string data = Pilot(server, "Cato");
            long before = (long)Profile(data)["Credits"];
            // A loaned hammer of tier VIII, no wind: the nearest dummy falls to about five shots at one power
            // (about every other press fires).
            Play(server, data, ToTheHub + "click HUB.TO_BATTLE\nwait 1\nclick mode.target_practice\nwait 1\nclick tank.name.hammer\n"
                + "click VIII\nclickat 511 478\nwait 1\nclick TP.START\nwait 3\n"
                + string.Concat(Enumerable.Repeat("hold Space 1.3\nwait 10\n", 14)) + "click HUD.LEAVE_MATCH\nwait 3\n");
            // Credits are compared before and after, so only this run's earnings are measured.
            long paid = (long)Profile(data)["Credits"] - before;
            // Payment must be a positive whole multiple of the per-target price. For example,
            // three targets down gives 3 × CreditsPerTarget, and any other credit change would
            // break the divisibility.
            Assert.True(paid > 0 && paid % TargetPractice.CreditsPerTarget == 0, "paid " + paid);
        }

        [Fact]
        public void AReplaySharedByItsCodeOpensForAnotherPilot()
        {
            using var server = new ServerRun();
            var shared = Play(server, Pilot(server, "Dace"), ToTheHub + VsBots
                + "click REPLAY.BUTTON\nwait 1\nclick REPLAY.SHARE\nwait 2\nscreen\n");
            // The code is TT- followed by eight characters from 2–9 and A–Z, so 0 and 1 never
            // appear. When nothing matches, Groups[1].Value is empty and NotEmpty fails.
            string code = Regex.Match(shared.Output, @"replay\.share_ready\s+(TT-[2-9A-Z]{8})").Groups[1].Value;
            Assert.NotEmpty(code);

            // A second pilot on the same server enters the code, and the final expect checks that
            // the replay is being watched.
            Play(server, Pilot(server, "Eske"), ToTheHub + "clickat 1246 30\nwait 1\nclick REPLAY.CODE\nwait 1\nclickat 620 143\n"
                + "type " + code + "\nclick REPLAY.WATCH\nwait 3\nexpect replay.watching\n");
        }

        [Fact]
        public void FeedbackTooShortIsNotSentAndALongerOneIs()
        {
            using var server = new ServerRun();
            // The text field keeps "abc" after the refused send, so the second type appends to it.
            // That is why the stored text reads "abcd more maps".
            var run = Play(server, Pilot(server, "Fenn"), ToTheHub + "clickat 1246 30\nwait 1\nclick MENU.FEEDBACK\nwait 1\n"
                + "click FEEDBACK.KIND.IDEA\nclickat 640 400\ntype abc\nclick FEEDBACK.SEND\nwait 2\nscreen\n"
                + "type d more maps\nclick FEEDBACK.SEND\nwait 2\nexpect feedback.sent\n");
            // The screen dumped right after the short send must not show the sent notice.
            Assert.DoesNotContain("feedback.sent", run.Output);
            // Exactly one feedback is stored, which shows the short one never reached the server.
            var kept = Assert.Single(Ask(server.Url, "/admin/feedback").AsArray());
            Assert.Equal("abcd more maps", (string)kept["text"]);
            Assert.Equal("idea", (string)kept["kind"]);
        }

        [Fact]
        public void TheAskChatAnswersAQuestionWithItsTopicAndOneNamingNoTopicWithTheTopicList()
        {
            using var server = new ServerRun();
            // The helper paces each pilot's questions five seconds apart, so each question is another pilot's.
            const string ask = ToTheHub + "clickat 1246 30\nwait 1\nclick MENU.HELP\nwait 2\nclickat 800 743\ntype {0}\nclick ASK.SEND\n"
                + "until {1} 30\n";
            // The {1} in "until {1} 30" is the key of the answer the run waits for, for up to 30.
            Play(server, Pilot(server, "Gale"), string.Format(ask, "how do I aim", "guide.aim.body"));
            // A question naming no topic is answered with the topic list, whose title key is what
            // this run waits for.
            Play(server, Pilot(server, "Gill"), string.Format(ask, "what now", "guide.pve.title"));
        }

        [Fact]
        public void APilotAtTheTourEndIsGivenItsTyriumGiftOnce()
        {
            using var server = new ServerRun();
            string data = Pilot(server, "Jade");
            // The guided tour from the guide's basics, Next through its twelve steps to Finish, which ends on the hub.
            Play(server, data, ToTheHub + "clickat 1246 30\nwait 1\nclick MENU.HELP\nwait 1\nclick GUIDE.BASICS.TITLE\nclick TOUR.TITLE\n"
                + string.Concat(Enumerable.Repeat("wait 0.5\nclick TUTORIAL.NEXT\n", 11)) + "wait 0.5\nclick TOUR.FINISH\nwait 2\n"
                + "expect rewards.tour_tyrium ◆ 100\nexpect 100.00\nclick RESULT.OK\nwait 1\n");
            // A second start with the balance still at 100.00 must not announce the gift again.
            var run = Play(server, data, ToTheHub + "wait 2\nexpect 100.00\nscreen\n");
            Assert.DoesNotContain("rewards.tour_tyrium", run.Output);
            var history = Ask(server.Url, "/api/wallet/history", Profile(data))["rows"].AsArray();
            // Exactly one "welcome" row exists, worth 100 whole Tyrium in units, i.e. 100 ×
            // UnitsPerTyrium.
            Assert.Equal(100 * Tyrium.UnitsPerTyrium, (long)Assert.Single(history, r => (string)r["reason"] == "welcome")["units"]);
        }

        [Fact]
        public void TyriumWonInATicketedMatchStaysWithItsPilotAndTheWalletListsIt()
        {
            // Extra switches are passed to the server when it starts.
            using var server = new ServerRun("--BotsAfter=5");
            // Two pilots queue for a 2v2 with bots and are seated on opposite sides, so one of them wins
            // (a draw pays both); back in the lobby the win is passed on with the match's ticket.
            string[] data = { Pilot(server, "Kite"), Pilot(server, "Lynx") };
            // Both pilots are marked past onboarding with hints off before either game starts.
            foreach (string d in data) Further(d, ("OnboardingState", 2), ("HintsOff", true));
            // Each of the 60 rounds waits up to 120 for this pilot's turn or the result and then
            // holds Space to fire. The later clicks allow either the found-ok button or the
            // scoreboard via the alternative.
            string script = ToTheHub + "click HUB.TO_BATTLE\nwait 1\nclick battle.pvp\nwait 1\nclick 2V2\nclick QUEUE.FIND\nuntil HUD.EMOTES 60\n"
                + string.Concat(Enumerable.Repeat("until hud.your_turn|RESULT 120\nhold Space 1.3\n", 60))
                + "until RESULT 60\nscreen\nclick RESULT.FOUND_OK|result.scoreboard\nwait 1\nclick RESULT.LOBBY\nwait 3\n";
            // Both games run concurrently so they queue at the same time; .Result blocks until
            // both scripts end.
            var runs = Task.WhenAll(data.Select(d => Task.Run(() => Play(server, d, script)))).Result;

            // The winner is the first run whose output shows the victory key.
            var winner = Profile(data[Array.FindIndex(runs, r => r.Output.Contains("result.victory"))]);
            // The balance in units joins whole Tyrium and the fraction. For example, 2 Tyrium with
            // fraction 30 gives 2 × UnitsPerTyrium + 30.
            long units = (long)winner["Tyrium"] * Tyrium.UnitsPerTyrium + (long)winner["TyriumFraction"];
            Assert.True(units > 0);
            var history = Ask(server.Url, "/api/wallet/history", winner)["rows"].AsArray();
            // Exactly one "won" row, equal to the whole balance, means all of this pilot's Tyrium
            // came from this win.
            Assert.Equal(units, (long)Assert.Single(history, r => (string)r["reason"] == "won")["units"]);
        }

        [Fact]
        public void AStreamerWatchingBehindADelaySeesItsLobbysMatchToTheEndThatItsPlayersSaw()
        {
            using var server = new ServerRun();
            string[] names = { "Oriel", "Pavo", "Quoll", "Rhea", "Saker" };
            // All five pilots are registered in parallel; the first becomes the streamer.
            var data = Task.WhenAll(names.Select(n => Task.Run(() => Pilot(server, n)))).Result;
            // Each profile is set further along before its next run.
            foreach (string d in data) Further(d, ("MatchesPlayed", 50), ("OnboardingState", 2));
            // The streamer links a channel, opens a lobby it runs without playing, draws two teams of two
            // from the four who joined by its code and starts. It then watches, with a screen after each
            // 1.4 s of play, so the last one before its view closes shows where its match ended.
            string streamer = "wait 12\nclick MENU.SETTINGS\nwait 1\nclick SETTINGS.TAB.ST\nwait 2\nclick STREAMER.SET.LINK\n"
                + "until streamer.set.approved 30\nclick MENU.BACK\nwait 2\nclick MENU.PLAY\nwait 2\nclick HUB.TO_BATTLE\nwait 1\n"
                + "click battle.stream\nwait 1\nclick STREAMER.SET.HOST_ON\nclick STREAMER.SET.INVITE_MAKE\nwait 2\nclickat 864 365\n"
                + "clickat 802 369\nwait 1\nclick STREAMER.SET.OPEN\nwait 2\nscreen\n"
                + string.Concat(names.Skip(1).Select(n => "until " + n + " 120\n")) + "wait 4\nclick STREAMER.SET.LUCKY_D\n"
                + "until streamer.set.drawn 30\nwait 4\nwheel 620 500 10\nwait 1\nclick STREAMER.SET.START_AB\nuntil spectate.watching 60\n"
                + string.Concat(Enumerable.Repeat("until !hud.waiting_for 300\nwait 1.4 hud.waiting_for\nscreen\n", 400));
            // GameRun.Start launches the streamer without waiting. Live lets WaitFor read its
            // output while it runs and End collect the rest, and the using disposes it.
            using var host = new OnlineTests.Live(GameRun.Start(data[0], streamer, server.Url));
            // The lobby code is the six word characters on the line after the streamer.set.code
            // label.
            string lobby = host.WaitFor(new Regex(@"streamer\.set\.code\n.*  (\w{6})\n"));
            var me = Profile(data[0]);
            // The spectator delay is set through the API as the lobby's host, using the host's own
            // id and secret.
            var set = new HttpRequestMessage(HttpMethod.Post, server.Url + "/api/streamers/lobbies/" + lobby + "/settings")
                { Content = new StringContent("{\"spectatorDelay\":15}", Encoding.UTF8, "application/json") };
            set.Headers.Add("Authorization", $"Bearer {me["ServerPlayerId"]}:{me["ServerSecret"]}");
            Assert.True(Http.Send(set).IsSuccessStatusCode);
            string player = ToTheHub + "clickat 1246 30\nwait 1\nclick STREAMER.JOIN_BUTTON\nwait 1\nclickat 565 352\ntype " + lobby
                + "\nclick STREAMER.JOIN\nuntil HUD.EMOTES 180\n" + string.Concat(Enumerable.Repeat("until hud.your_turn|RESULT 120\nhold Space 1.3\n", 60))
                + "until RESULT 60\nscreen\n";
            // The four players join by the code concurrently; each run ends once it reaches the
            // result screen.
            var runs = Task.WhenAll(data.Skip(1).Select(d => Task.Run(() => Play(server, d, player)))).Result;
            // End is called after every player's run has returned.
            var watched = host.End();

            // The streamer's last screen of the match shows a side all knocked out, and none of the pilots
            // whom the players' scoreboards show knocked out still in the turn order.
            var knocked = runs.Select(r => Regex.Matches(r.Output, @"  (\S+) KO  ").Select(m => m.Groups[1].Value).ToHashSet()).ToList();
            Assert.NotEmpty(knocked[0]);
            // All four players must agree on who was knocked out.
            Assert.All(knocked, k => Assert.True(k.SetEquals(knocked[0])));
            int last = watched.Output.LastIndexOf("spectate.watching");
            // The text between the last two spectate.watching markers is the streamer's last
            // screen before its view closed.
            string end = watched.Output[watched.Output.LastIndexOf("spectate.watching", last - 1)..last];
            // Digits after the slash may carry thousands commas.
            Assert.Matches(@"  0 / [\d,]+\n", end);
            // A name followed on the next line by hud.delay is read as still in the turn order;
            // none of them may be among the knocked-out names.
            Assert.Empty(Regex.Matches(end, @"  (\S+)\n.*  hud\.delay").Select(m => m.Groups[1].Value).Where(knocked[0].Contains));
        }

        [Fact]
        public void TheParentsPageSavesPrivacyListsTyriumAndRequestsAndCancelsTheDeletion()
        {
            using var server = new ServerRun();
            string data = Pilot(server, "Hale");
            Play(server, data, ToTheHub + "clickat 1246 30\nwait 1\nclick MENU.SETTINGS\nwait 1\nclick SETTINGS.PRIVACY\nwait 2\n"
                + "click settings.leave_me_alone\nwait 2\nclick ACCOUNT.DELETE_BUTTON\nwait 1\nclickat 520 477\ntype Hale\n"
                + "click ACCOUNT.DELETE_CONFIRM\nwait 2\nexpect account.delete_pending\nclick ACCOUNT.DELETE_CANCEL\nwait 2\n"
                + "wheel 640 500 30\nwait 1\nexpect parent.history\nexpect import\n");
            var me = Ask(server.Url, "/api/me", Profile(data));
            Assert.True((bool)me["leaveMeAlone"]);
            Assert.Equal("", (string)me["deleteAt"]);
        }

        [Fact]
        public void TheServersMaintenanceAndWarningNoticesShowAndTheWarningIsDismissed()
        {
            using var server = new ServerRun();
            string data = Pilot(server, "Ives");
            var pilot = Profile(data);
            long inAnHour = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600;
            Operate(server.Url, "/admin/warning", $"{{\"playerId\":\"{pilot["ServerPlayerId"]}\",\"warning\":\"warning.sharing\"}}");
            Operate(server.Url, "/admin/maintenance", $"{{\"startsAt\":{inAnHour},\"minutes\":30}}");
            Play(server, data, ToTheHub + "expect maint.banner\nexpect warning.sharing.title\nclick WARNING.SHARING.OK\nwait 2\n");
            Assert.Equal("", (string)Ask(server.Url, "/api/me", pilot)["warning"]);
        }

        [Fact]
        public void SteamSignsANewPlayerInToTheSteamUsersAccountOnEveryDevice()
        {
            using var server = new ServerRun();
            string first = SteamData(), second = SteamData();
            Play(server, first, "wait 10\nexpect MENU.PLAY\n");
            Play(server, second, "wait 10\nexpect MENU.PLAY\n");
            var mine = Profile(first);
            Assert.StartsWith(Environment.UserName, (string)mine["PlayerName"]);
            Assert.False(string.IsNullOrEmpty((string)mine["ServerSecret"]));
            Assert.Equal((string)mine["ServerPlayerId"], (string)Profile(second)["ServerPlayerId"]);
        }

        [Fact]
        public void MedalsEarnedBecomeSteamAchievementsAtTheNextStart()
        {
            using var server = new ServerRun();
            string data = SteamData();
            // Five matches (deserted ones count) earn the first tier of first_steps.
            Play(server, data, ToTheHub + "click TESS.INTRO_OK\nwait 1\n" + Desert + "click RESULT.OK\nwait 1\n"
                + string.Concat(Enumerable.Repeat(Desert, 4)));
            var run = Play(server, data, "wait 10\n");
            Assert.Contains("[Steam] achievement FIRST_STEPS_1", run.Errors);
        }

        [Fact]
        public void SteamsRichPresenceFollowsTheMenusAndTheMatch()
        {
            using var server = new ServerRun();
            var run = Play(server, SteamData(), ToTheHub + "click TESS.INTRO_OK\nwait 1\n" + Desert);
            var said = Regex.Matches(run.Errors, @"\[Steam\] rich presence (\S+=\S*)").Select(m => m.Groups[1].Value).ToList();
            int match = said.IndexOf("steam_display=#Status_Match");
            Assert.Equal("steam_display=#Status_Menu", said[0]);
            Assert.True(match > 0, string.Join("\n", said));
            Assert.Equal("mode=training", said[match + 1]);
            Assert.Equal("steam_display=#Status_Menu", said[match + 3]);
        }

        [Fact]
        public void WithSteamTheTyriumPacksStayClosedAndNothingIsGranted()
        {
            using var server = new ServerRun();
            string data = SteamData();
            // The server's wallet offers no purchases, so each pack's button is "coming soon" and does nothing.
            var run = Play(server, data, ToTheHub + "click TESS.INTRO_OK\nwait 1\n" + Desert + "click RESULT.OK\nwait 1\n"
                + "click TYRIUM\nwait 2\nexpect tyrium.platform_only\nclick TYRIUM.COMING_SOON\nwait 5\nexpect tyrium.coming\n");
            Assert.DoesNotContain("tyrium.paying_steam", run.Output);
            Assert.Equal(0, (long)Profile(data)["Tyrium"]);
        }
    }

    /// <summary>The engine is one per process, so jobs played in-process under it run with the presentation's tests.</summary>
    public partial class PresentationTests
    {
        /// <summary>Runs the body as a development build whose saved server is the stand-in, on data of its own.</summary>
        private static void AgainstTheServer(ServerRun server, Action body)
        {
            // The current data path and debug flag are saved so the finally block can put them
            // back, even when the body fails.
            string was = Application.persistentDataPath;
            bool debug = UnityEngine.Debug.isDebugBuild;
            try
            {
                // Each call gets a fresh temporary folder, so saved data never carries over
                // between tests.
                Application.SetPersistentDataPath(Directory.CreateTempSubdirectory("tt-served").FullName);
                UnityEngine.Debug.isDebugBuild = true;
                GameSettings.ServerUrl = server.Url;
                body();
            }
            finally
            {
                UnityEngine.Debug.isDebugBuild = debug;
                Application.SetPersistentDataPath(was);
            }
        }

        /// <summary>Runs frames until the condition holds, giving the requests in flight their real time.</summary>
        private static void FramesUntil(Func<bool> done)
        {
            // The loop is capped at 4000 frames of 0.25 s, 1000 s of game time. If the condition
            // never holds it simply returns, and the assertions that follow catch the failure.
            for (int frame = 0; frame < 4000 && !done(); frame++)
            {
                EngineHost.Frame(0.25f);
                // Sleeps 5 ms only while an operation is pending, which gives real network time to
                // requests in flight.
                if (EngineHost.AwaitingOperation) Thread.Sleep(5);
            }
        }

        [Fact]
        public void AnErrorTheGameLogsReachesTheServerAsACrashReport()
        {
            using var server = new ServerRun();
            var host = new GameObject("Reporter");
            AgainstTheServer(server, () =>
            {
                // The reporter is installed on its own GameObject, which is destroyed once the
                // wait ends.
                ErrorReporter.Install(host);
                UnityEngine.Debug.LogException(new InvalidOperationException("turret came loose"));
                // Reports wait for the server probe, which the game's first request runs.
                JsonArray kept = null;
                int polls = 0;
                FramesUntil(() =>
                {
                    // Keeps asking for the online count until the probe has run, since reports
                    // wait for it.
                    if (!GameServer.Probed) GameServer.RefreshOnlineCount();
                    // The server is polled on frames 0, 40, 80 and so on, not every frame. kept
                    // stays null until the first poll, so the condition is false until then.
                    if (polls++ % 40 == 0) kept = ServerTests.Ask(server.Url, "/admin/errors").AsArray();
                    return kept?.Count > 0;
                });
                // The host is destroyed before the assertions, so a failing assertion still leaves
                // no reporter behind.
                UnityEngine.Object.Destroy(host);
                var report = Assert.Single(kept);
                Assert.Equal("exception", (string)report["kind"]);
                Assert.Contains("turret came loose", (string)report["message"]);
            });
        }

        [Fact]
        public void APlayerReportReachesTheServerAndAnUnknownPilotIsRefused()
        {
            // The report dialog opens on an online match's scoreboard; its send is this call.
            using var server = new ServerRun();
            AgainstTheServer(server, () =>
            {
                PlayerProfile me = PlayerProfile.CreateNew(), other = PlayerProfile.CreateNew();
                string sent = null, refused = null;
                int registered = 0;
                // Each callback counts a completion whatever its error value, so the wait below
                // only needs both registrations to finish.
                GameServer.Register(me, "Kite", e => registered++);
                GameServer.Register(other, "Loon", e => registered++);
                FramesUntil(() => registered == 2);
                // Callbacks turn a null error into "ok", so the waits can tell "not yet answered"
                // (null) from success.
                GameServer.SendReport(me, "m1", other.ServerPlayerId, "griefing", "shot the crates", "cmVwbGF5", e => sent = e ?? "ok");
                // An id no one registered must be refused with player_unknown and nothing stored.
                GameServer.SendReport(me, "m1", "nobody", "afk", "", "", e => refused = e ?? "ok");
                FramesUntil(() => sent != null && refused != null);

                Assert.Equal("ok", sent);
                Assert.Equal("player_unknown", refused);
                // Exactly one stored report, the one naming the registered player.
                var report = Assert.Single(ServerTests.Ask(server.Url, "/admin/reports").AsArray());
                Assert.Equal(other.ServerPlayerId, (string)report["playerId"]);
                Assert.Equal(me.ServerPlayerId, (string)report["from"]);
                Assert.Equal("griefing", (string)report["reason"]);
            });
        }
    }
}
