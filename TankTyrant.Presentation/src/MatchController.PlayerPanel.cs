/*
 * Draws the match's IMGUI overlays: a draggable stats panel for the tank whose index is in
 * _inspected, a full-screen gear popup opened from that panel, and the turn-order bar along the
 * top. DrawPlayerPanel builds a list of stat tiles, handles drag, Escape and the close button,
 * then draws the header, the HP and shield bar and the tiles. It calls DrawGearPopup while
 * _showGear is set and pilot info exists. DrawTurnBar orders living tanks by delay and calls
 * Inspect when a cell is clicked. The panel's position, drag state, _statsBox and _showGear are
 * fields, so they persist between OnGUI events; TeamDisc caches one static texture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Bots;
using TankTyrant.Meta;
using TankTyrant.Pad;
using TankTyrant.Sim;
using TankTyrant.Sim.Match;
using TankTyrant.Sim.Stats;
using TankTyrant.Sim.Tanks;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class MatchController : MonoBehaviour
    {
        private void DrawPlayerPanel(float w, float h)
        {
            // -1 means no tank is inspected; the upper bound also catches an index left over from
            // a tank list that has since shrunk.
            if (_inspected < 0 || _inspected >= _match.Tanks.Count)
            {
                return;
            }

            var tank = _match.Tanks[_inspected];
            var stats = tank.Stats;
            // Each tile holds the stat, the value shown, and whether that value equals its cap. P
            // is a local function declared further down, which C# allows to be called before its
            // declaration.
            var tiles = new List<(StatId id, int value, bool max)>();
            P(StatId.GearPower, stats.GearPower, 0);
            P(StatId.Firepower, stats.DamageBonus, 0);
            P(StatId.Precision, stats.CritChance, 600);
            // Crit damage is shown as the bonus above a base of 1400, so a multiplier of 1800
            // gives 400 and is flagged as maxed.
            P(StatId.CritDamage, stats.CritMultiplier - 1400, 400);
            P(StatId.BlastRadius, stats.BlastRadius, 500);
            P(StatId.Armor, stats.Armor, 500);
            P(StatId.Stability, stats.Stability, 750);
            P(StatId.Haste, stats.Haste, 2000);
            P(StatId.SpecialCharge, stats.SpecialCharge, 400);
            P(StatId.HealingPower, stats.HealingPower, 1000);
            P(StatId.HealOverTime, stats.HealOverTime, 600);
            // Wind resist is the complement of WindFactor: a WindFactor of 400 gives 600, which is
            // the cap.
            P(StatId.WindResist, 1000 - stats.WindFactor, 600);
            var info = PilotOf(_inspected);
            // The +2 leaves room for the move-range tile that the tile loop appends after the
            // listed stats. For example, 12 tiles give 13 cells, so (12 + 2) / 2 = 7 rows.
            var rows = (tiles.Count + 2) / 2;
            // 128 px covers the header and HP bar, 52 px goes to each tile row and 58 px to the
            // inspect button. With 7 rows this is 550 px, capped at the screen height minus 80.
            var panelH = Mathf.Min(h - 80f, 128f + (rows * 52f) + 58f);
            // A negative x marks the panel as not yet placed; its first position is the top right,
            // 12 px in from the screen edge.
            if (_panelAt.x < 0f)
            {
                _panelAt = new Vector2(w - 420f - 12f, 222f);
            }

            var e = Event.current;
            // The drag handle is the header strip minus its right end, where the close button
            // sits: 56 px with touch controls, 44 px without.
            var header = new Rect(_panelAt.x, _panelAt.y, 420f - (TouchControls.On ? 56 : 44f), 76f);
            if (e.type == EventType.MouseDown && e.button == 0 && header.Contains(e.mousePosition))
            {
                _panelDrag = true;
                // The grab offset is stored so the panel keeps its position relative to the cursor
                // instead of snapping its corner to it.
                _panelGrab = e.mousePosition - _panelAt;
                e.Use();
            }
            else if (_panelDrag && e.type == EventType.MouseDrag)
            {
                _panelAt = e.mousePosition - _panelGrab;
                e.Use();
            }
            else if (_panelDrag)
            {
                // rawType is checked as well, so a release that the event system reports as Ignore
                // still ends the drag.
                if (e.type == EventType.MouseUp || e.rawType == EventType.MouseUp)
                {
                    _panelDrag = false;
                }
            }

            // The position is clamped on every event, so the panel stays on screen even after a
            // resize. The top limit of 64 keeps it below the turn bar, whose cells end at y 56.
            _panelAt = new Vector2(
                Mathf.Clamp(_panelAt.x, 8f, w - 420f - 8f),
                Mathf.Clamp(_panelAt.y, 64f, h - panelH - 8f));
            var box = new Rect(_panelAt.x, _panelAt.y, 420f, panelH);
            // The panel rect is published in _statsBox on every call and reset to Rect.zero
            // whenever the panel closes.
            _statsBox = box;
            // Escape closes the panel only while the gear popup is hidden.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape && !_showGear)
            {
                _inspected = -1;
                _statsBox = Rect.zero;
                e.Use();
                return;
            }

            var team = Palette.Team(tank.Team);
            UiKit.Draw(box, "panel");
            UiKit.Edge(box, team, false, true);
            NeonGui.Fill(new Rect(box.x + 2f, box.y + 2f, box.width - 4f, 74f), new Color(team.r, team.g, team.b, 0.16f));
            var clv = info != null ? info.ClassLevel : 0;
            // If MinGuidePower is an integer, the divide-then-multiply rounds the class level down
            // to a multiple of it before it is passed to the logo.
            ClassLogo.DrawRimmed(new Rect(box.x + 12f, box.y + 12f, 52f, 52f), tank.Definition.Id, clv / MinGuidePower * MinGuidePower, info != null ? info.TankRank : 0);
            // Name colour: gold for the local tank, the bot colour for tanks shown as bots, and
            // white otherwise.
            UiKit.Text(new Rect(box.x + 74f, box.y + 8f, box.width - 130f, 32f), TankName(tank), 24, TextAnchor.MiddleLeft,
                tank.Index == _localTank ? UiKit.Gold : ShownAsBot(tank) ? BotNames.Color : Color.white, 1.5f);
            var sub = MetaScreens.TankName(tank.Definition);
            var left = box.x + 74f;
            if (info != null)
            {
                // Incognito pilots get the host badge in place of their rank badge.
                if (info.Incognito)
                {
                    DrawHostBadge(new Rect(left, box.y + 44f, 22f, 22f));
                }
                else
                {
                    RankBadge.Draw(new Rect(left, box.y + 44f, 22f, 22f), info.Rank, info.RankMode);
                }

                left += 26f;
                // The subtitle is one rich-text line, and each known fact is appended with a dot
                // separator.
                sub += "  ·  <color=#FFD24A>" + GameText.Get("hud.gear_score_short", info.GearScore) + "</color>";
                if (clv > 0)
                {
                    sub += "  ·  " + GameText.Get("classes.level", clv);
                }

                if (info.PilotNumber > 0)
                {
                    sub += $"  ·  <color=#D2BFFF>#{info.PilotNumber:D4}</color>";
                }

                // Clan tags are left out in Mayhem.
                if (!string.IsNullOrEmpty(info.ClanTag) && !Mayhem)
                {
                    sub += "  ·  <color=#FFD24A>[" + info.ClanTag + "]</color>";
                }

                if (info.Legend)
                {
                    sub += "  ·  <color=#FFD24A>" + GameText.Get("medal.living_legend.name") + "</color>";
                }

                // Honour is a pipe-separated triple. A null or empty value splits into one
                // element, and any count other than three is skipped.
                var honour = (info.Honour ?? "").Split('|');
                if (honour.Length == 3)
                {
                    sub += "  ·  <color=#7CE0A8>" + GameText.Get("clan.honour", honour[0], honour[1], honour[2]) + "</color>";
                }
            }

            TextFit.Label(
                new Rect(left, box.y + 42f, box.xMax - left - 12f, 26f),
                sub,
                new GUIStyle(NeonGui.Small) { fontSize = 14, richText = true, clipping = TextClipping.Clip });
            if (UiKit.Button(
                    TouchControls.On ? new Rect(box.xMax - 50f, box.y + 6f, 42f, 38f) : new Rect(box.xMax - 40f, box.y + 10f, 30f, 28f),
                    "×",
                    UiKit.Kind.Plate,
                    size: TouchControls.On ? 22 : 16))
            {
                _inspected = -1;
                _statsBox = Rect.zero;
            }
            // Counts the status icons so the row can be right-aligned at 27 px per icon. The
            // shield only counts for tanks in _shieldShotTanks that still have shield HP.
            var statuses = (tank.Effects.Exists(ef => ef.Kind == StatusKind.Poison) ? 1 : 0) +
                           (tank.Effects.Exists(ef => ef.Kind == StatusKind.Burn) ? 1 : 0) +
                           (tank.Effects.Exists(ef => ef.Kind == StatusKind.Paralyzed) ? 1 : 0) +
                           (_shieldShotTanks.Contains(tank.Index) && tank.ShieldHp > 0 ? 1 : 0);
            if (statuses > 0)
            {
                DrawStatuses(tank, box.xMax - 12f - (statuses * 27), box.y + 44f, 24f);
            }

            var hp = new Rect(box.x + 12f, box.y + 88f, box.width - 24f, 26f);
            UiKit.Bar(
                hp,
                (float)tank.Hp / Mathf.Max(1, tank.MaxHp),
                team);
            // The shield is drawn as a 5 px strip along the top of the HP bar, scaled against
            // MaxHp and clamped to the bar's full width.
            if (tank.ShieldHp > 0)
            {
                NeonGui.Fill(
                    new Rect(
                        hp.x,
                        hp.y,
                        hp.width * Mathf.Clamp01((float)tank.ShieldHp / Mathf.Max(1, tank.MaxHp)),
                        5f),
                    Palette.Of(ColorRole.Shield));
            }

            UiKit.Text(
                hp,
                $"{tank.Hp:N0} / {tank.MaxHp:N0} HP" + (tank.ShieldHp > 0 ? $"   +{tank.ShieldHp:N0} {GameText.Get("stat.Shield")}" : string.Empty),
                14,
                TextAnchor.MiddleCenter,
                Color.white,
                ImpactHold,
                UiKit.Body);
            var colW = (box.width - 24f - 6f) / 2f;
            var rowsY = hp.yMax + 14f;
            // Uses <= so the last iteration draws the extra move-range tile. Tiles fill two
            // columns, with i % 2 picking the column and i / 2 the row.
            for (var i = 0; i <= tiles.Count; i++)
            {
                var cx = box.x + 12f + ((i % 2) * (colW + 6f));
                var cy = rowsY + ((i / 2) * 52f);
                var cr = new Rect(cx, cy, colW, 46f);
                // If the panel height was capped, tiles that would cover the inspect button's 52
                // px are dropped. Later tiles sit lower, so breaking out of the loop is enough.
                if (cr.yMax > box.yMax - 52f)
                {
                    break;
                }

                NeonGui.Fill(cr, new Color(1f, 1f, 1f, 0.05f));
                var name = i >= tiles.Count ? GameText.Get("hud.move_range_name") : GameText.Get("stat." + tiles[i].id);
                var val = i >= tiles.Count ? stats.MoveRange.ToString() : StatFormat.Value(tiles[i].id, tiles[i].value);
                var mx = i < tiles.Count && tiles[i].max;
                // Accent bar colour: gold for a maxed stat, green for the other stats, and dim
                // white for the move-range tile.
                NeonGui.Fill(new Rect(cr.x, cr.y, 3f, cr.height), mx ? UiKit.Gold : i < tiles.Count ? Palette.GoodColor(new Color(0.24f, 1f, 0.35f)) * new Color(1f, 1f, 1f, 0.8f) : new Color(1f, 1f, 1f, 0.3f));
                TextFit.Label(new Rect(cr.x + 10f, cr.y + 3f, cr.width - 14f, 16f), $"<color=#BEB8CD>{name}</color>", new GUIStyle(NeonGui.Small) { fontSize = 11, richText = true, clipping = TextClipping.Clip });
                UiKit.Text(new Rect(cr.x + 10f, cr.y + 18f, cr.width - 14f, 26f), val + (mx ? "  " + GameText.Get("hud.stat_max") : string.Empty), 18, TextAnchor.MiddleLeft, mx ? UiKit.Gold : i < tiles.Count ? Palette.GoodColor(new Color(0.45f, 1f, 0.55f)) : Color.white, 0f, UiKit.Body);
            }

            // The inspect button is disabled when there is no pilot info. GUI.enabled is reset to
            // true afterwards so controls drawn later are not disabled too.
            GUI.enabled = info != null;
            if (UiKit.Button(new Rect(box.x + 12f, box.yMax - 46f, box.width - 24f, 36f), GameText.Get("hud.inspect"), UiKit.Kind.Primary, size: 16))
            {
                _showGear = true;
            }

            GUI.enabled = true;
            void P(StatId id, int v, int mx)
            {
                tiles.Add((id, v, v == mx && mx > 0));
            }

            // The popup is drawn last so it covers the panel.
            if (_showGear && info != null)
            {
                DrawGearPopup(w, h, tank, info);
            }
        }

        /// <summary>
        /// Full-screen popup with the inspected pilot's look, shot effects and equipped items.
        /// </summary>
        private void DrawGearPopup(float w, float h, TankState tank, PilotInfo pilot)
        {
            // Dims the whole screen behind a fixed 920×600 box centred on it.
            NeonGui.Fill(new Rect(0f, 0f, w, h), new Color(0f, 0f, 0f, 0.55f));
            var box = new Rect((w / 2f) - 460f, (h / 2f) - 300f, 920f, 600f);
            UiKit.Draw(box, "panel");
            TextFit.Label(new Rect(box.x + 16f, box.y + 10f, box.width - 80f, 30f), "<b><size=20>" + TankName(tank) + "</size></b>  " + GameText.Get("gear.level", pilot.GearScore) + "  <color=#AAB>· " + MetaScreens.TankName(tank.Definition) + " " + $"<color={StatFormat.LevelColor(pilot.TankRank)}>{GameText.Get("garage.level", pilot.TankRank)}</color> <color=#FFD24A>{LoadoutCalculator.TankScore(pilot.TankRank)}</color></color>", NeonGui.Label);
            if (NavGui.Button(new Rect(box.xMax - 44f, box.y + 10f, 32f, 28f), "×", NeonGui.Button))
            {
                _showGear = false;
            }

            var left = new Rect(box.x + 16f, box.y + 50f, 250f, box.height - 66f);
            NeonGui.Fill(left, new Color(1f, 1f, 1f, 0.03f));
            var shown = new List<string>();
            // Adds a label for each effect that resolves to non-null. The section number offsets
            // the pulse, so the labels don't pulse in step.
            void Fx(int section, ShotFxArt.Fx fx)
            {
                if (fx != null)
                {
                    shown.Add(ColorEffects.Label(fx.name, ColorEffects.Pulse(pilot.GearScore + section), "62f2ff-ff7ad9-ffd23f"));
                }
            }
            Fx(2, ShotFxArt.Kill(pilot.Kill));
            Fx(3, ShotFxArt.Projectile(pilot.Projectile));
            Fx(4, ShotFxArt.Signs.FirstOrDefault(f => f.id == pilot.Sign));
            // Each effect label takes 20 px at the bottom of the left column, and the avatar is
            // shortened by that amount.
            var shownH = shown.Count * 20;
            if (pilot.Look != null)
            {
                ChibiPainter.Draw(new Rect(left.x + 10f, left.y + 10f, left.width - 20f, left.height - 20f - shownH), pilot.Look);
            }

            for (var i = 0; i < shown.Count; i++)
            {
                TextFit.Label(new Rect(left.x + 8f, left.yMax - shownH - 6f + (i * 20), left.width - 16f, 20f), shown[i], new GUIStyle(NeonGui.Small) { fontSize = 12, clipping = TextClipping.Clip, richText = true });
            }

            // Slots follow the enum's order. Index i reads pilot.Items, ItemScores and Kits, so
            // those arrays must be ordered the same way and have at least one entry per slot.
            var slots = (ItemSlot[])Enum.GetValues(typeof(ItemSlot));
            var cw = (box.xMax - left.xMax - 40f) / 2f;
            for (var i = 0; i < slots.Length; i++)
            {
                // Nine slots per column: i / 9 picks the column and i % 9 the row, with a 58 px
                // pitch.
                var r = new Rect(left.xMax + 16f + ((i / 9) * (cw + 8f)), box.y + 50f + ((i % 9) * 58), cw, 52f);
                var item = ItemCatalog.Item(pilot.Items[i]);
                NeonGui.Fill(r, new Color(1f, 1f, 1f, 0.04f));
                NeonGui.Frame(r, item != null ? ColorOf(StatFormat.LevelColor(item.Level)) : new Color(1f, 1f, 1f, 0.15f), item != null ? 2 : 1);
                TextFit.Label(new Rect(r.x + 8f, r.y + 3f, r.width - 16f, 18f), GameText.Get("slot." + slots[i]), new GUIStyle(NeonGui.Small) { fontSize = 11 });
                if (item == null)
                {
                    TextFit.Label(new Rect(r.x + 8f, r.y + 22f, r.width - 16f, 24f), "<color=#666>" + GameText.Get("garage.empty") + "</color>", NeonGui.Label);
                }
                else
                {
                    // The level and kits share the slot-name rect but are right-aligned, so they
                    // sit on the same line opposite the name.
                    TextFit.Label(new Rect(r.x + 8f, r.y + 3f, r.width - 16f, 18f), "<color=#FFD24A>" + GameText.Get("item.lvl", ItemLevels.Score(pilot.ItemScores[i])) + "</color>" + MetaScreens.KitsText(pilot.Kits[i]), new GUIStyle(NeonGui.Small) { fontSize = 11, alignment = TextAnchor.MiddleRight });
                    TextFit.Label(new Rect(r.x + 8f, r.y + 22f, r.width - 16f, 24f), StatFormat.ItemName(item), new GUIStyle(NeonGui.Label) { fontSize = 14, clipping = TextClipping.Clip });
                    // Hovering a slot only requests a tooltip. DrawPending after the loop draws it
                    // above every slot.
                    if (UiNav.Hover(r))
                    {
                        ItemTooltip.Request(item, null, null, null);
                    }
                }
            }

            ItemTooltip.DrawPending(w, h);
        }

        private static Color ColorOf(string hex)
        {
            // A hex string that fails to parse falls back to white.
            return ColorUtility.TryParseHtmlString(hex, out var c) ? c : Color.white;
        }

        /// <summary>
        /// A tank's recorded look, or a look picked from the match seed when none was recorded.
        /// </summary>
        private AvatarLook LookOf(int index)
        {
            // Without a recorded look, the look comes from the match seed plus the index times
            // 7919. This gives every tank a look that stays the same throughout a match and
            // differs between indices.
            return _looks.TryGetValue(index, out var l) ? l : ChibiCatalog.Random((int)_match.Settings.Seed + (index * 7919));
        }

        /// <summary>
        /// A smooth team-coloured round pad drawn behind a face.
        /// </summary>
        private static void TeamDisc(Rect r, Color team)
        {
            // Skips every event except Repaint, so layout and input passes neither build nor draw
            // the texture.
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }

            // The disc texture is built once and shared across all calls through the static field.
            if (_disc == null)
            {
                const int N = 64;
                _disc = new Texture2D(N, N, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, name = "Team disc" };
                var px = new Color32[N * N];
                for (var y = 0; y < N; y++)
                {
                    for (var x = 0; x < N; x++)
                    {
                        // Distance from the pixel to the texture's centre, which lies at 31.5 for
                        // N = 64.
                        var d = Mathf.Sqrt(((x - ((N / 2f) - 0.5f)) * (x - ((N / 2f) - 0.5f))) + ((y - ((N / 2f) - 0.5f)) * (y - ((N / 2f) - 0.5f))));
                        // Alpha is full inside radius 31 and fades over the last pixel: d = 31.5
                        // gives 0.5, which is 127.
                        var a = (byte)(255f * Mathf.Clamp01(N / 2f - d));
                        // Pixels beyond radius 27.5 form a dark rim. Inside it the pixels are
                        // opaque white, so GUI.color tints that area to the team colour.
                        px[(y * N) + x] = d > 27.5f ? new Color32(30, 22, 38, a) : new Color32(255, 255, 255, 255);
                    }
                }

                _disc.SetPixels32(px);
                // No mipmaps; the second argument makes the texture unreadable, which frees its
                // CPU-side copy.
                _disc.Apply(false, true);
            }

            var saved = GUI.color;
            // The current GUI alpha is kept, so an enclosing fade still applies to the disc.
            GUI.color = new Color(team.r, team.g, team.b, saved.a);
            GUI.DrawTexture(r, _disc, ScaleMode.ScaleToFit, true);
            GUI.color = saved;
        }

        /// <summary>
        /// Largest size down to 8 that fits the name in one line.
        /// </summary>
        private static int FitNameSize(string name, float width, int size)
        {
            // Shrinks one point at a time. A start size of 8 or less is returned unchanged.
            while (size > 8 && UiKit.TextStyle(size).CalcSize(new GUIContent(name)).x > width)
            {
                size--;
            }

            return size;
        }

        /// <summary>
        /// Top HUD: the turn order sorted by delay, the local next-turn marker and the turn countdown.
        /// </summary>
        private void DrawTurnBar(float w)
        {
            // Ties in delay are broken by index, the same rule the delay ruler uses below.
            var alive = _match.Tanks.Where(t => t.Alive).OrderBy(t => t.Delay).ThenBy(t => t.Index).ToList();
            // Cells need at least 84 px, after 512 px are reserved and 44 px for the "+N" label;
            // at least 4 cells are always shown. At w = 1920 this gives 16.
            var count = Mathf.Max(4, Mathf.FloorToInt((w - 512f - 44f) / 84f));
            var hidden = Mathf.Max(0, alive.Count - count);
            if (hidden > 0)
            {
                alive = alive.Take(count).ToList();
            }

            // Cell width is capped at 124 px. With 16 cells and hidden tanks at w = 1920 it is
            // (1920 − 556) / 16 = 85.25.
            var cellW = Mathf.Min(124f, (w - 512f - (hidden > 0 ? 44f : 0f)) / Mathf.Max(1, alive.Count));
            var left = (w - (cellW * alive.Count)) / 2f;
            UiMarks.Mark("battle.turnbar", new Rect(left, 6f, cellW * alive.Count, 52f));
            var twoMarks = _localTank >= 0 &&
                           GameSettings.ColorBlind != ColorVisionMode.Off;
            // Width set aside in each cell besides the name: 54 px for the arcade face, 30 px when
            // a side marker is drawn, otherwise 18 px.
            var fren = GameApp.Arcade ? 54f : twoMarks ? 30f : 18f;
            var nameBox = cellW - 6f - fren - 4f;
            var nameSize = GameApp.Arcade ? 12 : 13;
            // All names share the smallest size that fits any one of them, floored at 11. Names
            // that still don't fit are truncated with an ellipsis.
            foreach (var tank in alive)
            {
                nameSize = Mathf.Min(nameSize, FitNameSize(TankName(tank), nameBox, GameApp.Arcade ? 12 : 13));
            }

            nameSize = Mathf.Max(nameSize, 11);
            var nameStyle = UiKit.TextStyle(nameSize);
            for (var col = 0; col < alive.Count; col++)
            {
                var tank = alive[col];
                var r = new Rect(left + (col * cellW) + 3f, 8f, cellW - 6f, 48f);
                var active = tank.Index == _match.ActiveTank;
                UiKit.Draw(r, active ? "small_primary" : "small");
                TeamRim.OverSmall(r, TeamRim.Of(tank.Team), active ? 1f : 0.9f);
                var twoMark = _localTank >= 0 &&
                              GameSettings.ColorBlind != ColorVisionMode.Off;
                if (twoMark)
                {
                    var me = tank.Index == _localTank;
                    var own = tank.Team == _match.Tanks[_localTank].Team;
                    SideMarker.Draw(new Vector2(r.xMax - 11f, r.y + 13f), 10f, SideMarker.Of(me, own), me ? Palette.Of(ColorRole.You) : Palette.Team(tank.Team));
                }

                if (GameApp.Arcade)
                {
                    var face = new Rect(r.x + 11f, r.y + 7f, 34f, 34f);
                    TeamDisc(face, Palette.Team(tank.Team));
                    ChibiPainter.DrawZoomed(new Rect(face.x + 2f, face.y + 1f, face.width - 4f, face.height - 4f), LookOf(tank.Index), ChibiPainter.Face);
                    var box = new Rect(r.x + 50f, r.y + 14f, r.width - 54f, 20f);
                    var arcadeName = TankName(tank);
                    // Ellipsis returns true when it shortened the name; the full name is then
                    // offered as hover text.
                    if (TextFit.Ellipsis(ref arcadeName, new Rect(0f, 0f, nameBox, 20f), nameStyle))
                    {
                        HoverText.Request(r, TankName(tank));
                    }

                    // The group clips the 400 px text rect to the name box.
                    GUI.BeginGroup(box);
                    UiKit.Text(new Rect(0f, 0f, 400f, 20f), arcadeName, nameSize, TextAnchor.MiddleLeft, Color.white, ImpactHold);
                    GUI.EndGroup();
                    if (!UnderStatsWindow() &&
                        NavGui.Button(r, GUIContent.none, GUIStyle.none))
                    {
                        Inspect(tank.Index, new Vector2(r.x, r.yMax + LabelSlide));
                        // Records the tank and the time, so the delay explanation shows under that
                        // cell for 4 seconds.
                        _delayExplain = (tank.Index, _time);
                    }

                    if (_delayExplain.Item1 == tank.Index && (_time - _delayExplain.Item2) < 4f)
                    {
                        UiKit.Text(new Rect(r.center.x - 200f, r.yMax + 4f, 400f, 24f), GameText.Get("hud.delay_explain", tank.Delay), 18, TextAnchor.MiddleCenter, Color.white, 1.5f);
                    }
                }
                else
                {
                    var box = new Rect(r.x + 12f, r.y + 3f, r.width - (twoMark ? 30f : 18f), 22f);
                    var classicName = TankName(tank);
                    if (TextFit.Ellipsis(ref classicName, new Rect(0f, 0f, nameBox, 22f), nameStyle))
                    {
                        HoverText.Request(r, TankName(tank));
                    }

                    GUI.BeginGroup(box);
                    UiKit.Text(new Rect(0f, 0f, 400f, 22f), classicName, nameSize, TextAnchor.MiddleLeft, Color.white, 1.5f);
                    GUI.EndGroup();
                    if (!UnderStatsWindow() &&
                        NavGui.Button(r, GUIContent.none, GUIStyle.none))
                    {
                        Inspect(tank.Index, new Vector2(r.x, r.yMax + LabelSlide));
                    }

                    UiKit.Text(
                        new Rect(r.x + 12f, r.y + 23f, r.width - 18f, 16f),
                        $"{GameText.Get("hud.delay")} {tank.Delay}",
                        12,
                        TextAnchor.MiddleLeft,
                        active ? Color.white : UiKit.Muted, ImpactHold, UiKit.Body);
                }
            }

            if (hidden > 0)
            {
                UiKit.Text(
                    new Rect(left + (alive.Count * cellW), 8f, 44f, 48f),
                    "+" + hidden,
                    16,
                    TextAnchor.MiddleCenter,
                    UiKit.Muted,
                    ImpactHold);
            }

            // Delay ruler: while the local tank aims, show where its finished turn would land.
            if (_localTank >= 0 && _match.Phase == MatchPhase.Aiming && _match.IsTurnOf(_localTank))
            {
                // The ruler's position counts the living tanks that would act before the local
                // tank after this shot: those with a lower delay, or the same delay and a lower
                // index. The +1 counts the local tank's own cell, which is still in the bar. For
                // example, after = 120 with others at 80, 100 and 150 gives pos 3.
                var after = _match.DelayAfterShot(_localTank, _shot);
                var behind = alive.Where(t => t.Index != _localTank).Count(t =>
                    t.Delay < after || (t.Delay == after && t.Index < _localTank));
                // Capped at the number of shown cells, so the marker stays within the bar when
                // tanks are hidden.
                var pos = Mathf.Min(1 + behind, alive.Count);
                var gx = left + (pos * cellW);
                // Alpha pulses between 0.2 and 1.0.
                var pulse = 0.6f + (0.4f * Mathf.Sin(_time * 5f));
                UiMarks.Mark("battle.ghost", new Rect(gx - 24f, 48f, 48f, 30f));
                UiKit.Text(
                    new Rect(gx - 12f, 54f, 24f, 20f),
                    "▲",
                    18,
                    TextAnchor.MiddleCenter,
                    new Color(1f, 0.82f, 0.29f, pulse), 1.5f);
                if (!GameApp.Arcade)
                {
                    HoverText.Request(
                        new Rect(gx - 14f, 50f, 28f, 26f),
                        GameText.Get("hud.next_turn_here", after));
                }
            }

            // Shows the turn's ticks while aiming and the heal window's ticks otherwise, divided
            // by 60 and rounded up, so 61 ticks show as 2. The number turns red at 8 or below.
            int healLeft = _match.HealWindowTicksLeft, left2 = Mathf.CeilToInt((_match.Phase == MatchPhase.Aiming ? _match.TurnTicksLeft : healLeft) / 60f);
            if (_match.Phase == MatchPhase.Aiming || healLeft > 0)
            {
                UiKit.Text(
                    new Rect(w - 112f, 62f, 100f, 52f),
                    left2.ToString(),
                    MegaFullLabels,
                    TextAnchor.MiddleCenter,
                    left2 <= 8 ? UiKit.Red : Color.white, 2.5f);
            }
        }
    }
}
