/*
 * Builds a fixed set of sprite renderers under one root, then on each Update works out every
 * child's position, scale, size, alpha and visibility from the elapsed seconds alone, normalised
 * to 0–1 over Duration. Sprites come from a static cache that all instances share. Layout
 * randomness uses a fixed seed, so every beam gets the same streaks and motes. A time outside [0,
 * Duration) turns off every child. The caller passes two sorting orders, and the layers are spread
 * from back-2 to front+1 around them.
 */
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// The kill beam — a towering column of light. The body rises from
    /// the ground, swells and pulses, then lifts away and fades, with a
    /// ground glow, a shock flash, expanding rings, rising streaks,
    /// twinkling motes, a glow above the top and a last sparkle. Sprites
    /// are loaded from effecten/death. Caller orders children back to
    /// front.
    /// </summary>
    public sealed class DeathBeam
    {
        public const float Duration = 5.2f;
        public const float Height = 41.15f;
        public const float MaxHalfWidth = 0.72f;

        const int Streaks = 26, Motes = 100, Rings = 4;
        public static readonly string[] Files = { "beam_body", "beam_veil", "glow_soft", "clouds", "mote", "dot", "streak", "ring_back", "ring_front" };
        static readonly System.Collections.Generic.Dictionary<string, Sprite> Sprites = new System.Collections.Generic.Dictionary<string, Sprite>();
        static readonly float[] RingStart = { 0.1f, 0.3f, 0.5f, 0.7f };

        static Sprite Sprite(string file)
        {
            // A cached entry is reused only while it is non-null; a sprite Unity has destroyed
            // compares equal to null, so it is loaded again.
            if (Sprites.TryGetValue(file, out var sprite) && sprite != null) return sprite;
            var texture = BrulArt.Texture("effecten/death/" + file + ".png");
            if (texture == null) return null;
            bool beam = file.StartsWith("beam_");
            var rect = new Rect(0, 0, texture.width, texture.height);
            // Column sprites have their pivot at the bottom centre and a 64-pixel top border, so
            // sliced drawing stretches the middle while the top cap keeps its shape; all other
            // sprites are centred at 100 pixels per unit.
            return Sprites[file] = beam
                ? UnityEngine.Sprite.Create(texture, rect, new Vector2(0.5f, 0f), 13.9f, 0, SpriteMeshType.FullRect, new Vector4(0, 0, 0, 64f))
                : UnityEngine.Sprite.Create(texture, rect, new Vector2(0.5f, 0.5f), 100f);
        }

        readonly Transform _root;
        readonly SpriteRenderer _body, _veil, _ground, _flash, _clouds, _topStar;
        readonly SpriteRenderer[] _streak = new SpriteRenderer[Streaks];
        readonly SpriteRenderer[] _mote = new SpriteRenderer[Motes];
        readonly SpriteRenderer[] _ringBack = new SpriteRenderer[Rings], _ringFront = new SpriteRenderer[Rings];
        readonly float[] _sx = new float[Streaks], _soff = new float[Streaks], _slen = new float[Streaks], _sw = new float[Streaks], _ssp = new float[Streaks];
        readonly float[] _mt0 = new float[Motes], _mlife = new float[Motes], _mx = new float[Motes], _my0 = new float[Motes], _msp = new float[Motes], _msz = new float[Motes], _mph = new float[Motes];
        /// <summary>
        /// A fixed seed makes each instance draw the same sequence in the same order, so every beam
        /// has an identical layout.
        /// </summary>
        readonly System.Random _random = new System.Random(5);
        /// <summary>
        /// Starts true so that the Hide call at the end of the constructor really disables the new
        /// children.
        /// </summary>
        bool _shown = true;

        public DeathBeam(Transform world, Vector3 ground, float scale, int back, int front)
        {
            _root = new GameObject("DeathBeam").transform;
            _root.SetParent(world, false);
            _root.position = ground;
            _root.localScale = new Vector3(scale, scale, 1f);

            _body = Make("Body", "beam_body", back, sliced: true);
            _veil = Make("Veil", "beam_veil", front, sliced: true);
            _ground = Make("GroundGlow", "glow_soft", back - 1);
            _flash = Make("Flash", "glow_soft", front);
            _clouds = Make("Sky", "clouds", back - 2);
            _topStar = Make("LastSparkle", "mote", front + 1);
            for (int i = 0; i < Streaks; i++)
            {
                _streak[i] = Make("Streak", "streak", back);
                // Streak x is a fraction of the current half-width; offset is a starting phase in
                // the 0–1 cycle; speed is cycles per full Duration.
                _sx[i] = Rnd(-0.7f, 0.7f); _soff[i] = Rnd(0, 1); _slen[i] = Rnd(1.75f, Duration); _sw[i] = Rnd(0.015f, 0.048f); _ssp[i] = Rnd(0.9f, 1.7f);
            }
            for (int i = 0; i < Motes; i++)
            {
                // Two motes in three (i % 3 != 0) use the dot sprite and get a tint; every third
                // uses the plain mote sprite.
                bool ember = i % 3 != 0;
                _mote[i] = Make("Mote", ember ? "dot" : "mote", front + 1);
                // Start and life are in normalised time, so a mote appears somewhere between 10%
                // and 88% of the effect.
                _mt0[i] = Rnd(0.1f, 0.88f); _mlife[i] = Rnd(0.28f, 0.58f); _mx[i] = Rnd(-1f, 1f);
                // About 30% of motes start at the ground (0, later read as 0.22); the rest start
                // inside the column below its top.
                _my0[i] = _random.NextDouble() < 0.3 ? 0f : Rnd(0f, Height - 3.3f);
                _msp[i] = Rnd(1.3f, 2.7f); _msz[i] = Rnd(0.06f, 0.16f); _mph[i] = Rnd(0, 6.28f);
                // Among tinted motes, i % 5 == 1 picks the cool tint: i = 1 and 11 come out cool,
                // i = 2 and 4 warm.
                if (ember) _mote[i].color = i % 5 == 1 ? new Color(0.75f, 0.95f, 1f) : new Color(1f, 0.95f, 0.7f);
            }
            for (int i = 0; i < Rings; i++)
            {
                _ringBack[i] = Make("RingBack", "ring_back", back);
                _ringFront[i] = Make("RingFront", "ring_front", front);
            }
            Hide();
        }

        SpriteRenderer Make(string name, string file, int order, bool sliced = false)
        {
            var sr = SpriteFactory.Create(name, _root, Sprite(file), Color.white, order);
            if (sliced) sr.drawMode = SpriteDrawMode.Sliced;
            return sr;
        }

        /// <summary>
        /// Uniform value in [a, b), drawn from the seeded generator.
        /// </summary>
        float Rnd(float a, float b) => a + (float)_random.NextDouble() * (b - a);

        void Hide()
        {
            // Makes repeat calls cheap; Update sets _shown again whenever a valid time arrives.
            if (!_shown) return;
            _shown = false;
            foreach (var sr in _root.GetComponentsInChildren<SpriteRenderer>(true)) sr.enabled = false;
        }

        public void Update(float seconds)
        {
            // Ends the effect at exactly Duration; a negative time also hides it.
            if (seconds < 0f || seconds >= Duration) { Hide(); return; }
            _shown = true;
            float t = seconds / Duration;
            // Width growth runs from t = 0.07 to 0.27; BackOut goes from 0 to 1 but peaks near
            // 1.12 at input 0.56, so the beam swells past full width before settling.
            float grow = BackOut(Mathf.Clamp01((t - 0.07f) / 0.2f));
            float leave = Mathf.Clamp01((t - 0.76f) / 0.24f);
            // Two sine waves shift the width by at most about 7%.
            float pulse = 1f + 0.045f * Mathf.Sin(t * 52f) + 0.025f * Mathf.Sin(t * 91f);
            // Full width is 0.055 + 0.67 = 0.725 half-units; while leaving, the width shrinks to
            // 8% of that.
            float half = (0.055f + 0.67f * grow) * pulse * (1f - EaseIn(leave) * 0.92f);
            float feather = 1f - leave * leave;
            float cool = 0.82f + 0.18f * Mathf.Sin(t * 30f);
            // Over the first 10% of the time the lower edge sweeps down from Height to the ground.
            // From t = 0.76 it lifts again, passing Height only near the very end, where up turns
            // false.
            float bottom = Mathf.Max(Height * (1f - EaseOut(t / 0.1f)), 41.8f * EaseIn(leave));
            bool up = bottom < Height;

            Column(_body, half * 4.4f, bottom, 0.95f * feather, up);
            Column(_veil, half * 4.4f, bottom, feather, up);

            for (int i = 0; i < Streaks; i++)
            {
                var sr = _streak[i];
                if (!up) { sr.enabled = false; continue; }
                float span = Height - bottom + 1.7f;
                // Example: t = 0.5, speed 1.2, offset 0.3 gives phase 0.9, so the streak sits 90%
                // of the way up the span.
                float y = bottom + (t * _ssp[i] + _soff[i]) % 1f * span;
                sr.enabled = y < Height && sr.sprite != null;
                // Without centre, y is the streak's lower end and its length is stretched upward.
                Place(sr, _sx[i] * half, y, _sw[i], _slen[i]);
                sr.color = new Color(1, 1, 1, 0.55f * feather);
            }

            // ground bloom
            float ground = Mathf.Clamp01((t - 0.06f) / 0.1f) * feather * cool;
            // The glow fades in between t = 0.06 and 0.16 and flickers with cool between 0.64 and
            // 1.
            _ground.enabled = ground > 0 && _ground.sprite != null;
            Place(_ground, 0f, 0f, 3.3f + 0.35f * cool, 0.66f, centre: true);
            _ground.color = new Color(1, 1, 1, ground);

            // shock flash
            float f = (t - 0.07f) / 0.17f;
            // The flash lives only while f is in (0, 1), which is t from 0.07 to 0.24, and it
            // widens as it fades.
            _flash.enabled = f > 0f && f < 1f && _flash.sprite != null;
            if (_flash.enabled)
            {
                float width = 0.44f + 1.31f * EaseOut(f);
                Place(_flash, 0f, 0.11f, width * 2f, width * 2f, centre: true);
                _flash.color = new Color(1, 1, 1, 0.9f * (1f - f));
            }

            // expanding rings
            for (int i = 0; i < Rings; i++)
            {
                // Each ring lasts 0.42 of the duration from its start; the ring starting at 0.7 is
                // still at rf ≈ 0.71 when the effect ends.
                float rf = (t - RingStart[i]) / 0.42f;
                bool shown = rf > 0f && rf < 1f;
                _ringBack[i].enabled = _ringFront[i].enabled = shown && _ringFront[i].sprite != null;
                if (!_ringFront[i].enabled) continue;
                float width = 0.39f + 1.48f * EaseOut(rf);
                // Fades in over the first tenth of the ring's life, then falls linearly: rf = 0.05
                // gives 0.95 × 0.5 = 0.475.
                float a = (1f - rf) * (rf < 0.1f ? rf / 0.1f : 1f);
                float w = width * 2f * 1.05f;
                // Both halves share one flattened ellipse, a quarter as tall as it is wide; only
                // their sort orders differ, so the column appears to pass through the ring.
                Place(_ringBack[i], 0f, 0f, w, w * 0.25f, centre: true);
                Place(_ringFront[i], 0f, 0f, w, w * 0.25f, centre: true);
                _ringFront[i].color = _ringBack[i].color = new Color(1, 1, 1, a);
            }

            // twilight above the beam top
            float sky = Mathf.Clamp01(t / 0.12f) * (1f - 0.6f * leave);
            _clouds.enabled = sky > 0 && _clouds.sprite != null;
            Place(_clouds, 0f, 39.62f, 5.67f, 3.93f, centre: true);
            _clouds.color = new Color(1, 1, 1, sky);

            for (int i = 0; i < Motes; i++)
            {
                var sr = _mote[i];
                float mf = (t - _mt0[i]) / _mlife[i];
                if (mf <= 0f || mf >= 1f || sr.sprite == null) { sr.enabled = false; continue; }
                // (t - start) × Duration is seconds, so each mote climbs at its _msp in units per
                // second.
                float my = (_my0[i] > 0f ? _my0[i] : 0.22f) + _msp[i] * (t - _mt0[i]) * Duration;
                // keep a minimum spread while the beam is still thin
                float mw = Mathf.Max(0.22f, half);
                float mx = _mx[i] * mw * 1.15f + 0.065f * Mathf.Sin(mf * 8f + _mph[i]);
                // Motes show only inside the column's current span, so they vanish as the lower
                // edge lifts past them.
                sr.enabled = my > bottom && my < Height;
                if (!sr.enabled) continue;
                float twinkle = 0.55f + 0.45f * Mathf.Sin(mf * 26f + _mph[i]);
                // A half-sine envelope over the mote's life, multiplied by a faster twinkle
                // between 0.1 and 1.
                float a = Mathf.Sin(mf * Mathf.PI) * twinkle;
                Place(sr, mx, my, _msz[i] * 2f, _msz[i] * 2f, centre: true);
                // Only alpha changes here, so the tint set in the constructor is kept.
                sr.color = new Color(sr.color.r, sr.color.g, sr.color.b, a);
            }

            // where it ends, the last of it lingers as a sparkle
            float star = (leave - 0.55f) / 0.45f;
            // star becomes positive once leave passes 0.55, which is after t ≈ 0.89.
            _topStar.enabled = star > 0f && _topStar.sprite != null;
            if (_topStar.enabled)
            {
                // The radius peaks at 0.39 halfway through the sparkle's life while it drifts 0.33
                // upward.
                float star2 = 0.11f + 0.28f * Mathf.Sin(star * Mathf.PI);
                Place(_topStar, 0f, 39.4f + 0.33f * star, star2 * 2f, star2 * 2f, centre: true);
                _topStar.color = new Color(1, 1, 1, Mathf.Sin(star * Mathf.PI));
            }
        }

        static void Column(SpriteRenderer sr, float w, float bottom, float a, bool on)
        {
            // A width under 0.001 hides the column rather than drawing a degenerate slice.
            sr.enabled = on && w > 0.001f && sr.sprite != null;
            if (!sr.enabled) return;
            sr.transform.localPosition = new Vector3(0, bottom, 0);
            // Sliced size runs from the lower edge to 0.2 past Height; position is the lower edge
            // because the pivot is at the bottom.
            sr.size = new Vector2(w, Height - bottom + 0.2f);
            sr.color = new Color(1, 1, 1, a);
        }

        /// <summary>Size sprite quads by their native bounds, so art that
        /// changes pixel dimensions keeps the same authored world size.</summary>
        static void Place(SpriteRenderer sr, float x, float y, float w, float h, bool centre = false)
        {
            // Non-centred callers give the lower edge, so half the height is added to reach the
            // centre pivot.
            sr.transform.localPosition = new Vector3(x, y + (centre ? 0 : h * 0.5f), 0);
            var size = sr.sprite != null ? sr.sprite.bounds.size : Vector3.one;
            // Scale turns the target world size into a factor of the sprite's own size at scale 1;
            // the max guards against division by zero.
            sr.transform.localScale = new Vector3(w / Mathf.Max(size.x, 0.0001f), h / Mathf.Max(size.y, 0.0001f), 1f);
        }

        static float EaseOut(float t) => 1f - (1f - Mathf.Clamp01(t)) * (1f - Mathf.Clamp01(t)) * (1f - Mathf.Clamp01(t));
        static float EaseIn(float t) => Mathf.Pow(Mathf.Clamp01(t), 2.2f);
        /// <summary>
        /// At t = 0 this gives 1 − 2.9 + 1.9 = 0, and at t = 1 it gives 1.
        /// </summary>
        static float BackOut(float t) { t = Mathf.Clamp01(t); return 1f + 2.9f * Mathf.Pow(t - 1f, 3f) + 1.9f * Mathf.Pow(t - 1f, 2f); }
    }
}
