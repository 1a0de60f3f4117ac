using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// Tier-coloured, shining badge art for every feature that shows badges:
    /// a glossy sweep, a breathing halo in the tier's metal colour behind
    /// higher tiers, and soft sparkles for the most prestigious ones. Every
    /// effect is a GUI draw queued after the badge. Gated by
    /// <see cref="Enabled"/> (draw quality level 1) — one material, one glow
    /// texture and one sparkle texture are all it ever allocates.
    /// </summary>
    public static class BadgeFx
    {
        public enum BadgeShape { Shield, Medal }

        public const int MaxLevel = 10;

        static Material _shine;
        static Texture2D _glow, _spark;
        static bool _shaderMissing;

        /// <summary>Seam for the animation tests: freeze the effect clock.</summary>
        internal static float? ClockOverride;
        /// <summary>Seam for the animation tests: force the shine sweep position.</summary>
        internal static float? SweepOverride;
        static float Clock => ClockOverride ?? Time.unscaledTime;

        public static bool Enabled => GraphicsQuality.AtLeast(1);

        /// <summary>Metal colour of each level.</summary>
        public static Color TierColor(int level)
        {
            switch (Mathf.Clamp(level, 0, MaxLevel))
            {
                case 0:  return new Color(0.55f, 0.55f, 0.60f); // steel
                case 1:  case 2:  return new Color(0.62f, 0.70f, 0.84f); // steel-blue
                case 3:  case 4:  return new Color(1.00f, 0.60f, 0.30f); // copper
                case 5:  case 6:  return new Color(0.86f, 0.91f, 1.00f); // silver
                case 7:  return new Color(1.00f, 0.80f, 0.30f); // gold
                case 8:  return new Color(0.84f, 0.94f, 1.00f); // platinum
                case 9:  return new Color(0.55f, 0.88f, 1.00f); // diamond
                default: return new Color(1.00f, 0.72f, 0.22f); // maximum tier: bright gold
            }
        }

        /// <summary>
        /// Draw a badge with its tier effect. The texture is fitted inside
        /// <paramref name="r"/> keeping its own aspect. Level 0 degrades to a
        /// plain DrawTexture.
        /// </summary>
        public static void Draw(Rect r, Texture tex, int level, bool own = false,
                                BadgeShape shape = BadgeShape.Shield)
        {
            if (tex == null) return;
            // IMGUI calls OnGUI for several event types; drawing only on Repaint keeps effects
            // from being issued more than once per frame.
            if (Event.current.type != EventType.Repaint) return;
            var fit = Fit(r, tex);
            float alpha = GUI.color.a;
            // The glow, sweep and sparkles are skipped below quality level 1, for level 0, and
            // when the GUI alpha is 0.9 or lower.
            bool prestige = Enabled && level > 0 && alpha > 0.9f; // no twinkle over a dimmed badge
            if (prestige) Glow(fit, level, own, alpha, shape);
            // The badge itself is drawn between the halo (behind it) and the shine and sparkles
            // (over it).
            GUI.DrawTexture(fit, tex, ScaleMode.StretchToFill, true);
            if (prestige) { Sweep(fit, tex, level, own, alpha, shape); Twinkles(fit, tex, level, own, shape, alpha); }
        }

        static Rect Fit(Rect r, Texture tex)
        {
            float aspect = (float)tex.width / Mathf.Max(1, tex.height);
            // Letterbox fit. For example, a 64x32 texture (aspect 2) in a 100x100 rect becomes
            // 100x50 at y + 25.
            float rAspect = r.width / r.height;
            if (rAspect > aspect)
            {
                float w = r.height * aspect;
                return new Rect(r.x + (r.width - w) / 2f, r.y, w, r.height);
            }
            else
            {
                float h = r.width / aspect;
                return new Rect(r.x, r.y + (r.height - h) / 2f, r.width, h);
            }
        }

        /// <summary>Per-texture phase offset so a row of badges doesn't flash in lockstep.</summary>
        static float Offset(Texture tex)
        {
            // Multiplying by the golden-ratio fraction spreads instance IDs evenly over 0..1.
            // Neighbouring badges therefore get well-separated phases.
            return Mathf.Repeat(Mathf.Abs(tex.GetInstanceID()) * 0.6180339f, 1f);
        }

        static void Glow(Rect fit, int level, bool own, float alpha, BadgeShape shape)
        {
            // Halo strength: the own badge is strongest, then tiers 9+, 7+ and 5+. Lower tiers get
            // a halo only when the badge is a medal.
            float peak = own ? 0.65f : level >= 9 ? 0.55f : level >= 7 ? 0.45f : level >= 5 ? 0.3f : shape == BadgeShape.Medal ? 0.22f : 0f;
            if (peak <= 0f) return;           // lower shield tiers: no halo
            float breathe = 0.85f + 0.15f * Mathf.Sin(Clock * (own ? 2.4f : 1.6f));
            bool small = fit.width < 40f;     // own-tier pip: a soft blob, not a spectacle
            float pad = small ? 1.35f : 1.6f; // glow sprite is transparent outside its mid-square
            float sz = fit.width * pad * (shape == BadgeFx.BadgeShape.Medal ? 0.8f : 1f); // its glow outlines the square file, not the medal
            float cy = fit.y + fit.height * (shape == BadgeFx.BadgeShape.Medal ? 0.63f : 0.52f); // medal: its own centre, not the square's
            var g = new Rect(fit.center.x - sz / 2f, cy - sz / 2f, sz, sz);
            var c = TierColor(level);
            var prev = GUI.color;
            // The final alpha multiplies peak, breathing (0.7..1.0) and GUI alpha. Small pips are
            // reduced further to 70%.
            GUI.color = new Color(c.r, c.g, c.b, peak * breathe * alpha * (small ? 0.7f : 1f));
            GUI.DrawTexture(g, GlowTexture, ScaleMode.StretchToFill, true);
            GUI.color = prev;
        }

        static void Sweep(Rect fit, Texture tex, int level, bool own, float alpha, BadgeShape shape)
        {
            var mat = ShineMaterial;
            if (mat == null) return;          // no shader support on this backend
            float period = own ? 3.2f : level >= 8 ? 4.5f : 5.5f; // higher tiers: calmer, more regal
            // The sweep travels during the first 0.9 s of each period, eased
            // so it doesn't snap.
            float fraction = SweepOverride.HasValue ? SweepOverride.Value * 0.9f
                                                    : Mathf.Repeat(Clock + Offset(tex) * period, period);
            float sweepSpan = 0.9f;
            if (fraction > sweepSpan) return;
            float lin = fraction / sweepSpan;
            // The easing is 35% of the way from linear towards smoothstep, so it is only gently
            // eased.
            float eased = Mathf.Lerp(lin, Mathf.SmoothStep(0f, 1f, lin), 0.35f);

            // The phase runs from -0.2 to 1.3 over the sweep.
            mat.SetFloat("_Phase", Mathf.Lerp(-0.2f, 1.3f, eased));
            mat.SetFloat("_Width", fit.width < 40f ? 0.16f : 0.11f);
            mat.SetFloat("_Slant", 0.75f);
            mat.SetVector("_Piece", new Vector4(0f, 1f, 0f, 1f));
            // Own badge shines strongest; a medal never drops below full strength.
            float strength = (own ? 1.15f
                : shape == BadgeShape.Medal ? Mathf.Max(1f, 0.75f + 0.03f * level)
                : 0.75f + 0.03f * level) * alpha;
            mat.SetFloat("_Strength", strength);
            // A white shine tinted a quarter of the way towards the tier's metal.
            var tc = TierColor(level);
            mat.SetColor("_Tint", Color.Lerp(Color.white, tc, 0.25f));

            Graphics.DrawTexture(fit, tex, mat);
        }

        /// <summary>Soft sparkles at fixed spots, on their own schedule — the most prestigious levels.</summary>
        static void Twinkles(Rect fit, Texture tex, int level, bool own, BadgeShape shape, float alpha)
        {
            if (fit.width < 40f) return; // own-tier pip: the gold ring already says it
            // Level 10 gets 3 sparkles, level 9 gets 2, and levels 7–8 (or the own badge) get 1.
            // The count never exceeds the 3 spots in each array.
            int count = level >= MaxLevel ? 3 : level >= 9 ? 2 : level >= 7 || own ? 1 : 0;
            if (count == 0) return;
            var spots = shape == BadgeShape.Medal ? MedalSparks : ShieldSparks;
            var prev = GUI.color;
            for (int i = 0; i < count; i++) // levels 7-8: 1, level 9: 2, the top level: 3 — each visible 0.7 s of a 2.6 s cycle
            {
                // Each sparkle is offset 0.93 s from the previous one, so several sparkles rarely
                // peak together.
                float t = Mathf.Repeat(Clock + Offset(tex) * 7f + i * 0.93f, 2.6f);
                if (t > 0.7f) continue;
                float a = Mathf.Sin(t / 0.7f * Mathf.PI);
                float baseSz = fit.width * (level >= MaxLevel ? 0.24f : 0.16f); // the top tier's twinkles are larger
                float sz = baseSz * a;
                var c = new Vector2(fit.x + spots[i].x * fit.width, fit.y + spots[i].y * fit.height);
                GUI.color = new Color(1f, 1f, 1f, alpha * a);
                var pm = GUI.matrix;
                // The matrix moves the sparkle centre to the origin, rotates it up to 45° over its
                // 0.7 s life, and moves it back. Each sparkle turns in place.
                GUI.matrix = pm
                             * Matrix4x4.TRS(c, Quaternion.Euler(0f, 0f, t / 0.7f * 45f), Vector3.one)
                             * Matrix4x4.TRS(-c, Quaternion.identity, Vector3.one); // spin about the sparkle's own centre
                GUI.DrawTexture(new Rect(c.x - sz / 2f, c.y - sz / 2f, sz, sz),
                                SparkTexture, ScaleMode.StretchToFill, true);
                // The matrix is restored inside the loop, so the rotations don't accumulate across
                // sparkles.
                GUI.matrix = pm;
            }
            GUI.color = prev;
        }

        /// <summary>
        /// One sparkle appearing and dissolving on a currency icon —
        /// <paramref name="period"/> seconds apart, each visible for 0.6 s,
        /// placed at the icon's next spot so it never comes back where it
        /// just was. <paramref name="icon"/>: the texture's own rect in the
        /// current transform; <paramref name="phase"/> shifts the schedule.
        /// </summary>
        public static void CurrencyTwinkle(Rect icon, float period, float size, float brightness, float phase,
                                           Color tint, Vector2[] spots = null)
        {
            if (!Enabled || Event.current.type != EventType.Repaint) return;
            float t = Clock + phase;
            float at = Mathf.Repeat(t, period);
            if (at > 0.6f) return; // dark rest between twinkles
            // A new generation each period advances to the next spot, so a twinkle never repeats
            // its previous place.
            int gen = Mathf.FloorToInt(t / period);
            // The double modulo keeps the index non-negative when a negative phase makes gen
            // negative.
            var spot = (spots ?? CurrencySparks)[((gen % (spots ?? CurrencySparks).Length) + (spots ?? CurrencySparks).Length) % (spots ?? CurrencySparks).Length];
            float a = Mathf.Sin(at / 0.6f * Mathf.PI);
            var c = new Vector2(icon.x + spot.x * icon.width, icon.y + spot.y * icon.height);
            float sz = icon.width * size * a;

            // Reuses the same two badge assets — no new texture.
            var prevCol = GUI.color;
            var prevMatrix = GUI.matrix;
            // A tinted glow at half brightness and 1.4 times the size sits under the white star.
            GUI.color = new Color(tint.r, tint.g, tint.b, prevCol.a * brightness * a * 0.5f);
            GUI.DrawTexture(new Rect(c.x - sz * 0.7f, c.y - sz * 0.7f, sz * 1.4f, sz * 1.4f), GlowTexture, ScaleMode.StretchToFill, true);
            GUI.color = new Color(1f, 1f, 1f, prevCol.a * brightness * a);
            GUI.matrix = prevMatrix
                         * Matrix4x4.TRS(c, Quaternion.Euler(0f, 0f, at / 0.6f * 45f), Vector3.one)
                         * Matrix4x4.TRS(-c, Quaternion.identity, Vector3.one);
            GUI.DrawTexture(new Rect(c.x - sz / 2f, c.y - sz / 2f, sz, sz), SparkTexture, ScaleMode.StretchToFill, true);
            GUI.matrix = prevMatrix;
            GUI.color = prevCol;
        }

        static Material ShineMaterial
        {
            get
            {
                // A missing or unsupported shader is remembered, so Resources.Load is not retried
                // every repaint.
                if (_shine != null || _shaderMissing) return _shine;
                var sh = Resources.Load<Shader>("Shaders/BadgeShine");
                if (sh == null || !sh.isSupported)
                {
                    _shaderMissing = true; // fall back to the plain drawtexture
                    return null;
                }
                _shine = new Material(sh) { name = "Badge shine", hideFlags = HideFlags.HideAndDontSave };
                return _shine;
            }
        }

        /// <summary>Soft round glow: alpha peaks at the centre and fades out before the corners.</summary>
        static Texture2D GlowTexture
        {
            get
            {
                if (_glow != null) return _glow;
                const int n = 64;
                _glow = new Texture2D(n, n, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear,
                    hideFlags = HideFlags.HideAndDontSave,
                };
                var px = new Color32[n * n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        float u = (x + 0.5f) / n * 2f - 1f, v = (y + 0.5f) / n * 2f - 1f;
                        float d = Mathf.Sqrt(u * u + v * v); // 0 centre .. 1 edge
                        float a = Mathf.Clamp01(1f - d);     // 1 centre .. 0 edge
                        a = a * a * (3f - 2f * a);           // softer rim
                        // Alpha is squared after the smoothstep, which concentrates the glow at
                        // the centre.
                        px[y * n + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * a * 255f));
                    }
                _glow.SetPixels32(px);
                // makeNoLongerReadable drops the CPU copy. This texture can only be built once,
                // which is what the null check guarantees.
                _glow.Apply(false, true); // → GPU, no longer readable
                return _glow;
            }
        }

        /// <summary>
        /// Four-point star: an axis-aligned cross (arms thinning towards the
        /// tips) plus a soft round centre.
        /// </summary>
        static Texture2D SparkTexture
        {
            get
            {
                if (_spark != null) return _spark;
                const int n = 48;
                _spark = new Texture2D(n, n, TextureFormat.RGBA32, true) // mipmapped: the sparkle is drawn small and rotating
                {
                    wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear,
                    hideFlags = HideFlags.HideAndDontSave,
                };
                var px = new Color32[n * n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        float dx = Mathf.Abs((x + 0.5f) / n * 2f - 1f), dy = Mathf.Abs((y + 0.5f) / n * 2f - 1f);
                        // Each arm's half-width shrinks towards its tip, where 1 - dy goes to 0.
                        // The 0.05 floor prevents division by zero at the tip.
                        float cross = Mathf.Max(Mathf.Clamp01(1f - dx * 9f / Mathf.Max(0.05f, 1f - dy)) * (1f - dy),
                                                Mathf.Clamp01(1f - dy * 9f / Mathf.Max(0.05f, 1f - dx)) * (1f - dx));
                        float d = Mathf.Sqrt(dx * dx + dy * dy);
                        float x2 = Mathf.Clamp01(1f - d * 3.2f); // soft centre
                        float a = Mathf.Clamp01(cross * 1.2f + x2 * x2);
                        px[y * n + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                    }
                _spark.SetPixels32(px);
                _spark.Apply(true, true); // → GPU, no longer readable
                return _spark;
            }
        }

        // Spots on the badge rect: fixed places on the emblem rather than
        // random confetti, so the twinkles read as sparkles OF the badge.
        static readonly Vector2[] ShieldSparks = { new Vector2(0.33f, 0.22f), new Vector2(0.70f, 0.48f), new Vector2(0.5f, 0.07f) };

        // A medal's own catches of the light on the coin.
        static readonly Vector2[] MedalSparks = { new Vector2(0.30f, 0.50f), new Vector2(0.74f, 0.70f), new Vector2(0.64f, 0.42f) };

        /// <summary>A coin icon's own catches of the light.</summary>
        public static readonly Vector2[] CoinSparks = { new Vector2(0.82f, 0.22f), new Vector2(0.14f, 0.36f), new Vector2(0.80f, 0.78f), new Vector2(0.36f, 0.08f) };

        // A currency icon's default catches of the light — the same idea as
        // ShieldSparks, so the twinkle reads as part of the piece.
        static readonly Vector2[] CurrencySparks = { new Vector2(0.72f, 0.24f), new Vector2(0.30f, 0.34f), new Vector2(0.62f, 0.66f), new Vector2(0.40f, 0.18f) };
    }
}
