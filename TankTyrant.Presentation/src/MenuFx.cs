using System;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    // Procedural textures (soft blobs, sparkles, light rays) and small drawing helpers
    // for the menus, so the look doesn't depend on asset files.
    public static class MenuFx
    {
        /// <summary>
        /// Each texture is built on first access and reused after that; HideFlags.DontSave keeps
        /// them out of scene saves.
        /// </summary>
        static Texture2D _dot, _puff, _sparkle, _ray, _streak, _ramp;

        // Soft horizontal ramp for card fades - alpha = smoothstep(0,1,1-u).
        public static Texture2D Ramp
        {
            get
            {
                // Width 64 and height 4: the ramp only varies along u. At u = 0.25, t = 0.75 and
                // alpha is about 0.84.
                return _ramp ?? (_ramp = Make(64, 4, (u, v) =>
                {
                    float t = 1.0f - u;
                    return new Color(1, 1, 1, t * t * (3 - 2 * t));
                }));
            }
        }

        // Soft round glow: alpha falls off as (1 - distance from centre)^2.2.
        public static Texture2D Dot
        {
            get
            {
                return _dot ?? (_dot = Make(64, 64, (u, v) =>
                {
                    // Distance is scaled by 2 so it reaches 1 at the edge midpoints; the corners
                    // clamp to alpha 0.
                    float d = Mathf.Sqrt((u - .5f) * (u - .5f) + (v - .5f) * (v - .5f)) * 2f;
                    return new Color(1, 1, 1, Mathf.Pow(Mathf.Clamp01(1f - d), 2.2f));
                }));
            }
        }

        // Cloud: several round lumps, lighter towards the top and darker underneath.
        public static Texture2D Puff
        {
            get
            {
                return _puff ?? (_puff = Make(128, 128, (u, v) =>
                {
                    float a = 0;
                    Lump(0.5f, 0.45f, 0.30f, ref u, ref v, ref a);
                    Lump(0.32f, 0.50f, 0.20f, ref u, ref v, ref a);
                    Lump(0.68f, 0.52f, 0.21f, ref u, ref v, ref a);
                    Lump(0.45f, 0.68f, 0.17f, ref u, ref v, ref a);
                    Lump(0.60f, 0.30f, 0.18f, ref u, ref v, ref a);
                    // Brightness runs from 0.72 to 1, rising with v and falling with u.
                    float l = Mathf.Lerp(0.72f, 1f, Mathf.Clamp01(0.5f + (v - .5f) * 0.9f - (u - .5f) * 0.5f));
                    return new Color(l, l, l, a);
                }));
            }
        }

        /// <summary>
        /// Merges by maximum, so overlapping lumps never add up past 1. The factor 7 makes each
        /// edge hard: alpha is 1 inside 6/7 of the radius.
        /// </summary>
        static void Lump(float cx, float cy, float r, ref float u, ref float v, ref float a)
        {
            float d = Mathf.Sqrt((u - cx) * (u - cx) + (v - cy) * (v - cy)) / r;
            a = Mathf.Max(a, Mathf.Clamp01((1f - d) * 7f));
        }

        public static Texture2D Sparkle
        {
            get
            {
                return _sparkle ?? (_sparkle = Make(64, 64, (u, v) =>
                {
                    float x = Mathf.Abs(u - .5f) * 2f, y = Mathf.Abs(v - .5f) * 2f;
                    // vertical and horizontal cross, narrowing towards the tips
                    float beam = Mathf.Max(Beam(x, y), Beam(y, x));
                    // round core
                    float core = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Sqrt(x * x + y * y) * 1.6f), 2f) * 0.6f;
                    return new Color(1, 1, 1, Mathf.Clamp01(Mathf.Max(beam, core)));
                }));
            }
        }

        static float Beam(float a, float b)
        {
            // The beam half-width shrinks from 0.145 at the centre to 0.015 at the tip, and its
            // brightness falls with a 1.5 power.
            return Mathf.Pow(Mathf.Clamp01(1f - a), 1.5f) * Mathf.Clamp01(1f - b / (0.13f * (1f - a) + 0.015f));
        }

        // Horizontal light ray, widening and fading out left-to-right with a soft edge.
        public static Texture2D Ray
        {
            get
            {
                return _ray ?? (_ray = Make(256, 64, (u, v) =>
                {
                    // At u = 0 the band covers 12% of the height, widening to all of it at u = 1.
                    float spread = 0.12f + 0.88f * u;
                    float edge = Mathf.Abs(v - .5f) * 2f / spread;
                    float band = Mathf.Clamp01((1f - edge) * 3f);
                    // Rises over the first twelfth of the width and then falls to 0 at the right
                    // edge.
                    float fade = Mathf.Clamp01(u * 12f) * Mathf.Pow(1f - u, 1.4f);
                    return new Color(1, 1, 1, band * fade);
                }));
            }
        }

        // Soft vertical streak for the sweeping button sparkle: a squared tent
        // across and a sine envelope that takes it to zero both ends.
        public static Texture2D Streak
        {
            get
            {
                return _streak ?? (_streak = Make(16, 64, (u, v) =>
                {
                    float c = Mathf.Clamp01(1 - Mathf.Abs(u - .5f) * 2);
                    float e = Mathf.Sin(v * Mathf.PI);
                    return new Color(1, 1, 1, c * c * e);
                }));
            }
        }

        static Texture2D Make(int w, int h, Func<float, float, Color> f)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontSave };
            var px = new Color[w * h];
            for (int y = 0; y < h; ++y)
            {
                for (int x = 0; x < w; ++x)
                {
                    // Samples pixel centres, so u and v stay inside (0,1) and never reach the
                    // edges.
                    px[y * w + x] = f((x + 0.5f) / w, (y + 0.5f) / h);
                }
            }
            t.SetPixels(px);
            // makeNoLongerReadable drops the CPU copy, so the pixels can't be read back or changed
            // later.
            t.Apply(false, true);
            return t;
        }

        // deterministic per-index hash in [0,1)
        public static float Frac(float v)
        {
            return v - Mathf.Floor(v);
        }

        public static float Hash(int n)
        {
            // Same n always gives the same value; the fraction keeps it in [0,1).
            return Frac(Mathf.Sin(n * 12.9898f + 78.233f) * 43758.547f);
        }

        // rotated, alpha-faded drawing of a procedural texture
        public static void Sprite(Texture2D tex, Vector2 c, Vector2 size, Color color, float angle = 0)
        {
            if (tex == null || color.a <= .003f)
            {
                return;
            }
            var saved = GUI.color;
            // Multiplies by the current GUI alpha, so the fade of an enclosing group still
            // applies.
            GUI.color = new Color(color.r, color.g, color.b, color.a * saved.a);
            if (Mathf.Abs(angle) > .01f)
            {
                var m = GUI.matrix;
                // Rotates about c: translate to the origin, rotate, translate back, on top of the
                // current matrix.
                GUI.matrix = m * Matrix4x4.Translate(c) * Matrix4x4.Rotate(Quaternion.Euler(0, 0, angle)) * Matrix4x4.Translate(-c);
                GUI.DrawTexture(new Rect(c.x - size.x / 2, c.y - size.y / 2, size.x, size.y), tex);
                GUI.matrix = m;
            }
            else
            {
                GUI.DrawTexture(new Rect(c.x - size.x / 2, c.y - size.y / 2, size.x, size.y), tex);
            }
            GUI.color = saved;
        }

        // Whoosh across a button: a streak of light rides the middle of the button
        // (inset from both ends) once every few seconds.
        public static void ButtonShine(Rect r, float time, float every = 4.5f)
        {
            // Draws only on Repaint, and only at quality level 1 or above.
            if (Event.current.type != EventType.Repaint || !GraphicsQuality.AtLeast(1))
            {
                return;
            }
            // The sweep takes the first 0.9 s of each `every`-second cycle. With every = 4.5, time
            // 9.45 gives t = 0.5.
            float t = time % every / 0.9f;
            if (t >= 1 || t <= 0)
            {
                return;
            }
            // The side insets scale with height, so the streak stays clear of the rounded ends.
            var m = new Rect(r.x + r.height * 0.42f, r.y + r.height * 0.1f, r.width - r.height * 0.84f, r.height * 0.72f);
            float hw = m.width * 0.11f;
            float cx = Mathf.Lerp(m.x - hw, m.xMax + hw, t);
            // Twelve slices, each faded by its distance from the streak's centre;
            // slices outside the button are skipped.
            const int n = 12;
            float step = hw * 2 / n;
            var streak = Streak;
            var saved = GUI.color;
            for (int i = 0; i < n; ++i)
            {
                float x0 = cx - hw + i * step;
                if (x0 < m.x || x0 + step > m.xMax)
                {
                    continue;
                }
                float fade = 1 - Mathf.Abs((x0 + step / 2 - cx) / hw);
                // Sin(t·π) fades the whole sweep in and out over its 0.9 s.
                GUI.color = new Color(1, 1, 1, saved.a * 0.32f * fade * fade * Mathf.Sin(t * Mathf.PI));
                // Samples only the middle 6% strip of the streak texture, its brightest column.
                GUI.DrawTextureWithTexCoords(new Rect(x0, m.y, step, m.height), streak, new Rect(0.47f, 0, 0.06f, 1));
            }
            GUI.color = saved;
        }
    }
}
