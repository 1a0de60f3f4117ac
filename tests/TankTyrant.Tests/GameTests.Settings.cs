using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TankTyrant.Localization;
using TankTyrant.Meta;
using Xunit;

namespace TankTyrant.Tests
{
    /// <summary>The guide, settings, languages, the gamepad, previews, the update check and the launcher's hand-over.</summary>
    public partial class GameTests
    {
        /// <summary>
        /// A new data folder whose pilot deserted its first match: later runs start at the title's menu. The
        /// welcome card of the alpha's event set, which would take the hub's first visit from the chests, counts as seen.
        /// </summary>
        private static string PilotAtTheMenu(string style = "create.casual")
        {
            string data = GameRun.NewData();
            GameRun.Play(data, PilotCard.Replace("create.casual", style));
            GameRun.Further(data, ("WelcomeSeen", "alpha"));
            return data;
        }

        /// <summary>From the title's menu to a match vs bots; the hub's first visit of the day shows the chests first.</summary>
        private const string ToATrainingMatch = "click MENU.PLAY\nwait 1\nclick RESULT.OK\nclick HUB.TO_BATTLE\nwait 1\nclick MENU.START\n";

        /// <summary>The settings file the game shares with the launcher, under the run's XDG_CONFIG_HOME.</summary>
        private static string SharedFile(string data, string name) => Path.Combine(data, "config", "TankTyrant", name);

        /// <summary>
        /// The run failed before the pilot's turn came: the bots fight for real and now and then knock the
        /// pilot out first. Then the test starts again with a new pilot (three tries at most).
        /// </summary>
        private static bool NoTurn(GameRun.Result run) => run.Exit != 0 && !run.Output.Contains("hud.your_turn");

        [Fact]
        public void TheGuideFromTheGearMenuShowsEachTopicItLists()
        {
            string data = PilotAtTheMenu();
            var run = GameRun.Play(data, "wait 8\nclick MENU.PLAY\nwait 1\nclick RESULT.OK\nclickat 1246 32\nwait 0.5\n"
                + "click MENU.HELP\nwait 1\nexpect ask.welcome\nclick GUIDE.BASICS.TITLE\nexpect guide.basics.body\n"
                + "click GUIDE.STATS.TITLE\nexpect statdesc.Firepower\nclick GUIDE.LOOKS.TITLE\nexpect guide.looks.body\n");
            Assert.True(run.Exit == 0, run.ToString());
        }

        [Fact]
        public void SoundDisplayAndHudSettingsTakeEffectAndTheHiddenTurnOrderStaysOutOfTheNextMatch()
        {
            string data = PilotAtTheMenu();
            var run = GameRun.Play(data, "wait 8\nclick MENU.SETTINGS\nwait 0.5\nclick SETTINGS.WINDOWED\nclick SETTINGS.APPLY\n"
                + "click SETTINGS.TAB.SOUND\nclickat 500 223\nexpect 20%\nclick SETTINGS.TAB.BATTLE\nexpect settings.hud.turnorder\n"
                + "click settings.hud.turnorder\nclick MENU.BACK\nwait 1\n" + ToATrainingMatch + "wait 12\nexpect hud.team_mine\nscreen\n");
            Assert.True(run.Exit == 0, run.ToString());
            Assert.DoesNotContain("hud.delay", run.Output);
        }

        [Fact]
        public void AReboundKeyAimsInTheNextMatchAndAfterARestart()
        {
            // Aim up's first key (↑) becomes I: held half a second on the player's turn it raises the aim from 45°.
            const string aimWithI = ToATrainingMatch + "wait 120 hud.your_turn\nhold I 0.5\nexpect 52°\n";
            GameRun.Result first = null, again = null;
            for (int i = 0; i < 3 && (first == null || NoTurn(first) || NoTurn(again)); i++)
            {
                string data = PilotAtTheMenu();
                first = GameRun.Play(data, "wait 8\nclick MENU.SETTINGS\nwait 0.5\nclick SETTINGS.TAB.CONTR\nclick ↑\n"
                    + "expect CONTROLS.PRESS_KEY\nkey I\nexpect controls.action.AimUp\nclick MENU.BACK\nwait 1\n" + aimWithI);
                again = first.Exit == 0 ? GameRun.Play(data, "wait 8\n" + aimWithI.Replace("click RESULT.OK\n", "")) : first;
            }
            Assert.True(first.Exit == 0, first.ToString());
            Assert.True(again.Exit == 0, again.ToString());
        }

        [Fact]
        public void TheLanguageOptionHoldsForOneRunAndTheChosenOneIsSavedForTheNext()
        {
            string data = PilotAtTheMenu();
            // The website link is the game's own language-dependent address (strings.csv holds no text for it).
            var first = GameRun.Play(data, "wait 8\nclick MENU.WEBSITE\nclick MENU.SETTINGS\nwait 0.5\nclick SETTINGS.TAB.GENER\n"
                + "click ESPAÑOL\n", null, "-language", "ja");
            Assert.True(first.Exit == 0, first.ToString());
            Assert.Contains("[OpenURL] https://www.game-site.example/ja/", first.Errors);
            Assert.Equal("es", UserPreferences.Load(SharedFile(data, "settings.txt")).Get("language"));

            var next = GameRun.Play(data, "wait 8\nclick MENU.WEBSITE\n");
            Assert.Contains("[OpenURL] https://www.game-site.example/es/", next.Errors);
        }

        [Fact]
        public void WithAPadTheMenusAreWalkedAButtonRemappedTheStickAimsAndTheWheelPicks()
        {
            // Down twice to Settings, shoulder twice to Controls (its pad page), the wheel moved from Y to X,
            // back with B; in the match the right stick aims and the wheel opens on X, the left stick picks Skip.
            GameRun.Result run = null;
            for (int i = 0; i < 3 && (run == null || NoTurn(run)); i++)
                run = GameRun.Play(PilotAtTheMenu(), "wait 8\npad DpadDown\npad DpadDown\npad South\nwait 0.5\nexpect settings.title\n"
                    + "pad RightShoulder\npad RightShoulder\nwait 0.5\nexpect controls.pad.AbilityWheel\nclick Y\n"
                    + "expect CONTROLS.PRESS_BUTTON\npad West\npad East\nwait 0.5\nexpect MENU.PLAY\n" + ToATrainingMatch
                    + "wait 120 hud.your_turn\nstick 0 1 0.5 right\nexpect 67°\npad West down\nstick -1 0.3 0.3\nexpect controls.action.Skip\npad West up\n");
            Assert.True(run.Exit == 0, run.ToString());
        }

        [Fact]
        public void APadPressOnAHoldToConfirmButtonNeedsTheFullHold()
        {
            string data = PilotAtTheMenu("create.gamer");
            long before = Credits(data);
            // The first item is taken off and sold: a tap leaves the question up, a held A sells.
            var run = GameRun.Play(data, "wait 8\nclick MENU.PLAY\nwait 1\nclick RESULT.OK\nclick NAV.GARAGE\nwait 1\n"
                + "click GARAGE.U\nclickat 1190 248\nwait 0.5\npad South\nwait 0.5\nexpect garage.sell_confirm\n"
                + "pad South down\nwait 1\npad South up\nwait 0.5\nscreen\n");
            Assert.True(run.Exit == 0, run.ToString());
            Assert.DoesNotContain("garage.sell_confirm", run.Output);
            Assert.True(Credits(data) > before, run.Output);
        }

        private static long Credits(string data) => long.Parse(Regex.Match(GameRun.Profile(data), "\"Credits\":(\\d+)").Groups[1].Value);

        [Fact]
        public void AnEffectsPreviewOpensAndEscapeClosesOnlyThePreview()
        {
            string data = PilotAtTheMenu();
            // The trail's preview clip ships in the presentation's StreamingAssets (the stand-in plays nothing).
            var run = GameRun.Play(data, "wait 8\nclick MENU.PLAY\nwait 1\nclick RESULT.OK\nclick NAV.SHOP\nwait 1\n"
                + "click SHOP.TANKLOOK\nclick LOOK.EFFECTS\nclick shotfx.trail.vonk\nclick LOOK.WATCH\nwait 1\n"
                + "expect look.video_close\nkey Escape\nwait 0.5\nscreen\n");
            Assert.True(run.Exit == 0, run.ToString());
            Assert.DoesNotContain("look.video_close", run.Output);
            Assert.Contains("LOOK.WATCH", run.Output);
        }

        [Fact]
        public void ANewerVersionOnTheLauncherFeedShowsTheUpdateNotice()
        {
            string data = PilotAtTheMenu();
            using var feed = new HttpListener();
            int port = FreePort();
            feed.Prefixes.Add($"http://127.0.0.1:{port}/");
            feed.Start();
            _ = Task.Run(() =>
            {
                while (feed.IsListening)
                {
                    var context = feed.GetContext();
                    // Mac and Linux builds read {version, sha256}; launcher builds the release list.
                    string body = context.Request.Url.AbsolutePath.EndsWith("releases.win.json")
                        ? "{\"Assets\":[{\"Version\":\"9.9.9\",\"Type\":\"Full\"}]}" : "{\"version\":\"9.9.9\",\"sha256\":\"\"}";
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
            File.WriteAllText(Path.Combine(data, "launcher.json"), $"{{\"feedUrl\":\"http://127.0.0.1:{port}/\"}}");
            var run = GameRun.Play(data, "wait 8\nexpect game.update_available\nexpect GAME.UPDATE_NOW\nclick GAME.UPDATE_LATER\n"
                + "wait 0.5\nscreen\n");
            Assert.True(run.Exit == 0, run.ToString());
            Assert.DoesNotContain("game.update_available", run.Output);
        }

        private static int FreePort()
        {
            var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void TheLaunchersLanguageAndJoinLinkReachTheGameAtItsStart()
        {
            string data = PilotAtTheMenu();
            // What a flag's click and a tanktyrant:// argument do in the launcher (LauncherForm, Program.Main).
            var prefs = UserPreferences.Load(SharedFile(data, "settings.txt"));
            prefs.Set(UserPreferences.LanguageKey, "fr");
            prefs.Save();
            JoinLink.WritePending(JoinLink.FromArgs(new[] { "tanktyrant://join/AB3CD5" }).Value, DateTime.UtcNow,
                SharedFile(data, "pending-join.txt"));
            using var server = new ServerRun();
            var run = GameRun.Play(data, "wait 8\nclick MENU.WEBSITE\nclick MENU.PLAY\nwait 1\nclick RESULT.OK\nwait 6\n"
                + "expect streamer.window\nexpect streamer.join_hint\n", server.Url);
            Assert.True(run.Exit == 0, run.ToString());
            Assert.Contains("[OpenURL] https://www.game-site.example/fr/", run.Errors);
            Assert.False(File.Exists(SharedFile(data, "pending-join.txt")));
        }
    }
}
