using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// Shape-coded tank markers for colour-blind friends: your star, allies' circles,
    /// enemies' diamonds. Filled shapes wearing their team colour plus a dark rim, drawn by
    /// coverage rather than plain ellipses, so the same three shapes read in every palette.
    /// </summary>
    public static class SideMarker
    {
        public enum Shape { Star, Circle, Diamond }

        public static Shape Of(bool you, bool ally)
        {
            return you ? Shape.Star : ally ? Shape.Circle : Shape.Diamond;
        }

        private static readonly Texture2D[] Textures = new Texture2D[3];

        /// <summary>
        /// One badge, centred on a screen point: the shape wearing its colour inside a
        /// dark rim. <paramref name="bright"/> swaps the dark rim for a white one.
        /// </summary>
        public static void Draw(Vector2 center, float size, Shape shape, Color color, bool bright = false)
        {
            // Draws only on Repaint, so layout and input passes add no work.
            if (Event.current.type != EventType.Repaint) return;
            var tex = Texture(shape);
            var prev = GUI.color;
            // The rim is the same shape drawn larger under the fill: at least 2 px, or 28% of
            // size; a 20 px badge gets a 25.6 px rim.
            float rim = size + Mathf.Max(2f, size * 0.28f);
            GUI.color = bright
                ? new Color(1f, 1f, 1f, prev.a)
                : new Color(0.05f, 0.03f, 0.08f, 0.85f * prev.a);
            GUI.DrawTexture(new Rect(center.x - rim / 2f, center.y - rim / 2f, rim, rim), tex);
            // The fill keeps the caller's GUI alpha, so badges fade with the panel.
            GUI.color = new Color(color.r, color.g, color.b, color.a * prev.a);
            GUI.DrawTexture(new Rect(center.x - size / 2f, center.y - size / 2f, size, size), tex);
            GUI.color = prev;
        }

        /// <summary>
        /// Built once per shape and cached for the whole run; the alpha is the shape's coverage and
        /// the colour comes from GUI.color.
        /// </summary>
        private static Texture2D Texture(Shape shape)
        {
            int index = (int)shape;
            if (Textures[index] != null) return Textures[index];
            // A 64 px texture with 4x4 samples per pixel gives 17 coverage levels, so edges stay
            // smooth when scaled.
            const int n = 64, ss = 4;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    int hits = 0;
                    for (int j = 0; j < ss; j++)
                        for (int i = 0; i < ss; i++)
                        {
                            float u = ((x + (i + 0.5f) / ss) / n) * 2f - 1f;
                            float v = ((y + (j + 0.5f) / ss) / n) * 2f - 1f;  // -1 bottom .. 1 top
                            if (Inside(shape, u, v)) hits++;
                        }
                    pixels[y * n + x] = new Color32(255, 255, 255, (byte)(255 * hits / (ss * ss)));
                }
            tex.SetPixels32(pixels);
            // Second argument drops the CPU copy after upload, so these pixels can no longer be
            // read or edited.
            tex.Apply(false, true);
            return Textures[index] = tex;
        }

        private static bool Inside(Shape shape, float u, float v)
        {
            switch (shape)
            {
                case Shape.Circle:
                    // The circle radius is 0.78 so its area reads close to the diamond and the
                    // star.
                    return u * u + v * v <= 0.78f * 0.78f;
                case Shape.Diamond:
                    return Mathf.Abs(u) + Mathf.Abs(v) <= 0.98f;
                default: // five-point star, one point up; lift the centre so it reads balanced
                    // Moving the sample point up draws the star lower in the square.
                    v += 0.08f;
                    bool inside = false;
                    // j trails i by one, so each pass tests the edge from corner j to corner i and
                    // closes the ten-point loop.
                    for (int i = 0, j = 9; i < 10; j = i++)
                    {
                        // even-odd ray cast against the ten boundary points, alternating radius
                        float radius = i % 2 == 0 ? 1f : 0.45f, radiusJ = j % 2 == 0 ? 1f : 0.45f;
                        Vector2 a = Corner(i, radius), b = Corner(j, radiusJ);
                        // The straddle test keeps b.y - a.y from being zero when this divides.
                        if ((a.y > v) != (b.y > v) && u < (b.x - a.x) * (v - a.y) / (b.y - a.y) + a.x)
                            inside = !inside;
                    }
                    return inside;
            }
        }

        private static Vector2 Corner(int k, float radius)
        {
            // Corner 0 points straight up; each step turns 36 degrees, even corners on the outer
            // radius and odd ones on the inner.
            float angle = Mathf.PI / 2f + k * Mathf.PI / 5f;
            return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
        }
    }
}
