using System;

namespace TankTyrant.Meta;

/// <summary>
/// Colourblind palettes for role, team and rarity colours, with a colour vision simulation to
/// check how far apart two colours look in each mode.
/// </summary>
public static class ColorVision
{
    public const int ModeCount = 4;
    public const int TeamSlots = 4;

    /// <summary>Normal vision, then the protan, deutan and tritan palettes, in the order of the simulation matrices.</summary>
    private static readonly string[][] Roles = new[]
    {
        new[] {"#FFD24A","#4898F0","#FF404D","#FF6666","#66FF80","#73D9FF","#59E673","#FF4033","#7CFF8C","#FF6A6A"},
        new[] {"#FFE14D","#4FA3FF","#FF7A1A","#FF7A1A","#A6E8FF","#F2F2F2","#4FA3FF","#FFB000","#8CCBFF","#FF9A3C"},
        new[] {"#FFE14D","#4FA3FF","#E8601C","#E8601C","#A6E8FF","#F2F2F2","#4FA3FF","#FFB000","#8CCBFF","#FF8A3C"},
        new[] {"#FFE14D","#33CCEE","#FF4D5E","#FF4D5E","#B8F5FF","#F2F2F2","#33CCEE","#FF4D5E","#7FE6F7","#FF5C6C"},
    };

    private static readonly string[][] Teams =
    {
        new[] {"#4898F0","#E8483E","#70BA48","#FFA032"},
        new[] {"#4FA3FF","#FF7A1A","#D98CC0","#E0E0E0"},
        new[] {"#4FA3FF","#E8601C","#D98CC0","#E0E0E0"},
        new[] {"#33CCEE","#FF4D5E","#E8A020","#B07CFF"},
    };

    /// <summary>The rarity colours per mode. Index 0 is unused; TierHex clamps to 1..8.</summary>
    private static readonly string[][] Tiers =
    {
        ItemLevels.ColorHex,
        new[] {"", "#9D9D9D","#FFFFFF","#1EFF00","#3D7DFF","#56B4E9","#FF5A4E","#E69F00","#FFD0A0"},
        new[] {"", "#9D9D9D","#FFFFFF","#66CCEE","#3D7DFF","#C27BFF","#FF5A4E","#E69F00","#FFD0A0"},
        new[] {"", "#9D9D9D","#FFFFFF","#1EFF00","#3D7DFF","#8FD3FF","#D55E00","#E69F00","#FFD84A"},
    };

    private static readonly double[][,] Simulation =
    {
        new[,] {{1.0,0,0},{0,1.0,0},{0,0,1.0}},
        new[,] {{0.152286,1.052583,-0.204868},{0.114503,0.786281,0.099216},{-0.003882,-0.048116,1.051998}},
        new[,] {{0.367322,0.860646,-0.227968},{0.280085,0.672501,0.047413},{-0.01182,0.04294,0.968881}},
        new[,] {{1.255528,-0.076749,-0.178779},{-0.078411,0.930809,0.147602},{0.004733,0.691367,0.3039}},
    };

    /// <summary>
    /// Any mode value outside 0..3 falls back to normal vision rather than throwing, so a bad saved
    /// setting still draws colours.
    /// </summary>
    private static int M(ColorVisionMode mode) => (int)mode is >= 0 and < ModeCount ? (int)mode : 0;

    public static string Hex(ColorVisionMode mode, ColorRole role) => Roles[M(mode)][(int)role];

    public static string TeamHex(ColorVisionMode mode, int slot)
    {
        var row = Teams[M(mode)];
        // Wraps negative slots as well, so with four teams slot -1 gives slot 3 and slot 5 gives
        // slot 1.
        return row[((slot % row.Length) + row.Length) % row.Length];
    }

    /// <summary>
    /// Tier is clamped to 1..8, so tier 0 or 12 shows as tier 1 or tier 8 and the empty entry at
    /// index 0 is never returned.
    /// </summary>
    public static string TierHex(ColorVisionMode mode, int tier) => Tiers[M(mode)][Math.Max(1, Math.Min(8, tier))];

    public static (int R, int G, int B) Parse(string hex)
    {
        var h = hex.TrimStart('#');
        // Only the first six hex digits after any leading '#' are read, so an eight-digit value
        // with alpha keeps its RGB part.
        if (h.Length < 6) throw new FormatException("Not a colour: " + hex);
        return (Convert.ToInt32(h[..2], 16), Convert.ToInt32(h.Substring(2, 2), 16), Convert.ToInt32(h.Substring(4, 2), 16));
    }

    private static double Linear(int c)
    {
        double x = c / 255.0;
        // Undoes the sRGB transfer curve so the simulation matrices act on linear light; 128
        // becomes about 0.216.
        return x <= 0.04045 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
    }

    /// <summary>What a colour looks like to an eye with the matrix applied, as linear RGB.</summary>
    public static (double R, double G, double B) Simulate(string hex, ColorVisionMode eye)
    {
        var (r8, g8, b8) = Parse(hex);
        var r = Linear(r8); var g = Linear(g8); var b = Linear(b8);
        var m = Simulation[M(eye)];
        // The matrix can push a channel outside 0..1, so each channel is clamped before the Lab
        // conversion.
        double Ch(int i) => Math.Max(0, Math.Min(1, m[i, 0] * r + m[i, 1] * g + m[i, 2] * b));
        return (Ch(0), Ch(1), Ch(2));
    }

    private static (double L, double A, double B) Lab((double R, double G, double B) c)
    {
        // Below the 0.008856 threshold the cube root turns into a straight line, which keeps
        // near-black colours from blowing up.
        double F(double t) => t > 0.008856 ? Math.Pow(t, 1.0 / 3) : 7.787 * t + 16.0 / 116;
        // sRGB primaries to XYZ, D65.
        double x = (0.4124 * c.R + 0.3576 * c.G + 0.1805 * c.B) / 0.95047;
        double y = (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 1.0;
        double z = (0.0193 * c.R + 0.1192 * c.G + 0.9505 * c.B) / 1.08883;
        var fx = F(x); var fy = F(y); var fz = F(z);
        return (116 * fy - 16, 500 * (fx - fy), 200 * (fy - fz));
    }

    /// <summary>Plain difference in Lab. CIE76, crude but enough to tell apart two swatches.</summary>
    public static double Difference(string a, string b, ColorVisionMode eye)
    {
        // Both colours go through the same eye before comparing, so a pair that differs only in
        // hue can score close together under protan or deutan.
        var l1 = Lab(Simulate(a, eye)); var l2 = Lab(Simulate(b, eye));
        return Math.Sqrt((l1.L - l2.L) * (l1.L - l2.L) + (l1.A - l2.A) * (l1.A - l2.A) + (l1.B - l2.B) * (l1.B - l2.B));
    }

    /// <summary>CIE lightness.</summary>
    public static double Lightness(string hex, ColorVisionMode eye) => Lab(Simulate(hex, eye)).L;
}
