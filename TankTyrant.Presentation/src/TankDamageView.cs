/*
 * Draws exhaust smoke for tanks whose damage stage is 2 or higher and spark bursts on the hull
 * edge when Hit is called, with Update advancing both every frame. Smoke and spark renderers are
 * borrowed from a shared pool through Take and returned through Give. Glow renderers are separate
 * objects that are destroyed when their burst ends. Textures load lazily from Resources and are
 * cached in static fields shared by every instance. Spawn timers are kept per tank list index, and
 * puff counts are rebuilt at the start of each Update.
 */
using System.Collections.Generic;
using TankTyrant.Sim.Match;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>Small exhaust puffs for damaged tanks and collision sparks where projectiles hit the silhouette.</summary>
    public sealed class TankDamageView
    {
        /// <summary>
        /// One smoke sprite. Its position is recomputed each frame from Start, Velocity and Age
        /// rather than stepped forward, and Tank is the index into the tanks list.
        /// </summary>
        private sealed class Puff
        {
            public SpriteRenderer Sprite;
            public Vector2 Start;
            public Vector2 Velocity;
            public float Age, Life, Spin, Turn, Grey, Size, Alpha;
            public int Tank;
        }

        /// <summary>
        /// One spark animation. Glow stays null when quality, glow frames or the additive shader
        /// rule it out.
        /// </summary>
        private sealed class Burst
        {
            public SpriteRenderer Sprite;
            public SpriteRenderer Glow;
            public Vector2 At;
            public float Age;
            public float Angle;
        }

        /// <summary>
        /// Serves both as the base width of a puff and, in the burst loop, as the frame rate, so
        /// the 8 spark frames last about 0.33 s.
        /// </summary>
        private const float TankWidth = 24f;
        /// <summary>Exhaust layers: back → front get passed by projectiles, ammo boxes, airdrops, arcs.</summary>
        private const int SmokeOrder = 9;
        private const int SparkOrder = 150;

        private readonly Transform _parent;
        private static Sprite[] _puffSprites;
        // Light for "tank_hit" — emitted only while the burst is on screen.
        private const float HitWidth = 13.200001f;
        private static Sprite[] _hit;
        private static Sprite[] _hitGlow;
        private static Material _additive;
        private readonly List<Puff> _puffs = new List<Puff>();
        private readonly List<Burst> _bursts = new List<Burst>();
        private readonly Stack<SpriteRenderer> _pool = new Stack<SpriteRenderer>();
        /// <summary>
        /// Holds the time of the next puff for each tank index. The entry is removed once the tank
        /// drops below stage 2, so a newly damaged tank puffs at once.
        /// </summary>
        private readonly Dictionary<int, float> _nextPuff = new Dictionary<int, float>();
        /// <summary>
        /// Counts live puffs per tank index; it is rebuilt at the top of each Update.
        /// </summary>
        private readonly Dictionary<int, int> _alive = new Dictionary<int, int>();

        // Plume settings indexed by graphics preset.
        private static readonly float[] Interval = { 0.42f, 0.30f, 0.22f, 0.18f };
        private static readonly float[] Life     = { 1.30f, 1.50f, 1.60f, 1.70f };
        private static readonly int[]   MaxPuffs = { 4, 5, 8, 10 };
        // per tier: interval mul, max mul, size mul, grey, alpha
        // smoke_1 = stage 2 (medium), smoke_2 = stage 3 (heavy), smoke_3 = stage 4 and above.
        private static readonly float[,] Stage =
        {
            { 1.8f, 0.6f, 0.72f, 0.95f, 0.75f },   // smoke_1
            { 1.0f, 1.0f, 1.15f, 0.8f,  0.95f },   // smoke_2
            { 0.8f, 1.0f, 1.32f, 0.68f, 0.95f },   // smoke_3
        };

        public TankDamageView(Transform parent) { _parent = parent; }

        /// <summary>
        /// Cuts a horizontal strip into square frames of side tex.height. The frame count uses
        /// integer division, so a 512×128 texture gives 4 frames. A missing texture caches an empty
        /// array, so loading is not retried.
        /// </summary>
        private static Sprite[] PuffSprites
        {
            get
            {
                if (_puffSprites != null) return _puffSprites;
                var tex = Resources.Load<Texture2D>("Fx/TankDamage/smoke_puffs");
                if (tex == null) return _puffSprites = new Sprite[0];
                int frames = tex.width / tex.height;
                _puffSprites = new Sprite[frames];
                for (int i = 0; i < frames; i++)
                    _puffSprites[i] = Sprite.Create(tex, new Rect(i * tex.height, 0, tex.height, tex.height),
                        new Vector2(0.5f, 0.5f), 100f);
                return _puffSprites;
            }
        }

        private static Sprite[] HitFrames => _hit ?? (_hit = Frames("Fx/TankDamage/hit/frame_", 100f));
        private static Sprite[] HitGlow => _hitGlow ?? (_hitGlow = Frames("Fx/TankDamage/hit/frame_gloed_", 50f));

        /// <summary>
        /// Loads prefix00 to prefix07 and stops at the first missing one. The glow uses 50 pixels
        /// per unit against 100, so the same pixels cover twice the world size.
        /// </summary>
        private static Sprite[] Frames(string prefix, float ppu)
        {
            var list = new List<Sprite>();
            for (int i = 0; i < 8; i++)
            {
                var t = Resources.Load<Texture2D>($"{prefix}{i:00}");
                if (t == null) break;
                list.Add(Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), ppu));
            }
            return list.ToArray();
        }

        /// <summary>
        /// Uses Unity's object truthiness. The result is null when the shader is missing, which
        /// turns glow off.
        /// </summary>
        private static Material Additive => _additive ? _additive :
            (_additive = Resources.Load<Shader>("Shaders/SpriteAdditive") is { } sh ? new Material(sh) { name = "Damage glow" } : null);

        /// <summary>Projectile hit the tank: a spark burst on the edge of the hull ellipse, on the side
        /// facing the point of impact. Without a projectile the burst sits on the hull's upper side.</summary>
        public void Hit(TankState tank, TankView view, Vector2? blast, int amount, float time)
        {
            // pu converts the tank's pixel-style coordinates to local units, and unit gives world
            // length per hull unit from the x scale. The aim is from the hull centre toward the
            // blast, or root.up without one.
            var root = view.Root;
            float flip = tank.Facing < 0 ? -1f : 1f;
            float pu = 1f / 15f;
            float unit = pu * root.lossyScale.x;
            var centre = (Vector2)root.TransformPoint(new Vector3(TankView.HullCentre.x * flip, TankView.HullCentre.y, 0f) * pu);
            var dir = blast.HasValue ? blast.Value - centre : (Vector2)root.up;
            // A blast at the hull centre would give a zero vector and a division by zero in k
            // below.
            if (dir.sqrMagnitude < 0.0001f) dir = root.up;
            // Into the hull's own space, then onto the hull ellipse, just inside it.
            var local = (Vector2)(Quaternion.Inverse(root.rotation) * (Vector3)dir) / unit;
            var radii = TankView.HullRadii;
            float k = 1f / Mathf.Sqrt(local.x * local.x / (radii.x * radii.x) + local.y * local.y / (radii.y * radii.y));
            var on = local * k * 0.92f;
            // This is the ellipse gradient (x/a², y/b²). It is left unnormalised because only its
            // direction feeds Atan2.
            var normal = new Vector2(on.x / (radii.x * radii.x), on.y / (radii.y * radii.y));
            var at = centre + (Vector2)(root.rotation * (Vector3)(on * unit));
            // Subtracting 90° makes the sprite's local +y point along the world-space normal.
            float angle = Mathf.Atan2(normal.y, normal.x) * Mathf.Rad2Deg + root.eulerAngles.z - 90f;
            Spark(at, angle);
            // Passes the opposite direction, from the blast toward the centre.
            view.DamageHit(blast.HasValue ? centre - blast.Value : (Vector2)root.up, amount, time);
        }

        private void Spark(Vector2 at, float angle)
        {
            if (HitFrames.Length == 0) return;
            var burst = new Burst { Sprite = Take(SparkOrder), At = at, Angle = angle };
            // Glow needs quality level 2 or higher. It is made fresh rather than pooled and sorts
            // one above the sparks.
            if (GraphicsQuality.AtLeast(2) && HitGlow.Length != 0 && Additive != null)
            {
                var go = new GameObject("TankDamage glow");
                go.transform.SetParent(_parent, false);
                burst.Glow = go.AddComponent<SpriteRenderer>();
                burst.Glow.sharedMaterial = Additive;
                burst.Glow.sortingOrder = SparkOrder + 1;
            }
            _bursts.Add(burst);
        }

        public void Update(IReadOnlyList<TankState> tanks, IReadOnlyList<TankView> views, float wind, float time, float dt)
        {
            // Clamped because the per-quality arrays hold four entries.
            int q = Mathf.Clamp(GraphicsQuality.Level, 0, 3);
            _alive.Clear();
            foreach (var p in _puffs) _alive[p.Tank] = _alive.TryGetValue(p.Tank, out int n) ? n + 1 : 1;

            // Spawn: each damaged tank on its own slowly-varying timer.
            for (int i = 0; i < tanks.Count && i < views.Count; i++)
            {
                int st = TankView.DamageStage(tanks[i]);
                if (st < 2) { _nextPuff.Remove(i); continue; }
                // Maps stage 2 to row 0, stage 3 to row 1, and stage 4 or above to row 2.
                int idx = Mathf.Min(st, 4) - 2;
                if (!_nextPuff.TryGetValue(i, out float next)) next = time;
                if (time < next) continue;
                // The timer moves on even when the cap below blocks the spawn. At quality 1 and
                // stage 2 the gap is 0.30×1.8=0.54 s.
                _nextPuff[i] = time + Interval[q] * Stage[idx, 0];
                // The cap is at least 2. At quality 0 and stage 2, round(4×0.6)=2; at quality 3
                // and stage 2 it is 6.
                if (_alive.TryGetValue(i, out int n) && n >= Mathf.Max(2, Mathf.RoundToInt(MaxPuffs[q] * Stage[idx, 1]))) continue;

                var view = views[i];
                var root = view.Root;
                float flip = tanks[i].Facing < 0 ? -1f : 1f;
                var exhaust = (Vector2)root.TransformPoint(
                    new Vector3(TankView.ExhaustPoint.x * flip, TankView.ExhaustPoint.y, 0f) * (1f / 15f));
                var sprites = PuffSprites;
                if (sprites.Length == 0) return;
                var sr = Take(SmokeOrder);
                sr.sprite = sprites[Random.Range(0, sprites.Length)];
                _puffs.Add(new Puff
                {
                    Sprite = sr,
                    Tank = i,
                    Start = exhaust,
                    Life = Life[q],
                    Velocity = new Vector2(-flip * Random.Range(1f, 2.5f), Random.Range(15f, 19f)),
                    Turn = Random.Range(-30f, 30f),
                    Spin = Random.Range(-25f, 25f),
                    Grey = Stage[idx, 3],
                    Size = Stage[idx, 2] * Random.Range(1f, 1.15f),
                    Alpha = Stage[idx, 4],
                });
            }

            // Update: drift up and rotate, expand and grey as they age; fade in, hold, then out.
            for (int i = _puffs.Count - 1; i >= 0; i--)
            {
                var p = _puffs[i];
                p.Age += dt;
                float u = p.Age / p.Life;
                if (u >= 1f) { Give(p.Sprite); _puffs.RemoveAt(i); continue; }
                // Vertical motion is vy·t − 3t², so vy=17 gives 14 units up at 1 s. Wind adds
                // horizontal speed that grows with the fraction of life used.
                var pos = p.Start + new Vector2((p.Velocity.x + wind * 8f * u) * p.Age,
                    p.Velocity.y * p.Age - 3f * p.Age * p.Age);
                // The width eases out from 0.12 to 0.38 of TankWidth times Size. At Size 1 that is
                // 2.88 to 9.12.
                float frame = (0.12f + 0.26f * (1f - (1f - u) * (1f - u))) * TankWidth * p.Size;
                // Fades in over 0.08 s, holds until 55% of life, then falls linearly to zero at
                // the end.
                float alpha = Mathf.Min(1f, p.Age / 0.08f) * (u < 0.55f ? 1f : Mathf.Max(0f, 1f - (u - 0.55f) / 0.45f)) * p.Alpha;
                // Lightens by up to 0.2 over life, capped at white.
                float grey = Mathf.Min(1f, p.Grey + 0.2f * u);
                p.Sprite.transform.position = (Vector3)pos;
                p.Sprite.transform.rotation = Quaternion.Euler(0f, 0f, p.Turn + p.Spin * p.Age);
                p.Sprite.transform.localScale = Vector3.one * (frame / 1.28f);
                p.Sprite.color = new Color(grey, grey, grey, alpha);
            }

            // Spark bursts: one loop of the 8 frames at the impact point.
            for (int i = _bursts.Count - 1; i >= 0; i--)
            {
                var b = _bursts[i];
                b.Age += dt;
                // At 24 frames per second, an age of 0.2 s shows frame 4.
                int frame = (int)(b.Age * TankWidth);
                // The burst ends once the frame index passes the loaded frames. Its glow object is
                // destroyed rather than pooled.
                if (frame >= HitFrames.Length) { Give(b.Sprite); if (b.Glow != null) Object.Destroy(b.Glow.gameObject); _bursts.RemoveAt(i); continue; }
                Place(b.Sprite, HitFrames[frame], b.At, b.Angle, 6.8750005f);
                // The glow holds its last frame if it has fewer frames than the sparks.
                if (b.Glow != null) Place(b.Glow, HitGlow[Mathf.Min(frame, HitGlow.Length - 1)], b.At, b.Angle, 6.8750005f);
                // The light is emitted on every frame the burst is alive, with its age passed
                // along.
                FxLight.Emit("tank_hit", b.Age, b.At, HitWidth, b.Angle, false, null, 1f, LightPriority.Tank);
            }
        }

        /// <summary>
        /// Colour is reset to white because a pooled renderer may still carry a puff's grey and
        /// alpha.
        /// </summary>
        private static void Place(SpriteRenderer sr, Sprite sprite, Vector2 at, float angle, float scale)
        {
            sr.sprite = sprite;
            sr.color = Color.white;
            sr.transform.position = at;
            sr.transform.rotation = Quaternion.Euler(0f, 0f, angle);
            sr.transform.localScale = Vector3.one * scale;
        }

        /// <summary>
        /// Sorting order is set on each take, since a pooled renderer may last have served smoke or
        /// sparks.
        /// </summary>
        private SpriteRenderer Take(int order)
        {
            SpriteRenderer sr;
            if (_pool.Count > 0) sr = _pool.Pop();
            else
            {
                var go = new GameObject("TankDamage");
                go.transform.SetParent(_parent, false);
                sr = go.AddComponent<SpriteRenderer>();
            }
            sr.sortingOrder = order;
            sr.gameObject.SetActive(true);
            return sr;
        }

        /// <summary>
        /// Only deactivates the renderer; its GameObject stays under the parent for reuse.
        /// </summary>
        private void Give(SpriteRenderer sr)
        {
            sr.gameObject.SetActive(false);
            _pool.Push(sr);
        }

        public void Clear()
        {
            // _alive is not cleared here because Update rebuilds it before use.
            foreach (var p in _puffs) Give(p.Sprite);
            _puffs.Clear();
            foreach (var b in _bursts) { Give(b.Sprite); if (b.Glow != null) Object.Destroy(b.Glow.gameObject); }
            _bursts.Clear();
            _nextPuff.Clear();
        }
    }
}
