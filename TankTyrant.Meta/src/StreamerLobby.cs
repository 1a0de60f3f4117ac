using System;
using System.Text;

namespace TankTyrant.Meta
{
    /// <summary>
    /// The streamer lobby's own vocabulary, shared by the server and the clients: the letters a
    /// viewer reads aloud, the link that carries a code, the sizes a lobby may have and the names
    /// of platforms and kinds.
    /// </summary>
    ///
    /// <remarks>
    /// A code is six characters off 31. The read-aloud traps are trimmed rather than the letters:
    /// there is no O to hear as 0 and no I or L to hear as 1, and neither 0 nor 1 is used.
    /// Capital letters only — the streamer announces these.
    /// </remarks>
    public static class StreamerLobby
    {
        /// <summary>The characters of a code: 0, 1, I, L and O removed.</summary>
        public const string Letters = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";

        public const int CodeLength = 6;

        /// <summary>Where the link form of a code goes.</summary>
        public const string LinkPrefix = "https://lobby.example/l/";

        /// <summary>The length of an invitation token, off the same letters as a code. Not the code:
        /// anyone may read that aloud.</summary>
        public const int InviteLength = 12;

        /// <summary>Where the link form of an invitation goes, on the same site as a code.</summary>
        public const string InvitePrefix = "https://lobby.example/s/";

        /// <summary>The team sizes offered at the lobby.</summary>
        public const int MinTeamSize = 2;
        public const int MaxTeamSize = 8;

        /// <summary>The most players a mayhem fight holds.</summary>
        public const int MaxMayhemPlayers = 100;
        /// <summary>The fewest players a mayhem fight holds.</summary>
        public const int MinMayhemPlayers = 2;
        public const int MaxMegaPlayers = 1000;

        /// <summary>What a pvp match needs at the start.</summary>
        public const int MinPlayersToStart = 4;

        /// <summary>Board helpers allowed.</summary>
        public const int MaxHelpers = 2;

        /// <summary>More than this standing and the queue is closed rather than allowed to grow
        /// without end — a chat with 10 000 people in it is exactly the input this has to survive.</summary>
        public const int MaxQueue = 500;

        /// <summary>How many a queue may hold for a room of that kind: a mega's queue is as large as
        /// the room.</summary>
        public static int MaxQueueFor(StreamerLobbyKind kind) => kind switch
        {
            StreamerLobbyKind.Mega => MaxMegaPlayers,
            _ => MaxQueue,
        };

        /// <summary>Whether a stored kind name is one of the everyone-in-one-battle forms, mayhem or
        /// mega. Anything else is pvp.</summary>
        public static bool IsMayhemKind(string kind) => kind == "mayhem" || kind == "mega";

        /// <summary>Is this a well-formed code at all? Not whether it is open.</summary>
        public static bool IsCode(string code) => IsOf(code, CodeLength);

        /// <summary>A well-formed invitation token.</summary>
        public static bool IsInvite(string token) => IsOf(token, InviteLength);

        /// <summary>Plausibly a code rather than a mistake: a well-formed code with both digits and
        /// letters in it.</summary>
        public static bool LooksLikeCode(string code)
        {
            if (!IsCode(code)) return false;
            bool digit = false, letter = false;
            // The code has already passed IsCode, so every character is a digit from 2 to 9 or a
            // capital letter.
            foreach (char c in code) { if (c <= '9') digit = true; else letter = true; }
            return digit && letter;
        }

        /// <summary>A code out of what somebody typed: the bare six characters, or
        /// <see cref="LinkPrefix">the site link</see> with or without its scheme. Spaces and dashes are
        /// skipped and case is ignored, but nothing is stripped from anything longer, because a
        /// sentence that is not a code must not turn into one.</summary>
        public static string ParseCode(string input)
        {
            return Parse(input, "lobby.example/l/", CodeLength);
        }

        /// <summary>As <see cref="ParseCode"/>, for an invitation: the
        /// <see cref="InvitePrefix">site link</see> or the bare token.</summary>
        public static string ParseInvite(string input)
        {
            return Parse(input, "lobby.example/s/", InviteLength);
        }

        private static bool IsOf(string text, int length)
        {
            if (text == null || text.Length != length) return false;
            foreach (var c in text)
                if (Letters.IndexOf(c) < 0) return false;
            return true;
        }

        private static string Parse(string input, string path, int length)
        {
            if (input == null) return null;
            var text = input.Trim();
            int at = text.IndexOf(path, StringComparison.OrdinalIgnoreCase);
            if (at >= 0)
            {
                // Only the link's own prefix may precede it; anything else is somebody's
                // sentence, and a code in somebody's sentence is not a code the streamer meant.
                var before = text.Substring(0, at);
                if (before.Length > 0 && before != "www." && before != "http://" && before != "https://"
                    && before != "http://www." && before != "https://www.") return null;
                text = text.Substring(at + path.Length);
                // Anything after the code, a path, query or fragment, is dropped.
                int cut = text.IndexOfAny(new[] { '/', '?', '#' });
                if (cut >= 0) text = text.Substring(0, cut);
            }
            // Input far longer than a code is refused before any scan.
            if (text.Length > 4 * length) return null;
            var sb = new StringBuilder(length);
            foreach (var c in text)
            {
                if (c == ' ' || c == '-') continue;          // read-aloud puts a space where a link had none
                char u = char.ToUpperInvariant(c);
                // A letter that cannot appear in a code fails the whole parse: the words around
                // a code are routinely made of other letters.
                if (Letters.IndexOf(u) < 0) return null;
                // One character over the length fails rather than truncating, so "ABC234X" is not
                // read as "ABC234".
                if (sb.Length == length) return null;
                sb.Append(u);
            }
            // Too short is refused as well.
            return sb.Length == length ? sb.ToString() : null;
        }

        /// <summary>The link a streamer may read out, or null for something that is not a code.</summary>
        public static string Link(string code) => IsCode(code) ? LinkPrefix + code : null;

        /// <summary>The link an invitation is claimed from, null for anything that is not a token.</summary>
        public static string InviteLink(string token) => IsInvite(token) ? InvitePrefix + token : null;

        /// <summary>As many players as this lobby holds.</summary>
        public static int MaxPlayers(StreamerLobbyKind kind, int teamSize) => kind switch
        {
            StreamerLobbyKind.Mega => MaxMegaPlayers,
            StreamerLobbyKind.Mayhem => MaxMayhemPlayers,
            _ => 2 * teamSize,
        };

        /// <summary>Whether a team size and its player ceiling may belong together at all. A pvp row is
        /// its size times two; any other row is a team size of one and a ceiling from two up to the
        /// kind's most — a mega's, or else a mayhem's.</summary>
        public static bool IsValidSize(StreamerLobbyKind kind, int teamSize, int maxPlayers) => kind switch
        {
            StreamerLobbyKind.Pvp => teamSize >= MinTeamSize && teamSize <= MaxTeamSize
                && maxPlayers == 2 * teamSize,
            StreamerLobbyKind.Mega => teamSize == 1 && maxPlayers >= 2 && maxPlayers <= MaxMegaPlayers,
            _ => teamSize == 1 && maxPlayers >= 2 && maxPlayers <= MaxMayhemPlayers,
        };

        // ------------------------------------------------------------------
        // Platform names — where a stream comes from. Parsed case-insensitively: a casing
        // difference must not bounce somebody's save back at them.
        // ------------------------------------------------------------------

        public static string PlatformName(StreamPlatform platform) => platform switch
        {
            StreamPlatform.Twitch => "twitch",
            StreamPlatform.YouTube => "youtube",
            _ => "kick",
        };

        /// <summary>Parse a platform name from somewhere else. Case-insensitive and nothing else is: a
        /// name that is not exactly one of the three written forms is not a platform somebody
        /// meant.</summary>
        public static bool TryParsePlatform(string name, out StreamPlatform platform)
        {
            // Leading and trailing space is trimmed too; an unknown name reports Twitch in the out
            // value but returns false.
            switch ((name ?? "").Trim().ToLowerInvariant())
            {
                case "twitch": platform = StreamPlatform.Twitch; return true;
                case "youtube": platform = StreamPlatform.YouTube; return true;
                case "kick": platform = StreamPlatform.Kick; return true;
                // Callers must check the return: platform is set to Twitch here too.
                default: platform = StreamPlatform.Twitch; return false;
            }
        }

        // ------------------------------------------------------------------
        // Kind names — pvp, mayhem or mega.
        // ------------------------------------------------------------------

        public static string KindName(StreamerLobbyKind kind) => kind == StreamerLobbyKind.Mega ? "mega"
            : kind == StreamerLobbyKind.Mayhem ? "mayhem" : "pvp";

        /// <summary>Parse a kind name from somewhere else; false for an unknown one.</summary>
        public static bool TryParseKind(string name, out StreamerLobbyKind kind)
        {
            switch ((name ?? "").Trim().ToLowerInvariant())
            {
                case "pvp": kind = StreamerLobbyKind.Pvp; return true;
                case "mayhem": kind = StreamerLobbyKind.Mayhem; return true;
                case "mega": kind = StreamerLobbyKind.Mega; return true;
                // Pvp is only a default for the out value; false marks the failure.
                default: kind = StreamerLobbyKind.Pvp; return false;
            }
        }
    }
}
