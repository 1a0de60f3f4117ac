using System.Collections.Generic;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// The in-game speech bubble (G7). A rounded panel with a sharp tail pointing at the speaker's mouth.
    /// UI is IMGUI here, so the whole bubble is one texture: panel and tail are SDF shapes joined with a
    /// smooth minimum, so they share one continuous ink outline and cream fill without two layout passes.
    public static class SpeechBubble
    {
        public const float TailHeight = 14f; // logical px
        public const float TipFromLeft = 16f;

        static readonly Dictionary<long, Texture2D> Cache = new();
        static readonly Color Cream = new Color32(255, 251, 240, 255);
        static readonly Color Ink = new Color32(28, 22, 34, 255);

        /// Draw the bubble and return the logical rect of its text panel. The bubble's point at tipX,
        /// the tail's tip, sits on the mouth and the panel rises above it. pop scales the bubble about its tip.
        public static Rect Draw(float tipX, float tipY, float bodyW, float bodyH, float scale, float pop = 1f)
        {
            // The rect spans panel and tail and scales about the tip. For example, tipX 100, tipY
            // 200, bodyW 120, bodyH 40 and pop 1 give x 84, y 146, width 120 and height 54.
            var rect = new Rect(tipX - TipFromLeft * pop, tipY - (TailHeight + bodyH) * pop, bodyW * pop,
                (bodyH + TailHeight) * pop);
            // Only Repaint draws.
            if (Event.current.type == EventType.Repaint)
            {
                // Scales below 1 are raised to 1, so the texture never has fewer pixels than
                // logical px.
                var px = Mathf.Max(1f, scale);
                var tex = Texture(Mathf.RoundToInt(bodyW * px), Mathf.RoundToInt((bodyH + TailHeight) * px),
                    Mathf.RoundToInt(TailHeight * px), Mathf.RoundToInt(TipFromLeft * px), px);
                GUI.DrawTexture(rect, tex, ScaleMode.StretchToFill, true);
            }
            // The returned rect covers only the panel, without the tail, so text is laid out above
            // the tail.
            return new Rect(rect.x, rect.y, rect.width, bodyH * pop);
        }

        // ── SDF shapes (logical px, y down) ───────────────────────────────────

        static Texture2D Texture(int w, int h, int tail, int tipX, float px)
        {
            // The key packs width, height and px×100; tail and tipX derive from px, so they need
            // no bits. For example, w 200, h 80 and px 2 give (200<<40)|(80<<20)|200.
            var key = ((long)w << 40) | ((long)h << 20) | Mathf.RoundToInt(px * 100);
            // The null check also catches textures Unity has already destroyed.
            if (Cache.TryGetValue(key, out var cached) && cached != null) return cached;
            // Past 48 entries the whole cache is destroyed and rebuilt, which keeps memory
            // bounded.
            if (Cache.Count > 48)
            {
                foreach (var t in Cache.Values) if (t != null) Object.Destroy(t);
                Cache.Clear();
            }

            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
                { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color32[w * h];

            var stroke = 3f * px;              // ink outline width
            var bodyBottom = h - tail;
            // The radius stays below half the panel height, so opposite corner arcs never overlap.
            var r = Mathf.Min(TipFromLeft * px, (float)bodyBottom / 2 - 1);
            var body = new Vector2(w / 2f, h - bodyBottom / 2f);
            var half = new Vector2(w / 2f - 1, bodyBottom / 2f - 1);
            // Texture row 0 is drawn at the bottom, so the tip sits at the bottom edge and the
            // panel fills the upper rows.
            var tip = new Vector2(tipX, 1.5f);
            // The triangle's base is sunk r/2 into the panel, so the two shapes overlap and merge
            // into one outline.
            var a = new Vector2(tipX + 3 * px, tail + r * 0.5f);
            var b = new Vector2(tipX + 19 * px, tail + r * 0.5f);

            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                {
                    var p = new Vector2(x + 0.5f, y + 0.5f);
                    var d = SmoothMin(RoundedBox(p - body, half, r), Triangle(p, tip, a, b), 3f * px);
                    // This gives a one-pixel antialiased edge: d = -0.5 is fully covered and d =
                    // 0.5 is empty.
                    var cover = Mathf.Clamp01(0.5f - d);
                    if (cover <= 0) continue;
                    // This fades from ink to cream over one pixel past the stroke. At px 1, d =
                    // -2.5 is ink and d = -3.5 is cream.
                    var inner = Color.Lerp(Cream, Ink, Mathf.Clamp01(d + stroke + 0.5f));
                    inner.a = cover;
                    pixels[y * w + x] = inner;
                }

            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            Cache[key] = tex;
            return tex;
        }

        static float RoundedBox(Vector2 p, Vector2 half, float r)
        {
            var d = new Vector2(Mathf.Abs(p.x) - half.x + r, Mathf.Abs(p.y) - half.y + r);
            return new Vector2(Mathf.Max(d.x, 0), Mathf.Max(d.y, 0)).magnitude
                   + Mathf.Min(Mathf.Max(d.x, d.y), 0) - r;
        }

        // Closed-form signed distance to a triangle.
        static float Triangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            var e0 = b - a; var e1 = c - b; var e2 = a - c;
            var v0 = p - a; var v1 = p - b; var v2 = p - c;
            var pq0 = v0 - e0 * Mathf.Clamp01(Vector2.Dot(v0, e0) / Vector2.Dot(e0, e0));
            var pq1 = v1 - e1 * Mathf.Clamp01(Vector2.Dot(v1, e1) / Vector2.Dot(e1, e1));
            var pq2 = v2 - e2 * Mathf.Clamp01(Vector2.Dot(v2, e2) / Vector2.Dot(e2, e2));
            // The winding sign makes the result independent of vertex order.
            var s = Mathf.Sign(e0.x * e2.y - e0.y * e2.x);
            var d0 = new Vector2(pq0.sqrMagnitude, s * (v0.x * e0.y - v0.y * e0.x));
            var d1 = new Vector2(pq1.sqrMagnitude, s * (v1.x * e1.y - v1.y * e1.x));
            var d2 = new Vector2(pq2.sqrMagnitude, s * (v2.x * e2.y - v2.y * e2.x));
            var d = Mathf.Min(d0.x, Mathf.Min(d1.x, d2.x));
            var sign = Mathf.Min(d0.y, Mathf.Min(d1.y, d2.y));
            return -Mathf.Sqrt(d) * Mathf.Sign(sign);
        }

        /// <summary>
        /// This is a polynomial smooth minimum. It equals min(a, b) whenever |a − b| ≥ k, so only
        /// the joint is rounded.
        /// </summary>
        static float SmoothMin(float a, float b, float k)
        {
            var h = Mathf.Clamp01(0.5f + 0.5f * (b - a) / k);
            return Mathf.Lerp(b, a, h) - k * h * (1 - h);
        }
    }
}
