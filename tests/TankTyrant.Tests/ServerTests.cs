using System.IO;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

namespace TankTyrant.Tests
{
    /// <summary>The jobs the game does through its server, played in the player against the server's stand-in.</summary>
    public partial class ServerTests : IClassFixture<ServerRun>
    {
        /// <summary>
        /// A new pilot of that name, registered by its pilot card; its first match is deserted and the
        /// hub's alpha welcome card put away (the day's chests open behind it), so later runs start at the title's menu.
        /// </summary>
        private const string NewPilot = "wait 10\nclickat 920 146\ntype {0}\nclick create.gamer\nwait 1\nclick CREATE.START\nwait 3\n"
            + "key Escape\nwait 1\nclick DESERT.BUTTON\nclick DESERT.YES\nwait 3\nclick RESULT.TO_OVERVIEW\nwait 2\nclick WELCOME.GO\nwait 1\n";

        /// <summary>From the title's menu to the clan page.</summary>
        private const string ToTheClan = "wait 10\nclick MENU.PLAY\nwait 2\nclick NAV.CLAN\nwait 2\n";

        private readonly ServerRun _server;

        public ServerTests(ServerRun server) => _server = server;

        private string Pilot(string name)
        {
            string data = GameRun.NewData();
            Play(data, string.Format(NewPilot, name));
            return data;
        }

        private GameRun.Result Play(string data, string script, params string[] switches)
        {
            var run = GameRun.Play(data, script, _server.Url, switches);
            Assert.True(run.Exit == 0, run.ToString());
            return run;
        }

        private static JsonNode Profile(string data) => JsonNode.Parse(GameRun.Profile(data));

        /// <summary>
        /// Sets saved fields as a pilot further along has them. The raised cloud version makes the next
        /// start send this copy up instead of taking the server's.
        /// </summary>
        private static void Further(string data, params (string Field, JsonNode Value)[] fields)
            => GameRun.Further(data, [.. fields, ("CloudVersion", 1000)]);

        /// <summary>A pilot with that many PvE points who founded a clan (after earning its price).</summary>
        private string ClanFounder(string name, int points, string clan, string tag)
        {
            string data = Pilot(name);
            Further(data, ("Credits", 150000), ("PvERankPoints", points));
            Play(data, ToTheClan + "clickat 220 197\ntype " + clan + "\nclickat 520 197\ntype " + tag
                + "\nclick CLAN.CREATE_COST\nhold Return 1\nwait 2\nexpect [" + tag + "]\n");
            return data;
        }

        [Fact]
        public void ATakenNameIsRefusedOnThePilotCardAndAnotherOneRegisters()
        {
            Pilot("Rook");
            string data = GameRun.NewData();
            Play(data, "wait 10\nclickat 920 146\ntype rook\nclick create.gamer\nwait 1\nclick CREATE.START\nwait 2\n"
                + "expect clan.error.name_taken\nclickat 920 146\ntype ie\nclick CREATE.START\nwait 3\n");

            var profile = Profile(data);
            Assert.Equal("rookie", (string)profile["PlayerName"]);
            Assert.False(string.IsNullOrEmpty((string)profile["ServerSecret"]));
        }

        [Fact]
        public void ALinkCodeBringsThePilotsCloudProgressToANewDeviceWhichSignsTheOtherOut()
        {
            string first = Pilot("Wren");
            var shown = Play(first, "wait 10\nclick MENU.SETTINGS\nwait 2\nclick SETTINGS.TAB.GE\nwait 1\n"
                + "click SETTINGS.DEVICES_MAKE_CODE\nwait 2\nscreen\n");
            string code = Regex.Match(shown.Output, @"\s([A-Z0-9]{4}-[A-Z0-9]{4})\s*$", RegexOptions.Multiline).Groups[1].Value;

            string second = GameRun.NewData();
            Play(second, "wait 10\nclick LINK.HAVE_PILOT_BUTTON\nwait 1\nclickat 456 381\ntype " + code
                + "\nclick LINK.JOIN\nwait 3\nexpect link.ok\nexpect Wren\n");
            var mine = Profile(first);
            var linked = Profile(second);
            Assert.Equal((string)mine["ServerPlayerId"], (string)linked["ServerPlayerId"]);
            Assert.Equal((int)mine["MatchesPlayed"], (int)linked["MatchesPlayed"]);
            Assert.True((int)linked["MatchesPlayed"] > 0);

            Play(second, "wait 10\nclick MENU.SETTINGS\nwait 2\nclick SETTINGS.TAB.GE\nwait 2\nclick SETTINGS.DEVICES_SIGN_OUT\nwait 2\n"
                + "expect settings.devices_signed_out\n");
            // The first device's key no longer counts: it forgets the account and asks for a name.
            Play(first, "wait 10\nclick MENU.PLAY\nwait 3\nexpect clan.name_rejected\n");
            Assert.True(string.IsNullOrEmpty((string)Profile(first)["ServerSecret"]));
        }

        [Fact]
        public void PilotsFindEachOtherRefuseAndAcceptRequestsChatAndUnfriend()
        {
            // Past the tour (as Onboarding.Skip leaves a pilot), the hub has room for the chat.
            string pike = Pilot("Pike"), quill = Pilot("Quill");
            foreach (string data in new[] { pike, quill }) Further(data, ("OnboardingState", 2), ("HintsOff", true));
            const string find = "click SOCIAL.TAB_ADD\nwait 1\nclickat 1000 322\ntype {0}\nclick SOCIAL.SEAR\nwait 2\nclick SOCIAL.ADD\nwait 2\n"
                + "expect social.status_outgoing\n";

            Play(quill, "wait 10\nclick MENU.PLAY\nwait 2\n" + string.Format(find, "Pik"));
            Play(pike, "wait 10\nclick MENU.PLAY\nwait 2\nclick SOCIAL.TAB_RE\nwait 1\nexpect Quill\nclick SOCIAL.…\nwait 2\n"
                + "expect social.no_requests\n" + string.Format(find, "Quil"));
            Play(quill, "wait 10\nclick MENU.PLAY\nwait 2\nclick SOCIAL.TAB_RE\nwait 1\nclick SOCIAL.ACCE\nwait 2\nclick SOCIAL.TAB_FR\n"
                + "wait 1\nclick CHAT.\nwait 2\nclickat 600 746\ntype Hi Pike\nkey Return\nwait 2\nexpect Quill  Hi Pike\n");
            Play(pike, "wait 10\nclick MENU.PLAY\nwait 2\nexpect Quill  ● 1\nclick CHAT.\nwait 2\nexpect Quill  Hi Pike\n"
                + "click ⋯\nwait 1\nclickat 1193 296\nwait 2\nexpect social.no_friends\n");
        }

        [Fact]
        public void APilotsCardShowsTheirClanAndTheirReportedPoints()
        {
            ClanFounder("Sable", 2468, "Sable Guard", "SBL");
            Play(Pilot("Tern"), "wait 10\nclick MENU.PLAY\nwait 2\nclick NAV.LEADERBOARD\nwait 2\nclick Sable\nwait 2\n"
                + "expect [SBL] Sable Guard\nexpect card.pilot_number\nexpect 2,468 · card.matches\n");
        }

        [Fact]
        public void TheBoardsRankPilotsByTheirReportedPointsAndListTheClans()
        {
            ClanFounder("Umber", 4321, "Umber Host", "UMB");
            Play(Pilot("Vole"), "wait 10\nclick MENU.PLAY\nwait 2\nclick NAV.LEADERBOARD\nwait 2\nexpect Umber\nexpect 4,321\nexpect Vole\n"
                + "click BOARD.CLANS\nwait 2\nexpect Umber Host  [UMB]\n");
        }

        [Fact]
        public void AClanIsFoundedFlaggedJoinedByRequestAndByInvitationItsFounderPromotesAndKicksAndItsRenameWantsTyrium()
        {
            string lark = ClanFounder("Lark", 0, "Owl Riders", "OWL");
            string mink = Pilot("Mink"), newt = Pilot("Newt");
            string flag = (string)Profile(lark)["ClanFlag"];
            Play(lark, ToTheClan + "click CLAN.FLAG_DESIGN\nwait 1\nclickat 713 540\nclickat 640 330\nclick CLAN.FLAG_SAVE\nwait 2\n"
                + "click CLAN.TAB.INVITE\nwait 1\nclickat 500 339\ntype " + (string)Profile(newt)["FriendCode"]
                + "\nclick CLAN.INVITE_SEND\nwait 2\nexpect clan.invite_sent\n");
            Assert.NotEqual(flag, (string)Profile(lark)["ClanFlag"]);

            Play(mink, ToTheClan + "clickat 200 287\ntype Owl\nclick CLAN.SEARCH\nwait 2\nexpect Owl Riders  [OWL]\nclick CLAN.ASK_JOIN\nwait 2\n"
                + "expect CLAN.REQUESTED\n");
            Play(newt, ToTheClan + "expect clan.invites_title\nclick CLAN.INVITE_ACCEPT\nwait 2\nexpect Owl Riders  [OWL]\n");
            // Accepting the request fills the member list; the rename costs Tyrium this pilot lacks, so the
            // Tyrium window opens instead; without Steam it says that packs are sold through the platform.
            Play(lark, ToTheClan + "click CLAN.TAB.REQUESTS\nwait 2\nclick CLAN.REQUEST_ACCEPT\nwait 2\nclick CLAN.TAB.MEMBERS\nwait 1\n"
                + "expect Mink\nexpect Newt\nclickat 700 198\ntype Owl Raiders\nclick CLAN.RENAME\nhold Return 1\nwait 1\n"
                + "expect TYRIUM.COMING_SOON\nexpect tyrium.platform_only\n");
            Play(mink, ToTheClan + "expect clan.role.0\n");
            Assert.Equal("OWL", (string)Profile(mink)["ClanTag"]);
            Assert.Equal("Owl Riders", (string)Profile(newt)["Clan"]);

            // The member rows' role and kick buttons need a wide display (an ultrawide screen's): there the
            // founder makes Newt (the first row) an officer, and kicks Mink after the confirmation.
            Play(lark, ToTheClan + "click CLAN.TAB.MEMBERS\nwait 1\nclickat 620 392\nwait 2\nclickat 756 422\nwait 1\nclickat 679 422\nwait 2\nexpect Newt\n", "--screen", "1920x800");
            Play(newt, ToTheClan + "expect clan.role.1\n");
            Play(mink, ToTheClan);
            Assert.True(string.IsNullOrEmpty((string)Profile(mink)["ClanTag"]));
        }
    }
}
