/*
 * Draws live projectiles from the match as pooled sprite renderers, one body, glow and flame per
 * projectile, plus a trail of short-lived smoke and fire puffs. NoteFired should be called when a
 * tank fires, before the next UpdateShells. It records the shot kind that picks the art, and the
 * same-frame flag marks the new projectile as a fired shell rather than a piece. UpdateShells runs
 * each frame: it creates shells for new projectile ids, places and animates them, spawns puffs by
 * distance travelled, releases shells whose projectile disappeared, clears the fired flags, and
 * ages puffs. Every renderer comes from and returns to a shared stack pool, and Clear returns them
 * all.
 */
using System;
using System.Collections.Generic;
using TankTyrant.Presentation.Game;
using TankTyrant.Sim.Ballistics;
using TankTyrant.Sim.Match;
using TankTyrant.Sim.Tanks;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public sealed class AttackViews
    {
        /// <summary>
        /// Trail distance in world units between puffs, and the per-second clamp on puff spawning,
        /// before the piece and low-tier adjustments.
        /// </summary>
        const float PuffSpacing = 1.6f;
        const float MinPuffRate = 30f;
        const float MaxPuffRate = 140f;
        const int MaxPuffs = 420;

        public AttackViews(Transform parent) { _parent = parent; }

        /// <summary>
        /// When this returns true for the owner, the shell hides its flame, shows its glow only
        /// when tinted, and draws puffs at lower sorting orders.
        /// </summary>
        public Func<int, bool> HasKit;

        /// <summary>
        /// A per-owner tint that replaces the glow colour. With alpha above 0.5 it also enlarges
        /// the glow 1.5 times.
        /// </summary>
        public Func<int, Color?> GlowTint;

        readonly Transform _parent;
        readonly Dictionary<int, Shell> _shells = new Dictionary<int, Shell>();
        readonly List<Puff> _puffs = new List<Puff>();
        readonly Stack<SpriteRenderer> _pool = new Stack<SpriteRenderer>();

        /// <summary>
        /// _lastShot persists per tank across frames. _justFired holds only tanks that fired since
        /// the last UpdateShells.
        /// </summary>
        readonly Dictionary<int, ShotKind> _lastShot = new Dictionary<int, ShotKind>();
        readonly HashSet<int> _justFired = new HashSet<int>();

        static bool Low => !GraphicsQuality.AtLeast(1);

        /// <summary>
        /// The first glow renderer's own material, kept so glows can be reset before returning to
        /// the pool.
        /// </summary>
        UnityEngine.Material _glowDefault;

        static Material _additive;
        static bool _additiveProbeerde;
        static Material Additive
        {
            get
            {
                // The shader is loaded once per process. If it is missing, null is returned from
                // then on without retrying.
                if (_additiveProbeerde) return _additive;
                _additiveProbeerde = true;
                UnityEngine.Shader shader = Resources.Load<Shader>("Shaders/SpriteAdditive");
                return _additive = shader != null ? new Material(shader) : null;
            }
        }

        public void NoteFired(int tank, ShotKind kind)
        {
            _lastShot[tank] = kind;
            _justFired.Add(tank);
        }

        AttackArt.Attack ArtOf(Match ster, int characterset)
        {
            ShotKind kind;
            // Null when the owner index is out of range or that tank has never been noted as
            // firing.
            return characterset >= 0 && characterset < ster.Tanks.Count && _lastShot.TryGetValue(characterset, out kind)
                ? AttackArt.Of(ster.Tanks[characterset].Definition.Id, kind) : null;
        }
        #region shells

        public void UpdateShells(Match match, float time, float dt)
        {
            // Mark and sweep: shells still unseen after the loop have lost their projectile and
            // are released below.
            foreach (Shell shell in _shells.Values) shell.Seen = false;

            foreach (Projectile projectile in match.Projectiles)
            {
                Shell shell;
                if (!_shells.TryGetValue(projectile.Id, out shell))
                {
                    AttackArt.Attack art = ArtOf(match, projectile.OwnerTank);
                    // A projectile whose owner did not fire this frame is treated as a piece.
                    var piece = !_justFired.Contains(projectile.OwnerTank);
                    shell = new Shell
                    {
                        Art = art,
                        Piece = piece,
                        Kit = HasKit?.Invoke(projectile.OwnerTank) ?? false,
                    };
                    // A piece uses the extra sprite when one exists; otherwise the projectile
                    // sprite is used.
                    string uitval = piece && !string.IsNullOrEmpty(art?.extraSprite) ? art.extraSprite : art?.projectile;
                    shell.Body = Take(AttackArt.Sprite(uitval), 26);
                    shell.Glow = Take(AttackArt.Sprite(art?.glow), 25);
                    UnityEngine.Material additief = Low ? null : Additive;
                    _glowDefault ??= shell.Glow.sharedMaterial;
                    shell.Glow.sharedMaterial = additief != null ? additief : _glowDefault;
                    // The additive glow is drawn fainter than the normal-material glow.
                    shell.Glow.color = new Color(1f, 1f, 1f, additief != null ? 0.55f : 0.75f);
                    shell.Flame = Take(AttackArt.Frames(art?.flameFrames)?[0], 25);
                    _shells[projectile.Id] = shell;
                }
                shell.Seen = true;

                Vector2 pos = FixConvert.ToVector2(projectile.Position);
                Vector2 vel = FixConvert.ToVector2(projectile.Velocity);
                // Nearly stationary projectiles get angle 0 instead of an unstable atan2.
                float angle = vel.sqrMagnitude > 0.0001f ? Mathf.Atan2(vel.y, vel.x) * Mathf.Rad2Deg : 0f;
                Quaternion rot = Quaternion.Euler(0f, 0f, angle);
                float factuur = shell.Piece ? 0.8f : 1f;

                Place(shell.Body, pos, rot, factuur);
                Color? persSpuit = GlowTint?.Invoke(projectile.OwnerTank);
                if (persSpuit.HasValue) shell.Glow.color = persSpuit.Value;
                shell.Glow.enabled = !shell.Kit || persSpuit.HasValue;
                // Glow scale is 0.45 for pieces and 1.5 for a strong tint, with an 8% pulse at 30
                // rad/s phased by the projectile id.
                Place(shell.Glow, pos, Quaternion.identity, (shell.Piece ? 0.45f : 1f)
                    * (persSpuit.HasValue && persSpuit.Value.a > 0.5f ? 1.5f : 1f)
                    * (1f + 0.08f * Mathf.Sin(time * 30f + projectile.Id)));

                Sprite[] flame = AttackArt.Frames(shell.Art?.flameFrames);
                if (flame != null && shell.Body.sprite != null && !shell.Piece && !shell.Kit)
                {
                    // Cycles flame frames at 18 per second, offset by the id so shells are out of
                    // step.
                    shell.Flame.sprite = flame[(int)(time * 18f + projectile.Id) % flame.Length];
                    Place(shell.Flame, pos + (Vector2)(rot * new Vector3(TailX(shell), 0f, 0f)), rot, 1f);
                    if (shell.Art?.className != null && shell.Flame.sprite != null)
                        FxLight.Emit("vlucht_" + shell.Art.className.ToLowerInvariant(), time, pos,
                            shell.Flame.sprite.rect.width / AttackArt.PixelsPerUnit, angle, false, null, 1f, LightPriority.Effect);
                }
                else shell.Flame.enabled = false;

                // On a shell's first frame the previous position is the current one, so only the
                // minimum rate adds puffs.
                Vector2 fromOut = shell.HasLast ? shell.Last : pos;
                float afstand = (Low ? 1.5f : 1f) * PuffSpacing * (shell.Piece ? 2f : 1f);
                float max = (Low ? 70f : MaxPuffRate) * (shell.Piece ? 0.5f : 1f);
                // Distance over spacing, clamped to the per-frame minimum and maximum. For a
                // normal shell with dt 0.02 moving 2 units: 2/1.6 = 1.25, which lies within [0.6,
                // 2.8] and stays 1.25. The fractional remainder carries over to the next frame.
                shell.PuffCarry += Mathf.Clamp((pos - fromOut).magnitude / afstand,
                    dt * MinPuffRate * (shell.Piece ? 0.5f : 1f), dt * max);
                shell.Last = pos;
                shell.HasLast = true;

                int totaal = (int)shell.PuffCarry;
                for (int j = 1; shell.PuffCarry >= 1f; j++)
                {
                    shell.PuffCarry -= 1f;
                    // At the cap the unit is still consumed, so excess puffs are dropped, not
                    // deferred.
                    if (_puffs.Count >= (Low ? 200 : MaxPuffs)) continue;
                    // Puffs spread evenly between the previous and current positions, 1.5 units
                    // behind the tail.
                    Vector2 opPad = Vector2.Lerp(fromOut, pos, j / (float)totaal)
                        + (Vector2)(rot * new Vector3(TailX(shell) - 1.5f, 0f, 0f));

                    bool vuur = UnityEngine.Random.value < 0.4f;
                    SpriteRenderer dampo = Take(AttackArt.Sprite(vuur ? shell.Art?.trailFire : shell.Art?.trailSmoke),
                        shell.Kit ? vuur ? 19 : 18 : vuur ? 24 : 23);
                    dampo.transform.position = opPad + UnityEngine.Random.insideUnitCircle * 1.2f;
                    dampo.transform.rotation = Quaternion.Euler(0f, 0f, vuur ? UnityEngine.Random.Range(0f, 360f) : UnityEngine.Random.Range(-12f, 12f));
                    _puffs.Add(new Puff
                    {
                        Sprite = dampo,
                        Life = vuur ? 0.28f : 0.6f,
                        Size = (vuur ? 0.7f : 1.1f) * (shell.Piece ? 0.5f : 1f),
                        Drift = UnityEngine.Random.insideUnitCircle * 2f + Vector2.up * (vuur ? 0f : 3f)
                    });
                }
            }

            // Ids are collected first because removing from a dictionary while enumerating it
            // throws.
            List<int> weg = new List<int>();
            foreach (KeyValuePair<int, Shell> shell in _shells)
                if (!shell.Value.Seen) weg.Add(shell.Key);
            foreach (int id in weg)
            {
                Shell shell = _shells[id];
                Give(shell.Body);
                GiveGlow(shell.Glow);
                Give(shell.Flame);
                _shells.Remove(id);
            }

            _justFired.Clear();
            Animate(dt);
        }

        /// <summary>
        /// Offset from the body's pivot to its tail along local x. For a 72-pixel-wide sprite with
        /// pivot 36 and tailOffset01 0.1: (0.1 − 0.5) × 2 = −0.8 units. Art is non-null whenever
        /// Body has a sprite, since that sprite came from it.
        /// </summary>
        static float TailX(Shell shell)
        {
            Sprite sprite = shell.Body.sprite;
            if (sprite == null) return 0f;
            float units = sprite.rect.width / AttackArt.PixelsPerUnit;
            float pivotX = sprite.pivot.x / sprite.rect.width;
            return (shell.Art.tailOffset01 - pivotX) * units;
        }

        void Animate(float dt)
        {
            // Iterates backwards so RemoveAt does not skip entries. Puff is a struct, so it is
            // written back at the end of each pass.
            for (int i = _puffs.Count - 1; i >= 0; i--)
            {
                Puff puff = _puffs[i];
                puff.Age += dt;
                if (puff.Age >= puff.Life)
                {
                    Give(puff.Sprite);
                    _puffs.RemoveAt(i);
                    continue;
                }
                float v = puff.Age / puff.Life;
                puff.Sprite.transform.position += (Vector3)(puff.Drift * dt);
                // Scale grows from 0.6 to 1.6 times Size while alpha fades from 0.85 to 0.
                puff.Sprite.transform.localScale = Vector3.one * puff.Size * (0.6f + v);
                puff.Sprite.color = new Color(1f, 1f, 1f, (1f - v) * 0.85f);
                _puffs[i] = puff;
            }
        }
        #endregion

        #region pool

        /// <summary>
        /// Pooled renderers get the sprite, order and colour reset, and stay disabled when the
        /// sprite is null.
        /// </summary>
        SpriteRenderer Take(Sprite sprite, int order)
        {
            SpriteRenderer sr = _pool.Count > 0 ? _pool.Pop()
                : SpriteFactory.Create("Attack", _parent, null, Color.white, order);
            sr.sprite = sprite;
            sr.sortingOrder = order;
            sr.color = Color.white;
            sr.enabled = sprite != null;
            sr.gameObject.SetActive(true);
            return sr;
        }

        void GiveGlow(SpriteRenderer sr)
        {
            // Restores the default material so a reused renderer does not carry the additive
            // material into another role.
            if (sr != null && _glowDefault != null) sr.sharedMaterial = _glowDefault;
            Give(sr);
        }

        void Give(SpriteRenderer sr)
        {
            if (sr == null) return;
            sr.gameObject.SetActive(false);
            _pool.Push(sr);
        }

        static void Place(SpriteRenderer sr, Vector2 at, Quaternion rot, float scale)
        {
            sr.transform.position = new Vector3(at.x, at.y, 0f);
            sr.transform.rotation = rot;
            sr.transform.localScale = Vector3.one * scale;
        }

        /// <summary>
        /// Returns every renderer to the pool. Shot history and fired flags are left as they are.
        /// </summary>
        public void Clear()
        {
            foreach (Shell shell in _shells.Values)
            {
                Give(shell.Body);
                GiveGlow(shell.Glow);
                Give(shell.Flame);
            }
            _shells.Clear();
            foreach (Puff puff in _puffs) Give(puff.Sprite);
            _puffs.Clear();
        }

        /// <summary>
        /// Per-projectile view state. PuffCarry holds fractional puffs, and Last with HasLast holds
        /// the previous position for spacing.
        /// </summary>
        sealed class Shell
        {
            public SpriteRenderer Body, Flame, Glow;
            public AttackArt.Attack Art;
            public bool Piece, Seen, Kit;
            public float PuffCarry;
            public Vector2 Last;
            public bool HasLast;
        }

        struct Puff
        {
            public SpriteRenderer Sprite;
            public float Age, Life, Size;
            public Vector2 Drift;
        }
        #endregion
    }
}
