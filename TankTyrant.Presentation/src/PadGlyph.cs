using System;
using UnityEngine;
using TankTyrant.Pad;

namespace TankTyrant.Presentation.Game
{
    /// <summary>The face/shoulder/dpad buttons as drawn badges. Each is one Texture2D built from its own
    /// signed-distance field, so they stay crisp at any size and need no bundled PNGs.
    /// Coloured per family; Xbox wears the colours it printed.</summary>
    public static class PadGlyph
    {
        // Cached per submask rather than per ring colour: they're white-on-nothing and tint in immediate mode.
        static Texture2D _disc, _ring, _cross, _square, _triangle, _arrow;

        /// <summary>A real controller image from whoever owns the device (Steam Input), drawn ahead of the
        /// drawn badges when it can answer. Null means this process has nothing of the sort, and
        /// every caller keeps the drawn badges -- headless passes never set it.</summary>
        public static IPadGlyphSource Source;

        static Texture2D External(PadButton b)
        {
            IPadGlyphSource s = Source;
            if (s == null || b == PadButton.None) return null;
            // An inactive source returns null so the drawn badge is used for that frame only, and
            // the source is asked again next time.
            try { return s.Active ? s.Glyph(b) : null; }
            catch (Exception e)
            {
                // Once it has thrown, asking again next frame buys nothing but the same exception.
                Debug.LogWarning("[Pad] glyph source failed, using the drawn badges: " + e.Message);
                // Clearing the static drops the source for the rest of the process; only Boot sets
                // it again, and only while it is null.
                Source = null;
                return null;
            }
        }

        // What the button is called on the current family's controller. Not localized.
        public static string Label(PadButton b) => PadInput.Name(b);

        static bool Face(PadButton b) => b == PadButton.South || b == PadButton.East
                                      || b == PadButton.West  || b == PadButton.North;

        static bool Dpad(PadButton b) => b == PadButton.DpadUp || b == PadButton.DpadRight
                                      || b == PadButton.DpadDown || b == PadButton.DpadLeft;

        /// <summary>How wide Draw() will make a box that is h tall. A circle is h across; anything else is
        /// its 1.7:1 capsule, unless an external glyph brings its own aspect. Callers lay their controller
        /// out by this.</summary>
        public static float Width(PadButton b, float h)
        {
            Texture2D ext = External(b);
            // A zero-height texture would divide by zero, so it falls back to the drawn sizes.
            if (ext != null && ext.height > 0) return h * ext.width / ext.height;
            if (!Face(b) && !Dpad(b)) return h * 1.7f;
            return h;
        }

        public static void Draw(Rect r, PadButton b)
        {
            // Only Repaint draws; layout and input passes would otherwise paint twice or paint
            // into the wrong event.
            if (b == PadButton.None || Event.current.type != EventType.Repaint) return;

            Texture2D ext = External(b);
            if (ext != null) { GUI.DrawTexture(r, ext, ScaleMode.ScaleToFit, true); return; }

            PadFamily fam = PadInput.Family;
            Color prev = GUI.color;

            Color dark = new Color(0.10f, 0.08f, 0.14f, 0.92f);
            if (Face(b))
            {
                Tex(r, Disc, dark);
                Tex(r, Ring, new Color(1, 1, 1, 0.55f));
                // PlayStation's face buttons wear the family's own mark instead of a letter.
                if (fam == PadFamily.PlayStation)
                {
                    // The mark fills the middle 52% of the badge, leaving a 24% margin each side
                    // so it stays inside the ring.
                    float inset = 0.24f;
                    Rect g = new Rect(r.x + r.width * inset, r.y + r.height * inset,
                                      r.width * (1 - inset * 2), r.height * (1 - inset * 2));
                    switch (b)
                    {
                        case PadButton.South: Tex(g, Cross,    new Color32(124, 170, 255, 255)); break;
                        case PadButton.East:  Tex(g, Ring,     new Color32(255, 110, 110, 255)); break;
                        case PadButton.West:  Tex(g, Square,   new Color32(242, 140, 208, 255)); break;
                        default:              Tex(g, Triangle, new Color32( 64, 210, 176, 255)); break;
                    }
                    // Returns before the letter is drawn, so a PlayStation face button never shows
                    // a label.
                    GUI.color = prev;
                    return;
                }

                // Xbox prints its letters in colour, so the badge does too; every other family stays white.
                Color letter = Color.white;
                if (fam == PadFamily.Xbox) switch (b)
                {
                    case PadButton.South: letter = new Color32(110, 210,  90, 255); break;
                    case PadButton.East:  letter = new Color32(255,  96,  86, 255); break;
                    case PadButton.West:  letter = new Color32( 80, 160, 255, 255); break;
                    default:              letter = new Color32(255, 214,  64, 255); break;
                }
                // On the centre-line of its own badge, nudged up a little.
                UiKit.Text(new Rect(r.x, r.y - r.height * 0.04f, r.width, r.height), Label(b),
                    Mathf.RoundToInt(r.height * 0.62f), TextAnchor.MiddleCenter, letter, 0f, UiKit.Heading);
            }
            else if (Dpad(b))
            {
                Tex(r, Disc, dark);
                Tex(r, Ring, new Color(1, 1, 1, 0.55f));
                Rect g = new Rect(r.x + r.width * 0.25f, r.y + r.height * 0.25f,
                                  r.width * 0.5f, r.height * 0.5f);
                float ang = b == PadButton.DpadUp ? 0f : b == PadButton.DpadRight ? 90f
                          : b == PadButton.DpadDown ? 180f : 270f;
                Matrix4x4 prevM = GUI.matrix;
                // The rotation is applied to GUI.matrix, so it must be restored right after the
                // arrow or later widgets would draw rotated.
                GUIUtility.RotateAroundPivot(ang, NeonGui.Pivot(g.center));
                Tex(g, Arrow, Color.white);
                GUI.matrix = prevM;
            }
            else
            {
                // Rounded capsules for the shoulders, triggers, stick clicks and menu buttons.
                UiKit.Draw(r, "small");
                UiKit.Text(new Rect(r.x, r.y - r.height * 0.06f, r.width, r.height), Label(b),
                    Mathf.RoundToInt(r.height * 0.5f), TextAnchor.MiddleCenter, Color.white, 0f, UiKit.Heading);
            }

            GUI.color = prev;
        }

        // GUI.color multiplies the texture by itself, so these masks are drawn white and tinted on the way
        // out. Nothing that tints owns the cache.
        static void Tex(Rect r, Texture2D tex, Color c)
        {
            Color prev = GUI.color;
            // The caller's alpha is kept, so a faded panel still fades its badges.
            GUI.color = new Color(c.r, c.g, c.b, c.a * prev.a);
            GUI.DrawTexture(r, tex, ScaleMode.StretchToFill, true);
            GUI.color = prev;
        }

        /// <summary>
        /// Radius 31 in a 64-pixel mask leaves about one pixel of margin for the antialiased edge.
        /// </summary>
        static Texture2D Disc => _disc ? _disc : (_disc = Make((x, y) => 31f - Mathf.Sqrt(x * x + y * y)));

        static Texture2D Ring => _ring ? _ring : (_ring = Make((x, y) =>
        {
            // Along the curve, not |x|+|y|: that norm would make the ring a diamond.
            float r = Mathf.Sqrt(x * x + y * y);
            // A band 7 pixels wide centred on radius 27.5, so its outer edge at 31 meets the
            // disc's edge.
            return 3.5f - Mathf.Abs(r - 27.5f);
        }));

        // Corners follow max(), not |x|+|y|: PlayStation's square is a square, and a diamond reads as Y.
        static Texture2D Square => _square ? _square : (_square = Make((x, y) =>
        {
            float d = Mathf.Max(Mathf.Abs(x), Mathf.Abs(y));
            // Stroke of width 7 centred 24 pixels out, so the square outline fits inside the
            // ring's inner edge.
            return 3.5f - Mathf.Abs(d - 24f);
        }));

        static Texture2D Cross => _cross ? _cross : (_cross = Make((x, y) =>
        {
            // Two bands along the diagonals, clipped back to the button itself.
            float a = Mathf.Abs(x - y) * 0.7071f;
            float c = Mathf.Abs(x + y) * 0.7071f;
            // Outside the 27-pixel box the value is forced to -10, fully clear, so the diagonal
            // bands cannot reach the mask corners.
            float inside = Mathf.Max(Mathf.Abs(x), Mathf.Abs(y)) <= 27f ? 1f : -1f;
            // Each band is 10 pixels wide, 5 either side of its diagonal; 0.7071 turns |x-y| into
            // the perpendicular distance.
            return Mathf.Min(5f - Mathf.Min(a, c), inside * 10f);
        }));

        static Texture2D Triangle => _triangle ? _triangle : (_triangle = Make((x, y) =>
        {
            // A stroked outline, shifted off centre so it sits balanced in the badge.
            return 3.5f - Mathf.Abs(TriangleDistance(x, y - 6f, 24f));
        }));

        static Texture2D Arrow => _arrow ? _arrow : (_arrow = Make((x, y) =>
        {
            // Negated because TriangleDistance is positive outside, and Make wants positive inside
            // for a filled shape.
            return -TriangleDistance(x, y - 5f, 22f);
        }));

        /// <summary>Signed distance to an equilateral triangle of size <paramref name="r"/> about the
        /// origin: positive outside, negative inside. Filled shapes negate it; the stroked outline takes
        /// its absolute value.</summary>
        static float TriangleDistance(float x, float y, float r)
        {
            const float sqrt3 = 1.7320508f;
            float px = Mathf.Abs(x) - r;
            float py = -y + r / sqrt3;
            // Points past the edge line are reflected across it, folding the three edges onto one
            // so a single clamp serves them all.
            if (px + sqrt3 * py > 0)
            {
                float ox = (px - sqrt3 * py) * 0.5f;
                float oy = (-sqrt3 * px - py) * 0.5f;
                px = ox; py = oy;
            }
            // Clamping to the edge's span makes points beyond its ends measure to the nearest
            // corner.
            px -= Mathf.Clamp(px, -2 * r, 0);
            // The sign of py picks inside or outside; a point exactly on the edge line gives 0.
            return -Mathf.Sqrt(px * px + py * py) * Mathf.Sign(py);
        }

        /// <summary>Bake a coverage mask. The sampler gets (x, y) in centred pixel units and returns how
        /// far inside the shape that point is.</summary>
        static Texture2D Make(Func<float, float, float> inside)
        {
            var t = new Texture2D(SizeCache, SizeCache, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave
            };
            var px = new Color32[SizeCache * SizeCache];
            for (int y = 0; y < SizeCache; y++)
                for (int x = 0; x < SizeCache; x++)
                {
                    // Pixel centres sit half a pixel off the grid, so with 64 pixels the samples
                    // run from -31.5 to 31.5 and the shape stays symmetric about the middle.
                    float fx = x - SizeCache / 2f + 0.5f;
                    // Rows are flipped so +y points up in the sampler, matching texture space
                    // where row 0 is the bottom; the arrow and triangle therefore point up before
                    // rotation.
                    float fy = (SizeCache - 1 - y) - SizeCache / 2f + 0.5f;
                    // Half a pixel of falloff either side of the zero crossing gives the edge its AA.
                    float a = Mathf.Clamp01(inside(fx, fy) + 0.5f);
                    px[y * SizeCache + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255));
                }
            t.SetPixels32(px);
            t.Apply();
            return t;
        }

        const int SizeCache = 64;
    }
}
