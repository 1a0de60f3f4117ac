using TankTyrant.Meta;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// Neon-on-black hardware palette, as typed Colors, with the team and role colours that
    /// follow the colour-vision setting.
    /// </summary>
    public static class Palette
    {
        public static readonly Color Night = new Color32(8, 8, 22, 255);
        public static readonly Color Neon = new Color32(0, 229, 255, 255);
        public static readonly Color Player = new Color32(112, 160, 74, 255);
        public static readonly Color Magenta = new Color32(255, 45, 150, 255);
        public static readonly Color Gold = new Color32(255, 215, 0, 255);
        public static readonly Color Muted = new Color32(170, 175, 200, 255);
        public static readonly Color Water = new Color32(64, 150, 226, 205);

        static readonly System.Collections.Generic.Dictionary<string, Color> Parsed =
            new System.Collections.Generic.Dictionary<string, Color>();

        /// <summary>Whose perspective the current sim is drawn from.</summary>
        public static int ViewerTeam;
        public static bool FreeForAll;

        public static Color Team(int team)
        {
            var mode = GameSettings.ColorBlind;
            // In free-for-all without a vision mode, each team keeps its own mayhem colour; with a
            // mode on, only viewer-versus-other is distinguished.
            if (FreeForAll)
                return mode == ColorVisionMode.Off ? MatchController.MayhemColor(team)
                    : Hex(ColorVision.TeamHex(mode, team == ViewerTeam ? 0 : 1));

            if (mode != ColorVisionMode.Off)
                team = team == ViewerTeam ? 0 : team == 0 ? ViewerTeam : team;
            return Hex(ColorVision.TeamHex(mode, team));
        }

        /// <summary>The role → colour lookup under the current vision mode.</summary>
        public static Color Of(ColorRole role) => Hex(ColorVision.Hex(GameSettings.ColorBlind, role));

        /// <summary>
        /// A role's hex for use INSIDE a larger string — the markup the screens assemble.
        /// </summary>
        public static string HexOf(ColorRole role) => ColorVision.Hex(GameSettings.ColorBlind, role);

        /// <summary>The markup hexes for the two signal colours: the given one while no vision mode is on, the role's otherwise.</summary>
        public static string Good(string off = "#7CFF8C") =>
            GameSettings.ColorBlind == ColorVisionMode.Off ? off : HexOf(ColorRole.Good);

        public static Color GoodColor(Color off) =>
            GameSettings.ColorBlind == ColorVisionMode.Off ? off : Of(ColorRole.Good);

        public static Color BadColor(Color off) =>
            GameSettings.ColorBlind == ColorVisionMode.Off ? off : Of(ColorRole.Bad);

        /// <summary> One green for every online indicator in the UI, so a dot, a row and a strip never drift apart.</summary>
        public static Color Online => GoodColor(new Color32(80, 220, 120, 255));
        public static string Bad(string off = "#FF6A6A") =>
            GameSettings.ColorBlind == ColorVisionMode.Off ? off : HexOf(ColorRole.Bad);

        /// <summary>
        /// The ELO tiers' colours under the current vision mode.
        /// </summary>
        public static string TierHex(int tier) => ColorVision.TierHex(GameSettings.ColorBlind, tier);
        public static Color Tier(int tier) => Hex(TierHex(tier));

        /// <summary>
        /// The comic bubbles' frame colour by which side is speaking — you, your side, the other side.
        /// </summary>
        public static Color Side(bool you, bool ally) =>
            Of(you ? ColorRole.You : ally ? ColorRole.Ally : ColorRole.Enemy);

        public static Color Hex(string hex)
        {
            // Null or empty hex and unparsable hex both give white, and parse results are cached
            // per string, including failures.
            if (string.IsNullOrEmpty(hex)) return Color.white;
            if (!Parsed.TryGetValue(hex, out var color))
                Parsed[hex] = color = ColorUtility.TryParseHtmlString(hex, out var parsed) ? parsed : Color.white;
            return color;
        }
    }
}
