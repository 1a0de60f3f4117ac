/*
 * Scales ambient map effects to the graphics tier read from GraphicsQuality.Level. It provides a
 * particle cap and two emission multipliers, a per-tier flyer count, and a hex-colour cache.
 * PropLight emits FxLight lights for props that carry a light tag, and FlockOffset gives formation
 * positions for flock members. Every member re-reads the tier on each call, so a tier change
 * applies on the next read without any reset.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public static class AmbientLife
    {
        // Per-tier sizing (volgt GraphicsQuality.Level): punctuele cap + multiplier op spawn-snelheid
        // en maxparticles. Lager tier = minder in beeld.
        public static int Q { get { return GraphicsQuality.Level; } }
        /// <summary>Max. punctuele deeltjesoppervlakken tegelijk, naar graphics-tier.</summary>
        public static int ParticleCap => Q == 0 ? 120 : Q == 1 ? 220 : Q == 2 ? 400 : 500;
        /// <summary>Spawn-snelheid-multiplier per tier (lager = minder particles).</summary>
        public static float RateScale => Q == 0 ? 0.35f : Q == 1 ? 0.6f : 1f;
        /// <summary>EmissionModule.maxParticles-multiplier per tier.</summary>
        public static float MaxScale => Q == 0 ? 0.5f : Q == 1 ? 0.75f : 1f;

        /// <summary>
        /// Returns a flyer's count for the current tier. A counts array of exactly four entries is
        /// indexed by the tier clamped to 0..3. Otherwise the single count applies only when the
        /// flyer's minimum tier q is at or below the current tier; for example q=2 on tier 1 gives
        /// 0.
        /// </summary>
        public static int FlyerCount(MapKit.Flyer f)
        {
            return (f.counts != null && f.counts.Length == 4) ? f.counts[Mathf.Clamp(Q, 0, 3)]
                : (f.q <= Q ? f.count : 0);
        }

        /// <summary>
        /// Cache of parsed colours keyed by the raw string. Entries are never removed.
        /// </summary>
        private static readonly Dictionary<string, Color> Colors = new Dictionary<string, Color>();

        public static Color ColorOf(string hex)
        {
            // Null or empty input returns white without touching the cache.
            if (string.IsNullOrEmpty(hex)) return Color.white;
            Color c;
            // Parses with MapKit.Hex, passing white as the fallback, and stores the result per
            // string so later calls skip parsing.
            if (!Colors.TryGetValue(hex, out c)) Colors[hex] = c = MapKit.Hex(hex, Color.white);
            return c;
        }

        public const int MaxParticleLights = 24;

        public static bool HasLight(MapKit.LightTag t) { return t != null && !string.IsNullOrEmpty(t.curve); }

        public static void PropLight(MapKit.Prop e, float alpha, Vector2 pos, float rot, float layerFactor, float unit, float time, float rnd, Sprite sprite, float scale, Camera cam)
        {
            MapKit.LightTag t = e.light;
            // Lights need a tag with a curve and at least tier 2.
            if (!HasLight(t) || !GraphicsQuality.AtLeast(2)) return;
            bool ultra = GraphicsQuality.AtLeast(3);
            if (t.notUltra && ultra) return;                                      // niet op Ultra
            // Sky lights appear only on Ultra. Other lights need a layer factor of at least 0.4.
            if (t.sky != 0 ? !ultra : layerFactor < 0.4f) return;
            float size = t.size > 0f ? t.size : 40f;
            if (cam != null)
            {
                float ss = cam.orthographicSize, xs = ss * cam.aspect;
                Vector2 cp = cam.transform.position;
                float margin = size * 4f;
                // Culls against the orthographic camera's half-extents plus a margin of four light
                // sizes. With orthographicSize 10 and aspect 1.6 the half-width is 16, and a size
                // of 40 adds 160 on each axis.
                if (Mathf.Abs(pos.x - cp.x) > xs + margin || Mathf.Abs(pos.y - cp.y) > ss + margin) return;
            }
            // Weight is the current alpha relative to the prop's base alpha, clamped to 0..1,
            // times gain. The 0.05 floor keeps a zero base alpha from dividing by zero.
            float w = Mathf.Clamp01(alpha / Mathf.Max(0.05f, e.alpha)) * t.gain;
            Color c = ColorOf(t.color);
            if (t.beam != 0 && sprite != null)
            {
                float height = sprite.bounds.size.x * scale;
                // The beam runs along the prop's rotated x axis and flips direction when px is 0.5
                // or more.
                Vector2 dirS = (Quaternion.Euler(0f, 0f, rot) * Vector3.right) * (e.px < 0.5f ? 1f : -1f);
                for (int k = 0; k < 3; k++)
                {
                    // Three lights sit at 0.3, 0.55 and 0.8 of the sprite's scaled width, with
                    // sizes 44, 54 and 64.
                    float f = 0.3f + 0.25f * k;
                    FxLight.Emit(t.curve, time, pos + dirS * height * f, 40f * (0.8f + f), 0f, false, c, w, LightPriority.Map);
                }
            }
            else FxLight.Emit(t.curve, time + rnd, pos + new Vector2(t.dx, t.dy) * unit, size,
                0f, false, c, w, LightPriority.Map);
        }

        #region flock helpers

        /// <summary>
        /// Member j=0 sits at the origin. Members are then paired per row: row = (j+1)/2, odd j to
        /// one side and even j to the other. Each row lies row*spacing behind along -dir and
        /// 0.45*row*spacing to the side, with a sine wobble of 6% phased by j. For example j=3,
        /// spacing 2, dir 1 gives x=-4 and y≈1.8.
        /// </summary>
        public static Vector2 FlockOffset(int j, float spacing, float dir, float time)
        {
            int row = (j + 1) / 2;
            float side = (j % 2 == 1) ? 1f : -1f;
            return new Vector2(-dir * row * spacing,
                side * row * spacing * 0.45f + Mathf.Sin(time * 1.7f + j * 0.37f) * 0.06f * row * spacing);
        }

        #endregion
    }
}
