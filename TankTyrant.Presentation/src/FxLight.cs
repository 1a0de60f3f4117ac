/*
 * Loads per-effect light curves from one JSON resource on first use and turns an effect's age into
 * a single light added to the shared light buffer. Emit converts age to a fractional frame, blends
 * each curve between two neighbouring frames, scales the result by on-screen width, and flips and
 * rotates the offset before handing it to LightBuffer. Flash skips curves and adds a fixed light.
 * Both dim for reduced flashing; Emit also needs quality level 2.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// Lichtcurves per effect — intensiteit, kleur, straal en verschuiving per frame —
    /// hier afgespeeld in de lichtbuffer.
    /// </summary>
    public static class FxLight
    {
        /// <summary>
        /// Top-level wrapper, since JsonUtility reads an object rather than a bare list.
        /// </summary>
        [Serializable]
        sealed class Root { public int versie; public List<Curve> effecten; }

        [Serializable]
        sealed class Curve
        {
            public string id;
            public float fps = 24f;
            public float kolom;
            public float typischeBreedte = 24f;
            public bool lus, tint;
            /// <summary>
            /// Per frame, kleur holds three floats (r, g, b), offset two (x, y), and intensiteit
            /// and straal one each; Emit indexes all of them by the frame count of intensiteit.
            /// </summary>
            public float[] intensiteit, kleur, straal, offset;
        }

        static Dictionary<string, Curve> _curves;
        static Dictionary<string, Curve> Curves
        {
            get
            {
                // Built once; a missing asset or empty list leaves an empty cache, so Has is
                // false. A duplicate id keeps the last entry.
                if (_curves != null) return _curves;
                _curves = new Dictionary<string, Curve>();
                var a = Resources.Load<TextAsset>("Fx/Light/lichtcurves_unity");
                foreach (var c in (a != null ? JsonUtility.FromJson<Root>(a.text) : null)?.effecten ?? new List<Curve>())
                    _curves[c.id] = c;
                return _curves;
            }
        }

        public static bool Has(string id) => id != null && Curves.ContainsKey(id);

        /// <summary>Eén lichtbron op <paramref name="age"/> seconden, rond <paramref name="pivot"/>.
        /// De breedte is hoe groot het effect is op het scherm; breder dan de typische breedte
        /// groeit het licht mee, tot een grens.</summary>
        public static void Emit(string id, float age, Vector2 pivot, float width,
                                float angle = 0f, bool flipX = false, Color? tint = null,
                                float alpha = 1f, LightPriority priority = LightPriority.Effect)
        {
            var buffer = LightBuffer.Instance;
            if (buffer == null || !GraphicsQuality.AtLeast(2)
                || !Curves.TryGetValue(id, out var c) || c.intensiteit == null || c.intensiteit.Length == 0) return;

            int n = c.intensiteit.Length;
            // For example, at 24 fps an age of 0.5 s gives frame 12.
            float frame = age * c.fps;
            // A looping curve wraps: with 10 frames, 12.3 becomes 2.3. A one-shot curve outside
            // its frames emits nothing.
            if (c.lus) frame = Mathf.Repeat(frame, n);
            else if (frame < 0f || frame >= n) return;

            int a = Mathf.Min(n - 1, (int)frame);
            // On the last frame a loop blends back into frame 0, while a one-shot holds its last
            // frame.
            int b = c.lus ? (a + 1) % n : Mathf.Min(n - 1, a + 1);
            float t = frame - (int)frame;

            // Width 48 with a typical width of 24 gives scale 2: the radius doubles, and intensity
            // grows by sqrt 2 ≈ 1.41, capped at 1.3.
            float scale = width / Mathf.Max(0.01f, c.typischeBreedte);
            float intensity = Mathf.Lerp(c.intensiteit[a], c.intensiteit[b], t)
                            * Mathf.Min(1.3f, Mathf.Sqrt(scale)) * alpha;
            if (GraphicsQuality.ReduceFlashing && !c.lus) intensity *= 0.45f;
            if (intensity <= 0.002f) return;

            var color = new Color(Mathf.Lerp(c.kleur[a * 3], c.kleur[b * 3], t),
                                  Mathf.Lerp(c.kleur[a * 3 + 1], c.kleur[b * 3 + 1], t),
                                  Mathf.Lerp(c.kleur[a * 3 + 2], c.kleur[b * 3 + 2], t));
            if (c.tint && tint.HasValue) color *= tint.Value;

            float radius = Mathf.Lerp(c.straal[a], c.straal[b], t) * scale;
            // Offsets are stored as fractions of the width.
            var offset = new Vector2(Mathf.Lerp(c.offset[a * 2], c.offset[b * 2], t),
                                     Mathf.Lerp(c.offset[a * 2 + 1], c.offset[b * 2 + 1], t)) * width;
            if (flipX) offset.x = -offset.x;
            if (angle != 0f) offset = (Vector2)(Quaternion.Euler(0, 0, angle) * (Vector3)offset);

            // A positive kolom stretches the light vertically by that factor.
            var shape = c.kolom > 0 ? new Vector2(1f, c.kolom) : Vector2.one;
            buffer.Add(pivot + offset, radius, color, intensity, shape, priority);
        }

        /// <summary>Een eenvoudige licht-flash op een punt — voor effecten zonder lichtcurve.</summary>
        public static void Flash(Vector2 at, float radius, Color color, float intensity,
                                 LightPriority priority = LightPriority.Effect)
            => LightBuffer.Instance?.Add(at, radius, color,
                   GraphicsQuality.ReduceFlashing ? intensity * 0.45f : intensity, null, priority);
    }
}
