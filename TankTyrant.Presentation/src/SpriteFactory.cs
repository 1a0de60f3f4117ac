/*
 * Builds plain white sprites in code from a per-pixel alpha function and stores each in a static
 * field the first time it is read, so later reads return the same Sprite. Because every pixel is
 * white, callers give a shape its color through the SpriteRenderer tint. Create places a sprite on
 * a new child GameObject.
 */
using System;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// Procedural sprites. No external art pipeline: everything a tank arena needs is a primitive
    /// at these sizes, and generating them keeps the game self-contained and the repo free of
    /// binary assets. Textures are cached on first use.
    /// </summary>
    public static class SpriteFactory
    {
        private static Sprite _circle, _box, _square, _ring, _softDisc;

        public static Sprite Circle   => _circle ? _circle : (_circle = Make(64, 64, (x, y) =>
        {
            // 31.5 is the center of a 64-pixel grid. Alpha is 1 out to radius 31 and drops to 0 by
            // radius 32, which smooths the edge over one pixel.
            float dx = x - 31.5f, dy = y - 31.5f;
            return Mathf.Clamp01(32f - Mathf.Sqrt(dx * dx + dy * dy));
        }, 64f));

        /// <summary>Stadium-shaped sprite: the tank hull silhouette.</summary>
        public static Sprite Box      => _box ? _box : (_box = Make(64, 32, (x, y) =>
        {
            // Clamping the pixel center into the 8..56 by 8..24 box finds the nearest point on the
            // core, and the fade then works on the distance from that point, which rounds the
            // ends. For example, pixel (0,16) has cx 8 and dx -7.5, so alpha is 8 - 7.5 + 0.5 = 1.
            float cx = Mathf.Clamp(x + 0.5f, 8f, 56f), cy = Mathf.Clamp(y + 0.5f, 8f, 24f);
            float dx = x + 0.5f - cx, dy = y + 0.5f - cy;
            return Mathf.Clamp01(8f - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);
        }, 64f));

        /// <summary>
        /// The pivot is the bottom-left corner and the sprite uses 4 pixels per unit, so it is one
        /// world unit wide.
        /// </summary>
        public static Sprite Square   => _square ? _square : (_square = Sprite.Create(Filled(4, 4),
            new Rect(0, 0, 4, 4), Vector2.zero, 4f));

        public static Sprite Ring     => _ring ? _ring : (_ring = Make(64, 64, (x, y) =>
        {
            float d = Mathf.Sqrt((x - 31.5f) * (x - 31.5f) + (y - 31.5f) * (y - 31.5f));
            // Alpha peaks at distance 26 and falls to zero 5 pixels to either side, so the ring
            // spans radius 21 to 31.
            return Mathf.Clamp01(1f - Mathf.Abs(d - 26f) / 5f);
        }, 64f));

        public static Sprite SoftDisc => _softDisc ? _softDisc : (_softDisc = Make(64, 64, (x, y) =>
        {
            float d = Mathf.Sqrt((x - 31.5f) * (x - 31.5f) + (y - 31.5f) * (y - 31.5f)) / 32f;
            // a reaches 1 at d = 0.55, about 17.6 pixels from the center, and 0 at the edge. The
            // next line smooths that ramp with a smoothstep curve.
            float a = Mathf.Clamp01((1f - d) / 0.45f);
            return a * a * (3f - 2f * a);
        }, 64f));

        private static Sprite Make(int w, int h, Func<int, int, float> alpha, float pixelsPerUnit)
        {
            // Clamp wrapping stops bilinear filtering from pulling in pixels from the opposite
            // edge.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    pixels[y * w + x] = new Color32(255, 255, 255, (byte)(alpha(x, y) * 255));
            tex.SetPixels32(pixels);
            // Passing true marks the texture as no longer readable after upload, so its pixels
            // cannot be read back later.
            tex.Apply(false, true);
            return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), pixelsPerUnit);
        }

        private static Texture2D Filled(int w, int h)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            var pixels = new Color32[w * h];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(255, 255, 255, 255);
            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            return tex;
        }

        public static SpriteRenderer Create(string name, Transform parent, Sprite sprite, Color color, int order)
        {
            var go = new GameObject(name);
            // With false, the child keeps its local zero transform and so sits at the parent's
            // origin.
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<SpriteRenderer>();
            r.sprite = sprite;
            r.color = color;
            r.sortingOrder = order;
            return r;
        }
    }
}
