/*
 * Builds a paint catalogue from hard-coded plain colors and procedural patterns, followed by
 * optional photo patterns listed in a Resources JSON file, and then renders those paints. Plain
 * paints only supply a tint color. Patterned paints produce recolored copies of part textures and
 * sprites, plus 64-pixel swatches for a picker. Every generated texture and sprite is cached in a
 * static dictionary keyed by file and id, so each combination is built once while the cached
 * object is alive. Pattern colors come from Sample, which combines seeded value noise with
 * geometric rules, while photo patterns are read by TileColor from pixels loaded lazily and stored
 * on the Paint itself.
 */
using System.Collections.Generic;
using TankTyrant.Meta;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// La palette de couleurs et de motifs peints sur un engin.
    /// </summary>
    public static class PaintArt
    {
        public const string Slot = "paint";
        /// <summary>
        /// Read by Paint.Price for every non-photo paint; photo paints are priced by TexturePrice
        /// instead.
        /// </summary>
        public const int PlainPrice = 20;
        public const int PatternPrice = 40;
        /// <summary>
        /// Length of one photo tile in pattern units. Texture samples at u = x/4, so a photo
        /// repeats every 144 source pixels, while Swatch stretches exactly one tile across its 64
        /// pixels.
        /// </summary>
        private const float TextureTile = 36f;

        /// <summary>Le catalogue : couleurs unies, motifs, puis les motifs photo.</summary>
        public static readonly Paint[] All = WithTextures(new[]
        {
            P("red", "#D93A3A"),
            P("orange", "#F08A24"),
            P("yellow", "#F2C230"),
            P("lime", "#9BD03A"),
            P("green", "#3E9E4A"),
            P("olive", "#6B7A3A"),
            P("mint", "#5FD3B0"),
            P("cyan", "#39B8E0"),
            P("blue", "#3A6FD9"),
            P("navy", "#2A3F70"),
            P("purple", "#7E4BC9"),
            P("pink", "#F27BB5"),
            P("white", "#EDEDED"),
            P("grey", "#8A8F99"),
            P("black", "#34343C"),
            P("brown", "#7A5132"),
            P("sand", "#D8C08A"),
            P("camo_forest", Pattern.Camo, "#4E6B34", "#2F4424", "#7A6A42", "#1E2A18"),
            P("camo_desert", Pattern.Camo, "#D8C08A", "#B8955E", "#8C6B44", "#E8D8AE"),
            P("camo_snow", Pattern.Camo, "#EEF2F5", "#B9C3CC", "#7D8894", "#DDE4EA"),
            P("camo_urban", Pattern.Camo, "#8A8F99", "#5C6069", "#C3C7CE", "#34363C"),
            P("camo_digital", Pattern.Digital, "#5B7A3A", "#3B5226", "#8A9A5A", "#2A3A1C"),
            P("tiger", Pattern.Tiger, "#F08A24", "#1E1A18"),
            P("zebra", Pattern.Zebra, "#F2F2F2", "#1E1E22"),
            P("race_stripes", Pattern.RaceStripes, "#3A6FD9", "#F2F2F2"),
            P("flames", Pattern.Flames, "#2B2B30", "#F2C230", "#F0602A", "#D9301E"),
            P("checker", Pattern.Checker, "#F2F2F2", "#1E1E22"),
            P("dots", Pattern.Dots, "#D93A3A", "#F2F2F2")
        });

        /// <summary>Un motif photo tel que le livre Resources/Paints/paints ;
        /// tant que le fichier est absent, le catalogue reste celui de base.</summary>
        [System.Serializable]
        private sealed class TextureEntry
        {
            /// <summary>
            /// JsonUtility maps public fields by name, so these names must match the JSON keys.
            /// rarity feeds TexturePrice, and any non-empty unlock makes OnlyWon true.
            /// </summary>
            public string id;
            public string rarity;
            public string file;
            public string unlock;
        }

        /// <summary>
        /// Motifs photo, triés du moins cher au plus cher.
        /// </summary>
        [System.Serializable]
        private sealed class TextureList
        {
            /// <summary>
            /// The initializer is what yields an empty photo list when no asset is found and a bare
            /// TextureList is used instead.
            /// </summary>
            public List<TextureEntry> paints = new List<TextureEntry>();
        }

        /// <summary>
        /// Runs during static initialization of All. Built-in paints keep their given order and
        /// come first, and photo paints are appended after them, sorted by price.
        /// </summary>
        private static Paint[] WithTextures(Paint[] builtIn)
        {
            // Resources.Load returns null when the asset is absent, and the catalogue is then the
            // built-in one alone.
            var asset = Resources.Load<TextAsset>("Paints/paints");
            var list = asset == null ? new TextureList() : JsonUtility.FromJson<TextureList>(asset.text);
            var textures = new List<Paint>();
            // Each photo paint gets white as its only color, so Tint and any code reading
            // Colors[0] see white rather than a hue.
            foreach (var e in list.paints)
                textures.Add(new Paint
                {
                    Id = e.id,
                    Pattern = Pattern.Texture,
                    Colors = new[] { Color.white },
                    File = e.file,
                    TextureRarity = e.rarity,
                    Unlock = e.unlock
                });
            // Cheaper photo paints come first, and equal prices fall back to ordinal id order: an
            // "episch" entry (260) sorts before a "legendarisch" one (600), and two 140 entries
            // sort by id.
            textures.Sort((a, b) => a.Price == b.Price
                ? string.CompareOrdinal(a.Id, b.Id)
                : a.Price.CompareTo(b.Price));
            var all = new List<Paint>(builtIn);
            all.AddRange(textures);
            return all.ToArray();
        }

        /// <summary>
        /// Only these exact strings are recognized; any other rarity, including null or a different
        /// casing, costs 140.
        /// </summary>
        private static int TexturePrice(string rarity)
        {
            switch (rarity)
            {
                case "legendarisch": return 600;
                case "episch": return 260;
                default: return 140;
            }
        }

        private static Paint P(string id, string hex)
        {
            return new Paint { Id = id, Pattern = Pattern.Plain, Colors = new[] { C(hex) } };
        }

        /// <summary>
        /// Colors keep the order given. Sample reads up to index 3 for Camo, Digital and Flames and
        /// up to index 1 for the other patterns, so the hex count must cover that.
        /// </summary>
        private static Paint P(string id, Pattern pattern, params string[] hex)
        {
            var colors = new Color[hex.Length];
            for (int i = 0; i < hex.Length; i++) colors[i] = C(hex[i]);
            return new Paint { Id = id, Pattern = pattern, Colors = colors };
        }

        private static Color C(string hex)
        {
            // A string that fails to parse becomes white rather than throwing.
            return ColorUtility.TryParseHtmlString(hex, out var c) ? c : Color.white;
        }

        /// <summary>La teinte d'un engin : blanc avec un motif, sinon sa couleur unie.</summary>
        public static Color? Tint(string id)
        {
            var p = Find(id);
            // Unknown ids give null. Every patterned paint, photo ones included, gives white, and
            // a plain paint gives its single color.
            return p == null ? (Color?)null : (p.IsPattern ? Color.white : p.Colors[0]);
        }

        public static Paint Find(string id)
        {
            // Linear search over All, so if ids are duplicated the first match wins; null or empty
            // ids return null without searching.
            return string.IsNullOrEmpty(id) ? null : System.Array.Find(All, p => p.Id == id);
        }

        /// <summary>
        /// These caches are never pruned. The "&amp;&amp; hit" checks use Unity's object truth
        /// test, so an entry whose texture or sprite was destroyed is rebuilt and overwritten.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Painted = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Sprite> PaintedSprites = new Dictionary<string, Sprite>();
        private static readonly Dictionary<string, Texture2D> Swatches = new Dictionary<string, Texture2D>();

        /// <summary>
        /// L'image d'un morceau d'engin peinte au motif du catalogue, sinon rien.
        /// </summary>
        public static Texture2D Texture(string file, string id)
        {
            var paint = Find(id);
            // Plain paints have no painted texture; callers are expected to use Tint for them.
            if (paint == null || !paint.IsPattern) return null;
            var key = file + "|" + id;
            if (Painted.TryGetValue(key, out var hit) && hit) return hit;
            var source = BrulArt.Texture(file);
            // GetPixels32 needs a CPU-readable texture, so non-readable sources give null.
            if (source == null || !source.isReadable) return null;

            // Pixels are stored row by row, so index y * width + x addresses column x of row y.
            var pixels = source.GetPixels32();
            int width = source.width;
            int height = source.height;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = y * width + x;
                    var px = pixels[i];
                    // Fully transparent pixels are left untouched so the outline of the part is
                    // kept.
                    if (px.a == 0) continue;
                    // u and v are in pattern units of four pixels each, and fu and fv are
                    // fractions of the image for Flames and RaceStripes. On an 80-pixel-wide
                    // image, pixel (40, 8) gives u=10, v=2, fu=0.5.
                    var tint = Sample(paint, x / 4f, y / 4f, x / (float)width, y / (float)height);
                    // The pattern multiplies the source shading channel by channel and alpha is
                    // kept; a red of 200 under a tint red of 0.5 becomes 100.
                    pixels[i] = new Color32(
                        (byte)(px.r * tint.r), (byte)(px.g * tint.g),
                        (byte)(px.b * tint.b), px.a);
                }
            }

            // No mipmaps and clamped edges; the filter mode is copied so the painted part scales
            // like the original.
            var full = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                filterMode = source.filterMode,
                wrapMode = TextureWrapMode.Clamp
            };
            hit = full;
            hit.SetPixels32(pixels);
            hit.Apply(false);
            // The texture is cached under file and id before it is returned, so later calls reuse
            // it.
            return Painted[key] = hit;
        }

        /// <summary>Le même morceau avec son point d'accroche intact pour l'emplacement.</summary>
        public static Sprite Sprite(Sprite original, string file, string id)
        {
            // Falls back to the unpainted sprite whenever no painted texture can be made or no
            // original is given.
            var full = Texture(file, id);
            if (full == null || original == null) return original;
            // The rect and the pivot are part of the key because one file may be cut into several
            // sprites with different anchors.
            var key = file + "|" + id + "|" + original.rect + "|" + original.pivot;
            if (PaintedSprites.TryGetValue(key, out var hit) && hit) return hit;
            // Sprite.pivot is in pixels within the rect, but Sprite.Create expects a 0..1 pivot; a
            // pivot of (16, 8) in a 32×16 rect becomes (0.5, 0.5).
            var pivot = new Vector2(original.pivot.x / original.rect.width, original.pivot.y / original.rect.height);
            return PaintedSprites[key] = UnityEngine.Sprite.Create(full, original.rect, pivot, original.pixelsPerUnit);
        }

        /// <summary>
        /// Une vignette carrée de la couleur ou du motif, pour le sélecteur.
        /// </summary>
        public static Texture2D Swatch(string id)
        {
            var paint = Find(id);
            if (paint == null) return null;
            // Swatches depend only on the paint, so the id alone is the cache key.
            if (Swatches.TryGetValue(id, out var hit) && hit) return hit;
            const int size = 64;
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Photo paints map the 64 pixels onto one full tile, other patterns step 0.9
                    // units per pixel so u and v span about 0 to 57, and plain paints are a single
                    // flat color.
                    var c = paint.Pattern == Pattern.Texture
                        ? TileColor(paint, x / (float)size * TextureTile, y / (float)size * TextureTile)
                        : (paint.IsPattern
                            ? Sample(paint, x * 0.9f, y * 0.9f, x / (float)size, y / (float)size)
                            : paint.Colors[0]);
                    // Unity stores pixel rows from the bottom, so shade runs from 0.82 on the
                    // bottom row to about 1.0 on the top row, and alpha is forced to 1.
                    float shade = 0.82f + 0.18f * (y / (float)size);
                    pixels[y * size + x] = new Color(c.r * shade, c.g * shade, c.b * shade, 1f);
                }

            var full = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            hit = full;
            hit.SetPixels32(pixels);
            hit.Apply(false);
            return Swatches[id] = hit;
        }

        /// <summary>La couleur d'un motif au point (u, v) de l'engin.</summary>
        private static Color Sample(Paint paint, float u, float v, float fu, float fv)
        {
            var colors = paint.Colors;
            switch (paint.Pattern)
            {
                case Pattern.Camo:
                {
                    // Camo layers three noise fields with different seeds and scales. The checks
                    // run in priority order: colors[3] where the third field is high, then
                    // colors[2], then colors[1] over colors[0].
                    float large = Noise(u / 14f, v / 14f, 1) * 0.7f + Noise(u / 6f, v / 6f, 2) * 0.3f;
                    float other = Noise(u / 11f + 40f, v / 11f, 3) * 0.7f + Noise(u / 5f, v / 5f + 9f, 4) * 0.3f;
                    if (Noise(u / 9f, v / 9f + 70f, 5) > 0.68f) return colors[3];
                    if (other > 0.58f) return colors[2];
                    return large > 0.52f ? colors[1] : colors[0];
                }
                case Pattern.Digital:
                {
                    // des carrés nets, en blocs de 3
                    float bx = Mathf.Floor(u / 3f) * 3f, by = Mathf.Floor(v / 3f) * 3f;
                    float n = Noise(bx / 12f, by / 12f, 1);
                    if (Noise(bx / 9f + 30f, by / 9f, 2) > 0.66f) return colors[3];
                    if (n > 0.6f) return colors[1];
                    return n < 0.35f ? colors[2] : colors[0];
                }
                case Pattern.Tiger:
                {
                    // bandes diagonales ondulées
                    float t = Mathf.Sin((u * 0.9f + v * 0.35f) * 0.55f + Noise(u / 10f, v / 10f, 7) * 3f);
                    return t > 0.55f ? colors[1] : colors[0];
                }
                case Pattern.Zebra:
                {
                    float t = Mathf.Sin((u * 0.25f + v) * 0.6f + Noise(u / 12f, v / 12f, 8) * 4f);
                    return t > 0.1f ? colors[1] : colors[0];
                }
                case Pattern.RaceStripes:
                {
                    // deux bandes de part et d'autre du centre
                    float d = Mathf.Abs(fv - 0.55f);
                    if (d > 0.05f && d < 0.13f) return colors[1];
                    return colors[0];
                }
                case Pattern.Flames:
                {
                    // flammes ondulées
                    float w = fu + 0.18f * Mathf.Sin(fv * 18f + Noise(fu * 6f, fv * 6f, 9) * 3f);
                    if (w > 0.78f) return colors[1];
                    if (w > 0.66f) return colors[2];
                    return w > 0.56f ? colors[3] : colors[0];
                }
                case Pattern.Texture:
                    return TileColor(paint, u, v);
                case Pattern.Checker:
                    // Squares are 6 units wide, and the parity of the two floored indices
                    // alternates the colors.
                    return ((Mathf.Floor(u / 6f) + Mathf.Floor(v / 6f)) % 2 == 0) ? colors[0] : colors[1];
                case Pattern.Dots:
                {
                    // Cells are 7 units wide, and odd rows shift by half a cell. A squared
                    // distance under 0.09 means a radius of 0.3 cell, so each dot is 0.6 cell
                    // across.
                    float gx = u / 7f, gy = v / 7f;
                    float row = Mathf.Floor(gy);
                    float cx = Mathf.Repeat(gx + (row % 2) * 0.5f, 1f) - 0.5f;
                    float cy = Mathf.Repeat(gy, 1f) - 0.5f;
                    return (cx * cx + cy * cy) < 0.09f ? colors[1] : colors[0];
                }
                default:
                    // Plain paints end here with their single color.
                    return colors[0];
            }
        }

        /// <summary>Bruit de valeur lissé, reproductible, dans 0..1.</summary>
        private static float Noise(float x, float y, int seed)
        {
            // Value noise: four lattice corners are hashed and then blended bilinearly. The result
            // stays in 0..1 because every corner value does.
            int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
            float xf = x - xi, yf = y - yi;
            // adoucissement en S
            xf = xf * xf * (3f - 2f * xf);
            yf = yf * yf * (3f - 2f * yf);
            float a = Hash(xi, yi, seed);
            float b = Hash(xi + 1, yi, seed);
            float c = Hash(xi, yi + 1, seed);
            float d = Hash(xi + 1, yi + 1, seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, xf), Mathf.Lerp(c, d, xf), yf);
        }

        private static float Hash(int x, int y, int seed)
        {
            // Overflow must wrap here rather than throw. The uint casts make the right shifts
            // logical, and the same inputs always give the same value.
            unchecked
            {
                int h = x * 374761393 + y * 668265263 + seed * 2147483647;
                h = (h ^ (int)((uint)h >> 13)) * 1274126177;
                h = h ^ (int)((uint)h >> 16);
                // The low 16 bits divided by 65535 give a value from 0 to 1 inclusive.
                return (h & 0xFFFF) / 65535f;
            }
        }

        /// <summary>La couleur du motif photo au point (u, v), répétée tous les TextureTile.</summary>
        private static Color TileColor(Paint paint, float u, float v)
        {
            // The photo pixels load on first use and are kept on the Paint. If loading fails,
            // white is returned and nothing is stored, so the next call tries again.
            if (paint.Tile == null)
            {
                var source = Resources.Load<Texture2D>("Paints/" + paint.File);
                if (source == null || !source.isReadable) return Color.white;
                paint.Tile = source.GetPixels32();
                // Tile is indexed as a square of width by width, so the photo is expected to be
                // square.
                paint.TileSize = source.width;
            }

            int size = paint.TileSize;
            // Mathf.Repeat wraps values past the tile and negative ones; with u=45 and a 256-pixel
            // photo, 45/36*256 = 320 wraps to column 64.
            int x = (int)Mathf.Repeat(u / TextureTile * size, size);
            int y = (int)Mathf.Repeat(v / TextureTile * size, size);
            // The clamps keep float rounding from reaching index size.
            return paint.Tile[Mathf.Clamp(y, 0, size - 1) * size + Mathf.Clamp(x, 0, size - 1)];
        }

        /// <summary>
        /// Tile and TileSize are a lazily filled pixel cache used by TileColor.
        /// </summary>
        public sealed class Paint
        {
            public string Id;
            public Pattern Pattern;
            public Color[] Colors;
            public string File;
            public string TextureRarity;
            public string Unlock;
            internal Color32[] Tile;
            internal int TileSize;

            /// <summary>
            /// Any non-empty Unlock value marks the paint as won only, not bought.
            /// </summary>
            public bool OnlyWon => !string.IsNullOrEmpty(Unlock);

            public bool IsPattern => Pattern != Pattern.Plain;

            public int Price
            {
                get
                {
                    // Photo paints cost 140, 260 or 600 by rarity, patterns 40 and plain colors
                    // 20.
                    if (Pattern == Pattern.Texture) return TexturePrice(TextureRarity);
                    return IsPattern ? PatternPrice : PlainPrice;
                }
            }

            public string Rarity
            {
                get
                {
                    if (Pattern == Pattern.Texture) return TextureRarity;
                    return IsPattern ? "zeldzaam" : "gewoon";
                }
            }

            /// <summary>
            /// The display name is looked up under "paint." plus the id, e.g. "paint.camo_snow".
            /// </summary>
            public string Name => GameText.Get("paint." + Id);
        }

        public enum Pattern
        {
            Plain = 0,
            Camo = 1,
            Digital = 2,
            Tiger = 3,
            Zebra = 4,
            RaceStripes = 5,
            Flames = 6,
            Checker = 7,
            Dots = 8,
            Texture = 9
        }
    }
}
