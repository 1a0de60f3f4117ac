/*
 * Times mega-match rendering, setup steps, named code sections and whole frames, and logs slow
 * spots plus a summary every five seconds. It also draws the ceiling (a tiling cloud strip, a
 * glowing edge and a status bar) and reacts to match events. It reads the gamepad for driving,
 * aiming, shot cycling, the ability and emote radial wheels, the teleport marker and the camera,
 * and plays pad rumble and phone haptics. `_wheel` is the shared gate: while a wheel is open,
 * movement, aiming and look panning stand still. `Lap` and `SubLap` fill `_lapMax` and
 * `_subSum`/`_subMax`, which `MegaFrameStats` prints and resets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using TankTyrant.Bots;
using TankTyrant.Localization;
using TankTyrant.Pad;
using TankTyrant.Sim;
using TankTyrant.Sim.Match;
using TankTyrant.Sim.Tanks;
using TankTyrant.Sim.Terrain;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class MatchController : MonoBehaviour
    {
        /// <summary>
        /// Unhooks both render callbacks. Removing a delegate that was never added does nothing for
        /// a C# event, so a second call is harmless.
        /// </summary>
        private void MegaRenderStop()
        {
            RenderPipelineManager.beginContextRendering -= MegaRenderBegins;
            RenderPipelineManager.endContextRendering -= MegaRenderEnds;
        }

        /// <summary>
        /// Saves the gen-0 GC count and restarts the clock when context rendering begins, so
        /// `MegaRenderEnds` can measure that render and the collections during it.
        /// </summary>
        private void MegaRenderBegins(ScriptableRenderContext context, List<Camera> cameras)
        {
            _gcAtRender = GC.CollectionCount(0);
            _renderClock.Restart();
        }

        private void MegaRenderEnds(ScriptableRenderContext context, List<Camera> cameras)
        {
            double ms = _renderClock.Elapsed.TotalMilliseconds;
            // Only renders over 200 ms are logged. For example, 250 ms with the gen-0 count going
            // from 40 to 42 logs "2 GCs during it".
            if (ms > 200d)
            {
                Debug.Log(string.Format("[Mega] long drawing {0:0} ms (frame {1}, {2} GCs during it)",
                    ms, Time.frameCount, GC.CollectionCount(0) - _gcAtRender));
            }
        }

        /// <summary>
        /// Logs the time since the clock was last restarted under the step's label, then restarts
        /// it, so consecutive calls give each step its own duration instead of a running total.
        /// When `TallField` is false the clock is not restarted and keeps accumulating.
        /// </summary>
        private void SetupMark(Stopwatch clock, string part)
        {
            if (!TallField)
            {
                return;
            }
            Debug.Log(string.Format("[Mega] setup {0}: {1} ms", part, clock.ElapsedMilliseconds));
            clock.Restart();
        }

        /// <summary>
        /// Stores the time since the previous `Lap` as that part's maximum for the current stats
        /// window. A null part only restarts the stopwatch, which marks where timing starts without
        /// charging any part.
        /// </summary>
        private void Lap(string part)
        {
            if (!TallField)
            {
                return;
            }
            if (part != null)
            {
                double ms = _lap.Elapsed.TotalMilliseconds;
                // Keeps the larger of the stored and new values, e.g. stored 3.2 and new 5.1 gives
                // 5.1. The first sighting of a part stores ms as is.
                _lapMax[part] = _lapMax.TryGetValue(part, out double max) ? Math.Max(max, ms) : ms;
            }
            _lap.Restart();
        }

        /// Sums the time since the last sub-lap into the given part; a new frame first folds the sums into the maxima.
        private void SubLap(int part)
        {
            if (!TallField)
            {
                return;
            }
            // The first `SubLap` of a frame closes the previous frame: each slot's max becomes
            // max(max, sum) and its sum resets. The maxima are therefore worst whole-frame totals
            // per part, not worst single intervals.
            if (_subFrame != Time.frameCount)
            {
                _subFrame = Time.frameCount;
                for (int i = 0; i < 4; i++)
                {
                    _subMax[i] = Math.Max(_subMax[i], _subSum[i]);
                    _subSum[i] = 0d;
                }
            }
            // A negative part only restarts the stopwatch, marking the start of a timed section. A
            // part of 4 or more would index past the four slots.
            if (part >= 0)
            {
                _subSum[part] += _subLap.Elapsed.TotalMilliseconds;
            }
            _subLap.Restart();
        }

        /// <summary>
        /// Runs once per frame. The first call after setup only logs that frame and seeds the
        /// baselines. Later calls log any frame over 200 ms and count frames and the worst delta.
        /// Once five seconds of real time have passed, they print a summary and start a new window.
        /// </summary>
        private void MegaFrameStats()
        {
            float now = Time.realtimeSinceStartup;
            float frameMs = Time.unscaledDeltaTime * 1000f;
            var (drawn, impostors) = ShotsTanksDrawn;
            // A negative `_megaStatsFrom` means "not started". After the first call it holds the
            // start time of the current five-second window.
            if (_megaStatsFrom < 0f)
            {
                _megaStatsFrom = now;
                Debug.Log(string.Format("[Mega] first frame after setup: {0:0} ms (frame {1}; the setup itself is in the 'set up in' line)",
                    frameMs, Time.frameCount));
                _gcSeen = GC.CollectionCount(0);
                // The uncull time collected so far moves into the "last" slot, so a long-frame log
                // reports the rig-showing cost of the frame before it.
                _uncullFrameMsLast = _uncullFrameMs;
                _uncullFrameMs = 0d;
                return;
            }

            int gcs = GC.CollectionCount(0);
            if (frameMs > 200f)
            {
                Debug.Log(string.Format("[Mega] long frame {0:0} ms (frame {1}): {2} rigs, {3} impostors, camera {4:0}, rigs shown the frame before {5:0} ms, {6} GCs since the last frame, heap {7} MB",
                    frameMs, Time.frameCount, drawn, impostors,
                    _camera != null ? _camera.orthographicSize : 0f,
                    _uncullFrameMsLast, gcs - _gcSeen, GC.GetTotalMemory(false) / 1048576L));
            }
            // The GC baseline moves forward every frame, so a long-frame log counts only
            // collections since the previous frame.
            _gcSeen = gcs;
            _uncullFrameMsLast = _uncullFrameMs;
            _uncullFrameMs = 0d;
            _megaFrames++;
            _megaWorstFrame = Mathf.Max(_megaWorstFrame, Time.unscaledDeltaTime);
            // Frames inside the window only update the counters. The summary waits until at least
            // 5 s of real time have passed.
            if (now - _megaStatsFrom < 5f)
            {
                return;
            }

            var parts = new StringBuilder();
            foreach (KeyValuePair<string, double> lap in _lapMax)
            {
                parts.Append(string.Format(" {0} {1:0}", lap.Key, lap.Value));
            }
            _lapMax.Clear();
            for (int i = 0; i < 4; i++)
            {
                // `Math.Max` with the running sum includes the current, unfinished frame, so a
                // spike in it is not lost. Only the max is cleared here; `SubLap` folds and resets
                // the sums.
                parts.Append(string.Format(" {0} {1:0}", SubNames[i], Math.Max(_subMax[i], _subSum[i])));
                _subMax[i] = 0d;
            }
            // Each average is guarded against a zero count. For example, 4 first-time rigs costing
            // 6 ms in total print 1.50 ms each. Slot 0 is the first-time count and slot 1 the
            // repeat count.
            string uncull = string.Format("; rigs into view: {0} first time ({1:0.00} ms each), {2} again ({3:0.00} ms each)",
                _uncullCount5[0], _uncullCount5[0] > 0 ? _uncullMs5[0] / _uncullCount5[0] : 0d,
                _uncullCount5[1], _uncullCount5[1] > 0 ? _uncullMs5[1] / _uncullCount5[1] : 0d);
            for (int i = 0; i < 2; i++)
            {
                _uncullCount5[i] = 0;
                _uncullMs5[i] = 0d;
            }
            // fps is frames divided by the window length, e.g. 290 frames over 5.2 s gives 55.8
            // fps.
            Debug.Log(string.Format("[Mega] {0:0.0} fps, slowest frame {1:0} ms, {2} of {3} tanks drawn, {4} as impostors, {5} alive, wave {6}, ceiling {7} px; worst ms per part:{8}{9}",
                _megaFrames / (now - _megaStatsFrom), _megaWorstFrame * 1000f, drawn, _tankViews.Count, impostors,
                _match.AliveCount, _match.WaveNumber, _match.CeilingPixel, parts, uncull));
            _megaStatsFrom = now;
            _megaFrames = 0;
            _megaWorstFrame = 0f;
        }

        /// A horizontally tiling strip of cloud bumps hanging down from the ceiling.
        private static Texture2D MakeCloudTexture()
        {
            // Repeat wrap lets `DrawCeiling` pass texture coordinates beyond 1, so the 512-pixel
            // strip tiles across the screen.
            var texture = new Texture2D(512, 128, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
                name = "Ceiling clouds"
            };
            var pixels = new Color32[512 * 128];
            // `edge[x]` is the lowest texture row, counted from the bottom as `SetPixels32` stores
            // rows, that the cloud reaches in column x. It starts at 128, meaning no cloud, and
            // each bump lowers it.
            var edge = new float[512];
            for (int x = 0; x < 512; x++)
            {
                edge[x] = 128f;
            }
            // Ten bumps, for i = -1..8, spaced 64 px apart with small integer jitter. For i = 2:
            // centre = 128 + 32 + (74 % 11 − 5) = 163, radius = 36 + (114 % 4)·5 = 46, baseY = 76.
            // Every bump bottoms out at y = 30, because baseY − radius = 30.
            for (int i = -1; i <= 8; i++)
            {
                float centre = i * 64f + 32f + (i * 37 % 11 - 5);
                float radius = 36f + (i * 53 + 8) % 4 * 5f;
                float baseY = 30f + radius;
                for (int x = 0; x < 512; x++)
                {
                    // Testing each bump at offsets of −512, 0 and +512 lets bumps near one border
                    // also shape the opposite border. The first and last columns then match, and
                    // the strip tiles without a seam.
                    foreach (int wrap in new[] { -512, 0, 512 })
                    {
                        float dx = x - (centre + wrap);
                        if (Mathf.Abs(dx) < radius)
                        {
                            // This is the lower half of the circle: at dx = 0 it reaches baseY −
                            // radius, and it rises toward baseY at the bump's sides. `Min` keeps
                            // the deepest bump where bumps overlap.
                            float top = baseY - Mathf.Sqrt(radius * radius - dx * dx);
                            edge[x] = Mathf.Min(edge[x], top);
                        }
                    }
                }
            }

            var rim = new Color(0.17f, 0.11f, 0.3f, 1f);
            var light = new Color(0.9f, 0.85f, 1f, 1f);
            var mid = new Color(0.5f, 0.4f, 0.8f, 0.94f);
            var deep = new Color(0.3f, 0.22f, 0.56f, 0.96f);
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 512; x++)
                {
                    // depth is the number of rows above the cloud edge. Pixels below −1.2 are
                    // transparent, −1.2..0 is an antialiased rim fade, 0..3 is solid rim, 3..9
                    // blends light into mid, and deeper pixels blend mid into deep by absolute
                    // row, from row 40 up to 128.
                    float depth = y - edge[x];
                    Color colour;
                    if (depth < -1.2f)
                    {
                        colour = new Color(0f, 0f, 0f, 0f);
                    }
                    else if (depth < 0f)
                    {
                        // Alpha rises with depth across the fade, e.g. depth −0.6 gives alpha 0.6.
                        colour = new Color(rim.r, rim.g, rim.b, Mathf.Clamp01(depth + 1.2f));
                    }
                    else if (depth < 3f)
                    {
                        colour = rim;
                    }
                    else if (depth < 9f)
                    {
                        colour = Color.Lerp(light, mid, (depth - 3f) / 6f);
                    }
                    else
                    {
                        colour = Color.Lerp(mid, deep, Mathf.Clamp01((y - 40f) / 88f));
                    }
                    pixels[y * 512 + x] = colour;
                }
            }
            texture.SetPixels32(pixels);
            // Uploads without mipmaps and marks the texture as no longer readable. The pixels
            // cannot be read back from the CPU afterwards.
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Draws only in Repaint events and only in mega mode. `scale` converts screen pixels into
        /// GUI units and is divided out of every measure below.
        /// </summary>
        private void DrawCeiling(float scale, float w, float h)
        {
            if (!Mega || Event.current.type != EventType.Repaint)
            {
                return;
            }
            // The ceiling's pixel value is halved to get the world Y passed to `GuiScreenPoint`.
            float ceilingY = _match.CeilingPixel / 2f;
            // The point's y is flipped against `Screen.height` into a top-down GUI y, then scaled.
            // If the edge is at or above −4, it is off the top of the screen and nothing is drawn.
            float edgeY = (Screen.height - GuiScreenPoint(new Vector3(0f, ceilingY, 0f)).y) / scale;
            if (edgeY <= -4f)
            {
                return;
            }
            // The cloud texture is built the first time the ceiling is visible and cached in
            // `_cloudTex` after that.
            if (_cloudTex == null)
            {
                _cloudTex = MakeCloudTexture();
            }
            // An orthographic camera shows 2 × orthographicSize world units over `Screen.height`
            // pixels. For example, size 100 at 1080 px and scale 1 gives 5.4 GUI units per world
            // unit, a 297-unit-tall cloud band and 1188 units per texture repeat.
            float pixelsPerUnit = Screen.height / (2f * _camera.orthographicSize) / scale;
            float cloudHeight = 55f * pixelsPerUnit;
            float cloudWidth = 220f * pixelsPerUnit;
            float cloudTop = edgeY - cloudHeight;
            // The screen above the clouds is filled with six bands. t falls from about 0.92 at the
            // top band to 0.08 at the bottom, so the top band is darkest. The +1 on each height
            // overlaps the bands so no gap shows between them.
            if (cloudTop > 0f)
            {
                const int bands = 6;
                for (int i = 0; i < bands; i++)
                {
                    float top = cloudTop * i / bands;
                    float bottom = cloudTop * (i + 1) / bands;
                    float t = 1f - (i + 0.5f) / bands;
                    NeonGui.Fill(new Rect(0f, top, w, bottom - top + 1f),
                        Color.Lerp(new Color(0.3f, 0.22f, 0.56f, 0.82f), new Color(0.2f, 0.14f, 0.4f, 0.9f), t));
                }
            }
            // pulse swings between 0.35 and 0.75, one cycle about every 3.9 s, and scales the
            // alpha of a 6-unit glow and a 3-unit core line centred on the edge.
            float pulse = 0.55f + 0.2f * Mathf.Sin(_time * 1.6f);
            NeonGui.Fill(new Rect(0f, edgeY - 3f, w, 6f), new Color(0.8f, 0.72f, 1f, 0.22f * pulse));
            NeonGui.Fill(new Rect(0f, edgeY - 1.5f, w, 3f), new Color(0.93f, 0.88f, 1f, 0.75f * pulse));
            // u is the world x of the camera's left edge plus a drift of 3 units per second,
            // divided by 220, the world width of one texture repeat. The clouds stay fixed to the
            // world while the camera pans and creep slowly sideways. w / cloudWidth sets how many
            // repeats cover the screen.
            float left = _camera.transform.position.x - _camera.orthographicSize * _camera.aspect;
            float drift = _time * 3f;
            float u = (left + drift) / 220f;
            GUI.DrawTextureWithTexCoords(new Rect(0f, cloudTop, w, cloudHeight), _cloudTex, new Rect(u, 0f, w / cloudWidth, 1f));
        }

        /// <summary>
        /// Chooses the bar text in priority order: a countdown before the ceiling starts, then the
        /// distance above the focused tank if it is alive, otherwise the ceiling height as a share
        /// of the terrain height. The start notice overrides all three.
        /// </summary>
        private void DrawCeilingLine(float w, float h)
        {
            if (!Mega)
            {
                return;
            }
            string text;
            Color colour = new Color(0.84f, 0.78f, 1f);
            int focus = FocusTank;
            bool danger = false;
            if (_match.CeilingStartsInTicks > 0)
            {
                // Ticks are divided by 60 and rounded up, e.g. 3700 ticks gives 61.67, then 62 s,
                // then "1:02".
                int seconds = Mathf.CeilToInt(_match.CeilingStartsInTicks / 60f);
                text = GameText.Get("mega.ceiling_in", string.Format("{0}:{1:00}", seconds / 60, seconds % 60));
            }
            else if (focus >= 0 && _match.Tanks[focus].Alive)
            {
                // Distance is measured in steps of 230 pixels from a point 48 pixels above the
                // tank's position. For example, ceiling 1000 and tank top 600 give 1.74: not
                // danger, and whole = 1 selects the singular text. Anything under 1.5 shows the
                // danger text.
                int tankTop = TerrainMap.ToPixel(_match.Tanks[focus].Position.Y) + 48;
                float heights = (_match.CeilingPixel - tankTop) / 230f;
                danger = heights < 1.5f;
                int whole = Mathf.FloorToInt(heights);
                text = danger
                    ? GameText.Get("mega.ceiling_danger")
                    : whole == 1 ? GameText.Get("mega.ceiling_above_one") : GameText.Get("mega.ceiling_above", whole);
                if (danger)
                {
                    // Blinks on a 0.8 s cycle: pink for the first 0.5 s, pale for the last 0.3 s.
                    colour = Mathf.Repeat(Time.unscaledTime, 0.8f) < 0.5f ? new Color(1f, 0.55f, 0.75f) : new Color(1f, 0.85f, 0.95f);
                }
            }
            else
            {
                // `Max(1, …)` keeps a zero terrain height from dividing by zero. For example, a
                // ceiling at 1500 on 2000-pixel terrain shows 75.
                text = GameText.Get("mega.ceiling_height",
                    Mathf.RoundToInt(100f * _match.CeilingPixel / Mathf.Max(1, _match.Terrain.Height)));
            }

            float since = _time - _ceilingNoticeAt;
            // The start notice replaces the normal text for 4 s after CeilingMoving.
            // _ceilingNoticeAt is only set when effects aren't quiet.
            bool notice = since >= 0f && since < 4f;
            if (notice)
            {
                text = GameText.Get("mega.ceiling_starts");
            }
            // During the notice, flash swings between 0 and 1 at 6 rad/s, brightening the bar's
            // background and underline.
            float flash = notice ? 0.5f + 0.5f * Mathf.Sin(since * 6f) : 0f;
            // A fixed 460 × 28 bar, centred horizontally, 112 GUI units from the top.
            var bar = new Rect(w / 2f - 230f, 112f, 460f, 28f);
            NeonGui.Fill(bar, new Color(0.1f + 0.2f * flash, 0.06f + 0.12f * flash, 0.2f + 0.3f * flash, danger || notice ? 0.82f : 0.62f));
            NeonGui.Fill(new Rect(bar.x, bar.yMax - 2f, bar.width, 2f), new Color(0.8f, 0.7f, 1f, 0.7f + 0.3f * flash));
            UiKit.Text(bar, "▼  " + text, 16, TextAnchor.MiddleCenter, notice ? new Color(1f, 0.95f, 1f) : colour, 1.2f, UiKit.Body);
        }

        /// <summary>
        /// In mega mode a vanished shell gets a small lilac flash at its point, and the ceiling
        /// start records the time that `DrawCeilingLine` reads for its notice. Both are skipped
        /// while effects are quiet.
        /// </summary>
        private void MegaEvent(MatchEvent e)
        {
            switch (e.Kind)
            {
                case MatchEventKind.ShellVanished:
                    if (!_effects.Quiet)
                    {
                        _effects.Flash(FixConvert.ToVector2(e.Point), 9f, new Color(0.82f, 0.74f, 1f), 0.45f);
                    }
                    break;
                case MatchEventKind.CeilingMoving:
                    if (!_effects.Quiet)
                    {
                        _ceilingNoticeAt = _time;
                    }
                    break;
            }
        }

        /// <summary>
        /// Gates all pad reading: a pad is present, input isn't blocked, attract mode is off and
        /// there is a local tank.
        /// </summary>
        private bool PadReady => PadInput.Pad != null && !InputBlocked && !Attract && _localTank >= 0;

        /// <summary>
        /// Returns −1, 0 or 1. It returns 0 while a wheel is open or the pad steers the teleport
        /// marker, since the left stick drives those. Left wins if both sides are held, and the
        /// stick needs a deflection past 0.45.
        /// </summary>
        private int PadMove()
        {
            if (!PadReady || _wheel != PadWheel.None || _padTeleport.HasValue)
            {
                return 0;
            }
            float x = PadInput.LeftStick.x;
            if (PadInput.Held(PadButton.DpadLeft) || x < -0.45f)
            {
                return -1;
            }
            if (PadInput.Held(PadButton.DpadRight) || x > 0.45f)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// While a wheel is open or the right stick is looking around, the aim stepper is cleared
        /// so no held repeat carries over. Otherwise each whole step from the right stick's Y moves
        /// `_localAim`, clamped to the tank definition's angle range.
        /// </summary>
        private void ReadPadAim(float dt)
        {
            if (!PadReady || _wheel != PadWheel.None || PadLooking)
            {
                _padAim.Clear();
                return;
            }
            int step = _padAim.Step(PadInput.RightStick.y, dt);
            if (step == 0)
            {
                return;
            }
            TankDefinition definition = _match.Tanks[_localTank].Definition;
            _localAim = Mathf.Clamp(_localAim + step, definition.MinAngle, definition.MaxAngle);
        }

        private bool PadLooking => PadInput.Held(PadAction.LookAround) || _padLookSticky;

        /// Shot cycling and the two radial wheels. True while a wheel is open, so the rest of the pad input waits.
        private bool ReadPadActions(bool myTurn)
        {
            if (!PadReady)
            {
                _wheel = PadWheel.None;
                return false;
            }
            // Shots cycle only on the local turn and not while charging. +1 mod 3 moves forward
            // and +2 mod 3 moves back without going negative, e.g. shot 0 backwards becomes 2.
            if (myTurn && !_charging)
            {
                if (PadInput.Pressed(PadAction.NextShot))
                {
                    _shot = (ShotKind)(((int)_shot + 1) % 3);
                }
                if (PadInput.Pressed(PadAction.PrevShot))
                {
                    _shot = (ShotKind)(((int)_shot + 2) % 3);
                }
            }
            // A wheel opens only when none is open and the player isn't charging. The ability
            // wheel wins if both buttons are pressed in the same frame, and the emote wheel also
            // stays shut while `PadTutorialNext` is true.
            if (_wheel == PadWheel.None && !_charging)
            {
                if (PadInput.Pressed(PadAction.AbilityWheel))
                {
                    OpenWheel(PadWheel.Abilities);
                }
                else if (PadInput.Pressed(PadAction.EmoteWheel) && !PadTutorialNext)
                {
                    OpenWheel(PadWheel.Emotes);
                }
            }
            if (_wheel == PadWheel.None)
            {
                return false;
            }

            // Whichever stick is pushed further picks the slot. `Radial.Pick` returns a negative
            // value near the centre, and the last valid pick is kept, so letting the stick spring
            // back before confirming keeps the choice.
            int count = _wheel == PadWheel.Abilities ? AbilityWheelIcons.Length : EmoteKeys.Length;
            Vector2 left = PadInput.LeftStick;
            Vector2 right = PadInput.RightStick;
            Vector2 stick = left.sqrMagnitude >= right.sqrMagnitude ? left : right;
            int pick = Radial.Pick(stick.x, stick.y, count, 0.5f);
            if (pick >= 0)
            {
                _wheelPick = pick;
            }
            PadAction opener = _wheel == PadWheel.Abilities ? PadAction.AbilityWheel : PadAction.EmoteWheel;
            // Back closes the wheel without using it. Fire, or releasing the button that opened
            // the wheel, uses the last pick if there is one, then closes. True is still returned
            // on the frame the wheel closes.
            if (PadInput.BackPressed)
            {
                _wheel = PadWheel.None;
            }
            else if (PadInput.Pressed(PadAction.Fire) || PadInput.Released(opener))
            {
                if (_wheelPick >= 0)
                {
                    UseWheel(_wheel, _wheelPick);
                }
                _wheel = PadWheel.None;
            }
            return true;
        }

        /// <summary>
        /// The pick resets to −1, so confirming without moving a stick does nothing.
        /// </summary>
        private void OpenWheel(PadWheel wheel)
        {
            _wheel = wheel;
            _wheelPick = -1;
            GameAudio.Play("klik", 0.4f);
        }

        /// <summary>
        /// An emote slot index is the emote index. Ability slots are 0 repair item, 1 teleport, 2
        /// dome, 3 anti-air, and any other slot skips the turn. This order must match
        /// `AbilityWheelIcons`, `WheelUsable` and the label array in `DrawPadWheel`.
        /// </summary>
        private void UseWheel(PadWheel wheel, int pick)
        {
            if (wheel == PadWheel.Emotes)
            {
                SendEmote(pick);
                return;
            }
            switch (pick)
            {
                case 0:
                    SelectItem(ConsumableKind.TeamRepair);
                    break;
                case 1:
                    ChooseAbility(AbilityKind.Teleport);
                    // If choosing teleport started picking, the pad marker starts at the local
                    // tank, so `ReadPadTeleport` steers it at once without waiting for the 0.3
                    // stick threshold.
                    if (_teleportPicking)
                    {
                        _padTeleport = (Vector2)_tankViews[_localTank].Position;
                    }
                    break;
                case 2:
                    ChooseAbility(AbilityKind.Dome);
                    break;
                case 3:
                    ChooseAbility(AbilityKind.AntiAir);
                    break;
                default:
                    RequestSkip();
                    break;
            }
        }

        /// <summary>
        /// Used by `DrawPadWheel` to grey out ability slots, in `UseWheel`'s slot order. Repair
        /// needs the local tank's own move (aiming, or after its shot), no item used this turn and
        /// a charge left.
        /// </summary>
        private bool WheelUsable(int pick)
        {
            TankState tank = _match.Tanks[_localTank];
            bool myMove = (_match.Phase == MatchPhase.Aiming || AfterMyShot) && _match.ActiveTank == _localTank;
            switch (pick)
            {
                case 0:
                    return myMove && !tank.UsedItemThisTurn && tank.Charges[(int)ConsumableKind.TeamRepair] > 0;
                case 1:
                    return CanUseAbility(AbilityKind.Teleport);
                case 2:
                    return CanUseAbility(AbilityKind.Dome);
                case 3:
                    return CanUseAbility(AbilityKind.AntiAir);
                default:
                    return CanSkip;
            }
        }

        /// Moves the teleport marker with the left stick; true while the pad is steering the pick.
        private bool ReadPadTeleport(float dt)
        {
            if (!_teleportPicking)
            {
                _padTeleport = null;
                return false;
            }
            // With no pad marker yet, the pad takes over only once the left stick passes 0.3,
            // starting the marker at the tank. Until then it returns false.
            if (!_padTeleport.HasValue)
            {
                if (!PadReady || PadInput.LeftStick.magnitude < 0.3f)
                {
                    return false;
                }
                _padTeleport = (Vector2)_tankViews[_localTank].Position;
            }
            // Back cancels picking altogether and clears the marker.
            if (PadInput.BackPressed)
            {
                _teleportPicking = false;
                _padTeleport = null;
                return true;
            }
            Vector2 stick = PadInput.LeftStick;
            // At full deflection the marker moves 1.6 × orthographicSize world units per second,
            // so it speeds up when zoomed out, e.g. size 50 gives 80 units/s. `LookAt` keeps the
            // camera on the marker.
            if (stick.magnitude > 0.15f)
            {
                float speed = _camera.orthographicSize * 1.6f;
                _padTeleport = _padTeleport.Value + stick * speed * dt;
                LookAt(_padTeleport.Value);
            }
            // Fire rounds the marker to whole coordinates. The request is queued and picking ends
            // only if the ability is usable and `TeleportSpot` finds a spot for the tank.
            // Otherwise picking continues.
            if (PadInput.Pressed(PadAction.Fire))
            {
                var spot = new Vector2Int(Mathf.RoundToInt(_padTeleport.Value.x), Mathf.RoundToInt(_padTeleport.Value.y));
                if (CanUseAbility(AbilityKind.Teleport) && _match.TeleportSpot(spot.x, spot.y, _match.Tanks[_localTank]).HasValue)
                {
                    _abilityRequest = MatchInput.Ability(0, _localTank, AbilityKind.Teleport, spot.x, spot.y);
                    _teleportPicking = false;
                    _padTeleport = null;
                }
            }
            return true;
        }

        /// <summary>
        /// Preview target priority: the pad marker, then the touch point, then none under touch
        /// controls, otherwise the mouse's world position.
        /// </summary>
        private Vector2Int? TeleportAim()
        {
            if (_padTeleport.HasValue)
            {
                return new Vector2Int(Mathf.RoundToInt(_padTeleport.Value.x), Mathf.RoundToInt(_padTeleport.Value.y));
            }
            if (_touchTeleport.HasValue)
            {
                return _touchTeleport;
            }
            if (TouchControls.On)
            {
                return null;
            }
            return MouseWorld(Pointer.current);
        }

        /// Zoom steps, recentre, and look: a short tap of the look button toggles it, holding it looks while held.
        private void ReadPadCamera(float unitsPerPixel)
        {
            if (!PadReady)
            {
                return;
            }
            if (PadInput.Pressed(PadAction.ZoomIn))
            {
                // Each press multiplies zoom by 0.87 within the limits, e.g. 1.0 becomes 0.87,
                // then 0.757. Zoom-out divides by the same factor, so in then out returns the same
                // value unless clamped.
                _zoom = Mathf.Max(MinZoom, _zoom * 0.87f);
            }
            if (PadInput.Pressed(PadAction.ZoomOut))
            {
                _zoom = Mathf.Min(MaxZoom, _zoom / 0.87f);
            }
            if (PadInput.Pressed(PadAction.CenterCamera))
            {
                _freeLook = false;
                _padLookSticky = false;
            }
            // A release within 0.25 s of the press toggles sticky look, and switching it off also
            // ends free look. A longer hold looks only while held and leaves the sticky state
            // alone.
            if (PadInput.Pressed(PadAction.LookAround))
            {
                _padLookDownAt = Time.unscaledTime;
            }
            if (PadInput.Released(PadAction.LookAround) && Time.unscaledTime - _padLookDownAt < 0.25f)
            {
                _padLookSticky = !_padLookSticky;
                if (!_padLookSticky)
                {
                    _freeLook = false;
                }
            }
            // The pan scales with screen height, world units per pixel and unscaled time, so full
            // deflection pans about 1.2 screen heights per second at any zoom or frame rate. The
            // 0.02 squared deadzone is about 0.14 of deflection.
            if (PadLooking && _wheel == PadWheel.None)
            {
                Vector2 look = PadInput.RightStick;
                if (look.sqrMagnitude > 0.02f)
                {
                    Pan(look * (Screen.height * 1.2f * unitsPerPixel * Time.unscaledDeltaTime));
                }
            }
        }

        /// <summary>
        /// Rumble plays only in a live match with a local tank and the pad as the active input.
        /// </summary>
        private void PadRumble(MatchEvent e)
        {
            if (Replay || Attract || InBackground || _localTank < 0 || !PadInput.UsingPad)
            {
                return;
            }
            switch (e.Kind)
            {
                case MatchEventKind.Fired:
                    if (e.Tank == _localTank)
                    {
                        PadInput.Rumble(0.15f, 0.35f, 0.12f);
                    }
                    break;
                case MatchEventKind.Damaged:
                    if (e.Tank == _localTank && e.Amount > 0)
                    {
                        // Own damage scales all three rumble values linearly up to 300, e.g. 150
                        // damage gives hurt 0.5 and values 0.6, 0.4 and 0.275. Hits of 250 or more
                        // on other tanks during the local turn give a fixed rumble.
                        float hurt = Mathf.Clamp01(e.Amount / 300f);
                        PadInput.Rumble(0.3f + 0.6f * hurt, 0.2f + 0.4f * hurt, 0.15f + 0.25f * hurt);
                    }
                    else if (e.Tank != _localTank && _match.ActiveTank == _localTank && e.Amount >= 250)
                    {
                        PadInput.Rumble(0.35f, 0.25f, 0.2f);
                    }
                    break;
                case MatchEventKind.TankDied:
                    if (e.Tank == _localTank)
                    {
                        PadInput.Rumble(1f, 0.8f, 0.5f);
                    }
                    break;
            }
        }

        private void PhoneHaptics(MatchEvent e)
        {
            // Also skipped while catching up, and the local index is range-checked before `Tanks`
            // is indexed.
            if (!Haptics.Supported || Replay || Attract || InBackground || CatchingUp || _localTank < 0 || _localTank >= _match.Tanks.Count)
            {
                return;
            }
            switch (e.Kind)
            {
                case MatchEventKind.Fired:
                    if (e.Tank == _localTank)
                    {
                        Haptics.Play(Haptics.Strength.Medium);
                    }
                    break;
                case MatchEventKind.Damaged:
                    // Own damage of 30 or more plays medium, and 120 or more plays heavy. Damage
                    // of 50 or more to an enemy-team tank whose `Value` minus one equals the local
                    // index plays heavy, after `e.Tank` is bounds-checked.
                    if (e.Tank == _localTank && e.Amount >= 30)
                    {
                        Haptics.Play(e.Amount >= 120 ? Haptics.Strength.Heavy : Haptics.Strength.Medium);
                    }
                    else if (e.Tank != _localTank && e.Value - 1 == _localTank && e.Amount >= 50
                             && e.Tank >= 0 && e.Tank < _match.Tanks.Count
                             && _match.Tanks[e.Tank].Team != _match.Tanks[_localTank].Team)
                    {
                        Haptics.Play(Haptics.Strength.Heavy);
                    }
                    break;
            }
        }

        /// <summary>
        /// Draws only in Repaint events while a wheel is open. Slots sit 110 units from a centre at
        /// 45% of the height, and dy is subtracted because GUI y grows downward.
        /// </summary>
        private void DrawPadWheel(float w, float h)
        {
            if (_wheel == PadWheel.None || _localTank < 0 || Event.current.type != EventType.Repaint)
            {
                return;
            }
            bool abilities = _wheel == PadWheel.Abilities;
            int count = abilities ? AbilityWheelIcons.Length : EmoteKeys.Length;
            var centre = new Vector2(w / 2f, h * 0.45f);
            NeonGui.Fill(new Rect(0f, 0f, w, h), new Color(0f, 0f, 0f, 0.25f));
            for (int i = 0; i < count; i++)
            {
                var (dx, dy) = Radial.Direction(i, count);
                var slot = new Rect(centre.x + dx * 110f - 32f, centre.y - dy * 110f - 32f, 64f, 64f);
                bool picked = i == _wheelPick;
                // Emote slots are always drawn as usable. Ability slots are greyed and dimmed by
                // `WheelUsable`.
                bool usable = !abilities || WheelUsable(i);
                UiKit.Draw(slot, picked ? "small_primary" : "small", usable ? (Color?)null : new Color(0.6f, 0.6f, 0.65f, 1f));
                if (abilities)
                {
                    Texture2D icon = BarIcon(AbilityWheelIcons[i], false);
                    if (icon != null)
                    {
                        Color previous = GUI.color;
                        GUI.color = usable ? Color.white : new Color(1f, 1f, 1f, 0.4f);
                        GUI.DrawTexture(new Rect(slot.x + 8f, slot.y + 6f, slot.width - 16f, slot.height - 16f), icon, ScaleMode.ScaleToFit, true);
                        GUI.color = previous;
                    }
                }
                else
                {
                    UiKit.Text(new Rect(slot.x - 30f, slot.y, slot.width + 60f, slot.height), GameText.Get(EmoteKeys[i]), 14,
                        TextAnchor.MiddleCenter, Color.white, 1.2f, UiKit.Body);
                }
            }
            // Shows the wheel title until a pick exists, then the picked slot's name. The ability
            // label array follows `UseWheel`'s slot order and is indexed by `_wheelPick`, which
            // `Radial.Pick` bounded by the slot count.
            string label = _wheelPick < 0
                ? GameText.Get(abilities ? "pad.wheel_abilities" : "pad.wheel_emotes")
                : abilities
                    ? GameText.Get(new[] { "hud.item.team", "controls.action.Teleport", "controls.action.Dome", "controls.action.AntiAir", "controls.action.Skip" }[_wheelPick])
                    : GameText.Get(EmoteKeys[_wheelPick]);
            UiKit.Text(new Rect(centre.x - 150f, centre.y - 18f, 300f, 36f), label, 20, TextAnchor.MiddleCenter, UiKit.Gold, 1.5f, null);
            // The hint sits below the lowest slot: 110 radius, plus a 32 half-slot, plus an 8 gap.
            UiKit.Text(new Rect(centre.x - 200f, centre.y + 110f + 32f + 8f, 400f, 24f),
                GameText.Get("pad.wheel_hint", PadInput.Name(PadButton.West)), 14,
                TextAnchor.MiddleCenter, Color.white, 1.2f, UiKit.Body);
        }

        /// The pad button that selects a shot slot: the current one fires, the others are the cycle buttons.
        private PadButton? SlotPadButton(int slot)
        {
            // Slots above 2 get no button. With three shots the slot that is neither current nor
            // next is the previous one, e.g. with `_shot` = 1, slot 1 is South, slot 2 is
            // NextShot's binding and slot 0 is PrevShot's.
            if (slot > 2)
            {
                return null;
            }
            if (slot == (int)_shot)
            {
                return PadButton.South;
            }
            return slot == ((int)_shot + 1) % 3 ? PadInput.Layout.Get(PadAction.NextShot) : PadInput.Layout.Get(PadAction.PrevShot);
        }

        private static string PadControlsHint()
        {
            // Fills the hint with the current binding names, in the order Fire, previous shot,
            // next shot, d-pad left, ability wheel, emote wheel.
            return GameText.Get("hud.controls_hint_pad",
                PadInput.Name(PadAction.Fire), PadInput.Name(PadAction.PrevShot), PadInput.Name(PadAction.NextShot),
                PadInput.Name(PadButton.DpadLeft), PadInput.Name(PadAction.AbilityWheel), PadInput.Name(PadAction.EmoteWheel));
        }

        internal void PlayAsPilot()
        {
        }

        private void PilotAiming(int tick)
        {
        }

        private void PilotAfterShot(int tick)
        {
        }

        public int LocalDamageTaken => _localDamageTaken;
    }
}
