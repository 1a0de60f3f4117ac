namespace TankTyrant.Meta.Steam;

using System.Collections.Generic;

/// <summary>
/// What Steam is told the player is doing, as keys it renders through the game's own language
/// table. That the two stay in step is what the tests hold: a token the language lacks would
/// show up not as a missing word but as the token itself in the friends list.
/// </summary>
public static class SteamRichPresence
{
    public const string DisplayKey = "steam_display";
    public const string ModeKey = "mode";
    public const string MapKey = "map";

    public const string MenuToken = "#Status_Menu";
    public const string MatchToken = "#Status_Match";
    public const string MatchPlainToken = "#Status_MatchPlain";

    /// <summary>Which of the modes are worth naming. Any other mode shows as the plain match.</summary>
    public static readonly string[] Modes = { "training", "coop", "teams", "pvp" };

    /// <summary>
    /// Mode and map are set to empty strings rather than left out, so values from an earlier match
    /// get overwritten.
    /// </summary>
    public static Dictionary<string, string> Menu() => new()
    {
        [DisplayKey] = MenuToken,
        [ModeKey] = "",
        [MapKey] = "",
    };

    /// <summary>
    /// An unknown mode, or a map id with nothing left after cleaning, falls back to the plain
    /// match with neither mode nor map.
    /// </summary>
    public static Dictionary<string, string> InMatch(string mode, string mapId)
    {
        // Matched exactly, so a case difference such as "PvP" falls back to the plain match.
        var know = System.Array.IndexOf(Modes, mode) >= 0;
        var map = Clean(mapId);
        if (!know || map.Length == 0)
            return new Dictionary<string, string>
            {
                [DisplayKey] = MatchPlainToken,
                [ModeKey] = "",
                [MapKey] = "",
            };
        return new Dictionary<string, string>
        {
            [DisplayKey] = MatchToken,
            [ModeKey] = mode, [MapKey] = map,
        };
    }

    /// <summary>
    /// `training` when it says nothing or names a mode that is not listed.
    /// </summary>
    public static string ModeOf(string onlineMode)
        => string.IsNullOrEmpty(onlineMode) || System.Array.IndexOf(Modes, onlineMode) < 0 ? "training" : onlineMode;

    /// <summary>
    /// What survives into rich presence, which is shown as the player's status and every one
    /// of them can see. Ascii letters, digits and underscore and no more, at most 64 of them,
    /// because it arrives from a client and ends up in a friends list, and the server has no
    /// map table to look an id up in.
    /// </summary>
    public static string Clean(string id)
    {
        if (string.IsNullOrEmpty(id))
            return "";
        var sb = new System.Text.StringBuilder(id.Length);
        foreach (var c in id)
            if (c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '_')
                sb.Append(c);
        // Cleaned first and cut after, so the 64 is a count of the characters kept: "a-b" gives
        // "ab".
        return sb.Length <= 64 ? sb.ToString() : sb.ToString(0, 64);
    }
}
