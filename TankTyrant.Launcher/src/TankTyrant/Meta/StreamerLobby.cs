using System.Text;

namespace TankTyrant.Meta
{
    public static class StreamerLobby
    {
        /// Alphabet mirrored from the server: no 0/1 and no I/O/L, uppercase
        /// only — codes are case-insensitive and forgiving when shared.
        public const string Letters = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";
        /// <summary>
        /// With the 31-character alphabet this gives 31^6 = 887,503,681 possible codes.
        /// </summary>
        public const int CodeLength = 6;
        /// Human-shareable landing link.
        public const string LinkPrefix = "https://lobbylink.example/l/";
        /// <summary>
        /// Twice the code length, so no text is accepted as both a code and an invite.
        /// </summary>
        public const int InviteLength = 12;
        public const string InvitePrefix = "https://lobbylink.example/s/";

        /// <summary>
        /// PvP team sizes run from 2 to 8. With exactly 2 × team size players, that gives 4 to 16
        /// players.
        /// </summary>
        public const int MinTeamSize = 2;
        public const int MaxTeamSize = 8;
        /// Mayhem (every player for themselves, teams fixed at 1) ranges from
        /// 2 up to this.
        public const int MaxMayhemPlayers = 100;
        public const int MinMayhemPlayers = 2;
        /// Mega: solo free-for-all with no team format.
        public const int MaxMegaPlayers = 1000;
        /// Matchmaking floor: the lobby may start once at least this many are
        /// in.
        public const int MinPlayersToStart = 4;
        public const int MaxHelpers = 2;
        /// Admin cap per lobby.
        public const int MaxQueue = 500;
        /// The admin may pick any queue limit up to the mode's maximum.
        public static int MaxQueueFor(StreamerLobbyKind kind)
        {
            // Mega's queue may reach its 1000-player cap. Every other kind is capped at 500.
            return kind == StreamerLobbyKind.Mega ? MaxMegaPlayers : MaxQueue;
        }

        /// True for the free-for-all kinds by their wire name.
        public static bool IsMayhemKind(string kind) => kind == "mayhem" || kind == "mega";

        /// <summary>
        /// Checks exact length and alphabet only, with no trimming, separators or case folding, so
        /// callers must uppercase first.
        /// </summary>
        public static bool IsCode(string code) => IsOf(code, CodeLength);
        public static bool IsInvite(string token) => IsOf(token, InviteLength);

        /// Heuristic for manually entered codes: at least one digit AND at
        /// least one letter, so real words ("ARMORS", "CANCEL", "AMULET")
        /// fail the digit test and count as not-a-code.
        public static bool LooksLikeCode(string code)
        {
            if (!IsCode(code)) return false;
            bool hasDigit = false, hasLetter = false;
            foreach (char c in code)
            {
                // The alphabet has no 0 or 1, so '2'..'9' covers every digit. After IsCode, any
                // other character is a letter.
                if (c >= '2' && c <= '9') hasDigit = true;
                else hasLetter = true;
            }
            return hasDigit && hasLetter;
        }

        /// Code from free text: a landing URL, just the code, or the code
        /// with spaces/dashes. Null when nothing valid is found.
        public static string ParseCode(string input)
        {
            return Parse(input, "lobbylink.example/l/", CodeLength);
        }

        /// Party-invite token from free text: a landing URL or just the
        /// token, like ParseCode. Same alphabet, twice as long.
        public static string ParseInvite(string input)
        {
            return Parse(input, "lobbylink.example/s/", InviteLength);
        }

        public static string Link(string code)
        {
            // Returns null for an invalid code instead of building a broken link.
            return IsCode(code) ? LinkPrefix + code : null;
        }

        public static string InviteLink(string token)
        {
            return IsInvite(token) ? InvitePrefix + token : null;
        }

        /// Capacity: 2 × team size for PvP, otherwise the mode's maximum.
        public static int MaxPlayers(StreamerLobbyKind kind, int teamSize)
        {
            if (kind == StreamerLobbyKind.Mega) return MaxMegaPlayers;
            // teamSize is ignored for the free-for-all kinds. PvP with team size 5 gives 10.
            return kind == StreamerLobbyKind.Mayhem ? MaxMayhemPlayers : 2 * teamSize;
        }

        /// PvP: team size 2..8 and exactly 2 × team size players. Mayhem and
        /// Mega: team size 1 and from 2 up to MaxMayhemPlayers or
        /// MaxMegaPlayers.
        public static bool IsValidSize(StreamerLobbyKind kind, int teamSize, int maxPlayers)
        {
            if (kind == StreamerLobbyKind.Pvp)
                return teamSize >= MinTeamSize && teamSize <= MaxTeamSize && maxPlayers == 2 * teamSize;
            // Free-for-all requires team size 1. The literal 2 matches MinMayhemPlayers and
            // applies to Mega too.
            return teamSize == 1 && maxPlayers >= 2
                   && maxPlayers <= (kind == StreamerLobbyKind.Mega ? MaxMegaPlayers : MaxMayhemPlayers);
        }

        /// Wire name as the lobby API expects it.
        public static string PlatformName(StreamPlatform platform) => platform switch
        {
            StreamPlatform.Twitch => "twitch",
            StreamPlatform.YouTube => "youtube",
            _ => "kick"
        };

        public static bool TryParsePlatform(string name, out StreamPlatform platform)
        {
            // Trimmed and case-folded. On failure the out value is still set to the first enum
            // member.
            switch ((name ?? "").Trim().ToLowerInvariant())
            {
                case "twitch": platform = StreamPlatform.Twitch; return true;
                case "youtube": platform = StreamPlatform.YouTube; return true;
                case "kick": platform = StreamPlatform.Kick; return true;
                default: platform = StreamPlatform.Twitch; return false;
            }
        }

        /// Lobby kind by its wire name.
        public static string KindName(StreamerLobbyKind kind) => kind switch
        {
            StreamerLobbyKind.Mayhem => "mayhem",
            StreamerLobbyKind.Mega => "mega",
            _ => "pvp"
        };

        public static bool TryParseKind(string name, out StreamerLobbyKind kind)
        {
            // Same rules as TryParsePlatform. An unknown name returns false with kind set to Pvp.
            switch ((name ?? "").Trim().ToLowerInvariant())
            {
                case "pvp": kind = StreamerLobbyKind.Pvp; return true;
                case "mayhem": kind = StreamerLobbyKind.Mayhem; return true;
                case "mega": kind = StreamerLobbyKind.Mega; return true;
                default: kind = StreamerLobbyKind.Pvp; return false;
            }
        }

        /// Shared by codes (6 chars) and invite tokens (12 chars).
        private static bool IsOf(string text, int length)
        {
            if (text == null || text.Length != length) return false;
            foreach (char c in text)
            {
                if (Letters.IndexOf(c) < 0) return false;
            }
            return true;
        }

        /// Shared by ParseCode and ParseInvite: optional landing-URL prefix
        /// (only the ID up to the next '/', '?' or '#' is read), then the ID
        /// of exactly the given length from the alphabet, optionally typed
        /// with spaces/dashes ("ABC DEF", "ABC-DEF").
        private static string Parse(string input, string path, int length)
        {
            if (input == null) return null;
            string s = input.Trim();
            // Case-insensitive search for the landing path anywhere in the text.
            int at = s.IndexOf(path, System.StringComparison.OrdinalIgnoreCase);
            if (at >= 0)
            {
                string host = s.Substring(0, at);
                if (host.Length > 0 && host != "www." && host != "http://" && host != "https://"
                    && host != "http://www." && host != "https://www.") return null;
                s = s.Substring(at + path.Length);
                // Reading stops at a path, query or fragment character, so ".../l/AB3CD5?ref=x"
                // yields "AB3CD5".
                int end = s.IndexOfAny(new[] { '/', '?', '#' });
                if (end >= 0) s = s.Substring(0, end);
            }
            // Bounds the scan at 4 × length characters: 24 for a code and 48 for a token,
            // separators included.
            if (s.Length > 4 * length) return null;
            var core = new StringBuilder(length);
            foreach (char raw in s)
            {
                // Spaces and dashes are ignored anywhere, so "ab3-cd5" gives "AB3CD5".
                if (raw == ' ' || raw == '-') continue;
                char c = char.ToUpperInvariant(raw);
                // A character outside the alphabet, or one beyond the required length, rejects the
                // whole input instead of truncating it.
                if (Letters.IndexOf(c) < 0 || core.Length == length) return null;
                core.Append(c);
            }
            return core.Length == length ? core.ToString() : null;
        }
    }
}
