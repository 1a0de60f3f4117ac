/*
 * Each frame, Update turns scaled frame time into whole simulation ticks, with caps for speed-ups,
 * skip-to-end and network catch-up, then renders the tanks with culling and interpolation and
 * updates every presentation subsystem. StepOnce builds one tick's input list from replay data,
 * queued extras, the local player's controls and bots, hands it to the network layer when online,
 * steps the match, and reacts to wind and turn changes. Impact feeds the hit-stop timer that
 * Update counts down. ClassEffect and UpdateClassLoops drive class visuals, and _shieldShotTanks
 * links a shield-shot event to its ongoing loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using TankTyrant.Localization;
using TankTyrant.Meta;
using TankTyrant.Pad;
using TankTyrant.Sim.Ballistics;
using TankTyrant.Sim.Match;
using TankTyrant.Sim.Terrain;
using TankTyrant.Sim.Tanks;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// Drives a match: steps the simulation at a fixed 60 Hz, gathers the inputs for each
    /// tick and mirrors the match state into the views.
    /// </summary>
    public sealed partial class MatchController : MonoBehaviour
    {
        public bool FreeToStop => HotSeat != null || Practice;
        /// <summary>
        /// Pausing is only possible offline, outside hot seat, replays and attract mode, and in the
        /// foreground.
        /// </summary>
        public bool CanPause => !Online && HotSeat == null && !Replay && !Attract && !InBackground;
        public bool PausedByKey { get; set; }
        public bool MenuOpen { get; set; }
        /// <summary>
        /// Because CanPause is part of this, a leftover PausedByKey or MenuOpen has no effect once
        /// pausing becomes disallowed.
        /// </summary>
        public bool Paused => CanPause && (PausedByKey || MenuOpen);

        private void Update()
        {
            if (_match == null)
                return;
            if (InBackground)
            {
                // In the background, step only for a short time budget each frame.
                BackgroundClock.Restart();
                // The step budget is 40 ms while skipping to the end and 2 ms otherwise, measured
                // fresh each frame. Whatever is not reached waits for the next frame.
                while (_match.Phase != MatchPhase.Finished &&
                       BackgroundClock.Elapsed.TotalMilliseconds <
                       (_skipToEnd ? 40 : 2))
                {
                    // Stepping stops as soon as the network layer cannot provide the next tick;
                    // the rest of the budget is simply unused.
                    if (_net != null && !_net.CanStep(_match))
                        break;
                    StepBackground();
                }
                // In the background nothing is rendered. The finish report is handled here instead
                // of through the timed Finished callback at the end of the foreground path.
                ReportFinished();
                return;
            }
            if (CanPause && !InputBlocked && KeyBindings.Pressed(KeyBindings.Action.Pause))
                PausedByKey = !PausedByKey;
            if (Paused)
            {
                // While paused, the camera still responds. Time, terrain animation, the simulation
                // and every view update are frozen.
                ReadCameraControls();
                return;
            }
            var frame = Time.deltaTime;
            // _time is scaled game time. It drives terrain animation and tank rendering and stops
            // advancing while paused.
            _time += frame;
            _terrain?.SetTime(_time);
            if (!Attract && _match.Phase == MatchPhase.Aiming)
                GraphicsQuality.Check(Time.unscaledDeltaTime);

            ReadDevKeys();
            ReadCameraControls();
            TurnChime();
            TickChatter();
            _intro?.Update(Time.unscaledDeltaTime, InputBlocked);
            // While the intro holds the match, local controls are ignored and the accumulator is
            // not fed, so no ticks run.
            var holding = _intro != null && _intro.HoldsMatch;
            if (!_autoplay && !Replay && !holding)
                ReadLocalControls(frame);

            // Hit stop: the world stands still for a fraction of a second before play
            // continues.
            if (_hitStop > 0f && !Attract && !_effects.Quiet && (_net == null || _net.Behind(_match) <= 6))
            {
                // Hit stop counts down in unscaled time, so its length does not depend on Speed or
                // ReplayRate. The accumulator does not grow meanwhile. A network backlog of more
                // than 6 ticks skips hit stop so catch-up is not delayed.
                _hitStop -= Time.unscaledDeltaTime;
            }
            else
            {
                // Leftover hit stop is dropped when the condition fails, for example in quiet mode
                // or while catching up. It is kept while the intro holds.
                if (!holding)
                    _hitStop = 0f;
                if (!holding)
                    _accumulator += frame * Speed * ReplayRate;
            }
            if (_intro != null && !_intro.Active)
                _intro = null;
            Lap(null);
            int steps = 0;
            // Per-frame cap on ticks: for example, Speed 2 allows 12 steps in one frame.
            int maxSteps = 6 * Speed;
            if (_skipToEnd && _net == null)
            {
                // Offline skip-to-end loads a large backlog and raises the cap to 4000, so the
                // match can finish within a few frames.
                _accumulator = 66.66667f;
                maxSteps = 4000;
            }
            else if (_net != null && _net.Behind(_match) > 20)
                maxSteps = Mathf.Min(_net.Behind(_match), 900);
            // The loop runs while a whole tick is accumulated. It also runs while the network is
            // more than 6 ticks behind, even with no accumulated time.
            while ((_accumulator >= TickSeconds || (_net != null && _net.Behind(_match) > 6)) &&
                   steps < maxSteps && _match.Phase != MatchPhase.Finished)
            {
                if (_net != null && !_net.CanStep(_match))
                {
                    // Records when stepping first became blocked. A successful step resets it to
                    // -1.
                    if (_waitingSince < 0f)
                        _waitingSince = Time.unscaledTime;
                    // Clamped to one tick so the time spent waiting for input does not turn into a
                    // burst of steps when the input arrives.
                    _accumulator = Mathf.Min(_accumulator, TickSeconds);
                    break;
                }
                // Effects are silenced during heavy catch-up (more than 30 ticks behind) or
                // offline skipping, and re-enabled after every step. Impact also checks this flag.
                _effects.Quiet = (_net != null && _net.Behind(_match) > 30) ||
                                 (_skipToEnd && _net == null);
                StepOnce();
                _effects.Quiet = false;
                _waitingSince = -1f;
                // Max keeps the accumulator at zero or above when a step was forced by network lag
                // with less than a tick accumulated.
                _accumulator = Mathf.Max(0f, _accumulator - TickSeconds);
                steps++;
            }
            // The step cap was reached: drop the backlog rather than carry it forward.
            if (steps == maxSteps)
                _accumulator = 0f;
            Lap("sim+bots");

            // Fraction of the next tick already accumulated, used to interpolate positions.
            var alpha = _accumulator / TickSeconds;
            // A null rectangle disables culling, so every tank view is rendered in full.
            var land = CullRect();
            var far = land.HasValue && FarView();
            for (int i = 0; i < _tankViews.Count; i++)
            {
                var ts = _match.Tanks[i];
                var was = false;
                var began = 0L;
                if (land.HasValue)
                {
                    var spot = _tankViews[i].Position;
                    // The local tank is never culled or drawn as an impostor.
                    if (i != _localTank)
                    {
                        if (!land.Value.Contains(new Vector2(spot.x, spot.y)))
                        {
                            _tankViews[i].RenderCulled(alpha, false);
                            continue;
                        }
                        // In far view, or when this view was culled and MayUncull refuses, a cheap
                        // impostor is drawn instead of the full tank.
                        if (far || (_tankViews[i].Culled && !MayUncull()))
                        {
                            _tankViews[i].RenderImpostor(ts, alpha);
                            continue;
                        }
                    }
                    // Restoring a culled view is timed from this timestamp and reported to
                    // NoteUncull after it renders.
                    was = _tankViews[i].Culled;
                    if (was)
                        began = Stopwatch.GetTimestamp();
                    _tankViews[i].Uncull();
                }
                // The living local tank shows _localAim, which the simulation may not have applied
                // yet, so aiming responds at once.
                var aim = i == _localTank && ts.Alive ? _localAim : ShownAim(i, ts);
                try
                {
                    // The turn highlight uses IsTurnOf in Mayhem and the single active tank
                    // otherwise.
                    _tankViews[i].Render(ts, alpha, aim, Mayhem ? _match.IsTurnOf(i) : i == _match.ActiveTank, _time);
                }
                catch (Exception e)
                {
                    // A failing render is logged only the first time per tank index; later
                    // failures are swallowed and the other tanks still render.
                    if (_renderFailed.Add(i))
                        UnityEngine.Debug.LogException(e);
                }
                if (was)
                    NoteUncull(_tankViews[i], began);
            }
            Lap("tanks");
            CountdownBeeps();
            if (TallField)
                MegaFrameStats();
            UpdateAimGuide();
            UpdateAimArc();
            UpdateBullets();
            UpdateShotRecording();
            // Abilities are synced to the match state before being advanced by scaled frame time.
            _abilities.Sync(_match);
            _abilities.Update(_match, frame * Speed * ReplayRate);
            UpdateTeleportGhost();
            UpdateCrates();
            PlayChoirs();
            UpdateLoops(frame);
            Lap("aim/shells/crates");
            _terrain.Refresh();
            // Props are told which ground areas changed in this refresh.
            _themedProps?.GroundChanged(_terrain.ChangedAreas);
            Lap("terrain");
            _effects.Update(frame * Speed * ReplayRate);
            _shotFx?.Update(frame * Speed * ReplayRate);
            UpdateClassLoops();
            Lap("effects");
            _juice?.UpdateTanks(_match.Tanks, _tankViews, _time, _effects);
            _juice?.Update(frame * Speed * ReplayRate);
            // Horizontal wind component scaled down: strength 40 at 0° gives 2, at 90° gives 0,
            // and at 180° gives -2.
            var wind = _match.WindStrength *
                       Mathf.Cos(_match.WindDirection.Degrees * Mathf.Deg2Rad) /
                       20f;
            _damage?.Update(_match.Tanks, _tankViews, wind, _time, frame * Speed * ReplayRate);
            Lap("juice/damage");
            _classFx?.Update(frame * Speed * ReplayRate);
            UpdateSigns();
            _zones.Render(_match.Zones, _time);
            UpdateWater();
            Lap("fx/signs/water");
            UpdateCamera(frame);
            Lap("camera/backdrop/props");
            UpdateReplayEnd();
            if (_match.Phase == MatchPhase.Finished)
            {
                // Counted in scaled frame time only while the match is finished.
                _finishedTimer += frame;
                if (_finishedTimer > 1.5f && Finished != null && !Replay)
                {
                    // Finished is cleared before it is invoked, so the report fires once even if
                    // later frames pass this point again. It never fires in replays.
                    var report = Finished;
                    Finished = null;
                    report(_match, _localTank);
                }
            }
        }

        private void FollowHotSeat()
        {
            // This only acts during aiming, in hot seat, when the active tank belongs to a
            // hot-seat player.
            if (HotSeat == null || _match.Phase != MatchPhase.Aiming ||
                !HotSeat.Contains(_match.ActiveTank))
                return;
            if (!_match.IsTurnOf(_localTank))
            {
                // The local tank switches to the player whose turn it is. Per-turn control state
                // is reset so the previous player's aim, charge, power and pending fire do not
                // carry over. -1 marks "none".
                _localTank = _match.ActiveTank;
                _localAim = _match.Tanks[_localTank].AimDegrees;
                _lastAim = -1;
                _shotAim = -1;
                _shot = ShotKind.Shot1;
                _charging = false;
                _power = 0f;
                _fireRequested = -1;
                _aimSentThisTurn = false;
                _sentMove = 0;
            }
            if (_handoverTurn != _match.TurnNumber)
            {
                // The handover is noted once per turn, with the game time and the name of the tank
                // now controlled.
                _handoverTurn = _match.TurnNumber;
                _handoverAt = _time;
                _handoverName = TankName(_match.Tanks[_localTank]);
            }
        }

        /// <summary>One tick: gather controls, advance the match, mirror state into the views.</summary>
        private void StepOnce()
        {
            // _inputs is reused every tick. It is cleared first so the previous tick's inputs are
            // never stepped again.
            _inputs.Clear();
            // Runs before controls are read, so this tick's inputs go to the tank whose turn it
            // is.
            FollowHotSeat();
            var tick = _match.Tick;
            var serverInput = false;
            if (Replay)
            {
                // Replays feed the recorded inputs for this tick.
                if (_replayInputs.TryGetValue(tick, out var prepared))
                    _inputs.AddRange(prepared);
            }
            else
            {
                // Local controls count offline, or online when the network layer reports a human
                // playing this tank and the tick is live.
                var counted = _net == null || _net.HumanPlays(_localTank, tick) && _net.Live(tick);
                serverInput = _net != null && _net.ClockAt(_match) == _net.Me;
                _net?.BeforeStep(tick);
                // Queued extra inputs are stamped with this tick and the local tank.
                foreach (var extra in _extraInputs)
                {
                    var e = extra;
                    e.Tick = tick;
                    e.Tank = _localTank;
                    _inputs.Add(e);
                }
                _extraInputs.Clear();
                // The local-input scan further down starts here, so queued extras do not count as
                // the player giving input.
                var offered = _inputs.Count;
                if (_match.Phase == MatchPhase.Aiming && _match.IsTurnOf(_localTank) && !_autoplay && counted)
                {
                    PilotAiming(tick);
                    // On a mega field online, aim updates are sent at most four times a second.
                    var aimDue = !Mega || _net == null || _fireRequested >= 0 ||
                                 Time.unscaledTime >= _nextAimSendAt;
                    // With a server clock, the first aim of the turn is sent when it differs from
                    // the simulated aim. Later sends compare against the last sent value, which
                    // the simulation may not have applied yet. Otherwise the simulated aim is the
                    // reference. Every send also requires aimDue.
                    if ((_net != null && _net.ServerClock
                            ? (!_aimSentThisTurn
                                ? _match.Tanks[_localTank].AimDegrees != _localAim
                                : _localAim != _lastSentAim)
                            : _match.Tanks[_localTank].AimDegrees != _localAim) && aimDue)
                    {
                        _inputs.Add(MatchInput.Aim(tick, _localTank, _localAim));
                        _aimSentThisTurn = true;
                        _lastSentAim = _localAim;
                        _nextAimSendAt = Time.unscaledTime + 0.25f;
                    }
                    // Move input is sent only when the pressed direction changes. Resetting
                    // _sentMove to 0 on fire, skip or a turn change makes a still-held key resend.
                    var move = MoveKey();
                    if (move != _sentMove)
                    {
                        _inputs.Add(MatchInput.Move(tick, _localTank, move));
                        _sentMove = move;
                    }
                    if (_itemRequest != null)
                    {
                        var i = _itemRequest.Value;
                        i.Tick = tick;
                        _inputs.Add(i);
                        _itemRequest = null;
                    }
                    if (_abilityRequest != null)
                    {
                        var r = _abilityRequest.Value;
                        r.Tick = tick;
                        _inputs.Add(r);
                        _abilityRequest = null;
                    }
                    // Charge changes are held back while a fire is pending, because firing resets
                    // _sentCharging itself.
                    if (_charging != _sentCharging && _fireRequested < 0)
                    {
                        _inputs.Add(MatchInput.Charge(tick, _localTank, _charging));
                        _sentCharging = _charging;
                    }
                    // Skip wins over fire in the same tick. A pending fire request stays for a
                    // later tick.
                    if (_skipRequested)
                    {
                        _inputs.Add(new MatchInput
                        {
                            Tick = tick, Tank = _localTank, Kind = InputKind.Pass, Value = 1
                        });
                        _skipRequested = false;
                        _sentMove = 0;
                    }
                    else if (_fireRequested >= 0)
                    {
                        _inputs.Add(MatchInput.Fire(tick, _localTank, _fireRequested, _shot));
                        // Shot recording starts with the same aim and power that go into the fire
                        // input.
                        StartRecordingShot(_localTank, _localAim, _fireRequested);
                        _sentMove = 0;
                        _lastPower = _fireRequested;
                        _shotAim = _localAim;
                        _fireRequested = -1;
                        _sentCharging = false;
                    }
                }
                // After the shot the active player may still move, use items and abilities,
                // or pass the turn.
                if (!_autoplay && counted && (_match.Phase == MatchPhase.Flying ||
                    _match.Phase == MatchPhase.Settling) && _match.IsTurnOf(_localTank))
                {
                    PilotAfterShot(tick);
                    var move = MoveKey();
                    if (move != _sentMove)
                    {
                        _inputs.Add(MatchInput.Move(tick, _localTank, move));
                        _sentMove = move;
                    }
                    if (_itemRequest != null)
                    {
                        var i = _itemRequest.Value;
                        i.Tick = tick;
                        _inputs.Add(i);
                        _itemRequest = null;
                    }
                    if (_abilityRequest != null)
                    {
                        var r = _abilityRequest.Value;
                        r.Tick = tick;
                        _inputs.Add(r);
                        _abilityRequest = null;
                    }
                    if (_passRequested)
                    {
                        _inputs.Add(MatchInput.Pass(tick, _localTank));
                        _passRequested = false;
                    }
                }

                // LocalGaveInput latches once any input added from this tick's controls belongs to
                // the local tank.
                if (!_autoplay && !LocalGaveInput)
                {
                    for (int k = offered; k < _inputs.Count; k++)
                    {
                        if (_inputs[k].Tank == _localTank)
                        {
                            LocalGaveInput = true;
                            break;
                        }
                    }
                }
                SubLap(-1);
                // Bot inputs are produced offline, or by the host for live ticks.
                if (_net == null || (_net.IsHost(tick) && _net.Live(tick)))
                    CollectBotInputs();
                SubLap(3);
                if (_net != null)
                {
                    // _made keeps every input made this tick for AfterStep. With a server clock,
                    // the list is emptied, so the step uses only what AddArrived supplies.
                    _made.Clear();
                    _made.AddRange(_inputs);
                    if (_net.ServerClock)
                        _inputs.Clear();
                }
                _net?.AddArrived(tick, _inputs);
            }
            var turnBefore = _match.TurnNumber;
            // Recording happens before the step, with the final input list for this tick.
            Record(tick);
            SubLap(-1);

            _match.Step(_inputs);
            SubLap(0);
            NoteKills(tick);
            // Handlers see the events produced by this step only.
            if (SimEvent != null)
                foreach (var e in _match.Events)
                    SimEvent(e);
            if (_net != null)
            {
                _net.AfterStep(_match, tick, _made, serverInput);
                // The hash is computed only when the turn changed during this step and the tick is
                // live.
                if (_match.TurnNumber != turnBefore && _net.Live(tick))
                {
                    // On a turn change, report the state hash so peers can detect a desync.
                    var hash = _match.ComputeHash();
                    OnlineHub.SendHash(_match.TurnNumber, hash);
                    GameApp.NoteAutoHash(_match.TurnNumber, hash, tick);
                }
            }

            // Wind with no visible sign is an unfair surprise
            if (_match.WindStrength != _lastWindStrength || _match.WindDirection.Steps != _lastWindSteps)
            {
                // A negative last strength means no wind has been seen yet. The first reading only
                // sets the baseline, without a sound or a timestamp.
                if (_lastWindStrength >= 0)
                {
                    _windChangedAt = Time.unscaledTime;
                    if (!Attract && !InBackground && !Mayhem)
                        GameAudio.Play("wind", 0.7f);
                }
                _lastWindStrength = _match.WindStrength;
                _lastWindSteps = _match.WindDirection.Steps;
            }
            if (_match.TurnNumber != turnBefore)
            {
                // Requests made near the end of a turn are dropped so they cannot be applied in
                // the next turn.
                _pendingItem = -1;
                _itemRequest = null;
                _abilityRequest = null;
                _teleportPicking = false;
                _passRequested = false;
                _skipRequested = false;
                _aimSentThisTurn = false;
                _sentMove = 0;
            }
            // Everything below is visual, so it is skipped in the background.
            if (InBackground)
                return;
            for (int i = 0; i < _tankViews.Count; i++)
                _tankViews[i].AfterTick(_match.Tanks[i]);
            SubLap(1);
            HandleEvents();
            SubLap(2);
            // Simple trail dots while no attack art is available.
            if (!AttackArtReady && _match.Projectiles.Count > 0)
            {
                // The counter advances only on ticks with projectiles, so dots are dropped every
                // second such tick.
                if (++_trailCounter % 2 == 0)
                    foreach (var p in _match.Projectiles)
                        _effects.TrailDot(FixConvert.ToVector2(p.Position));
            }

            if (_kitFx != null)
            {
                var delta = TickSeconds;
                // Fragment ids are gathered first so the kit effects know which shells are
                // fragments before any shell positions are reported.
                _fragmentIds.Clear();
                foreach (var p in _match.Projectiles)
                    if (p.Fragment)
                        _fragmentIds.Add(p.Id);
                _kitFx.NoteFragments(_fragmentIds);
                for (int i = 0; i < _match.Projectiles.Count; i++)
                {
                    var p = _match.Projectiles[i];
                    _kitFx.ShellAt(i, KitOf(p.OwnerTank), FixConvert.ToVector2(p.Position),
                        FixConvert.ToVector2(p.Velocity), delta, p.Id);
                }
                _kitFx.EndFrame(_match.Projectiles.Count, delta);
            }

            // Style trails are drawn on even simulation ticks, only for projectiles whose pilot
            // trail resolves to art.
            if (_match.Projectiles.Count > 0 && _match.Tick % 2 == 0)
            {
                foreach (var p in _match.Projectiles)
                {
                    var tfx = ShotFxArt.Trail(PilotOf(p.OwnerTank)?.Trail);
                    if (tfx != null)
                        _shotFx.TrailAt(tfx, FixConvert.ToVector2(p.Position), FixConvert.ToVector2(p.Velocity),
                            ClassColors.Of(_match.Tanks[p.OwnerTank].Definition.Id));
                }
            }

        }

        private void Impact(float seconds, float punch)
        {
            // No hit stop or zoom punch in attract mode, quiet mode, or when more than 6 ticks
            // behind online.
            if (Attract || _effects.Quiet || (_net != null && _net.Behind(_match) > 6))
                return;
            // With reduced shake, a 0.2 s impact becomes 0.1 s and the zoom punch is skipped.
            if (GameSettings.ReduceShake)
                seconds *= 0.5f;
            // Max keeps a shorter impact from cutting a longer hit stop already running.
            _hitStop = Mathf.Max(_hitStop, seconds);
            if (!GameSettings.ReduceShake && punch < 1f && _camera != null)
                _camera.orthographicSize *= punch;
        }

        /// <summary>Where a tank's marks follow it; null for a missing or destroyed tank.</summary>
        private Vector2? TankSpot(int index)
        {
            if (index < 0 || index >= _tankViews.Count || index >= _match.Tanks.Count ||
                !_match.Tanks[index].Alive)
                return null;
            // The mark point sits 12 units above the view's position.
            return (Vector2)_tankViews[index].Position + new Vector2(0f, 12f);
        }

        private void ClassEffect(MatchEvent e)
        {
            if (_classFx == null) return;
            var at = FixConvert.ToVector2(e.Point);
            int subject = e.Tank;
            float s = 24f; // the unit every class field's render sizes are phrased against
            var tankSpot = TankSpot(subject) ?? at;
            // The event's Amount carries the effect kind. Value scales the size for quakes and
            // craters and picks the paralysis delay label.
            switch ((ClassFxKind)e.Amount)
            {
                case ClassFxKind.Earthquake:
                    _classFx.Play("quake_aardschok", at, 2f * e.Value, 9);
                    break;
                case ClassFxKind.Paralyzed:
                    _classFx.Play("volt_paralyze_hit", tankSpot, 1.6f * s, MegaNoLabels);
                    // A Value of 80 or less shows the 80 label; anything higher shows the 120
                    // label.
                    _classFx.Play(e.Value <= 80 ? "volt_delay_80" : "volt_delay_120",
                        tankSpot + new Vector2(0f, s * 1.4f), 1.8f * s, 170);
                    break;
                case ClassFxKind.PoisonTick:
                    _classFx.Play("venom_poison_tick", tankSpot, 1.4f * s, MegaNoLabels);
                    break;
                case ClassFxKind.ShieldShot:
                    // An orb that starts at the blast point and then follows the shielded tank.
                    _shieldShotTanks.Add(subject);
                    // The orb's target is a callback, so it keeps tracking the tank's current
                    // position.
                    _classFx.Orb(at, () => TankSpot(subject), 1.7f * s);
                    break;
                case ClassFxKind.TopGuard:
                    _classFx.Play("bastion_top_guard", tankSpot + new Vector2(0f, s * 0.5f), 1.4f * s, MegaNoLabels);
                    break;
                case ClassFxKind.BurrowCrater:
                    // Bigger when more ground moved.
                    _classFx.Play("burrow_crater_burst", at, 2f * e.Value, 9);
                    break;
                case ClassFxKind.Undermine:
                    _classFx.Play("burrow_undermine", at, 2.5f * e.Value, 9);
                    break;
                case ClassFxKind.ImpactCrater:
                    _classFx.Play("burrow_impact_crater", at, 2.4f * e.Value, 9);
                    break;
                case ClassFxKind.MedicSelfHeal:
                    _classFx.Play("medic_self_heal", tankSpot,  1.6f * s, MegaNoLabels);
                    break;
                case ClassFxKind.BowlBonus:
                    _classFx.Play("barrage_crater_bonus", at, s, MegaNoLabels);
                    break;
            }
        }

        /// <summary>The loops that last exactly as long as the condition behind them — a
        /// paralysed tank, a venom-stung tank, the sudden-death field lying in water, a
        /// raised shield on a shield shot's firing tank — rebuild one zone each from the
        /// match domain's state every frame, so they end the instant the state does.</summary>
        private void UpdateClassLoops()
        {
            if (_classFx == null) return;
            if (_match.SuddenDeath && !Mayhem && Liquid(out var taint))
            {
                // Foam and bubble loops are only built when the water view is not using its
                // shader.
                if (_waterView?.UsesShader != true)
                {
                    float extent = _match.Terrain.Width / 2f;
                    // rowPitch works out to 57.6. With a terrain width of 400, extent is 200 and
                    // foam rows sit at x = 0, 57.6, 115.2 and 172.8.
                    float rowPitch = 7.2000003f * 512f / 64f;
                    var rowTint = taint
                        ? (Color)new Color32(255, 176, 96, 255)
                        : Color.white;
                    for (int row = 0; row * rowPitch < extent; row++)
                    {
                        float x = row * rowPitch;
                        _classFx.Loop($"foam{row}", "water_foam",
                            () => new Vector2(x, WaterSurface),
                            rowPitch, rowTint, 1f, 31, 0f);
                    }
                    float streamPitch = 3 * 48f;
                    // Streams are 144 apart and centred at 72, 216 and so on. With an extent of
                    // 200, only one stream at 72 fits.
                    for (int stream = 0; stream * streamPitch + streamPitch / 2f < extent; stream++)
                    {
                        // x is declared inside the loop, so each lambda captures its own position.
                        // WaterSurface is read on every call, so the loops follow the current
                        // water level.
                        float x = stream * streamPitch + streamPitch / 2f;
                        _classFx.Loop($"bubbles{stream}", "water_bubbles",
                            () => new Vector2(x, WaterSurface),
                            24f, rowTint, 1f, 30, stream * 0.37f);
                    }
                }
            }
            const float s = 24f;
            foreach (var ts in _match.Tanks)
            {
                if (!ts.Alive)
                    continue;
                int index = ts.Index;
                if (ts.Effects.Exists(e => e.Kind == StatusKind.Paralyzed))
                    _classFx.Loop($"par{index}", "volt_paralyzed_loop",
                        () => TankSpot(index), 1.4f * s, 1f, MegaNoLabels);
                int poi = ts.Effects.FindIndex(e => e.Kind == StatusKind.Poison);
                if (poi >= 0)
                    _classFx.Loop($"poi{index}", "venom_poison_loop",
                        () => TankSpot(index), 1.4f * s,
                        0.5f + 0.1f * ts.Effects[poi].TurnsLeft, MegaNoLabels);
                if (_shieldShotTanks.Contains(index))
                {
                    // The loop continues only while the tank has shield HP and a Dome effect.
                    // Otherwise the tank is dropped from the set, and no shield loop is rebuilt
                    // for it.
                    if (ts.ShieldHp > 0 && ts.Effects.Exists(e => e.Kind == StatusKind.Dome))
                        _classFx.Loop($"shs{index}", "bastion_shield_loop",
                            () => TankSpot(index) == null ? null : (Vector2?)_tankViews[index].HullCenter,
                            ShellScale * s * _tankViews[index].RankScale, 1f, MegaNoLabels);
                    else
                        _shieldShotTanks.Remove(index);
                }
            }
        }
    }
}
