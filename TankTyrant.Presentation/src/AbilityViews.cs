/*
 * Drives the on-screen side of tank abilities: shield domes, anti-air turret sprites mounted on
 * tanks, and the volley of tracers and mini-missiles fired at a shell, plus teleport effects. Sync
 * compares the match state with the views kept here and starts or retires animations. Update then
 * advances every live animation by the frame time. Domes and turrets share the Anim record and its
 * On, Loop and Off stages. Launch creates missiles and tracers, and UpdateMissiles and
 * UpdateTracers remove each one when its lifetime runs out.
 */
using System;
using System.Collections.Generic;
using TankTyrant.Sim.Ballistics;
using TankTyrant.Sim.Match;
using TankTyrant.Sim.Math;
using UnityEngine;

namespace TankTyrant.Presentation.Game {
    /// <summary>Schermschilden, AA-torens en luchtafweer-raketten bij de vaardigheden van de tanks.</summary>
    public sealed class AbilityViews {
        /// <summary>
        /// Shared animation record for domes and turrets. Age restarts at zero on each stage
        /// change, and a record without a Back renderer is a placeholder that the update passes
        /// discard.
        /// </summary>
        private sealed class Anim {
            public SpriteRenderer Back, Front;
            public Stage Stage;
            public float Age;
            public int Owner;
            public Vector2 Center;      // schild: middelpunt
            public AaLasers Lasers;
            public bool Preview;
        }
        /// <summary>
        /// On plays the opening frames once, Loop repeats the idle frames, and Off plays the
        /// closing frames before the view is destroyed.
        /// </summary>
        private enum Stage { On, Loop, Off }

        private readonly Transform _parent;
        private readonly EffectsView _effects;
        private readonly Func<int, TankView> _tankView;
        /// <summary>
        /// Can hold more views than the match has domes, because a view that is closing stays here
        /// until its last frame; previews use owner -1.
        /// </summary>
        private readonly List<Anim> _domes = new List<Anim>();
        /// <summary>
        /// One turret view per tank index; a new view replaces the old entry rather than adding a
        /// second one.
        /// </summary>
        private readonly Dictionary<int, Anim> _turrets = new Dictionary<int, Anim>();
        private readonly List<Missile> _missiles = new List<Missile>();
        private readonly List<Tracer> _tracers = new List<Tracer>();
        /// <summary>
        /// Horizontal wind term, set by each Launch and used to drift the flak puffs of missiles
        /// that miss.
        /// </summary>
        private float _wind;
        public bool Sound = true;
        /// <summary>
        /// Turn for which the ambient loop was last considered, so it plays at most once per turn.
        /// </summary>
        private int _remindedTurn = -1;

        public AbilityViews(Transform parent, EffectsView effects, Func<int, TankView> tankView) {
            _parent = parent;
            _effects = effects;
            _tankView = tankView;
        }

        private void Play(string name, Vector2 at, float volume = 1f) {
            if (Sound) GameAudio.PlayAt(name, at, volume);
        }

        /// <summary>Synct schilden en AA met de matchstatus. Een schild voor dezelfde tank wacht met
        /// opstarten tot de vorige animatie klaar is.</summary>
        public void Sync(Match match) {
            // eenmaal per beurt het aanhoudende lusje
            if (Sound && match.TurnNumber != _remindedTurn) {
                // Recorded before the checks, so a turn that starts with neither domes nor
                // anti-air stays silent even if one appears later in that turn.
                _remindedTurn = match.TurnNumber;
                // The shield loop takes precedence; the radar loop plays only when there are no
                // domes.
                if (match.Domes.Count > 0) {
                    GameAudio.PlayMatch("schild_loop", 0.20f);
                } else if (match.Tanks.Exists(t => t.Alive && t.HasEffect(StatusKind.AntiAir))) {
                    GameAudio.PlayMatch("radar_loop", 0.18f);
                }
            }

            // Only a view in On or Loop counts as busy, so a dome whose previous view is already
            // closing can open a new view while the old one finishes.
            foreach (var dome in match.Domes) {
                bool busy = _domes.Exists(d => d.Owner == dome.Owner &&
                    d.Stage != Stage.Off);                                   // oude animatie afmaken
                if (busy) continue;
                // The dome's Owner is used directly as an index into the tank list.
                var tank = match.Tanks[dome.Owner];
                // Placed 12 units below the dome centre; MakeDome adds the 12 back to Center, so
                // hit lookups use the real centre. The gold art is chosen when the tank's
                // ReflectDome stat is positive.
                _domes.Add(MakeDome(dome.Owner,
                    FixConvert.ToVector2(dome.Center) - new Vector2(0, 12),       // bij de voet van de tank
                    tank.Facing, tank.Stats.ReflectDome > 0));
            }
            // Closes player dome views whose owner no longer has a dome in the match. Preview
            // views (owner -1) and views already in Off are skipped.
            foreach (var d in _domes)
                if (d.Stage != Stage.Off && d.Owner >= 0) {
                    bool alive = false;
                    foreach (var dome in match.Domes)
                        alive |= dome.Owner == d.Owner;
                    if (!alive) SwitchOff(d);
                }

            // Turret views follow each tank's anti-air status. A living tank with the status gets
            // a view, rebuilt only when none exists or the old one is closing. Losing the status
            // starts the closing stage. Preview views are left alone.
            foreach (var t in match.Tanks) {
                bool decoyed = t.Alive && t.Effects.Exists(e => e.Kind == StatusKind.AntiAir);
                bool had = _turrets.TryGetValue(t.Index, out var view);
                if (had && view.Preview) continue;
                if (decoyed) {
                    if (!had || view.Stage == Stage.Off) {
                        // A view still playing its closing frames is destroyed at once, before the
                        // new one takes its dictionary slot.
                        if (had) Destroy(view);
                        _turrets[t.Index] = MakeTurrets(t.Index);
                        Play("aa_uitklappen", FixConvert.ToVector2(t.Center));
                    }
                } else if (had && view.Stage != Stage.Off) {
                    // Resetting Age makes UpdateTurrets play the fold-out frames backwards from
                    // the last one.
                    view.Stage = Stage.Off;
                    view.Age = 0f;
                    Play("aa_inklappen", FixConvert.ToVector2(t.Center));
                }
            }
        }

        // ----------------- Schild -----------------
        private Anim MakeDome(int owner, Vector2 origin, int facing, bool gold) {
            // Without dome art this returns an Off placeholder with no renderers. UpdateDomes
            // drops it on its next pass, and because it is in Off it never blocks Sync.
            if (AbilityArt.Dome == null) return new Anim { Owner = owner, Stage = Stage.Off, Age = 99f };
            // Sort order 5 for the back half and 99 for the front half, so the tank is drawn
            // between them.
            var back = SpriteFactory.Create("DomeBack", _parent, null, Color.white, 5);
            var front = SpriteFactory.Create("DomeFront", _parent, null, Color.white, 99);
            foreach (var r in new[] { back, front }) {
                r.transform.position = origin;
                r.transform.localScale = Vector3.one * 1.65f;
                r.flipX = facing < 0;
            }
            // The back renderer's name stores the colour. DomeHit and UpdateDomes read it to
            // choose the flash colour and the sprite sheet.
            back.name = gold ? "gold" : "cyan";   // kleur bewaren zonder extra veld
            Play("schild_aan", origin);
            return new Anim { Owner = owner, Center = origin + new Vector2(0, 12),
                Back = back, Front = front, Stage = Stage.On };
        }

        /// <summary>
        /// Resetting Age starts the closing frames from the first one.
        /// </summary>
        private void SwitchOff(Anim view) {
            view.Stage = Stage.Off;
            view.Age = 0f;
            Play("schild_uit", view.Center);
        }

        /// <summary>
        /// Marked Preview so Sync never rebuilds or closes it; any existing view for that tank is
        /// destroyed first.
        /// </summary>
        public void PreviewTurrets(int tank) {
            if (_turrets.TryGetValue(tank, out var old)) Destroy(old);
            var view = MakeTurrets(tank);
            view.Preview = true;
            _turrets[tank] = view;
        }

        public void Preview(Vector2 origin, int facing, bool gold) {
            // With owner -1, no match dome ever matches this view, and Sync's close pass skips it.
            _domes.Add(MakeDome(-1, origin, facing, gold));     // eigen animatie
        }

        /// <summary>Het schild houdt de inslag tegen: het actieve schild dat het punt het dichtst dekt
        /// flitst in zijn kleur; de flits hoogstens eenmaal per 0.1 s.</summary>
        private float _lastDomePop = -1f;
        /// <summary>
        /// Picks the nearest view not in Off by squared distance to the hit point. If there is
        /// none, nothing happens. Within 0.1 s of the last flash only the sound plays, so rapid
        /// hits do not stack flashes. _lastDomePop starts at -1, so the first hit always flashes.
        /// </summary>
        public void DomeHit(Vector2 at) {
            Anim near = null;
            float best = float.MaxValue;
            foreach (var d in _domes) {
                float dist = (d.Center - at).sqrMagnitude;
                if (d.Stage != Stage.Off && dist < best) { near = d; best = dist; }
            }
            if (near == null) return;
            bool gold = near.Back != null && near.Back.name == "gold";
            if (Time.time - _lastDomePop < 0.1f) { Play("schild_inslag", at); return; }
            _lastDomePop = Time.time;
            _effects.Flash(at, 14f, gold ? new Color(1f, 0.85f, 0.3f, 0.8f) : new Color(0.55f, 0.9f, 1f, 0.8f),
                0.3f);
            Play("schild_inslag", at);
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries still to be visited. The frame is Age
        /// times the stage's frame rate; for example, fpsOn 12 and Age 0.5 give frame 6. When the
        /// On frames run out, the view enters Loop with Age 0 in the same pass.
        /// </summary>
        private void UpdateDomes(float dt) {
            var d = AbilityArt.Dome;
            for (int i = _domes.Count - 1; i >= 0; i--) {
                var a = _domes[i];
                a.Age += dt;
                if (d == null || a.Back == null) { _domes.RemoveAt(i); continue; }
                List<AbilityArt.Frame> back, front;
                int f;
                if (a.Stage == Stage.On) {
                    f = (int)(a.Age * d.fpsOn);
                    if (f >= d.aan_achter.Count) { a.Stage = Stage.Loop; a.Age = 0f; f = 0; }
                }
                if (a.Stage == Stage.Loop) {
                    back = d.actief_achter;
                    front = d.actief_voor;
                    // The modulo wraps the idle frames, so Loop never ends on its own; only
                    // SwitchOff moves it on.
                    f = (int)(a.Age * d.fpsLoop) % back.Count;
                } else if (a.Stage == Stage.On) {
                    back = d.aan_achter;
                    front = d.aan_voor;
                    f = (int)(a.Age * d.fpsOn);
                } else {
                    back = d.uit_achter;
                    front = d.uit_voor;
                    f = (int)(a.Age * d.fpsOff);
                    // When the closing frames run out, the renderers are destroyed and the record
                    // is removed.
                    if (f >= back.Count) {
                        Destroy(a);
                        _domes.RemoveAt(i);
                        continue;
                    }
                }
                string file = a.Back.name == "gold" ? "schild_geel" : "schild";
                a.Back.sprite = AbilityArt.Sprite(file, back[f], d.pixelsPerUnit);
                // The front index is capped at the last front frame, so a shorter front list holds
                // its final frame while the back list continues.
                a.Front.sprite = AbilityArt.Sprite(file, front[Mathf.Min(f, front.Count - 1)], d.pixelsPerUnit);
            }
        }

        // ----------------- AA-torens -----------------
        private Anim MakeTurrets(int tank) {
            // Turret sprites are parented to the tank's root, so they move with the tank. Without
            // a tank view or turret art, this returns a placeholder that UpdateTurrets removes.
            var tv = _tankView(tank);
            if (tv == null || AbilityArt.Turrets == null)
                return new Anim { Owner = tank, Stage = Stage.Off, Age = 99f };
            // Hull colour blended 35% toward white, then forced fully opaque.
            var tint = Color.Lerp(tv.HullColor, Color.white, 0.35f);
            tint.a = 1f;
            var back = SpriteFactory.Create("AaBack", tv.Root, null, tint, -1);
            var front = SpriteFactory.Create("AaFront", tv.Root, null, tint, 92);  // boven de tankstand
            back.transform.localPosition = front.transform.localPosition = Vector3.zero;
            return new Anim { Owner = tank, Back = back, Front = front, Stage = Stage.On,
                Lasers = new AaLasers(tv.Root) };
        }

        /// <summary>
        /// Keys to remove are gathered in gone and removed after the loop, because a Dictionary
        /// cannot change while it is being enumerated. The flip follows the tank's current facing
        /// every frame.
        /// </summary>
        private void UpdateTurrets(float dt) {
            var aa = AbilityArt.Turrets;
            var gone = new List<int>();
            foreach (var kv in _turrets) {
                var a = kv.Value;
                a.Age += dt;
                if (aa == null || a.Back == null) { gone.Add(kv.Key); continue; }
                var tv = _tankView(kv.Key);
                bool left = tv != null && tv.Facing < 0;            // sprite kijkt rechts
                a.Back.flipX = a.Front.flipX = left;
                int n = aa.uit_achter.Count;
                int f;
                if (a.Stage == Stage.On) {
                    // On plays the fold-out frames forward. Once they run out, the view switches
                    // to Loop and falls through to show the first loop frame in the same pass.
                    f = (int)(a.Age * aa.fpsOut);
                    if (f >= n) { a.Stage = Stage.Loop; a.Age = 0f; }
                    else { Show(a, aa.uit_achter[f], aa.uit_voor[f], aa.pixelsPerUnit); continue; }
                }
                if (a.Stage == Stage.Loop) {        // idle: lus
                    int k = (int)(a.Age * aa.fpsLoop) % aa.lus_achter.Count;
                    // Idle cycles the lus_achter frames while the front stays on the first
                    // open_voor frame.
                    Show(a, aa.lus_achter[k], aa.open_voor[0], aa.pixelsPerUnit);
                } else {
                    // Off plays the fold-out frames in reverse at fpsIn. With 8 frames, fpsIn 16
                    // and Age 0.25, the frame is 7 - 4 = 3. Below 0 the view is queued for
                    // removal.
                    f = n - 1 - (int)(a.Age * aa.fpsIn);
                    if (f < 0) gone.Add(kv.Key);
                    else Show(a, aa.uit_achter[f], aa.uit_voor[f], aa.pixelsPerUnit);
                }
            }
            foreach (int id in gone) {
                Destroy(_turrets[id]);
                _turrets.Remove(id);
            }
        }

        /// <summary>
        /// The laser overlay is looked up from the back frame's file and uses the back renderer's
        /// flip; null is passed when there is no back frame.
        /// </summary>
        private static void Show(Anim t, AbilityArt.Frame back, AbilityArt.Frame front, float ppu) {
            t.Back.sprite = AbilityArt.Sprite("aa", back, ppu);
            t.Front.sprite = AbilityArt.Sprite("aa", front, ppu);
            t.Lasers?.Show(back != null ? AbilityArt.Lasers(back.file) : null,
                ppu, t.Back.flipX, Time.time);
        }

        /// <summary>
        /// Only destroys the GameObjects and lasers. Callers must remove the record from their own
        /// collection.
        /// </summary>
        private static void Destroy(Anim a) {
            if (a.Back != null) UnityEngine.Object.Destroy(a.Back.gameObject);
            if (a.Front != null) UnityEngine.Object.Destroy(a.Front.gameObject);
            a.Lasers?.Destroy();
        }

        // ----------------- Luchtafweer-raketten -----------------
        /// <summary>Vuurt lasertjes en 5 mini-raketten af op het projectiel; bij een misser ontploffen
        /// ze achter en naast de granaat.</summary>
        public void Launch(Vector2 from, int projectileId, bool hits, Match match, int guard = -1) {
            // The missile sprite is built once and cached. The target is the predicted meeting
            // point if there is one, otherwise the shell's current position, otherwise 40 units
            // above the launch point.
            MakeMissileSprite();
            var meet = MeetingPoint(match, projectileId, guard);
            Vector2 target = meet.point != null
                ? meet.point.Value
                : ShellPosition(match, projectileId) ?? from + Vector2.up * 40f;   // 40px boven de speler
            Sprite tracer = BrulArt.Sprite("effecten/gatling/tracer.png", new Vector2(0.5f, 0.5f));
            // Eight tracers start 0.06 s apart, each jittered around the target. They stay hidden
            // until their delay passes. If the tracer art is missing, none are made.
            for (int i = 0; tracer != null && i < 8; i++) {
                var sr = SpriteFactory.Create("AaTracer", _parent, tracer, Color.white, 27);
                sr.transform.localScale = Vector3.one * 0.6f;
                sr.enabled = false;
                Vector2 to = target + new Vector2(UnityEngine.Random.Range(-12f, 12f), UnityEngine.Random.Range(-8f, 10f));
                _tracers.Add(new Tracer { Sprite = sr, From = from + new Vector2(0, 10f), To = to,
                    Life = 0.22f, Delay = i * 0.06f, Burst = hits });
            }
            // Only the horizontal share of the wind is kept: strength times the cosine of the
            // direction, divided by 20.
            _wind = match.WindStrength * Mathf.Cos(match.WindDirection.Degrees * Mathf.Deg2Rad) / 20f;
            // Derived from the projectile id, this sets which missiles break to which side. The
            // pattern differs between shells but repeats for the same id.
            int burstKind = Hash01(projectileId * 31 + 7) < 0.5f ? 1 : 0;
            for (int i = 0; i < 5; i++) {
                var sr = SpriteFactory.Create("AntiMissile", _parent, _missile, Color.white, 27);
                // Launch angles run from -0.7 to 0.7 radians in steps of 0.35, and start points
                // are spread 2.5 units apart.
                float ang = (i - 2) * 0.35f;        // kegel rond de verticaal
                var pos = from + new Vector2((i - 2) * 2.5f, 10f);
                sr.transform.position = pos;
                // Life is (meeting tick + 10) / 60 seconds; tick 50 gives 1.0 s. Misses add 0.12 s
                // plus 0.075 s per index, so the five missiles pop one after another; the last
                // adds 0.42 s. Missiles start slow (90) when a meeting tick is known and fast
                // (320) otherwise. MissAlong puts the miss point 4 to 8 units behind the shell,
                // and MissSide puts it 4 to 11 units to alternating sides.
                _missiles.Add(new Missile { Sprite = sr, Position = pos,
                    Velocity = new Vector2(Mathf.Sin(ang), Mathf.Cos(ang)) * (meet.turn > 0 ? 90f : 320f),
                    Target = target, Meet = meet.point, ProjectileId = projectileId, Hits = hits,
                    Phase = i * 1.3f, Life = (Mathf.Max(meet.turn, 0) + 10) / 60f
                        + (hits ? 0f : 0.12f + i * 0.075f),
                    Index = i,
                    MissAlong = -(4f + 4f * Hash01(projectileId * 97 + i * 13 + 1)),   // achter de bal
                    MissSide = (((i + burstKind) % 2 == 0 ? 1f : -1f) *
                        (4f + 7f * Hash01(projectileId * 97 + i * 13 + 2))),            // zijdelings
                    Flame = MakeFlame(sr) });
            }
        }

        // deterministische hash → [0,1)
        private static float Hash01(int n) {
            // Mixes the bits with xor-shifts and multiplies, then divides the low 24 bits by 2^24,
            // giving a value in [0,1). The same input always gives the same output.
            int a = (n ^ (int)((uint)n >> 16)) * unchecked((int)0x7feb352d);
            int b = (a ^ (int)((uint)a >> 15)) * unchecked((int)0x846ca68b);
            return ((uint)((b ^ (b >> 16)) & 0xffffff)) / 16777216f;
        }

        /// <summary>Huidige positie van precies dit projectiel, of null.</summary>
        private static Vector2? ShellPosition(Match match, int id) {
            // Linear search by id; returns null once the shell is no longer in the match.
            foreach (var p in match.Projectiles)
                if (p.Id == id) return FixConvert.ToVector2(p.Position);
            return null;
        }

        /// <summary>Punt + tick waarop dit projectiel binnen bereik van een tank uit het team van de
        /// bewaker komt of inslaat, vooraf gesimuleerd. Geen geldige bewaker of projectiel → null.</summary>
        private static (Vector2? point, int turn) MeetingPoint(Match match, int id, int guard) {
            // Steps the projectile forward with the match's own solver for up to 720 steps. Before
            // each step it checks whether the shell is within 320 of any living tank on the
            // guard's team, and if so returns that position and the step count. On an impact it
            // returns the position before the step, with the tick lowered by 10 and floored at 0.
            // An impact at i = 29 gives tick 20, so Launch sets Life to 30/60 = 0.5 s.
            if (guard < 0 || guard >= match.Tanks.Count) return (null, 0);
            Projectile? found = null;
            foreach (var p in match.Projectiles)
                if (p.Id == id) found = p;
            if (found == null) return (null, 0);
            Projectile b = found.Value;
            int team = match.Tanks[guard].Team;
            var ccd = Fix64.FromInt(320);
            FixVec2 grav = match.AccelerationFor(b);
            for (int i = 0; i < 720; i++) {
                foreach (var tk in match.Tanks) {
                    if (tk.Alive && tk.Team == team &&
                        (b.Position - tk.Center).Length <= ccd)
                        return (FixConvert.ToVector2(b.Position), i);
                }
                var pre = b.Position;
                if (BallisticsSolver.Step(ref b, grav, match.Terrain,
                    match.HitCircles, match.WaterLevelPixel).Kind != ImpactKind.None)
                    return (FixConvert.ToVector2(pre), Mathf.Max(0, i + 1 - 10));
            }
            return (null, 0);
        }

        /// <summary>Mispunt van de raket: achter en naast de granaat, langs haar vliegrichting.</summary>
        private static Vector2? MissPoint(Match match, Missile m) {
            // Negative MissAlong moves back along the shell's flight direction, and MissSide moves
            // along its left-hand perpendicular. A near-zero velocity falls back to pointing
            // right. Returns null when the shell is gone.
            foreach (var p in match.Projectiles)
                if (p.Id == m.ProjectileId) {
                    Vector2 v = FixConvert.ToVector2(p.Velocity);
                    Vector2 d = v.sqrMagnitude > 0.0001f ? v.normalized : Vector2.right;
                    return FixConvert.ToVector2(p.Position) + d * m.MissAlong
                        + new Vector2(-d.y, d.x) * m.MissSide;
                }
            return null;
        }

        /// <summary>
        /// Each missile steers so that it arrives exactly when Age reaches Life. Hits chase the
        /// shell; misses chase their own offset point.
        /// </summary>
        private void UpdateMissiles(Match match, float dt) {
            for (int i = _missiles.Count - 1; i >= 0; i--) {
                var m = _missiles[i];
                m.Age += dt;
                Vector2? shell = ShellPosition(match, m.ProjectileId);
                // Without a predicted meeting point, or in the last 0.25 s, the missile re-aims at
                // the live shell.
                if (shell != null && (m.Meet == null || m.Life - m.Age < 0.25f)) m.Target = shell.Value;
                Vector2 aimAt = m.Hits ? m.Target
                    : MissPoint(match, m) ?? m.Target + new Vector2(Mathf.Sin(m.Phase * 3f) * 14f, 10f);
                // Remaining time is floored at 0.02 s, so dividing by it near the end stays
                // finite.
                float remaining = Mathf.Max(0.02f, m.Life - m.Age);
                Vector2 want = (aimAt - m.Position) / remaining;   // altijd aankomst op het doel
                m.Velocity = Vector2.Lerp(m.Velocity, want, Mathf.Clamp01(dt * 12f));
                // The sideways wiggle has amplitude 30 and fades over the final 0.25 s, so the
                // missile settles onto its aim point.
                var perp = new Vector2(-m.Velocity.y, m.Velocity.x).normalized *
                    Mathf.Sin(m.Age * 34f + m.Phase) * 30f * Mathf.Clamp01(remaining * 4f);
                m.Position += (m.Velocity + perp) * dt;
                m.Sprite.transform.position = m.Position;
                Vector2 dir = m.Velocity + perp;
                m.Sprite.transform.rotation = Quaternion.Euler(0, 0,
                    Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg);
                if (m.Flame != null)
                    m.Flame.sprite = BrulArt.Sprite($"effecten/raket/flame_{(int)(m.Age * 24f) % 6}.png",
                        new Vector2(1f, 0.5f));
                // True once each time Age crosses a multiple of 0.06 s, giving a smoke puff at
                // that interval regardless of frame rate.
                if (Mathf.Repeat(m.Age, 0.06f) < dt) _effects.MissileSmoke(m.Position);
                if (m.Age >= m.Life) {                   // inslag
                    if (!m.Hits) {
                        // Only misses burst here; for hits the tracers' Flak provides the
                        // explosion. On low quality, only even-indexed missiles show the puff and
                        // play the sound.
                        if (GraphicsQuality.AtLeast(1) || m.Index % 2 == 0) {   // Low toont de helft
                            var miss = MissPoint(match, m);
                            Vector2 at = miss ?? m.Position;
                            float size = 0.85f + 0.3f * Hash01(m.ProjectileId * 53 + m.Index + 101);
                            _effects.FlakMiss(at,
                                new Vector2(_wind * 12f, 4f),
                                Hash01(m.ProjectileId * 53 + m.Index) < 0.5f ? 0 : 1, size);
                            if (Sound) GameAudio.PlayAt("knal", at, m.Index == 0 ? 0.35f : 0.18f);
                        }
                    }
                    // The flame is a child of this object, so it is destroyed with it.
                    UnityEngine.Object.Destroy(m.Sprite.gameObject);
                    _missiles.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Each tracer waits out its Delay, then becomes visible and moves in a straight line from
        /// From to To over Life seconds. At the end it bursts at To if Burst is set.
        /// </summary>
        private void UpdateTracers(float dt) {
            for (int i = _tracers.Count - 1; i >= 0; i--) {
                var t = _tracers[i];
                t.Age += dt;
                float a = t.Age - t.Delay;
                if (a < 0f) continue;
                if (a >= t.Life) {
                    if (t.Burst) _effects.Flak(t.To);
                    UnityEngine.Object.Destroy(t.Sprite.gameObject);
                    _tracers.RemoveAt(i);
                    continue;
                }
                t.Sprite.enabled = true;
                var dir = t.To - t.From;
                t.Sprite.transform.position = Vector2.Lerp(t.From, t.To, a / t.Life);
                t.Sprite.transform.rotation = Quaternion.Euler(0, 0,
                    Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg);
            }
        }

        /// <summary>Vlammetje aan de staart van de raket; zonder sprite geen vlam.</summary>
        private static SpriteRenderer MakeFlame(SpriteRenderer missile) {
            // Positioned at the missile sprite's left edge with a right-middle pivot, so the flame
            // trails behind, and drawn one sort order below the missile. Returns null when the
            // flame art or the missile sprite is missing.
            var t = BrulArt.Sprite("effecten/raket/flame_0.png", new Vector2(1f, 0.5f));
            if (t == null || missile.sprite == null) return null;
            var sr = SpriteFactory.Create("Flame", missile.transform, t,
                Color.white, missile.sortingOrder - 1);
            sr.transform.localPosition = new Vector3(-missile.sprite.bounds.extents.x, 0f, 0f);
            sr.transform.localRotation = Quaternion.identity;
            sr.transform.localScale = Vector3.one;
            return sr;
        }

        /// <summary>
        /// Static cache shared by all instances; filled by MakeMissileSprite.
        /// </summary>
        private static UnityEngine.Sprite _missile;
        /// <summary>Raketsprite uit missile.png; ontbreekt die, dan een getekende 16x6-sprite.</summary>
        private static void MakeMissileSprite() {
            // A loaded texture gets width/6 pixels per unit, making it 6 units wide. The fallback
            // is a 16x6 texture at 4 pixels per unit: rows within radius r of the middle are
            // filled, with r = 3 up to column 12 and then tapering (column 14 gives 1.5, rows
            // 1–4). The first 4 columns are orange.
            if (_missile != null) return;
            var tex = BrulArt.Texture("effecten/raket/missile.png");
            if (tex != null) {
                _missile = UnityEngine.Sprite.Create(tex,
                    new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), tex.width / 6f);
                return;
            }
            var px = new Color32[16 * 6];
            for (int y = 0; y < 6; y++)
                for (int x = 0; x < 16; x++) {
                    float r = 3f * (x < 12 ? 1f : (16 - x) / 4f);
                    if (Mathf.Abs(y + 0.5f - 3f) > r) continue;
                    px[y * 16 + x] = x < 4 ? new Color(1f, 0.6f, 0.2f, 0.9f) : Color.white;
                }
            var t = new Texture2D(16, 6, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            t.SetPixels32(px);
            t.Apply(false);
            _missile = UnityEngine.Sprite.Create(t, new Rect(0, 0, 16, 6),
                new Vector2(0.5f, 0.5f), 4f);
        }

        /// <summary>Teleport: de fx-animaties op van/naar, anders flitsen.</summary>
        public void Teleport(Vector2 from, Vector2 to) {
            // Uses the fx animations when available; otherwise three flashes: a glow at each end
            // and a smaller white one at the destination.
            if (_effects.Fx != null && ClassFxView.Has("teleport_out")) {
                _effects.Fx.Play("teleport_out", from, 48f, Color.white, 150, 0f, 0f);
                _effects.Fx.Play("teleport_in", to, 48f, Color.white, 150, 0f, 0f);
                return;
            }
            var glow = new Color(0.55f, 0.9f, 1f, 0.7f);
            _effects.Flash(from, 30f, glow, 0.5f);
            _effects.Flash(to, 30f, glow, 0.5f);
            _effects.Flash(to, 14f, new Color(1f, 1f, 1f, 0.9f), 0.3f);
        }

        /// <summary>
        /// Sync and Launch only create views; these passes animate them and remove the finished
        /// ones.
        /// </summary>
        public void Update(Match match, float dt) {
            UpdateDomes(dt);
            UpdateTurrets(dt);
            UpdateMissiles(match, dt);
            UpdateTracers(dt);
        }

        /// <summary>
        /// Meet is null when no meeting point was predicted. MissAlong and MissSide feed MissPoint.
        /// Phase offsets the wiggle. Index drives side alternation and the low-quality halving.
        /// </summary>
        private sealed class Missile {
            public SpriteRenderer Sprite;
            public Vector2 Position, Velocity, Target;
            public Vector2? Meet;
            public int ProjectileId;
            public bool Hits;
            public float Age, Phase, Life, MissAlong, MissSide;
            public int Index;
            public SpriteRenderer Flame;   // vlam-loop aan de staart
        }

        /// <summary>
        /// Burst is overwritten by Launch with the hit flag, so only tracers of a hitting volley
        /// end in flak.
        /// </summary>
        private sealed class Tracer {
            public SpriteRenderer Sprite;
            public Vector2 From, To;
            public float Age, Life, Delay;
            public bool Burst = true;
        }
    }
}
