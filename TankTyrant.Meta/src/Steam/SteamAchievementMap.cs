namespace TankTyrant.Meta.Steam;

/// <summary>
/// The mapping from a medal to the achievement Valve grants when the player clears that
/// medal. It lives here, beside the medals, rather than beside the client, because the
/// server is the only party that grants anything: it reads the profile it holds and works
/// out what is already earned, without anything being replayed.
///
/// The file is CSV with a header. `Parse` is lenient: a line of the wrong shape is recorded
/// rather than thrown, so `Problems` can say which line rather than the whole upload being
/// refused without a reason; a duplicate API name is reported, because two medals meant but
/// only one granted is worse than one missing.
/// </summary>
public sealed class SteamAchievementMap
{
    /// <summary>
    /// One row of the map: medal, tier and the Steam name; which tiers are valid is checked in
    /// Problems, not here.
    /// </summary>
    public readonly struct Entry
    {
        /// <summary>`Medals` id.</summary>
        public readonly string MedalId;
        public readonly int Tier;
        /// <summary>What Valve calls it, and what `SetAchievement` is given.</summary>
        public readonly string ApiName;

        public Entry(string medalId, int tier, string apiName)
        {
            MedalId = medalId;
            Tier = tier;
            ApiName = apiName;
        }
    }

    public readonly System.Collections.Generic.List<Entry> Entries = new();
    public readonly System.Collections.Generic.List<string> Broken = new();

    public static SteamAchievementMap Parse(string text)
    {
        var map = new SteamAchievementMap();
        if (string.IsNullOrEmpty(text))
            return map;

        // Splitting on '\n' and trimming each line also copes with CRLF files; i stays the raw
        // index, so the reported line number counts skipped lines too.
        var lines = text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            // Any line starting "medal," is treated as a header and skipped, wherever it appears.
            if (line.Length == 0 || line[0] == '#' || line.StartsWith("medal,", System.StringComparison.Ordinal))
                continue;

            var columns = line.Split(',');
            // Exactly three columns, so a name containing a comma marks the line broken rather
            // than shifting the columns.
            if (columns.Length != 3 || !int.TryParse(columns[1].Trim(), out var tier))
            {
                map.Broken.Add($"line {i + 1}: {line}");
                continue;
            }
            map.Entries.Add(new Entry(columns[0].Trim(), tier, columns[2].Trim()));
        }
        return map;
    }

    /// <summary>
    /// What Valve accepts as an achievement name: a letter first, then letters, digits and
    /// underscores, at most 128. Checked here so the failure is in the build that wrote the
    /// file and not in production when `SetAchievement` returns `false` for one name and the
    /// others in the same commit are granted.
    /// </summary>
    public static bool ValidApiName(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Length > 128)
            return false;
        // Letters are checked twice: the first character by char.IsLetter, which allows non-ASCII,
        // and then every character against ASCII only.
        if (!char.IsLetter(name[0]))
            return false;
        foreach (var c in name)
            if (c is not (>= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '_'))
                return false;
        return true;
    }

    /// <summary>Every way the file and `Medals` disagree.</summary>
    public System.Collections.Generic.List<string> Problems()
    {
        var got = new System.Collections.Generic.List<string>(Broken);
        // Names are compared ignoring case, so "ACH_a" and "ach_A" count as used twice.
        var names = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        var tiers = new System.Collections.Generic.HashSet<string>();
        foreach (var e in Entries)
        {
            var medal = Medals.Get(e.MedalId);
            if (medal == null)
            {
                got.Add($"{e.ApiName}: unknown medal {e.MedalId}");
            }
            // A hidden medal has a single tier; the others have tiers 1 to 5
            else if (medal.Hidden ? e.Tier != 1 : e.Tier is < 1 or > 5)
                got.Add($"{e.ApiName}: tier {e.Tier} does not exist for {e.MedalId}");
            if (!ValidApiName(e.ApiName))
                got.Add($"{e.ApiName}: not a valid Steam API name");
            if (!names.Add(e.ApiName))
                got.Add($"{e.ApiName}: used twice");
            if (!tiers.Add(e.MedalId + "/" + e.Tier))
                got.Add($"{e.MedalId} tier {e.Tier}: mapped twice");
        }
        return got;
    }

    /// <summary>The API names this profile has earned: every entry at or below its medal's cleared count.</summary>
    public System.Collections.Generic.List<string> Earned(PlayerProfile profile)
    {
        var got = new System.Collections.Generic.List<string>();
        if (profile == null)
            return got;

        var medals = new System.Collections.Generic.Dictionary<string, int>();
        foreach (var e in Entries)
        {
            // Each medal's cleared tier is worked out once per profile and cached, however many
            // tiers map to it.
            if (!medals.TryGetValue(e.MedalId, out var cleared))
            {
                var medal = Medals.Get(e.MedalId);
                cleared = medal == null ? 0 : Medals.Tier(profile, medal);
                medals[e.MedalId] = cleared;
            }
            // Zero never earns anything, not even a tier-0 entry; clearing tier 3 earns the tier
            // 1, 2 and 3 entries.
            if (cleared > 0 && cleared >= e.Tier)
                got.Add(e.ApiName);
        }
        return got;
    }
}
