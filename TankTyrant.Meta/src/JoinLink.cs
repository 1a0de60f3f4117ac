using System;
using System.Globalization;
using System.IO;

namespace TankTyrant.Meta
{
    /// <summary>What a tanktyrant:// URL asks the game to do.</summary>
    public readonly struct JoinRequest : IEquatable<JoinRequest>
    {
        public readonly JoinKind Kind;
        public readonly string Value;

        public JoinRequest(JoinKind kind, string value)
        {
            Kind = kind;
            Value = value;
        }

        /// <summary>The URL form.</summary>
        public string Url => "tanktyrant://" + (Kind == JoinKind.Lobby ? "join/" : "invite/") + Value;

        /// <summary>The web landing URL for the same code.</summary>
        public string WebLink => Kind == JoinKind.Lobby ? StreamerLobby.Link(Value) : StreamerLobby.InviteLink(Value);

        public bool Equals(JoinRequest other) => Kind == other.Kind && Value == other.Value;

        public override bool Equals(object obj) => obj is JoinRequest other && Equals(other);

        /// <summary>
        /// Null Value hashes like an empty string, but Equals still tells null from empty, so the
        /// two only collide in a bucket.
        /// </summary>
        public override int GetHashCode() => ((int)Kind * 397) ^ (Value ?? "").GetHashCode();

        public override string ToString() => Url;
    }

    /// <summary>
    /// Parsing of tanktyrant://join/ZBFHD and tanktyrant://invite/LASTGOON,
    /// plus the pending-join hand-off file.
    /// </summary>
    public static class JoinLink
    {
        public const string Scheme = "tanktyrant";
        public static readonly TimeSpan PendingMaxAge = TimeSpan.FromMinutes(15);

        /// <summary>Parse one URL; null for anything malformed or unknown.</summary>
        public static JoinRequest? ParseUrl(string url)
        {
            // Cheap pre-check: this also runs over every command-line argument,
            // and a 2,000 character argument must not redo the full validation.
            if (url == null || url.Length > 64) return null;
            // The length limit above counts surrounding whitespace before this trim, so a padded
            // valid URL over 64 characters is rejected.
            var u = url.Trim();
            var prefix = Scheme + "://";
            if (!u.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
            u = u.Substring(prefix.Length);
            // One trailing slash is tolerated; with two, the value keeps a slash and fails the
            // code checks.
            if (u.EndsWith("/", StringComparison.Ordinal)) u = u.Substring(0, u.Length - 1);
            var slash = u.IndexOf('/');
            // Zero means an empty verb and -1 means no verb/value split; both are malformed.
            if (slash <= 0) return null;
            var kind = u.Substring(0, slash).ToLowerInvariant(); // verb: case-insensitive
            // Uppercasing before validation makes lower-case codes acceptable and keeps the stored
            // Value canonical for Equals.
            var value = u.Substring(slash + 1).ToUpperInvariant(); // code is uppercase
            if (kind == "join" && StreamerLobby.IsCode(value))
                return new JoinRequest(JoinKind.Lobby, value);
            if (kind == "invite" && StreamerLobby.IsInvite(value))
                return new JoinRequest(JoinKind.Invite, value);
            return null;
        }

        /// <summary>The first join URL among command-line arguments, if any.</summary>
        public static JoinRequest? FromArgs(string[] args)
        {
            if (args == null) return null;
            // Order matters: the first argument that parses wins, and later ones are never looked
            // at.
            foreach (var a in args)
            {
                var req = ParseUrl(a);
                if (req != null) return req;
            }
            return null;
        }

        /// <summary>
        /// Interpret what a viewer typed into the manual box: a join URL, a
        /// lobby code or an invite token.
        /// </summary>
        public static JoinRequest? FromInput(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return null;
            // A full URL is tried first so its verb decides the kind; a bare word then prefers
            // lobby over invite when it could be both.
            var viaUrl = ParseUrl(input);
            if (viaUrl != null) return viaUrl;
            var lobby = StreamerLobby.ParseCode(input);
            if (lobby != null) return new JoinRequest(JoinKind.Lobby, lobby);
            var invite = StreamerLobby.ParseInvite(input);
            return invite == null ? (JoinRequest?)null : new JoinRequest(JoinKind.Invite, invite);
        }

        /// <summary>
        /// Recognise a join URL or a bare lobby code on the clipboard. Nothing
        /// else matches: clipboard text is never treated as a command, and a
        /// bare word must be a plausible code.
        /// </summary>
        public static JoinRequest? FromClipboard(string clipboard)
        {
            // Length is checked before trimming, so long text is refused without scanning it.
            if (string.IsNullOrWhiteSpace(clipboard) || clipboard.Length > 200) return null;
            var text = clipboard.Trim();
            // Multi-line text is refused outright, so a join link pasted within a larger block
            // never matches.
            if (text.IndexOf('\n') >= 0 || text.IndexOf('\r') >= 0) return null;

            // Only tanktyrant://join/CODE or tanktyrant://invite/TOKEN and the
            // matching tanktyrant.example/l/CODE or tanktyrant.example/s/TOKEN
            // pages are recognised. Everything else is clipboard data, not a command.
            if (text.IndexOf(Scheme, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var viaUrl = ParseUrl(text);
                if (viaUrl != null) return viaUrl;
                // Reaching this point means the text mentions the scheme but is not a valid URL;
                // web pages are only checked in that case.
                if (text.IndexOf("tanktyrant.example/l/", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var viaWeb = StreamerLobby.ParseCode(text);
                    if (viaWeb != null) return new JoinRequest(JoinKind.Lobby, viaWeb);
                }
                if (text.IndexOf("tanktyrant.example/s/", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var viaWeb = StreamerLobby.ParseInvite(text);
                    if (viaWeb != null) return new JoinRequest(JoinKind.Invite, viaWeb);
                }
                return null;
            }
            // A bare word longer than 8 characters is never treated as a lobby code, and bare
            // invites are never recognised.
            if (text.Length > 8) return null;
            var bare = StreamerLobby.ParseCode(text);
            // LooksLikeCode is applied as a second filter so ordinary short words do not trigger a
            // join.
            if (bare == null || !StreamerLobby.LooksLikeCode(bare)) return null;
            return new JoinRequest(JoinKind.Lobby, bare);
        }

        /// <summary>Where the pending join is left for the game to find at startup.</summary>
        public static string DefaultPendingPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TankTyrant",
                "pending-join.txt");

        /// <summary>
        /// Record a request. The first line is the URL and the second the UTC
        /// creation time in ticks, so that a stale request can be ignored
        /// later. Storage failures are ignored.
        /// </summary>
        public static void WritePending(JoinRequest request, DateTime nowUtc, string path = null)
        {
            path = path ?? DefaultPendingPath;
            try
            {
                // Creates the folder if needed; throws nothing when it already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Ticks are written culture-invariant so TakePending can parse them with
                // NumberStyles.None.
                File.WriteAllText(path, request.Url + "\n"
                    + nowUtc.Ticks.ToString(CultureInfo.InvariantCulture) + "\n");
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // Storage failure is not worth crashing the client.
            }
        }

        /// <summary>
        /// Take-and-delete: the hand-off is once, so a stale request can never
        /// rejoin someone on a later launch. Old, future-dated and malformed
        /// files are deleted and ignored.
        /// </summary>
        public static JoinRequest? TakePending(DateTime nowUtc, string path = null)
        {
            path = path ?? DefaultPendingPath;
            try
            {
                if (!File.Exists(path)) return null;
                var lines = File.ReadAllLines(path);
                // Deleted before any validation, so a malformed or stale file is consumed and
                // cannot be retried.
                File.Delete(path);
                if (lines.Length < 2
                    || !long.TryParse(lines[1],
                        NumberStyles.None, CultureInfo.InvariantCulture, out long ticks))
                    return null;
                // Ticks beyond DateTime's range throw ArgumentOutOfRangeException, caught below as
                // an ArgumentException.
                var age = nowUtc - new DateTime(ticks, DateTimeKind.Utc);
                // Negative and overlong ages are both rejected.
                if (age < TimeSpan.Zero || age > PendingMaxAge) return null;
                // The URL is revalidated here; the file content is not taken on trust even when
                // fresh.
                return ParseUrl(lines[0]);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                || e is ArgumentException)
            {
                return null;
            }
        }
    }
}
