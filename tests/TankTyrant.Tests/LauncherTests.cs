using System;
using System.IO;
using TankTyrant.Localization;
using TankTyrant.Meta;
using Xunit;

namespace TankTyrant.Tests
{
    /// <summary>The launcher's rules: the language it saves for the game, and the join link it hands over.</summary>
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps the tests' files apart.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "tt-launcher-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Tests that write nothing leave no folder, hence the check.
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        [Fact]
        public void Flag_click_saves_the_language_that_the_game_resolves_at_its_start()
        {
            // What a flag's click does (LauncherForm), then what GameText reads from the same file.
            string path = Path.Combine(_dir, "TankTyrant", "settings.txt");
            var prefs = UserPreferences.Load(path);
            prefs.Set(UserPreferences.LanguageKey, "ja");
            prefs.Save();
            // The saved "ja" wins over the system's "de".
            Assert.Equal("ja", LocalizationTable.Resolve(UserPreferences.Load(path).Get("language"), "de"));
        }

        [Theory]
        [InlineData("fr", "de", "fr")]
        [InlineData(null, "de", "de")]
        [InlineData("xx", "pt", "en")]
        public void Language_is_the_saved_one_else_the_system_one_else_english(string saved, string system, string expected)
        {
            // Third case: neither the saved "xx" nor the system's "pt" is taken, so the result is
            // "en".
            Assert.Equal(expected, LocalizationTable.Resolve(saved, system));
        }

        [Fact]
        public void Settings_lines_split_at_the_first_equals_and_a_missing_file_gives_the_fallback()
        {
            Directory.CreateDirectory(_dir);
            string path = Path.Combine(_dir, "settings.txt");
            // " language = nl " reads as "nl" with the spaces trimmed, and "feed=a=b" keeps "a=b"
            // because only the first equals splits.
            File.WriteAllText(path, " language = nl \nno key here\n=orphan\nfeed=a=b\n");
            var prefs = UserPreferences.Load(path);
            Assert.Equal("nl", prefs.Get("language"));
            Assert.Equal("a=b", prefs.Get("feed"));
            Assert.Null(prefs.Get("no key here"));
            Assert.Equal("none", UserPreferences.Load(Path.Combine(_dir, "missing.txt")).Get("language", "none"));
        }

        /// <summary>
        /// Scheme and kind may be any case and the code comes back uppercased, with a trailing
        /// slash accepted; an extra segment, the code AB3CD0, a six-character invite code and any
        /// other scheme give null.
        /// </summary>
        [Theory]
        [InlineData("TANKTYRANT://Join/ab3cd5/", "tanktyrant://join/AB3CD5")]
        [InlineData("tanktyrant://invite/AB3CD5EF7GH8", "tanktyrant://invite/AB3CD5EF7GH8")]
        [InlineData("tanktyrant://join/AB3CD5/x", null)]
        [InlineData("tanktyrant://join/AB3CD0", null)]
        [InlineData("tanktyrant://invite/AB3CD5", null)]
        [InlineData("https://lobbylink.example/l/AB3CD5", null)]
        public void Only_exact_scheme_links_with_valid_codes_parse(string url, string expected)
        {
            Assert.Equal(expected, JoinLink.ParseUrl(url)?.Url);
        }

        [Fact]
        public void First_valid_argument_wins_and_a_copied_landing_link_is_offered()
        {
            var args = new[] { "-language", "fr", "tanktyrant://join/OOPS", "tanktyrant://join/zz9zz9", "tanktyrant://join/AB3CD5" };
            // "OOPS" fails, so "zz9zz9" is the first valid argument and comes back as "ZZ9ZZ9";
            // the later AB3CD5 is ignored.
            Assert.Equal("ZZ9ZZ9", JoinLink.FromArgs(args)?.Value);
            Assert.Equal("AB3CD5", JoinLink.FromClipboard(StreamerLobby.Link("AB3CD5"))?.Value);
            Assert.Equal(JoinKind.Invite, JoinLink.FromClipboard(StreamerLobby.InviteLink("AB3CD5EF7GH8"))?.Kind);
            Assert.Null(JoinLink.FromClipboard("CANCEL"));
        }

        [Fact]
        public void Launcher_link_reaches_the_game_once_through_the_pending_file_while_fresh()
        {
            // Program.Main writes the link; GameApp.InitStreamers takes it.
            string path = Path.Combine(_dir, "pending-join.txt");
            // A fixed time makes each age exact.
            var at = new DateTime(2030, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            JoinRequest link = JoinLink.FromArgs(new[] { "tanktyrant://join/ab3cd5" }).Value;
            JoinLink.WritePending(link, at, path);
            // Exactly PendingMaxAge old is still taken, and taking it uses it up, so the next take
            // gets null.
            Assert.Equal(link, JoinLink.TakePending(at + JoinLink.PendingMaxAge, path));
            Assert.Null(JoinLink.TakePending(at, path));
            JoinLink.WritePending(link, at, path);
            Assert.Null(JoinLink.TakePending(at + JoinLink.PendingMaxAge + TimeSpan.FromSeconds(1), path));
            JoinLink.WritePending(link, at, path);
            // A time before the write also gives null.
            Assert.Null(JoinLink.TakePending(at - TimeSpan.FromSeconds(1), path));
        }
    }
}
