namespace TankTyrant.Meta;

using System;
using System.Linq;

/// <summary>
/// The wallet names the server knows: pc, apple and google, each its own wallet.
/// `web` is the login method that bootstraps before the platform is known, so it
/// never names a wallet on its own.
/// </summary>
public static class WalletPlatforms
{
    public const string Pc = "pc";
    public const string Apple = "apple";
    public const string Google = "google";
    public const string Web = "web";

    /// <summary>A wallet's own name, so a run with per-platform on creates its wallets too.</summary>
    public static readonly string[] Wallets = { Pc, Apple, Google };

    public static bool IsWallet(string platform)
        => platform != null && Wallets.Contains(platform);

    /// <summary>
    /// The platform a request presents in the `x-gpg-platform` header, trimmed and lowercased
    /// the way the table does when it keys a row, or null when the header names no platform
    /// (absent, or unknown). `web` is a platform, not the absence of one.
    /// </summary>
    public static string Header(string raw)
    {
        // Trim comes before the lowercase, so " PC " and "Apple\r" both key as their wallet;
        // anything not listed, including an empty header, comes back null.
        var platform = (raw ?? "").Trim().ToLowerInvariant();
        // Web is let through here although it is no wallet, so a caller can tell "asked from web"
        // apart from "asked from nowhere".
        return platform == Web || IsWallet(platform) ? platform : null;
    }

    /// <summary>
    /// The wallet a creating call's login is floored at, or null when it is none. `web` is a
    /// platform, but no profile ever lives there, so creating one on it would leave the
    /// account answering to nobody - unreachable from every platform.
    /// </summary>
    public static string AtCreation(string header)
    {
        var platform = Header(header);
        // A web header reads as null here, just like an absent one, so creation never floors a
        // profile at web.
        return IsWallet(platform) ? platform : null;
    }

    /// <summary>What a login should resolve to, from the feature flag, the login key, and where the two disagree.</summary>
    public readonly struct Choice
    {
        public readonly string Wallet;
        public readonly bool Bind;
        public readonly bool Mismatch;

        public Choice(string wallet, bool bind, bool mismatch)
        {
            Wallet = wallet;
            Bind = bind;
            Mismatch = mismatch;
        }
    }

    /// <summary>
    /// Which wallet a login resolves to. The login key decides when it names one: a Steam
    /// login is always this platform's, because the launcher that started it knows which
    /// platform it is; so does a key already bound. Only the logins that say nothing about
    /// the platform by themselves - anonymous and web Logto - are decided by the header.
    /// The feature flag off puts everyone in the pc wallet and binds nothing, so turning it
    /// back on finds every profile where it was left.
    /// </summary>
    public static Choice Choose(bool perPlatform, string keyKind, string keyPlatform, string header)
    {
        var asked = Header(header);
        if (!perPlatform)
            return new Choice(Pc, false, false);
        // A Steam key is pc whatever platform it carries; any other key counts only when its
        // platform is one of the three wallets.
        var fromKey = keyKind == "steam" ? Pc : IsWallet(keyPlatform) ? keyPlatform : null;
        if (fromKey != null)
            return new Choice(fromKey, false, asked != null && asked != fromKey);
        // Web with the flag on and no wallet from the key resolves to no wallet at all, so the
        // caller has to find the profile some other way.
        if (asked == Web)
            return new Choice(null, false, false);

        // The creation floor is not consulted here: it belongs where no key is bound, and
        // decides nothing at all when it arrived with no wallet
        if (!IsWallet(asked))
            return new Choice(Pc, false, false);
        // Only here is Bind true: an unbound key adopts the wallet its header named, e.g.
        // anonymous with "apple" binds to apple.
        return new Choice(asked, true, false);
    }

    /// <summary>
    /// The wallet an entitlement's store puts it in. Null when the store carries no
    /// platform of its own, which is the case for Logto: Logto is logged into on
    /// every platform through one web app, so its purchase takes the platform the server
    /// is asked at. Reads the loaded provider, it does not name one.
    /// </summary>
    public static string ForStore(string provider) => provider switch
    {
        "steam" => Pc,
        "apple" => Apple,
        "google" => Google,
        _ => null,
    };

    /// <summary>
    /// The wallet a profile card's platform pill is drawn as, by its platform. Null when the
    /// profile plays on none - a saved account - in which case the card is drawn by its login
    /// method instead.
    /// </summary>
    public static string FromStepPlatform(string step) => step switch
    {
        "ios" => Apple,
        "android" => Google,
        Pc or "steam" or "mac" or "linux" => Pc,
        _ => null,
    };

    /// <summary>
    /// The wallet a profile card is drawn as, from the device string the server shows for it -
    /// `Template` or `Template · wallet`. The device a login recorded leads with that device's
    /// own name, and the wallet it found the profile under trails mid-dot, so the tail is the
    /// card's story and the head is where it was played; null when the tail names no wallet.
    /// </summary>
    public static string FromDevice(string device)
    {
        if (string.IsNullOrEmpty(device))
            return null;
        // The last "· ", so a device name that itself carries one cannot shift the wallet
        var separator = device.LastIndexOf("· ", StringComparison.Ordinal);
        if (separator < 0)
            return null;
        // Skips the two-character "· " separator; "Pixel 7 · google" gives "google", while a tail
        // that is not a wallet gives null.
        var tail = device[(separator + 2)..].Trim();
        return IsWallet(tail) ? tail : null;
    }
}
