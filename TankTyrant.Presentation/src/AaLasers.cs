using System.Collections.Generic;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    // The AA lock's LASERS. Each barrel draws a laser toward its target: either
    // a solid line, or a DASHED aiming line, and a solid line may plant a
    // RETICLE CROSSHAIR at its far end.
    public sealed class AaLasers
    {
        private readonly Transform _root;

        // SpriteFactory.Bar spans the unit x 0..1. Every laser is scaled LENGTH
        // along it and WIDTH across it, then tinted with `color` -- so a dash vs a
        // solid line is one length, not another renderer.
        static readonly Color Core = new Color(1f, 0.04f, 0.02f);
        static readonly Color Glow = new Color(1f, 0.02f, 0.01f, 0.7f);

        // Reach.
        public const float Reach = 1.8f;

        const float KitLength   = 100f;
        const float CoreWidth   = 4.6f;
        const float GlowWidth   = 16f;
        const float DashOn      = 9f;
        const float DashOff     = 6f;
        const float ReticleRadius = 11f;
        const int   Order       = 0;

        // One bright line in the core, one soft wide one behind it.
        static Sprite _bar;
        static Sprite _softBar;
        static Material _additive;

        // Pools, reused against what is alive instead of being torn down and
        // spawned every frame.
        readonly List<SpriteRenderer> _cores = new List<SpriteRenderer>();
        readonly List<SpriteRenderer> _glows = new List<SpriteRenderer>();
        readonly List<SpriteRenderer> _rings = new List<SpriteRenderer>();
        readonly List<SpriteRenderer> _dots  = new List<SpriteRenderer>();
        int _core, _glow, _ring, _dot;

        public AaLasers(Transform tankRoot)
        {
            _root = new GameObject("AaLasers").transform;
            _root.SetParent(tankRoot, false);
        }

        // -- the lines -------------------------------------------------------------

        // Every laser, every crosshair and every glow is pulsed off the caller's
        // clock.
        public void Show(List<AbilityArt.Laser> lasers, float kitPixelsPerUnit, bool flip, float time)
        {
            // Pool cursors restart at zero each call; whatever is not taken again this frame is
            // disabled by the Hide calls at the end.
            _core = _glow = _ring = _dot = 0;

            // With null lasers nothing is taken, so every pooled renderer ends up hidden.
            if (lasers != null && _root != null)
            {
                // The laser points are in frame pixels; the root's scale converts them
                // into the kit's world units.
                float unit = 0.06666667f / Mathf.Max(0.0001f, kitPixelsPerUnit);
                // A negative x scale mirrors every child, so a flipped kit needs no change to the
                // laser data.
                _root.localScale = new Vector3(flip ? -unit : unit, unit, 1f);

                bool quality = GraphicsQuality.AtLeast(GraphicsQuality.High);
                // Pulse between 0.70 and 1.00, about 1.4 cycles per second of the caller's clock.
                float beat = 0.85f + 0.15f * Mathf.Sin(time * 9f);

                foreach (AbilityArt.Laser line in lasers)
                {
                    Vector2 from = new Vector2(line.x, line.y);
                    // A zero direction normalizes to zero, which makes a zero-length-direction bar
                    // sit at its origin with angle 0.
                    Vector2 dir = new Vector2(line.dx, line.dy).normalized;

                    const float fullReach = 180f;
                    // Every line is drawn 180 frame pixels long; the laser's own length field is
                    // not read here.
                    Vector2 end = from + dir * fullReach;

                    if (line.dashed)
                    {
                        // DASHED: walked segment by segment, 9 on, 6 off, drawn a little
                        // thinner than a solid line.
                        for (float along = 0f; along < fullReach; along += DashOn + DashOff)
                        {
                            Bar(_cores, ref _core, from + dir * along, dir,
                                Mathf.Min(DashOn, fullReach - along), 3.91f, Core, false);
                        }

                        if (quality)
                        {
                            // The dashed glow gets half the pulsed alpha and a narrower width than
                            // a solid line's glow.
                            Bar(_glows, ref _glow, from, dir, fullReach, 12.8f, Fade(Glow, 0.5f * beat), true);
                        }
                    }
                    else
                    {
                        Bar(_cores, ref _core, from, dir, fullReach, CoreWidth, Core, false);

                        if (quality)
                        {
                            Bar(_glows, ref _glow, from, dir, fullReach, GlowWidth, Fade(Glow, beat), true);
                        }
                    }

                    // Dashed lines never get a reticle, even with the reticle flag set.
                    if (line.reticle && !line.dashed)
                    {
                        Reticle(end, quality, beat);
                    }
                }
            }

            Hide(_cores, _core);
            Hide(_glows, _glow);
            Hide(_rings, _ring);
            Hide(_dots, _dot);
        }

        // -- reticle ---------------------------------------------------------------

        // A red ring plus four diagonal ticks, a red centre dot with a hot core,
        // and, on higher quality, a soft additive glow.
        void Reticle(Vector2 at, bool glow, float pulse)
        {
            SpriteRenderer ring = Take(_rings, ref _ring, SpriteFactory.Ring, false, "AaReticle");
            ring.transform.localPosition = at;
            ring.transform.localRotation = Quaternion.identity;
            // The ring sprite is scaled in frame pixels like the bars; the root scale maps it to
            // world units.
            ring.transform.localScale = Vector3.one * 27.076923f;
            ring.color = Core;

            // Plus arms just OUTSIDE the centre, on the diagonals.
            for (int i = 0; i < 4; i++)
            {
                // Angles 45, 135, 225, 315 degrees; each tick starts 7.5 px out and runs 7 px
                // outward, from 7.5 to 14.5.
                Vector3 axis = Quaternion.Euler(0f, 0f, 45f + 90f * i) * Vector3.right;
                // Ticks share the core pool, so they count against the same cursor as the laser
                // lines.
                Bar(_cores, ref _core, at + (Vector2)axis * 7.5f, axis,
                    7f, 4.14f, Core, false);
            }

            // The centre dot, in the same red as the lasers.
            SpriteRenderer dot = Take(_dots, ref _dot, SpriteFactory.Circle, false, "AaReticleDot");
            dot.transform.localPosition = at;
            dot.transform.localScale = Vector3.one * 6.5f;
            dot.color = Core;
            dot.sortingOrder = Order;

            // and the already-hot centre of it
            SpriteRenderer hot = Take(_dots, ref _dot, SpriteFactory.Circle, false, "AaReticleHot");
            hot.transform.localPosition = at;
            hot.transform.localScale = Vector3.one * 2.6f;
            hot.color = new Color(1f, 0.75f, 0.7f);
            // One order above the dot so the hot centre always draws over it.
            hot.sortingOrder = Order + 1;

            if (glow)
            {
                SpriteRenderer halo = Take(_dots, ref _dot, SpriteFactory.SoftDisc, true, "AaReticleGlow");
                halo.transform.localPosition = at;
                // 11 * 4.2 = 46.2 frame pixels across.
                halo.transform.localScale = Vector3.one * (ReticleRadius * 4.2f);
                halo.color = Fade(Glow, 0.9f * pulse);
            }
        }

        static Color Fade(Color c, float a)
        {
            return new Color(c.r, c.g, c.b, c.a * a);
        }

        // -- pooling ---------------------------------------------------------------

        void Bar(List<SpriteRenderer> pool, ref int used, Vector2 from, Vector2 dir, float length, float width, Color color, bool additive)
        {
            // Glows and cores share one Take routine; the sprite picks which kind of renderer is
            // reused.
            SpriteRenderer sr = Take(pool, ref used, additive ? SoftBar : BarSprite, additive, additive ? "AaLaserGlow" : "AaLaser");
            sr.transform.localPosition = from;
            // Rotates the bar's +x axis onto dir; the bar's left-centre pivot keeps the start
            // fixed at from.
            sr.transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg);
            sr.transform.localScale = new Vector3(length, width, 1f);
            sr.color = color;
        }

        /// <summary>
        /// Finds an unused renderer with the same sprite and swaps it down to the cursor, so [0,
        /// used) always holds this frame's taken renderers.
        /// </summary>
        SpriteRenderer Take(List<SpriteRenderer> pool, ref int used, Sprite sprite, bool additive, string name)
        {
            for (int i = used; i < pool.Count; i++)
            {
                if (pool[i].sprite == sprite)
                {
                    (pool[i], pool[used]) = (pool[used], pool[i]);
                    SpriteRenderer sr = pool[used];
                    used++;
                    sr.enabled = true;
                    return sr;
                }
            }

            SpriteRenderer made = SpriteFactory.Create(name, _root, sprite, Color.white, Order);
            // Without the shader the glow keeps the default material instead of failing.
            if (additive && Additive != null)
            {
                made.sharedMaterial = Additive;
            }

            // Inserted at the cursor so the taken block stays contiguous and later unused ones
            // shift up.
            pool.Insert(used, made);
            used++;
            return made;
        }

        /// <summary>
        /// Disabled, not destroyed, so the next frame can take them back.
        /// </summary>
        static void Hide(List<SpriteRenderer> pool, int used)
        {
            for (int i = used; i < pool.Count; i++)
            {
                pool[i].enabled = false;
            }
        }

        /// <summary>
        /// Pooled renderers are children of the root and go with it.
        /// </summary>
        public void Destroy()
        {
            if (_root != null) Object.Destroy(_root.gameObject);
        }

        static Material Additive
        {
            get
            {
                if (_additive != null) return _additive;
                Shader shader = Resources.Load<Shader>("Shaders/SpriteAdditive");
                // A missing shader leaves _additive null, so the load is retried on every access.
                return _additive = shader == null ? null : new Material(shader) { name = "AA laser glow" };
            }
        }

        // A flat bright core with slightly softened edges.
        static Sprite BarSprite
        {
            get
            {
                return _bar != null
                    ? _bar
                    : _bar = MakeBar(8, 8, (x, y) =>
                    {
                        // Edge rows 30% and 85% alpha soften the 8-pixel-tall bar's sides.
                        if (y == 0 || y == 7) return 0.30f;
                        if (y == 1 || y == 6) return 0.85f;
                        return 1f;
                    });
            }
        }

        // The glow: the same line, but Gaussian-soft across it with feathered
        // ends so it can never draw a hard box.
        static Sprite SoftBar
        {
            get
            {
                return _softBar != null
                    ? _softBar
                    : _softBar = MakeBar(32, 32, (x, y) =>
                    {
                        // Distance from the row centre (15.5) in units of GlowWidth: at most 15.5
                        // / 16 = 0.97.
                        float across = Mathf.Abs(y - 15.5f) / GlowWidth;
                        // Subtracting exp(-7) pulls a value at distance 1 down to zero; the
                        // Clamp01 below keeps alpha from going negative.
                        float a = Mathf.Exp(-across * across * 7f) - Mathf.Exp(-7f);
                        // Feather over three pixels at each end: x = 0 gives 0.5 / 3, x = 15 gives
                        // 1.
                        float end = Mathf.Clamp01(Mathf.Min(x + 0.5f, 32f - x - 0.5f) / 3f);
                        return Mathf.Clamp01(a) * end;
                    });
            }
        }

        static Sprite MakeBar(int w, int h, System.Func<int, int, float> alpha)
        {
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };

            Color32[] pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Alpha only; the colour comes from the renderer tint.
                    pixels[y * w + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(alpha(x, y)) * 255f));
                }
            }

            tex.SetPixels32(pixels);
            tex.Apply(false, true);

            // Pivot at the left middle and pixelsPerUnit = w make the sprite exactly 1 unit long,
            // so its x scale equals its length in frame pixels.
            return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0f, 0.5f), w);
        }
    }
}
