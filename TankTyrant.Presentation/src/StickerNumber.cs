/*
 * Builds and caches numbered edition stickers: Numbered loads a base texture and four digit
 * textures from Resources and alpha-blends the padded serial onto a copy of the base, and
 * NumberedSprite wraps that result in a sprite sized to a requested world width. Successful
 * textures are cached per (id, number) and sprites per (id, number, width), so repeated calls
 * reuse the same objects.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// Numbered edition stickers: a four-digit serial baked onto the sticker's base texture,
    /// shown on a turret plate.
    public static class StickerNumber
    {
        public static bool IsNumbered(string stickerId) =>
            stickerId == "stk_alpha" || stickerId == "stk_closed_beta" || stickerId == "stk_open_beta"
            || stickerId == "stk_founder";

        /// The plate's center, mirrored to the tank's side.
        public static Vector2 PlateCenter(BrulArt.Side side) => new(-33.625f * (side.aimSign < 0 ? -1 : 1), 61.125f);

        /// Digit slot centers as offsets from the texture's center, in fractions of its size.
        static readonly Vector2[] Slots =
        {
            new(0.0136f, 0), new(0.1168f, 0), new(0.2201f, 0), new(0.3234f, 0),
        };
        public static readonly Vector2 PlateSize = new(46, 18);
        /// <summary>
        /// Clamps to 1..9999 and pads to four digits: 0 gives "0001", 42 gives "0042", 12345 gives
        /// "9999".
        /// </summary>
        public static string Text(int number) => Mathf.Clamp(number, 1, 9999).ToString("0000");

        static readonly Dictionary<(string, int), Texture2D> Textures = new();

        public static Texture2D Numbered(string stickerId, int number)
        {
            var key = (stickerId, number);
            if (Textures.TryGetValue(key, out var cached) && cached != null) return cached;
            // Drops the first four characters, so an id shorter than four characters throws.
            var id = stickerId.Substring(4); // stk_alpha -> alpha
            var basis = Resources.Load<Texture2D>("Brul/serial/" + id + "/basis");
            // The base must be readable because its pixels are copied on the CPU.
            if (basis == null || !basis.isReadable) return Textures[key] = null;
            var tex = new Texture2D(basis.width, basis.height, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 2,
            };
            var pixels = basis.GetPixels32();
            var digits = Text(number);
            for (var n = 0; n < 4; n++)
            {
                var dg = Resources.Load<Texture2D>("Brul/serial/" + id + "/cijfers/" + digits[n]);
                if (dg == null || !dg.isReadable) return Textures[key] = null;
                var dpx = dg.GetPixels32();
                // Places the digit's center at the slot offset; for a 512-wide base, slot 0.1168
                // and a 40-wide digit, 512 × 0.6168 − 20 ≈ 295.8, rounded to 296.
                var x0 = Mathf.RoundToInt(basis.width * (0.5f + Slots[n].x) - dg.width / 2f);
                var y0 = Mathf.RoundToInt(basis.height * (0.5f + Slots[n].y) - dg.height / 2f);
                for (var y = 0; y < dg.height; y++)
                for (var x = 0; x < dg.width; x++)
                {
                    var tx = x0 + x;
                    var ty = y0 + y;
                    // Digit pixels that fall outside the base are clipped.
                    if (tx < 0 || ty < 0 || tx >= basis.width || ty >= basis.height) continue;
                    var src = dpx[y * dg.width + x];
                    if (src.a == 0) continue;
                    // Blend the digit over the base by its alpha.
                    var dst = pixels[ty * basis.width + tx];
                    // With src.a 128, f ≈ 0.5, so src.r 255 over dst.r 0 gives 128; alpha takes
                    // the larger value, so a digit never makes the base more transparent.
                    var f = src.a / 255f;
                    pixels[ty * basis.width + tx] = new Color32(
                        (byte)(src.r * f + dst.r * (1 - f)),
                        (byte)(src.g * f + dst.g * (1 - f)),
                        (byte)(src.b * f + dst.b * (1 - f)),
                        (byte)Mathf.Max(dst.a, src.a));
                }
            }
            tex.SetPixels32(pixels);
            // Rebuilds the mip chain and releases the CPU copy, so the result is no longer
            // readable.
            tex.Apply(true, true);
            return Textures[key] = tex;
        }

        static readonly Dictionary<(string, int, float), Sprite> Sprites = new();

        /// A numbered sticker as a sprite at an explicit world width.
        public static Sprite NumberedSprite(string stickerId, int number, float worldWidth)
        {
            var key = (stickerId, number, worldWidth);
            if (Sprites.TryGetValue(key, out var cached) && cached != null) return cached;
            var tex = Numbered(stickerId, number);
            if (tex == null || worldWidth <= 0) return null;
            // Pixels per unit is the texture width over worldWidth, so a 512-px texture at width
            // 46 gives about 11.1 and spans 46 units.
            return Sprites[key] = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                new Vector2(0.5f, 0.5f), tex.width / worldWidth);
        }
    }
}
