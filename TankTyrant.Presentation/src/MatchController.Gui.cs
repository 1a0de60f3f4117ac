using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Meta;
using TankTyrant.Localization;
using TankTyrant.Sim;
using TankTyrant.Sim.Ballistics;
using TankTyrant.Sim.Match;
using TankTyrant.Sim.Terrain;
using UnityEngine;

namespace TankTyrant.Presentation.Game;

/// <summary>Drives the match simulation and renders sprites plus terrain mesh.</summary>
public sealed partial class MatchController : MonoBehaviour
{
    // Camera: free-look pan, delayed tracking during flight.
    private void UpdateCamera(float dt)
    {
        // An intro fly-over overrides every other target and cuts straight to its framing instead
        // of easing there.
        if (_intro != null && _intro.CameraAt(out var introPos, out var introZoom))
        {
            _cameraTarget = introPos;
            _directCamera = true;
            _introZoom = introZoom;
        }
        else
        {
            // A negative value means no intro zoom, so the normal zoom rules apply below.
            _introZoom = -1f;
        }
        // Free-look releases at the start of the next (possibly slow) turn — after the
        // shot's replay has stood back, not the instant its projectiles settle.
        if (_freeLook && !_mayhemFreeCam && !_shotsHold && (Mayhem ? MayhemCallsCamera() : _match.Projectiles.Count > 0 || _match.TurnNumber != _freeLookTurn))
        {
            _freeLook = false;
        }
        if (Spectating && _specMode == 1)
        {
            // Start free-look from where the camera already is, so switching spectator mode does
            // not jump the view.
            if (!_freeLook) _cameraTarget = _camera.transform.position;
            _freeLook = true;
            _freeLookTurn = _match.TurnNumber;
        }
        if (_shotsFocus >= 0)
        {
            _cameraTarget = _tankViews[_shotsFocus].Position + new Vector3(0f, 6f, 0f);
        }
        else if (!_freeLook)
        {
            if (_time < _deathFocusUntil && _deathFocus >= 0 && _match.Projectiles.Count > 0)
            {
                _deathFocusUntil = -1f;   // the projectile arrived: pan back to the fight now
                // The projectile has arrived, so the death focus is dropped and the camera follows
                // the shot again.
                _cameraTarget = Mayhem ? MayhemCameraTarget() ?? _cameraTarget : new Vector3(FixConvert.ToVector2(_match.Projectiles[0].Position).x, FixConvert.ToVector2(_match.Projectiles[0].Position).y);
            }
            else if (_time < _deathFocusUntil && _deathFocus >= 0)
            {
                var dead = _tankViews[_deathFocus].Position;
                var ghost = _tankViews[_deathFocus].Ghost;
                // A ghost is followed, but never more than 60 units above the wreck, so the wreck
                // stays in frame.
                _cameraTarget = ghost is { } g ? new Vector3(g.x, Mathf.Min(g.y, dead.y + 60f), 0f) : dead + new Vector3(0f, 20f, 0f);
            }
            else if (Mayhem)
                _cameraTarget = MayhemCameraTarget() ?? _cameraTarget;
            else if (_match.Projectiles.Count > 0)
                _cameraTarget = FixConvert.ToVector2(_match.Projectiles[0].Position);
            else if (_match.Phase == MatchPhase.Aiming && _match.ActiveTank >= 0)
                _cameraTarget = _tankViews[_match.ActiveTank].Position + new Vector3(0f, AimLookAbove(), 0f);
        }
        // Spectating follows the selected tank (aim end while it's taking a shot).
        if (Spectating && _specMode == 2 && !_freeLook && _specTank >= 0 && _specTank < _tankViews.Count)
        {
            _cameraTarget = _tankViews[_specTank].Position + new Vector3(0f, AimLookAbove(), 0f);
        }

        // Zoom changes smoothly: mid-flight shots aren't jarring steps.
        float fit = _map != null && _map.WorldTop > 0 ? MaxZoomOn(_map) : float.MaxValue;
        _zoom = Mathf.Min(_zoom, fit);   // the smaller fit must not wait out the zoom-out easing rate
        // While a death is in focus and nothing is flying, the view closes in to 60% of the normal
        // zoom.
        float wanted = _introZoom > 0 ? _introZoom : _time < _deathFocusUntil && _match.Projectiles.Count == 0 && !_freeLook ? _zoom * 0.6f : _zoom;
        // The flight zoom-out moves toward its target by ImpactHold per second. During the intro
        // it moves back to zero, so the fly-over keeps its own framing.
        _flightOut = Mathf.MoveTowards(_flightOut, _introZoom > 0 ? 0f : FlightZoomOut(), dt * ImpactHold);
        wanted *= 1f + FlightZoomExtra * _flightOut;
        if (ShotsZoom > 0f && _match.Projectiles.Count > 0)
        {
            wanted = ShotsZoom;
        }
        // Slot follow / turn-start cuts snap at once: easing the zoom-out over a second
        // reads as driving backwards.
        _camera.orthographicSize = _directCamera
            ? Mathf.Min(fit, wanted)
            : Mathf.Min(fit, Mathf.Lerp(_camera.orthographicSize, wanted, dt * (wanted < _zoom ? 1.6f : 4f)));
        // Orthographic size is half the view height, so half the width follows from the aspect
        // ratio.
        float halfHeight = _camera.orthographicSize;
        float halfWidth = halfHeight * _camera.aspect;
        // Terrain size is in pixels and the world uses two pixels per unit, the same halving used
        // for water and the ceiling.
        float worldH = _match.Terrain.Height / 2f;
        float worldW = _match.Terrain.Width / 2f;
        float topLimit = _map != null && _map.WorldTop > 0f ? _map.WorldTop : worldH + 60f;
        if (Mega && !_freeLook)
        {
            // Keep the floating island on screen: its bottom rim sits at ceilingPixel.
            topLimit = Mathf.Min(topLimit, _match.CeilingPixel / 2f + halfHeight * 0.45f);
        }
        // This converts the bottom panel's GUI height into world units, so the ground can sit
        // behind it. Example: halfHeight 100, panel 120, screen 1080 at scale 1 gives
        // 2*100*120/1080 ≈ 22 units.
        float bottomPanel = _localTank >= 0 ? 2f * halfHeight * BottomPanelHeight / (Screen.height / NeonGui.Scale) : 0f;
        float minY = halfHeight - 20f - bottomPanel;
        // When the view is wider than the world, both bounds collapse to the middle. Example:
        // worldW 400 and halfWidth 150 allow x from 150 to 250, while halfWidth 300 pins x at 200.
        var target = new Vector3(
            Mathf.Clamp(_cameraTarget.x, Mathf.Min(halfWidth, worldW / 2f), Mathf.Max(worldW - halfWidth, worldW / 2f)),
            Mathf.Clamp(_cameraTarget.y, minY, Mathf.Max(topLimit - halfHeight, minY)),
            -10f);
        if (_freeLook)
        {
            // Free-look stores the clamped target, so panning past an edge does not build up an
            // offset that must be unwound before the view moves back.
            _cameraTarget = new Vector3(target.x, target.y, 0f);
        }
        float loose = _freeLook ? 12f : Replay && _match.Projectiles.Count > 0 ? 9f : 3.5f;
        // Replay snaps and direct cuts jump straight to the target. Otherwise the follow stiffness
        // in `loose` applies per second.
        var camPos = _replaySnap || _directCamera ? target : Vector3.Lerp(_camera.transform.position, target, dt * loose);
        // Both flags last for a single frame and must be raised again on each frame that needs a
        // cut.
        _replaySnap = false;
        _directCamera = false;
        GameAudio.Listen(camPos, halfHeight);   // the AudioListener rides the camera
        // The backdrop's shake is added before it decays below, so this frame still uses its full
        // amount.
        float shakeAmt = (_effects.Shake + (_backdrop?.Shake ?? 0f)) * (GameSettings.ReduceShake ? 0.2f : 1f);
        if (_backdrop != null)
        {
            // Backdrop shake decays by 3 per second and never goes below zero.
            _backdrop.Shake = Mathf.Max(0f, _backdrop.Shake - dt * 3f);
        }
        // No shake while settings are open — it would misframe the overlay.
        if (shakeAmt > 0f && Time.timeScale > 0f)
        {
            // Shake is added after clamping, so it can push the view slightly past the edges.
            camPos += (Vector3)(UnityEngine.Random.insideUnitCircle * shakeAmt);
        }
        _camera.transform.position = camPos;
        _sky?.Follow(_camera);
        if (_themedBackdrop != null || _themedProps != null)
        {
            // Lift is the horizontal part of the wind. Example: strength 40 at 0° gives 40*1/20 =
            // 2, and at 90° it gives 0.
            float lift = _match.WindStrength * Mathf.Cos(_match.WindDirection.Degrees * Mathf.Deg2Rad) / 20f;
            _themedBackdrop?.Follow(_camera, _time, lift, dt);
            // Pad the view by 20% so clouds and birds coming back in times do not pop at
            // the edge when the camera gives way to a flight or a free-look dive.
            float padH = _camera.orthographicSize * 2 * 1.2f, padW = padH * _camera.aspect;
            _themedProps?.Update(_time, dt, lift, new Rect(_camera.transform.position.x - padW / 2f, _camera.transform.position.y - padH / 2f, padW, padH));
        }
        if (_backdrop != null)
        {
            float liftZ = _match.WindStrength * Mathf.Cos(_match.WindDirection.Degrees * Mathf.Deg2Rad) / 20f;
            _backdrop.SetWind(liftZ);
            TankView.WreckWind = liftZ;
            TankView.WreckQuiet = _effects.Quiet || Attract;
            _backdrop.SetTurn(_match.TurnNumber, MayhemRules.WeatherMoodStepTurns(_match.Settings.Mode));
            _backdrop.Follow(_camera, _time);
            _breakables?.Update(dt);
        }
    }

    /// <summary>
    /// Water level is in pixels and is halved into world units, like terrain height.
    /// </summary>
    private float WaterSurface => _match.WaterLevelPixel / 2f;

    private bool HiddenSea => _map != null && _map.Settings.waterType == "clouds" && _map.Settings.waterAlpha <= 0.01f;

    private bool Liquid(out bool lava)
    {
        string type = _map?.Settings.waterType;
        lava = type == "lava";
        return _match.WaterLevelPixel > 0 && type != "clouds" && type != "none";
    }

    /// <summary>Null when there is no liquid or the point is above its surface; otherwise
    /// whether the liquid is lava.</summary>
    private bool? InLiquid(Vector2 at)
    {
        // The surface counts as 3 units higher, so a point skimming the top already counts as in
        // the liquid.
        if (!Liquid(out var lava) || !(at.y <= WaterSurface + 3f)) return null;
        return lava;
    }

    private void UpdateWater()
    {
        float surface = _match.WaterLevelPixel / 2f;
        _waterView?.Update(surface, _time, _backdrop != null ? _backdrop.WindSteady : 0f, _camera);
        if (_backdrop != null)
        {
            _backdrop.WaterY = surface;
        }
    }

    private void OnGUI()
    {
        // The timing laps bracket the whole GUI pass for each event type.
        Lap(null);
        DrawMatchGui();
        Lap("gui " + Event.current.type);
    }

    private void DrawMatchGui()
    {
        // The between-match screen turns the transition into a skip: hold the key to
        // fast-forward every replay and interlude until the crowns go.
        if (_skipToEnd && InBackground && _match != null && _match.Phase != MatchPhase.Finished)
        {
            GUI.matrix = NeonGui.Matrix;
            float W = NeonGui.Width, H = NeonGui.Height;
            NeonGui.Fill(new Rect(0f, 0f, W, H), new Color(0.06f, 0.04f, 0.1f));
            // A dead screen looks hung: the dots tell the player the work is running.
            string dots = new string('.', 1 + (int)(Time.unscaledTime * 3f) % 3);
            UiKit.Text(new Rect(0, H / 2f - MinZoom, W, 44), GameText.Get("dev.to_end_running") + dots, 32, TextAnchor.MiddleCenter, UiKit.Gold, 2f);
            // Ticks are read as 60 per second. Integer division gives whole seconds, then the
            // float division gives minutes. Example: 7290 ticks gives 121 s, which is about 2.0
            // minutes.
            float humanMinutes = _match.Tick / 60 / 60f;
            UiKit.Text(new Rect(0, H / 2f + 10f, W, 30), GameText.Get("dev.to_end_time", humanMinutes.ToString("0.0")), 18, TextAnchor.MiddleCenter, Color.white, 0f, UiKit.Body);
            return;
        }
        // Captured first: the drawing below consumes the event, and the wheel's menu
        // item needs to know this is the press that may open it, not this frame's Used.
        if (Event.current.type == EventType.ScrollWheel && Event.current.control) _ctrlScrollAt = Time.unscaledTime;
        // This return comes after the ctrl-scroll capture so that the capture runs even when the
        // HUD is hidden.
        if (_match == null || Attract || InBackground || ShotsNoHud) return;
        var scale = NeonGui.Scale;
        GUI.matrix = NeonGui.Matrix;
        float w = NeonGui.Width, h = NeonGui.Height;
        // The leave and emote rects are zeroed on every GUI pass. Anything not drawn this pass
        // therefore reads as hidden to hit tests.
        _leaveRect = Rect.zero;   // every screen recomputes these; none means hidden
        _emoteMenuArea = Rect.zero;
        DrawCeiling(scale, w, h);
        // The host's exit to the main menu does not end the match for everybody else: the
        // server hands them to the bots, so the button stops existing at that point.
        if (CanLeave && LeaveRequested != null)
        {
            // Clear of Exit while a Pause button exists, so neither imitates the other.
            var leaveRect = new Rect(12f, CanPause && !InputBlocked ? 64 + 52f : 16 + 56f, 240, MinZoom);
            _leaveRect = leaveRect;
            if (UiKit.Button(leaveRect, GameText.Get("hud.leave_match"), UiKit.Kind.Plate, default, 18)) LeaveRequested();
            HoverText.Request(leaveRect, GameText.Get("hud.leave_match_tip"));
        }
        DrawHandover(w, h);
        DrawReplayBanner(w, h);
        if (CanPause && !InputBlocked)
        {
            var pauseRect = new Rect(12f, 72f, LabelMinTop, 34f);
            // Text starts right of a 16 px mark column: the glyphs sat under the first
            // word at 48, overlapping the label (v=109 field report). One label height
            // of room per side; height and anchor inherited from Button.
            if (UiKit.Button(pauseRect, "     " + GameText.Get(PausedByKey ? "hud.resume" : "hud.pause"), UiKit.Kind.Plate, default, 15))
            {
                // The button toggles the pause, so the same press resumes.
                PausedByKey = !PausedByKey;
            }
            if (Event.current.type == EventType.Repaint)
            {
                float markX = pauseRect.x + 16f, markY = pauseRect.center.y - 7f;
                if (PausedByKey)   // a triangle: "go", a bar pair would read as already paused
                {
                    UiKit.Text(new Rect(markX - 2f, markY - 3f, 16f, 20f), "▶", 14, TextAnchor.MiddleCenter, Color.white, edge: -1f);
                }
                else
                {
                    NeonGui.Fill(new Rect(markX, markY, 4f, LabelBarH), Color.white);
                    NeonGui.Fill(new Rect(markX + 7f, markY, 4f, LabelBarH), Color.white);
                }
            }
            HoverText.Request(pauseRect, GameText.Get("hud.pause_tip", Prompts.Text(KeyBindings.Action.Pause)));
        }
        if (PausedByKey && Paused && !MenuOpen)
        {
            NeonGui.Fill(new Rect(0f, 0f, w, h), new Color(0f, 0f, 0f, 0.35f));
            UiKit.Text(new Rect(0, h / 2f - 60, w, 60), GameText.Get("hud.paused"), 44, TextAnchor.MiddleCenter, UiKit.Gold, 0f, UiKit.Heading);
            UiKit.Text(new Rect(0, h / 2f, w, 30), GameText.Get("hud.paused_hint", Prompts.Text(KeyBindings.Action.Pause)), 18, TextAnchor.MiddleCenter, Color.white);
        }
        // Cleared here, set by the medal mark drawn further down — which sits behind
        // every full-screen card that may show later in the frame.
        _medalTooltip = null;
        DrawDevTools(w);
        if (!Attract && _localTank >= 0 && _teleportPicking)
        {
            UiKit.Text(new Rect(0, 150, w, 34), GameText.Get(_touchTeleport.HasValue ? "hud.teleport_confirm" : "hud.teleport_pick"), 22, TextAnchor.MiddleCenter, new Color(0.55f, 0.9f, 1f));
        }
        if (Mayhem)
        {
            // Arena edges: land beyond them and you fall forever (field note v=44).
            DrawZoneEdges(scale, w, h);
        }
        DrawTankLabels(scale);
        DrawCrateLabels(scale);
        DrawLastShotMark(scale);
        DrawAimNumber(scale);
        _intro?.Draw(w, scale);
        if (GameSettings.Hud("teams") && !Mayhem) DrawTeamBars(w);
        if (Mayhem) DrawWaveBar(w, h); else if (GameSettings.Hud("turnorder")) DrawTurnBar(w);
        DrawWind(w);
        if (GameSettings.Hud("minimap")) DrawMinimap(w);
        else _minimapRect = Rect.zero;
        DrawEdgeArrows(scale, w, h);
        if (Spectating) DrawSpectatorBar(w, h);
        if (Mayhem) DrawMayhemHud(w, h);
        if (_localTank >= 0 && _match.Tanks[_localTank].Alive)   // the loser keeps watching live scores in the panel's place
        {
            DrawBottomPanel(w, h);
            // Over the panel, after it: the swell reads as the panel being tapped.
            DrawNewPlayerHint(w, h);
            if (!Replay && !Spectating && !InputBlocked)
                TouchControls.Draw(w, h, scale, true, _match.Phase == MatchPhase.Aiming && _match.IsTurnOf(_localTank) && !_autoplay, _charging, _power, 0f, MinimapBottom, AfterMyShot && !_autoplay);
        }
        DrawFloaters(scale);
        DrawEdgeFlash(w, h);
        MaintenanceNotice.DrawBattle(w);
        DrawAfterShotCountdown(w, h);
        DrawEmotes(scale);
        // Who's talking, above the burst: the title and the burst's text rhymed in the
        // same amber.
        if (_titles.Shooter >= 0 && _titles.Shooter < _match.Tanks.Count)
            _titles.Draw(w, _time, TankName(_match.Tanks[_titles.Shooter]), Palette.Team(_match.Tanks[_titles.Shooter].Team));
        DrawFeatBanner(w);
        // After the feat banner: the medal strip is the banner's other father, and a tooltip
        // drawn before it would be painted over by the very strip it describes.
        DrawMedalTooltip();
        DrawPadWheel(w, h);
        HoverText.DrawPending(w, h);
        // Above the info panel and the crate labels: the board is sometimes the last
        // thing on screen, and a spectator or the host looking for charges found rows
        // with nothing of their own above them. Under cards, tooltips and the banner.
        DrawPlayerPanel(w, h);
        if (_match.SuddenDeath && !Mayhem)
        {
            UiKit.Text(new Rect(0, 104, w, 30), GameText.Get("hud.sudden_death"), 22,
                TextAnchor.MiddleCenter, UiKit.Red);
            if (_match.SuddenDeathBonusPercent > 0)
            {
                UiKit.Text(new Rect(0, 132, w, 24), GameText.Get("hud.sudden_damage", _match.SuddenDeathBonusPercent), 17,
                    TextAnchor.MiddleCenter, new Color(1f, 0.6f, 0.4f), edge: 1.5f);
            }
        }
        // The waiting notice shows only after 1.5 s of waiting, so a short network delay does not
        // flash it.
        if (_net != null && _waitingSince >= 0f && Time.unscaledTime - _waitingSince > 1.5f &&
            _match.Phase != MatchPhase.Finished)
        {
            string who = _net.ClockAt(_match);
            int whoTank = _net.TankOf(who);
            // A clock owner with no tank falls back to the host label.
            string name = whoTank >= 0 ? TankName(_match.Tanks[whoTank]) : GameText.Get("hud.host");
            UiKit.Text(new Rect(0, 176, w, 30),
                GameText.Get("hud.waiting_for", name), 20, TextAnchor.MiddleCenter, UiKit.Muted);
        }
        if (_match.Phase == MatchPhase.Aiming && _match.IsTurnOf(_localTank) &&
            (_intro == null || !_intro.HoldsMatch))   // intro held: the fly-over owns the screen centre
        {
            // The heading pulses by about ±2 points at 4 radians per second.
            UiKit.Text(new Rect(0, Mega ? 146 : 128, w, 44), GameText.Get("hud.your_turn"), 32 + Mathf.RoundToInt(2f * Mathf.Sin(_time * 4f)),
                TextAnchor.MiddleCenter, UiKit.Gold);
            // The turn's deal: strength is a menu word nobody reads; its arrow is not.
            // Judged on the turn it comes into force, because by then the flight that
            // ended the previous turn has finished animating before this line draws.
            if (_match.TurnNumber != _windSeenTurn)
            {
                _windSeenTurn = _match.TurnNumber;
                int steps = _match.WindDirection.Steps;
                // Steps divided by 16 are compared as degrees. Example: a change of 160 steps is
                // 10, which reaches the threshold.
                float turned = Mathf.Abs(Mathf.DeltaAngle(steps / 16f, _windLastSteps / 16f));
                // A negative last strength means nothing has been seen yet, so the first turn
                // never reports a change.
                if (_windLastStrength >= 0
                    && (_match.WindStrength != _windLastStrength || (_match.WindStrength > 0 && turned >= 10f)))
                {
                    _windChangedUntil = _time + 3f;
                }
                _windLastStrength = _match.WindStrength;
                _windLastSteps = steps;
            }
            if (GameApp.Arcade && _time < _windChangedUntil)
            {
                UiKit.Text(new Rect(0, 172, w, 34), GameText.Get("hud.wind_changed"), 24,
                    TextAnchor.MiddleCenter, new Color(0.6f, 0.88f, 1f), edge: 1.5f);
            }
        }
    }

    public TankState Tank(int index) => _match.Tanks[index];

    /// <summary>Blanked once the player has leaned <c>BotTankIndices</c>: the grey
    /// "seat" chip exists because empty seats used to run bots silently, and it sits
    /// opposite the local player and reads as the game naming the winner. A seat that
    /// no longer runs the bot IS the human sitting in it, whatever the settings say.</summary>
    public bool ShownAsBot(TankState tank) => tank.IsBot && !(PilotOf(tank.Index)?.Human ?? false);
    /// <summary>A demo match names its bots instead of calling them Bot N (v=44). The scroll is
    /// fixed per seed so the local seed label stays in step; a handmade match names its own
    /// players, and Mayhem's four are all bots and all want to be there.</summary>
    public string TankName(TankState tank)
    {
        var slot = _match.Settings.Players[tank.Index];
        // Priority: the slot's own name, then "you" for a human, then a seeded bot name that stays
        // the same for a given seed and index.
        if (!string.IsNullOrEmpty(slot.Name)) return slot.Name;
        if (!tank.IsBot) return GameText.Get("hud.you");
        return BotNames.For(_match.Settings.Seed, tank.Index);
    }

    /// <summary>The opponent's clan tag, for the labels that already name them. Shown to the
    /// player who is about to fight them; a bot has no clan to declare.</summary>
    private string ClanTagOf(TankState tank)
    {
        // Bots and Mayhem matches show no tag. An empty tag is treated like a missing one.
        var tag = ShownAsBot(tank) || Mayhem ? null : PilotOf(tank.Index)?.ClanTag;
        return string.IsNullOrEmpty(tag) ? null : "[" + tag + "]";
    }

    private void DrawMapTitle(float w)
    {
        if (_map == null || _time > 5f) return;
        var keep = GUI.color;
        // Fades in over the first half second and out during the last second before 5 s. Example:
        // at 4.5 s the alpha is 0.5.
        GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(5f - _time) * Mathf.Clamp01(_time * 2f));
        UiKit.Text(new Rect(0, 176, w, 50), _map.Name.ToUpperInvariant(), 44, TextAnchor.MiddleCenter, Color.white);
        UiKit.Text(new Rect(0, 222, w, 28), _map.Subtitle, 18, TextAnchor.MiddleCenter, UiKit.Gold, 0f, UiKit.Body);
        GUI.color = keep;
    }

    /// <summary>Live aim value under the tank while holding angle.</summary>
    private void DrawAimNumber(float scale)
    {
        if (Attract || _localTank < 0 || _autoplay || _match.Phase != MatchPhase.Aiming ||
            !_match.IsTurnOf(_localTank))
        {
            return;
        }
        var tank = _match.Tanks[_localTank];
        if (!tank.Alive || !tank.Grounded) return;
        var view = _tankViews[_localTank];
        float tilt = view.Tilt;
        // A tank facing left mirrors the aim around the vertical. Example: tilt 0 and aim 30 give
        // 150°.
        float a = tank.Facing > 0 ? tilt + _localAim : tilt + 180f - _localAim;
        // Beside the barrel, not above it. The touch control sits at the tip, and
        // every letter over a button trains the player not to read it (v=94).
        var dir = new Vector3(Mathf.Cos(a * Mathf.Deg2Rad), Mathf.Sin(a * Mathf.Deg2Rad), 0f);
        // Cannon pivot, for the same read the preview uses.
        var pivot = view.Position + (Quaternion.Euler(0f, 0f, tilt) * new Vector3(0, 10, 0));
        var native = GuiScreenPoint(pivot + dir * 32f);   // in display pixels
        // Screen y runs bottom-up while GUI y runs top-down. Dividing by scale moves the point
        // into GUI units.
        var p = new Vector2(native.x / scale, (Screen.height - native.y) / scale);
        UiKit.Text(new Rect(p.x - 30, p.y - LabelBarH, 60, 28), $"{_localAim}°", 18, TextAnchor.MiddleCenter, Color.white);
    }

    // Maintained crate views: spawn, remove used, and animate pickups from the log.

    private void UpdateCrates()
    {
        var alive = new HashSet<int>();
        // Sprite frames advance at 10 per second. Adding the Id offsets each crate, so crates do
        // not animate in lockstep, and the modulo expects eight frames per sheet.
        int frame = (int)(_time * 10f);
        foreach (var crate in _match.Crates)
        {
            alive.Add(crate.Id);
            if (!_crateViews.TryGetValue(crate.Id, out var sr))
            {
                _crateViews[crate.Id] = sr = SpriteFactory.Create("Crate", _world, null, Color.white, 30);
            }
            var sheet = DropArt.Sheet(crate.Kind, crate.Landed ? DropArt.Anim.Landed : DropArt.Anim.Fall);
            if (sheet != null)
            {
                sr.sprite = sheet[(frame + crate.Id) % 8];
                sr.transform.position = FixConvert.ToVector2(crate.Position);
                sr.transform.rotation = Quaternion.identity;
                sr.transform.localScale = Vector3.one;   // the sheet is already to size
                if (_classFx != null && crate.Landed && sr.sprite != null)
                {
                    float width = sr.sprite.bounds.size.x;
                    var at = FixConvert.ToVector2(crate.Position);
                    // HashSet.Add is true only the first time, so the landing effect and nudge
                    // play once per crate.
                    if (_landedCrates.Add(crate.Id))
                    {
                        _classFx.Play("crate_land", at, 2.4f * width, Color.white, 31);
                        if (!GameSettings.ReduceShake) _effects.Nudge(0.8f);
                    }
                    // The beacon tells from afar what is down here, in the colour of
                    // what is in it. The smoke's own hue differs per effect, so the
                    // tint has to come from the loop itself, not the effect block.
                    var tint = DropArt.Tint(crate.Kind);
                    // The loop key includes the crate Id, so each crate keeps its own beacon.
                    _classFx.Loop("beacon" + crate.Id, "crate_beacon", () => at, ImpactHold * width, new Color(tint.r, tint.g, tint.b, 1f), 0.8f, 29);
                }
            }
        }
        _landedCrates.RemoveWhere(id => !alive.Contains(id));   // used ids are never reused
        // Remove displays whose crate is gone (used).
        foreach (int id in _crateViews.Keys.Where(k => !alive.Contains(k)).ToList())
        {
            if (_crateViews[id] != null) Destroy(_crateViews[id].gameObject);
            _crateViews.Remove(id);
        }
        // Iterating backwards keeps indices valid across RemoveAt.
        for (int i = _cratePickups.Count - 1; i >= 0; i--)
        {
            var (sr, frames, start) = _cratePickups[i];
            // 10 times 1.5 gives 15 frames per second, measured from the pickup's start time.
            int step = (int)((_time - start) * 10f * 1.5f);   // 15fps
            // A renderer destroyed elsewhere is dropped from the list too.
            if (step >= frames.Length || sr == null)
            {
                if (sr != null) Destroy(sr.gameObject);
                _cratePickups.RemoveAt(i);
            }
            else sr.sprite = frames[step];
        }
    }

    private void PlayCratePickup(CrateKind kind, Vector2 at)
    {
        var frames = DropArt.Sheet(kind, DropArt.Anim.Pickup);
        if (frames == null) return;
        var sr = SpriteFactory.Create("CratePickup", _world, frames[0], Color.white, 33);
        sr.transform.position = at;
        _cratePickups.Add((sr, frames, _time));
    }

    /// <summary>Size in world units.</summary>
    private static void Place(SpriteRenderer sr, Vector3 at, Vector2 size, Quaternion rot)
    {
        sr.transform.position = at;
        sr.transform.rotation = rot;
        var bounds = sr.sprite.bounds.size;
        // Scale is the wanted size over the sprite's native size. Example: bounds 0.5 and size 30
        // give 60. A zero-sized sprite would divide by zero.
        sr.transform.localScale = new Vector3(size.x / bounds.x, size.y / bounds.y, 1f);
    }

    private void DrawCrateLabels(float scale)
    {
        foreach (var tank in _match.Tanks)
        {
            if (!tank.Alive) continue;
            // One row per charge.
            if (!tank.DoubleDamage && tank.CrateShield <= 0 && tank.FuelTurns <= 0 && tank.CrateTeleportTurns <= 0) continue;
            var screen = GuiScreenPoint(_tankViews[tank.Index].Position + new Vector3(29.7f, 13.2f, 0f));
            // Points behind the camera project with negative z and are skipped.
            if (screen.z < 0) continue;
            float px = screen.x / scale;
            float py = (Screen.height - screen.y) / scale - 12f;   // just above the badge
            // Double damage passes 0 turns, so it shows no count.
            var rows = new (bool has, CrateKind kind, int turns)[]
            {
                (tank.DoubleDamage, CrateKind.DoubleDamage, 0),
                (tank.CrateShield > 0, CrateKind.Shield, tank.CrateShieldTurns),
                (tank.FuelTurns > 0, CrateKind.Fuel, tank.FuelTurns),
                (tank.CrateTeleportTurns > 0, CrateKind.Teleport, tank.CrateTeleportTurns),
            };
            foreach (var (has, kind, turns) in rows)
            {
                if (!has) continue;
                var r = new Rect(px, py, 24f, 24f);
                var img = DropArt.Icon(kind);
                if (img != null && Event.current.type == EventType.Repaint)
                {
                    GUI.DrawTexture(r, img, ScaleMode.ScaleToFit);
                }
                // How many turns are left: a doubled hit squandered because nobody
                // counted is the kind of waste this game is here to teach away.
                if (turns > 0)
                {
                    UiKit.Text(new Rect(r.xMax - 10, r.yMax - 12, LabelBarH, LabelBarH), turns.ToString(), 11,
                        TextAnchor.MiddleCenter, Color.white, 1.5f, UiKit.Body);
                }
                HoverText.Request(r, GameText.Get("crate.tip." + DropArt.Name(kind)));
                // Icons are 24 wide, so a 26 stride leaves a 2-unit gap between them.
                px += 26f;
            }
        }
    }

    // Edge art, one file per colour: the icon factory does not know how to draw a four-way
    // fade, and a block of constants to hand-draw the same thing four times is no better.
    private static Texture2D Edge(string name)
    {
        // Each texture loads once and is then served from the EdgeArt cache.
        if (!EdgeArt.TryGetValue(name, out var art)) EdgeArt[name] = art = BrulArt.Texture("effecten/edge/" + name + ".png");
        return art;
    }
}
