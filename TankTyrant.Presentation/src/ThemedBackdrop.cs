using TankTyrant.Sim.Math;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// The backdrop of a themed field (the sibling of <see cref="ThemedProps"/>): two ranges of
    /// hills in the skin's far and mid colours, seeded so every client sees the same, sliding
    /// behind the field with parallax and drifting with the wind.
    /// </summary>
    public sealed class ThemedBackdrop
    {
        const int TexWidth = 256, TexHeight = 64;

        sealed class Range
        {
            public SpriteRenderer[] Tiles;
            public float Factor, Width, Drift, Offset, Height;
        }

        readonly Range[] _ranges;

        public ThemedBackdrop(Transform parent, ThemeKit kit, ulong seed)
        {
            var palette = JsonUtility.FromJson<ThemeKit.ThemeJson>(kit.ThemeText)?.palette;
            var rng = new Pcg32(seed, 7UL);
            _ranges = new[]
            {
                MakeRange(parent, MapKit.Hex(palette?.far, kit.Under), 0.15f, 0.6f, -60, ref rng),
                MakeRange(parent, MapKit.Hex(palette?.mid, kit.Rock3), 0.35f, 1.2f, -50, ref rng),
            };
        }

        static Range MakeRange(Transform parent, Color colour, float factor, float drift, int order, ref Pcg32 rng)
        {
            // A skyline of three overlaid waves, seeded; it wraps, so tiles join without a seam.
            var tex = new Texture2D(TexWidth, TexHeight, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = "Themed hills",
            };
            float p1 = rng.NextInt(0, 628) / 100f, p2 = rng.NextInt(0, 628) / 100f, p3 = rng.NextInt(0, 628) / 100f;
            var pixels = new Color32[TexWidth * TexHeight];
            Color32 fill = colour, air = new Color32(0, 0, 0, 0);
            for (int x = 0; x < TexWidth; x++)
            {
                float a = x * Mathf.PI * 2f / TexWidth;
                float top = TexHeight * (0.55f + 0.2f * Mathf.Sin(a + p1) + 0.12f * Mathf.Sin(3f * a + p2) + 0.05f * Mathf.Sin(7f * a + p3));
                for (int y = 0; y < TexHeight; y++) pixels[y * TexWidth + x] = y < top ? fill : air;
            }
            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            // 4 texels a world unit: one tile is 64 units wide.
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, TexWidth, TexHeight), new Vector2(0f, 0f), 4f);
            var range = new Range { Factor = factor, Drift = drift, Width = TexWidth / 4f, Height = TexHeight / 4f, Tiles = new SpriteRenderer[3] };
            for (int i = 0; i < range.Tiles.Length; i++)
                range.Tiles[i] = SpriteFactory.Create("Themed hills", parent, sprite, Color.white, order);
            return range;
        }

        /// <summary>Lays the ranges out behind the camera's view; <paramref name="lift"/> is the horizontal wind.</summary>
        public void Follow(Camera camera, float time, float lift, float dt)
        {
            Vector3 cam = camera.transform.position;
            float viewH = camera.orthographicSize * 2f, viewW = viewH * camera.aspect;
            foreach (Range range in _ranges)
            {
                // The tiles are stretched to the view's width, so three always cover it.
                float scale = viewW / range.Width;
                float width = range.Width * scale;
                range.Offset = Mathf.Repeat(range.Offset + lift * range.Drift * dt, width);
                float origin = cam.x * (1f - range.Factor) + range.Offset;
                float first = Mathf.Floor((cam.x - viewW / 2f - origin) / width);
                float y = cam.y - viewH / 2f;
                for (int i = 0; i < range.Tiles.Length; i++)
                {
                    range.Tiles[i].transform.position = new Vector3(origin + (first + i) * width, y, 4f);
                    range.Tiles[i].transform.localScale = new Vector3(scale, scale * (1f + range.Factor), 1f);
                }
            }
        }
    }
}
