using System;
using System.Globalization;
using System.IO;

namespace TankTyrant.Meta
{
    /// What a `tanktyrant://join/<code>` (or `tanktyrant://invite/<token>`)
    /// link asks for. `Url` is the canonical scheme form; `WebLink` is the
    /// website fallback (the landing page), never the scheme itself.
    public readonly struct JoinRequest : System.IEquatable<JoinRequest>
    {
        public readonly JoinKind Kind;
        public readonly string Value; // normalized code or invite token

        public JoinRequest(JoinKind kind, string value)
        {
            Kind = kind;
            Value = value;
        }

        public string Url => JoinLink.Scheme + "://" + (Kind == JoinKind.Lobby ? "join/" : "invite/") + Value;
        /// <summary>
        /// Null when Value fails validation, since Link and InviteLink return null for an invalid
        /// code or token.
        /// </summary>
        public string WebLink => Kind == JoinKind.Lobby
            ? StreamerLobby.Link(Value)
            : StreamerLobby.InviteLink(Value);

        public bool Equals(JoinRequest other) => Kind == other.Kind && Value == other.Value;
        public override bool Equals(object obj) => obj is JoinRequest other && Equals(other);
        /// <summary>
        /// A null Value hashes as the empty string, so a default struct does not throw here.
        /// </summary>
        public override int GetHashCode() => ((int)Kind * 397) ^ (Value ?? "").GetHashCode();
        public override string ToString() => Url;
    }

    /// Parsing of the `tanktyrant://` entry points (deep link, protocol
    /// argument, copied link) and the pending-join drop file used when a
    /// link cannot be handed over directly.
    public static class JoinLink
    {
        public const string Scheme = "tanktyrant";

        /// Queued links older than this are discarded rather than surprising
        /// the user with an hours-old join.
        public static readonly System.TimeSpan PendingMaxAge = System.TimeSpan.FromMinutes(15);

        /// Accepts exactly `tanktyrant://join/<code>` and
        /// `tanktyrant://invite/<token>` (prefix case-insensitive), nothing
        /// else — this string may arrive from a stranger's link. Extra path
        /// segments, query or fragment are rejected. The code goes through
        /// StreamerLobby validation.
        public static JoinRequest? ParseUrl(string url)
        {
            if (url == null || url.Length > 64) return null;
            string trimmed = url.Trim();
            const string prefix = Scheme + "://";
            if (!trimmed.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase)) return null;
            string rest = trimmed.Substring(prefix.Length);
            // Only one trailing slash is dropped. With "join/AB3CD5//" the value keeps a '/' and
            // fails validation.
            if (rest.EndsWith("/")) rest = rest.Substring(0, rest.Length - 1);
            int slash = rest.IndexOf('/');
            if (slash <= 0) return null;
            string verb = rest.Substring(0, slash).ToLowerInvariant();
            // Uppercased so that lowercase codes still match the alphabet. Any further '/' stays
            // in the value and fails IsCode or IsInvite.
            string value = rest.Substring(slash + 1).ToUpperInvariant();
            if (verb == "join" && StreamerLobby.IsCode(value))
                return new JoinRequest(JoinKind.Lobby, value);
            if (verb == "invite" && StreamerLobby.IsInvite(value))
                return new JoinRequest(JoinKind.Invite, value);
            return null;
        }

        /// First join link in the launcher's command line, if any (protocol
        /// activation hands the URL over as an argument).
        public static JoinRequest? FromArgs(string[] args)
        {
            if (args == null) return null;
            foreach (string arg in args)
            {
                // The first argument that parses wins, and the rest are ignored.
                JoinRequest? hit = ParseUrl(arg);
                if (hit != null) return hit;
            }
            return null;
        }

        /// Generous parsing of typed/pasted input: scheme URLs, web links, or
        /// a bare lobby code. Null when the input is not recognizably one of
        /// those.
        public static JoinRequest? FromInput(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return null;
            // The scheme URL is tried first, then a lobby code, then an invite token. Their
            // lengths differ (6 vs 12), so one input never satisfies both.
            JoinRequest? url = ParseUrl(input);
            if (url != null) return url;
            string code = StreamerLobby.ParseCode(input);
            if (code != null) return new JoinRequest(JoinKind.Lobby, code);
            string token = StreamerLobby.ParseInvite(input);
            return token != null ? new JoinRequest(JoinKind.Invite, token) : null;
        }

        /// Clipboard offer. Deliberately cautious: it must be an unambiguous
        /// invitation, not just anything that looks code-like.
        /// - a `tanktyrant://` URL (parsed like the launch argument), or
        /// - a lobbylink.example/l/ or /s/ landing link copied on its own, or
        /// - a single bare 6-char code with at least one digit and one letter.
        public static JoinRequest? FromClipboard(string clipboard)
        {
            // The 200-character cap and the single-line rule keep ordinary copied text from being
            // offered as an invitation.
            if (string.IsNullOrWhiteSpace(clipboard) || clipboard.Length > 200) return null;
            string trimmed = clipboard.Trim();
            if (trimmed.IndexOf('\n') >= 0 || trimmed.IndexOf('\r') >= 0) return null;
            // Text that mentions the scheme name or the landing site always returns from this
            // block and never reaches the bare-code check below.
            if (trimmed.IndexOf(Scheme, System.StringComparison.OrdinalIgnoreCase) >= 0
                || trimmed.IndexOf("lobbylink.example/", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                JoinRequest? url = ParseUrl(trimmed);
                if (url != null) return url;
                // Web landing link copied on its own.
                if (trimmed.IndexOf("lobbylink.example/l/", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string fromLink = StreamerLobby.ParseCode(trimmed);
                    if (fromLink != null) return new JoinRequest(JoinKind.Lobby, fromLink);
                }
                if (trimmed.IndexOf("lobbylink.example/s/", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string invite = StreamerLobby.ParseInvite(trimmed);
                    if (invite != null) return new JoinRequest(JoinKind.Invite, invite);
                }
                return null;
            }
            // Allows the 6-character code plus up to two separators, such as "AB3-CD5" or "AB3
            // CD5".
            if (trimmed.Length > StreamerLobby.CodeLength + 2) return null;
            string bare = StreamerLobby.ParseCode(trimmed);
            // LooksLikeCode rejects all-letter words with no digit and all-digit strings with no
            // letter.
            return bare != null && StreamerLobby.LooksLikeCode(bare)
                ? new JoinRequest(JoinKind.Lobby, bare) : null;
        }

        public static string DefaultPendingPath => Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData,
                System.Environment.SpecialFolderOption.DoNotVerify),
            "TankTyrant", "pending-join.txt");

        /// Drop a join for the game to take at its start. File format: the
        /// URL, a newline, the UTC ticks.
        public static void WritePending(JoinRequest request, System.DateTime nowUtc, string path = null)
        {
            if (path == null) path = DefaultPendingPath;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The file holds the URL on one line and the UTC ticks on the next. Write failures
                // are ignored, so the join is simply not queued.
                File.WriteAllText(path, request.Url + "\n" + nowUtc.Ticks.ToString(CultureInfo.InvariantCulture) + "\n");
            }
            catch (System.Exception ex) when (ex is IOException || ex is System.UnauthorizedAccessException) { }
        }

        /// Consume the pending join if present and still fresh.
        public static JoinRequest? TakePending(System.DateTime nowUtc, string path = null)
        {
            if (path == null) path = DefaultPendingPath;
            try
            {
                if (!File.Exists(path)) return null;
                string[] lines = File.ReadAllLines(path);
                // Deleted before validation, so a stale or malformed file is consumed once and
                // never retried.
                File.Delete(path);
                // NumberStyles.None accepts digits only, with no sign or whitespace.
                if (lines.Length < 2 || !long.TryParse(lines[1], NumberStyles.None, CultureInfo.InvariantCulture, out long ticks))
                    return null;
                // Ticks beyond DateTime's range throw ArgumentOutOfRangeException, which is an
                // ArgumentException and is caught below.
                System.TimeSpan age = nowUtc - new System.DateTime(ticks, System.DateTimeKind.Utc);
                // A negative age (file dated ahead of now) is rejected, just like one older than
                // 15 minutes.
                if (age < System.TimeSpan.Zero || age > PendingMaxAge) return null;
                // The stored line goes through the same strict parse as a launch argument.
                return ParseUrl(lines[0]);
            }
            catch (System.Exception ex) when (ex is IOException || ex is System.UnauthorizedAccessException || ex is System.ArgumentException) { return null; }
        }
    }
}
