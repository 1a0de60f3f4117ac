using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Meta;
using TankTyrant.Sim;
using TankTyrant.Sim.Match;
using TankTyrant.Sim.Terrain;
using TankTyrant.Localization;
using TankTyrant.Bots;
using UnityEngine;
using UnityEngine.EventSystems;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class MatchController : MonoBehaviour
    {
    private void DrawSpectatorBar(float w, float h)
        {
            var bar = new Rect(w / 2f - 330f, h - 64f, 660f, 52f);
            UiKit.Draw(bar, "panel");
            var label = SpectatorDelay > 0
                ? GameText.Get("spectate.delay", SpectatorDelay)
                : GameText.Get("spectate.live");
            UiKit.Text(new Rect(bar.x + LabelBarH, bar.y + 6f, 130f, 20f), GameText.Get("spectate.watching"), 15, TextAnchor.MiddleLeft, UiKit.Gold, 1.4f);
            UiKit.Text(new Rect(bar.x + LabelBarH, bar.y + 26f, 130f, 18f), label, 12, TextAnchor.MiddleLeft, UiKit.Muted, ImpactHold, UiKit.Body);
            // The three camera modes, named and one tap apart.
            float bx = bar.x + 150f;
            if (UiKit.Button(new Rect(bx, bar.y + 9f, 130f, 34f), GameText.Get("spectate.follow_action"), _specMode == 0 ? UiKit.Kind.Primary : UiKit.Kind.Secondary, null, 13))
            {
                _specMode = 0;
                _freeLook = false;
            }
            float fx = bx + 136f;
            if (UiKit.Button(new Rect(fx, bar.y + 9f, LabelMinTop, 34f), GameText.Get("spectate.free_camera"), _specMode == 1 ? UiKit.Kind.Primary : UiKit.Kind.Secondary, null, 13))
                _specMode = 1;
            HoverText.Request(new Rect(fx, bar.y + 9f, LabelMinTop, 34f), GameText.Get("spectate.free_camera_tip"));
            float cx = fx + 126f;
            // Cycling walks the living tanks only — dead ones have nothing live to watch.
            var alive = _match.Tanks.Where(t => t.Alive).Select(t => t.Index).ToList();
            void Step(int by)
            {
                // With no living tanks there is nothing to cycle to, so the camera mode is left as
                // it was.
                if (alive.Count == 0)
                    return;
                int at = alive.IndexOf(_specTank);
                // Wraps both ways: the double modulo keeps a step of -1 from the first living tank
                // on the last one, e.g. at 0, by -1, count 3 gives ((-1 % 3) + 3) % 3 = 2. A
                // watched tank not in the list starts over at the first living one.
                _specTank = alive[((at < 0 ? 0 : at + by) % alive.Count + alive.Count) % alive.Count];
                _specMode = 2;         // cycling means "follow", not free look
                _freeLook = false;
            }
            // Runs before the buttons are drawn, so the name label and any Step below never index
            // a dead tank. With nobody alive the watched index falls back to -1.
            if (_specTank >= 0 && !alive.Contains(_specTank)) // the watched tank died
                _specTank = alive.Count > 0 ? alive[0] : -1;
            if (UiKit.Button(new Rect(cx, bar.y + 9f, 34f, 34f), "◀", UiKit.Kind.Plate, null, 13))
                Step(-1);
            string who = _specMode == 2 && _specTank >= 0
                ? TankName(_match.Tanks[_specTank]) : GameText.Get("spectate.follow_player");
            if (UiKit.Button(new Rect(cx + 38f, bar.y + 9f, 150f, 34f), who, _specMode == 2 ? UiKit.Kind.Primary : UiKit.Kind.Secondary, null, 13))
                Step(0);
            if (UiKit.Button(new Rect(cx + 192f, bar.y + 9f, 34f, 34f), "▶", UiKit.Kind.Plate, null, 13))
                Step(1);
        }

        private static void DrawHostBadge(Rect r)
        {
            // A plain golden H on mud-dark earth — says "this player hosts".
            NeonGui.Fill(r, UiKit.Gold);
            UiKit.Text(r, "H", Mathf.RoundToInt(r.height * FlightZoomExtra), TextAnchor.MiddleCenter, new Color(0.15f, 0.10f, 0.05f));
            HoverText.Request(r, GameText.Get("streamer.host_badge_tip"));
        }

        private void DrawTeamBars(float w)
        {
            // For a team spectator (no own tank) the first team stands in as "yours".
            int myTeam = _localTank >= 0 ? _match.Tanks[_localTank].Team : 0;
            // DefaultIfEmpty keeps First from throwing when every tank shares one team; the
            // right-hand bar then shows team 1 - myTeam, which may have no members.
            int otherTeam = _match.Tanks.Select(t => t.Team).Where(t => t != myTeam)
                                              .DefaultIfEmpty(1 - myTeam).First();
            DrawTeamBar(new Rect(12f, 8f, 230f, 56f), myTeam, GameText.Get("hud.team_mine"));
            DrawTeamBar(new Rect(w - 242f, 8f, 230f, 56f), otherTeam, GameText.Get("hud.team_enemy"));
        }

        private void DrawTeamBar(Rect r, int team, string label)
        {
            var members = _match.Tanks.Where(t => t.Team == team).ToList();
            int alive = members.Count(t => t.Alive);
            // Dead tanks count as zero, whatever Hp they were left with, so the bar only counts
            // the living.
            int hp = members.Sum(t => t.Alive ? t.Hp : 0);
            // Max(1, …) keeps the division for the bar fill from dividing by zero when a team has
            // no members; the bar then reads 0 / 1.
            int maxHp = Mathf.Max(1, members.Sum(t => t.MaxHp));
            var teamColor = Palette.Team(team);
            UiKit.Draw(r, "panel");
            var dot = new Rect(r.x + LabelBarH, r.y + 10f, 10f, 10f);
            // The dot is drawn only on Repaint, since GUI.DrawTexture would otherwise also run on
            // layout and input events. GUI.color is restored afterwards so the tint does not leak
            // into later controls.
            if (Event.current.type == EventType.Repaint)
            {
                var keep = GUI.color;
                GUI.color = teamColor;
                GUI.DrawTexture(dot, SpriteFactory.Circle.texture, ScaleMode.StretchToFill, true);
                GUI.color = keep;
            }
            UiKit.Text(new Rect(r.x + 30f, r.y + 4f, r.width - 44f, 22f), label, 15, TextAnchor.MiddleLeft, Color.white, ImpactHold);
            UiKit.Text(new Rect(r.x + LabelBarH, r.y + 4f, r.width - 28f, 22f), GameText.Get("hud.alive", alive, members.Count), 13, TextAnchor.MiddleRight, new Color(0.86f, 0.88f, 0.95f), ImpactHold, UiKit.Body);
            var hpRect = new Rect(r.x + 12f, r.y + 29f, r.width - 24f, 20f);
            UiKit.Bar(hpRect, (float)hp / maxHp, teamColor);
            UiKit.Text(hpRect, $"{hp:N0} / {maxHp:N0}", 13, TextAnchor.MiddleCenter, Color.white, 2.2f, UiKit.Heading);
        }

        private void DrawMinimap(float w)
        {
            var map = _match.Terrain;
            // Build the terrain picture once, covering the top band only: buried
            // roof caverns stay black.
            if (_minimapTex == null)
            {
                int firstAir = 0;
                // Stepping every fourth column is enough to find the highest surface. The texture
                // then covers that height plus 60 pixels of headroom, capped at the map height.
                for (int x = 0; x < map.Width; x += 4)
                    firstAir = Mathf.Max(firstAir, map.TopSurface(x));
                _minimapTopPx = Mathf.Min(map.Height, firstAir + 60);
                // Width and height are in cells of MinimapCell pixels; the height is at least 1,
                // so a very flat map still gets a valid texture.
                _minimapTex = new Texture2D(map.Width / MinimapCell, Mathf.Max(1, _minimapTopPx / MinimapCell), TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
                };
                // The pixel buffer is kept between refreshes and reused, so it must stay width ×
                // height of the texture it is written into.
                _minimapPixels = new Color32[_minimapTex.width * _minimapTex.height];
                // Zero forces the first refresh to happen on this same frame, so a new texture is
                // never shown blank.
                _minimapRefresh = 0f;
            }
            // Rewriting the whole texture (tens of thousands of pixel lookups) sixty
            // times a second isn't worth it, so it is recomputed a couple of times a second.
            if (Time.unscaledTime >= _minimapRefresh)
            {
                _minimapRefresh = Time.unscaledTime + 0.5f;
                int tw = _minimapTex.width, th = _minimapTex.height;
                var land = new Color32(0x84, 0xC4, 0x5C, 255);
                var land2 = new Color32((byte)MegaNoLabels, 0x6E, 0x4E, 255);       // the bank's own earth
                var air = new Color32(0, 0, 0, 0);
                int c = MinimapCell;
                for (int ty = 0; ty < th; ty++)
                    for (int tx = 0; tx < tw; tx++)
                    {
                        // Sample the middle of the cell; on tall fields probe along the
                        // cell too. Earth just below the surface line colours the bank.
                        int wx = tx * c + c / 2, top = ty * c + c / 2;
                        bool dirt = map.IsSolid(wx, top);
                        // The probe only runs while nothing solid has been found, in 6-pixel steps
                        // across the cell, so thin ledges on tall fields are not missed by the
                        // single centre sample.
                        for (int dy = -c / 2; !dirt && TallField && dy < c / 2; dy += 6)
                            dirt = map.IsSolid(wx, top + dy);
                        // One cell further down decides the shade: solid below means the cell is
                        // inside the bank, so it takes land2; a surface cell takes land.
                        _minimapPixels[ty * tw + tx] = dirt
                            ? (map.IsSolid(wx, top + MinimapCell) ? land2 : land)
                            : air; // open sky
                    }
                _minimapTex.SetPixels32(_minimapPixels);
                // Apply uploads the pixels to the GPU; without it, SetPixels32 alone would leave
                // the old picture on screen.
                _minimapTex.Apply(false);
            }
            // sized to its real slice of the battlefield, not a fixed square
            float mw = Mayhem ? MayhemMinimapWidth : 260f;
            // Tall fields: the tower is the battlefield — fit the HEIGHT so the map
            // reads as the tower.
            if (TallField)
                mw = MegaMinimapHeight * _minimapTex.width / _minimapTex.height;
            // The height follows the texture's aspect ratio, so cells stay square whichever side
            // was fixed.
            float mh = mw * _minimapTex.height / _minimapTex.width;
            var mini = new Rect(w - mw - 24f, 142f, mw + 12f, mh + 12f);
            // Both fields take the same bottom edge each frame; other layout reads them to stack
            // below the map.
            MinimapBottom = mini.yMax;       // the side list starts just below a minimap wider than the panel
            _minimapRect = mini;
            _minimapBottom = mini.yMax;
            UiKit.Draw(mini, "small");
            var map_r = new Rect(mini.x + 6f, mini.y + 6f, mw, mh);
            NeonGui.Fill(map_r, new Color(0.10f, 0.13f, 0.20f, 0.85f));
            GUI.DrawTexture(map_r, _minimapTex);
            // Water and the ceiling are drawn over the texture from the match's live levels.
            float viewH = _minimapTopPx;
            // Rows above the pictured band are clamped to its top edge, so a high water or ceiling
            // level fills the whole map instead of spilling above it.
            float TopY(int py) => map_r.yMax - map_r.height * Mathf.Min(py, viewH) / viewH;
            if (_match.WaterLevelPixel > 0)
            {
                NeonGui.Fill(new Rect(map_r.x, TopY(_match.WaterLevelPixel), map_r.width,
                    map_r.yMax - TopY(_match.WaterLevelPixel)), new Color(0.25f, 0.55f, 0.95f, 0.45f));
                NeonGui.Fill(new Rect(map_r.x, TopY(_match.WaterLevelPixel), map_r.width, 1f),
                    new Color(FlightZoomExtra, 0.9f, 1f, 0.8f));
            }
            // A ceiling at or above the pictured band is not drawn, since it would cover nothing
            // that is shown.
            if (_match.HasCeiling && _match.CeilingPixel < viewH)
            {
                // the ceiling band, with a bright 2-pixel edge
                float ey = map_r.yMax - map_r.height * Mathf.Clamp01(_match.CeilingPixel / viewH);
                NeonGui.Fill(new Rect(map_r.x, map_r.y, map_r.width, ey - map_r.y),
                    new Color(0.42f, 0.30f, FlightZoomExtra, 0.55f));
                NeonGui.Fill(new Rect(map_r.x, ey - 1f, map_r.width, 2f), new Color(0.92f, 0.85f, 1f, 0.95f));
            }
            // the camera's footprint, outlined on the map; world y is up, the map's is down
            float worldW = map.Width / 2f, worldH = viewH / 2f;
            Vector2 ToMap(Vector2 world) => new Vector2(
                map_r.x + map_r.width * world.x / worldW,
                map_r.yMax - map_r.height * world.y / worldH);
            Vector3 camPos = _camera.transform.position;
            float halfH = _camera.orthographicSize, halfW = halfH * _camera.aspect;
            var tl = ToMap(new Vector2(camPos.x - halfW, camPos.y + halfH));
            var br = ToMap(new Vector2(camPos.x + halfW, camPos.y - halfH));
            // The camera frame is clipped to the map rect. When it lies fully outside, the frame
            // collapses, and the size check below skips drawing it.
            var view = Rect.MinMaxRect(Mathf.Max(map_r.x, tl.x), Mathf.Max(map_r.y, tl.y),
                Mathf.Min(map_r.xMax, br.x), Mathf.Min(map_r.yMax, br.y));
            if (view.width > 2f && view.height > 2f)
                NeonGui.Frame(view, new Color(1f, 1f, 1f, FlightZoomExtra), 1f);
            int myTeam = _localTank >= 0 ? _match.Tanks[_localTank].Team : 0;
            var ev = Event.current;
            foreach (var t in _match.Tanks)
            {
                if (!t.Alive) continue;
                var p = ToMap(FixConvert.ToVector2(t.Center));
                // Markers are kept 3 pixels inside the edge so a tank at the border stays visible
                // on the map.
                p = new Vector2(Mathf.Clamp(p.x, map_r.x + 3f, map_r.xMax - 3f),
                                Mathf.Clamp(p.y, map_r.y + 3f, map_r.yMax - 3f));
                bool mine = t.Index == _localTank;
                // A tall field is a wall of same-colour tanks a zoomed-out map can't name —
                // thin the map to yourself and your boss/focus, the rest only as dots.
                if (TallField && !mine && t.Index != FocusTank)
                {
                    if (ev.type == EventType.Repaint)
                        NeonGui.Fill(new Rect(p.x - 1f, p.y - 1f, 2f, 2f), new Color(1f, 0.92f, 0.75f, 0.6f));
                    continue;
                }
                bool isAlly = t.Team == myTeam;
                // Same marker as in the world, so the map reads the same.
                // Blind-safe colours inside.
                Color markerColor = GameSettings.ColorBlind != Meta.ColorVisionMode.Off
                    ? Palette.Side(false, isAlly) : isAlly ? Palette.Team(myTeam) : Palette.Of(Meta.ColorRole.Enemy);
                SideMarker.Draw(p, mine ? 13f : 10f, SideMarker.Of(mine, isAlly), markerColor, mine);
                // It's that tank's turn — the marker pulses, so you can SEE whose it is
                // even watching another player.
                if ((Mayhem ? _match.IsTurnOf(t.Index) : t.Index == _match.ActiveTank)
                    && Mathf.Repeat(Time.unscaledTime, 0.8f) < 0.4f)
                    NeonGui.Frame(new Rect(p.x - 7f, p.y - 7f, LabelBarH, LabelBarH), Palette.Gold, 1f);
            }
            // Browse the battlefield without losing yourself: DRAG the map to pan the
            // camera there (a press on it must never also be a shot).
            var mev = Event.current;
            // The drag only starts on a left press inside the map. Release anywhere ends it, so a
            // drag that leaves the map keeps panning until the button comes up.
            if (mev.type == EventType.MouseDown && mev.button == 0 && map_r.Contains(mev.mousePosition))
                _minimapDrag = true;
            if (mev.type == EventType.MouseUp && mev.button == 0)
                _minimapDrag = false;
            if ((mev.type == EventType.MouseDown || mev.type == EventType.MouseDrag) && mev.button == 0 && _minimapDrag)
            {
                // the map's own pixels map back to world x/y — shared camera rules
                LookAt(new Vector2((mev.mousePosition.x - map_r.x) / map_r.width * worldW,
                                   (map_r.yMax - mev.mousePosition.y) / map_r.height * worldH));
                // The event is used up so the same press or drag never reaches the battlefield
                // input as a shot.
                mev.Use();
            }
        }

        // ---- bot chatter ------------------------------------------------------------

        private void ShowLine(BotChatter.Line? line)
        {
            // Lines are dropped in replays and attract mode, for out-of-range tanks and for
            // dummies. A line replaces whatever that tank was already saying, and its Delay pushes
            // out when it appears.
            if (line is not { } said || Replay || Attract
                || said.Tank < 0 || said.Tank >= _tankViews.Count
                || _match.Tanks[said.Tank].IsDummy)
                return;
            _emotes[said.Tank] = (GameText.Get(said.Key), _time + said.Delay);
        }

        /// <summary>
        /// Turn self-talk — asked ONCE per turn, at the turn's first display frame,
        /// so a "hold it" answer never becomes a chance to say it again.
        /// </summary>
        private void TickChatter()
        {
            // _chatterTurn equal to the current turn number is what makes this run at most once
            // per turn.
            if (_chatter == null || Replay || Attract || Mayhem
                || _match.Phase != MatchPhase.Aiming || _match.ActiveTank < 0
                || _chatterTurn == _match.TurnNumber)
                return;
            // _chatterTurn starts below zero, so the Start lines for every bot come only once,
            // just before the first turn's own line.
            if (_chatterTurn < 0) // first frame of the match: everyone speaks up
                foreach (var t in _match.Tanks)
                    if (ShownAsBot(t))
                        ShowLine(_chatter.Say(0, t.Index, TankName(t), BotChatter.Moment.Start));
            // The turn is marked as handled before Say is asked, so the active tank speaks at most
            // once, whatever Say returns.
            _chatterTurn = _match.TurnNumber;
            var tank = _match.Tanks[_match.ActiveTank];
            if (ShownAsBot(tank))
                ShowLine(_chatter.Say(_match.Tick, tank.Index, TankName(tank), BotChatter.Moment.FirstTurn));
        }

        /// <summary>A shot hit a teammate — the bot blames you. Once per turn.</summary>
        private void FriendlyFireLine(int victim, int by)
        {
            if (_chatter == null || Replay || Attract || Mayhem
                || victim < 0 || victim >= _match.Tanks.Count)
                return;
            var v = _match.Tanks[victim];
            // Only a hit from a different tank on the same team counts, and only a victim shown as
            // a bot answers.
            if (by < 0 || by == victim || by >= _match.Tanks.Count
                || _match.Tanks[by].Team != v.Team || !ShownAsBot(v))
                return;
            // The set of victims who already answered is cleared when the turn number changes, so
            // each victim complains at most once per turn.
            if (_friendlyFireTurn != _match.TurnNumber)
            {
                _friendlyFireTurn = _match.TurnNumber;
                _friendlyFireAnswered.Clear();
            }
            if (_friendlyFireAnswered.Add(victim))
                ShowLine(_chatter.Say(_match.Tick, victim, TankName(v),
                                      BotChatter.Moment.FriendlyFire));
        }

        /// <summary>The bot's own take on its turn, from the ammo it just spent.</summary>
        private void BotShotLine(ShotTitles.ShotSummary s)
        {
            if (_chatter == null || s.Shooter < 0 || s.Shooter >= _match.Tanks.Count
                || !_match.Tanks[s.Shooter].IsBot)
                return;
            if (!ShownAsBot(_match.Tanks[s.Shooter]))
            {
                // A bot not shown as a bot sometimes sends an emote instead —
                // most likely after a kill.
                var emoteRng = new System.Random(unchecked((int)_match.Settings.Seed) + _match.Tick);
                int emoteRoll = emoteRng.Next(100);
                // A kill emotes on rolls 0–24, and 300+ damage without a kill on rolls 0–7. Since
                // rolls are below 25, emoteRoll % 5 picks one of the first five emotes.
                if ((s.Kills > 0 && emoteRoll < 25) || (s.Damage >= 300 && emoteRoll < 8))
                    ShowEmote(s.Shooter, emoteRoll % 5); // 25 / 8 per cent
                return;
            }
            // Order sets priority: a kill beats a self-inflicted 200+, which beats a clean miss.
            // Any other outcome says nothing.
            var moment = s.Kills > 0 ? BotChatter.Moment.Kill
                       : s.SelfDamage >= 200 ? BotChatter.Moment.Oops
                       : s.Damage == 0 ? BotChatter.Moment.Miss : (BotChatter.Moment?)null;
            // One line at most.
            if (moment is { } m)
                ShowLine(_chatter.Say(_match.Tick, s.Shooter,
                                      TankName(_match.Tanks[s.Shooter]), m));
        }

        private void OnShotDone(ShotTitles.ShotSummary s)
        {
            BotShotLine(s);
            // A shell that only just missed a tank: a near miss. One quiet call-out.
            if (s.NearMiss && !Attract)
            {
                _effects.Note(s.Point, GameText.Get("title.so_close"), new Color(1f, 0.75f, 0.35f));
                _effects.Nudge(3f); // once per shot, whoever fired it
            }
            // The near-miss call-out above still plays in replays; only titles and medals below
            // are limited to the local shooter in a live match.
            if (Replay || Attract) return;   // a replay's shots earn no local title
            if (_localTank < 0 || s.Shooter != _localTank) return;
            for (int i = 0; i < s.Kills; i++) Titles.Add("kill");
            if (s.FirstBlood) Titles.Add("first_blood");
            if (s.Comeback) Titles.Add("comeback");
            if (s.Revenge) Titles.Add("revenge");
            if (s.Shutdown) Titles.Add("shutdown");
            if (s.Clutch) Titles.Add("clutch");
            // A multi-kill adds one "kill" per kill plus "double_kill", so a triple gets three
            // kill titles and one double_kill.
            if (s.Kills >= 2) Titles.Add("double_kill");
            // Style captions; a plain hit without one gets a good or great shot.
            bool styled = false;
            if (s.Damage > 0 || s.Kills > 0)
            {
                if (s.Far) { Titles.Add("long_shot"); styled = true; }
                if (s.Back) { Titles.Add("back_shot"); styled = true; }
                if (s.HighAngle) { Titles.Add("high_angle"); styled = true; }
                if (s.Bungee) { Titles.Add("bungee"); styled = true; }
                // A kill with no style caption gets no extra shot title; the kill titles above
                // cover it.
                if (!styled && s.Kills == 0)
                    Titles.Add(s.Damage >= 300 ? "great_shot" : "good_shot");
            }

            // Medals.
            if (s.Damage >= 1000) Feat("one_shot_wonder");
            if (s.Kills >= 2) Feat("double_trouble");
            if (s.Kills >= 4) Feat("quad_kill", inMayhem: true);
            if (s.Far && s.WindAgainst && s.Damage > 0) Feat("headwind_hero");
            if (s.SelfDamage >= 500) Feat("nice");
            if (s.Bungee) Feat("splashdown");
            if (s.HighAngle && s.Kills >= 1) Feat("sky_sniper");
            if (s.Back && s.Kills >= 1) Feat("backstabber");
        }

        public void FinishFeats()
        {
            if (Replay || Attract || _localTank < 0 || _match == null) return;
            var me = _match.Tanks[_localTank];
            bool won = _match.WinnerTeam == me.Team;
            if (won && me.Alive && _localDamageTaken == 0) Feat("untouchable");
            // Last stand means winning alive with Hp at most 1/MinGuidePower of MaxHp, as the only
            // living tank on the team.
            if (won && me.Alive && me.Hp * MinGuidePower <= me.MaxHp
                && _match.Tanks.Count(t => t.Alive && t.Team == me.Team) == 1) Feat("last_stand");
            int foes = _match.Tanks.Count(t => t.Team != me.Team);
            // Ace needs at least two foes and kills by the local tank on enemies numbering at
            // least the foe count. Item2 is the victim and Item3 the killer, as read here.
            if (won && foes >= 2 && Kills.Count(k => k.Item3 == _localTank
                && _match.Tanks[k.Item2].Team != me.Team) >= foes) Feat("ace");
            if (me.HealingDone >= 1000) Feat("lifesaver");
        }

        // ---- extra match rules (most of them only run when asked) ------------------

        /// <summary>True when the host opened this match to spectators.</summary>
        public bool StreamerMatch { get; set; }

        /// <summary>Awards a medal with its banner — one per match; in Mayhem only the ones allowed there.</summary>
        public void Feat(string id, bool inMayhem = false)
        {
            // Once one medal has been earned this match, every later call returns here, as do
            // medals already owned. In Mayhem only calls passing inMayhem get through.
            if (Mayhem && !inMayhem
                || FeatsOwned.Contains(id) || Feats.Contains(id) || Feats.Count >= 1) return;
            Feats.Add(id);
            _featBanners.Enqueue(id);
            GameAudio.PlayMatch("charm_rinkel", 1f);
        }

        private void DrawFeatBanner(float w)
        {
            // The next queued medal takes over once the current one is more than 3 seconds old.
            // The clock is reset even when the queue is empty, which keeps the check cheap.
            if (_featShown == null || _time - _featShownAt > 3f)
            {
                _featShown = _featBanners.Count > 0 ? _featBanners.Dequeue() : null;
                _featShownAt = _time;
            }
            if (_featShown == null) return;
            float k = _time - _featShownAt;                      // lives 3s: grow, hold, fade
            // The badge starts 1.4× large and shrinks to 1× over the first 0.2 s. Alpha stays at 1
            // until the last half-second, then fades: at k = 2.75 it is 0.5.
            float grow = 1f + 0.4f * Mathf.Clamp01(0.2f - k) / 0.2f;
            var keep = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01((3f - k) / 0.5f));
            float bs = LabelMinTop * grow;
            MetaScreens.MedalBadge(new Rect(w / 2f - bs / 2f, 300f - bs - 6f, bs, bs), _featShown, 1);
            UiKit.Text(new Rect(0f, 300f, w, 30f), "★ " + GameText.Get("feat.banner") + " ★", 20,
                       TextAnchor.MiddleCenter, new Color(0.55f, 0.9f, 1f), 2f, UiKit.Body);
            string name = GameText.Get("medal." + _featShown + ".name").ToUpperInvariant();
            // The medal name shrinks from 72 (scaled by the grow factor) down to at least 36 to
            // fit the width minus 48.
            int size = TextFit.Shrink(name, w - 48f, Mathf.RoundToInt(72f * grow), 36,
                s => UiKit.TextStyle(s, TextAnchor.MiddleCenter));
            UiKit.Text(new Rect(24f, 326f, w - 48f, CullMargin), name, size, TextAnchor.MiddleCenter, UiKit.Gold, 4f);
            UiKit.Text(new Rect(0f, 412f, w, 26f), GameText.Get("medal." + _featShown + ".desc"), 17,
                       TextAnchor.MiddleCenter, Color.white, 1.5f, UiKit.Body);
            GUI.color = keep;
        }

        /// <summary>Shows an emote above a tank (also driven by incoming online emotes).</summary>
        public void ShowEmote(int tank, int emote)
        {
            if (tank < 0 || tank >= _tankViews.Count || emote < 0 || emote >= EmoteKeys.Length
                || InBackground) return;
            // An emote replaces the tank's current line and shows at once, with no delay.
            _emotes[tank] = (GameText.Get(EmoteKeys[emote]), _time);
            if (!Attract) GameAudio.Play("klik", FlightZoomExtra);
        }

        private SignArt.Sign SignOf(int tank) => SignArt.Showable(PilotOf(tank)?.Sign).FirstOrDefault();

        /// <summary>Raises a sign above a tank, picking the next one from its pilot's set.</summary>
        public void ShowSign(int tank)
        {
            if (tank < 0 || tank >= _tankViews.Count || InBackground) return;
            if (_match.Tanks[tank].IsBot || SignOf(tank) == null) return; // bots carry none
            // A missing entry reads as zero shows, so the first call passes 0 to Pick. The count
            // then steps through the pilot's set one show at a time.
            _signShows.TryGetValue(tank, out int shows);
            _signShows[tank] = shows + 1;
            var sign = SignArt.Pick(PilotOf(tank)?.Sign, tank, shows);
            // When the pick differs from the sign already up, the old view is destroyed before a
            // new one is made, so a tank never holds two sign views.
            if (_signs.TryGetValue(tank, out var shown) && shown.Sign != sign)
            { shown.Destroy(); _signs.Remove(tank); } // rolled a different one
            if (!_signs.TryGetValue(tank, out shown))
                _signs[tank] = shown = new SignView(_world, sign);
            shown.Show(_time);
            if (!Attract) GameAudio.PlayMatch("charm_rinkel", 0.6f);
        }

        /// <summary>
        /// Whole seconds left before the local player may raise a sign again, rounded up and never
        /// negative.
        /// </summary>
        private int SignWait => Mathf.CeilToInt(Mathf.Max(0f, LabelMinTop - (_time - _lastSignAt)));

        private void SendSign()
        {
            if (_localTank < 0 || SignOf(_localTank) == null || SignWait > 0
                || !_match.Tanks[_localTank].Alive) return;
            _lastSignAt = _time;
            ShowSign(_localTank);
            if (_net != null) // the room puts it up for the others too
                OnlineHub.SendEmote(9);
        }

        private void UpdateSigns()
        {
            if (_match == null) return;
            // a sign floats above the tank's name tag — push it out by the tag's height
            float px = 2f * _camera.orthographicSize / Screen.height;
            foreach (var (tank, view) in _signs)
            {
                if (tank >= _tankViews.Count || tank >= _match.Tanks.Count) continue;
                float labelH = _labelHeight.TryGetValue(tank, out var lh) ? 36.3f + (lh + 8f) * px : 0f;
                // The sign is raised by whichever is taller, the tank itself or its name tag.
                // Tanks without a measured tag use the tank height.
                var at = _tankViews[tank].Position + new Vector3(0f, Mathf.Max(TankPixelsTall, labelH), 0f);
                view.Update(_time, at, 39.6f, _match.Tanks[tank].Alive);
            }
        }

        private void SendEmote(int emote)
        {
            // A 2.5-second cooldown applies to both the local emote and the network send, since
            // both come after this check.
            if (_localTank < 0 || _time - _lastEmoteAt < 2.5f) return;
            _lastEmoteAt = _time;
            ShowEmote(_localTank, emote);
            if (_net != null) OnlineHub.SendEmote(emote);
        }

        private bool CanSkip => _localTank >= 0 && _match.Phase == MatchPhase.Aiming
            && _match.IsTurnOf(_localTank) && !_match.Tanks[_localTank].UsedSkip
            && (_net == null || _net.HumanPlays(_localTank, _match.Tick));

        /// <summary>
        /// A request while charging a shot is ignored; the request is only a flag here, to be acted
        /// on elsewhere.
        /// </summary>
        private void RequestSkip() { if (CanSkip && !_charging) _skipRequested = true; }
    }
}
