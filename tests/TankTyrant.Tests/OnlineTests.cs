using System;
using System.Collections.Generic;
using System.Diagnostics;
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
using Xunit;

namespace TankTyrant.Tests
{
    /// <summary>
    /// Online matches: players side by side, each in its own player with its own data, against one server
    /// stand-in whose /ws relay carries their queues, parties, lobbies and lockstep inputs. Every player
    /// plays the job to its end, and the ends must agree.
    /// </summary>
    public class OnlineTests : IClassFixture<OnlineTests.Server>
    {
        /// <summary>The stand-in as these jobs need it: the queue fills a match with bots after 10 s, a
        /// Mayhem round starts every 5 s once three pilots have signed up, and its clock runs four times
        /// as fast as the real server's.</summary>
        public sealed class Server : IDisposable
        {
            public readonly ServerRun Run = new ServerRun("--BotsAfter=10", "--MayhemEvery=5", "--MayhemMin=3", "--MayhemClock=4");
            public void Dispose() => Run.Dispose();
        }

        /// <summary>A new pilot of that name, registered by its pilot card, who deserts the first match and puts the alpha welcome card away.</summary>
        private const string NewPilot = "wait 10\nclickat 920 146\ntype {0}\nclick create.gamer\nclick CREATE.START\nwait 3\n"
            + "key Escape\nwait 1\nclick DESERT.BUTTON\nwait 1\nclick DESERT.YES\nwait 3\nclick ONBOARDING.NEXT\nwait 1\n"
            + "click RESULT.TO_OVERVIEW\nwait 3\nclick WELCOME.GO\nwait 1\n";

        private const string ToTheHub = "wait 12\nclick MENU.PLAY\nwait 2\n";

        /// <summary>Takes every turn with a shot until the result shows.</summary>
        private static readonly string Fight = string.Concat(Enumerable.Repeat("until hud.your_turn|RESULT 120\nhold Space 1.3\n", 60))
            + "until RESULT 60\nscreen\n";

        private readonly string _url;

        public OnlineTests(Server server) => _url = server.Run.Url;

        /// <summary>From the hub into the 2v2 queue (after the ranked choices, if any) and on to the match.</summary>
        private static string Queue(string ranked = "")
            => ToTheHub + "click HUB.TO_BATTLE\nwait 1\nclick battle.pvp\nwait 1\nclick 2V2\n" + ranked + "click QUEUE.FIND\nuntil HUD.EMOTES 60\nscreen\n";

        /// <summary>
        /// New pilots, registered side by side, with the saved fields of a pilot fifty matches on who has
        /// finished the tour (Ranked opens at fifty). The raised cloud version makes the next start send
        /// this copy up instead of taking the server's.
        /// </summary>
        private string[] Veterans(params string[] names) => Task.WhenAll(names.Select(name => Task.Run(() =>
        {
            string data = GameRun.NewData();
            Ok(GameRun.Play(data, string.Format(NewPilot, name), _url));
            GameRun.Further(data, ("MatchesPlayed", 50), ("OnboardingState", Onboarding.Done), ("CloudVersion", 1000));
            return data;
        }))).Result;

        private GameRun.Result[] Together(params (string Data, string Script)[] runs)
            => Task.WhenAll(runs.Select(r => Task.Run(() => GameRun.Play(r.Data, r.Script, _url)))).Result;

        private static GameRun.Result Ok(GameRun.Result run)
        {
            Assert.True(run.Exit == 0, run.ToString());
            return run;
        }

        private static string Outcome(GameRun.Result run)
            => run.Exit != 0 ? "exit " + run.Exit : run.Output.Contains("result.victory") ? "won" : run.Output.Contains("result.defeat") ? "lost" : "none";

        /// <summary>
        /// The runs ended with these outcomes (in any order), on the same scoreboard. "A|B": A when a
        /// side won, B when every tank was knocked out (a draw counts as a win for the rewards).
        /// </summary>
        private static void Agree(string outcomes, params GameRun.Result[] runs)
        {
            string all = string.Join("\n=====\n", runs.Select(r => r.ToString()));
            string[] options = outcomes.Split('|');
            string expected = options[Drawn(runs[0]) ? options.Length - 1 : 0];
            Assert.True(expected == string.Join(",", runs.Select(Outcome).OrderBy(o => o)), all);
            Assert.True(runs.All(r => Knocked(r) == Knocked(runs[0])), all);
        }

        /// <summary>No tank stands on the result's scoreboard.</summary>
        private static bool Drawn(GameRun.Result run) => !Regex.IsMatch(run.Output, @"(?<! KO)  tank\.");

        /// <summary>The pilots the result's scoreboard shows knocked out.</summary>
        private static string Knocked(GameRun.Result run)
            => string.Join(",", Regex.Matches(run.Output, @"  (\S+) KO  ").Select(m => m.Groups[1].Value).Distinct().OrderBy(n => n));

        [Fact]
        public void TwoPilotsMeetInThe2v2QueueWithBotsAndOneComesBackAfterItsGameDiesMidMatch()
        {
            var data = Veterans("Quill", "Rune");
            using var quill = new Live(GameRun.Start(data[0], Queue() + Fight, _url));
            using (var rune = new Live(GameRun.Start(data[1], Queue() + "until hud.your_turn 120\nhold Space 1.3\nuntil gone 300\n", _url)))
            {
                rune.WaitFor(new Regex("HUD.EMOTES"));
                Thread.Sleep(6000);
                rune.Process.Kill(true);
            }
            // Started again within the server's resume window, the game is put back into the match.
            var back = GameRun.Play(data[1], "until HUD.EMOTES 60\n" + Fight, _url);
            var first = quill.End();

            Agree("lost,won|won,won", first, back);
        }

        [Fact]
        public void RankedPilotsPlayTheClassesTheyPickAndOnlyTheWinnerGainsPoints()
        {
            var data = Veterans("Sable", "Tansy");
            // The ranked switch, then a class: the viper for one, the hammer for the other.
            // After the match, each closes what it brought (a promotion, finds) and reports the other
            // from the scoreboard's flag.
            const string report = "click RESULT.PROMOTED_OK|RESULT.FOUND_OK|result.scoreboard\nwait 1\nclick RESULT.FOUND_OK|result.scoreboard\nwait 1\n"
                + "click ⚑\nwait 1\nclick report.reason.afk\nclick REPORT.SEND\nuntil report.sent 30\n";
            var runs = Together((data[0], Queue("clickat 590 360\nwait 1\nclickat 560 402\nwait 1\n") + Fight + report),
                (data[1], Queue("clickat 590 360\nwait 1\nclickat 480 402\nwait 1\n") + Fight + report));

            Agree("lost,won|won,won", runs);
            Assert.All(runs, r => Assert.Matches(@"Sable( KO)?  tank\.name\.vi", r.Output));
            Assert.All(runs, r => Assert.Matches(@"Tansy( KO)?  tank\.name\.ha", r.Output));
            var points = data.Select(d => JsonNode.Parse(GameRun.Profile(d))).ToArray();
            Assert.All(points, p => Assert.Equal(1, (int)p["RankedMatches"]));
            int winner = Outcome(runs[0]) == "won" ? 0 : 1;
            if (!Drawn(runs[0])) Assert.True((int)points[winner]["RankPoints"] > (int)points[1 - winner]["RankPoints"], runs[winner].Output);
            var reports = ServerTests.Ask(_url, "/admin/reports").AsArray();
            Assert.All(points, p => Assert.Contains(reports, r => (string)r["from"] == (string)p["ServerPlayerId"] && (string)r["reason"] == "afk"));
        }

        [Fact]
        public void TwoClansLeadersGatherTheirPartiesWhichChatAndMeetInAClanBattle()
        {
            string[] names = { "Umber", "Vetch", "Wren", "Xylem", "Yew", "Zephyr" };
            var data = Veterans(names);
            const string toTheClan = ToTheHub + "click NAV.CLAN\nwait 2\n";
            // Each leader (after earning a clan's price) founds a clan and invites two pilots by their codes.
            Task.WaitAll(new[] { 0, 3 }.Select(l => Task.Run(() =>
            {
                GameRun.Further(data[l], ("Credits", 150000));
                string script = toTheClan + "clickat 220 197\ntype Clan " + names[l] + "\nclickat 520 197\ntype C" + names[l].Substring(0, 2).ToUpperInvariant()
                    + "\nclick CLAN.CREATE_COST\nhold Return 1\nwait 2\n";
                foreach (int m in new[] { l + 1, l + 2 })
                    script += "click CLAN.TAB.INVITE\nwait 1\nclickat 500 339\ntype " + JsonNode.Parse(GameRun.Profile(data[m]))["FriendCode"]
                        + "\nclick CLAN.INVITE_SEND\nwait 2\n";
                Ok(GameRun.Play(data[l], script, _url));
            })).ToArray());
            Together(new[] { 1, 2, 4, 5 }.Select(m => (data[m], toTheClan + "click CLAN.INVITE_ACCEPT\nwait 2\nexpect clan.you_are\n")).ToArray())
                .ToList().ForEach(r => Ok(r));

            // The leader befriends both, opens the battle window, invites them from the friends beside
            // it (the second row first; once that friend is in, the party has moved the list, and the
            // first row's button is the first on the screen), and once both are ready queues the party
            // for a clan battle. The members say hello.
            string Leader(int l) => ToTheHub + string.Concat(new[] { l + 1, l + 2 }.Select(m => "click SOCIAL.TAB_ADD\nclickat 1043 321\ntype "
                    + names[m] + "\nclick SOCIAL.SEAR\nwait 1\nclick SOCIAL.ADD\nwait 1\n" + string.Concat(Enumerable.Repeat("key Backspace\n", 8))))
                + "click SOCIAL.TAB_FR\nuntil " + names[l + 1] + " 30\nuntil " + names[l + 2] + " 30\nuntil PARTY.I 30\nclick HUB.TO_BATTLE\nwait 1\n"
                + "click battle.pvp\nwait 1\nclickat 1163 333\nuntil " + names[l + 2] + "  party|" + names[l + 2] + "  ✓ 60\nwait 1\nclick PARTY.I\nuntil " + names[l + 1] + "  ✓ 60\nuntil " + names[l + 2] + "  ✓ 60\n"
                + "until " + names[l + 2] + "  hello 30\nclickat 590 375\nwait 1\nclick QUEUE.FIND\nuntil HUD.EMOTES 120\nscreen\n" + Fight;
            // A member is ready once the leader's setup shows (it moves the button down); a click that
            // missed is made again while the button still says not ready.
            string member = ToTheHub + "click SOCIAL.TAB_RE\nuntil SOCIAL.ACCE 60\nclick SOCIAL.ACCE\nuntil PARTY.J 60\nclick PARTY.J\nwait 2\n"
                + "clickat 630 746\ntype hello\nclick CHAT.SEND\nuntil party.mode 30\nwait 1\nclick PARTY.R\n"
                + "wait 1\nclick PARTY.READY_B|party.title\nuntil HUD.EMOTES 180\nscreen\n" + Fight;
            var runs = Together(Enumerable.Range(0, 6).Select(i => (data[i], i % 3 == 0 ? Leader(i) : member)).ToArray());

            Agree("lost,lost,lost,won,won,won", runs);
            Assert.All(new[] { runs[1], runs[2] }, r => Assert.Equal(Outcome(runs[0]), Outcome(r)));
            Assert.All(runs, r => Assert.Contains("clan.battle.vs", r.Output));
        }

        [Fact]
        public void ThreePilotsSignUpForMayhemPlayItsWavesAndAgreeOnTheRanking()
        {
            var data = Veterans("Wisp", "Xeno", "Yarrow");
            // Each wave its pilot aims straight up and drops a short shot on itself, which mostly ends a round of
            // three within two minutes (the wind can carry the shots off for eighty waves and more, and a pilot
            // whose waves ran out would be kicked as idle). A pilot that is behind the clock, or watching, waits
            // longer for the result.
            string wave = "until mayhem.aiming|RESULT 60\nhold UpArrow 2\nhold Space 0.4\nuntil mayhem.in_air|mayhem.landing|mayhem.next_wave|RESULT 60\n";
            string script = ToTheHub + "click HUB.TO_BATTLE\nwait 1\nclick battle.pvp\nwait 1\nclick BATTLE.MAYHEM\nuntil MAYHEM.SIGN_UP 30\n"
                + "click MAYHEM.SIGN_UP\nuntil HUD.EMOTES 60\n" + string.Concat(Enumerable.Repeat(wave, 160))
                + "until RESULT 180\nclick MAYHEM.FULL_RANKING\nwait 1\nscreen\n";
            var runs = Together(data.Select(d => (d, script)).ToArray());

            var rankings = runs.Select(r => string.Join(",", Regex.Matches(Ok(r).Output, @"  #(\d)\n.*  (\S+)\n")
                .Select(m => "#" + m.Groups[1].Value + m.Groups[2].Value).Distinct())).ToArray();
            Assert.Matches("^#1(Wisp|Xeno|Yarrow),#2(Wisp|Xeno|Yarrow),#3(Wisp|Xeno|Yarrow)$", rankings[0]);
            Assert.All(rankings, r => Assert.Equal(rankings[0], r));
        }

        [Fact]
        public async Task AStreamersLobbyFillsByCodeLinkAndPendingInviteAndTheStreamerWatchesItsMatchBehindTheDelay()
        {
            var data = Veterans("Zinnia", "Aster", "Birch", "Cedar", "Dahlia");
            string code = "until HUD.EMOTES 180\nscreen\n" + Fight;
            string byCode = ToTheHub + "clickat 1246 30\nwait 1\nclick STREAMER.JOIN_BUTTON\nwait 1\nclickat 565 352\ntype {0}\n"
                + "click STREAMER.JOIN\n" + code;
            // The streamer links a channel (the stand-in signs it in at once), makes the channel's invite,
            // opens a lobby it runs without playing, shows the code, draws two teams of two and starts.
            string streamer = "wait 12\nclick MENU.SETTINGS\nwait 1\nclick SETTINGS.TAB.ST\nwait 2\nclick STREAMER.SET.LINK\n"
                + "until streamer.set.approved 30\nclick MENU.BACK\nwait 2\nclick MENU.PLAY\nwait 2\nclick HUB.TO_BATTLE\nwait 1\n"
                + "click battle.stream\nwait 1\nclick STREAMER.SET.HOST_ON\nclick STREAMER.SET.INVITE_MAKE\nwait 2\nclickat 864 365\n"
                + "clickat 802 369\nwait 1\nscreen\nclick STREAMER.SET.OPEN\nwait 2\nscreen\n"
                + "until Aster 120\nuntil Birch 120\nuntil Cedar 120\nuntil Dahlia 120\nwait 4\nclick STREAMER.SET.LUCKY_D\n"
                + "until streamer.set.drawn 30\nwait 4\nwheel 620 500 10\nwait 1\nclick STREAMER.SET.START_AB\n"
                + "until spectate.watching 60\nscreen\nuntil !spectate.watching 300\n";
            using var host = new Live(GameRun.Start(data[0], streamer, _url));
            string lobby = host.WaitFor(new Regex(@"streamer\.set\.code\n.*  (\w{6})\n"));
            string invite = host.WaitFor(new Regex(@"/s/(\w{12})\n"));
            using (var http = new HttpClient())
            {
                // The client offers no control for the lobby's spectator delay; it is set through its route.
                var me = JsonNode.Parse(GameRun.Profile(data[0]));
                var set = new HttpRequestMessage(HttpMethod.Post, _url + "/api/streamers/lobbies/" + lobby + "/settings")
                    { Content = new StringContent("{\"spectatorDelay\":15}", Encoding.UTF8, "application/json") };
                set.Headers.Add("Authorization", "Bearer " + me["ServerPlayerId"] + ":" + me["ServerSecret"]);
                Assert.True(http.Send(set).IsSuccessStatusCode);
            }
            // The pending file the launcher leaves when a player opened the channel's invite link.
            JoinLink.WritePending(JoinLink.ParseUrl("tanktyrant://invite/" + invite).Value, DateTime.UtcNow,
                Path.Combine(data[3], "config", "TankTyrant", "pending-join.txt"));
            var viewers = await Task.WhenAll(
                Task.Run(() => GameRun.Play(data[1], string.Format(byCode, lobby), _url)),
                Task.Run(() =>
                {
                    // With another game running, a launch by the link hands it over through the pending
                    // file and quits; the next start takes it.
                    Ok(GameRun.Play(data[2], "wait 10\n", _url, "tanktyrant://join/" + lobby));
                    return GameRun.Play(data[2], ToTheHub + code, _url);
                }),
                Task.Run(() => GameRun.Play(data[3], ToTheHub + code, _url)),
                Task.Run(() => GameRun.Play(data[4], string.Format(byCode, lobby), _url)));
            var watched = host.End();

            Agree("lost,lost,won,won|won,won,won,won", viewers);
            Assert.True(watched.Exit == 0, watched.ToString());
            Assert.Contains("spectate.delay", watched.Output);
        }

        [Fact]
        public void AStreamersCodeCopiedWhileAwayIsOfferedOnTheHubAndAYesJoinsTheLobby()
        {
            var data = Veterans("Elm", "Fern");
            using var host = new Live(GameRun.Start(data[0], "wait 12\nclick MENU.SETTINGS\nwait 1\nclick SETTINGS.TAB.ST\nwait 2\n"
                + "click STREAMER.SET.LINK\nuntil streamer.set.approved 30\nclick MENU.BACK\nwait 2\nclick MENU.PLAY\nwait 2\n"
                + "click HUB.TO_BATTLE\nwait 1\nclick battle.stream\nwait 1\nclick STREAMER.SET.OPEN\nwait 2\nclickat 624 282\nscreen\nuntil Fern 120\n", _url));
            string lobby = host.WaitFor(new Regex(@"streamer\.set\.code\n.*  (\w{6})\n"));

            Ok(GameRun.Play(data[1], ToTheHub + "copy " + lobby + "\npause\nwait 1\npause up\nwait 1\nclick GARAGE.YES_PLAIN\nwait 3\n"
                + "expect streamer.joined\n", _url));
            Ok(host.End());
        }

        [Fact]
        public void ASeatHandedBackIsTheBotsForTheTickTheHostRunsAndThePilotsFromTheNext()
        {
            var settings = new OnlineMatch.Settings { host = "host", mode = OnlineMatch.Pvp };
            settings.players.Add(new OnlineMatch.NetPlayer { owner = "host" });
            settings.players.Add(new OnlineMatch.NetPlayer { owner = "back" });
            var host = new LockstepLink("host", settings);
            var back = new LockstepLink("back", settings);
            var sent = new List<int>();
            host.Send = (upTo, inputs) => sent.AddRange(inputs);
            var drop = new OnlineHub.Msg { t = "match.drop", playerId = "back", afterTick = 9 };
            host.Dropped(drop);
            back.Dropped(drop);

            host.RequestHandBack("back");
            host.BeforeStep(20);
            host.Flush();
            back.Received(new OnlineHub.Msg { t = "match.input", from = "host", upTo = 20, inputs = sent.ToArray() });

            Assert.All(new[] { host, back }, link => Assert.True(link.BotPlays(1, 20) && link.HumanPlays(1, 21)));
        }

        /// <summary>A player run whose output is read while it runs.</summary>
        internal sealed class Live : IDisposable
        {
            private readonly StringBuilder _output = new();
            public readonly Process Process;

            public Live(Process process)
            {
                Process = process;
                process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
                process.ErrorDataReceived += (_, _) => { };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            private string Output { get { lock (_output) return _output.ToString(); } }

            /// <summary>The first group of the pattern once the output shows it (two minutes at most).</summary>
            public string WaitFor(Regex pattern)
            {
                for (int i = 0; i < 1200; i++)
                {
                    var m = pattern.Match(Output);
                    if (m.Success) return m.Groups[m.Groups.Count > 1 ? 1 : 0].Value;
                    if (Process.HasExited) break;
                    Thread.Sleep(100);
                }
                throw new Xunit.Sdk.XunitException("no " + pattern + " in\n" + Output);
            }

            public GameRun.Result End()
            {
                if (!Process.WaitForExit(300_000)) Process.Kill(true);
                Process.WaitForExit();
                return new GameRun.Result { Exit = Process.ExitCode, Output = Output };
            }

            public void Dispose()
            {
                if (!Process.HasExited) Process.Kill(true);
                Process.Dispose();
            }
        }
    }
}
