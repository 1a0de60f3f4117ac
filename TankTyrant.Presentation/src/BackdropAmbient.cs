/*
 * Paints faint, code-driven particle and haze layers over a map backdrop with IMGUI. Draw looks up
 * the layer list for a map id through For, caching it until the id changes. It then scales each
 * layer's particle count by the graphics tier and hands the layer to one painter per effect. No
 * per-particle state is kept: every painter rebuilds each particle on every repaint from its
 * index, hashed through MenuFx.Hash, and the elapsed time. Painters overwrite GUI.color, and Rain
 * also changes GUI.matrix, so Draw and Rain put back what they changed.
 */
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    // Procedural, IMGUI-only ambient life layered over a boss /
    // arena-select backdrop: drifting particles, motes, shimmer —
    // faint, quick-exit robust (no prefab / no audio), and culled
    // by the graphics ladder so Low/Minimum keeps the bare art.
    public static class BackdropAmbient
    {
        public static void Draw(
            string id, float w, float h, float time, float alpha
        )
        {
            // IMGUI also calls in for layout and input events, and drawing only makes sense on
            // Repaint. Below tier 1, or with a null or empty id, the backdrop stays bare.
            if (Event.current.type != EventType.Repaint
                || !GraphicsQuality.AtLeast(1) || string.IsNullOrEmpty(id))
            {
                return;
            }
            // For allocates fresh arrays, so the layer list is rebuilt only when the map id
            // changes, not on every frame.
            if (id != _id)
            {
                _id = id;
                _layers = For(id);
            }
            float density = GraphicsQuality.AtLeast(2) ? 1.4f : 1.0f;
            // Pixel sizes are authored for a 1080-pixel short side: 1920×1080 gives u = 1 and
            // 3840×2160 gives u = 2, so particles keep the same share of the screen.
            float u = Mathf.Min(w, h) / 1080f;
            Color tint = GUI.color;
            for (int l = 0; l < _layers.Length; l++)
            {
                Layer layer = _layers[l];
                // Point-like layers get 40% more particles at tier 2 and up, while broad washes
                // and the flash keep their authored count. For example, 26 snowflakes become
                // RoundToInt(36.4) = 36.
                int n = Mathf.RoundToInt(
                    layer.Count * (
                        layer.Fx == Fx.Mist || layer.Fx == Fx.Clouds
                        || layer.Fx == Fx.StormClouds || layer.Fx == Fx.Aurora
                        || layer.Fx == Fx.Lightning ? 1f : density)
                );
                switch (layer.Fx)
                {
                    case Fx.Snow:
                        Snow(w, h, u, time, n, layer.Color, alpha); break;
                    case Fx.Rain:
                        Rain(w, h, u, time, n, alpha); break;
                    case Fx.Petals:
                        Petals(w, h, u, time, n, layer.Color, alpha); break;
                    case Fx.Embers:
                        Embers(w, h, u, time, n, layer.Color, alpha); break;
                    case Fx.Motes:
                        Motes(w, h, u, time, n, layer.Color, alpha); break;
                    case Fx.Fireflies:
                        Fireflies(w, h, u, time, n, layer.Color, alpha); break;
                    case Fx.Bokeh:
                        Bokeh(w, h, u, time, n, layer.Color, alpha); break;
                    case Fx.Twinkle:
                        Twinkle(w, h, u, time, n, layer.Color, alpha); break;
                    case Fx.Mist:
                        Drift(w, h, time, n, 0.55f, 0.95f, layer.Color,
                            0.07f * alpha, 9f); break;
                    case Fx.Clouds:
                        Drift(w, h, time, n, 0.05f, 0.4f, layer.Color,
                            0.08f * alpha, 7f); break;
                    case Fx.StormClouds:
                        // Multiplying a Color by 0.6 darkens the storm tint. Dot replaces the
                        // alpha anyway, so only the RGB change matters.
                        Drift(w, h, time, n, 0f, 0.35f, layer.Color * 0.6f,
                            0.12f * alpha, 14f); break;
                    case Fx.Aurora:
                        Aurora(w, h, time, n, layer.Color, alpha); break;
                    case Fx.Lightning:
                        Lightning(w, h, time, alpha); break;
                }
            }
            // Every painter leaves GUI.color set to its last particle's tint, so the caller's
            // colour is restored once, after all layers.
            GUI.color = tint;
        }
        /// <summary>
        /// Wrapping the shared hash keeps each effect's seeds, such as i * 3 + 1, reproducible from
        /// frame to frame, so particles move smoothly instead of jumping.
        /// </summary>
        private static float Hash(int n) { return MenuFx.Hash(n); }

        /// <summary>
        /// Palette for the layers built in For. Only the RGB matters, because Dot and the Sprite
        /// calls set their own alpha.
        /// </summary>
        private static readonly Color White = new Color(1f, 1f, 1f);
        private static readonly Color Warm = new Color(1f, 0.86f, 0.6f);
        private static readonly Color Dust = new Color(1f, 0.8f, 0.55f);
        private static readonly Color Ember = new Color(1f, 0.55f, 0.2f);
        private static readonly Color Pink = new Color(1f, 0.72f, 0.82f);
        private static readonly Color Toxic = new Color(0.55f, 1f, 0.45f);
        private static readonly Color Firefly = new Color(0.85f, 1f, 0.45f);
        private static readonly Color Lantern = new Color(1f, 0.7f, 0.35f);
        private static readonly Color Marigold = new Color(1f, 0.66f, 0.2f);
        private static readonly Color Teal = new Color(0.35f, 1f, 0.8f);
        private static readonly Color Grey = new Color(0.55f, 0.58f, 0.66f);
        /// <summary>
        /// Draws tex centred on (x, y) at size sx × sy, tinted by c with alpha a. It leaves
        /// GUI.color changed for the caller to restore.
        /// </summary>
        private static void Dot(
            Texture2D tex, float x, float y, float sx, float sy,
            Color c, float a
        )
        {
            GUI.color = new Color(c.r, c.g, c.b, a);
            GUI.DrawTexture(
                new Rect(x - sx / 2f, y - sy / 2f, sx, sy), tex
            );
        }

        private static void Snow(
            float w, float h, float s, float time, int n, Color c, float alpha
        )
        {
            for (int i = 0; i < n; i++)
            {
                // The fall speed is 22–52 px/s at u = 1. With Hash = 0.5 a flake falls 37 px/s and
                // takes about 30 s to cross a 1080 px screen.
                float speed = (22f + 30f * Hash(i * 3 + 1)) * s;
                // The Frac result is scaled by h + 40 and shifted up by 20, so a result of 0 puts
                // the flake 20 px above the top and 1 puts it 20 px below the bottom. Wrapping
                // therefore happens off screen.
                float y = MenuFx.Frac(
                    time * speed / (h + 40f) + Hash(i * 3 + 2)
                ) * (h + 40f) - 20f;
                // Each flake has a fixed hashed column and sways up to ±22·u px around it. The + i
                // phase keeps neighbours out of step.
                float x = Hash(i * 3) * w
                    + Mathf.Sin(time * (0.4f + 0.3f * Hash(i)) + i) * 22f * s;
                float r = (3f + 4f * Hash(i * 7)) * s;
                Dot(MenuFx.Dot, x, y, r * 1.6f, r * 1.6f, c,
                    alpha * (0.35f + 0.3f * Hash(i * 5)));
            }
        }

        private static void Rain(
            float w, float h, float s, float time, int n, float alpha
        )
        {
            // Streaks are drawn in a frame tilted 12° about the screen centre. The matrix is saved
            // first and restored at the end, so later IMGUI drawing is not rotated.
            Matrix4x4 saved = GUI.matrix;
            Vector2 pivot = new Vector2(w / 2f, h / 2f);
            GUI.matrix = saved * Matrix4x4.Translate(pivot)
                * Matrix4x4.Rotate(Quaternion.Euler(0, 0, 12f))
                * Matrix4x4.Translate(-pivot);
            // The rotated field is 1.3 times the larger side so its corners still cover the
            // screen. At 1920×1080, span = 2496 and x runs from −288 to 2208.
            float span = Mathf.Max(w, h) * 1.3f;
            for (int i = 0; i < n; i++)
            {
                float len = (38f + 26f * Hash(i * 5)) * s;
                float y = MenuFx.Frac(
                    time * (620f + 200f * Hash(i * 5 + 1)) * s / span
                    + Hash(i * 5 + 2)
                ) * span - (span - h) / 2f;
                float x = Hash(i * 5 + 3) * span - (span - w) / 2f;
                // Streaks are 2.4·u wide and 38–64·u long, in a fixed pale blue at 0.14–0.24 of
                // alpha, so the layer's colour is not used.
                Dot(MenuFx.Streak, x, y, 2.4f * s, len,
                    new Color(0.85f, 0.9f, 1f),
                    alpha * (0.14f + 0.1f * Hash(i * 5 + 4)));
            }
            GUI.matrix = saved;
        }

        private static void Petals(
            float w, float h, float s, float time, int n, Color c, float alpha
        )
        {
            for (int i = 0; i < n; i++)
            {
                float speed = (26f + 22f * Hash(i * 4 + 1)) * s;
                float y = MenuFx.Frac(
                    time * speed / (h + 60f) + Hash(i * 4 + 2)
                ) * (h + 60f) - 30f;
                // Petals drift slowly sideways, wrapping across w + 60 with 30 px hidden on each
                // side, and also sway ±26·u px.
                float x = MenuFx.Frac(Hash(i * 4) + time * 0.012f
                    * (0.6f + Hash(i))) * (w + 60f) - 30f
                    + Mathf.Sin(time * 0.8f + i) * 26f * s;
                float r = (9f + 6f * Hash(i * 9)) * s;
                // |sin| keeps flip between 0.35 and 1, so the petal's width narrows and widens
                // like a tumbling leaf while its height stays r.
                float flip = 0.35f + 0.65f
                    * Mathf.Abs(Mathf.Sin(time * (1.4f + Hash(i * 2)) + i));
                MenuFx.Sprite(
                    MenuFx.Dot, new Vector2(x, y),
                    new Vector2(r * 1.6f * flip, r),
                    new Color(c.r, c.g, c.b, alpha * 0.55f),
                    Mathf.Sin(time * 0.7f + i * 1.3f) * 50f
                );
            }
        }

        private static void Embers(
            float w, float h, float s, float time, int n, Color c, float alpha
        )
        {
            for (int i = 0; i < n; i++)
            {
                float speed = (28f + 34f * Hash(i * 6 + 1)) * s;
                // p is the rise progress. y = h − p·0.8h, so embers climb from the bottom edge to
                // 20% below the top and never reach the upper fifth.
                float p = MenuFx.Frac(
                    time * speed / (h * 0.8f) + Hash(i * 6 + 2)
                );
                float y = h - p * h * 0.8f;
                float x = Hash(i * 6) * w
                    + Mathf.Sin(time * 1.1f + i * 2.3f) * 16f * s;
                float r = (3f + 3f * Hash(i * 6 + 3)) * s;
                // sin(p·π) is 0 at both ends of the climb, which fades each ember in and out so
                // the wrap is invisible. The second factor flickers between 0.4 and 1.
                float a = alpha * 0.6f * Mathf.Sin(p * Mathf.PI)
                    * (0.7f + 0.3f * Mathf.Sin(time * 6f + i));
                Dot(MenuFx.Dot, x, y, r * 2f, r * 2f, c, a);
            }
        }

        private static void Motes(
            float w, float h, float s, float time, int n, Color c, float alpha
        )
        {
            for (int i = 0; i < n; i++)
            {
                // Motes creep sideways by only 0.003–0.009 of the width per second, plus slow sine
                // wander of ±30·u by ±24·u px.
                float x = MenuFx.Frac(Hash(i * 8)
                    + time * 0.006f * (0.5f + Hash(i * 8 + 1))) * w
                    + Mathf.Sin(time * 0.31f + i * 1.7f) * 30f * s;
                float y = Hash(i * 8 + 2) * h
                    + Mathf.Sin(time * 0.23f + i * 2.9f) * 24f * s;
                float r = (2.5f + 3f * Hash(i * 8 + 3)) * s;
                // Opacity breathes between 0.12 and 0.34 of alpha, each mote on its own rate and
                // phase.
                float a = alpha * (
                    0.12f + 0.22f * (
                        0.5f + 0.5f * Mathf.Sin(
                            time * (0.6f + Hash(i)) + i * 4.1f
                        )
                    )
                );
                Dot(MenuFx.Dot, x, y, r * 2.2f, r * 2.2f, c, a);
            }
        }

        private static void Fireflies(
            float w, float h, float s, float time, int n, Color c, float alpha
        )
        {
            for (int i = 0; i < n; i++)
            {
                // Fireflies stay inside 8–92% of the width and the lower 45–95% of the height,
                // before wander.
                float x = (0.08f + 0.84f * Hash(i * 9)) * w
                    + Mathf.Sin(time * (0.35f + 0.2f * Hash(i)) + i)
                    * 46f * s;
                float y = (0.45f + 0.5f * Hash(i * 9 + 1)) * h
                    + Mathf.Sin(time * (0.27f + 0.2f * Hash(i * 2)) + i * 2.2f)
                    * 30f * s;
                // Cubing the 0–1 pulse keeps fireflies dim most of the time with short bright
                // peaks. A pulse of 0.5 yields only 0.125.
                float glow = Mathf.Pow(
                    0.5f + 0.5f * Mathf.Sin(
                        time * (0.9f + 0.6f * Hash(i * 3)) + i * 3.3f
                    ), 3f
                );
                // Two passes: a wide, faint halo (26·u at 0.18) under a small, bright core (7·u at
                // 0.8), both scaled by the same glow.
                Dot(MenuFx.Dot, x, y, 26f * s, 26f * s, c, alpha * 0.18f * glow);
                Dot(MenuFx.Dot, x, y, 7f * s, 7f * s, c, alpha * 0.8f * glow);
            }
        }

        private static void Bokeh(
            float w, float h, float s, float time, int n, Color c, float alpha
        )
        {
            for (int i = 0; i < n; i++)
            {
                float r = (22f + 34f * Hash(i * 10)) * s;
                float speed = (5f + 6f * Hash(i * 10 + 1)) * s;
                float p = MenuFx.Frac(
                    time * speed / (h + r) + Hash(i * 10 + 2)
                );
                // Discs rise from half a radius below the bottom to half a radius above the top.
                // The sin(p·π) fade on the alpha hides the wrap.
                float y = h + r / 2f - p * (h + r);
                float x = Hash(i * 10 + 3) * w
                    + Mathf.Sin(time * 0.2f + i) * 20f * s;
                // Every third disc stays the layer colour, one in three is a fixed sky blue, and
                // one in three swaps channels to (b, r, g) for variety from one tint.
                Color tone = i % 3 == 1 ? new Color(0.5f, 0.85f, 1f)
                    : i % 3 == 2 ? new Color(c.b, c.r, c.g) : c;
                Dot(MenuFx.Dot, x, y, r, r, tone,
                    alpha * (0.07f + 0.06f * Hash(i * 10 + 4))
                    * Mathf.Sin(p * Mathf.PI));
            }
        }

        private static void Twinkle(
            float w, float h, float s, float time, int n, Color c, float alpha
        )
        {
            for (int i = 0; i < n; i++)
            {
                // A sine clamped at zero and raised to the 10th power stays dark for over half of
                // each cycle and flares briefly, like a star glint.
                float glow = Mathf.Pow(
                    Mathf.Max(0f, Mathf.Sin(
                        time * (0.5f + 0.5f * Hash(i * 11))
                        + Hash(i * 11 + 1) * 6.28f)), 10f);
                // Skipping near-invisible sparkles saves a draw call for most stars on most
                // frames.
                if (glow < 0.01f)
                {
                    continue;
                }
                // Stars sit only in the top 38% of the height, and their size grows from 8·u to
                // 18·u with the glow.
                MenuFx.Sprite(
                    MenuFx.Sparkle,
                    new Vector2(Hash(i * 11 + 2) * w,
                        Hash(i * 11 + 3) * h * 0.38f),
                    Vector2.one * (8f + 10f * glow) * s,
                    new Color(c.r, c.g, c.b, alpha * 0.7f * glow), 0f
                );
            }
        }

        // Sparse wisps drifting in a band of the sky.
        private static void Drift(
            float w, float h, float time, int n, float top, float bottom,
            Color c, float a, float speed
        )
        {
            // Each wisp is about 0.8–1.2 times this span wide. The track is w + span long and
            // starts span/2 to the left, so wrapping happens mostly off screen.
            float span = w * 0.55f;
            for (int i = 0; i < n; i++)
            {
                // speed is in px/s before the per-wisp 0.7–1.3 factor. Mist at 9 px/s on a 1920 px
                // screen, where w + span = 2976, takes about 330 s to cross.
                float x = MenuFx.Frac(
                    Hash(i * 12) + time * speed * (0.7f + 0.6f * Hash(i * 12 + 1))
                    / (w + span)
                ) * (w + span) - span / 2f;
                // top and bottom are fractions of the height: Clouds use 0.05–0.4, so they stay in
                // the sky, and Mist uses 0.55–0.95.
                float y = Mathf.Lerp(top, bottom, Hash(i * 12 + 2)) * h;
                // Wisp height is 12–20% of the screen height and does not use the u scale, unlike
                // the particle effects.
                float b = h * (0.12f + 0.08f * Hash(i * 12 + 3));
                Dot(MenuFx.Puff, x, y, span * (0.8f + 0.4f * Hash(i * 12 + 4)),
                    b, c,
                    a * (0.75f + 0.25f * Mathf.Sin(time * 0.15f + i)));
            }
        }

        private static void Aurora(
            float w, float h, float time, int n, Color c, float alpha
        )
        {
            for (int i = 0; i < n; i++)
            {
                // Curtains are spaced evenly across 10–90% of the width. With n = 5 their centres
                // sit at 0.18, 0.34, 0.50, 0.66 and 0.82 of w, and each sways by ±6%.
                float x = (0.1f + 0.8f * (i + 0.5f) / n) * w
                    + Mathf.Sin(time * 0.05f + i * 1.9f) * w * 0.06f;
                float y = (0.12f + 0.12f * Hash(i * 13)) * h
                    + Mathf.Sin(time * 0.08f + i) * h * 0.02f;
                // Even curtains use the layer tint and odd ones a fixed blue, so one colour still
                // gives a two-tone aurora.
                Color tone = i % 2 == 0 ? c : new Color(0.45f, 0.75f, 1f);
                Dot(MenuFx.Dot, x, y, w * 0.42f, h * 0.2f, tone,
                    alpha * (0.05f + 0.05f * (
                        0.5f + 0.5f * Mathf.Sin(time * 0.3f + i * 2.1f))));
            }
        }

        // Rare screen-wide flicker for the storm coast, folded into
        // the same layer ladder.
        private static void Lightning(float w, float h, float time, float alpha)
        {
            // The screen-wide flash is dropped whenever the player has asked for reduced flashing.
            if (GraphicsQuality.ReduceFlashing)
            {
                return;
            }
            // Time is cut into 11 s cycles, and each cycle's strike is delayed by 3·Hash(cycle) s.
            // Only the 0.8 s after that moment is drawn.
            int cycle = Mathf.FloorToInt(time / 11f);
            float t = time - cycle * 11f - 3f * Hash(cycle);
            if (t < 0f || t > 0.8f)
            {
                return;
            }
            // Two decaying strikes, a main one at t = 0 and a weaker echo from 0.22 s. At t = 0
            // the flash is 1; at t = 0.22 it is about 0.14 + 0.6 = 0.74. The peak overlay alpha is
            // 0.09 times alpha.
            float flash = Mathf.Exp(-t * 9f)
                + 0.6f * Mathf.Exp(-Mathf.Max(0f, t - 0.22f) * 10f)
                * (t > 0.22f ? 1f : 0f);
            GUI.color = new Color(0.85f, 0.9f, 1f, 0.09f * flash * alpha);
            GUI.DrawTexture(
                new Rect(0, 0, w, h), Texture2D.whiteTexture
            );
        }

        /// <summary>
        /// One ambient layer: which effect, its authored particle count before density scaling, and
        /// its base tint.
        /// </summary>
        private struct Layer
        {
            public Fx Fx;
            public int Count;
            public Color Color;

            public Layer(Fx fx, int count, Color color)
            {
                Fx = fx;
                Count = count;
                Color = color;
            }
        }

        private enum Fx
        {
            Snow, Rain, Petals, Embers, Motes, Fireflies, Bokeh, Twinkle,
            Mist, Clouds, StormClouds, Aurora, Lightning
        }

        /// <summary>
        /// Cache for Draw: the id whose layers are in _layers. Both are null until the first valid
        /// draw.
        /// </summary>
        private static string _id;
        private static Layer[] _layers;

        private static Layer L(Fx fx, int count, Color color)
        {
            return new Layer(fx, count, color);
        }

        // The look each boss map wants — the same motif catalogue
        // the menu backgrounds, but at screen rate on the map art.
        private static Layer[] For(string id)
        {
            // The case labels must match the ids the caller passes exactly. Any other id falls
            // back to a single warm motes layer, so unknown maps still get some motion.
            switch (id)
            {
                case "smeltkroes":
                    return new[] { L(Fx.Embers, 24, Ember), L(Fx.Bokeh, 5, Ember) };
                case "poolbreuk":
                    return new[] { L(Fx.Aurora, 5, Teal), L(Fx.Snow, 26, White), L(Fx.Twinkle, 8, White) };
                case "wolkenrif":
                    return new[] { L(Fx.Clouds, 5, White), L(Fx.Motes, 10, White) };
                case "zandgraf":
                    return new[] { L(Fx.Motes, 22, Dust), L(Fx.Mist, 3, Dust) };
                case "roestbaai":
                    return new[] { L(Fx.Mist, 4, Toxic), L(Fx.Bokeh, 7, Toxic), L(Fx.Motes, 10, Toxic) };
                case "roestbaai_day":
                    return new[] { L(Fx.Motes, 18, Warm), L(Fx.Clouds, 3, White) };
                case "junglekloof":
                    return new[] { L(Fx.Mist, 4, White), L(Fx.Motes, 18, Warm) };
                case "junglekloof_storm":
                    return new[] { L(Fx.StormClouds, 4, Grey), L(Fx.Rain, 55, White), L(Fx.Lightning, 1, White) };
                case "neonstad":
                    return new[] { L(Fx.Bokeh, 14, new Color(1f, 0.4f, 0.85f)), L(Fx.Motes, 10, new Color(0.5f, 0.95f, 1f)) };
                case "maanbasis":
                    return new[] { L(Fx.Twinkle, 14, White), L(Fx.Motes, 6, White) };
                case "kersenvallei":
                    return new[] { L(Fx.Petals, 20, Pink), L(Fx.Motes, 8, Warm) };
                case "kersenvallei_evening":
                    return new[] { L(Fx.Petals, 14, Pink), L(Fx.Fireflies, 9, Lantern) };
                case "stormkust":
                    return new[] { L(Fx.StormClouds, 4, Grey), L(Fx.Rain, 42, White), L(Fx.Lightning, 1, White) };
                case "stormkust_day":
                    return new[] { L(Fx.Clouds, 4, White), L(Fx.Motes, 10, White) };
                case "china":
                    return new[] { L(Fx.Mist, 4, White), L(Fx.Motes, 14, Warm) };
                case "himalaya":
                    return new[] { L(Fx.Snow, 16, White), L(Fx.Clouds, 4, White) };
                case "mines":
                    return new[] { L(Fx.Motes, 24, Dust), L(Fx.Bokeh, 4, Lantern) };
                case "nederland":
                    return new[] { L(Fx.Clouds, 4, White), L(Fx.Motes, 10, Warm) };
                case "safari":
                    return new[] { L(Fx.Motes, 20, Dust), L(Fx.Mist, 3, Dust) };
                case "lasvegas":
                    return new[] { L(Fx.Bokeh, 14, new Color(1f, 0.6f, 0.4f)), L(Fx.Twinkle, 8, White) };
                case "bali":
                    return new[] { L(Fx.Mist, 4, White), L(Fx.Motes, 14, Warm) };
                case "japanwinter":
                    return new[] { L(Fx.Snow, 32, White) };
                case "india":
                    return new[] { L(Fx.Motes, 18, Dust), L(Fx.Petals, 9, Marigold) };
                case "maya":
                    return new[] { L(Fx.Mist, 4, White), L(Fx.Fireflies, 12, Firefly) };
                case "dubai":
                    return new[] { L(Fx.Motes, 16, Warm), L(Fx.Clouds, 3, White) };
                default:
                    return new[] { L(Fx.Motes, 14, Warm) };
            }
        }
    }
}
