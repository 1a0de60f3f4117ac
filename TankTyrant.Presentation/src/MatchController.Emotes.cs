/*
 * Draws the match HUD overlays through Unity's immediate-mode GUI: the hot-seat handover banner,
 * the skip slot, emote speech bubbles over tanks, the wind badge, the scaled bottom panel with its
 * emote menu and practice banner, and the turn chime. Most drawing methods save GUI.color or
 * GUI.matrix, change it for their own draw calls, and restore it before returning, so tints, fades
 * and transforms stay local. DrawBottomPanel must run before DrawEmoteMenu within a frame, because
 * it computes PanelRect and the touch panel scale that the menu and banners position themselves
 * against. LightSnake walks a point along a rounded rectangle through PointOnRounded to animate a
 * glowing trail around ready buttons.
 */
using System;
using TankTyrant.Localization;
using TankTyrant.Meta;
using TankTyrant.Pad;
using TankTyrant.Sim.Match;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using Random = System.Random;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class MatchController : MonoBehaviour
    {
        /// <summary>Full-screen "pass the device" banner when the hot-seat turn goes to another human.</summary>
        void DrawHandover(float w, float h)
        {
            // Draws only during Repaint events, and only while a hot-seat match has a pending
            // handover name.
            if (HotSeat == null || _handoverName == null || Event.current.type != EventType.Repaint) return;
            float age = _time - _handoverAt;
            if (age < 0f || age > 1.8f) return;
            // Fades in over the first 0.12 s and out over the last 0.4 s of the 1.8 s window; for
            // example, age 0.06 gives 0.5 × 1 = 0.5, and age 1.6 gives 1 × (0.2 / 0.4) = 0.5.
            float alpha = Mathf.Clamp01(age / 0.12f) * Mathf.Clamp01((1.8f - age) / 0.4f);
            Color prev = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, alpha);
            NeonGui.Fill(new Rect(0f, h * 0.38f, w, 110f), new Color(0f, 0f, 0f, 0.55f));
            // The headline is tinted with the team colour of the tank at _localTank.
            UiKit.Text(new Rect(0f, h * 0.38f + 8f, w, 70f), GameText.Get("local.turn", _handoverName).ToUpperInvariant(),
                56, TextAnchor.MiddleCenter, Palette.Team(_match.Tanks[_localTank].Team), 3f);
            UiKit.Text(new Rect(0f, h * 0.38f + 72f, w, 30f), GameText.Get("local.turn_hint"), 18,
                TextAnchor.MiddleCenter, Color.white, 1.5f, UiKit.Body);
            GUI.color = prev;
        }

        /// <summary>Kit battle-bar icon (<c>UI/Bar/</c>) — the "_empty" variant when spent. Falls back to the plain icon when that variant is missing.</summary>
        static Texture2D BarIcon(string name, bool empty)
        {
            // Results are cached under the final key, so a missing "_empty" variant caches the
            // plain icon under the "_empty" key; a null result is cached too and is not loaded
            // again.
            string key = empty ? name + "_empty" : name;
            if (!BarIcons.TryGetValue(key, out Texture2D tex))
                BarIcons[key] = tex = Resources.Load<Texture2D>("UI/Bar/" + key) ?? Resources.Load<Texture2D>("UI/Bar/" + name);
            return tex;
        }

        /// <summary>Tank id → glyph class; unknown ids get the recruit glyph.</summary>
        static string IconClass(string tankId) => tankId switch
        {
            "bulwark" => "bastion",
            "hammer" => "quake",
            "viper" => "venom",
            "hawk" => "hawkeye",
            "rattle" => "barrage",
            "tempest" => "volt",
            "mole" => "burrow",
            "anchor" => "medic",
            _ => "recruit",
        };

        void DrawSkipSlot(Rect r)
        {
            TankState mine = _match.Tanks[_localTank];
            bool ready = CanSkip;
            bool hover = UiNav.Hover(r);
            // The sprite is "small_primary" once a skip is requested, "small_hover" when hovered
            // and usable, otherwise "small"; passing null as the tint leaves the sprite untinted,
            // and grey is used only when skipping isn't possible.
            UiKit.Draw(r, _skipRequested ? "small_primary" : hover && ready ? "small_hover" : "small",
                ready ? default(Color?) : new Color(0.6f, 0.6f, 0.65f, 1f));
            // The running light marks an available skip; it is left off during autoplay.
            if (ready && !_autoplay) LightSnake(r, _time, Color.white);
            // The "_empty" icon is shown once this tank has used its skip.
            Texture2D icon = BarIcon("skip", mine.UsedSkip);
            if (icon != null && Event.current.type == EventType.Repaint)
            {
                // White when usable, faded otherwise.
                Color prevIcon = GUI.color;
                GUI.color = ready ? Color.white : new Color(1f, 1f, 1f, 0.35f);
                GUI.DrawTexture(new Rect(r.x + 7f, r.y + 5f, r.width - 14f, r.height - LabelBarH),
                    icon, ScaleMode.ScaleToFit, true);
                GUI.color = prevIcon;
            }
            Prompts.Corner(r, KeyBindings.Action.Skip);
            UiKit.Text(new Rect(r.x, r.yMax - 20f, r.width - 6f, 16f), mine.SkipsLeft.ToString(),
                13, TextAnchor.LowerRight, mine.UsedSkip ? UiKit.Red : Color.white, 0f, UiKit.Heading);
            // The tooltip text embeds the delay that skipping would add for the local tank.
            HoverText.Request(r, GameText.Get("hud.skip_tip", _match.DelayAfterSkip(_localTank)));
            // Touch: the first tap arms the skip, a second tap while the confirmation shows sends it.
            if (TouchControls.On && ready && Time.unscaledTime < _skipArmedUntil)
            {
                Rect confirm = new Rect(r.center.x - 170f, r.y - LabelClanH - 47f, 340f, 54f);
                NeonGui.Fill(confirm, new Color(0.05f, 0.03f, 0.08f, 0.88f));
                UiKit.Text(confirm, GameText.Get("hud.skip_confirm", _match.DelayAfterSkip(_localTank)),
                    15, TextAnchor.MiddleCenter, UiKit.Gold, 1.2f, UiKit.Body);
            }
            // A click while not ready is still consumed by the button but does nothing. With
            // touch, a tap outside the 3 s armed window arms it; a tap inside it clears the window
            // and sends the skip. For example, a tap at t = 10 arms until 13, a tap at 12 skips,
            // and a tap at 14 arms again. Without touch, the first click skips.
            if (NavGui.Button(r, GUIContent.none, GUIStyle.none) && ready)
            {
                if (TouchControls.On && Time.unscaledTime >= _skipArmedUntil)
                    _skipArmedUntil = Time.unscaledTime + 3f;
                else
                {
                    _skipArmedUntil = 0f;
                    RequestSkip();
                }
            }
            // While the tank has rested turns, a clock and a green "−20%" appear above the slot,
            // with a tooltip that shows the count.
            if (mine.RestedTurns > 0)
            {
                DrawClock(new Rect(r.x + 2f, r.y - 19f, 15f, 15f));
                UiKit.Text(new Rect(r.x + 18f, r.y - 22f, r.width, 20f), "−20%", 14,
                    TextAnchor.MiddleLeft, UiKit.Green, ImpactHold, UiKit.Heading);
                HoverText.Request(new Rect(r.x, r.y - 22f, r.width, 22f), GameText.Get("hud.rested", mine.RestedTurns));
            }
        }

        /// <summary>
        /// _emotes maps a tank index to its emote text and the time it was posted; each live bubble
        /// is drawn above its tank.
        /// </summary>
        void DrawEmotes(float scale)
        {
            foreach (var kv in _emotes)
            {
                float age = _time - kv.Value.Item2;
                // Lifetime grows with text length and is clamped to 3–25 s; 24 characters give 2 +
                // 2 = 4 s, 6 characters give 2.5, which rises to 3, and 300 characters give 27,
                // which falls to 25.
                float ttl = Mathf.Clamp(2f + kv.Value.Item1.Length / 12f, 3f, 25f);
                // Skips expired or future-dated emotes, indexes past the tank list, and dead
                // tanks.
                if (age < 0f || age > ttl || kv.Key >= _match.Tanks.Count || !_match.Tanks[kv.Key].Alive) continue;
                Vector3 tp = GuiScreenPoint(_tankViews[kv.Key].Position + new Vector3(0f, 36.3f, 0f));
                if (tp.z < 0f) continue;                        // behind the camera
                // Stacks the bubble above the tank's label, using its measured height converted to
                // GUI units; without a measurement, MinZoom is used as the height.
                float topH = _labelHeight.TryGetValue(kv.Key, out float th) ? th / scale : MinZoom;
                // Screen y counts up from the bottom while GUI y counts down, so y is flipped
                // before dividing by scale.
                float cx = tp.x / scale, cy = (Screen.height - tp.y) / scale - topH - 6f;
                string text = kv.Value.Item1;
                GUIStyle body = UiKit.TextStyle(17, TextAnchor.MiddleCenter, UiKit.Heading);
                Vector2 textSize = body.CalcSize(new GUIContent(text));
                if (textSize.x > 340f)                          // long text wraps instead of running wide
                {
                    // Wraps on a copy of the style, so the style returned by TextStyle is not
                    // changed.
                    body = new GUIStyle(body) { wordWrap = true };
                    textSize = new Vector2(340f, body.CalcHeight(new GUIContent(text), 340f));
                }
                // Pop starts at 1.25 when the emote appears and eases linearly to 1 at 0.15 s; age
                // 0.075 gives 1.125, and after 0.15 s the clamp holds it at 1.
                float pop = 1f + 0.25f * Mathf.Clamp01(0.15f - age) / 0.15f;
                // Pads the text by 36 horizontally and 20 vertically, with minimum sizes of 64 ×
                // 44.
                float w = Mathf.Round(Mathf.Max(64f, textSize.x + 36f));
                float bh = Mathf.Round(Mathf.Max(44f, textSize.y + 20f));
                // PlaceBubble receives the bubble size plus the label bar and a 4-point margin,
                // and its returned point replaces the computed centre.
                Vector2 at = PlaceBubble(kv.Key, cx, cy, w + 4f, bh + LabelBarH + 4f);
                cx = at.x; cy = at.y;
                Color prev = GUI.color;
                // The bubble fades out over its last 0.4 s.
                GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01((ttl - age) / 0.4f));
                Rect r = SpeechBubble.Draw(cx, cy, w, bh, scale, pop);
                // Wrapped text goes through TextFit.Label on a copy whose font is scaled by pop
                // and inset by the scaled padding; single-line text uses UiKit.Text at the same
                // popped size.
                if (body.wordWrap)
                {
                    GUIStyle dark = new GUIStyle(body) { fontSize = Mathf.RoundToInt(17f * pop) };
                    dark.normal.textColor = new Color(0.11f, 0.09f, 0.13f);
                    TextFit.Label(new Rect(r.x + 18f * pop, r.y, r.width - 36f * pop, r.height), text, dark);
                }
                else UiKit.Text(r, text, Mathf.RoundToInt(17f * pop), TextAnchor.MiddleCenter, new Color(0.11f, 0.09f, 0.13f), 0f, UiKit.Heading);
                GUI.color = prev;
            }
        }

        void TurnChime()
        {
            // No chime in attract mode, in replays, without a local tank, or outside the aiming
            // phase.
            if (Attract || Replay || _localTank < 0 || _match.Phase != MatchPhase.Aiming) return;
            // _chimeTurn records the last turn number that chimed, so the sound plays once per
            // turn.
            if (!_match.IsTurnOf(_localTank) || _chimeTurn == _match.TurnNumber) return;
            if (_net != null && !_net.HumanPlays(_localTank, _match.Tick)) return;   // not our turn in a hosted match
            _chimeTurn = _match.TurnNumber;
            GameAudio.PlayMatch("jouw_beurt", 0.5f);
            // The haptic pulse is skipped while catching up or running in the background.
            if (!CatchingUp && !InBackground) Haptics.Play(Haptics.Strength.Light);
        }

        void DrawNewPlayerHint(float w, float h)
        {
            // Shown only during a player's first three local matches, and only while aiming on
            // their own turn.
            if (LocalMatchesPlayed >= 3 || !_match.IsTurnOf(_localTank)
                || _match.Phase != MatchPhase.Aiming || Attract) return;
            // Sits 34 points above the bottom panel at its current scale.
            float top = h - BottomPanelHeight * BottomPanelScale - 34f;
            Rect r = new Rect(w / 2f - 380f, top, 760f, 28f);
            NeonGui.Fill(r, new Color(0.05f, 0.03f, 0.08f, 0.72f));
            UiKit.Text(r, PadInput.UsingPad ? PadControlsHint()
                : GameText.Get(TouchControls.On ? "hud.controls_hint_touch" : "hud.controls_hint"), 14, TextAnchor.MiddleCenter, Color.white, 1.2f, UiKit.Body);
        }

        /// <summary>Wind badge: an arrow turned with the wind and its strength beside it; it flashes light blue when the wind changes.</summary>
        void DrawWind(float w)
        {
            // Registers a wider marked area than the arrow itself, covering the badge region.
            DrawWindAt(new Vector2(w / 2f - 22f, 84f), 1.25f);
            UiMarks.Mark("battle.wind", new Rect(w / 2f - 110f, 60f, 176f, 46f));
        }

        void DrawWindAt(Vector2 center, float size)
        {
            // Pop is 1 right after a wind change and falls to 0 over ImpactHold seconds, fading
            // the tint from light blue back to white.
            float pop = Mathf.Clamp01(1f - (Time.unscaledTime - _windChangedAt) / ImpactHold);
            Color mint = Color.Lerp(Color.white, new Color(0.55f, 0.9f, 1f), pop);

            // Arrow turned by the wind direction through the GUI matrix.
            Matrix4x4 previous = GUI.matrix;
            // Rotates about the badge centre: translate to the origin, rotate by the negated wind
            // angle, then translate back.
            GUI.matrix = previous * Matrix4x4.Translate(center)
                * Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, -_match.WindDirection.Degrees))
                * Matrix4x4.Translate(-center);
            Texture2D tex = Resources.Load<Texture2D>("UI/Kit/arrow");
            if (tex != null && Event.current.type == EventType.Repaint)
            {
                Color prevTint = GUI.color;
                GUI.color = mint;
                // The rect is centred on center, with half-extents of 28.75 and 18.6875 times
                // size.
                GUI.DrawTexture(new Rect(center.x - 28.75f * size, center.y - 18.6875f * size, 57.5f * size, 37.375f * size), tex);
                GUI.color = prevTint;
            }
            // Restored before the strength label, so the number is drawn upright.
            GUI.matrix = previous;
            UiKit.Text(new Rect(center.x + 26f * size, center.y - 16f * size, 50f * size, 32f * size),
                _match.WindStrength.ToString(), Mathf.RoundToInt(24f * size), TextAnchor.MiddleLeft, mint, 2.2f);
            HoverText.Request(new Rect(center.x - 26f * size, center.y - 18f * size, 100f * size, 36f * size), GameText.Get("hud.wind_tip"));
        }

        /// <summary>
        /// On touch screens this reads the value DrawBottomPanel last computed, so callers that run
        /// before it in a frame see the previous frame's scale.
        /// </summary>
        static float BottomPanelScale => TouchControls.On ? _touchPanelScale : 0.85f;

        void DrawBottomPanel(float w, float h)
        {
            float cx = w / 2f;
            if (TouchControls.On)                       // panel fits the strip left free between the touch corners
            {
                TouchControls.Corners(w, h, MinimapBottom, out float l, out float r);
                // Fits the 626-point panel between the touch corners with 24 points to spare; a
                // 652-point gap gives 628 / 626 ≈ 1.0, clamped to 0.9, and a 400-point gap gives
                // about 0.6.
                _touchPanelScale = Mathf.Clamp((r - l - 24f) / 626f, 0.55f, 0.9f);
                cx = (l + r) / 2f;
            }
            _panelCenterX = cx;

            // Panel content in unscaled points, scaled about its bottom centre in one matrix pass.
            Matrix4x4 previous = GUI.matrix;
            // Scales about the panel's bottom centre (cx, h), so the panel stays anchored to the
            // bottom edge.
            GUI.matrix = previous * Matrix4x4.Translate(new Vector3(cx, h, 0f))
                * Matrix4x4.Scale(new Vector3(BottomPanelScale, BottomPanelScale, 1f)) * Matrix4x4.Translate(new Vector3(-cx, -h, 0f));
            DrawBottomPanelUnscaled(w, h);
            GUI.matrix = previous;
            Rect ur = _panelRectUnscaled;
            float kk = BottomPanelScale;
            // Maps the rect DrawBottomPanelUnscaled left in _panelRectUnscaled through the same
            // scaling; with cx = 400, h = 600, scale 0.85 and ur.x = 100, x becomes 400 − 300 ×
            // 0.85 = 145.
            PanelRect = new Rect(cx + (ur.x - cx) * kk, h + (ur.y - h) * kk, ur.width * kk, ur.height * kk);
            // Drawn after the matrix is restored, so these stay at full size, and the emote menu
            // reads the PanelRect just set.
            DrawEmoteMenu(w, h);
            DrawPracticeBanner(w, h);
        }

        /// <summary>Runs a short glowing trail around the rect's rounded border over a faint outline.</summary>
        static void LightSnake(Rect r, float time, Color color)
        {
            if (Event.current.type != EventType.Repaint) return;
            // Grows the rect 1.5 points on the left, right and top, but its bottom sits 0.5 above
            // the original bottom.
            Rect edge = new Rect(r.x - 1.5f, r.y - 1.5f, r.width + 3f, r.height + 1f);
            UiKit.Edge(edge, new Color(color.r, color.g, color.b, 0.22f), false, false);
            // The corner radius is 30% of the height, capped at 9 points.
            float radius = Mathf.Min(9f, edge.height * 0.3f);
            float straightH = edge.width - 2f * radius;
            float straightV = edge.height - 2f * radius;
            float perimeter = 2f * (straightH + straightV) + 2f * Mathf.PI * radius;
            Texture2D dot = SpriteFactory.Circle.texture;
            Color prev = GUI.color;
            for (int i = 0; i < 12; i++)
            {
                // The head travels 120 points per second, each of the 12 dots trails the one
                // before by 2.6 points, and Mathf.Repeat wraps the distance around the perimeter.
                Vector2 p = PointOnRounded(edge, radius, Mathf.Repeat(time * 120f - i * 2.6f, perimeter));
                // Later dots fade and shrink; dot 0 has size 5.5 and dot 11 has size 2.75.
                float fade = 1f - i / 12f;
                float size = 5.5f - i * 0.25f;
                // Each dot is a soft halo at twice the size and 0.18 alpha, with a brighter core
                // at 0.75 alpha.
                GUI.color = new Color(color.r, color.g, color.b, 0.18f * fade);
                GUI.DrawTexture(new Rect(p.x - size, p.y - size, size * 2f, size * 2f), dot, ScaleMode.StretchToFill, true);
                GUI.color = new Color(color.r, color.g, color.b, 0.75f * fade);
                GUI.DrawTexture(new Rect(p.x - size / 2f, p.y - size / 2f, size, size), dot, ScaleMode.StretchToFill, true);
            }
            GUI.color = prev;
        }

        /// <summary>Point at distance <paramref name="d"/> along the rounded border, clockwise from the start of the top edge.</summary>
        static Vector2 PointOnRounded(Rect r, float radius, float d)
        {
            // Walks the segments clockwise in order: top, top-right arc, right, bottom-right arc,
            // bottom, bottom-left arc, left, top-left arc. Each arc is a quarter circle of length
            // πr/2.
            float h = r.width  - 2 * radius;
            float v = r.height - 2 * radius;
            float arc = Mathf.PI * radius / 2f;
            Vector2 Corner(Vector2 centre, float startDeg, float along)
            {
                // GUI y points down, so increasing angles turn clockwise on screen, and −90° is
                // the top of a corner.
                float a = (startDeg + along / arc * 90f) * Mathf.Deg2Rad;
                return centre + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius;
            }

            if (d < h) return new Vector2(r.x + radius + d, r.y);                                    // top edge
            d -= h;
            // For example, with width 100 and radius 9, h is 82; d = 90 leaves 8 of an arc of
            // about 14.1, giving about −39°.
            if (d < arc) return Corner(new Vector2(r.xMax - radius, r.y + radius), -90f, d);
            d -= arc;
            if (d < v) return new Vector2(r.xMax, r.y + radius + d);
            d -= v;
            if (d < arc) return Corner(new Vector2(r.xMax - radius, r.yMax - radius), 0f, d);
            d -= arc;
            if (d < h) return new Vector2(r.xMax - radius - d, r.yMax);
            d -= h;
            if (d < arc) return Corner(new Vector2(r.x + radius, r.yMax - radius), 90f, d);
            d -= arc;
            if (d < v) return new Vector2(r.x, r.yMax - radius - d);
            d -= v;
            // Distances at or past the perimeter stop at the end of the last arc, which is the top
            // edge's start.
            return Corner(new Vector2(r.x + radius, r.y + radius), 180f, Mathf.Min(d, arc));
        }

        void DrawEmoteMenu(float w, float h)
        {
            bool touch = TouchControls.On;
            // On touch, the button sits at a fixed top-left spot; otherwise it sits just right of
            // PanelRect, aligned near its bottom.
            Rect r = touch
                ? new Rect(268f, 72f, 120f, 34f)
                : new Rect(PanelRect.xMax + 10f, PanelRect.yMax - 52f, 136f, 40f);
            int fs = 15;
            // The padding spaces leave room for the chat icon on the left (touch) or the caret on
            // the right.
            string label = touch ? "     " + GameText.Get("hud.emotes") : GameText.Get("hud.emotes") + "     ";
            if (UiKit.Button(r, label, UiKit.Kind.Plate, size: fs, lit: _emoteMenuOpen))
                _emoteMenuOpen = !_emoteMenuOpen;
            if (!touch) UiIcons.Draw(new Rect(r.xMax - 30f, r.center.y - 10.5f, 16f, 16f),
                _emoteMenuOpen ? UiIcons.Icon.CaretDown : UiIcons.Icon.CaretUp, Color.white);
            if (touch && Event.current.type == EventType.Repaint)
            {   // chat bubble icon
                float ix = r.x + 12f, iy = r.center.y - 7f;
                NeonGui.Fill(new Rect(ix, iy, 16f, 10f), Color.white);
                NeonGui.Fill(new Rect(ix + 1f, iy - 1f, 14f, 12f), Color.white);
                NeonGui.Fill(new Rect(ix + 3f, iy + 10f, 3f, 3f), Color.white);
                NeonGui.Fill(new Rect(ix + 3f, iy + 3f, 10f, 1f), new Color(0.2f, 0.18f, 0.26f));
                NeonGui.Fill(new Rect(ix + 3f, iy + 6f, 7f, 1f), new Color(0.2f, 0.18f, 0.26f));
            }
            // The tooltip shows the key range from Emote1 to the action EmoteKeys.Length − 1 steps
            // later.
            if (!touch && !PadInput.UsingPad)
                HoverText.Request(r, KeyBindings.Name(KeyBindings.Get(KeyBindings.Action.Emote1)) + "-" + KeyBindings.Name(KeyBindings.Get((KeyBindings.Action)(KeyBindings.Action.Emote1 + EmoteKeys.Length - 1))));
            Rect menu = r;
            if (_emoteMenuOpen)
            {
                float ih = touch ? 44f : 34f;
                float iw = touch ? 200f : 170f;
                for (int i = 0; i < EmoteKeys.Length; i++)
                {
                    // Touch lists items downward below the button; otherwise they stack upward,
                    // with the last item nearest the button. With 4 emotes, item 0 sits 4 × 38
                    // above it.
                    Rect ir = touch
                        ? new Rect(r.x, r.yMax + 6f + i * (ih + 4f), iw, ih)
                        : new Rect(r.x, r.y - (EmoteKeys.Length - i) * (ih + 4f), iw, ih);
                    string keyLabel = (PadInput.UsingPad || touch) ? "" : KeyBindings.Name(KeyBindings.Get(KeyBindings.Action.Emote1 + i)) + "  ";
                    if (UiKit.Button(ir, keyLabel + GameText.Get(EmoteKeys[i]), UiKit.Kind.Plate, size: touch ? 16 : 14))
                    {
                        SendEmote(i);
                        _emoteMenuOpen = false;
                    }
                    // Grows menu to cover the button and every item drawn.
                    menu = Rect.MinMaxRect(Mathf.Min(menu.xMin, ir.xMin), Mathf.Min(menu.yMin, ir.yMin),
                        Mathf.Max(menu.xMax, ir.xMax), Mathf.Max(menu.yMax, ir.yMax));
                }
            }
            // _emoteMenuArea holds the union of the button, its open items, and the sign button if
            // it is shown.
            _emoteMenuArea = menu;
            if (PadInput.UsingPad)
            {
                var pb = PadInput.Layout.Get(TankTyrant.Pad.PadAction.EmoteWheel);
                PadGlyph.Draw(new Rect(r.x, r.y - 26f, PadGlyph.Width(pb, 22f), 22f), pb);
            }
            if (_localTank >= 0 && SignOf(_localTank) != null)
            {
                Rect sr = new Rect(r.xMax + 8f, r.y, touch ? 110f : 104f, r.height);
                int wait = SignWait;
                string sign = wait > 0 ? GameText.Get("hud.sign_wait", wait)
                    : touch ? GameText.Get("hud.sign") : KeyBindings.Name(KeyBindings.Get(KeyBindings.Action.NeonSign)) + "  " + GameText.Get("hud.sign");
                // The sign button is disabled while a wait remains; GUI.enabled is then set back
                // to true.
                GUI.enabled = wait == 0;
                if (UiKit.Button(sr, sign, UiKit.Kind.Primary, size: touch ? 16 : 14))
                    SendSign();
                GUI.enabled = true;
                HoverText.Request(sr, GameText.Get("hud.sign_tip"));
                _emoteMenuArea = Rect.MinMaxRect(_emoteMenuArea.xMin, _emoteMenuArea.yMin, Mathf.Max(_emoteMenuArea.xMax, sr.xMax), Mathf.Max(_emoteMenuArea.yMax, sr.yMax));
            }
        }

        void DrawPracticeBanner(float w, float h)
        {
            // Shown only with easy aim and a practice shot active, on the local player's turn.
            if (!EasyAim || !PracticeShot || _localTank < 0 || !_match.IsTurnOf(_localTank)) return;
            string s = GameText.Get("noob.practice_on");
            float width = Mathf.Min(w - 40f, 640f);
            Rect r = new Rect(w / 2f - width / 2f, h - BottomPanelHeight * BottomPanelScale - 130f, width, 44f);
            if (Event.current.type == EventType.Repaint)
            {
                // The frame alpha pulses between 0.3 and 1.0.
                float glow = 0.65f + 0.35f * Mathf.Sin(Time.unscaledTime * 4f);
                NeonGui.Fill(r, new Color(0.08f, 0.32f, 0.14f, 0.88f));
                NeonGui.Frame(r, new Color(0.55f, 1f, 0.6f, glow), 2f);
            }
            UiKit.Text(r, s, 18, TextAnchor.MiddleCenter, Color.white, 0f, UiKit.Body);
        }
    }
}
