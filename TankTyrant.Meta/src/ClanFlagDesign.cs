using System;

namespace TankTyrant.Meta;

/// <summary>
/// A clan's flag: one fabric pattern in three colors and one emblem in its own color (wiki: "Each
/// flag can have up to 3 colors. Colors can be chosen for free. However, the emblem has to
/// contrast the background colors to be readable."). Cosmetic only — the wire carries a versioned
/// string that anything not using it simply leaves unread.
/// </summary>
[Serializable]
public sealed class ClanFlagDesign
{
    public const int Version = 1;
    /// <summary>The built-in fabric patterns. Synced art patterns are addressed after this range.</summary>
    public const int CodePatterns = 12;
    /// <summary>The built-in emblems. Synced art emblems are addressed after this range.</summary>
    public const int CodeEmblems = 8;
    /// <summary>Pattern codes reserved for synced art.</summary>
    public const int ArtPatterns = 20;
    /// <summary>Emblem codes reserved for synced art.</summary>
    public const int ArtEmblems = 100;
    public const int Patterns = CodePatterns + ArtPatterns;
    public const int Emblems = CodeEmblems + ArtEmblems;

    /// <summary>
    /// The dark edge color drawn around an art emblem's border (class 2).
    /// </summary>
    private const int EmblemEdge = 0x141018;

    public sealed class Mask
    {
        /// <summary>Bytes per pixel; 1 for packs that carry no channel count.</summary>
        public int Channels = 1;
        public int Width, Height;
        public byte[] Data;

        /// <summary>The mask's class at (u, v): the nearest pixel's byte for one channel, 0/1/2 for two channels, otherwise the strongest channel.</summary>
        public byte At(float u, float v)
        {
            if (Channels <= 1)
            {
                // Nearest-pixel lookup, clamped so u or v at or past 1 still reads the last row or
                // column.
                var x = Math.Min(Width - 1, Math.Max(0, (int)(u * Width)));
                var y = Math.Min(Height - 1, Math.Max(0, (int)(v * Height)));
                return Data[y * Width + x];
            }
            if (Channels == 2)
            {
                // Two channels are thresholded at half (128): channel 0 below it is cloth,
                // otherwise channel 1 chooses emblem (1) or border (2).
                if (Field(u, v, 0) < 128) return 0;
                return Field(u, v, 1) < 128 ? (byte)1 : (byte)2;
            }
            // The strongest channel wins.
            byte best = 0;
            // Starts below every byte value, so channel 0 wins when all channels are equal; a
            // later channel wins only when strictly higher.
            float high = float.MinValue;
            for (var c = 0; c < Channels; c++)
            {
                var value = Field(u, v, c);
                if (value <= high) continue;
                high = value;
                best = (byte)c;
            }
            return best;
        }

        /// <summary>Bilinear reconstruction of one channel from the loaded mask.</summary>
        private float Field(float u, float v, int c)
        {
            // The half-pixel shift puts pixel centers at integer coordinates; neighbors are
            // clamped at the edges so border samples repeat the edge pixel.
            var fx = u * Width - 0.5f;
            var fy = v * Height - 0.5f;
            var x0 = (int)Math.Floor(fx);
            var y0 = (int)Math.Floor(fy);
            var tx = fx - x0;
            var ty = fy - y0;
            var ax = Math.Min(Width - 1, Math.Max(0, x0));
            var bx = Math.Min(Width - 1, Math.Max(0, x0 + 1));
            var ay = Math.Min(Height - 1, Math.Max(0, y0));
            var by = Math.Min(Height - 1, Math.Max(0, y0 + 1));
            var aa = Data[(ay * Width + ax) * Channels + c];
            var ba = Data[(ay * Width + bx) * Channels + c];
            var ab = Data[(by * Width + ax) * Channels + c];
            var bb = Data[(by * Width + bx) * Channels + c];
            return (aa + (ba - aa) * tx) * (1 - ty) + (ab + (bb - ab) * tx) * ty;
        }
    }

    /// <summary>
    /// Installs the synced pattern and emblem masks; null installs none.
    /// </summary>
    public static void SetArt(Mask[] patterns, Mask[] emblems)
    {
        _patternArt = patterns ?? Array.Empty<Mask>();
        _emblemArt = emblems ?? Array.Empty<Mask>();
    }

    /// <summary>
    /// Every mask of a <c>.cfm</c> pack. A pack headed <c>CFM2</c> carries a channel count per
    /// mask; any other pack has one 8-bit class per pixel. Reading stops at the first truncated
    /// entry, leaving that and later entries null; a file too short for a count gives none.
    /// </summary>
    public static Mask[] ReadMasks(byte[] bytes)
    {
        if (bytes == null || bytes.Length < 2) return Array.Empty<Mask>();
        // Only a pack headed CFM2 carries a per-mask channel byte; a pack without the header
        // starts its count at byte 0.
        var legacy = bytes.Length >= 6 && bytes[0] == (byte)'C' && bytes[1] == (byte)'F'
            && bytes[2] == (byte)'M' && bytes[3] == (byte)'2';
        var cursor = legacy ? 4 : 0;
        // Little-endian 16-bit mask count, so at most 65535 masks.
        var count = bytes[cursor] | (bytes[cursor + 1] << 8);
        cursor += 2;
        var masks = new Mask[count];
        for (var i = 0; i < count; i++)
        {
            if (cursor + 4 > bytes.Length) break;              // truncated directory
            var w = bytes[cursor] | (bytes[cursor + 1] << 8);
            var h = bytes[cursor + 2] | (bytes[cursor + 3] << 8);
            cursor += 4;
            var channels = 1;
            if (legacy)
            {
                if (cursor >= bytes.Length) break;
                // A channel count of 0 is read as 1.
                channels = Math.Max(1, (int)bytes[cursor++]);
            }
            // A mask whose pixel data would run past the end stops reading; that slot and every
            // later one stay null.
            if (cursor + w * h * channels > bytes.Length) break;
            var data = new byte[w * h * channels];
            Array.Copy(bytes, cursor, data, 0, data.Length);
            cursor += data.Length;
            masks[i] = new Mask { Width = w, Height = h, Channels = channels, Data = data };
        }
        return masks;
    }

    private static Mask[] _patternArt = Array.Empty<Mask>();
    private static Mask[] _emblemArt = Array.Empty<Mask>();
    private static readonly int[] Palette = { 0xC8102E, 0x1E3A8A, 0x0F7B3E, 0xF2C200, 0x111111, 0xFFFFFF, 0x6A1B9A, 0xE65100, 0x00838F, 0x8D6E63, 0xAD1457, 0x37474F };
    public int Pattern;
    public int[] Colors = { 0xC8102E, 0xFFFFFF, 0x1E3A8A };
    public int Emblem;
    public int EmblemColor = 0xFFD700;

    /// <summary>
    /// Pattern 2 and emblem 2 are the tri-stripe and the star.
    /// </summary>
    public static ClanFlagDesign Default => new ClanFlagDesign { Pattern = 2, Emblem = 2 };

    /// <summary>
    /// A random flag: three different colors from the palette, and an emblem color that differs
    /// from the background.
    /// </summary>
    public static ClanFlagDesign Random(System.Random rng)
    {
        int Pick(int[] not)
        {
            int value;
            // Retries until the color is not in the excluded list; the palette has twelve colors,
            // so at most three exclusions always leave a choice.
            do { value = Palette[rng.Next(Palette.Length)]; } while (Array.IndexOf(not, value) >= 0);
            return value;
        }

        var background = Pick(Array.Empty<int>());
        var field = Pick(new[] { background });
        var stripe = Pick(new[] { background, field });
        // Pattern and emblem are drawn over the whole code range, art included, so they can point
        // at art that is not installed; that art then draws as background cloth with no emblem.
        return new ClanFlagDesign { Pattern = rng.Next(Patterns), Colors = new[] { background, field, stripe }, Emblem = rng.Next(Emblems), EmblemColor = Pick(new[] { background }) };
    }

    /// <summary>Versioned plain text: <c>1;pattern;bghex;hex;hex;emblem;emblemhex</c>.</summary>
    public string Encode() => string.Join(";", new[] { Version.ToString(System.Globalization.CultureInfo.InvariantCulture), Pattern.ToString(System.Globalization.CultureInfo.InvariantCulture), Hex(Colors[0]), Hex(Colors[1]), Hex(Colors[2]), Emblem.ToString(System.Globalization.CultureInfo.InvariantCulture), Hex(EmblemColor) });

    /// <summary>
    /// Only the low 24 bits are written, so any alpha or sign bits are dropped.
    /// </summary>
    private static string Hex(int rgb) => (rgb & 0xFFFFFF).ToString("X6", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Null on anything but this client's own grammar — an older or foreign flag simply stays unread.</summary>
    public static ClanFlagDesign Decode(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var parts = text.Split(';');
        // Only version 1 with exactly seven fields is accepted.
        if (parts.Length != 7 || parts[0] != "1") return null;
        // NumberStyles.None rejects signs, spaces and separators.
        if (!int.TryParse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var pattern) || pattern < 0 || pattern >= Patterns) return null;
        if (!int.TryParse(parts[5], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var emblem) || emblem < 0 || emblem >= Emblems) return null;
        // Exactly four six-digit hex colors; anything else is a decode failure.
        var h = new int[4];
        var pairs = new[] { parts[2], parts[3], parts[4], parts[6] };
        for (var i = 0; i < 4; i++)
            if (pairs[i].Length != 6 || !int.TryParse(pairs[i], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out h[i])) return null;
        return new ClanFlagDesign { Pattern = pattern, Colors = new[] { h[0], h[1], h[2] }, Emblem = emblem, EmblemColor = h[3] };
    }

    /// <summary>
    /// Valid only if re-encoding gives back the same text, which rules out lowercase hex and
    /// leading zeros on the numbers.
    /// </summary>
    public static bool IsValid(string text) => Decode(text) is { } decoded && decoded.Encode() == text;
    public ClanFlagDesign Clone() => new ClanFlagDesign { Pattern = Pattern, Colors = (int[])Colors.Clone(), Emblem = Emblem, EmblemColor = EmblemColor };

    /// <summary>The flag's color at (u, v) on a 3:2 cloth.</summary>
    public int ColorAt(float u, float v)
    {
        var layer = Layer(u, v, 1.5f, out var cloth);
        if (layer == 2) return EdgeOver(Colors[cloth]);
        if (layer == 1) return EmblemColor;
        return Colors[cloth];
    }

    /// <summary>What lies at (u, v): 0 for cloth, 1 for the emblem, 2 for an art emblem's border. <paramref name="cloth"/> gets the fabric's color index there.</summary>
    public int Layer(float u, float v, float aspect, out int cloth)
    {
        cloth = ClothClass(u, v, aspect);
        if (Emblem >= CodeEmblems)
        {
            var art = Emblem - CodeEmblems < _emblemArt.Length ? _emblemArt[Emblem - CodeEmblems] : null;
            // Art emblems span 0.42 of the flag height from the center, larger than the 0.36 used
            // for built-in emblems.
            var half = 0.42f;
            var x = (u - 0.5f) * aspect / half;
            var y = (v - 0.5f) / half;
            var au = (x + 1f) / 2f;
            var av = (y + 1f) / 2f;
            if (art != null && au >= 0 && au < 1 && av >= 0 && av < 1)
            {
                var value = art.At(au, av);
                // Only classes 1 and 2 count; 0 and anything above 2 fall through to cloth.
                if (value == 1 || value == 2) return value;
            }
        }
        else if (Emblem > 0 && InEmblem(Emblem, (u - 0.5f) * aspect / 0.36f, (v - 0.5f) / 0.36f))
            return 1;
        return 0;
    }

    /// <summary>Emblem border: a dark outline, unless the cloth under it is darker still.</summary>
    public static int EdgeOver(int cloth) => Luma(cloth) >= Luma(EmblemEdge) ? EmblemEdge : cloth;
    private static int Luma(int rgb) => ((rgb >> 16) & 255) * 299 + ((rgb >> 8) & 255) * 587 + (rgb & 255) * 114;
    private int ClothClass(float u, float v, float aspect)
    {
        if (Pattern >= CodePatterns)
        {
            var art = Pattern - CodePatterns < _patternArt.Length ? _patternArt[Pattern - CodePatterns] : null;
            if (art == null) return 0;
            // Mask classes above 2 are clamped to the stripe color.
            return Math.Min(2, (int)art.At(u, v));
        }
        return Band(Pattern, u, v, aspect);
    }

    // The returned index selects one of the three cloth colors (0 = background,
    // 1 = field, 2 = stripe).
    public static int Band(int pattern, float u, float v, float aspect = 1.5f)
    {
        // Scales u to the 3:2 cloth width, so the diagonal patterns use the fixed aspect and not
        // the aspect argument.
        var xu = u * 1.5f;
        switch (pattern)
        {
            case 0: return 0;   // flat single color
            case 1: return v < 0.5f ? 0 : 1;   // horizontal stripes
            case 2: return v < 1f / 3f ? 0 : v < 2f / 3f ? 1 : 2;   // horizontal tri-stripe
            case 3: return u < 0.5f ? 0 : 1;   // vertical stripes
            case 4: return u < 1f / 3f ? 0 : u < 2f / 3f ? 1 : 2;   // vertical tri-stripe
            case 5: return xu + v < 1.25f ? 0 : 1;   // two triangles split along the diagonal
            case 6:   // cross centered left of the middle, with a stripe-colored edge
            {
                var half = Math.Min(Math.Abs((u - 1f / 3f) * aspect), Math.Abs(v - 0.5f));
                return half < 0.08f ? 1 : half < 0.13f ? 2 : 0;
            }
            case 7:    // crossed diagonal bands
            {
                var d = Math.Abs(xu * 2f / 3f - v);
                return Math.Min(d, Math.Abs(xu * 2f / 3f - (1f - v))) < 0.09f ? 1 : 0;
            }
            case 8: return (u < 0.5f) != (v < 0.5f) ? 1 : 0;   // checkered
            case 9:    // frame
            {
                var border = u < 0.1f || u > 0.9f || v < 0.14f || v > 0.86f;
                return border ? 1 : 0;
            }
            case 10:   // triangle from the left edge over horizontal stripes
            {
                var dx = Math.Abs(v - 0.5f) * 2f;      // 1 at the edges, 0 at the middle
                if (xu >= 0.6f * (1f - dx))
                    return v < 0.5f ? 0 : 1;
                return 2;
            }
            case 11:   // five horizontal bands
                return (int)(v * 5f) % 2;
            default: return 0;
        }
    }

    /// <summary>Whether (x, y) lies on a built-in emblem. Coordinates are the emblem's own half-extents units, centered at 0, with the flag's aspect already applied by the caller.</summary>
    public static bool InEmblem(int emblem, float x, float y)
    {
        // Bounding box test before any shape test.
        if (Math.Abs(x) > 1.2f || Math.Abs(y) > 1.2f) return false;
        var r = Math.Sqrt(x * x + y * y);
        switch (emblem)
        {
            case 1: return r < 0.9;   // disc
            case 2: return InStar(x, y);   // five-point star
            case 3: return Math.Abs(x) * 1.3f + Math.Abs(y) < 1f;   // diamond
            case 4: return r < 0.95 && r > 0.6;   // ring
            case 5: return (Math.Abs(x) < 0.3f && Math.Abs(y) < 0.95f) || (Math.Abs(y) < 0.3f && Math.Abs(x) < 0.95f);   // plus sign
            case 6:    // two eyes over a bowl
            {
                var ny = -y;
                if ((x + 0.42f) * (x + 0.42f) + (ny - 0.3f) * (ny - 0.3f) < 0.2f) return true;
                if ((x - 0.42f) * (x - 0.42f) + (ny - 0.3f) * (ny - 0.3f) < 0.2f) return true;
                if (ny <= 0.35f && ny > -0.95f) return Math.Abs(x) < (ny + 0.95f) * 0.67f;
                return false;
            }
            case 7:    // a bar on top, a saw-toothed edge below
            {
                if (y > 0.75f || y < -0.85f || Math.Abs(x) > 0.95f) return false;
                if (y > 0.25f) return true;
                var sweep = (x + 0.95f) / 0.95f;
                // Triangle wave with one tooth per 0.95 of x; edge is 1 at whole sweep values and
                // 0 halfway between them.
                var edge = 1f - Math.Abs(sweep - (float)Math.Round(sweep)) * 2f;
                return y > -0.85f + (1f - edge) * 1.1f;
            }
            default: return false;
        }
    }

    // Five-point star, first ray pointing along -y; the rim runs from 0.42 between rays to 0.98 at their tips.
    private static bool InStar(float x, float y)
    {
        var track = Math.Atan2(x, -y);
        var len = Math.Sqrt(x * x + y * y);
        var sector = Math.PI * 2d / 5d;
        // Double modulo folds negative angles into 0..sector, then centers it, so ang is 0 on a
        // ray and ±half between rays.
        var ang = (((track % sector) + sector) % sector) - sector / 2d;
        var half = sector / 2d;
        var alt = Math.Abs(ang) / half;
        var radius = 0.42 + (1d - 0.42) * alt;
        return len < radius * 0.98;
    }
}
