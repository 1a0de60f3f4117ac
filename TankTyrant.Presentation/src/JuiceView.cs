using System;
using System.Collections.Generic;
using TankTyrant.Sim.Match;
using TankTyrant.Sim.Terrain;
using UnityEngine;
using Random = UnityEngine.Random;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// The small reactions that make hits land: dirt thrown out of a crater in the ground's own
    /// colour, chunks sliding off a collapse, dust where a tank lands or drives, and a ring where
    /// a turn begins. Everything here is look only; none of it touches the match.
    /// </summary>
    public sealed class JuiceView
    {
        const int Order = 27;
        const float Gravity = 90f;
        /// <summary>Never more pieces than this at once; the oldest give way.</summary>
        const int MaxPieces = 160;

        sealed class Piece
        {
            public SpriteRenderer Sprite;
            public Vector2 Pos, Vel;
            public float Age, Life, Size, Grow;
            public bool Falls;
            public Color Color;
        }

        readonly Transform _parent;
        readonly List<Piece> _pieces = new List<Piece>();
        readonly Stack<SpriteRenderer> _spare = new Stack<SpriteRenderer>();
        readonly Dictionary<int, bool> _wasFalling = new Dictionary<int, bool>();
        TerrainMap _ground;
        float _nextDust;

        public JuiceView(Transform parent) { _parent = parent; }

        /// <summary>Dirt out of a crater of this radius; a blast in the air (clear surface) throws none.</summary>
        public void Impact(Vector2 at, int amount, Color surface, TerrainMap map)
        {
            _ground = map;
            if (surface.a <= 0f) return;
            int count = Mathf.Clamp(amount / 2, 3, 24);
            for (int i = 0; i < count; i++)
            {
                float angle = Random.Range(20f, 160f) * Mathf.Deg2Rad;
                float speed = Random.Range(0.8f, 1.6f) * (25f + amount * 2f);
                Color shade = Color.Lerp(surface, Color.black, Random.Range(0f, 0.35f));
                Spawn(at, new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * speed, Random.Range(1.2f, 2.6f),
                    Random.Range(1f, 2.2f), shade, true, 0f);
            }
        }

        /// <summary>Chunks of the art that collapsed at <paramref name="at"/>, sliding along <paramref name="slide"/>.</summary>
        public void Collapse(Vector2 at, Vector2 slide, Func<Vector2, Color> artColorAt)
        {
            for (int i = 0; i < 12; i++)
            {
                Vector2 from = at + new Vector2(Random.Range(-0.5f, 0.5f) * slide.magnitude, Random.Range(0f, 8f));
                Color colour = artColorAt(from);
                Spawn(from, slide * Random.Range(0.6f, 1.2f) + Vector2.up * Random.Range(5f, 20f),
                    Random.Range(1.5f, 3.5f), Random.Range(1.2f, 2f), colour, true, 0f);
            }
            for (int i = 0; i < 5; i++)
                Spawn(at + slide * (i / 5f), Vector2.up * 6f, 7f, 1.4f, new Color(0.8f, 0.75f, 0.7f, 0.45f), false, 6f);
        }

        /// <summary>A ring opening round the tank whose turn begins; the local player's is larger.</summary>
        public void TurnStarted(Vector2 at, bool isLocal, Color team)
        {
            Piece ring = Spawn(at + new Vector2(0f, 12f), Vector2.zero, isLocal ? 30f : 20f, 0.6f,
                new Color(team.r, team.g, team.b, 0.8f), false, isLocal ? 70f : 45f);
            ring.Sprite.sprite = SpriteFactory.Ring;
        }

        /// <summary>Dust where a tank lands from a fall or drives over the ground.</summary>
        public void UpdateTanks(IReadOnlyList<TankState> tanks, IReadOnlyList<TankView> views, float time, EffectsView effects)
        {
            bool dust = time >= _nextDust;
            if (dust) _nextDust = time + 0.12f;
            for (int i = 0; i < tanks.Count && i < views.Count; i++)
            {
                TankState tank = tanks[i];
                Vector2 feet = views[i].Position;
                bool was = _wasFalling.TryGetValue(i, out bool f) && f;
                _wasFalling[i] = tank.Falling;
                if (!tank.Alive) continue;
                if (was && !tank.Falling && tank.Grounded)
                {
                    // A fall of more than a tank's height shakes the view a little.
                    float drop = FixConvert.ToFloat(tank.FallStartY - tank.Position.Y);
                    for (int k = 0; k < 6; k++)
                        Spawn(feet, new Vector2(Random.Range(-30f, 30f), Random.Range(2f, 10f)), 6f, 0.7f,
                            new Color(0.85f, 0.8f, 0.72f, 0.5f), false, 8f);
                    if (drop > 24f && !GameSettings.ReduceShake) effects.Nudge(Mathf.Min(3f, drop / 40f));
                }
                else if (dust && tank.Grounded && tank.MoveDirection != 0)
                {
                    Spawn(feet + new Vector2(-tank.MoveDirection * 14f, 1f), new Vector2(-tank.MoveDirection * 8f, 6f),
                        4f, 0.5f, new Color(0.85f, 0.8f, 0.72f, 0.4f), false, 6f);
                }
            }
        }

        public void Update(float dt)
        {
            for (int i = _pieces.Count - 1; i >= 0; i--)
            {
                Piece p = _pieces[i];
                p.Age += dt;
                if (p.Age >= p.Life)
                {
                    Retire(i);
                    continue;
                }
                if (p.Falls) p.Vel.y -= Gravity * dt;
                Vector2 next = p.Pos + p.Vel * dt;
                // Dirt stops on the ground it falls back onto (two pixels a world unit).
                if (p.Falls && _ground != null && p.Vel.y < 0f
                    && _ground.IsSolid(Mathf.RoundToInt(next.x * 2f), Mathf.RoundToInt(next.y * 2f)))
                {
                    p.Vel = Vector2.zero;
                    p.Falls = false;
                    next = p.Pos;
                }
                p.Pos = next;
                float k = p.Age / p.Life;
                p.Sprite.transform.position = new Vector3(p.Pos.x, p.Pos.y, 0f);
                p.Sprite.transform.localScale = Vector3.one * (p.Size + p.Grow * k);
                p.Sprite.color = new Color(p.Color.r, p.Color.g, p.Color.b, p.Color.a * (1f - k * k));
            }
        }

        Piece Spawn(Vector2 at, Vector2 vel, float size, float life, Color color, bool falls, float grow)
        {
            if (_pieces.Count >= MaxPieces) Retire(0);
            SpriteRenderer sr = _spare.Count > 0 ? _spare.Pop()
                : SpriteFactory.Create("Juice", _parent, SpriteFactory.Circle, color, Order);
            sr.sprite = falls ? SpriteFactory.Square : SpriteFactory.SoftDisc;
            sr.enabled = true;
            sr.color = color;
            sr.transform.position = new Vector3(at.x, at.y, 0f);
            sr.transform.localScale = Vector3.one * size;
            var piece = new Piece { Sprite = sr, Pos = at, Vel = vel, Life = life, Size = size, Grow = grow, Falls = falls, Color = color };
            _pieces.Add(piece);
            return piece;
        }

        void Retire(int index)
        {
            SpriteRenderer sr = _pieces[index].Sprite;
            sr.enabled = false;
            _spare.Push(sr);
            _pieces.RemoveAt(index);
        }
    }
}
