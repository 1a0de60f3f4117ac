using System;
using System.Collections.Generic;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    // Interface glyphs (search, carets, heart, hanger, glasses). Each shape is described as a
    // distance function, rendered once into a texture (white body, dark rim), cached per icon
    // and tinted at draw time.
    public static class UiIcons
    {
        public enum Icon
        {
            Search,
            CaretDown,
            CaretUp,
            Heart,
            Hanger,
            Glasses,
        }

        const int Size = 96;     // texels per icon
        const float Ink = 3.4f;  // rim width in grid units

        static readonly Dictionary<Icon, Texture2D> Cache = new Dictionary<Icon, Texture2D>();

        public static Texture2D Get(Icon icon)
        {
            // Unity can destroy a texture while the dictionary still holds it, and such an entry
            // compares equal to null. The check forces a rebuild in that case.
            if (Cache.TryGetValue(icon, out Texture2D cached) && cached != null)
            {
                return cached;
            }
            Texture2D built;
            switch (icon)
            {
                case Icon.Search:
                    // The glass circle shares the magnifier ring's centre and shift. Its radius 11
                    // stays inside the ring's inner edge at 14 - 4.2 = 9.8 plus the rim.
                    built = Make(Moved(Magnifier, -0.7f, -0.7f),
                        Moved(p => Circle(p, new Vector2(27f, 27f), 11f), -0.7f, -0.7f));
                    break;
                case Icon.CaretDown:
                    // Subtracting 2.5 grows the triangle by 2.5 grid units, which rounds its
                    // corners.
                    built = Make(p => Polygon(p, new Vector2(16, 23), new Vector2(48, 23), new Vector2(32, 43)) - 2.5f);
                    break;
                case Icon.CaretUp:
                    built = Make(p => Polygon(p, new Vector2(16, 41), new Vector2(32, 21), new Vector2(48, 41)) - 2.5f);
                    break;
                case Icon.Heart:
                    built = Make(Moved(Heart, 0f, -2.5f));
                    break;
                case Icon.Hanger:
                    built = Make(Moved(Hanger, 0f, 6f));
                    break;
                case Icon.Glasses:
                    // Lenses carry a faint body behind the pair so they read as filled, not as rings.
                    built = Make(Moved(Glasses, 0f, -0.5f),
                        Moved(p => Mathf.Min(Box(p, new Vector2(18f, 32f), 8.5f, 7f, 4f),
                                             Box(p, new Vector2(46f, 32f), 8.5f, 7f, 4f)), 0f, -0.5f));
                    break;
                default:
                    built = null;
                    break;
            }
            // An unknown enum value caches and returns null. A null entry fails the check above,
            // so it is rebuilt on every call.
            return Cache[icon] = built;
        }

        // Draws the icon centred in `r`, tinted by multiplying the current GUI tint.
        public static void Draw(Rect r, Icon icon, Color color)
        {
            // Drawing happens only on Repaint. Layout and input events return before touching
            // GUI.color.
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }
            float side = Mathf.Min(r.width, r.height);
            Color t = GUI.color;
            // The tint multiplies the current GUI.color, so an enclosing fade or disabled tint
            // still applies. The old tint is restored afterwards.
            GUI.color = color * t;
            GUI.DrawTexture(new Rect(r.center.x - side / 2f, r.center.y - side / 2f, side, side), Get(icon), ScaleMode.ScaleToFit, true);
            GUI.color = t;
        }

        // A tab-styled button showing a tinted icon and an optional hover tip.
        public static bool Button(Rect r, Icon icon, bool on, Color onColor, string tip,
            Color? offColor = null)
        {
            // The tab is drawn first so the glyph paints over it. Pressing is decided by the tab
            // alone.
            bool pressed = UiKit.Tab(r, "", on, 0);
            float side = Mathf.Min(r.height, r.width) * 0.72f;
            // On short buttons (under 44 px high) the glyph is lifted less.
            bool stacked = r.height < 44f;
            bool hot = GUI.enabled && r.Contains(Event.current.mousePosition);
            // Raised slightly above centre, and one more pixel while hovered.
            float cy = r.center.y - (stacked ? 2.2f : 3.2f) - (hot ? 1f : 0f);
            var glyph = new Rect(r.center.x - side / 2f, cy - side / 2f, side, side);
            // An explicit offColor overrides both the hover white and UiKit.Soft when the button
            // is off.
            var colour = on ? onColor : (offColor ?? (hot ? Color.white : UiKit.Soft));
            Draw(glyph, icon, colour);
            if (!string.IsNullOrEmpty(tip))
            {
                HoverText.Request(r, tip);
            }
            return pressed;
        }

        // A copy of a shape shifted by (dx, dy) texels.
        static Func<Vector2, float> Moved(Func<Vector2, float> shape, float dx, float dy)
        {
            return p => shape(p - new Vector2(dx, dy));
        }

        // Circle + diagonal handle: the search glyph.
        static float Magnifier(Vector2 p)
        {
            return Mathf.Min(Mathf.Abs((p - new Vector2(27f, 27f)).magnitude - 14f) - 4.2f,
                             Segment(p, new Vector2(38f, 38f), new Vector2(51f, 51f)) - 5.6f);
        }

        // Clothes hanger: a hook ring above a triangular bar.
        static float Hanger(Vector2 p)
        {
            var c = new Vector2(32f, 14f);
            float ring = Mathf.Abs((p - c).magnitude - 6f) - 2.6f;
            // One quarter of the ring is left open, with round ends, so it reads as a hook.
            if (p.x < c.x && p.y > c.y)
            {
                ring = Mathf.Min((p - new Vector2(26f, 14f)).magnitude - 2.6f,
                                 (p - new Vector2(32f, 20f)).magnitude - 2.6f);
            }
            float bottom = Mathf.Min(
                Segment(p, new Vector2(32f, 20f), new Vector2(32f, 24f)) - 2.6f,
                Segment(p, new Vector2(32f, 24f), new Vector2(7f, 44f)) - 2.6f);
            return Mathf.Min(ring, Mathf.Min(bottom,
                Mathf.Min(Segment(p, new Vector2(32f, 24f), new Vector2(57f, 44f)) - 2.6f,
                          Segment(p, new Vector2(7f, 44f), new Vector2(57f, 44f)) - 2.6f)));
        }

        // A pair of lenses and the bridge between them.
        static float Glasses(Vector2 p)
        {
            return Mathf.Min(
                Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Abs(Box(p, new Vector2(18f, 32f), 11f, 9.5f, 5.5f)) - 2.6f,
                                                       Mathf.Abs(Box(p, new Vector2(46f, 32f), 11f, 9.5f, 5.5f)) - 2.6f),
                                              Segment(p, new Vector2(29f, 28.5f), new Vector2(32f, 25.5f)) - 2.2f),
                                    Segment(p, new Vector2(32f, 25.5f), new Vector2(35f, 28.5f)) - 2.2f),
                           Segment(p, new Vector2(7f, 27f), new Vector2(3f, 23f)) - 2.2f),
                          Segment(p, new Vector2(57f, 27f), new Vector2(61f, 23f)) - 2.2f);
        }

        // Heart distance function; `g` is in grid units.
        static float Heart(Vector2 g)
        {
            // The heart is mirrored about x = 32, and y is flipped so its tip sits at grid y = 52.
            // It is scaled so one unit of the unit heart equals 33 grid units, and the result is
            // multiplied back by 33 to stay in grid units.
            var p = new Vector2(Mathf.Abs(g.x - 32f) / 33f, (52f - g.y) / 33f);
            float sd;
            if (p.y + p.x > 1f)
            {
                sd = (p - new Vector2(0.25f, 0.75f)).magnitude - Mathf.Sqrt(2f) / 4f;
            }
            else
            {
                float m = 0.5f * Mathf.Max(p.x + p.y, 0f);
                sd = Mathf.Sqrt(Mathf.Min((p - new Vector2(0f, 1f)).sqrMagnitude,
                                          (p - new Vector2(m, m)).sqrMagnitude)) * Mathf.Sign(p.x - p.y);
            }
            return sd * 33f;
        }

        static float Circle(Vector2 p, Vector2 c, float r)
        {
            return (p - c).magnitude - r;
        }

        static float Segment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            // A zero-length segment makes this 0/0 = NaN, so a and b must differ.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return (p - (a + ab * t)).magnitude;
        }

        // Rounded-box distance, centred at c.
        static float Box(Vector2 p, Vector2 c, float hw, float hh, float r)
        {
            float dx = Mathf.Abs(p.x - c.x) - (hw - r);
            float dy = Mathf.Abs(p.y - c.y) - (hh - r);
            // The corner radius r must not exceed hw or hh. Otherwise the inner box size goes
            // negative.
            return new Vector2(Mathf.Max(dx, 0f), Mathf.Max(dy, 0f)).magnitude + Mathf.Min(Mathf.Max(dx, dy), 0f) - r;
        }

        // Signed distance to a polygon without caring about winding order.
        static float Polygon(Vector2 p, params Vector2[] v)
        {
            float best = float.MaxValue, sign = 0f;
            bool sameSide = true;
            for (int i = 0; i < v.Length; i++)
            {
                // The modulo wraps the last vertex back to the first, closing the polygon.
                Vector2 a = v[i], b = v[(i + 1) % v.Length];
                best = Mathf.Min(best, Segment(p, a, b));
                float cross = (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x);
                // The first edge fixes the reference side. Inside means every edge's cross product
                // has the same sign, which holds for convex polygons of either winding. A point
                // exactly on an edge line gives a sign of 0, which counts as a different side.
                if (sign == 0f)
                {
                    sign = Mathf.Sign(cross);
                }
                else if (Mathf.Sign(cross) != sign)
                {
                    sameSide = false;
                }
            }
            // A negative result means inside, a positive one outside.
            return sameSide ? -best : best;
        }

        // `shape` becomes a white body with a dark rim `Ink` wide; `glass`, if given, adds a
        // translucent white fill inside its own outline.
        static Texture2D Make(Func<Vector2, float> shape, Func<Vector2, float> glass = null)
        {
            var t = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };
            var px = new Color32[Size * Size];
            // Shapes are described on a 64-unit grid, sampled here at Size texels.
            float scale = 64f / Size;
            // Texels outside every shape stay transparent (the array starts cleared).
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    // Texel centres are sampled, and y is flipped because texture row 0 is the
                    // bottom while the shapes put y = 0 at the top. With Size 96 and scale 2/3,
                    // texel (0, 95) samples grid point (1/3, 1/3).
                    var pos = new Vector2((x + 0.5f) * scale, (Size - 1 - y + 0.5f) * scale);
                    float d = shape(pos);
                    // Coverage ramps over one texel around the edge: d = 0 gives 0.5, and a point
                    // one third of a grid unit inside (one texel) gives 1.
                    float cov = Mathf.Clamp01(0.5f - d / scale);
                    // The same shape grown by Ink. Its coverage sets the alpha, so the rim lies
                    // outside the shape's own edge and the icon's drawn extent is Ink larger than
                    // the distance function.
                    float solid = Mathf.Clamp01(0.5f - (d - Ink) / scale);
                    // The glass fill is capped at 0.3 alpha, so it is translucent even fully
                    // inside its outline.
                    float glass3 = glass != null ? Mathf.Clamp01(0.5f - glass(pos) / scale) * 0.3f : 0f;
                    float a = Mathf.Max(solid, glass3);
                    // Fully transparent texels are skipped and keep the cleared value (0, 0, 0,
                    // 0).
                    if (a <= 0f)
                    {
                        continue;
                    }
                    // (solid - cov) / solid is 0 deep inside the shape and 1 in the rim band, so
                    // the body is white and the rim blends into UiKit.Outline. The Max guard
                    // avoids dividing by zero where solid is 0.
                    Color c = Color.Lerp(Color.white, UiKit.Outline, solid > 0f ? (solid - cov) / Mathf.Max(solid, 0.0001f) : 0f);
                    // Where only the glass fill reaches, the texel stays plain white so the fill
                    // never picks up the rim colour.
                    if (solid < glass3)
                    {
                        c = Color.white;
                    }
                    c.a = a;
                    px[y * Size + x] = c;
                }
            }
            t.SetPixels32(px);
            t.Apply();
            return t;
        }
    }
}
