/*
 * Spawns pooled, animated sprite pieces for shot effects: particles and a nose sprite along a
 * shell's path, a burst at each hit, and lasting fire and smoke on a wreck. TrailAt, Impact and
 * Kill all hand their pieces to Add, which reuses a pooled renderer or creates one, then places,
 * rotates and scales it and records a Piece. Update must run every frame to age pieces, step their
 * frames, move, spin, shrink and fade them, and return expired renderers to the pool. Clear
 * destroys every live and pooled renderer and forgets the trail carry.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// Brul shot effects, as sprite sheets: the shell trails behind itself, the shell
    /// burst expands, and a tank kill puts a blaze on the wreck. View-only — never
    /// touches the sim.
    /// </summary>
    public sealed class ShotFxView
    {
        /// <summary>
        /// One live sprite's animation state; Age counts up toward Life, and their ratio drives
        /// frame choice, shrink and fade in Update.
        /// </summary>
        private sealed class Piece
        {
            public SpriteRenderer Sprite;
            public List<string> Frames;
            public Vector2 Pivot;
            public float Age, Life, StartScale, Spin;
            public Vector2 Drift;
            public bool Shrink, Fade;
            public float Fps;
            public Color Color;
        }

        /// <summary>
        /// Only TrailAt checks this cap, and only before spawning, so one call can still push the
        /// count past it; Impact and Kill add regardless.
        /// </summary>
        private const int MaxPieces = 600;
        private const float ShellWidth = 5f;
        /// <summary>
        /// Each TrailAt call counts as one step of this length when turning fx.rate, in particles
        /// per second, into a whole count: rate 45 gives 1.5 per step.
        /// </summary>
        private const float TrailInterval = 1f / 30f;

        private readonly Transform _parent;
        private readonly List<Piece> _pieces = new List<Piece>();
        private readonly Stack<SpriteRenderer> _pool = new Stack<SpriteRenderer>();
        /// <summary>
        /// Fractional particle remainder per trail effect, kept between calls so rates below one
        /// per step still spawn. With rate 45, step one spawns 1 and keeps 0.5, and step two
        /// reaches 2.0, spawns 2 and keeps 0.
        /// </summary>
        private readonly Dictionary<ShotFxArt.Fx, float> _carry = new Dictionary<ShotFxArt.Fx, float>();

        public ShotFxView(Transform parent)
        {
            _parent = parent;
        }

        /// <summary>Shed one trail step where the shell is: feathering particles with
        /// their drift and spread plus a glow/ribbon nose sprite.</summary>
        public void TrailAt(ShotFxArt.Fx fx, Vector2 at, Vector2 velocity, Color tint)
        {
            if (fx == null || _pieces.Count > MaxPieces) return;
            var color = fx.tint ? tint : Color.white;
            // Near-zero velocity falls back to heading 0 and an upward perpendicular, which avoids
            // normalising a vanishing vector.
            float heading = velocity.sqrMagnitude > 1e-4f ? Mathf.Atan2(velocity.y, velocity.x) * Mathf.Rad2Deg : 0f;
            Vector2 across = velocity.sqrMagnitude > 1e-4f ? new Vector2(-velocity.y, velocity.x).normalized : Vector2.up;
            if (!string.IsNullOrEmpty(fx.glow))
                Add(new List<string> { fx.glow }, new Vector2(0.5f, 0.5f), at,
                    fx.glowAlong ? heading : 0f, 13f, 0.12f,
                    Vector2.zero, 0f, false, true, color, 15);
            // The pivot sits on the right edge, so once rotated to the heading the ribbon
            // stretches back behind the shell, 40 units long.
            if (!string.IsNullOrEmpty(fx.ribbon))
                Add(new List<string> { fx.ribbon }, new Vector2(1f, 0.5f), at, heading,
                    ShellWidth * 8f, 0.25f, Vector2.zero, 0f, false, true, Color.white, 14);
            if (fx.particles.Count == 0) return;
            _carry.TryGetValue(fx, out float carry);
            carry += fx.rate * TrailInterval;
            int count = (int)carry;
            _carry[fx] = carry - count;
            for (int i = 0; i < count; i++)
            {
                var particle = fx.particles[Random.Range(0, fx.particles.Count)];
                // Particles scatter sideways across the path, up to spread times 3 on either side.
                var spawn = at + across * (Random.Range(-1f, 1f) * fx.spread * 3f);
                if (fx.grid)
                    // Chunky pixel steps must land on the same grid each step, or the trail
                    // drawn across the sweep drifts apart and renders as noise.
                    spawn = new Vector2(Mathf.Round(spawn.x / 1.5f) * 1.5f, Mathf.Round(spawn.y / 1.5f) * 1.5f);
                var drift = across * (Random.Range(-1f, 1f) * fx.spread * 6f)
                            + Vector2.down * (fx.gravity * 20f);
                // faceMotion wins over align, and align wins over a random spin start; otherwise
                // the particle is unrotated.
                float angle = fx.faceMotion ? heading
                    : particle.align ? Mathf.Atan2(drift.y, drift.x) * Mathf.Rad2Deg
                    : fx.spin ? Random.Range(0f, 360f) : 0f;
                float spin = fx.spin && !particle.align
                    ? (Random.value < 0.5f ? -1f : 1f) * fx.spinSpeed
                    : 0f;
                // A random-frame particle (several flake shapes) picks one now and holds it
                // all life — cycling shapes is noise, not a flowing cloud.
                var frames = particle.randomFrame && particle.frames.Count > 1
                    ? new List<string> { particle.frames[Random.Range(0, particle.frames.Count)] }
                    : particle.frames;
                // Size is sizeMin..sizeMax times the shell width, and life varies by 15% either
                // way. A held random frame gets fps 0, so it never cycles.
                Add(frames, new Vector2(0.5f, 0.5f), spawn, angle,
                    Random.Range(fx.sizeMin, fx.sizeMax) * ShellWidth,
                    fx.life * Random.Range(0.85f, 1.15f), drift, spin, true, true, color, 14,
                    particle.randomFrame ? 0f : particle.fps);
            }
        }

        /// <summary>Burst at a hit, sized to the splash the sim actually dealt.</summary>
        public void Impact(ShotFxArt.Fx fx, Vector2 at, float radius)
        {
            if (fx == null || fx.frames.Count == 0) return;
            // The sprite's width times fx.edge equals the splash diameter. For example, radius 30
            // and edge 0.6 give a width of 100. The 0.1 floor guards against an edge of zero.
            float width = 2f * radius / Mathf.Max(0.1f, fx.edge);
            Add(fx.frames, new Vector2(0.5f, 0.5f), at, 0f, width, fx.Seconds,
                Vector2.zero, 0f, false, false, Color.white, 23);
            // Sprays, flame lick and smoke — each its own sheet, scattered around the burst.
            foreach (var particle in fx.particles)
            {
                // Each particle set adds four pieces, flung outward in random directions at 0.8 to
                // 1.6 times the radius per second.
                for (int i = 0; i < 4; i++)
                    Add(particle.frames, new Vector2(0.5f, 0.5f), at,
                        Random.Range(0f, 360f), Random.Range(5f, 8f),
                        Random.Range(0.6f, 1.1f), Random.insideUnitCircle.normalized * Random.Range(radius * 0.8f, radius * 1.6f),
                        Random.Range(-200f, 200f), true, true, Color.white, 24, particle.fps);
            }
        }

        /// <summary>The wreck stays: a burn that keeps flaming, and smoke rising off it.</summary>
        public void Kill(ShotFxArt.Fx fx, Vector2 wreck)
        {
            if (fx == null || fx.frames.Count == 0) return;
            // A two-value pivot from the effect is used when present; otherwise the pivot sits
            // near the bottom so the blaze stands on the wreck.
            var pivot = fx.pivot != null && fx.pivot.Length == 2
                ? new Vector2(fx.pivot[0], fx.pivot[1]) : new Vector2(0.5f, 0.15f);
            // The wreck blaze has a fixed width of 96 and lives at least one second.
            Add(fx.frames, pivot, wreck, 0f, 96f, Mathf.Max(1f, fx.Seconds),
                Vector2.zero, 0f, false, false, Color.white, 30);
            // Burn, smoke, sparks, and anything else on the wreck — each set lives its own life.
            foreach (var particle in fx.particles)
            {
                // Each set adds six pieces 10 to 40 units above the wreck, drifting mostly upward.
                for (int i = 0; i < 6; i++)
                    Add(particle.frames, new Vector2(0.5f, 0.5f),
                        wreck + new Vector2(Random.Range(-20f, 20f), Random.Range(10f, 40f)),
                        0f, Random.Range(8f, 12f), Random.Range(0.8f, 1.4f),
                        new Vector2(Random.Range(-6f, 6f), Random.Range(4f, 14f)),
                        Random.Range(-90f, 90f), true, true, Color.white, 31, particle.fps);
            }
        }

        private void Add(List<string> frames, Vector2 pivot, Vector2 at, float angle, float width,
                         float life, Vector2 drift, float spin, bool shrink, bool fade, Color color,
                         int order, float fps = 0f)
        {
            if (frames == null || frames.Count == 0) return;
            // Every frame in the list shares this pivot; if the first sprite can't be loaded,
            // nothing is added.
            var first = BrulArt.Sprite(frames[0], pivot);
            if (first == null) return;
            // A pooled renderer keeps the previous piece's sprite, colour and order, which is why
            // the following lines set them again.
            var cell = _pool.Count > 0 ? _pool.Pop() : SpriteFactory.Create("ShotFx", _parent, first, color, order);
            cell.gameObject.SetActive(true);
            cell.sprite = first;
            cell.color = color;
            cell.sortingOrder = order;
            // Scale maps the sprite's world width to the wanted width: bounds of 2 and width 40
            // give a scale of 20.
            float scale = width / Mathf.Max(0.001f, first.bounds.size.x);
            cell.transform.position = new Vector3(at.x, at.y, 0f);
            cell.transform.rotation = Quaternion.Euler(0f, 0f, angle);
            cell.transform.localScale = Vector3.one * scale;
            _pieces.Add(new Piece
            {
                Sprite = cell, Frames = frames, Pivot = pivot, Life = Mathf.Max(0.05f, life),
                StartScale = scale, Spin = spin, Drift = drift, Shrink = shrink, Fade = fade, Color = color,
                Fps = fps,
            });
        }

        public void Update(float dt)
        {
            // The loop walks backwards so RemoveAt doesn't shift unvisited pieces past the index.
            for (int i = _pieces.Count - 1; i >= 0; i--)
            {
                var p = _pieces[i];
                p.Age += dt;
                float t = p.Age / p.Life;
                if (t >= 1f)
                {
                    p.Sprite.gameObject.SetActive(false);
                    _pool.Push(p.Sprite);
                    _pieces.RemoveAt(i);
                    continue;
                }
                if (p.Frames.Count > 1)
                {
                    // With a positive fps, the sheet loops at that rate. Otherwise it plays once
                    // across the piece's life: 8 frames at t = 0.5 show frame 4.
                    int f = p.Fps > 0f
                        ? (int)(p.Age * p.Fps) % p.Frames.Count
                        : Mathf.Min(p.Frames.Count - 1, (int)(t * p.Frames.Count));
                    var sprite = BrulArt.Sprite(p.Frames[f], p.Pivot);
                    if (sprite != null) p.Sprite.sprite = sprite;
                }
                var tr = p.Sprite.transform;
                tr.position += (Vector3)(p.Drift * dt);
                if (p.Spin != 0f) tr.Rotate(0f, 0f, p.Spin * dt);
                // Shrinking pieces end at 30% of their starting scale.
                if (p.Shrink) tr.localScale = Vector3.one * p.StartScale * (1f - 0.7f * t);
                // Fading scales the piece's own alpha linearly to zero at the end of its life.
                if (p.Fade) p.Sprite.color = new Color(p.Color.r, p.Color.g, p.Color.b, p.Color.a * (1f - t));
            }
        }

        /// <summary>
        /// Renderers are destroyed here rather than pooled; later Add calls create fresh ones
        /// through SpriteFactory.
        /// </summary>
        public void Clear()
        {
            foreach (var p in _pieces)
                if (p.Sprite != null) Object.Destroy(p.Sprite.gameObject);
            _pieces.Clear();
            _carry.Clear();
            while (_pool.Count > 0)
            {
                var cell = _pool.Pop();
                if (cell != null) Object.Destroy(cell.gameObject);
            }
        }
    }
}
