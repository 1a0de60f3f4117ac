/*
 * Runs the presentation side of Mayhem matches (crowded waves of tanks) and of mega fields, which
 * have a ceiling. The camera, HUD and labels all work from FocusTank, whose getter also writes
 * _spectate, so a fallback target it picks stays chosen while that tank lives. Each frame the HUD
 * draws the wave bar, zone shading, kill feed, out-of-reach counts, placement banner and spectator
 * bar. DrawKillFeed records _killFeedArea, which UnderHudPanel reads later. CompactLabels counts
 * tanks in view once per frame and caches the count for NoLabels, and MayUncull limits how many
 * tanks leave cull per frame. The internal Shots… members stage emotes, camera views and tank
 * positions.
 */
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Sim.Ballistics;
using TankTyrant.Sim.Match;
using TankTyrant.Sim.Terrain;
using UnityEngine;
using UnityEngine.Rendering;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class MatchController : MonoBehaviour
    {
        /// <summary>
        /// Draws a line as a filled rect rotated about a. GUI.matrix is multiplied by a translation
        /// to a and a rotation by the angle of b − a, so the rect runs along local x from 0 to the
        /// length and is centred on the line across its width. For a = (0,0) and b = (10,10) the
        /// length is about 14.14 and the angle is 45°.
        /// </summary>
        static void GuiLine(Vector2 a, Vector2 b, float width, Color color)
        {
            Vector2 d = b - a;
            float len = d.magnitude;
            // Segments shorter than half a unit are skipped; they would be invisible, and their
            // direction is unstable.
            if (len < 0.5f)
            {
                return;
            }

            // The matrix is restored afterwards so that later GUI drawing is not rotated or
            // shifted.
            Matrix4x4 saved = GUI.matrix;
            GUI.matrix = saved * Matrix4x4.TRS(a, Quaternion.Euler(0, 0, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg), Vector3.one);
            NeonGui.Fill(new Rect(0, -width / 2f, len, width), color);
            GUI.matrix = saved;
        }

        internal void ShotsLabelHover(int tank) => _shotsLabelHover = tank;

        internal void ShotsEmotes()
        {
            // i grows only when an emote is given, so at most three living opponents get one, in
            // list order; the modulo wraps the keys if there are fewer than three.
            int i = 0;
            foreach (TankState other in _match.Tanks)
            {
                if (other.Alive && other.Index != _localTank && i < 3)
                {
                    _emotes[other.Index] = (GameText.Get(EmoteKeys[i++ % EmoteKeys.Length]), _time);
                }
            }

            // The local tank always gets the same "oops" line, stamped with the same time as the
            // others.
            _emotes[_localTank] = (GameText.Get("bot.say.oops.1"), _time);
        }

        internal void ShotsLookNearMe(float dx, float zoom)
        {
            // The view is aimed dx to the side of the local tank and 30 units above it; without a
            // local tank nothing happens.
            if (_localTank >= 0)
            {
                ShotsLook((Vector2)(_tankViews[_localTank].Position + new Vector3(dx, 30f, 0f)), zoom, true);
            }
        }

        /// <summary>
        /// Moves every other living tank onto the ground on alternating sides of the local tank.
        /// Side numbers 1, 2, 3, 4 give offsets +1, −1, +2, −2 times spacing, because (side + 1) /
        /// 2 is integer division.
        /// </summary>
        internal void ShotsBunch(float spacing)
        {
            if (_localTank < 0)
            {
                return;
            }

            TankState focal = _match.Tanks[_localTank];
            TerrainMap terrain = _match.Terrain;
            Vector2 center = FixConvert.ToVector2(focal.Position);

            int side = 0;
            foreach (TankState other in _match.Tanks)
            {
                if (!other.Alive || other.Index == _localTank)
                {
                    continue;
                }

                side++;
                float wx = center.x + ((side & 1) == 1 ? 1 : -1) * ((side + 1) / 2) * spacing;
                // World units are doubled to get terrain pixels, which matches FromRatio(…, 2)
                // turning pixels back into world units; the column is clamped onto the map.
                int px = Mathf.Clamp(Mathf.RoundToInt(wx * 2f), 0, terrain.Width - 1);
                // The search for ground starts 30 units above the focal tank, so a slot on higher
                // ground still finds its top surface.
                int py = Mathf.Clamp(Mathf.RoundToInt((center.y + 30f) * 2f), 0, terrain.Height - 1);
                int surface = terrain.SurfaceBelow(px, py);
                // A negative result means no ground below, and that tank is left where it was.
                if (surface >= 0)
                {
                    // The tank sits half a unit above the surface pixel, and its fall state is
                    // cleared so it does not drop on the next tick.
                    other.Position = new TankTyrant.Sim.Math.FixVec2(
                        TankTyrant.Sim.Math.Fix64.FromRatio(px, 2), TankTyrant.Sim.Math.Fix64.FromRatio(surface + 1, 2));
                    other.FallSpeed = TankTyrant.Sim.Math.Fix64.Zero;
                    other.Falling = false;
                }
            }
        }

        /// <summary>Is this a Mayhem match?</summary>
        bool Mayhem => _match != null && _match.IsMayhem;

        /// <summary>Mayhem's bots when there are any, otherwise the regular bots.</summary>
        void CollectBotInputs()
        {
            // The early return keeps the regular bots from also writing into _inputs in a Mayhem
            // match.
            if (_mayhemBots != null)
            {
                _mayhemBots.CollectInputs(_match, _inputs);
                return;
            }

            _bots.CollectInputs(_match, _inputs);
        }

        /// <summary>Your tank while it lives, otherwise the survivor you are watching, otherwise the one in front.</summary>
        int FocusTank
        {
            get
            {
                // The order of preference is your living tank, then the tank you chose to watch,
                // then your killer, then the leader.
                if (_localTank >= 0 && _match.Tanks[_localTank].Alive)
                {
                    return _localTank;
                }

                if (_spectate >= 0 && _match.Tanks[_spectate].Alive)
                {
                    return _spectate;
                }

                // Your killer next, while it lives.
                int attacker = _localTank >= 0 ? _match.Tanks[_localTank].KilledBy : -1;
                if (attacker >= 0 && _match.Tanks[attacker].Alive)
                {
                    // The assignment stores the killer in _spectate, so later calls return it
                    // through the earlier check while it lives.
                    return _spectate = attacker;
                }

                // The leader is the living tank with the most damage dealt, and ties go to the
                // lowest index. With no tank alive, _spectate falls back to _localTank, which may
                // be −1.
                TankState front = _match.Tanks.Where(t => t.Alive).OrderByDescending(t => t.DamageDealt)
                    .ThenBy(t => t.Index).FirstOrDefault();
                return _spectate = front != null ? front.Index : _localTank;
            }
        }

        /// <summary>Is this tank within reach of whoever you are watching? Without a focus, everyone is.</summary>
        bool InReach(TankState tank)
        {
            int from = FocusTank;
            // Only horizontal distance counts. The focus tank is always in reach of itself, and a
            // tank ReachUnits away is still inside.
            return from < 0 || Mathf.Abs(FixConvert.ToFloat(tank.Position.X - _match.Tanks[from].Position.X)) <= ReachUnits;
        }

        void MayhemEvent(MatchEvent e)
        {
            // MegaEvent handles each event first; only the kill feed and the shell follow are
            // handled here.
            MegaEvent(e);
            switch (e.Kind)
            {
                case MatchEventKind.TankDied:
                    TankState dead = _match.Tanks[e.Tank];
                    // Amount carries the death cause for TankDied events. The feed keeps only its
                    // 30 newest entries and drops the oldest.
                    _killFeed.Add((_time, e.Tank, dead.KilledBy, (DeathCause)e.Amount));
                    if (_killFeed.Count > 30)
                    {
                        _killFeed.RemoveAt(0);
                    }

                    break;
                case MatchEventKind.ZonePushed:
                    // When the zone is pushed, the camera stops following a shell.
                    _followShell = -1;
                    break;
            }
        }

        /// <summary>Your focus's shell in the air wins the camera; after impact, hold, then back to your wave's fight.</summary>
        Vector3? MayhemCameraTarget()
        {
            // Each frame the first shell owned by the focus takes the camera. Its position is
            // stored, and the hold deadline is pushed to ImpactHold past now, so once the shell is
            // gone the camera stays on its last known spot until the hold runs out.
            int focus = FocusTank;
            foreach (Projectile shell in _match.Projectiles)
            {
                if (shell.OwnerTank == focus && focus >= 0)
                {
                    _followShell = shell.Id;
                    _mayhemImpact = (Vector2)FixConvert.ToVector2(shell.Position);
                    _mayhemHoldUntil = _time + ImpactHold;
                    return _mayhemImpact;
                }
            }

            _followShell = -1;
            if (_time < _mayhemHoldUntil)
            {
                return _mayhemImpact;
            }

            // Because && binds tighter than ||, this reads: no wave focused yet, or the focus
            // fights in a wave it has not been shown for. Recording the wave number makes the jump
            // happen once per wave.
            if (focus >= 0 && ((_mayhemFocusedWave < 0) || _match.InWave(focus) && _mayhemFocusedWave != _match.WaveNumber))
            {
                _mayhemFocusedWave = _match.WaveNumber;
                return _tankViews[focus].Position + new Vector3(0, AimLookAbove(), 0);
            }

            // Null means nothing in Mayhem is asking for the camera right now.
            return null;
        }

        /// <summary>Does the camera want to move: a shell of the watched tank in the air, or a new wave it fights in?</summary>
        bool MayhemCallsCamera()
        {
            int focus = FocusTank;
            if (focus < 0)
            {
                return false;
            }

            foreach (Projectile shell in _match.Projectiles)
            {
                if (shell.OwnerTank == focus)
                {
                    return true;
                }
            }

            // This mirrors the wave check in MayhemCameraTarget but does not record the wave, so
            // asking it leaves the camera logic unchanged.
            return _match.InWave(focus) && _mayhemFocusedWave != _match.WaveNumber;
        }

        /// <summary>A color for every contestant (0.618 hue steps, never clustering).</summary>
        public static Color MayhemColor(int tank) => Color.HSVToRGB((tank * 0.618034f + 0.08f) % 1f, 0.62f, 0.98f);

        /// <summary>
        /// Builds the top bar: wave and living count, a power bonus, the wave's current state, the
        /// closing mechanic, a countdown, and two buttons on either side.
        /// </summary>
        void DrawWaveBar(float w, float h)
        {
            int alive = _match.AliveCount;
            int total = _match.Tanks.Count;
            Rect bar = new Rect(w / 2f - 260f, 6f, MayhemMinimapWidth, 56f);
            UiKit.Draw(bar, "panel");
            UiKit.Text(new Rect(bar.x + 16f, bar.y + 4f, bar.width - 32f, 26f),
                GameText.Get("mayhem.wave", _match.WaveNumber, alive, total),
                20, TextAnchor.MiddleLeft, UiKit.Gold);
            if (_match.WaveNumber > 1)
            {
                // The bonus shown is 2 × (wave − 1), so wave 3 shows 4; wave 1 shows none.
                UiKit.Text(new Rect(bar.x + 16f, bar.y + 4f, bar.width - 32f, 26f),
                    GameText.Get("mayhem.power", 2 * (_match.WaveNumber - 1)),
                    16, TextAnchor.MiddleRight, new Color(1f, 0.6f, 0.35f), ImpactHold);
            }

            // What the wave is doing: aiming, shells in the air, or waiting for the next wave.
            string state;
            IReadOnlyList<int> wave = _match.Wave;
            if (_match.Phase == MatchPhase.Aiming)
            {
                // Dead wave members count as done, so the "aimed" figure can still reach the wave
                // size after deaths.
                int aimed = wave.Count(i => _match.HasLocked(i) || !_match.Tanks[i].Alive);
                state = GameText.Get("mayhem.aiming", aimed, wave.Count);
            }
            else if (_match.Phase == MatchPhase.Flying)
            {
                state = GameText.Get("mayhem.in_air", _match.Projectiles.Count);
            }
            else
            {
                // Ticks are turned into seconds at 60 per second, rounded up, so 61 ticks show as
                // 2.
                state = _match.NextWaveInTicks > 0
                    ? GameText.Get("mayhem.next_wave_in", Mathf.CeilToInt(_match.NextWaveInTicks / 60f))
                    : GameText.Get("mayhem.landing");
            }

            UiKit.Text(new Rect(bar.x + 16f, bar.y + 30f, bar.width - 32f, 20f),
                state, 14, TextAnchor.MiddleLeft, Color.white, ImpactHold, UiKit.Body);
            // Back to your own fight whenever you like.
            if (_localTank >= 0 && _match.Tanks[_localTank].Alive && !Replay)
            {
                if (UiKit.Button(new Rect(bar.x - 80f - 150f, bar.y + 10f, 150f, 36f),
                    GameText.Get("mayhem.back_to_me")))
                {
                    _freeLook = false;
                    _mayhemFreeCam = false;
                    // Setting the hold to −1 ends any impact hold, so the shell camera does not
                    // pull the view away from your tank again.
                    _mayhemHoldUntil = -1f;
                    _cameraTarget = _tankViews[_localTank].Position + new Vector3(0, AimLookAbove(), 0);
                }
            }

            if (!Replay) // anyone but a replay can toggle the map
            {
                bool shown = GameSettings.Hud("minimap");
                if (UiKit.Button(new Rect(bar.xMax + 80f, bar.y + 10f, 150f, 36f),
                    GameText.Get(shown ? "mayhem.hide_map" : "mayhem.show_map")))
                {
                    GameSettings.SetHud("minimap", !shown);
                    // The toggle is saved at once, so the choice persists.
                    GameSettings.Save();
                }
            }
            // Your wave is up: say so, unless you are the one planning right now.
            bool plansNow = Mega && _match.Phase == MatchPhase.Aiming && _match.IsTurnOf(_localTank);
            // While it is your own turn to plan on a mega field, the "your wave" banner is left
            // out.
            if (_localTank >= 0 && _match.Tanks[_localTank].Alive && _match.InWave(_localTank) && !plansNow)
            {
                Rect lobby = new Rect(w / 2f - 260f, Mega ? 148f : h * 0.3f, MayhemMinimapWidth, MinZoom);
                NeonGui.Fill(new Rect(lobby.x + MinZoom, lobby.y, lobby.width - 80f, lobby.height), new Color(0.05f, 0.03f, 0.1f, 0.55f));
                UiKit.Text(lobby, GameText.Get("mayhem.your_wave"),
                    26, TextAnchor.MiddleCenter, UiKit.Gold, 2.5f);
            }

            // What closes the round in: the shrinking zone or the rising water.
            string steady;
            Color steadyColor;
            if (_match.MayhemZoneShrinks)
            {
                // Shows the zone width as a share of the map; for a zone of 600 px on a 2400 px
                // map it shows 25. Max(1, …) guards against dividing by a zero width.
                steady = GameText.Get("mayhem.zone", Mathf.RoundToInt(100f * (_match.ZoneRight - _match.ZoneLeft) / Mathf.Max(1, _match.Terrain.Width)));
                steadyColor = new Color(1f, 0.55f, 0.45f);
            }
            else if (_match.MayhemWaterRises)
            {
                int startTick = _match.Settings.MayhemWaterStartSeconds * 60;

                // Before the water starts, count down to it.
                if (_match.Tick < startTick)
                {
                    int until = Mathf.CeilToInt((startTick - _match.Tick) / 60f);
                    // The countdown is shown as m:ss, so 125 seconds reads "2:05".
                    steady = GameText.Get("mayhem.water_in", (until / 60) + ":" + (until % 60).ToString("00"));
                }
                else
                {
                    int reach = _match.MayhemWaterLevelAt(0);
                    // This is the progress from the starting level to MayhemWaterTop as a
                    // percentage, clamped to 0–100 below. The divisor is kept at least 1 in case
                    // the two levels are equal.
                    int filled = Mathf.RoundToInt(100f * (_match.WaterLevelPixel - reach) / Mathf.Max(1, _match.MayhemWaterTop - reach));
                    steady = GameText.Get("mayhem.water", Mathf.Clamp(filled, 0, 100));
                }

                steadyColor = new Color(0.45f, FlightZoomExtra, 1f);
            }
            else
            {
                steady = string.Empty;
                steadyColor = Color.white;
            }

            UiKit.Text(new Rect(bar.x + 16f, bar.y + 30f, bar.width - 32f, 20f),
                steady, 14, TextAnchor.MiddleRight, steadyColor, ImpactHold, UiKit.Body);

            // Seconds left to plan, or of the heal window between rounds.
            int healLeft = _match.HealWindowTicksLeft;
            if (_match.Phase == MatchPhase.Aiming || healLeft > 0)
            {
                // While aiming it counts the turn timer; otherwise it counts the heal window. Five
                // seconds or fewer turn red.
                int seconds = Mathf.CeilToInt((_match.Phase == MatchPhase.Aiming ? _match.TurnTicksLeft : healLeft) / 60f);
                UiKit.Text(new Rect(bar.xMax + 8f, bar.y, LabelSlide, 56f), seconds.ToString(), 36,
                    TextAnchor.MiddleLeft, seconds <= 5 ? UiKit.Red : Color.white, 2.5f);
            }
        }

        /// <summary>Shades the field outside the shrinking zone and marks its walls.</summary>
        void DrawZoneEdges(float scale, float w, float h)
        {
            // Converts a terrain pixel column into GUI x: pixel to world, world to screen, then
            // divided by the GUI scale.
            float GuiX(int px) => GuiScreenPoint(new Vector3(FixConvert.ToFloat(TerrainMap.ToWorld(px)), 0f, 0f)).x / scale;

            // Nothing is drawn unless the zone shrinks and at least one wall lies inside the map.
            if (!_match.MayhemZoneShrinks || (_match.ZoneLeft <= 0 && _match.ZoneRight >= _match.Terrain.Width))
            {
                return;
            }

            // Painted on repaint events only.
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }

            Color shade = new Color(0.35f, 0.02f, 0.05f, 0.45f);
            Color wall = new Color(1f, 0.3f, 0.25f, 0.9f);
            float leftPx = GuiX(_match.ZoneLeft), rightPx = GuiX(_match.ZoneRight);
            if (leftPx > 0f)
            {
                // The shade is clipped to the screen width, and the wall is drawn only when it is
                // on screen.
                NeonGui.Fill(new Rect(0f, 0f, Mathf.Min(leftPx, w), h), shade);
                if (leftPx < w)
                {
                    NeonGui.Fill(new Rect(leftPx - 2f, 0f, 4f, h), wall);
                }
            }

            if (rightPx < w)
            {
                // Max(0, …) keeps the shade rect from starting left of the screen when the right
                // wall is already off the left edge.
                NeonGui.Fill(new Rect(Mathf.Max(0f, rightPx), 0f, w - Mathf.Max(0f, rightPx), h), shade);
                if (rightPx > 0f)
                {
                    NeonGui.Fill(new Rect(rightPx - 2f, 0f, 4f, h), wall);
                }
            }
        }

        void DrawMayhemHud(float w, float h)
        {
            // DrawKillFeed must run each frame before UnderHudPanel checks overlap, because it
            // refreshes _killFeedArea.
            DrawCeilingLine(w, h);
            DrawKillFeed(w);
            DrawOutOfReach(w, h);
            DrawPlacement(w, h);
            DrawSpectate(w, h);
        }

        void DrawKillFeed(float w)
        {
            // The feed starts just below the minimap when the minimap is shown, otherwise at a
            // fixed height.
            float y = GameSettings.Hud("minimap") ? _minimapBottom + 10f : 142f;
            int shown = 0;
            _killFeedArea = Rect.zero;
            // Walks from the newest entry back, showing at most seven. Entries are appended as
            // deaths happen, so the first one older than nine seconds ends the loop.
            for (int i = _killFeed.Count - 1; i >= 0 && shown < 7; i--, shown++)
            {
                (float time, int tank, int by, DeathCause cause) = _killFeed[i];
                float age = _time - time;
                if (age > 9f)
                {
                    break;
                }

                // The row fades out over its last 1.5 seconds: at age 8.25 alpha is 0.5, and
                // anything younger than 7.5 is fully opaque.
                float alpha = Mathf.Clamp01((9f - age) / 1.5f);
                string killed = Colored(tank);
                // A known killer gives the "killed" line. Your own ceiling death gets a gold line
                // of its own. Any other death is worded by its cause, and unknown causes fall back
                // to "mayhem.out".
                string line = by >= 0
                    ? GameText.Get("mayhem.killed", Colored(by), killed)
                    : cause == DeathCause.Ceiling && tank == _localTank
                        ? "<color=#FFD24A>" + GameText.Get("mega.ceiling_out_you") + "</color>"
                        : GameText.Get(cause == DeathCause.Drowned ? "mayhem.drowned"
                            : cause == DeathCause.Ceiling ? "mega.ceiling_out" : cause == DeathCause.Left ? "mayhem.left"
                            : cause == DeathCause.FellOffMap ? "mayhem.fell" : "mayhem.out", killed);

                Rect r = new Rect(w - 24f - 380f, y, 380f, 24f);
                if (Mega && r.yMax > _edgeBottom - 20f)
                {
                    break; // the feed stops above the bottom edge
                }

                // _killFeedArea grows to the union of the drawn rows. It was reset to zero above,
                // so when no row is drawn it has zero width, which UnderHudPanel reads as no feed.
                _killFeedArea = _killFeedArea.width <= 0f ? r : Rect.MinMaxRect(
                    Mathf.Min(_killFeedArea.xMin, r.xMin), Mathf.Min(_killFeedArea.yMin, r.yMin),
                    Mathf.Max(_killFeedArea.xMax, r.xMax), Mathf.Max(_killFeedArea.yMax, r.yMax));
                NeonGui.Fill(r, new Color(0.05f, 0.03f, 0.1f, 0.55f * alpha));
                UiKit.Text(new Rect(r.x + 8f, r.y, r.width - 16f, r.height), line, 14, TextAnchor.MiddleRight,
                    new Color(1f, 1f, 1f, alpha), ImpactHold, UiKit.Body);
                y += 28f;
            }
        }

        /// <summary>A tank's name in rich text: gold for your own, white for anyone else.</summary>
        string Colored(int tank)
        {
            // The gold is the same as the one used for your own ceiling-death line.
            string name = TankName(_match.Tanks[tank]);
            string color = tank == _localTank ? "#FFD24A" : "#FFFFFF";
            return $"<color={color}>{name}</color>";
        }

        void DrawOutOfReach(float w, float h)
        {
            int you = FocusTank;
            if (you < 0)
            {
                return;
            }

            float yourX = FixConvert.ToFloat(_match.Tanks[you].Position.X);
            int left = 0, right = 0;
            foreach (TankState tank in _match.Tanks)
            {
                // Living tanks out of reach are counted by side relative to the focus; InReach
                // measures from the same focus tank.
                if (tank.Alive && !InReach(tank))
                {
                    if (FixConvert.ToFloat(tank.Position.X) < yourX)
                    {
                        left++;
                    }
                    else
                    {
                        right++;
                    }
                }
            }

            float mid = h / 2f - 20f;
            if (left > 0)
            {
                UiKit.Text(new Rect(12f, mid, LabelMinTop, MinZoom), "◀ " + left, 24, TextAnchor.MiddleLeft, new Color(1f, 1f, 1f, 0.75f));
            }

            // Keep the count clear of the minimap on tall fields.
            float rightEdge = TallField && _minimapRect.width > 0f ? _minimapRect.x - 8f : w - 12f;
            if (right > 0)
            {
                UiKit.Text(new Rect(rightEdge - LabelMinTop, mid, LabelMinTop, MinZoom), right + " ▶", 24,
                    TextAnchor.MiddleRight, new Color(1f, 1f, 1f, 0.75f));
            }
        }

        void DrawPlacement(float w, float h)
        {
            if (_localTank < 0)
            {
                return;
            }

            int place = _match.PlacementOf(_localTank);
            // A place of 0 or less means the local tank has not finished yet.
            if (place <= 0)
            {
                return; // no place yet
            }

            // The first frame with a place starts the banner clock; it is not reset here.
            if (_placedAt < 0f)
            {
                _placedAt = _time;
            }

            // The banner shows for six seconds, but once the match is finished it stays up.
            if (_time - _placedAt > 6f && _match.Phase != MatchPhase.Finished)
            {
                return;
            }

            string text = place == 1 ? GameText.Get("mayhem.you_won") : GameText.Get("mayhem.you_placed", place, _match.Tanks.Count);
            UiKit.Text(new Rect(0f, h * 0.3f, w, LabelSlide), text, 48, TextAnchor.MiddleCenter,
                place == 1 ? UiKit.Gold : Color.white, 3f);
        }

        /// <summary>Once your tank is down: watch the survivors one by one, or roam freely.</summary>
        void DrawSpectate(float w, float h)
        {
            // Shown only while your tank is dead and the match is still running.
            if (_localTank < 0 || _match.Tanks[_localTank].Alive || _match.Phase == MatchPhase.Finished)
            {
                return;
            }

            Rect box = new Rect(w / 2f - 300f, h - 76f, 600f, 60f);
            UiKit.Draw(box, "panel");
            int focus = FocusTank;
            string who = _mayhemFreeCam
                ? GameText.Get("mayhem.free_camera")
                : GameText.Get("mayhem.watching", focus >= 0 ? TankName(_match.Tanks[focus]) : "-");
            UiKit.Text(new Rect(box.x + LabelSlide, box.y, box.width - 140f - 150f, box.height), who, 18,
                TextAnchor.MiddleCenter, Color.white, 1.5f);
            if (UiKit.Button(new Rect(box.x + 10f, box.y + 10f, 50f, MinZoom), "◀", UiKit.Kind.Plate, null, 18))
            {
                CycleSpectate(-1);
            }

            if (UiKit.Button(new Rect(box.xMax - 210f, box.y + 10f, 50f, MinZoom), "▶", UiKit.Kind.Plate, null, 18))
            {
                CycleSpectate(+1);
            }

            if (UiKit.Button(new Rect(box.xMax - 150f, box.y + 10f, 140f, MinZoom),
                GameText.Get(_mayhemFreeCam ? "mayhem.follow" : "mayhem.free_camera")))
            {
                _mayhemFreeCam = !_mayhemFreeCam;
                _freeLook = _mayhemFreeCam;
                // Entering free look starts from the camera's current position, so the view does
                // not jump.
                if (_freeLook)
                {
                    _cameraTarget = _camera.transform.position;
                }
            }
        }

        void CycleSpectate(int step)
        {
            // Candidates are the living tanks from left to right by raw x, with index breaking
            // ties, so the arrows step across the field.
            List<TankState> options = _match.Tanks.Where(t => t.Alive).OrderBy(t => t.Position.X.Raw).ThenBy(t => t.Index).ToList();
            if (options.Count == 0)
            {
                return;
            }

            int at = options.FindIndex(t => t.Index == FocusTank);
            // If the focus is not in the list, the first option is picked and step is ignored.
            // Otherwise the double modulo wraps both ways: at 0 with step −1 among 5 options gives
            // (−1 % 5 + 5) % 5 = 4.
            _spectate = options[((at < 0 ? 0 : at + step) % options.Count + options.Count) % options.Count].Index;
            // Free camera and shell follow are cleared so the camera goes straight to the chosen
            // tank.
            _mayhemFreeCam = false;
            _freeLook = false;
            _followShell = -1;
        }

        /// <summary>Shots can fast-forward Mayhem's bots too, so their cards are quick.</summary>
        internal void QuickBots()
        {
            // With no Mayhem bots this does nothing.
            if (_mayhemBots != null)
            {
                _mayhemBots.Quick = true;
            }
        }

        /// <summary>Mega-terrain: a field with a ceiling.</summary>
        bool Mega => _match != null && _match.HasCeiling;

        /// <summary>
        /// Tall fields are mega fields more than 3070 terrain pixels high.
        /// </summary>
        bool TallField => Mega && _match.Terrain.Height > 3070;

        /// <summary>The visible window on tall fields, padded by a margin.</summary>
        Rect? CullRect()
        {
            if (!TallField || _camera == null)
            {
                return null;
            }

            Vector3 at = _camera.transform.position;
            float vertical = _camera.orthographicSize + CullMargin;
            // Half-extents come from the orthographic size plus CullMargin; size 10, aspect 1.6
            // and margin 5 give a 42 × 30 rect centred on the camera.
            float horizontal = _camera.orthographicSize * _camera.aspect + CullMargin;
            return new Rect(at.x - horizontal, at.y - vertical, 2f * horizontal, 2f * vertical);
        }

        /// <summary>On mega fields, a view with too many living tanks in it switches to compact labels.</summary>
        bool CompactLabels
        {
            get
            {
                if (!Mega)
                {
                    return false;
                }

                // The count is refreshed once per frame (Time.frameCount); other calls in the same
                // frame reuse _tanksInView.
                if (_tanksInViewFrame != Time.frameCount)
                {
                    _tanksInViewFrame = Time.frameCount;
                    Vector3 at = _camera.transform.position;
                    float half = _camera.orthographicSize;
                    // Unlike CullRect, this rect has no margin: only tanks actually on screen
                    // count.
                    Rect view = new Rect(at.x - half * _camera.aspect, at.y - half, 2f * half * _camera.aspect, 2f * half);
                    _tanksInView = 0;
                    for (int i = 0; i < _match.Tanks.Count; i++)
                    {
                        if (_match.Tanks[i].Alive && view.Contains(_tankViews[i].Position))
                        {
                            _tanksInView++;
                        }
                    }
                }

                return _tanksInView > MegaFullLabels;
            }
        }

        /// <summary>Your own tank and the one you are watching keep their full labels.</summary>
        bool KeepsFullLabel(TankState tank) => tank.Index == _localTank || tank.Index == FocusTank;

        /// <summary>
        /// The &amp;&amp; evaluates CompactLabels first, so _tanksInView is already current for
        /// this frame when it is compared.
        /// </summary>
        bool NoLabels => CompactLabels && _tanksInView > MegaNoLabels;

        /// <summary>Only a few tanks come out of cull per frame.</summary>
        bool MayUncull()
        {
            // The budget resets on the first call of each new frame.
            if (_uncullFrame != Time.frameCount)
            {
                _uncullFrame = Time.frameCount;
                _uncullCount = 0;
            }

            // The post-increment lets the first eight calls in a frame return true. Every call
            // uses up a slot, even one that is refused.
            return _uncullCount++ < 8;
        }

        /// <summary>Are tanks small enough on screen for impostors? Switches with some hysteresis.</summary>
        bool FarView()
        {
            if (NoImpostors || _camera == null)
            {
                return false;
            }

            // On-screen height of a tank: the visible world height, 2 × orthographic size, maps to
            // Screen.height, so doubling the size halves the pixels.
            float pixels = TankPixelsTall * Screen.height / (2f * _camera.orthographicSize);
            // The view turns far below 16 pixels and turns near again only at 22 or more; between
            // those, for example at 18, it keeps its last mode.
            _far = _far ? pixels < 22f : pixels < 16f;
            return _far;
        }

        /// <summary>How many tanks are drawn, and how many of them show impostors.</summary>
        internal (int drawn, int impostors) ShotsTanksDrawn
        {
            get
            {
                int drawn = 0, imposted = 0;
                foreach (TankView view in _tankViews)
                {
                    // The two counts are independent; an impostor view that is not culled adds to
                    // both.
                    drawn += view.Culled ? 0 : 1;
                    imposted += view.ShowsImpostor ? 1 : 0;
                }

                return (drawn, imposted);
            }
        }

        void NoteUncull(TankView view, long since)
        {
            // Stopwatch ticks since since are converted to milliseconds through
            // Stopwatch.Frequency.
            double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - since) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            // Kind 0 is a view's first showing and kind 1 any later uncull. The flag is cleared,
            // so each view counts as first only once.
            int kind = view.FirstShown ? 0 : 1;
            view.FirstShown = false;
            _uncullCount5[kind]++;
            _uncullMs5[kind] += ms;
            _uncullFrameMs += ms;
        }

        /// <summary>Is this rect under the kill feed or the minimap?</summary>
        bool UnderHudPanel(Rect r)
        {
            if (!Mega)
            {
                return false;
            }

            // Both panels are padded by 6 on every side; a zero width means the panel was not
            // drawn.
            if (_killFeedArea.width > 0f && r.Overlaps(new Rect(_killFeedArea.x - 6f, _killFeedArea.y - 6f, _killFeedArea.width + 12f, _killFeedArea.height + 12f)))
            {
                return true;
            }

            return _minimapRect.width > 0f &&
                   r.Overlaps(new Rect(_minimapRect.x - 6f, _minimapRect.y - 6f,
                       _minimapRect.width + 12f, _minimapRect.height + 12f));
        }

        void DrawCompactLabel(float x, float y, TankState tank)
        {
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }

            // A 34 × 5 health bar centred on x, with its bottom edge 4 above y, drawn inside a
            // 1-pixel dark frame.
            Rect bar = new Rect(x - 17f, y - 5f - 4f, 34f, 5f);
            NeonGui.Fill(new Rect(bar.x - 1f, bar.y - 1f, bar.width + 2f, bar.height + 2f), new Color(0.05f, 0.03f, 0.1f, FlightZoomExtra));
            // A tank with no max HP shows an empty bar; 30 of 120 HP fills a quarter, 8.5 wide.
            float fraction = tank.MaxHp > 0 ? Mathf.Clamp01(tank.Hp / (float)tank.MaxHp) : 0f;
            NeonGui.Fill(new Rect(bar.x, bar.y, bar.width * fraction, bar.height), MayhemColor(tank.Index));
            if (_match.Phase == MatchPhase.Aiming && _match.IsTurnOf(tank.Index))
            {
                // A thin gold line above the bar marks the tank whose turn it is while aiming.
                NeonGui.Fill(new Rect(bar.x - 1f, bar.y - 3f, bar.width + 2f, 1.5f), Palette.Gold);
            }
        }

        /// <summary>Tall fields start every other tank culled and hook into the render pipeline.</summary>
        void MegaAfterSetup()
        {
            if (!TallField)
            {
                return;
            }

            // Every view except the local tank's starts culled.
            for (int i = 0; i < _tankViews.Count; i++)
            {
                if (i != _localTank)
                {
                    _tankViews[i].RenderCulled(0f);
                }
            }

            // Subscribe exactly once, even when set up again.
            RenderPipelineManager.beginContextRendering -= MegaRenderBegins;
            RenderPipelineManager.endContextRendering -= MegaRenderEnds;
            RenderPipelineManager.beginContextRendering += MegaRenderBegins;
            RenderPipelineManager.endContextRendering += MegaRenderEnds;
        }
    }
}
