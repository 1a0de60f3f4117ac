using System.Collections.Generic;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// Animated flourishes drawn over certain equipment cards, on top of
    /// art that is already correct. If a helper returns no marks, the
    /// caller changes nothing and the card looks exactly as authored.
    /// </summary>
    public static class DeckFx
    {
        /// <summary>
        /// Also used as the weight of the sparkle's round core.
        /// </summary>
        public const float JackSplit = 0.35f;

        public static bool IsJack(string id) => id == "div_jackinthebox";

        /// <summary>How tall the picture stands this moment: a quick
        /// extension when a cycle starts, a slight overshoot as it rocks
        /// back, then nothing — most of the cycle is clean.</summary>
        public static float JackStretch(float time)
        {
            float t = Mathf.Repeat(time, 2.4f);
            // After 1.6s the damped wobble is near zero, so the rest of the 2.4s cycle is held at
            // exactly 1.
            if (t > 1.6f) return 1f;
            return 1f + 0.28f * Mathf.Sin(t * 11f) * Mathf.Exp(-t * 2.2f) + 0.1f * Mathf.Exp(-t * 6f);
        }

        /// <summary>Lean that goes with the stretch.</summary>
        public static float JackSway(float time) => (JackStretch(time) - 1f) * 18f;

        /// <summary>Marks this equipment adds over its own art this
        /// moment: U,V relative to the card, size, alpha and rotation.
        /// Empty for everything not listed.</summary>
        public static List<Mark> Marks(string id, float time)
        {
            // Returns one shared list that is cleared on every call; callers must use it before
            // calling again and must not keep it.
            Buffer.Clear();
            switch (id)
            {
                case "div_discobal": DiscoBall(time); break;
                case "div_boombox": Boombox(time); break;
            }
            return Buffer;
        }

        static void DiscoBall(float time)
        {
            float span = 0.55f;
            for (int r = -1; r <= 1; r++)
            {
                float latitude = r * span;
                // The row width follows a sphere: r=±1 puts latitude at ±0.55, so across ≈ 0.835.
                float across = Mathf.Sqrt(1f - latitude * latitude);
                for (int facet = 0; facet < 4; facet++)
                {
                    float angle = time * 2.2f + facet * (Mathf.PI * 2f / 4f) + r * 0.7f;
                    float front = Mathf.Cos(angle);
                    if (front <= 0.05f) continue;               // only facets facing front
                    Buffer.Add(new Mark
                    {
                        Kind = Kind.Facet,
                        U = 0.5f + Mathf.Sin(angle) * across * 0.235f * 0.85f,
                        V = 0.69f + latitude * 0.21f * 0.85f,
                        Size = 9f * (0.5f + 0.5f * front),
                        Alpha = front * 0.9f,
                    });
                }
            }
            var spots = new[] { (0.12f, 0.92f), (0.9f, 0.82f), (0.85f, 0.42f), (0.18f, 0.5f), (0.55f, 1.02f) };
            for (int i = 0; i < spots.Length; i++)
            {
                float phase = Mathf.Repeat(time * 0.9f + i * 0.37f, 1f);
                // Each sparkle is lit only during the first 45% of its phase and dark for the
                // rest.
                float a = Mathf.Sin(Mathf.Clamp01(phase / 0.45f) * Mathf.PI);
                if (a <= 0.02f) continue;
                Buffer.Add(new Mark { Kind = Kind.Sparkle, U = spots[i].Item1, V = spots[i].Item2, Size = 26f * a, Alpha = a, Rotation = phase * 90f });
            }
        }

        static void Boombox(float time)
        {
            for (int i = 0; i < 3; i++)
            {
                // The three notes are a third of a cycle apart; each drifts outward from its side
                // as it rises from V 0.9 to 1.8.
                float phase = Mathf.Repeat(time * 0.45f + i / 3f, 1f);
                float side = i % 2 == 0 ? 0.25f : 0.75f;
                Buffer.Add(new Mark
                {
                    Kind = Kind.Note,
                    U = side + Mathf.Sin(phase * 6f + i) * 0.08f + (side < 0.5f ? -phase : phase) * 0.15f,
                    V = 0.9f + phase * 0.9f,
                    Size = 30f,
                    Alpha = Mathf.Sin(phase * Mathf.PI),
                    Rotation = Mathf.Sin(phase * 8f + i) * 15f,
                });
            }
        }

        public enum Kind { Facet, Sparkle, Note }

        public struct Mark { public Kind Kind; public float U, V, Size, Alpha, Rotation; }

        static readonly List<Mark> Buffer = new List<Mark>();
        static readonly Dictionary<Kind, Sprite> Sprites = new Dictionary<Kind, Sprite>();

        /// <summary>One shared texture per shape, white over transparent,
        /// tinted per mark by the caller. Generated at runtime rather
        /// than shipped.</summary>
        static Texture2D _facet, _sparkle, _note;

        public static Texture2D Texture(Kind kind)
        {
            switch (kind)
            {
                case Kind.Facet:
                    return _facet ?? (_facet = Make(8, (x, y) => 1f));
                case Kind.Sparkle:
                    return _sparkle ?? (_sparkle = Make(32, (x, y) =>
                    {
                        float ax = Mathf.Abs(x), ay = Mathf.Abs(y);
                        float cross = Mathf.Clamp01(1f - (Mathf.Sqrt(ax) + Mathf.Sqrt(ay)) * 1.25f) * 3f;
                        // The soft round centre adds to the four-pointed cross, and the sum is
                        // clamped to 1.
                        float core = Mathf.Clamp01(1f - Mathf.Sqrt(x * x + y * y) * 2.2f) * JackSplit;
                        return Mathf.Clamp01(cross + core);
                    }));
                default:
                    return _note ?? (_note = Make(32, (x, y) =>
                    {
                        // quaver: oval head at lower left, vertical stem, flag to the right
                        float head = (x + 0.22f) / 0.26f, fy = (y + 0.55f) / 0.18f;
                        bool ball = head * head + fy * fy <= 1f;
                        bool stem = x >= 0 && x <= 0.09f && y > -0.55f && y < 0.8f;
                        bool flag = x > 0.05f && x < 0.45f && y > 0.3f + (x - 0.05f) * 0.6f - 0.2f && y < 0.8f - (x - 0.05f) * 0.9f;
                        return ball || stem || flag ? 1f : 0f;
                    }));
            }
        }

        public static Sprite Sprite(Kind kind)
        {
            if (Sprites.TryGetValue(kind, out var sprite) && sprite != null) return sprite;
            var texture = Texture(kind);
            // Pixels per unit equals the texture width, so each sprite is one world unit wide
            // whatever its resolution.
            return Sprites[kind] = UnityEngine.Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), texture.width);
        }

        public static Color ColorOf(Kind kind, float alpha)
        {
            switch (kind)
            {
                case Kind.Note: return new Color(1f, 0.85f, 0.3f, alpha);
                default: return new Color(1f, 1f, 1f, alpha);
            }
        }

        static Texture2D Make(int n, System.Func<float, float, float> alpha)
        {
            var texture = new Texture2D(n, n, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Pixel centres are mapped to -1..1 across the texture, with the origin at the
                    // centre.
                    float a = alpha((x + 0.5f) / n * 2f - 1f, (y + 0.5f) / n * 2f - 1f);
                    pixels[y * n + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(a));
                }
            texture.SetPixels32(pixels);
            // Uploads without generating mipmaps, since the texture was created without them.
            texture.Apply(false);
            return texture;
        }
    }
}
