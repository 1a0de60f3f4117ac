/*
 * Draws the overlays on top of the match view: arrows with name-and-distance pills for tanks
 * outside the arrow frame, tank name plates with health, shield and status badges, a countdown
 * after a shot and a pulsing red screen border. DrawEdgeArrows projects each live tank into GUI
 * space and puts an arrow on the frame for tanks it cannot see. It then hands the list to
 * SpreadEdgeLabels and Stack, which push arrows off the minimap, the leave button, the emote menu,
 * the tank label boxes and each other. DrawTankLabels lays the labels out at most once per frame,
 * then draws each slot, recording its height and a click rectangle that drives Inspect.
 * PreloadAnimations gathers every frame name a pilot's art uses and requests each one once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Meta;
using TankTyrant.Sim.Match;
using TankTyrant.Sim.Terrain;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>Flechas de borde, rótulos de tanques y avisos encima de la partida.</summary>
    public sealed partial class MatchController : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds _edgeLabels from scratch on each call, places and spreads the arrows, and then
        /// draws every arrow that is left with its pill.
        /// </summary>
        private void DrawEdgeArrows(float scale, float w, float h)
        {
            // Nothing to point at without a local tank or in a replay, and the list is rebuilt
            // only on Repaint events, not on layout or input passes.
            if (_localTank < 0 || Replay || Event.current.type != EventType.Repaint)
            {
                return;
            }
            // The arrow frame is inset further at the sides when touch controls are on, and its
            // bottom sits above the scaled bottom panel while the local tank is alive.
            var sideInset = TouchControls.On ? 150f : 30f;
            var arrowTop = Mega ? 196f : LabelBarW;
            var arrowBottom = _match.Tanks[_localTank].Alive ? h - BottomPanelHeight * BottomPanelScale - 44f : h - 60f;
            if (Mega && !_match.Tanks[_localTank].Alive)
            {
                arrowBottom = h - 100f;
            }
            // The chosen frame bottom is kept in _edgeBottom.
            _edgeBottom = arrowBottom;
            var screenCenter = new Vector2(w / 2f, (arrowTop + arrowBottom) / 2f);
            var team = _match.Tanks[_localTank].Team;
            var colorBlind = GameSettings.ColorBlind != ColorVisionMode.Off;
            var nameStyle = UiKit.TextStyle(13, TextAnchor.MiddleLeft, UiKit.Body);
            _edgeLabels.Clear();
            foreach (var tank in _match.Tanks)
            {
                if (!tank.Alive || (Mayhem && !InReach(tank)))
                {
                    continue;
                }
                // Aims 13.2 world units above the tank view, so the arrow targets the label area
                // rather than the hull.
                var point = _tankViews[tank.Index].Position + new Vector3(0f, 13.2f, 0f);
                var gui = GuiScreenPoint(point);
                // Converts the screen point, which has y up in pixels, into GUI units with y down
                // by flipping against Screen.height and dividing by scale.
                var at = new Vector2(gui.x / scale, (Screen.height - gui.y) / scale);
                // A positive z means the point is in front of the camera, so a tank inside the
                // frame needs no arrow.
                if (gui.z >= 0 && at.x >= 0 && at.x <= w && at.y >= arrowTop && at.y <= arrowBottom)
                {
                    continue; // ya se ve su tanque
                }
                // The local tank gets a 10-unit margin against the whole screen instead of the
                // frame, so it loses its arrow as soon as it is roughly on screen.
                if (tank.Index == _localTank && gui.z >= 0 && at.x >= -10 && at.x <= w + 10 && at.y >= -10 && at.y <= h + 10)
                {
                    continue; // mi tanque, en pantalla
                }
                var dir = at - screenCenter;
                // Points behind the camera project mirrored through the centre, so the direction
                // is flipped to point toward them.
                if (gui.z < 0)
                {
                    dir = -dir; // detrás de la cámara: invierte
                }
                // A direction this short would give an unstable angle and a ray scale near
                // infinity.
                if (dir.sqrMagnitude < 1f)
                {
                    continue;
                }
                var halfX = w / 2f - sideInset;
                var halfY = (arrowBottom - arrowTop) / 2f - 21f;
                // Picks the smaller factor that stretches dir to either the half-width or the
                // half-height, so the arrow lands on the frame's border. Example: with w=1000 and
                // inset 30, halfX is 470. With top 100 and bottom 600, halfY is 229. For dir
                // (940,100) the factors are 0.5 and 2.29, so 0.5 wins and the arrow sits at
                // centre+(470,50), on the right edge. The 0.001 floor avoids dividing by zero for
                // purely vertical or horizontal directions.
                var scaleRay = Mathf.Min(Mathf.Abs(halfX / Mathf.Max(0.001f, Mathf.Abs(dir.x))),
                    Mathf.Abs(halfY / Mathf.Max(0.001f, Mathf.Abs(dir.y))));
                var arrowPos = screenCenter + dir * scaleRay; // tope del marco de la pantalla
                var kind = tank.Index == _localTank ? "you" : tank.Team == team ? "team" : "enemy";
                var windowPos = NeonGui.Pivot(screenCenter);
                // Measures from the world point under the frame centre to the tank. The Vector3s
                // convert to Vector2, dropping z, and the distance is scaled by 6/24, so 96 world
                // units read as 24 m.
                var distance = Mathf.RoundToInt(Vector2.Distance(_camera.ScreenToWorldPoint(new Vector3(windowPos.x, Screen.height - windowPos.y, 0f)), point) / 24f * 6f);
                var name = kind == "you" ? GameText.Get("hud.you") : TankName(tank);
                var txt = string.Format("{0}  <color=#B9B4C8>{1} m</color>", name, distance);
                // The pill width is the text width plus padding, with 12 more units for the
                // colour-blind side marker, capped at 230.
                var width = Mathf.Min(230f, nameStyle.CalcSize(new GUIContent(txt)).x + (colorBlind ? 34f : 22f));
                var inset = 29f;
                // The pill sits on the inner side of the arrow: an arrow pointing right gets its
                // pill to its left, and one pointing left gets it to its right.
                var labelPos = new Vector2(dir.x >= 0 ? arrowPos.x - inset - width / 2f
                                                      : arrowPos.x + inset + width / 2f, arrowPos.y);
                // Keeps the pill 6 units inside the screen sides, and keeps its 24-unit height
                // within the frame's top and bottom.
                labelPos.x = Mathf.Clamp(labelPos.x, width / 2 + 6, w - width / 2 - 6);
                labelPos.y = Mathf.Clamp(labelPos.y, arrowTop + 13, arrowBottom - 13);
                var plate = new Rect(labelPos.x - width / 2f, labelPos.y - 12, width, 24);
                var hudBox = new Rect(arrowPos.x - 21f, arrowPos.y - 21f, 42f, 42f);
                // The arrow is dropped if either the pill or the 42-unit arrow box would sit under
                // a HUD panel.
                if (UnderHudPanel(plate) || UnderHudPanel(hudBox))
                {
                    continue; // quedaría tapado por el HUD
                }
                _edgeLabels.Add(new EdgeLabel
                {
                    Tank = tank, Kind = kind, Pos = arrowPos, Dir = dir, Label = txt, Pill = plate,
                });
            }
            // On tall fields with more than six arrows, only the six tanks nearest the camera in
            // world XY are kept.
            if (TallField && _edgeLabels.Count > 6)
            {
                var focus = (Vector2)_camera.transform.position;
                _edgeLabels.Sort((a, b) => ((Vector2)_tankViews[a.Tank.Index].Position - focus).sqrMagnitude
                                         .CompareTo(((Vector2)_tankViews[b.Tank.Index].Position - focus).sqrMagnitude));
                _edgeLabels.RemoveRange(6, _edgeLabels.Count - 6);
            }
            // Spreading happens before the Mega cull below, so that pass sees the final positions.
            SpreadEdgeLabels(arrowTop, arrowBottom, 42f);
            // In Mega mode the labels are sorted nearest first, and any label whose box hits a HUD
            // panel or an earlier kept label is removed.
            if (Mega)
            {
                var focus = (Vector2)_camera.transform.position;
                _edgeLabels.Sort((a, b) => ((Vector2)_tankViews[a.Tank.Index].Position - focus).sqrMagnitude
                                         .CompareTo(((Vector2)_tankViews[b.Tank.Index].Position - focus).sqrMagnitude));
                for (var i = 0; i < _edgeLabels.Count; i++)
                {
                    var me = _edgeLabels[i].Box(42f);
                    var overlaps = UnderHudPanel(me);
                    for (var j = 0; j < i && !overlaps; j++)
                    {
                        overlaps = me.Overlaps(_edgeLabels[j].Box(42f)); // el más cercano gana el sitio
                    }
                    if (overlaps)
                    {
                        // Stepping i back makes the element that slides into slot i get checked
                        // next.
                        _edgeLabels.RemoveAt(i--);
                    }
                }
            }
            foreach (var label in _edgeLabels)
            {
                // The tinted path runs only in colour-blind mode and when the tint art exists. It
                // recolours arrow_base with the side colour, while the normal path uses the
                // per-kind texture arrow_you, arrow_team or arrow_enemy.
                var tinted = colorBlind && Edge("arrow_tint") != null;
                var tint = Palette.Side(label.Kind == "you", label.Kind == "team");
                var picture = Edge(tinted ? "arrow_base" : "arrow_" + label.Kind);
                if (picture == null)
                {
                    continue;
                }
                // A ±6% size pulse, phase-shifted by tank index so that arrows do not beat in
                // step.
                var throb = 1f + 0.06f * Mathf.Sin(_time * 6.3f + label.Tank.Index);
                var angle = Mathf.Atan2(label.Dir.y, label.Dir.x) * Mathf.Rad2Deg;
                const float arrowSize = 42f;
                // Places the box so the label position falls 43% across and 57% down it.
                var box = new Rect(label.Pos.x - arrowSize * throb * 0.43f, label.Pos.y - arrowSize * throb * 0.57f,
                    arrowSize * throb, arrowSize * throb);
                // The rotation is saved and restored so that only the arrow turns and the pill
                // below is drawn upright.
                var saved = GUI.matrix;
                GUIUtility.RotateAroundPivot(angle, NeonGui.Pivot(label.Pos));
                DrawEdgeLayers(box, picture, "arrow", tinted, tint, ScaleMode.ScaleToFit);
                GUI.matrix = saved;
                var pill = label.Pill;
                UiKit.Draw(pill, "small", new Color(0.55f, 0.52f, 0.62f, 0.95f));
                // A 4-unit stripe in the side colour on the pill's left edge.
                NeonGui.Fill(new Rect(pill.x + 4f, pill.y + 5f, 4f, pill.height - 11f), tint);
                var textX = pill.x + 13;
                // In colour-blind mode a shape marker goes before the text, and the text moves 13
                // units right.
                if (colorBlind)
                {
                    SideMarker.Draw(new Vector2(textX + 5f, pill.center.y - 1f), 9f,
                        SideMarker.Of(label.Kind == "you", label.Kind == "team"), tint, false);
                    textX += 13;
                }
                UiKit.Text(new Rect(textX, pill.y, pill.xMax - textX - 6f, pill.height - 3f),
                    label.Label, 13, TextAnchor.MiddleLeft, Color.white, 0f, UiKit.Body);
            }
        }

        /// <summary>Empuja flechas y mensajes para que ninguno se monte encima del botón de salir,
        /// el compás ni de otro mensaje; a paso fijo, sin huecos ni columnas nuevas.</summary>
        private void SpreadEdgeLabels(float top, float bottom, float size)
        {
            // Obstacles get a margin: 6 units around the minimap, leave button and emote menu,
            // skipped when they have zero size, and 4 units around each tank label box.
            if (_edgeLabels.Count == 0)
            {
                return;
            }
            var blocked = new List<Rect>();
            foreach (var panel in new[] { _minimapRect, _leaveRect, _emoteMenuArea })
            {
                if (panel.width > 0 && panel.height > 0)
                {
                    blocked.Add(new Rect(panel.x - 6, panel.y - 6, panel.width + 12, panel.height + 12));
                }
            }
            foreach (var box in _labelBoxes)
            {
                blocked.Add(new Rect(box.x - 4, box.y - 4, box.width + 8, box.height + 8));
            }
            foreach (var label in _edgeLabels)
            {
                // Up to three passes per label, because moving off one obstacle can land it on
                // another. A pass that moves nothing ends early.
                for (var pass = 0; pass < 3; pass++)
                {
                    var moved = false;
                    foreach (var static_ in blocked)
                    {
                        var mine = label.Box(size);
                        if (!mine.Overlaps(static_))
                        {
                            continue;
                        }
                        // Pushes the label's top to the obstacle's bottom if its bottom stays
                        // within the frame, and otherwise lifts its bottom to the obstacle's top.
                        var down = static_.yMax - mine.yMin;
                        if (mine.yMax + down <= bottom)
                        {
                            label.Move(0f, down);   // Baja hacia el borde
                        }
                        else
                        {
                            label.Move(0f, static_.yMin - mine.yMax); // No cabe bajo su marco: sube
                        }
                        moved = true;
                    }
                    if (!moved)
                    {
                        break;
                    }
                }
            }
            var w = NeonGui.Width;
            // Labels pointing left (Dir.x ≤ 0) and labels pointing right (Dir.x ≥ 0) are stacked
            // as separate columns sorted top to bottom. A label with Dir.x exactly 0 is in both.
            foreach (var side in new[] { -1, 1 })
            {
                var column = _edgeLabels.Where(e => e.Dir.x * side >= 0).OrderBy(e => e.Pos.y).ToList();
                Stack(column, size, 6f, top, bottom, blocked);
            }
            // Labels pointing downward (Dir.y ≥ 0, since GUI y grows down) form one row sorted by
            // x. Each one that overlaps its left neighbour is pushed to start 6 units past it.
            foreach (var band in _edgeLabels.Where(e => e.Dir.y >= 0).GroupBy(e => e.Dir.y >= 0))
            {
                var row = band.OrderBy(e => e.Pos.x).ToList();
                for (var i = 1; i < row.Count; i++)
                {
                    var prev = row[i - 1].Box(size);
                    var cur = row[i].Box(size);
                    if (cur.Overlaps(prev))
                    {
                        row[i].Move(prev.xMax + 6f - cur.xMin, 0f); // al lado, en el mismo borde
                    }
                }
            }
        }

        /// <summary>Apila en vertical con hueco constante y esquiva lo bloqueado; si la columna se pasa
        /// del borde inferior, sube toda la columna lo que permita el hueco de arriba.</summary>
        private static void Stack(List<EdgeLabel> column, float size, float spacing,
            float top, float bottom, List<Rect> blocked)
        {
            // Walks down the column, pushing each label to start at least spacing below the one
            // above. It then moves the label below each blocked rect it overlaps, in list order,
            // once per rect.
            for (var i = 1; i < column.Count; i++)
            {
                var above = column[i - 1].Box(size);
                var mine = column[i].Box(size);
                if (mine.yMin < above.yMax + spacing)
                {
                    column[i].Move(0f, above.yMax + spacing - mine.yMin);
                }
                foreach (var static_ in blocked)
                {
                    mine = column[i].Box(size);
                    if (mine.Overlaps(static_))
                    {
                        column[i].Move(0f, static_.yMax - mine.yMin);
                    }
                }
            }
            // An empty column has no first or last label to measure.
            if (column.Count == 0)
            {
                return;
            }
            // If the last label overruns bottom, the whole column rises by the overrun, limited to
            // the free room above the first label. Example: last yMax 620 with bottom 600 gives an
            // excess of 20, and first yMin 110 with top 100 gives 10 of room, so everything rises
            // 10 and 10 still hangs over.
            var excess = column[column.Count - 1].Box(size).yMax - bottom;
            if (excess <= 0f)
            {
                return;
            }
            var freeRoom = column[0].Box(size).yMin - top;
            var shift = Mathf.Min(excess, Mathf.Max(0f, freeRoom));
            foreach (var label in column)
            {
                label.Move(0f, -shift);
            }
        }

        /// <summary>Dibuja la flecha: la base, la capa teñida y el brillo.</summary>
        private static void DrawEdgeLayers(Rect r, Texture2D picture, string name, bool tinted,
            Color tint, ScaleMode mode)
        {
            // The base is always drawn. Only the tinted path adds name+"_tint" in the side colour
            // and name+"_shine" on top.
            GUI.DrawTexture(r, picture, mode, true);
            if (!tinted)
            {
                return;
            }
            var saved = GUI.color;
            // Keeps the current alpha while swapping in the tint.
            GUI.color = new Color(tint.r, tint.g, tint.b, saved.a);
            var art = Edge(name + "_tint");
            if (art != null)
            {
                GUI.DrawTexture(r, art, mode, true);
            }
            // The colour is restored before the shine, so the shine is drawn untinted.
            GUI.color = saved;
            var shine = Edge(name + "_shine");
            if (shine != null)
            {
                GUI.DrawTexture(r, shine, mode, true);
            }
        }

        /// <summary>
        /// Loads the icon by Resources path on each call and draws it only on Repaint, but
        /// registers the tooltip in every event. It returns the x for the next badge, 3 units past
        /// this one, so calls can be chained.
        /// </summary>
        private static float DrawStatusBadge(Rect r, string icon, string tip)
        {
            var image = Resources.Load<Texture2D>(icon);
            if (image != null && Event.current.type == EventType.Repaint)
            {
                GUI.DrawTexture(r, image, ScaleMode.ScaleToFit, true);
            }
            HoverText.Request(r, tip);
            return r.xMax + 3f;
        }

        /// <summary>
        /// Badges run left to right in a fixed order: poison, paralysed, anti-air, then shield
        /// shot. Each badge that is shown advances x, and the final x is returned.
        /// </summary>
        private float DrawStatuses(TankState tank, float x, float y, float size)
        {
            var poison = tank.Effects.FindIndex(st => st.Kind == StatusKind.Poison);
            if (poison >= 0)
            {
                // Only the first poison effect counts. Its turns are clamped to 1..5 to pick the
                // icon frame, and the tooltip receives the frame and 20 times it, so 3 turns gives
                // poison_3 with 3 and 60.
                var frame = Mathf.Clamp(tank.Effects[poison].TurnsLeft, 1, 5);
                x = DrawStatusBadge(new Rect(x, y, size, size), "UI/Status/poison_" + frame,
                    GameText.Get("status.poison_tip", frame, 20 * frame));
            }
            if (tank.Effects.Exists(st => st.Kind == StatusKind.Paralyzed))
            {
                x = DrawStatusBadge(new Rect(x, y, size, size), "UI/Status/paralyzed",
                    GameText.Get("status.paralyzed_tip"));
            }
            if (tank.Effects.Exists(st => st.Kind == StatusKind.AntiAir))
            {
                // Anti-air has no icon: "AA" is drawn in an inset box 95% wide and 70% high,
                // centred vertically on the badge row.
                var r = new Rect(x, y + size * 0.15f, size * 0.95f, size * 0.7f);
                UiKit.Inset(r);
                UiKit.Text(r, "AA", 10, TextAnchor.MiddleCenter,
                    new Color(0.55f, 0.9f, 1f), 0f, UiKit.Heading);
                HoverText.Request(r, GameText.Get("status.antiair_tip"));
                x = r.xMax + 3f;
            }
            // Shown only for tanks in _shieldShotTanks that still have shield HP.
            if (_shieldShotTanks.Contains(tank.Index) && tank.ShieldHp > 0)
            {
                x = DrawStatusBadge(new Rect(x, y, size, size), "UI/Passives/passive_bastion",
                    GameText.Get("status.shieldshot_tip", tank.ShieldHp));
            }
            return x;
        }

        /// <summary>Cuenta atrás tras el disparo, en el centro de la pantalla; solo en turnos por ticks.</summary>
        private void DrawAfterShotCountdown(float w, float h)
        {
            // Only shown to a live local player on their own turn, outside attract and mayhem
            // modes, and not while a shot is flying.
            if (Attract || Mayhem || _localTank < 0 || !_match.IsTurnOf(_localTank) ||
                _match.Phase == MatchPhase.Flying)
            {
                return;
            }
            var remaining = _match.HealWindowTicksLeft; // -1 ticks (reloj por reposo): no hay cuenta que mostrar
            if (remaining <= 0 || !_match.Tanks[_localTank].Alive)
            {
                return;
            }
            // Converts ticks to seconds at 60 per second, rounding up, so 61 ticks shows 2.
            var seconds = Mathf.CeilToInt(remaining / 60f);
            // At 8 seconds or less the number turns red and its 92-point size swells by up to 12%
            // (about 103) twice per second, following |sin(2πt)|.
            var urgent = seconds <= 8;
            var pulse = urgent ? 1f + 0.12f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f)) : 1f;
            UiKit.Text(new Rect(w / 2f - 150f, h * 0.3f - 60f, 300f, 120f), seconds.ToString(),
                Mathf.RoundToInt(92f * pulse), TextAnchor.MiddleCenter,
                urgent ? UiKit.Red : Color.white, 4f);
            UiKit.Text(new Rect(w / 2f - 300f, h * 0.3f + 52f, 600f, 30f),
                GameText.Get("hud.after_shot_center"), 18, TextAnchor.MiddleCenter, UiKit.Gold, 1.8f);
        }

        /// <summary>Borde rojo que pulsa al recibir un impacto y en muerte súbita cerca del agua.</summary>
        private void DrawEdgeFlash(float w, float h)
        {
            // The hit flash fades linearly toward zero as _hurtFlashUntil nears: with 0.1 s left
            // it is 0.35×0.1/0.25 = 0.14.
            var intensity = 0f;
            if (Time.unscaledTime < _hurtFlashUntil)
            {
                intensity = 0.35f * (_hurtFlashUntil - Time.unscaledTime) / 0.25f;
            }
            if (_localTank >= 0 && _match.SuddenDeath && _match.Tanks[_localTank].Alive)
            {
                // In sudden death, when half the pixel gap between the local tank and the water
                // level is below 48, the border pulses between 0 and 0.24. Max keeps whichever of
                // the two effects is stronger.
                var waterGap = (TerrainMap.ToPixel(_match.Tanks[_localTank].Position.Y) - _match.WaterLevelPixel) / 2f;
                if (waterGap < 48f)
                {
                    intensity = Mathf.Max(intensity, 0.12f + 0.12f * Mathf.Sin(Time.unscaledTime * 5f));
                }
            }
            // Below 0.01 nothing is drawn.
            if (intensity <= 0.01f)
            {
                return;
            }
            var flashColor = GameSettings.ColorBlind == ColorVisionMode.Off
                ? new Color(1f, 0.15f, 0.1f) : Palette.Of(ColorRole.Enemy);
            var color = new Color(flashColor.r, flashColor.g, flashColor.b, intensity);
            var border = Mathf.Min(w, h) * 0.06f;
            // Six nested frames, each border/6 thick, fade from full alpha at the screen edge to
            // 1/6 inward. On 1280×720 the border is 43.2 units, so each strip is 7.2 units thick.
            for (var layer = 0; layer < 6; layer++)
            {
                var a = new Color(color.r, color.g, color.b, color.a * (1f - layer / 6f));
                var inset = border * layer / 6f;
                NeonGui.Fill(new Rect(inset, inset, w - 2 * inset, border / 6f), a);
                NeonGui.Fill(new Rect(inset, h - inset - border / 6f, w - 2 * inset, border / 6f), a);
                NeonGui.Fill(new Rect(inset, inset, border / 6f, h - 2 * inset), a);
                NeonGui.Fill(new Rect(w - inset - border / 6f, inset, border / 6f, h - 2 * inset), a);
            }
        }

        private void DrawTankLabels(float scale)
        {
            // Lays out once per frame, because another caller may already have triggered
            // LayoutTankLabels this frame.
            if (_labelFrame != Time.frameCount)
            {
                LayoutTankLabels(scale); // el HUD puede pedir una posición antes de que corra este cuadro
            }
            // Compact Mega labels are drawn first, then leader lines on Repaint, then the full
            // plates. Dead tanks are skipped in all three.
            foreach (var (i, b, ccKey) in _megaCompactLabels)
            {
                if (_match.Tanks[i].Alive)
                {
                    DrawCompactLabel(b, ccKey, _match.Tanks[i]);
                }
            }
            if (Event.current.type == EventType.Repaint)
            {
                foreach (var slot in _labelSlots)
                {
                    if (_match.Tanks[slot.Index].Alive)
                    {
                        DrawLabelLeader(slot); // bajo el listón, pisado por los rótulos
                    }
                }
            }
            foreach (var slot in _labelSlots)
            {
                if (_match.Tanks[slot.Index].Alive)
                {
                    DrawTankLabel(slot, scale);
                }
            }
        }

        /// <summary>
        /// Builds the label upward from slot.DrawBottom. y tracks the current top as the health
        /// bar, gear score, clan line and name row are each added only when the parts ask for them.
        /// </summary>
        private void DrawTankLabel(LabelSlot slot, float scale)
        {
            var tank = _match.Tanks[slot.Index];
            var b = slot.DrawX; var bottom = slot.DrawBottom;
            var parts = PartsOf(tank, slot.Compact);
            var color = Palette.Team(tank.Team);
            var pilot = PilotOf(tank.Index);
            var rival = pilot != null && pilot.Incognito;
            var side = parts.Side;
            var mine = _localTank >= 0 && tank.Team == _match.Tanks[_localTank].Team;
            var marker = SideMarker.Of(tank.Index == _localTank, mine);
            var markerColor = tank.Index == _localTank ? Palette.Of(ColorRole.You) : color;
            var name = parts.Name; var rankBadge = parts.Rank;
            var score = parts.Score; var bar = parts.Bar;
            var nameText = parts.Text;
            var y = bottom;
            // The bar starts 46 units left of the label's centre x.
            var bar2 = new Rect(b - 46, y - LabelBarH, LabelBarW, LabelBarH);
            if (bar)
            {
                UiKit.Bar(bar2, (float)tank.Hp / tank.MaxHp, color);
                // With a bar but no name or rank row, the side marker sits just left of the bar
                // instead.
                if (side && !name && !rankBadge)
                {
                    SideMarker.Draw(new Vector2(bar2.x - 9, bar2.center.y), 12f, marker, markerColor, false);
                }
                // Shield from both sources is overlaid in cyan as a fraction of max HP, capped at
                // the full width. MaxHp 1000 with 250 shield covers a quarter of the bar, and the
                // text reads "hp +shield".
                var shield = tank.ShieldHp + tank.CrateShield;
                if (shield > 0)
                {
                    var fill = new Rect(bar2.x + 1, bar2.y + 1,
                        (bar2.width - 2) * Mathf.Clamp01((float)shield / tank.MaxHp), bar2.height - 2);
                    var cyan = Palette.Of(ColorRole.Shield);
                    NeonGui.Fill(fill, new Color(cyan.r, cyan.g, cyan.b, 0.55f));
                }
                var cyanHex = GameSettings.ColorBlind == ColorVisionMode.Off ? "#8FDFFF" : Palette.HexOf(ColorRole.Shield);
                UiKit.Text(bar2,
                    shield > 0 ? string.Format("{0:N0} <color={1}>+{2:N0}</color>", tank.Hp, cyanHex, shield) : tank.Hp.ToString("N0"),
                    10, TextAnchor.MiddleCenter, Color.white, 0f, UiKit.Body);
                y = bar2.y - 2;
            }
            if (score)
            {
                UiKit.Text(new Rect(b - 80, y - 16, 160, 16), GameText.Get("hud.gear_score_short", pilot.GearScore),
                    11, TextAnchor.MiddleCenter, UiKit.Gold, 0f, UiKit.Body);
                y -= 16;
            }
            var readout = parts.Clan;
            if (readout != null)
            {
                UiKit.Text(new Rect(b - 80, y - LabelClanH, 160, LabelClanH), readout, 11,
                    TextAnchor.MiddleCenter, UiKit.Gold, 1f, UiKit.Body);
                y -= LabelClanH;
            }
            var nameTop = y; // donde empieza esta fila
            // Reserves a 20-unit row when either the name or the rank badge is shown.
            if (name | rankBadge)
            {
                y -= 20;
            }
            // The height from the raw anchor to the top is stored in screen units, GUI units times
            // scale.
            _labelHeight[tank.Index] = (slot.RawY - y) * scale;
            if (name || rankBadge)
            {
                var nameW = parts.NameW;
                var markerW = side ? 12f : 0f;
                // The plate width sums the marker plus a 5-unit gap, the name, a 22-unit rank
                // badge (plus 4 when a name follows), a 20-unit class logo and 4 of padding. The
                // row is centred on b.
                var plateW = (side ? markerW + 5f : 0f) + nameW
                    + (rankBadge ? 22f + (name ? 4 : 0) : 0f) + 20f + 4f; // marcador + nombre + ranking + clase
                var cursor = b - plateW / 2f;
                y = nameTop - 20;
                if (side) { SideMarker.Draw(new Vector2(cursor + markerW / 2f, y + 10), markerW, marker, markerColor, false); cursor += markerW + 5f; }
                // For incognito pilots the host badge takes the rank badge's place.
                if (rankBadge && rival)
                {
                    DrawHostBadge(new Rect(cursor, y - 1, 22, 22));
                    cursor += 26;
                }
                else if (rankBadge)
                {
                    var badge = new Rect(cursor, y - 1, 22, 22);
                    RankBadge.Draw(badge, pilot.Rank, pilot.RankMode, false, true);
                    HoverText.Request(badge, GameText.Get(RankedRanks.NameKey(pilot.Rank)) + " · " + RankBadge.ModeName(pilot.RankMode));
                    cursor += 26;
                }
                if (name)
                {
                    // The name is gold for the local tank or a legend pilot, the bot colour for
                    // tanks shown as bots, and white otherwise.
                    UiKit.Text(new Rect(cursor, y, nameW + 4, 20), nameText, 15, TextAnchor.MiddleLeft,
                        tank.Index == _localTank || pilot != null && pilot.Legend ? UiKit.Gold : ShownAsBot(tank) ? BotNames.Color : Color.white, -1);
                    cursor += nameW + 4;
                }
                var classSlot = new Rect(cursor, y + 0, 20, 20);
                ClassLogo.Draw(classSlot, tank.Definition.Id, PilotOf(tank.Index)?.TankRank ?? 0);
                HoverText.Request(classSlot, MetaScreens.ClassInfo(tank.Definition));
            }
            var statusSize = LabelBarW;
            // Status badges go 3 units right of the bar, 26 units square, starting 6 units above
            // it.
            DrawStatuses(tank, bar2.xMax + 3f, bar2.y - 6f, 26f);
            // Rectángulo de pulsación: tapa la placa y los listones
            var hitY = y;
            float hitW = statusSize;
            var offsetY = slot.Ay - bottom > 6f || Mathf.Abs(slot.Ax - b) > 6f;
            // The click area spans from the label's top to its bottom and is at least 96 units
            // wide around b. It gets 4 extra units when the slot's anchor is more than 6 units off
            // the drawn spot, and MegaFullLabels otherwise.
            var hit = new Rect(b - Mathf.Max(48f, hitW / 2f), hitY - 2, Mathf.Max(96f, hitW), bottom - hitY + (offsetY ? 4 : MegaFullLabels));
            _labelHit[tank.Index] = hit;
            // Clicks are ignored while the stats window covers the pointer. Clicking the same tank
            // again closes its panel, because Inspect toggles.
            if (!UnderStatsWindow() && NavGui.Button(hit, GUIContent.none, GUIStyle.none))
            {
                Inspect(tank.Index, new Vector2(b + LabelSlide, hitY - MinZoom));
            }
        }

        /// <summary>Precarga las animaciones de los pilotos: la primera carga daría un tirón.</summary>
        private void PreloadAnimations()
        {
            // Names go into a set so that each frame is requested once, even when pilots share
            // art.
            if (Pilots == null)
            {
                return;
            }
            var frames = new HashSet<string>();
            foreach (var pilot in Pilots)
            {
                if (pilot == null)
                {
                    continue;
                }
                var kit = ProjectileKitArt.Find(pilot.Projectile);
                if (kit != null)
                {
                    // Projectile kit frame lists and single sprites are merged into one sequence.
                    foreach (var a in kit.flame.Concat(kit.theme).Concat(kit.muzzle).Concat(kit.impact)
                        .Concat(new[] { kit.flare, kit.streak, kit.fire, kit.smoke, kit.spark }))
                    {
                        frames.Add(a);
                    }
                }
                foreach (var sign in SignArt.Showable(pilot.Sign))
                {
                    foreach (var f in sign.intro.Concat(sign.loop))
                    {
                        frames.Add(f);
                    }
                }
                var kill = KillSequencePlayer.Load(ShotFxArt.Kill(pilot.Kill)?.sequence);
                if (kill != null)
                {
                    foreach (var s in kill.sprites ?? Array.Empty<KillSequencePlayer.SpriteDef>())
                    {
                        foreach (var raw in s.frames ?? Array.Empty<string>())
                        {
                            // Keeps the path after "Kill/" under animaties/kill/, so
                            // ".../Kill/x/1" becomes "animaties/kill/x/1".
                            frames.Add("animaties/kill/" + raw.Substring(raw.IndexOf("Kill/", StringComparison.Ordinal) + 5));
                        }
                    }
                    Resources.Load<AudioClip>("Brul/animaties/kill/" + pilot.Kill + "/audio"); // decodificar ya
                }
            }
            foreach (var name in frames)
            {
                BrulArt.Texture(name);
            }
        }

        /// <summary>
        /// Returns null when there is no pilot list or the index falls outside it.
        /// </summary>
        private PilotInfo PilotOf(int index)
        {
            if (Pilots == null || index < 0 || index >= Pilots.Count)
            {
                return null;
            }
            return Pilots[index];
        }

        /// <summary>
        /// Returns a gold bracketed gear score, or an empty string when the tank has no pilot.
        /// </summary>
        private string GearTag(int index)
        {
            var pilot = PilotOf(index);
            if (pilot != null)
            {
                return string.Format(" <color=#FFD24A>[{0}]</color>", pilot.GearScore);
            }
            return "";
        }

        /// <summary>
        /// True while a tank is inspected and either the gear view is open or the mouse is over the
        /// stats box.
        /// </summary>
        private bool UnderStatsWindow()
        {
            return _inspected >= 0 && (_showGear || _statsBox.Contains(Event.current.mousePosition));
        }

        private void Inspect(int index, Vector2? near = null)
        {
            // Selecting the inspected tank again closes the panel (-1). Any call resets the gear
            // view, and the panel moves only when opening with a position.
            _inspected = _inspected == index ? -1 : index;
            _showGear = false;
            if (_inspected >= 0 && near.HasValue)
            {
                _panelAt = near.Value;
            }
        }
    }
}
