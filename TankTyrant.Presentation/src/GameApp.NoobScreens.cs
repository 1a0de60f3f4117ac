/*
 * Draws the simplified kid-mode screens with Unity's immediate-mode GUI: a class picker, a row of
 * owned-tank tiles, a match result card and a battle chooser, plus the gate that decides which
 * onboarding hint may show. Each Draw method runs on every GUI pass and reads and writes GameApp
 * fields such as _profile, _battlePopup and the _noob* flags. When it changes the profile, it
 * saves it through ProfileStore. The battle popup switches between its pages with _noobLocal,
 * _noobBots and _noobPlayers, and it ends in NoobGo, which starts training, queues a PvP search or
 * joins Mayhem. HintNow calls TrackVisit first, so hints are held to one per visit, and PopupDone
 * marks the visit as spent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Meta;
using TankTyrant.Presentation.Platform;
using TankTyrant.Sim.Tanks;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class GameApp
    {
        // Kid mode — the class picker, the tank tiles, the result screen and
        // the battle picker that replace the full game for the recruit levels.
        // One job each, one tap away, biggest button is the thing to do.
        private void DrawNoobClassPicker(float w, float h)
        {
            // Dims the whole screen behind the picker. The panel is 840 by 600 and centred, but
            // its top never rises above y = 70.
            NeonGui.Fill(new Rect(0, 0, w, h), new Color(0.03f, 0.02f, 0.05f, 0.75f));
            Rect p = new Rect(w / 2f - 420, Mathf.Max(70, h / 2f - 300), 840, 600);
            UiKit.Draw(p, "panel");
            // The flag is true when Economy.IsRecruit is false for the current tank. It then
            // selects the switch title, the price note and SwitchClassOp; otherwise ChooseClassOp
            // runs.
            bool recruit = !Economy.IsRecruit(_profile.Current);
            UiKit.Text(new Rect(p.x, p.y + 10, p.width, 34), GameText.Get(recruit ? "noob.switch_class_title" : "noob.choose_class_title"),
                26, TextAnchor.MiddleCenter, UiKit.Gold);
            if (recruit)
                UiKit.Text(new Rect(p.x + 30, p.y + 42, p.width - 60, 22),
                    GameText.Get("noob.switch_class_note", KidAmount.Cr(Economy.SwitchPrice(_profile.Current.Level), true)), 15,
                    TextAnchor.MiddleCenter, UiKit.Muted, 0f, UiKit.Body);
            // The close button returns at once, so no class tile is drawn on the frame it is
            // pressed.
            if (UiKit.Button(new Rect(p.xMax - 50, p.y + 10, 38, 34), "×", UiKit.Kind.Plate, null, 18)) { _noobClassPicker = false; return; }
            string[] picks = Economy.Classes;
            for (int i = 0; i < picks.Length; i++)
            {
                // Tiles go two per row. For example, i = 3 lands in column 1 (x + 424) and row 1
                // (y + 198).
                TankDefinition t = TankCatalog.Get(picks[i]);
                // Two columns - room for the class name AND its description.
                Rect r = new Rect(p.x + 24 + (i % 2) * 400, p.y + 70 + (i / 2) * 128, 392, 118);
                bool current = _profile.Current.TankId == t.Id;
                // The current class is drawn disabled, so it cannot be picked again. GUI.enabled
                // is restored right after, so later controls are not greyed.
                bool were = GUI.enabled;
                GUI.enabled = were && !current;
                // Hold to confirm - switching costs money.
                bool picked = HoldConfirm.Gate(r, "class." + t.Id, () => UiKit.Button(r, "", UiKit.Kind.Plate, null, 18, current), HoldConfirm.ConfirmHint);
                GUI.enabled = were;
                if (current)
                    UiKit.Text(new Rect(r.xMax - 130, r.y + 8, 120, 24), GameText.Get("noob.class_current"), 14,
                        TextAnchor.MiddleRight, UiKit.Gold, 0f, UiKit.Body);
                // picked is only acted on for a class other than the current one.
                if (picked && !current)
                {
                    // Both ops take the index of the current tank in _profile.Tanks. Only one of
                    // the two ops runs, chosen by the flag above.
                    bool done = recruit
                        ? ProgressOps.Run(_profile, ProgressOps.SwitchClassOp(_profile.Tanks.IndexOf(_profile.Current), t.Id))
                        : ProgressOps.Run(_profile, ProgressOps.ChooseClassOp(_profile.Tanks.IndexOf(_profile.Current), t.Id));
                    // When the op fails, the picker stays open and nothing is saved.
                    if (done)
                    {
                        // The catch-up op runs before the save, so the saved profile holds both
                        // changes.
                        ProgressOps.Run(_profile, ProgressOp.Of("noob_catch_up"));
                        _noobClassPicker = false;
                        GameAudio.Play("charm_rinkel", 0.8f);
                        ProfileStore.Save(_profile);
                    }
                }
                // The class XP sets the rim milestone on the logo. The level label below is
                // skipped for the current class, because that corner already holds the "current"
                // label.
                int xp = ClassXp.Of(_profile, t.Id);
                ClassLogo.DrawRimmed(new Rect(r.x + 10, r.y + 10, 56, 56), t.Id, ClassXp.Milestone(xp), 2);
                UiKit.Text(new Rect(r.x + 76, r.y + 8, r.width - 86, 30), MetaScreens.TankName(t), 22,
                    TextAnchor.MiddleLeft, Color.white);
                if (xp > 0 && !current)
                    UiKit.Text(new Rect(r.xMax - 130, r.y + 8, 120, 24), GameText.Get("classes.level", ClassXp.Shown(xp)),
                        13, TextAnchor.MiddleRight, UiKit.Muted, 0f, UiKit.Body);
                // TextFit.Label fits the wrapped description into a 72-unit-high box beside the
                // logo.
                TextFit.Label(new Rect(r.x + 76, r.y + 40, r.width - 86, 72), GameText.Get("tank." + t.Id + ".desc"),
                    new GUIStyle(NeonGui.Small) { wordWrap = true, fontSize = 13 });
            }
        }

        /// <summary>
        /// Fills the row with one tile per owned tank; a tap selects the tank
        /// the next battle spawns. Text sizes are settled for the whole row.
        /// </summary>
        private void DrawNoobTankTiles(Rect row, List<OwnedTank> tanks)
        {
            // One row size per text line, settled from EVERY tile: if even
            // the smallest size cannot hold the row, lay out smaller.
            int RowSize(Func<TankDefinition, string> text, float width, int size, int min,
                Func<int, GUIStyle> styleAt)
            {
                // Starts at the requested size and lowers it to the smallest size any tile needed.
                int s = size;
                foreach (OwnedTank owned in tanks)
                {
                    string ln = text(TankCatalog.Get(owned.TankId));
                    int fit = TextFit.Shrink(ln, width, size, min, styleAt);
                    // After shrinking, the line is measured again. If it still exceeds the width
                    // by more than half a unit, the whole row reports 0, meaning "does not fit".
                    if (TextFit.Width(ln, styleAt(fit)) > width + 0.5f) return 0;
                    s = Mathf.Min(s, fit);
                }
                return s;
            }
            string Name(TankDefinition t) => MetaScreens.TankName(t);
            GUIStyle Heading(int size) => TextFit.At(UiKit.TextStyle(size, TextAnchor.MiddleLeft), size);
            GUIStyle Small(int size) => TextFit.At(NeonGui.Small, size);
            // With no tanks, the drawing loop below runs zero times and nothing is drawn.
            int n = tanks.Count;
            int nameMin = NeonGui.Phone ? 14 : 12;
            float gap = 12f;
            // Tile width shares the row after the gaps. For example, a 600-wide row with 3 tanks
            // gives (600 − 24) / 3 = 192 per tile, and 192 − 64 = 128 for text beside the logo.
            float width = (row.width - gap * (n - 1)) / n;
            float textW = width - 64f;
            // Names are tried from size 20 down to 15. A result of 0 switches every tile to the
            // narrow, stacked layout.
            int titleStatsAt = RowSize(Name, textW, 20, 15, Heading);
            // Stats are only sized when names fit. Their minimum works out to nameMin, which is 14
            // on phone and 12 otherwise, since both values are at least 11.
            int statsSize = titleStatsAt > 0
                ? RowSize(t => TankStats.Of(t).Arena, textW, NeonGui.Small.fontSize,
                    Mathf.Max(nameMin, 11), Small)
                : 0;
            // stacked stays 0 in the wide layout. In the narrow layout, 0 means not even a centred
            // name fits, so the tile shows only a logo.
            int stacked = 0;
            if (titleStatsAt == 0)
            {
                // Narrow tiles: the logo sits above a centred name, the full
                // text goes to the hover.
                gap = 8f;
                // The narrow layout uses smaller gaps and recomputes the width before sizing
                // centred names from 16 down to nameMin.
                width = (row.width - gap * (n - 1)) / n;
                stacked = RowSize(Name, width - 10f, 16, nameMin,
                    s => TextFit.At(UiKit.TextStyle(s, TextAnchor.MiddleCenter), s));
            }
            for (int i = 0; i < n; i++)
            {
                TankDefinition t = TankCatalog.Get(tanks[i].TankId);
                Rect r = new Rect(row.x + i * (width + gap), row.y, width, 56);
                // The tile's index in this list is what SelectedTank stores.
                bool chosen = _profile.SelectedTank == i;
                // Tapping the already chosen tile does nothing, so the profile is only saved on a
                // real change.
                if (UiKit.Button(r, "",
                        chosen ? UiKit.Kind.Primary : UiKit.Kind.Plate, null, 18, chosen)
                    && !chosen)
                {
                    _profile.SelectedTank = i;
                    ProfileStore.Save(_profile);
                }

                string name = Name(t);
                string stats = TankStats.Of(t).Arena;
                if (titleStatsAt == 0)
                {
                    // In the narrow layout the name and stats only appear on hover.
                    HoverText.Request(r, name + "\n" + stats);
                    if (stacked == 0)
                    {
                        // No name fits, so a larger 42-unit logo fills the tile.
                        ClassLogo.Draw(new Rect(r.center.x - 21, r.y + 6, 42, 42), t.Id, tanks[i].Level);
                    }
                    else
                    {
                        ClassLogo.Draw(new Rect(r.center.x - 15, r.y + 4, 30, 30), t.Id, tanks[i].Level);
                        // For "ja" and "ko" the stacked name is lifted 2 units.
                        float rubyPush = GameText.Language == "ja" || GameText.Language == "ko" ? 2f : 0f;
                        UiKit.Text(new Rect(r.x + 5, r.y + 33 - rubyPush, r.width - 10, 18), name, stacked,
                            TextAnchor.MiddleCenter, Color.white);
                    }
                }
                else
                {
                    ClassLogo.Draw(new Rect(r.x + 8, r.y + 6, 44, 44), t.Id, tanks[i].Level);
                    // statsSize 0 means the stats line did not fit. The name is then centred
                    // vertically and the stats move to the hover.
                    if (statsSize > 0)
                    {
                        UiKit.Text(new Rect(r.x + 58, r.y + 4, textW, 28), name, titleStatsAt,
                            TextAnchor.MiddleLeft, Color.white);
                        UiKit.Label(new Rect(r.x + 58, r.y + 30, textW, 20), stats, Small(statsSize));
                    }
                    else
                    {
                        UiKit.Text(new Rect(r.x + 58, r.y + 13, textW, 28), name, titleStatsAt,
                            TextAnchor.MiddleLeft, Color.white);
                        HoverText.Request(r, stats);
                    }
                }
            }
        }

        private void DrawNoobResult(Rect r, MatchRecord record)
        {
            // The panel's inner rect p starts no higher than 52 units below the top, leaving room
            // for the title.
            Rect p = UiKit.Panel(r);
            UiKit.Text(new Rect(r.x, r.y + 8, r.width, 40), GameText.Get("noob.result_title"), 26,
                TextAnchor.MiddleCenter, UiKit.Gold, 1.5f);
            p.yMin = Mathf.Max(p.yMin, r.y + 52);
            // One list for every item earned this match.
            List<string> items = (new[] { record.CosmeticFound, record.CosmeticFound2 })
                .Where(f => !string.IsNullOrEmpty(f)).ToList();
            // A missing Rewards object counts as no new medals.
            List<string> medals = record.Rewards?.NewMedals ?? new List<string>();
            // A pending arcade welcome adds exactly one row.
            int welcome = _arcadeWelcome > 0 ? 1 : 0;
            bool any = items.Count + medals.Count + welcome > 0;
            // The card is laid out completely inside the panel; the row height
            // shrinks with every extra line so all of them still fit.
            const float itemH = 32f;
            float cardW = Mathf.Min(p.width - 40f, 640f);
            float cardX = p.center.x - cardW / 2f;
            int items_n = items.Count + medals.Count + welcome;
            float gap = 20f;
            // Row height shares the free height among the rows, clamped to 60..112. For a 400-high
            // panel, 400 − 16 − 118 − 20 + 8 = 254. Two rows give 127, clamped to 112; five rows
            // give 50.8, raised to 60.
            float rowH = items_n > 0 ? Mathf.Clamp((p.height - 16f - 118f - gap + 8f) / items_n, 60f, 112f) : 80f;
            // block is the level card plus gap (138) and the rows, or the 176-high "nothing" card
            // when there are none.
            float block = 138f + (any ? items_n * rowH - 8f : 176f);
            // Centres the block vertically, but never above the panel's top + 8.
            float py = Mathf.Max(p.y + 8, p.center.y - block / 2f);
            Rect level = new Rect(cardX, py, cardW, 118);
            UiKit.Card(level);
            UiKit.Text(new Rect(level.x + 20, level.y + 10, level.width - 40, 40),
                GameText.Get("noob.level", Economy.NoobLevel(_profile), 100), 28,
                TextAnchor.MiddleCenter, UiKit.Gold, 1.5f);
            // A price of 0 or less hides the progress bar and its text.
            long upgrade = Economy.NoobUpgradePrice(_profile);
            if (upgrade > 0)
            {
                // The bar fills with credits over price. For example, 1500 of 2000 gives 0.75 in
                // gold, and it turns green once credits reach the price.
                bool ready = _profile.Credits >= upgrade;
                UiKit.Bar(new Rect(level.x + 20, level.y + 60, level.width - 40, 16),
                    Mathf.Clamp01(_profile.Credits / (float)upgrade), ready ? UiKit.Green : UiKit.Gold);
                UiKit.Text(new Rect(level.x + 20, level.y + 82, level.width - 40, 26),
                    ready ? GameText.Get("noob.upgrade_ready")
                          : GameText.Get("noob.next_upgrade", KidAmount.Cr(_profile.Credits, false), KidAmount.Cr(upgrade, true)),
                    15, TextAnchor.MiddleCenter, ready ? UiKit.Green : new Color(0.85f, 0.83f, 0.92f), 0f, UiKit.Body);
            }
            // py now points below the level card. Both the reward rows and the "nothing" card
            // start here.
            py = level.yMax + 20;
            // Each card is 8 shorter than its row step, which leaves an 8-unit gap between rows.
            Rect row = new Rect(cardX, py, cardW, rowH - 8);
            if (welcome > 0)
            {
                UiKit.Card(row);
                UiKit.Text(new Rect(row.x + 16, row.y, row.width - itemH, row.height),
                    GameText.Get("arcade.welcome", KidAmount.Cr(_arcadeWelcome, false), _profile.MatchesPlayed), 20,
                    TextAnchor.MiddleCenter, UiKit.Gold);
                row.y += rowH;
            }
            foreach (string find in items)
            {
                UiKit.Card(row);
                MatchReportView.DrawFind(row, find, true);
                row.y += rowH;
            }
            foreach (string medal in medals)
            {
                UiKit.Card(row);
                UiKit.Text(new Rect(row.x + 16, row.y, row.width - itemH, row.height),
                    "★ " + GameText.Get("result.new_medal", GameText.Get("medal." + medal + ".name")), 20,
                    TextAnchor.MiddleCenter, UiKit.Gold);
                row.y += rowH;
            }
            // Shown only when there is no item, no medal and no welcome. It takes the place of the
            // rows at the same py.
            if (!any)
            {
                Rect nothing = new Rect(cardX, py, cardW, 176);
                UiKit.Card(nothing);
                UiKit.Text(new Rect(nothing.x + 20, nothing.y + 14, nothing.width - 40, itemH),
                    GameText.Get("noob.result_nothing"), 20, TextAnchor.MiddleCenter, Color.white, 0f, UiKit.Body);
                TextFit.Label(new Rect(nothing.x + 30, nothing.y + 52, nothing.width - 60, 56),
                    "<color=#FFB05C>" + GameText.Get("noob.luck_tip") + "</color>",
                    new GUIStyle(NeonGui.Small) { wordWrap = true, fontSize = 16, richText = true,
                        alignment = TextAnchor.MiddleCenter });
                // Leaves the result screen first, then opens the shop.
                if (UiKit.Button(new Rect(nothing.center.x - 120, nothing.yMax - 58, 240, 44),
                        GameText.Get("noob.to_shop"), UiKit.Kind.Primary, null, 17))
                { BackToMenu(); Navigate("shop"); }
            }
        }

        private void DrawNoobBattlePopup(float w, float h)
        {
            // The local setup gets a larger 760 by 640 panel; the other pages share 660 by 420.
            NeonGui.Fill(new Rect(0, 0, w, h), new Color(0.03f, 0.02f, 0.05f, 0.7f));
            Rect p = _noobLocal
                ? new Rect(w / 2f - 380, Mathf.Max(70, h / 2f - 320), 760, 640)
                : new Rect(w / 2f - 330, Mathf.Max(70, h / 2f - 220), 660, 420);
            UiKit.Draw(p, "panel");
            UiKit.Text(new Rect(p.x, p.y + 10, p.width, 34), GameText.Get(_noobLocal ? "noob.local" : "hub.to_battle"), 26,
                TextAnchor.MiddleCenter, UiKit.Gold);
            // Closing clears all three sub-page flags, so the popup reopens on the main mode list.
            if (UiKit.Button(new Rect(p.xMax - 50, p.y + 10, 38, 34), "×", UiKit.Kind.Plate, null, 18))
            { _battlePopup = false; _noobPlayers = _noobBots = _noobLocal = false; return; }
            UiMarks.Mark("battle.modes", new Rect(p.x + 30, p.y + 70, p.width - 60, 240));
            bool were = GUI.enabled;
            bool interactive = true;
            GUI.enabled = were && interactive;
            // The local page draws its own setup and back button, then returns before the mode
            // list.
            if (_noobLocal)
            {
                DrawLocalSetup(p, p.y + 56, w);
                if (UiKit.Button(new Rect(p.x + 24, p.yMax - 64, 140, 40), GameText.Get("noob.back"), UiKit.Kind.Plate, null, 16))
                    _noobLocal = false;
                GUI.enabled = were;
                return;
            }
            // The ⋯ bots page: team sizes 2v2 to 5v5 and difficulties 0..2, with labels from
            // SkillKeys.
            if (_noobBots)
            {
                // Size + difficulty, so training opponents can be made stronger.
                float y = p.y + 80;
                TextFit.Label(new Rect(p.x + 40, y, 200, 30), GameText.Get("menu.team_size"), NeonGui.Label);
                for (int size = 2; size <= 5; size++)
                    if (NeonGui.Choice(new Rect(p.x + 240 + (size - 2) * 90, y, 80, 34),
                        string.Format("{0}v{1}", size, size), _teamSize == size)) _teamSize = size;
                y += 60;
                TextFit.Label(new Rect(p.x + 40, y, 200, 30), GameText.Get("menu.difficulty"), NeonGui.Label);
                for (int d = 0; d < 3; d++)
                    if (NeonGui.Choice(new Rect(p.x + 240 + d * 120, y, 110, 34),
                        GameText.Get(SkillKeys[d]), _difficulty == d)) _difficulty = d;
                y += 70;
                // Marks the choice as the kid's own, so entering bots from the main list later
                // keeps it instead of resetting.
                if (BigButton(new Rect(p.center.x - 150, p.yMax - 90, 300, 60), GameText.Get("menu.start"), 26))
                { _kidBotsChosen = true; NoobGo(0); }
                if (UiKit.Button(new Rect(p.x + 30, p.yMax - 80, 140, 40), GameText.Get("noob.back"), UiKit.Kind.Plate, null, 16))
                    _noobBots = false;
                GUI.enabled = were;
                return;
            }
            // Each tuple holds the title key, the hint key and a choice code. 0 means bots, 3
            // opens the players list, 5 opens local, and 1, 4 and 2 go to NoobGo as 2v2, 3v3 and
            // Mayhem. The local tile only appears once Onboarding.NoobFriendsOpen allows it.
            var modes = _noobPlayers
                ? new[] { ("noob.two_v_two", "noob.vs_players_hint", 1), ("noob.three_v_three", "noob.vs_players_hint3", 4),
                          ("battle.mayhem", "noob.mayhem_hint", 2) }
                : Onboarding.NoobFriendsOpen(_profile)
                    ? new[] { ("noob.vs_bots", "noob.vs_bots_hint", 0), ("noob.vs_players", "noob.vs_players_choose", 3),
                              ("noob.local", "noob.local_hint", 5) }
                    : new[] { ("noob.vs_bots", "noob.vs_bots_hint", 0), ("noob.vs_players", "noob.vs_players_choose", 3) };
            for (int i = 0; i < modes.Length; i++)
            {
                // Three tiles are 86 high and two are 104, each followed by a 12-unit gap.
                float modeH = modes.Length > 2 ? 86f : 104f;
                Rect b = new Rect(p.x + 30, p.y + 66 + i * (modeH + 12), p.width - 60, modeH);
                bool recommended = i == 0;
                bool locked = false;
                // The ⋯ (open more) sits INSIDE the bots tile: the outer tile
                // yields while the pointer is on the ⋯, and the ⋯ is drawn
                // again on top of it.
                Rect moreR = modes[i].Item3 == 0 ? new Rect(b.xMax - 150, b.y + 12, 136, 40) : new Rect();
                // The ⋯ is drawn first so it takes the click. continue skips the rest of this tile
                // for the frame.
                if (moreR.width > 0 && UiKit.Button(moreR, GameText.Get("noob.more"), UiKit.Kind.Plate, null, 20))
                { _noobBots = true; continue; }
                // While the pointer is over the ⋯, the outer tile is drawn disabled, so it neither
                // highlights nor fires.
                if (moreR.width > 0 && moreR.Contains(Event.current.mousePosition)) GUI.enabled = false;
                bool picked = UiKit.Button(b, "", recommended ? UiKit.Kind.Primary : UiKit.Kind.Plate, null, 20);
                GUI.enabled = were && interactive;
                // The ⋯ is drawn a second time so it shows on top of the tile; this call's result
                // is not used.
                if (moreR.width > 0) UiKit.Button(moreR, GameText.Get("noob.more"), UiKit.Kind.Plate, null, 20);
                if (picked)
                {
                    if (locked) WebPlay.OpenFullGame();
                    else if (modes[i].Item3 == 3) _noobPlayers = true;
                    else if (modes[i].Item3 == 5) _noobLocal = true;
                    else if (modes[i].Item3 == 0)
                    {
                        // Entering bots resets to recommended - unless the kid
                        // already chose (opened ⋯).
                        if (!_kidBotsChosen) { _teamSize = 2; _difficulty = 0; }
                        NoobGo(0);
                    }
                    else NoobGo(modes[i].Item3);
                }
                UiKit.Text(new Rect(b.x + 24, b.y + 12, b.width - 48, 40), GameText.Get(modes[i].Item1),
                    30, TextAnchor.MiddleLeft, Color.white, 1.5f);
                string tail = locked ? GameText.Get("web.locked_players") : GameText.Get(modes[i].Item2);
                // For the Mayhem tile, the countdown replaces the hint once the pool answers.
                if (modes[i].Item3 == 2)
                {
                    string pool = MayhemCountdown();
                    if (pool != null) tail = pool;
                }
                // The countdown shares the title rect, aligned right, so both fit on one line.
                if (modes[i].Item3 == 3 && !locked)
                {
                    // The next Mayhem start, on the button itself. Hidden
                    // until the pool answers.
                    string pool = MayhemCountdown();
                    if (pool != null)
                        UiKit.Text(new Rect(b.x + 24, b.y + 12, b.width - 48, 40), pool,
                            17, TextAnchor.MiddleRight, recommended ? new Color(1f, 0.95f, 0.88f) : UiKit.Gold, 0f, UiKit.Body);
                }
                UiKit.Text(new Rect(b.x + 24, b.y + modeH - 44, b.width - 48, 30), tail,
                    17, TextAnchor.MiddleLeft, recommended ? new Color(1f, 0.95f, 0.88f) : new Color(0.85f, 0.83f, 0.92f), 0f, UiKit.Body);
            }
            if (_noobPlayers && UiKit.Button(new Rect(p.x + 30, p.yMax - 62, 160, 40), GameText.Get("noob.back"), UiKit.Kind.Plate, null, 16))
                _noobPlayers = false;
            GUI.enabled = were;
            // NoobGo leaves its error here, shown at the panel's bottom while the popup stays
            // open.
            if (_onlineError != null)
                TextFit.Label(new Rect(p.x + 24, p.yMax - 30, p.width - 48, 22),
                    "<color=" + Palette.Bad("#FF8A6A") + ">" + _onlineError + "</color>", NeonGui.Centered(NeonGui.Small));
        }

        /// <summary>
        /// The shared Mayhem pool's countdown to the NEXT match, as one short
        /// line. Polls the pool while the popup is open.
        /// </summary>
        private string MayhemCountdown()
        {
            // Offline, there is no countdown and no polling.
            if (!OnlineHub.Connected) return null;
            // Asks the pool again at most every 10 seconds of unscaled time. The answer arrives
            // later in OnlineHub.Mayhem.
            if (Time.unscaledTime - _mayhemAskedAt > 10f)
            { _mayhemAskedAt = Time.unscaledTime; OnlineHub.AskMayhem(); }
            OnlineHub.MayhemStatus status = OnlineHub.Mayhem;
            if (status == null || !status.On) return null;
            // Seconds are rounded up and never negative, then shown as m:ss. For example, 75
            // seconds reads "1:15".
            int left = Mathf.Max(0, Mathf.CeilToInt(status.StartsAt - Time.unscaledTime));
            return GameText.Get("mayhem.next_start", string.Format("{0}:{1:00}", left / 60, left % 60));
        }

        private void NoobGo(int choice)
        {
            // Clears the previous error and both sub-pages before any branch.
            _onlineError = null;
            _noobPlayers = false;
            _noobBots = false;
            // Training clears the map choice so none carries over from before.
            if (choice == 0) { _profile.MapChoice = null; _battlePopup = false; StartTrainingGrounds(); return; }
            if (choice == 1 || choice == 4)
            {
                // Choice 4 searches 3v3 and choice 1 searches 2v2, both outside the ranked queue.
                _soloTeamSize = choice == 4 ? 3 : 2;
                _rankedQueue = false;
                FindPvpMatch();
                // If FindPvpMatch set an error, the popup stays open to show it.
                if (_onlineError == null) _battlePopup = false;
                return;
            }
            // Mayhem — free-for-all.
            if (!OnlineHub.Connected)
            { _onlineError = GameText.Get("mayhem.online_offline"); return; }
            // Sends this player's slot as JSON, closes the popup and queues a toast.
            OnlineHub.JoinMayhem(UnityEngine.JsonUtility.ToJson(OnlineMatch.MySlot(_profile)));
            _battlePopup = false;
            _friendToasts.Enqueue(GameText.Get("mayhem.on_list"));
        }

        // The pages reached straight from the hub.
        private static bool IsHubPage(Screen s) =>
            s == Screen.Hub || s == Screen.Garage || s == Screen.Shop || s == Screen.Medals
            || s == Screen.Ranks || s == Screen.Leaderboard || s == Screen.Planner
            || s == Screen.History || s == Screen.Clan || s == Screen.Guide;

        /// <summary>Drop a newcomer straight into Training Grounds once, so the first match
        /// still happens.</summary>
        private void StartFirstMatch()
        {
            // Only runs before the first match, outside a party, and when no match controller
            // exists.
            if (!Onboarding.BeforeFirstMatch(_profile) || OnlineHub.InParty || _controller != null) return;
            // The first match is always bots mode 0, 2v2, on difficulty 0.
            _mode = 0; _teamSize = 2; _difficulty = 0;
            _profile.MapChoice = null; _battlePopup = false;
            StartTrainingGrounds();
        }

        /// <summary>Every screen or popup change is a fresh Visit, so one popup per visit can
        /// be enforced no matter which popup wanted to open first.</summary>
        private void TrackVisit()
        {
            // A change in the screen, either popup, the tree tab or the match count starts a new
            // visit. A null _meta counts as a closed tab.
            string key = _screen + "|" + _battlePopup + "|" + _replaysPopup + "|" + (_meta != null && _meta.TreeTabOpen) + "|" + _profile?.MatchesPlayed;
            if (key == _visitKey) return;
            // A new visit records when it began and reopens the one-hint allowance.
            _visitKey = key; _visitAt = Time.unscaledTime; _visitPopupDone = false;
        }

        /// <summary>Every popup that just closed calls this: done for this visit, however it
        /// leaves.</summary>
        private void PopupDone() => _visitPopupDone = true;

        /// <summary>Every hint page this visit could show, in reading order — the catalogue's
        /// clusters minus `replays`, which belongs to the popup above the result and waits its
        /// turn.</summary>
        private string[] HintPagesNow()
        {
            // In the garage, "tree" comes before "garage" while the tree tab is open. Screens not
            // listed get no hint pages.
            switch (_screen)
            {
                case Screen.Hub: return _battlePopup ? new[] { "battle" } : new[] { "hub" };
                case Screen.Result: return new[] { "result" };
                case Screen.Garage: return _meta != null && _meta.TreeTabOpen ? new[] { "tree", "garage" } : new[] { "garage" };
                case Screen.Shop: return new[] { "shop" };
                case Screen.Ranks: case Screen.Leaderboard: return new[] { "ranks" };
                case Screen.Medals: return new[] { "medals" };
                case Screen.Clan: return new[] { "clan" };
            }
            return null;
        }

        /// <summary>
        /// The hint for THIS visit, or none: one page per visit, never in the first moments of
        /// the result screen, and never while anything else is open — reward feed, the session
        /// warning, the tutorial or the resume offer.
        /// </summary>
        private OnboardingStep HintNow()
        {
            // No hints until the player has a name.
            if (string.IsNullOrEmpty(_profile.PlayerName)) return null;
            // These overlays return before TrackVisit, so while they are open no new visit starts.
            if (_tourStep >= 0 || RewardsShown || ResultReadyShown || _webAsk
                || (_screen == Screen.Hub && WelcomeDue) || TutorialOfferDue || WarningDue
                || TessIntroDue || _tutorial != null || ResumeOfferDue
                || (_meta != null && _meta.TyriumPopupOpen)) return null;
            TrackVisit();
            if (_visitPopupDone) return null;                         // this visit already had its lesson
            // The result screen holds hints back for its first 1.5 seconds.
            if (_screen == Screen.Result && Time.unscaledTime - _visitAt < 1.5f) return null;
            if (_screen == Screen.Result && _replaysPopup)
            {
                // One lesson per visit: no further cluster behind the replays popup.
                if (!Onboarding.IsActive(_profile) || _profile.HintsOff || _profile.HintsSeen == null
                    || _profile.HintsSeen.Contains("replays") || _profile.MatchesPlayed >= 3) return null;
                return Onboarding.Step("replays");
            }
            // No hint while another dialog is open.
            if (_replaysPopup || _devicesPopup || _feedbackPopup || (_screen == Screen.Hub
                && (_noobClassPicker || _noobUpgradeAsk || TessSaysShown || _mayhemAsk != null))) return null;
            string[] pages = HintPagesNow();
            if (pages == null) return null;
            OnboardingStep step = Onboarding.HintOn(_profile, pages);
            // "replays" is never served here; it only comes through the replays-popup branch
            // above.
            if (step == null || step.Id == "replays") return null;
            // The modules lesson needs credits to try it with: topped up once.
            if (step.Id == "modules" && _profile.Credits < 2500)
            {
                if (_profile.GiftsReceived == null) _profile.GiftsReceived = new List<string>();
                // The gift id is recorded and saved with the credits, so the top-up happens only
                // once per profile.
                if (!_profile.GiftsReceived.Contains("onboarding_modules_credits"))
                {
                    _profile.GiftsReceived.Add("onboarding_modules_credits");
                    _profile.Credits = 2500;
                    ProfileStore.Save(_profile);
                }
            }
            return step;
        }
    }
}
