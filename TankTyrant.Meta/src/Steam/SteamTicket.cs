namespace TankTyrant.Meta.Steam;

using System.Text;

/// <summary>
/// What a ticket is reduced to before it crosses the network, kept in the layer that has
/// nothing to say about how it is opened.
///
/// Opening a ticket is the server engine's job; this is the part a client can be tested against
/// in a headless run, where it cannot be.
/// </summary>
public static class SteamTicket
{
    /// <summary>What a ticket is verified as having been issued for.</summary>
    public const string Identity = "tanktyrant-server";

    /// <summary>The longest ticket accepted, in bytes.</summary>
    public const int MaxBytes = 2560;

    public static string ToHex(byte[] bytes, int length)
    {
        // A length of zero, or longer than the buffer or MaxBytes, gives null rather than an empty
        // or truncated string.
        if (bytes == null || length <= 0 || length > bytes.Length || length > MaxBytes)
            return null;
        var sb = new StringBuilder(length * 2);
        for (var i = 0; i < length; i++)
            sb.Append(bytes[i].ToString("x2"));
        return sb.ToString();
    }

    public static bool IsValidHex(string hex)
    {
        // Allows uppercase even though ToHex never writes it; the limit of 5120 characters matches
        // MaxBytes.
        if (string.IsNullOrEmpty(hex) || hex.Length % 2 != 0 || hex.Length > MaxBytes * 2)
            return false;
        foreach (var c in hex)
            if (c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f') or (>= 'A' and <= 'F')))
                return false;
        return true;
    }
}
