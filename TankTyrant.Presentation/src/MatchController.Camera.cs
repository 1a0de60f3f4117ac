/*
 * Turns mouse, keyboard, touchpad, touch and pad input into camera moves for the match view, and
 * decides when a touch belongs to the HUD instead of the map. Pan, LookAt and ZoomAt all write
 * _cameraTarget or _zoom and switch on free look, which stops the camera following play. The same
 * part draws the teleport landing reticle, plays queued choir sounds, computes how far to pull out
 * while a shell flies, and queues repair items. Internal Shots* members set the camera, fire,
 * knock out the local tank and show effect panels directly, page by page.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using TankTyrant.Bots;
using TankTyrant.Meta;
using TankTyrant.Sim.Ballistics;
using TankTyrant.Sim.Match;
using TankTyrant.Sim.Math;
using TankTyrant.Sim.Terrain;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class MatchController : MonoBehaviour
    {
        // Whether a screen point sits over the HUD, so a touch there is not a map gesture.
        bool OverHudAt(Vector2 m)
        {
            // TouchControls tests the raw screen point; every later test works in GUI units after
            // NeonGui.ToGui.
            if (TouchControls.Covers(m)) return true;
            var g = NeonGui.ToGui(m);
            // The inspected tank's stats panel (and its gear view) claims the touch.
            if (_inspected >= 0 && (_showGear || _statsBox.Contains(g))) return true;
            // Three regions are tested: the emote menu, a bottom strip 160 GUI units tall scaled
            // by BottomPanelScale, and a 300-unit-wide box in the top right that reaches 12 units
            // below _minimapBottom.
            return _emoteMenuArea.Contains(g)
                || g.y > NeonGui.Height - 160f * BottomPanelScale
                || (g.x > NeonGui.Width - 300f && g.y < _minimapBottom + 12f);
        }
        // The teleport's target reticle: a pulsing ring where the tank would land, tinted
        // by whether TeleportSpot found a landing place.
        void UpdateTeleportGhost()
        {
            // The sprite is created on first use and kept; the scale makes the circle 31.2 world
            // units across, whatever the size of its art.
            if (_teleportGhost == null)
            {
                _teleportGhost = SpriteFactory.Create("TeleportGhost", _world, SpriteFactory.Circle, Color.clear, MegaFullLabels);
                _teleportGhost.transform.localScale =
                    Vector3.one * (31.2f / SpriteFactory.Circle.bounds.size.x);
            }
            // Leaving picking mode drops any aim chosen by touch.
            if (!_teleportPicking) _touchTeleport = null;
            var aim = _teleportPicking ? TeleportAim() : (Vector2Int?)null;
            _teleportGhost.enabled = aim.HasValue;
            if (!aim.HasValue) return;
            // A null spot means no landing place; the ring then sits on the raw aim point and
            // takes the bad tint.
            var spot = _match.TeleportSpot(aim.Value.x, aim.Value.y, _match.Tanks[_localTank]);
            // Alpha swings between 0.2 and 0.5; unscaled time keeps the pulse going while game
            // time is slowed or paused.
            var pulse = 0.35f + 0.15f * Mathf.Sin(Time.unscaledTime * 8f);
            _teleportGhost.transform.position = spot.HasValue
                ? (Vector3)(FixConvert.ToVector2(spot.Value) + new Vector2(0, 12f))
                : new Vector3(aim.Value.x, aim.Value.y, 0);
            _teleportGhost.color = (spot.HasValue ? Palette.GoodColor(new Color(0.5f, 0.9f, 1f)) : Palette.BadColor(new Color(1f, 0.3f, 0.3f))) * new Color(1, 1, 1, pulse);
        }

        /// <summary>
        /// Writes HP and Alive straight onto the sim tank, with no damage step, and keeps the death
        /// focus on it for 5.5 seconds of _time.
        /// </summary>
        internal void ShotsKnockOut() { var t = _match.Tanks[_localTank]; t.Hp = 0; t.Alive = false; _deathFocus = _localTank; _deathFocusUntil = _time + 5.5f; }
        // A muzzle flash from the local tank, and an explosion on the ground in front of it.
        internal void ShotsBlast()
        {
            var t = _match.Tanks[_localTank];
            if (_localTank < _tankViews.Count)
            {
                // Facing left mirrors the aim angle: 30 degrees with Facing -1 gives 150.
                var autoFacing = t.Facing > 0 ? t.AimDegrees : 180 - t.AimDegrees;
                _effects.Shot(_tankViews[_localTank].Muzzle(t.AimDegrees), autoFacing);
            }
            var map = _match.Terrain;
            var hull = FixConvert.ToVector2(t.Position);
            // x lies 28 world units ahead of the hull. The terrain grid is addressed at two cells
            // per world unit, hence the doubling and the clamp to the map.
            var x = hull.x + 7f * 4 * t.Facing;
            var gx = Mathf.Clamp(Mathf.RoundToInt(x * 2f), 0, map.Width - 1);
            // The floor along that line, searched from above the tank.
            var gy = map.SurfaceBelow(gx, Mathf.Clamp(Mathf.RoundToInt((hull.y + (float)5 * 4) * 2f), 0, map.Height - 1));
            // A negative result means no floor, and the hull height is used. Otherwise the top of
            // the found cell goes back to world units: cell 99 gives 50.
            var floorY = gy >= 0 ? (gy + 1) / 2f : hull.y;
            _effects.Explosion(new Vector2(x, floorY), 20f, new Color(1f, 0.55f, 0.2f));
        }
        internal void ShotsLiveCallouts()
        {
            // Each of the first four tank views gets a different effect. The default branch only
            // ever runs for the fourth, because the loop stops at four.
            _effects.ClearFloaters();
            for (int i = 0; i < _tankViews.Count && i < 4; i++)
            {
                var at = _tankViews[i].Position;
                switch (i)
                {
                    case 0: _effects.Critical(at, GameText.Get("special.chainlightning")); break;
                    case 1:
                        _effects.Critical(at, GameText.Get("special.corrode"));
                        _effects.Banner(at, GameText.Get("unique." + UniqueEffect.Overcharge), BadgeKind.Plate, Color.white, "plate_red", "red");
                        break;
                    case 2: _effects.Banner(at, GameText.Get("hud.turn_skipped"), BadgeKind.Skip, Color.white, "pill_skip", "skip"); break;
                    default: _effects.Note(at, GameText.Get("hud.intercepted"), new Color(1f, 0.82f, 0.2f)); break;
                }
            }
        }
        /// <summary>
        /// The focus is set only here; the camera is left alone.
        /// </summary>
        internal void ShotsFocus() { _shotsFocus = _localTank; }
        internal void ShotsLook(Vector2 world, float zoom, bool hold = false)
        { _shotsHold = hold; _freeLook = true; _cameraTarget = world; _zoom = zoom; _directCamera = true; }
        /// <summary>
        /// _shotsFocus is set even when there is no local tank; only the target move is guarded.
        /// </summary>
        internal void ShotsLookAtMe()
        { _shotsHold = false; _freeLook = false; _zoom = LabelMinTop; _directCamera = true; if (_localTank >= 0) _cameraTarget = _tankViews[_localTank].Position + new Vector3(0, AimLookAbove(), 0); _shotsFocus = _localTank; }
        /// <summary>
        /// Runs ShotsLookAtMe first, then overrides it with a held free look 6 units above the tank
        /// at the given zoom.
        /// </summary>
        internal void ShotsCloseUp(float zoom)
        { ShotsLookAtMe(); if (_localTank < 0) return; _shotsHold = true; _freeLook = true; _cameraTarget = _tankViews[_localTank].Position + new Vector3(0, 6f, 0); _zoom = zoom; }
        internal Match ShotsMatchState { get { return _match; } }
        internal bool ShotsCallouts(int page)
        {
            // Every callout, nine to a page; returns false once every page is shown.
            var each = new List<Action<Vector3>>();
            // The panel order is fixed: six notes, one per CrateKind, the mystery crate, the skip
            // banner, one per UniquePlates entry, five criticals, damage, then heal. Each lambda
            // keeps its own loop value, because a foreach variable is new on every pass.
            foreach (var key in new[] { "hud.intercepted", "hud.blocked", "title.so_close", "ability.teleport", "ability.dome", "ability.antiair" })
                each.Add(at => _effects.Note(at, GameText.Get(key), new Color(1f, 0.82f, 0.2f)));
            foreach (CrateKind kind in System.Enum.GetValues(typeof(CrateKind)))
            {
                var title = GameText.Get("crate." + DropArt.Name(kind));
                each.Add(at => _effects.Note(at, title, DropArt.Tint(kind)));
            }
            each.Add(at => _effects.Note(at, GameText.Get("crate.from_mystery", GameText.Get("crate.teleport")), Color.white));
            each.Add(at => _effects.Banner(at, GameText.Get("hud.turn_skipped"), BadgeKind.Skip, Color.white, "pill_skip", "skip"));
            foreach (var unique in UniquePlates)
                each.Add(at => _effects.Banner(at, GameText.Get("unique." + unique.Key), BadgeKind.Plate, Color.white, unique.Value.Item1, unique.Value.Item2));
            foreach (var key in new[] { "special.corrode", "special.chainlightning", "special.impactcrater", "special.overpower", "special.keeneye" })
                each.Add(at => _effects.Critical(at, GameText.Get(key)));
            each.Add(at => _effects.Damage(at, 1060, -1, true));
            each.Add(at => _effects.Heal(at, 130));
            _effects.ClearFloaters();

            string[] titles =
            {
                "good_shot", "great_shot", "excellent", "high_angle", "back_shot", "long_shot", "bungee",
                "double_kill", "first_blood", "comeback", "revenge", "shutdown", "clutch",
            };
            string[] feats =
            {
                "ace", "backstabber", "crate_sniper", "double_trouble", "famous", "headwind_hero", "last_stand",
                "lifesaver", "mayhem_champion", "nice", "nice_knowing_you", "one_shot_wonder", "quad_kill",
                "serial_killer", "sky_sniper", "splashdown", "untouchable",
            };
            // Stop only when every panel, title and feat has had its page.
            if (page * 9 >= each.Count && page >= titles.Length && page >= feats.Length)
                return false;
            // The last panel page may be partial: with 30 panels, page 3 shows three.
            for (int i = 0; i < 9 && page * 9 + i < each.Count; i++)
            {
                // A 3x3 grid over the view.
                float px = 0.2f + 0.3f * (i % 3), py = 0.3f + 0.2f * (i / 3);
                // The depth is the camera's distance from the z=0 plane. The point is then
                // flattened onto that plane.
                var at = _camera.ViewportToWorldPoint(new Vector3(px, py, Mathf.Abs(_camera.transform.position.z)));
                at.z = 0f;
                each[page * 9 + i](at);
            }
            if (page < titles.Length && _match.Tanks.Count > 0) _titles.ShowForShots(titles[page], _localTank, _time);
            if (page < feats.Length)
            {
                _featBanners.Clear();
                _featShown = feats[page];
                _featShownAt = _time;
            }
            // Emotes rotate with the page: tank fi shows key (fi + page) mod the key count, so
            // every page gives each tank the next emote.
            for (var fi = 0; fi < _tankViews.Count; fi++)
                _emotes[fi] = (GameText.Get(EmoteKeys[(fi + page) % EmoteKeys.Length]), _time);
            return true;
        }
        // The nearest living tank facing the other way. other: preview and focus that
        // tank; otherwise the local one.
        internal int ShotsAa(bool other) { var me = _match.Tanks[_localTank]; int far = -1; foreach (var t in _match.Tanks) if (t.Alive && t.Facing != me.Facing) { if (far < 0 || Mathf.Abs(FixConvert.ToFloat(t.Position.X) - FixConvert.ToFloat(me.Position.X)) < Mathf.Abs(FixConvert.ToFloat(_match.Tanks[far].Position.X) - FixConvert.ToFloat(me.Position.X))) far = t.Index; } int aim = other ? far : _localTank; if (aim >= 0) { _abilities.PreviewTurrets(aim); _shotsFocus = aim; } return aim; }

        /// <summary>
        /// True only while aiming, on the local tank's turn, with that tank alive.
        /// </summary>
        internal bool ShotsMyTurn { get { return _match.Phase == MatchPhase.Aiming && _match.IsTurnOf(_localTank) && _match.Tanks[_localTank].Alive; } }
        /// <summary>
        /// Clears the shot focus and queues the power in _fireRequested for the fire path to pick
        /// up.
        /// </summary>
        internal void ShotsFire(int power) { _shotsFocus = -1; LocalMatchesPlayed = 99; _fireRequested = power; }
        /// <summary>
        /// On selects the last entry of Speeds, off selects the first.
        /// </summary>
        internal void ShotsFast(bool on) { _speedIndex = on ? Speeds.Length - 1 : 0; }
        /// <summary>
        /// Gives -1 when the local tank has no recorded shot; otherwise the number of points in its
        /// path.
        /// </summary>
        internal int ShotsLastShotPoints { get { return _lastShots.TryGetValue(_localTank, out var shot) ? shot.Path.Count : -1; } }
        internal void ShotsDome() { _abilities.Preview(FixConvert.ToVector2(_match.Tanks[_localTank].Position), _match.Tanks[_localTank].Facing, false); }

        /// <summary>
        /// True while the local tank's own shot is flying or settling.
        /// </summary>
        bool AfterMyShot => (_match.Phase == MatchPhase.Flying || _match.Phase == MatchPhase.Settling) && _match.IsTurnOf(_localTank);

        bool CanStillHeal
        {
            get
            {
                var t = _match.Tanks[_localTank];
                if (!t.Alive || t.UsedItemThisTurn) return false;
                // A charge of any consumable kind counts, not only repair.
                foreach (var c in t.Charges) if (c > 0) return true;
                return false;
            }
        }

        void SelectItem(ConsumableKind kind)
        {
            var t = _match.Tanks[_localTank];
            // Ignored if an item was already used this turn or the kind has no charges. A later
            // request in the same frame overwrites an earlier one.
            if (t.UsedItemThisTurn || t.Charges[(int)kind] <= 0) return;
            // Only TeamRepair builds a team input; every other kind builds a self repair.
            _itemRequest = kind == ConsumableKind.TeamRepair ? MatchInput.TeamRepair(0, _localTank) : MatchInput.Repair(0, _localTank);
        }

        void ReadItemControls(Keyboard kb, Mouse mouse)
        {
            // Self-heal takes the key binding or, when the pad is ready, the pad; party heal is
            // read from the key binding only.
            if (KeyBindings.Pressed(KeyBindings.Action.SelfHeal) || PadReady && PadInput.Pressed(TankTyrant.Pad.PadAction.SelfHeal)) SelectItem(ConsumableKind.Repair);
            if (KeyBindings.Pressed(KeyBindings.Action.PartyHeal)) SelectItem(ConsumableKind.TeamRepair);
        }

        /// <summary>
        /// Terrain width over two gives world units, and dividing that by twice the aspect gives
        /// the orthographic size at which the view spans the map. The result is that size or the
        /// home view height (times 0.9, when set), whichever is smaller, times 0.8 and clamped into
        /// the zoom range. Example: 2000 cells at aspect 1.6 gives 312.5, then 250. The aspect
        /// floor of 0.1 keeps the division finite.
        /// </summary>
        float MaxZoomOn(MapKit map) => Mathf.Max(MinZoom, Mathf.Min(MaxZoom, 0.8f * Mathf.Min(_match.Terrain.Width / 2f / (2f * Mathf.Max(0.1f, _camera.aspect)), map.Settings.homeViewHeight > 0 ? map.Settings.homeViewHeight * map.Unit * 0.9f : MaxZoom)));
        void ReadCameraControls()
        {
            // Read as Attract, or no local tank while not spectating, or input blocked.
            if (Attract || _localTank < 0 && !Spectating || InputBlocked) return;
            var mouse = Mouse.current;
            var kb = Keyboard.current;
            // Orthographic size is half the view height: size 100 on a 1080-pixel screen gives
            // about 0.185 units per pixel.
            float unitsPerPixel = 2f * _camera.orthographicSize / Screen.height;
            // Touch owns the camera while fingers are down: one pans, two pinch-zoom.
            if (ReadTouchCamera(unitsPerPixel)) return;
            if (mouse != null)
            {
                var scroll = mouse.scroll.ReadValue();
                if (GameSettings.InvertScroll) scroll = -scroll;
                // Ctrl+wheel zooms about the cursor; a recent ctrl-scroll counts too.
                bool ctrl = kb != null && (kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed) || Time.unscaledTime - _ctrlScrollAt < 0.15f;
                // Any horizontal scroll means a touchpad is in use.
                if (Mathf.Abs(scroll.x) > 0.0001f) _touchpadSeen = true;
                bool touchpad = GameSettings.Touchpad || _touchpadSeen;
                if (ctrl)
                {
                    if (Mathf.Abs(scroll.y) > 0.0001f)
                        ZoomAt(Mathf.Pow(0.87f, Mathf.Clamp(scroll.y, -4f, 4f)), mouse.position.ReadValue());
                }
                else if (touchpad)
                {
                    // A touchpad scrolls on two axes: pan both ways at the chosen speed.
                    if (scroll.sqrMagnitude > 0.0001f)
                    {
                        // Setting 0 gives 45, setting 2 gives 140, and any other value gives 80
                        // pixels per scroll unit.
                        float panPerClick = GameSettings.TouchpadSpeed == 0 ? 45f : GameSettings.TouchpadSpeed == 2 ? 140f : 80f;
                        Pan(new Vector2(-scroll.x, scroll.y) * panPerClick * unitsPerPixel);
                        _directCamera = true;
                    }
                }
                else if (Mathf.Abs(scroll.y) > 0.01f)
                    _zoom = scroll.y > 0 ? Mathf.Max(MinZoom, _zoom * 0.87f) : Mathf.Min(MaxZoom, _zoom / 0.87f);
                // The right button or the look-around key drags the view.
                bool look = mouse.rightButton.isPressed || KeyBindings.Held(KeyBindings.Action.LookAround);
                if (look)
                {
                    var d = mouse.delta.ReadValue();
                    // The delta is negated so the world follows the cursor.
                    if (d.sqrMagnitude > 0) Pan(-d * unitsPerPixel);
                }
            }
            if (KeyBindings.Pressed(KeyBindings.Action.ZoomIn)) _zoom = Mathf.Max(MinZoom, _zoom * 0.87f);
            if (KeyBindings.Pressed(KeyBindings.Action.ZoomOut)) _zoom = Mathf.Min(MaxZoom, _zoom / 0.87f);
            ReadPadCamera(unitsPerPixel);
            // Ends free look.
            if (kb != null && KeyBindings.Pressed(KeyBindings.Action.CenterCamera)) _freeLook = false;
        }

        // One finger pans; two zoom about their midpoint and pan by its travel.
        // Returns whether this owns the frame.
        bool ReadTouchCamera(float unitsPerPixel)
        {
            var ts = Touchscreen.current;
            if (ts == null) return false;
            Vector2? one = null, two = null, one0 = null, two0 = null;
            // Only the first two pressed touches are used, in device order; any further fingers
            // are ignored.
            foreach (var t in ts.touches)
            {
                if (!t.press.isPressed) continue;
                if (one == null) { one = t.position.ReadValue(); one0 = t.delta.ReadValue(); }
                else if (two == null) { two = t.position.ReadValue(); two0 = t.delta.ReadValue(); }
            }
            // With no finger down the gesture state resets, so the next touch is classified
            // afresh.
            if (one == null) { _oneFinger = OneFinger.None; return false; }
            if (two == null)
            {
                // Where the finger first went down decides what the drag is for, then holds.
                if (_oneFinger == OneFinger.None)
                {
                    // A touch that starts on the HUD or while picking a teleport target stays UI
                    // for the whole drag.
                    _oneFinger = OverHudAt(one.Value) || _teleportPicking ? OneFinger.Ui : OneFinger.Waiting;
                    _oneFingerStart = one.Value;
                }
                // Far enough to be a pan rather than the jitter of a tap.
                if (_oneFinger == OneFinger.Waiting && Vector2.Distance(one.Value, _oneFingerStart) > Mathf.Max(18f, 18f * Screen.dpi / 160f)) _oneFinger = OneFinger.Panning;
                // Waiting and UI touches return false so taps still reach other handlers.
                if (_oneFinger != OneFinger.Panning) return false;
                if (one0.Value.sqrMagnitude > 0.01f) Pan(-one0.Value * unitsPerPixel);
                _directCamera = true;
                return true;
            }
            // Two fingers: zoom by how their spread changed since the last frame.
            _oneFinger = OneFinger.Ui;
            // spread is the distance from last frame, found by subtracting each delta; spread1 is
            // the distance now.
            float spread = Vector2.Distance(one.Value - one0.Value, two.Value - two0.Value), spread1 = Vector2.Distance(one.Value, two.Value);
            var mid = (one.Value + two.Value) / 2f;
            // The factor is old over new: fingers moving apart from 100 to 125 give 0.8, which
            // zooms in. Tiny spreads and changes under 0.1 pixel are skipped.
            if (spread > 1f && spread1 > 1f && Mathf.Abs(spread1 - spread) > 0.1f) ZoomAt(spread / spread1, mid);
            var pan0 = (one0.Value + two0.Value) / 2f;
            if (pan0.sqrMagnitude > 0.01f) Pan(-pan0 * unitsPerPixel);
            _directCamera = true;
            return true;
        }

        // Zooms about a screen point rather than the field's middle: the world point
        // under that point stays put while the size changes, measured at the old size
        // and then again at the new.
        void ZoomAt(float factor, Vector2 screen)
        {
            // A depth of 10 does not change x or y under an orthographic camera; it only has to
            // match the second call.
            var before = _camera.ScreenToWorldPoint(new Vector3(screen.x, screen.y, 10f));
            _zoom = Mathf.Clamp(_zoom * factor, MinZoom, MaxZoom);
            var size = _camera.orthographicSize;
            _camera.orthographicSize = _zoom;
            var after = _camera.ScreenToWorldPoint(new Vector3(screen.x, screen.y, 10f));
            // The old size goes back at once, so only _zoom changes here.
            _camera.orthographicSize = size;
            // Moves the target by the gap so the world point under the screen point stays fixed
            // once the view reaches _zoom.
            Pan((Vector2)(before - after));
            _directCamera = true;
        }

        // Moves the free-look target, starting from where the camera is now.
        void Pan(Vector2 by)
        {
            // Entering free look starts from the camera's current position rather than a stale
            // target, so the view does not jump.
            if (!_freeLook) { _cameraTarget = _camera.transform.position; }
            _freeLook = true;
            // Records the turn on which free look began.
            _freeLookTurn = _match.TurnNumber;
            _cameraTarget += new Vector3(by.x, by.y, 0);
        }
        /// <summary>
        /// Unlike Pan, this places the target absolutely.
        /// </summary>
        void LookAt(Vector2 world)
        {
            _freeLook = true;
            _freeLookTurn = _match.TurnNumber;
            _cameraTarget = new Vector3(world.x, world.y, 0);
        }
        // How far above the tank the camera looks, growing as the view zooms out.
        float AimLookAbove()
        {
            // t runs from 0 at MinZoom to 1 at size 200. The offset goes from 6 up to MinZoom
            // itself, and stays there past 200.
            float t = Mathf.InverseLerp(MinZoom, 200f, _camera.orthographicSize);
            return Mathf.Lerp(6f, MinZoom, t);
        }

        void PlayChoirs()
        {
            // Iterates backwards so RemoveAt skips nothing. A due entry is removed even in the
            // background; only its sound is skipped.
            for (int i = _choirs.Count - 1; i >= 0; i--)
                if (_time >= _choirs[i].Item1) { if (!InBackground) GameAudio.PlayAt("hemels", (Vector2)_choirs[i].Item2, 0.85f); _choirs.RemoveAt(i); }
        }
        // How far to pull the camera out while a shell is in flight: more the further it
        // has travelled from the shooter, less as it descends close to the ground.
        float FlightZoomOut()
        {
            // Zero under free look, in mayhem, with no shell, or when the active tank has no view.
            if (_freeLook || Mayhem || _match.Projectiles.Count == 0 || _match.ActiveTank < 0
                || _match.ActiveTank >= _tankViews.Count) return 0f;
            // Only the first projectile is tracked.
            var shell = _match.Projectiles[0];
            var p = FixConvert.ToVector2(shell.Position);
            // 0 within 300 units of the shooter horizontally, 1 beyond 900: 600 units away gives
            // 0.5.
            float ahead = Mathf.InverseLerp(300f, 900f, Mathf.Abs(p.x - _tankViews[_match.ActiveTank].Position.x));
            if (ahead <= 0) return 0;
            var ter = _match.Terrain;
            int ip = ter.TopSurface(Mathf.Clamp(Mathf.RoundToInt(p.x), 0, ter.Width - 1));
            // A rising shell counts fully. A falling one scales from 0 at 80 units above the
            // surface to 1 at 320. For example, ahead 0.5 and a shell 200 above the ground give
            // 0.5 × 0.5 = 0.25.
            float low = FixConvert.ToVector2(shell.Velocity).y < 0 ? Mathf.InverseLerp(80f, 320f, p.y - ip) : 1f;
            return ahead * low;
        }
    }
}
