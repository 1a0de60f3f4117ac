using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Bots;
using TankTyrant.Meta;
using TankTyrant.Pad;
using TankTyrant.Sim;
using TankTyrant.Sim.Ballistics;
using TankTyrant.Sim.Match;
using TankTyrant.Sim.Math;
using TankTyrant.Sim.Tanks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Random = System.Random;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class MatchController : MonoBehaviour
    {
        // The aim a tank shows: other players' barrels glide towards their real aim while they aim, and the
        // nearest moving barrel is noted for the aim sound. -1 when no aim is shown.
        private int ShownAim(int index, TankState tank) {
            if (Replay || Attract || !tank.Alive) {
                return -1;
            }

            while (_shownAims.Count <= index) _shownAims.Add(float.NaN);
            int aim = tank.AimDegrees;
            float shown = _shownAims[index];
            // Outside that tank's own aiming turn, the shown aim snaps to the real one. A barrel
            // never glides in from a stale value left over from an earlier turn.
            if (float.IsNaN(shown) || _match.Phase != MatchPhase.Aiming || !_match.IsTurnOf(index)) {
                shown = aim;
            } else if (UnityEngine.Mathf.Abs(shown - aim) > 0.01f) {
                shown = UnityEngine.Mathf.MoveTowards(shown, aim, MinZoom * UnityEngine.Time.deltaTime);
                // The view list can be shorter than the tank list, so the distance for the aim
                // sound is read only when a view exists.
                if (index < _tankViews.Count) {
                    _otherAimNear = UnityEngine.Mathf.Max(_otherAimNear, GameAudio.Distance(_tankViews[index].Position));
                }
            }

            _shownAims[index] = shown;
            return UnityEngine.Mathf.RoundToInt(shown);
        }

        /// <summary>
        /// Returns a tick count for Hawk's guide that is a quarter of the ticks the shell flies
        /// before its first impact. An impact at tick 200 gives 50. With no impact inside the
        /// 720-tick trace it gives 180, which is 720 / 4.
        /// </summary>
        private int HawkGuideTicks(TankState me) {
            // The power falls back from the live charge to the last fired power, then to 50 when
            // nothing has been fired yet.
            int power = _charging ? UnityEngine.Mathf.RoundToInt(_power) : _lastPower >= 0 ? _lastPower : 50;
            Projectile probe = _match.PreviewShell(_localTank, _shot, _localAim, power);
            FixVec2 accel = _match.AccelerationFor(probe);
            // 720 ticks is the longest trace any guide follows. The same limit bounds the seeker
            // guide, the bound arc and the landing search.
            for (int tick = 1; tick <= 720; tick++) {
                if (BallisticsSolver.Step(ref probe, accel, _match.Terrain, _match.HitCircles, _match.WaterLevelPixel).Kind != ImpactKind.None) {
                    return tick / 4;
                }
            }
            return 180;
        }

        // The arc up to its first impact: a small dot every eighth tick and a larger mark where it hits.
        private int DrawBoundArc(int dot, int power, Color color) {
            Projectile probe = _match.PreviewShell(_localTank, _shot, _localAim, power);
            FixVec2 accel = _match.AccelerationFor(probe);
            for (int tick = 1; tick <= 720; tick++) {
                bool bounce = BallisticsSolver.Step(ref probe, accel, _match.Terrain, _match.HitCircles,
                    _match.WaterLevelPixel).Kind != ImpactKind.None;
                // Only every eighth tick, or the impact tick, takes a dot. All other ticks just
                // advance the probe.
                if (!bounce && tick % 8 != 0) continue;
                // Dot sprites are pooled and created only when the pool runs short. The returned
                // index tells the caller how many are in use.
                if (dot >= _boundDots.Count) _boundDots.Add(SpriteFactory.Create("AimBound", _world,
                    SpriteFactory.Circle, Color.white, 38));
                SpriteRenderer green = _boundDots[dot++];
                green.enabled = true;
                green.transform.position = FixConvert.ToVector2(probe.Position);
                green.transform.localScale = Vector3.one * (bounce ? 4.5f : 1.8f);
                green.color = new Color(color.r, color.g, color.b, bounce ? 0.85f : 0.45f);
                if (bounce) break;
            }

            // The caller hides the pool entries from this index on.
            return dot;
        }

        // Where the shell lands at a charge; null if it hits nothing within the trace. Tick-by-tick, like every guide.
        private Vector2? LandingAt(int power) {
            Projectile probe = _match.PreviewShell(_localTank, _shot, _localAim, power);
            FixVec2 accel = _match.AccelerationFor(probe);
            for (int tick = 1; tick <= 720; tick++) {
                // The landing is the probe position on the tick the solver first reports an
                // impact.
                if (BallisticsSolver.Step(ref probe, accel, _match.Terrain, _match.HitCircles,
                        _match.WaterLevelPixel).Kind != ImpactKind.None) return FixConvert.ToVector2(probe.Position);
            }

            return null;
        }

        // The reach band: the landing spot of every fifth power, pulsing slowly. The landings come from the
        // same tick-by-tick trace as every guide, so the dots are where the blast really comes down.
        private void DrawReach(bool show) {
            int dots = 0;
            if (show && _localTank >= 0) {
                TankState me = _match.Tanks[_localTank];
                // The landings are cached under this key and traced again only when the aim, shot,
                // turn, whole-unit x column of the tank or wind changes. Between those changes the
                // band costs no tracing.
                var key = (_localAim, (int)_shot, _match.TurnNumber, (int)FixConvert.ToVector2(me.Position).x,
                    _match.WindStrength);
                if (key != _reachKey) {
                    _reachKey = key;
                    _reachLandings.Clear();
                    // Powers run from MinGuidePower to 100 in steps of 5. A power whose shell hits
                    // nothing inside the trace leaves no landing, so neighbouring entries can be
                    // more than 5 apart.
                    for (int power = MinGuidePower; power <= 100; power += 5) {
                        Vector2? pred = LandingAt(power);
                        if (pred.HasValue) _reachLandings.Add((pred.Value, power));
                    }
                }

                // The fade swings between 0.5 and 1.0 with the sine, so the band never vanishes
                // fully.
                float fade = 0.75f + 0.25f * UnityEngine.Mathf.Sin(_time * 4f);
                // Between neighbouring landings closer than 160 units the gap fills with dots about 10 apart;
                // the tint runs from blue at low power to red at high.
                for (int i = 0; i < _reachLandings.Count; i++) {
                    (Vector2 prev, float previous) = _reachLandings[i];
                    // The last landing has no neighbour and draws just one dot at itself.
                    int steps = 1;
                    Vector2 next = prev;
                    float higher = previous;
                    if (i + 1 < _reachLandings.Count) {
                        (next, higher) = _reachLandings[i + 1];
                        float gap = Vector2.Distance(prev, next);
                        // A gap of 55 gives ceil(5.5) = 6 dots. A gap of 160 or more draws only
                        // the one dot, so the band does not fill across a wide jump such as a
                        // landing on another ledge.
                        steps = gap < 160f ? UnityEngine.Mathf.Max(1, UnityEngine.Mathf.CeilToInt(gap / 10f)) : 1;
                    }
                    for (int k = 0; k < steps; k++) {
                        // The blend runs from 0 up to but not including 1. The next landing draws
                        // its own dot in the next round.
                        float blend = k / (float)steps;
                        Color color = UnityEngine.Color.Lerp(new Color(0.45f, 0.8f, 1f), new Color(1f, 0.3f, 0.25f),
                            (UnityEngine.Mathf.Lerp(previous, higher, blend) - 10f) / CullMargin);
                        if (dots >= _reachDots.Count) _reachDots.Add(SpriteFactory.Create("AimReach", _world,
                            SpriteFactory.Circle, Color.white, 37));
                        SpriteRenderer green = _reachDots[dots++];
                        green.enabled = true;
                        // The dots are lifted 2 units above the landing point.
                        green.transform.position = Vector2.Lerp(prev, next, blend) + new Vector2(0f, 2f);
                        green.transform.localScale = Vector3.one * 3.4f;
                        green.color = new Color(color.r, color.g, color.b, 0.8f * fade);
                    }
                }
            }

            // Pool entries past the ones used this frame are hidden, which is the whole effect of
            // DrawReach(false).
            for (int i = dots; i < _reachDots.Count; i++) _reachDots[i].enabled = false;
        }

        private void UpdateAimGuide() {
            bool mine = !Attract && _localTank >= 0 && !_autoplay && _match.Phase == MatchPhase.Aiming &&
                        _match.IsTurnOf(_localTank);
            TankState me = mine ? _match.Tanks[_localTank] : null;
            int guideTicks = 0;
            if (mine && me.Alive) {
                // The guide reaches further with the tank's aiming stat.
                guideTicks = 30 * (1000 + me.Stats.Aiming) / 1000;
                // Hawk's guide runs on to the first impact.
                if (me.Definition.Id == "hawk") guideTicks = UnityEngine.Mathf.Max(guideTicks, HawkGuideTicks(me));
                // A KeenEye special gets the full-length guide, drawn sparser and in gold.
                bool settle = _shot == ShotKind.Special && me.Definition.Special.Effect == SpecialKind.KeenEye;
                // 720 matches the full trace length, so the seeker guide runs until it hits.
                if (settle) guideTicks = 720;
                int power = _charging ? UnityEngine.Mathf.RoundToInt(_power) : _lastPower >= 0 ? _lastPower : 50;
                Projectile probe = _match.PreviewShell(_localTank, _shot, _localAim, power);
                FixVec2 accel = _match.AccelerationFor(probe);
                int dot = 0;
                for (int tick = 1; tick <= guideTicks; tick++) {
                    ImpactKind kind = BallisticsSolver.Step(ref probe, accel, _match.Terrain, _match.HitCircles,
                        _match.WaterLevelPixel).Kind;
                    if (kind != ImpactKind.None) break; // the trajectory ends where it would go off
                    // A dot is drawn every third tick, or every sixth for the seeker. A 36-tick
                    // guide therefore shows at most 12 dots.
                    if (tick % (settle ? 6 : 3) == 0) {
                        if (dot >= _aimDots.Count) {
                            _aimDotRims.Add(SpriteFactory.Create("AimDotRim", _world, SpriteFactory.Circle,
                                Color.black, 39));
                            _aimDots.Add(SpriteFactory.Create("AimDot", _world, SpriteFactory.Circle, Color.white,
                                MegaFullLabels));
                        }
                        // The divisor is guideTicks + 1, so the last dot still stays a little
                        // above the 0.35 end of the fade, and the dot size stays likewise above
                        // 2.2.
                        float fade = settle ? 1f : UnityEngine.Mathf.Lerp(1f, 0.35f, tick / (float)(guideTicks + 1));
                        float scale = UnityEngine.Mathf.Lerp(3.2f, 2.2f, tick / (float)(guideTicks + 1));
                        SpriteRenderer rim = _aimDotRims[dot];
                        SpriteRenderer marker = _aimDots[dot++];
                        // Each dot comes as a pair: a dark rim slightly larger than a white
                        // marker, both taken from pools that grow in step.
                        marker.enabled = rim.enabled = true;
                        marker.transform.position = rim.transform.position = FixConvert.ToVector2(probe.Position);
                        marker.transform.localScale = Vector3.one * scale;
                        rim.transform.localScale = Vector3.one * (scale + 1.6f);
                        rim.color = new Color(0.08f, 0.05f, 0.12f, 0.75f * fade);
                        marker.color = settle
                            ? new UnityEngine.Color(1f, 0.85f, 0.3f, 1f)
                            : new Color(1f, 1f, 1f, fade);
                    }
                }
                // The rest of both pools is hidden, along with the bound arc and the reach band.
                // While aiming, only the guide, the last shot and the practice path show.
                for (int i = dot; i < _aimDots.Count; i++) _aimDots[i].enabled = _aimDotRims[i].enabled = false;
                for (int i = 0; i < _boundDots.Count; i++) _boundDots[i].enabled = false;
                DrawReach(false);
                DrawLastShotPath(_lastShots.TryGetValue(_localTank, out LastShot last) ? last : null);
                DrawPracticePath(me);
                return;
            }

            // Off your own aiming turn, or when the local tank is dead, every world guide is
            // hidden.
            for (int i = 0; i < _aimDots.Count; i++) _aimDots[i].enabled = _aimDotRims[i].enabled = false;
            for (int i = 0; i < _boundDots.Count; i++) _boundDots[i].enabled = false;
            DrawReach(false);
            DrawLastShotPath(null);
            DrawPracticePath(null);
        }

        // Follows the current shell while it lives; the landing is recorded the moment it stops.
        private void StartRecordingShot(int tank, int aim, int power) {
            // A new recording replaces any unfinished one. The last shot kept in _lastShots
            // changes only when this recording completes with a path.
            _recording = new LastShot { Aim = aim, Power = power };
            _recordingTank = tank;
            // This stays false until a shell owned by the tank appears. It keeps the recording
            // alive through the frames between the fire message and the shell's spawn.
            _recordingSeen = false;
        }

        private void UpdateShotRecording() {
            if (_recording == null) {
                return;
            }

            Vector2? flying = null;
            foreach (Projectile p in _match.Projectiles) {
                if (p.OwnerTank == _recordingTank) {
                    flying = FixConvert.ToVector2(p.Position); // the first shell this tank owns
                    break;
                }
            }

            if (flying.HasValue) {
                _recordingSeen = true;
                List<Vector2> path = _recording.Path;
                // 36 is 6 units squared, so a point is added only after the shell has moved more
                // than 6 units from the last one. A hovering shell does not bloat the path.
                if (path.Count == 0 || (path[path.Count - 1] - flying.Value).sqrMagnitude > 36f) {
                    path.Add(flying.Value);
                }
                return; // still in flight
            }

            // Not yet airborne after the fire message: keep recording until the shell shows up.
            if (!_recordingSeen && _match.Phase == MatchPhase.Flying) {
                return;
            }

            // A shell that never showed up leaves an empty path. The recording is then dropped and
            // the previous last shot stays.
            if (_recording.Path.Count > 0) {
                _recording.Impact = _recording.Path[_recording.Path.Count - 1];
                _lastShots[_recordingTank] = _recording;
            }

            _recording = null;
        }

        // The player's last shot as a gold dot trail, full strength, until your next attempt replaces it.
        private void DrawLastShotPath(LastShot last) {
            int dot = 0;
            if (last != null) {
                // The loop starts at 1, so the first recorded point gets no dot.
                for (int i = 1; i < last.Path.Count; i++) {
                    if (dot >= _lastDots.Count) {
                        _lastDotRims.Add(SpriteFactory.Create("LastShotDotRim", _world, SpriteFactory.Circle,
                            Color.black, 37));
                        _lastDots.Add(SpriteFactory.Create("LastShotDot", _world, SpriteFactory.Circle, Color.white,
                            38));
                    }

                    SpriteRenderer rim = _lastDotRims[dot];
                    SpriteRenderer marker = _lastDots[dot++];
                    marker.enabled = rim.enabled = true;
                    marker.transform.position = rim.transform.position = last.Path[i];
                    marker.transform.localScale = Vector3.one * 2.8f;
                    rim.transform.localScale = Vector3.one * 4.4f;
                    rim.color = new Color(0.08f, 0.05f, 0.12f, 0.75f);
                    marker.color = new Color(1f, 0.82f, 0.2f, 1f);
                }
            }

            for (int i = dot; i < _lastDots.Count; i++) _lastDots[i].enabled = _lastDotRims[i].enabled = false;
        }

        // The player's last landing as an X, with how hard it left, held zoom-steady like every other world
        // guide; one more frame-drawn overlay.
        private void DrawLastShotMark(float scale) {
            // OnGUI runs several events per frame, and drawing on Repaint only avoids doing the
            // same labels for layout and input passes.
            if (Event.current.type != EventType.Repaint || Attract || _localTank < 0 || _autoplay ||
                _match.Phase != MatchPhase.Aiming || !_match.IsTurnOf(_localTank) ||
                !_lastShots.TryGetValue(_localTank, out LastShot last) || !last.Impact.HasValue) {
                return;
            }

            Vector3 screen = GuiScreenPoint(last.Impact.Value);
            // A negative z means the landing is behind the camera, so nothing is drawn.
            if (screen.z < 0f) return;
            float x = screen.x / scale;
            // Screen y grows upward while GUI y grows downward, hence the flip. Both axes are then
            // divided by the GUI scale.
            float y = (UnityEngine.Screen.height - screen.y) / scale;
            Color gold = new Color(1f, 0.85f, 0.25f);
            UiKit.Text(new Rect(x - LabelBarH, y - 12f, 28f, 24f), "X", 20, TextAnchor.MiddleCenter,
                gold, 2f);
            UiKit.Text(new Rect(x - 80f, y + 10f, 160f, 22f), GameText.Get("hud.last_shot",
                last.Aim, last.Power), 14, TextAnchor.MiddleCenter, gold, 1.5f, UiKit.Body);
        }

        // The turn clock the player reads: the aiming timer, then the heal window. Zero off-turn and in
        // Attract.
        private int LocalSecondsLeft() {
            if (Attract || _localTank < 0 || !_match.IsTurnOf(_localTank)) {
                return 0;
            }

            if (_match.Phase == MatchPhase.Aiming) {
                // The clock assumes 60 ticks a second and rounds up. 61 ticks show as 2 seconds,
                // and 1 tick still shows as 1.
                return UnityEngine.Mathf.CeilToInt(_match.TurnTicksLeft / 60f);
            }

            int heal = _match.HealWindowTicksLeft;
            // A heal window at zero or below reads as 0 seconds, which silences the beeps.
            return heal <= 0 ? 0 : UnityEngine.Mathf.CeilToInt(heal / 60f);
        }

        // Plays one countdown beep per second as the local clock enters its final stretch. The final second
        // gets its own beep.
        private void CountdownBeeps() {
            int seconds = LocalSecondsLeft();
            if (Mayhem && _match.Phase != MatchPhase.Aiming) seconds = 0; // mayhem's wait isn't your heal window
            // The clock beeps only when the second changes within 1 to 8. Storing the value every
            // frame, even 0, means a clock that drops out and returns to the same second beeps
            // again.
            if (seconds > 0 && seconds <= 8 && seconds != _lastBeepSecond) {
                GameAudio.CountdownBeep(seconds == 1);
            }

            _lastBeepSecond = seconds;
        }

        /// <summary>Autoplay and the speed knob, in a local match you play. Dev builds only.</summary>
        private bool DevToolsAvailable =>
            GameSettings.DevMode && !Attract && _localTank >= 0 && _net == null;

        private void ReadDevKeys() {
            Keyboard kb = Keyboard.current;
            if (!DevToolsAvailable || kb == null) {
                return;
            }

            if (kb.f8Key.wasPressedThisFrame) SetAutoplay(!_autoplay);
            // Each F9 press steps to the next speed and wraps back to the first.
            if (kb.f9Key.wasPressedThisFrame) _speedIndex = (_speedIndex + 1) % Speeds.Length;
        }

        // The tests read these rather than scraping the tanks' sprite leftovers.
        internal int DeadCount => _match?.Tanks.Count(t => !t.Alive) ?? 0;
        internal void Demo() => SetAutoplay(true);

        private void SetAutoplay(bool on) {
            _autoplay = on;
            // Handing the local tank to the bots sets its skill to 85. Switching autoplay off
            // leaves that value in place.
            if (on) _match.Tanks[_localTank].BotSkill = 85;
            _bots.AlsoControl = on ? _localTank : -1;
            if (_mayhemBots != null) _mayhemBots.AlsoControl = _bots.AlsoControl;
            // A pending fire and a pending item are cleared in both directions, so neither the
            // bots nor the player act on the other's leftover request.
            _fireRequested = -1;
            _itemRequest = null;
        }

        private void DrawDevTools(float w) {
            if (!DevToolsAvailable) {
                return;
            }

            Rect box = new Rect(12f, 64f, 234f, 100f);
            NeonGui.Fill(box, new Color(0.1f, 0.02f, 0.1f, 0.85f));
            NeonGui.Frame(box, Palette.Magenta, 1f);
            TextFit.Label(new Rect(box.x + 8f, box.y + 2f, box.width - 16f, 18f), "<b>" + GameText.Get("dev.title") + "</b>",
                new GUIStyle(NeonGui.Small) { fontSize = 11 });
            if (NeonGui.Choice(new Rect(box.x + 8f, box.y + 22f, box.width - 16f, 22f),
                    GameText.Get(_autoplay ? "dev.autoplay_on" : "dev.autoplay_off"), _autoplay)) {
                SetAutoplay(!_autoplay);
            }

            // 16 is the box padding and 12 is taken out for the gaps. The buttons are then placed
            // bw + 4 apart.
            float bw = (box.width - 16f - 12f) / Speeds.Length;
            for (int i = 0; i < Speeds.Length; i++) {
                if (NeonGui.Choice(new Rect(box.x + 8f + i * (bw + 4f), box.y + 48f, bw, 22f),
                        $"{Speeds[i]}×", _speedIndex == i)) {
                    _speedIndex = i;
                }
            }

            // The button greys out once the skip has started, so it takes effect only once.
            GUI.enabled = _net == null && !_skipToEnd;
            if (NeonGui.Choice(new Rect(box.x + 8f, box.y + 74f, box.width - 16f, 22f),
                    GameText.Get("dev.to_end"), _skipToEnd)) {
                _skipToEnd = true;
                SetAutoplay(true);
                // Skipping also turns on autoplay, so the local tank keeps playing while the match
                // runs to its end.
                RunInBackground(); // the match outlives minimizing, so the end screen still follows
            }

            GUI.enabled = true;
        }

        private int MoveKey() {
            if (InputBlocked) {
                return 0;
            }

            bool left = KeyBindings.Held(KeyBindings.Action.DriveLeft);
            bool right = KeyBindings.Held(KeyBindings.Action.DriveRight);
            // Holding both keys cancels out, so the pad decides in that case too.
            if (left == right) {
                return PadMove(); // nothing, or both: the stick or d-pad decides
            }

            return right ? 1 : -1;
        }

        private void ReadLocalControls(float dt) {
            Keyboard kb = Keyboard.current;
            Mouse mouse = Mouse.current;
            if (Attract || _localTank < 0 || InputBlocked) {
                return;
            }

            if (!_match.Tanks[_localTank].Alive) {
                _wheel = PadWheel.None;
                return;
            }

            // Aim keys step once on a press, then repeat while held.
            bool up = KeyBindings.Held(KeyBindings.Action.AimUp) || (PadReady && PadInput.Held(PadAction.AimUp));
            bool down = KeyBindings.Held(KeyBindings.Action.AimDown) || (PadReady && PadInput.Held(PadAction.AimDown));
            // A fresh press in either direction counts here, so a change of direction also steps
            // at once.
            bool pressUp = KeyBindings.Pressed(KeyBindings.Action.AimUp) || KeyBindings.Pressed(KeyBindings.Action.AimDown)
                || (PadReady && (PadInput.Pressed(PadAction.AimUp) || PadInput.Pressed(PadAction.AimDown)));
            // A press steps once and then waits 12 calls. While held, the aim steps every 3 calls.
            // The aim is clamped to the tank's angle limits, and the pad wheel being open blocks
            // it.
            if ((up || down) && _wheel == PadWheel.None && (pressUp || --_aimRepeat <= 0)) {
                TankDefinition def = _match.Tanks[_localTank].Definition;
                _localAim = UnityEngine.Mathf.Clamp(_localAim + (up ? 1 : -1), def.MinAngle, def.MaxAngle);
                _aimRepeat = pressUp ? 12 : 3;
            }
            ReadPadAim(dt);

            // The pad's action wheel, on your own turn while aiming or once your shot is out.
            bool held = (_match.Phase == MatchPhase.Aiming || AfterMyShot) && _match.ActiveTank == _localTank;
            // An open pad wheel takes the whole frame, so emotes, abilities and fire are not read
            // while it is up.
            if (ReadPadActions(held && _match.Phase == MatchPhase.Aiming)) {
                return;
            }

            // Five emote keys, each sending its emote.
            KeyBindings.Action[] emoteKeys = { KeyBindings.Action.Emote1, KeyBindings.Action.Emote2,
                KeyBindings.Action.Emote3, KeyBindings.Action.Emote4, KeyBindings.Action.Emote5 };
            for (int i = 0; i < emoteKeys.Length; i++) {
                if (KeyBindings.Pressed(emoteKeys[i])) SendEmote(i);
            }

            if (KeyBindings.Pressed(KeyBindings.Action.NeonSign)) SendSign(); // the neon sign
            if (KeyBindings.Pressed(KeyBindings.Action.Skip)) RequestSkip();  // skip ahead

            // Abilities, each on its own key.
            if (KeyBindings.Pressed(KeyBindings.Action.Teleport)) ChooseAbility(AbilityKind.Teleport);
            if (KeyBindings.Pressed(KeyBindings.Action.Dome)) ChooseAbility(AbilityKind.Dome);
            if (KeyBindings.Pressed(KeyBindings.Action.AntiAir)) ChooseAbility(AbilityKind.AntiAir);
            // Picking a spot consumes the frame, and the pad is tried before the pointer.
            if (_teleportPicking) {
                if (!ReadPadTeleport(dt)) ReadTeleportClick(Pointer.current); // the pad wins its frame
                return; // nothing fires while the spot is being picked
            }

            // Choose the shot; mayhem has only the special.
            if (KeyBindings.Pressed(KeyBindings.Action.Shot1)) _shot = ShotKind.Shot1;
            if (KeyBindings.Pressed(KeyBindings.Action.Shot2)) _shot = ShotKind.Shot2;
            if (KeyBindings.Pressed(KeyBindings.Action.Special)) _shot = ShotKind.Special;
            if (Mayhem) _shot = ShotKind.Special; // mayhem has no ordinary shots

            // Only your own aiming turn reads the fire controls below.
            bool myTurn = _match.Phase == MatchPhase.Aiming && _match.IsTurnOf(_localTank);

            // Once your shot is out, items can still be used, and the fire key passes the rest of the turn.
            if (AfterMyShot) {
                _charging = false;
                _teleportPicking = false;
                ReadItemControls(kb, mouse);
                // Fire passes the turn only when no item card is waiting for its target.
                if (_pendingItem < 0 && (KeyBindings.Pressed(KeyBindings.Action.Fire) ||
                                         (PadReady && PadInput.Pressed(PadAction.Fire)))) {
                    _passRequested = true;
                }

                return;
            }

            // Leaving your turn drops any charge, item pick and sent-charging flag, so a later
            // turn starts clean.
            if (!myTurn) {
                _charging = false;
                _sentCharging = false;
                _power = 0f;
                _pendingItem = -1;
                return;
            }

            ReadItemControls(kb, mouse);
            if (_pendingItem >= 0) {
                return; // the card holds the keys until its target is picked
            }

            // Holding charges; releasing fires. Keys and the pad each track their own release.
            if (KeyBindings.Pressed(KeyBindings.Action.Fire) || (PadReady && PadInput.Pressed(PadAction.Fire))) {
                // The source that started the charge decides which release ends it. A key release
                // does not fire a charge begun on the pad, and the pad does not fire one begun on
                // a key.
                _padCharging = PadReady && PadInput.Pressed(PadAction.Fire);
                _charging = true;
                GameAudio.Loop("opladen", 0.6f, 1f, false);
                _power = 0f;
            }

            // Esc stops the charge without a shot; the frame is recorded so the escape handler stands down
            // (one escape, one job).
            if (_charging && Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame) {
                _charging = false;
                _power = 0f;
                GameAudio.Loop("opladen", 0f, 1f, true);
                EscUsedFrame = UnityEngine.Time.frameCount;
            } else if (_charging) {
                float previous = _power;
                // The charge gains 50 a second, so it fills from 0 to 100 in 2 seconds and caps
                // there.
                _power = UnityEngine.Mathf.Min(100f,
                    _power + dt * 100f / 2f);

                // The held shot glows at the barrel once it charges, the glow brightening as it fills. Transient
                // sprites straight onto the field.
                TankState chargeTank = _match.Tanks[_localTank];
                Vector2 barrel = _tankViews[_localTank].Muzzle(_localAim);
                // Unscaled time keeps the glow rate at one every 0.08 s whatever the game speed
                // knob is set to.
                if (UnityEngine.Time.unscaledTime >= _nextGlow) {
                    _nextGlow = UnityEngine.Time.unscaledTime + 0.08f;
                    _effects.ChargeGlow(barrel, 4f + _power * 0.08f,
                        new Color(1f, 0.75f, 0.3f, 0.15f + _power * 0.005f), 0.12f);
                }

                // Reaching the top flashes once: a cue, not a spam.
                if (previous < 100f && _power >= 100f && chargeTank.Alive) {
                    _effects.Flash(barrel, 18f, new Color(1f, 1f, 1f, 0.9f), 0.2f);
                }
            }

            // Fire on the button's release, or at the top. Practice with easy aim keeps the charge instead of
            // firing.
            bool released = _padCharging ? !PadInput.Held(PadAction.Fire) :
                KeyBindings.Released(KeyBindings.Action.Fire);
            // Reaching 100 fires even while the button is still held.
            if (_charging && (released || _power >= 100f)) {
                _charging = false;
                if (PracticeShot && EasyAim) {
                    // Practice keeps the rounded power and the turn instead of sending a shot.
                    _practicePower = UnityEngine.Mathf.RoundToInt(_power);
                    _practiceTurn = _match.TurnNumber;
                    _power = 0f;
                    GameAudio.Loop("opladen", 0f, 1f, true);
                } else {
                    _fireRequested = UnityEngine.Mathf.RoundToInt(_power);
                }
            }
        }

        /// <summary>Whether the local player may pick this ability now: once a turn, teleport while aiming, the
        /// others after the shot, only teleport in mayhem, never in autoplay, and not while another ability
        /// request is pending.</summary>
        private bool CanUseAbility(AbilityKind kind) {
            if (_localTank < 0 || !_match.IsTurnOf(_localTank) || _autoplay) return false;
            TankState me = _match.Tanks[_localTank];
            // A free crate teleport lifts the once-per-match limit on teleport, but the
            // once-per-turn limit still applies.
            return me.Alive && !me.UsedAbilityThisTurn && (!me.HasUsed(kind) || FreeTeleport(me, kind)) && !_abilityRequest.HasValue
                && (!Mayhem || kind == AbilityKind.Teleport)
                && (kind == AbilityKind.Teleport ? _match.Phase == MatchPhase.Aiming : AfterMyShot);
        }

        // A crate's teleports stay usable while its turns last, even after the tank's own was spent.
        private static bool FreeTeleport(TankState me, AbilityKind kind)
            => kind == AbilityKind.Teleport && me.CrateTeleportTurns > 0;

        // Teleport opens the spot picker, and pressing it again cancels the picker; the other abilities are
        // requested at once.
        private void ChooseAbility(AbilityKind kind) {
            if (kind == AbilityKind.Teleport && _teleportPicking) {
                _teleportPicking = false; // a second press cancels the picker
                return;
            }

            if (!CanUseAbility(kind)) return;
            if (kind == AbilityKind.Teleport) {
                _teleportPicking = true; // the spot is picked next
                _charging = false;
                _power = 0f;
                return;
            }

            // Abilities other than teleport carry no target, so the coordinates are sent as 0, 0.
            _abilityRequest = MatchInput.Ability(0, _localTank, kind, 0, 0); // requested now
        }

        private Vector2Int? MouseWorld(Pointer mouse) {
            if (mouse == null) return null;
            Vector3 world = _camera.ScreenToWorldPoint(mouse.position.ReadValue());
            // The world position is rounded to whole units, the grid TeleportSpot takes.
            return new Vector2Int(UnityEngine.Mathf.RoundToInt(world.x), UnityEngine.Mathf.RoundToInt(world.y));
        }

        // The spot picker: a press over a legal destination moves, a miss keeps the mode. On a touchscreen a
        // first press surfaces the destination and a second press near the same spot moves.
        private void ReadTeleportClick(Pointer mouse) {
            // Picking stops as soon as the ability is no longer allowed, for example when the turn
            // ends mid-pick.
            if (!CanUseAbility(AbilityKind.Teleport)) { _teleportPicking = false; return; } // turn slipped away
            if (mouse == null || !mouse.press.wasPressedThisFrame || MouseOverHud(mouse)) return;

            Vector2Int? aim = MouseWorld(mouse);
            if (TouchControls.On && aim.HasValue) {
                // 1296 is 36 squared, so a second tap within 36 units confirms the surfaced spot.
                if (_touchTeleport.HasValue && (aim.Value - _touchTeleport.Value).sqrMagnitude <= 1296) {
                    aim = _touchTeleport; // a tap over the surfaced destination confirms it
                } else {
                    // Only a legal tap becomes the surfaced destination. An illegal one leaves the
                    // earlier choice in place.
                    if (_match.TeleportSpot(aim.Value.x, aim.Value.y, _match.Tanks[_localTank]).HasValue) {
                        _touchTeleport = aim; // a new legal tap: surface the destination, move on a second tap
                    }
                    return;
                }
            }
            // A press on an illegal spot keeps the picker open for another try.
            if (!aim.HasValue || !_match.TeleportSpot(aim.Value.x, aim.Value.y, _match.Tanks[_localTank]).HasValue) return;

            _touchTeleport = null;
            _abilityRequest = MatchInput.Ability(0, _localTank, AbilityKind.Teleport, aim.Value.x, aim.Value.y);
            _teleportPicking = false;
        }

        // Camera-rendered world to the GUI's screen coordinates inside the safe area.
        private Vector3 GuiScreenPoint(Vector3 world) {
            Vector3 pixel = _camera.WorldToScreenPoint(world);
            Rect safe = NeonGui.SafePixels;
            // The safe-area origin is subtracted on x and added on y, so the point lands in the
            // coordinates the GUI draws in.
            pixel.x -= safe.x;
            pixel.y += safe.y;
            return pixel;
        }

        // True while the pointer rests over the HUD, which the spot picker must not target.
        private bool MouseOverHud(Pointer mouse) => OverHudAt(mouse.position.ReadValue());
    }
}
