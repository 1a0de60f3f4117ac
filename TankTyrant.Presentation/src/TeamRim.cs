using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    // Team-coloured rims for banners and plates: a lipped rim for small surfaces and a flat plate
    // with a constant-weight edge over a dark fill. The textures are generated once as white shapes
    // with alpha, tinted per call and drawn nine-sliced.
    public static class TeamRim
    {
        // The team hue lifted a little toward white.
        public static Color Of(int team) => Color.Lerp(Palette.Team(team), Color.white, 0.14f);

        // A rim over a finished small banner. Alpha-only texture tinted per call: one asset, every
        // team and every state.
        const int K = 3, W = 48, H = 34;

        /// <summary>
        /// These are built lazily on first use and kept for the life of the session, shared by
        /// every team and call.
        /// </summary>
        static Texture2D _lipRim, _flatRim, _flatFill;

        public static void OverSmall(Rect r, Color color, float strength = 1f)
        {
            if (_lipRim == null) _lipRim = Make(rim: true, lip: 3.5f);
            // strength scales only alpha, so the tint's hue is kept.
            Nine(r, _lipRim, new Color(color.r, color.g, color.b, color.a * strength),
                left: 10f, right: 10f, top: 9f, bottom: 12f);
        }

        // A flat plate: a constant-weight edge over a dark translucent fill, so what lies behind
        // it stays readable.
        public static void Plate(Rect r, Color color, float fillAlpha = 0.62f, float strength = 1f)
        {
            if (_flatFill == null) _flatFill = Make(rim: false, lip: 0.5f);
            if (_flatRim == null) _flatRim = Make(rim: true, lip: 0.5f);
            // The dark fill goes down first so the rim draws over it.
            Nine(r, _flatFill, new Color(0.06f, 0.05f, 0.12f, fillAlpha),
                left: 8f, right: 8f, top: 8f, bottom: 8f);
            Nine(r, _flatRim, new Color(color.r, color.g, color.b, color.a * strength),
                left: 8f, right: 8f, top: 8f, bottom: 8f);
        }

        static Texture2D Make(bool rim, float lip)
        {
            const int SS = 3;
            // Each texel is rendered at 3x3 resolution, which gives the distance field's edge
            // smooth antialiasing once filtered down.
            int w = W * SS, h = H * SS;
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
            };
            // lip lowers the bottom edge. For example, lip 3.5 gives the lipped rim's shape a
            // thicker band below than above.
            float lx0 = 0.5f, lx1 = W - 0.5f, ly0 = 0.5f, ly1 = H - lip;
            float ccx = (lx0 + lx1) * 0.5f, ccy = (ly0 + ly1) * 0.5f;
            // The inner box is pulled in by 7, and d below subtracts 7 again. Together these give
            // the rounded corners a radius of 7 units.
            float rx = (lx1 - lx0) * 0.5f - 7f, ry = (ly1 - ly0) * 0.5f - 7f;
            // A supersampled rounded-rectangle distance field: the fill is its inside; the rim is a
            // solid band along the edge with a fainter falloff further in.
            Color32[] pixels = new Color32[w * h];
            for (int py = 0; py < h; py++)
            {
                for (int px = 0; px < w; px++)
                {
                    // This maps back to logical units. y is flipped so that row 0 is the bottom,
                    // matching the texture's v.
                    float x = (px + 0.5f) / SS, y = H - (py + 0.5f) / SS;
                    float qx = Mathf.Abs(x - ccx) - rx, qy = Mathf.Abs(y - ccy) - ry;
                    float d = -(new Vector2(Mathf.Max(qx, 0f), Mathf.Max(qy, 0f)).magnitude
                        + Mathf.Min(Mathf.Max(qx, qy), 0f) - 7f);
                    // d * 3 ramps alpha over about a third of a unit across the boundary.
                    float fill = Mathf.Clamp01(d * 3f + 0.5f);
                    float a;
                    if (!rim) a = fill;
                    else
                    {
                        // A solid band about 2 units deep from the edge, with 60% alpha fading
                        // inward to 8 units.
                        float letters = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1.6f, 2.8f, d));
                        float brushed = 0.6f * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1.5f, 8f, d)));
                        a = fill * Mathf.Max(letters, brushed);
                    }
                    pixels[py * w + px] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            return tex;
        }

        // Corners at full radius; the edges and the centre stretch.
        static void Nine(Rect r, Texture2D tex, Color tint, float left, float right, float top, float bottom)
        {
            if (Event.current.type != EventType.Repaint || tex == null) return;
            Color old = GUI.color;
            // The tint is multiplied by the caller's GUI.color, so outer fades still apply.
            GUI.color = tint * old;
            // Shrink the borders when the rect is too small to hold them.
            float cap = Mathf.Min(1f, r.height / (top + bottom + 2f), r.width / (left + right + 2f));
            float[] cx = { Snap(r.x), Snap(r.x + left * cap), Snap(r.xMax - right * cap), Snap(r.xMax) };
            float[] cy = { Snap(r.y), Snap(r.y + top * cap), Snap(r.yMax - bottom * cap), Snap(r.yMax) };
            // GUI y grows down against texture v - the v coords are flipped, the bands are not.
            float[] u = { 0f, left / W, 1f - right / W, 1f };
            float[] v = { 1f, 1f - top / (float)H, bottom / (float)H, 0f };
            for (int j = 0; j < 3; j++)
            {
                for (int i = 0; i < 3; i++)
                {
                    Rect dst = Rect.MinMaxRect(cx[i], cy[j], cx[i + 1], cy[j + 1]);
                    // Bands that snapping has collapsed to zero size are skipped.
                    if (dst.width <= 0f || dst.height <= 0f) continue;
                    GUI.DrawTextureWithTexCoords(dst, tex, Rect.MinMaxRect(u[i], v[j + 1], u[i + 1], v[j]), true);
                }
            }
            GUI.color = old;
        }

        // Rounds to whole device pixels under the current GUI scale.
        static float Snap(float v)
        {
            float s = GUI.matrix.m00 > 0f ? GUI.matrix.m00 : 1f;
            return Mathf.Round(v * s) / s;
        }
    }
}
