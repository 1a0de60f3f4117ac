namespace TankTyrant.Meta.Steam;

using System.Globalization;

/// <summary>
/// The parsed steam.cfg belongs here for the same reason as the platform presentation: the
/// launcher reads it through a copy kept in sync by hand, and the two versions read the same
/// file but answer different questions, so a keyword one of them does not know makes them
/// disagree about whether anything is on at all. This type is the one both are checked
/// against.
/// </summary>
public sealed class SteamConfig
{
    /// <summary>480 is Valve's "Spacewar" test ID.</summary>
    public const uint TestAppId = 480;

    public uint AppId;

    /// <summary>Absent reads as off, the same as the launcher's: a file that never mentions Steam has nothing to decide.</summary>
    public bool Enabled;

    /// <summary>
    /// Reads `key = value` lines, skipping blank lines and `#` comments. Keys are matched in
    /// any case; `app_id` and `enabled` are read and the rest ignored.
    /// </summary>
    public static SteamConfig Parse(string text)
    {
        var config = new SteamConfig();
        if (string.IsNullOrEmpty(text))
            return config;

        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#')
                continue;
            var split = line.IndexOf('=');
            // A line with no '=', or with one at the very start (an empty key), is skipped.
            if (split <= 0)
                continue;
            // Only keys are lowercased; values keep their case, and "enabled" compares
            // case-insensitively on its own.
            var key = line[..split].Trim().ToLowerInvariant();
            var value = line[(split + 1)..].Trim();

            if (key == "app_id")
                config.AppId = ParseAppId(value);
            else if (key == "enabled")
                config.Enabled = string.Equals(value, "true", System.StringComparison.OrdinalIgnoreCase);
        }
        return config;
    }

    /// <summary>
    /// Zero for anything that is not a plain unsigned number, including a sign, separators or
    /// a value too large for a `uint`.
    ///
    /// Invariant, not with the current culture, because it is the ID the API is later
    /// asked about, which is in the same digits whatever language the machine speaks
    /// </summary>
    public static uint ParseAppId(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0;
        // NumberStyles.None refuses spaces, signs and separators; "-1" and "4294967296" both give
        // 0.
        return uint.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var id) ? id : 0;
    }

    /// <summary>On, with an ID behind what Steam is asked about.</summary>
    public bool Active => Enabled && AppId != 0;

    /// <summary>
    /// Whether this run is a Steam run, and on whose say-so.
    ///
    /// Order is taken from the launcher's `resolve_steam_app_id`, which is what actually
    /// decides a player's game today, so the server agrees with it rather than inventing a
    /// second meaning: a pinned ID first, then steam.cfg. `steamAppIdEnv` and `devAppIdFile`
    /// are passed in rather than read here, because this type belongs to a project whose
    /// engine has no environment variables and no files that are not assets.
    /// </summary>
    public static SteamStart Decide(SteamConfig config, string steamAppIdEnv, string devAppIdFile, bool steamBuild)
    {
        // A dev ID wins even when steam.cfg is absent or off, and never asks for a restart.
        var dev = ParseAppId(devAppIdFile);
        if (dev > 0)
            return new SteamStart(dev, false, true);

        if (config == null || !config.Active)
            return SteamStart.Off;

        // Already running through the store, which restarted it and pinned the ID.
        // Keyed on the ID rather than on being a released build, so a build that honours the
        // pin but no longer ships through Steam still sees it.
        if (ParseAppId(steamAppIdEnv) == config.AppId)
            return new SteamStart(config.AppId, false, false);

        // A plain executable, which is how Steam starts one too, so what it gets here cannot be
        // told apart from a player double-clicking it; so a restart is not taken on that basis,
        // only on a build a player never runs any other way
        return steamBuild
            ? new SteamStart(config.AppId, true, false)
            : SteamStart.Off;
    }
}

public readonly struct SteamStart
{
    public readonly uint AppId;

    /// <summary>A player's own copy only: restart through the store.</summary>
    public readonly bool RestartThroughSteam;

    public readonly bool Developer;

    public SteamStart(uint appId, bool restartThroughSteam, bool developer)
    {
        AppId = appId;
        RestartThroughSteam = restartThroughSteam;
        Developer = developer;
    }

    /// <summary>
    /// On goes by the ID alone, so Off is simply the zero ID.
    /// </summary>
    public bool On => AppId != 0;

    public static readonly SteamStart Off = new(0, false, false);
}
