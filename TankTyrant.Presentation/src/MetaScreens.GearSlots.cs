/*
 * Draws the garage-side menu panels with Unity's immediate-mode GUI: a class info card, the
 * classes tab, the casual slot grid, the class-tree action bar, the full slot grid with its stats
 * box, and the dialogs for upgrades, sales, undoing a purchase and generic confirms. Each draw
 * method reads `_profile` while drawing, and when a button fires it runs a `ProgressOps` operation
 * on that profile and then calls `Changed()`. Pending choices live in fields shared between
 * methods. `RequestUpgrade` fills `_confirmUpgrade` for `DrawUpgradeWarning`, `_confirmSell` is
 * read by `DrawSellConfirm`, and `_treeCell` is read by `DrawTreeBar`. `GUI.enabled` is switched
 * off around unaffordable buttons and set back afterwards so later controls stay usable.
 */
#nullable enable
using System;
using System.Linq;
using TankTyrant.Meta;
using TankTyrant.Pad;
using TankTyrant.Sim.Stats;
using TankTyrant.Sim.Tanks;
using UnityEngine;
using Component = UnityEngine.Component;

namespace TankTyrant.Presentation.Game
{
    /// <summary>Menu side-screens that run straight against the profile.</summary>
    public sealed partial class MetaScreens
    {
        /// <summary>
        /// Stacks the class text top-down: a name line with role and optional branch, the wrapped
        /// description, the stats line, then three shot rows squeezed into whatever height is left.
        /// </summary>
        private void DrawClassInfo(Rect r, string id)
        {
            var def = TankCatalog.Get(id);
            UiKit.Card(r);
            var branch = Economy.BranchOf(id);
            // The branch stat is appended after a dot only when `Economy.BranchOf` returns a
            // value.
            TextFit.Label(new Rect(r.x + 12, r.y + 4, r.width - 24, 24),
                $"<b>{TankName(def)}</b>  <color=#AAB>{T($"tank.role.{def.Role}")}{(branch is { } b ? " · " + T($"stat.{b}") : "")}</color>",
                NeonGui.Label);
            var desc = new GUIStyle(NeonGui.Small) { fontSize = 13, wordWrap = true };
            string d = T($"tank.{id}.desc");
            // The description height is measured at the inner width so the rows below start under
            // the wrapped text. The 20 px floor keeps one line's space even for a short or empty
            // text.
            float dh = Mathf.Max(20f, desc.CalcHeight(new GUIContent(d), r.width - 24));
            TextFit.Label(new Rect(r.x + 12, r.y + 28, r.width - 24, dh), d, desc);
            float y = r.y + 30 + dh;
            TextFit.Label(new Rect(r.x + 12, y, r.width - 24, 20),
                T("tank.info", def.Hp, def.BaseDelay, def.MoveRange, def.MinAngle, def.MaxAngle),
                NeonGui.Small);
            // Shot rows share the space left under the stats line, capped at 22 px. For example,
            // 54 px left gives 18 px per row.
            float rowY = Mathf.Min(22f, (r.yMax - 6 - (y + 24)) / 3);
            (string key, ShotDefinition shot)[] shots =
            {
                ("tank.shot1", def.Shot1),
                ("tank.shot2", def.Shot2),
                ("tank.special", def.Special),
            };
            for (int i = 0; i < shots.Length; i++)
            {
                var (key, s) = shots[i];
                // Multi-hit shots show count × damage, e.g. Count 3 and Damage 12 give "3×12";
                // single shots show the damage alone.
                string dmg = s.Count > 1 ? $"{s.Count}×{s.Damage}" : s.Damage.ToString();
                // The zone part is added only for shots that carry a `Zone`.
                string zone = s.Zone != null ? " " + T("tank.zone_line", s.Zone.Amount, s.Zone.Turns) : "";
                // Clip clipping keeps an overlong row from spilling into the next one when rows
                // are squeezed.
                TextFit.Label(new Rect(r.x + 12, y + 24 + i * rowY, r.width - 24, rowY),
                    $"<b>{T(key)}</b>  {T("tank.shot_line", dmg, s.Radius)}{zone}",
                    new GUIStyle(NeonGui.Small) { fontSize = 13, clipping = TextClipping.Clip });
            }
        }

        /// <summary>
        /// The classes tab: each class's card with its emblem at its milestone, its class level,
        /// the band to the next level and the purchase bonus the level gives; the class text on
        /// hover.
        /// </summary>
        private void DrawClasses(Rect area)
        {
            Panel(area, T("garage.tab_classes"));
            // Only classes for which `ClassXp.Earns` is true get a card.
            var classes = TankCatalog.Tanks.Where(t => ClassXp.Earns(t.Id)).ToList();
            // One column per 300 px of inner width, never fewer than one. For example, a width of
            // 916 gives 900/300 = 3 columns, each (900 − 20)/3 ≈ 293 px.
            int cols = Mathf.Max(1, (int)((area.width - 16) / 300f));
            float cw = (area.width - 16 - 10 * (cols - 1)) / cols;
            for (int i = 0; i < classes.Count; i++)
            {
                var def = classes[i];
                int xp = ClassXp.Of(_profile, def.Id);
                // Cards fill left to right: `i % cols` picks the column and `i / cols` the row, 96
                // px apart (88 px card plus 8 px gap).
                var card = new Rect(area.x + 8 + i % cols * (cw + 10), area.y + 40 + i / cols * 96f, cw, 88f);
                // The card of the class the current tank uses is drawn highlighted.
                UiKit.Card(card, def.Id == _profile.Current.TankId);
                ClassLogo.DrawRimmed(new Rect(card.x + 8, card.y + 8, 72, 72), def.Id, ClassXp.Milestone(xp));
                TextFit.OneLine(new Rect(card.x + 88, card.y + 6, cw - 96, 24), "<b>" + TankName(def) + "</b>", NeonGui.Label);
                TextFit.OneLine(new Rect(card.x + 88, card.y + 30, cw - 96, 20),
                    T("result.class_level", TankName(def), ClassXp.Shown(xp)), NeonGui.Small);
                var (level, progress) = ClassXp.LevelOf(xp);
                // At max level the bar is drawn full; otherwise progress is read as thousandths,
                // so 250 fills a quarter.
                UiKit.Bar(new Rect(card.x + 88, card.y + 56, cw - 96, 7f), level >= ClassXp.MaxLevel ? 1f : progress / 1000f, UiKit.Gold);
                TextFit.OneLine(new Rect(card.x + 88, card.y + 64, cw - 96, 20), "<color=#A8AEC2>"
                    + T("garage.class_bonus", (ClassXp.BonusPermille(xp) / 10f).ToString("0.#")) + "</color>", NeonGui.Small);
                HoverText.Request(card, ClassInfo(def));
            }
        }

        /// <summary>
        /// The casual garage: every slot at its casual tier with the stats that tier gives, and one
        /// tier up for credits or for tokens of the next tier; the loadout's stats below the slots.
        /// </summary>
        private void DrawEasySlots(Rect area, OwnedTank tank, LoadoutCalculator.Result calc)
        {
            // Slots fill the left column top to bottom, then the right one; the stat lines sit
            // under them.
            Panel(area, T("garage.slots"));
            var slots = (ItemSlot[])Enum.GetValues(typeof(ItemSlot));
            // Slots per column are rounded up, e.g. 9 slots give 5 rows.
            int perCol = (slots.Length + 1) / 2;
            var stats = ((StatId[])Enum.GetValues(typeof(StatId))).Where(s => s != StatId.Stamina).ToList();
            // Stat rows hold three stats each, rounded up: 10 stats give 4 rows.
            float statsH = (stats.Count + 2) / 3 * StatRowH;
            float colW = (area.width - 24) / 2f;
            // Row height is capped at `SlotStep`. It shrinks when the 40 px header, 12 px margin
            // and stat block leave too little room for `perCol` rows.
            float rowH = Mathf.Min(SlotStep, (area.height - 40 - 12 - statsH) / perCol);
            for (int i = 0; i < slots.Length; i++)
            {
                var slot = slots[i];
                // `i / perCol` picks the column and `i % perCol` the row within it.
                var r = new Rect(area.x + 8 + i / perCol * (colW + 8), area.y + 40 + i % perCol * rowH, colW, rowH - SlotGap);
                UiKit.Card(r);
                // A missing tier array, or one too short for this slot, counts as tier 0, shown as
                // "—".
                int tier = _profile.EasyTiers != null && (int)slot < _profile.EasyTiers.Length ? _profile.EasyTiers[(int)slot] : 0;
                string gives = tier > 0 ? string.Join(" · ", ItemCatalog.EasyStats(slot, tier).Select(s => T("stat." + s))) : "—";
                float textW = r.width - 196;
                TextFit.OneLine(new Rect(r.x + 8, r.y + 2, textW, r.height / 2), "<b>" + T("slot." + slot) + "</b>  "
                    + (tier > 0 ? ItemLevels.Roman[tier] : "—"), NeonGui.Small);
                TextFit.OneLine(new Rect(r.x + 8, r.y + r.height / 2, textW, r.height / 2 - 2), "<color=#A8AEC2>" + gives + "</color>", NeonGui.Small);
                // A negative next tier means the slot cannot go higher, so both buy buttons are
                // skipped.
                int next = Economy.EasyNextTier(_profile, slot);
                if (next < 0) continue;
                long price = Economy.CreditPrice(next);
                var credits = new Rect(r.xMax - 184, r.y + (r.height - 28) / 2, 100, 28);
                // An unaffordable button is drawn disabled rather than hidden; `GUI.enabled` is
                // reset after the second button so later controls are unaffected.
                GUI.enabled = _profile.Credits >= price;
                if (UiKit.Button(credits, "▲ " + ShortNumber(price) + " Cr", UiKit.Kind.Plate, null, 12)
                    && ProgressOps.Run(_profile, ProgressOps.EasyUpgradeOp(slot, false))) Changed();
                // Going to tier n takes n tokens of tier n.
                GUI.enabled = _profile.Tokens[next] >= next;
                if (UiKit.Button(new Rect(credits.xMax + 4, credits.y, 76, 28), $"{ItemLevels.Roman[next]} ×{next}", UiKit.Kind.Plate, null, 12)
                    && ProgressOps.Run(_profile, ProgressOps.EasyUpgradeOp(slot, true))) Changed();
                GUI.enabled = true;
            }
            // Stats start under the last slot row of the fuller first column.
            float y = area.y + 40 + perCol * rowH + 8;
            float statW = (area.width - 16) / 3f;
            for (int i = 0; i < stats.Count; i++)
                TextFit.OneLine(new Rect(area.x + 8 + i % 3 * statW, y + i / 3 * StatRowH, statW - 6, StatRowH),
                    $"<color={Palette.Good("#3CFF5A")}>{StatFormat.Line(stats[i], calc.Stats[stats[i]])}</color>", NeonGui.Small);
        }

        /// <summary>What clicking a class-tree cell offers for this tank. A recruit: another
        /// class's rank 2 → the class choice. Current class, next rank → the tank rank up.
        /// Another class rank the same level → a class switch. Everything else → nothing.</summary>
        private (string Kind, long Price) TreeAction(OwnedTank tank, string id, int rank)
        {
            // A recruit may only pick rank 2 of a non-starter class, priced like the first tank
            // upgrade; every other cell offers nothing.
            if (Economy.IsRecruit(tank))
            {
                if (id != "starter" && rank == 2)
                    return ("choose", Economy.TankUpgradePrice(1));
                return (null, 0);
            }
            // A rank-up needs the tank's own class, exactly the next rank, and a positive plain
            // upgrade price. The price shown comes from `ClassRankPrice`, which `UpPriceText`
            // compares with the plain one.
            if (id == tank.TankId && rank == tank.Level + 1 && Economy.TankUpgradePrice(tank.Level) > 0)
                return ("up", Economy.ClassRankPrice(_profile, tank));
            // A switch is offered only to another non-starter class at the tank's current level.
            if (id != tank.TankId && id != "starter" && rank == tank.Level)
                return ("switch", Economy.SwitchPrice(tank.Level));
            return (null, 0);
        }

        /// <summary>Tank rank-up button price display: the plain upgrade price when it is already
        /// the cheapest one, else the discounted one followed by the original in brackets.</summary>
        private string UpPriceText(OwnedTank tank, long price)
        {
            long plain = Economy.TankUpgradePrice(tank.Level);
            // No discount to show when the plain price is not above the charged one.
            if (plain <= price) return price.ToString("N0");
            // For example, price 900, plain 1000 and bonus 100 permille give "900" plus the
            // bracketed 1,000 at 10 %.
            string pct = (ClassXp.BonusPermille(ClassXp.Of(_profile, tank.TankId)) / 10f).ToString("0.#");
            return $"{price:N0} <color=#9A94A8>({T("garage.class_discount", plain.ToString("N0"), pct)})</color>";
        }

        /// <summary>The action bar under the tree — shows the tree-picked upgrade (tank or class
        /// rank) or a prompt to pick one, with the confirm.</summary>
        private void DrawTreeBar(Rect bar, OwnedTank tank)
        {
            UiKit.Card(bar);
            // With no cell picked the action is null and only the prompt is drawn.
            var (action, price) = _treeCell is { } c ? TreeAction(tank, c.id, c.rank) : (null, 0);
            // The text area leaves 66 px at the bottom for the 46 px confirm button and its
            // margins.
            var barText = new Rect(bar.x + 16, bar.y + 6, bar.width - 32, bar.height - 66);
            var barStyle = new GUIStyle(NeonGui.Label)
            {
                fontSize = 18,
                alignment = TextAnchor.MiddleLeft,
                wordWrap = true,
            };
            if (action == null)
            {
                TextFit.Label(barText, T("garage.tree_pick"), new GUIStyle(barStyle) { fontSize = 15 });
            }
            else
            {
                // `_treeCell` is non-null here, because the action is only non-null when a cell
                // was matched above.
                string name = TankName(TankCatalog.Get(_treeCell!.Value.id));
                string detail = action switch
                {
                    "choose" => T("garage.action_choose", name, price.ToString("N0")),
                    "up" => T("garage.action_up", name, tank.Level, tank.Level + 1, UpPriceText(tank, price)),
                    _ => T("garage.action_switch", name, tank.Level, price.ToString("N0")),
                };
                TextFit.Label(barText, $"<b>{detail}</b>", barStyle);
                // The confirm is disabled when credits are below the price of the chosen action.
                GUI.enabled = _profile.Credits >= price;
                if (HoldConfirm.Button(new Rect(bar.x + 16, bar.yMax - 58, bar.width - 32, 46),
                    T("garage.confirm"), UiKit.Kind.Primary))
                {
                    // Operations address the tank by its index in the profile's tank list.
                    int i = _profile.Tanks.IndexOf(tank);
                    if (action == "choose")
                        ProgressOps.Run(_profile, ProgressOps.ChooseClassOp(i, _treeCell.Value.id));
                    else if (action == "up")
                        ProgressOps.Run(_profile, ProgressOps.TankRankOp(i));
                    else
                        ProgressOps.Run(_profile, ProgressOps.SwitchClassOp(i, _treeCell.Value.id));
                    // Clearing the picked cell returns the bar to the pick prompt after the action
                    // runs.
                    _treeCell = null;
                    Changed();
                }
                GUI.enabled = true;
            }
        }

        /// <summary>
        /// The layout is a 40 px header, nine slot rows, a row of set keys, then the stats box. If
        /// even a three-row box cannot fit, the whole panel scrolls; otherwise the box shrinks to
        /// the space left and scrolls inside itself.
        /// </summary>
        private void DrawSlots(Rect area, OwnedTank tank, LoadoutCalculator.Result loadout)
        {
            Panel(area, T("garage.slots"));
            var stats = ((StatId[])Enum.GetValues(typeof(StatId))).Where(s => s != StatId.Stamina).ToList();
            // Four stat columns, three when the widest measured line cannot fit four across.
            float innerW = area.width - 16 - 16 - 14;
            var measure = new GUIStyle(NeonGui.Small) { fontSize = PageSize, richText = true };
            // Measures every stat line plus the luck, credits and Tyrium lines; `DefaultIfEmpty`
            // keeps `Max` from throwing on an empty list.
            float widest = stats.Select(s => StatFormat.Line(s, loadout.Stats[s])).Concat(new[]
            {
                GameText.Get("stat.Luck", ChibiSets.TotalLuck(_profile) / 10f),
                GameText.Get("stat.Credits", MatchRewards.StandingBonusTotal(_profile, default(RankMode), ChibiSets.Credits(_profile)) / 10f),
                GameText.Get("stat.Tyrium", ChibiSets.Tyrium(_profile) / 10f),
            }).Select(t => TextFit.Width(t, measure)).DefaultIfEmpty(0f).Max();
            // For example, an inner width of 800 gives 200 px per column; a 170 px widest line
            // plus 20 fits, so there are four columns.
            int cols = widest + 20 <= innerW / 4 ? 4 : 3;
            // One row for the tank line, plus the stats and the three extra cells divided into
            // rows, rounded up. For example, 13 stats in 4 columns give (16 + 3)/4 = 4, so 5 rows.
            float statsH = (1 + (stats.Count + 3 + cols - 1) / cols) * StatRowH;
            // Nine rows of 50 px, gaps of 4 px.
            float rowsH = 9 * SlotRowH + 8 * 4;
            // The fixed height under the header: the slot rows, an 8 px gap, the key row of
            // `SlotStep`, and two more 8 px gaps, plus the 40 px header.
            float bottomFixed = 40 + rowsH + 8 + SlotStep + 8 + 8;
            float boxH = statsH + 10;
            // The box is allowed to shrink to three stat rows before the panel switches to
            // scrolling as a whole.
            float boxMin = Mathf.Min(boxH, 3 * StatRowH + 10);
            bool tight = bottomFixed + boxMin > area.height;
            // When tight, the box keeps its full height inside the outer scroll; otherwise it
            // takes what is left, never more than it needs.
            float boxMaxShown = tight ? boxH : Mathf.Min(boxH, area.height - bottomFixed);
            float content = bottomFixed + boxMaxShown;
            if (tight)
            {
                // The viewport starts 36 px down so the panel title stays fixed above the
                // scrolling content.
                var vp = new Rect(area.x, area.y + 36, area.width, area.height - 40);
                _slotsScroll = UiKit.BeginScroll(vp, _slotsScroll,
                    new Rect(vp.x, vp.y, vp.width - 16, content - 36), false, false, GUIStyle.none, GUI.skin.verticalScrollbar);
                // `area` grows to the full content height and loses the scrollbar's width, so the
                // layout below spans the scrolled content.
                area = new Rect(area.x, area.y, area.width - 16, content);
            }
            else
            {
                // The scroll position is reset while not needed, so a later tight layout starts at
                // the top.
                _slotsScroll = Vector2.zero;
            }
            var slots = (ItemSlot[])Enum.GetValues(typeof(ItemSlot));
            float colW = (area.width - 24) / 2;
            // Empty slots name themselves bigger, shrinking to at least 11 px when the name
            // will not fit its row.
            var row = new GUIStyle(NeonGui.Small) { fontSize = PageSize, alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Overflow };
            for (int i = 0; i < slots.Length; i++)
            {
                var slot = slots[i];
                int column, rowIdx;
                // The first `PageSize` slots fill columns of six rows each; any further slots take
                // rows 6–8, three per column.
                if (i < PageSize) { column = i / 6; rowIdx = i % 6; }
                else { column = (i - PageSize) / 3; rowIdx = 6 + (i - PageSize) % 3; }
                var r = new Rect(area.x + 8 + column * (colW + 8), area.y + 40 + rowIdx * SlotStep, colW, SlotRowH);
                // The equipped uid is looked up in the profile; a missing instance or definition
                // makes the slot draw as empty.
                var instance = _profile.Find(tank.Equipped[(int)slot]);
                var def = instance != null ? ItemCatalog.Item(instance.DefinitionId) : null;
                // The rim takes the item level's colour; empty slots pass null.
                UiKit.Slot(r, def == null ? (Color?)null : HexColor(StatFormat.LevelColor(def.Level)), UiNav.Hover(r));
                var icon = new Rect(r.x + 7, r.center.y - 17, 34, 34);
                ItemIcon.DrawSlot(icon, slot, def == null, def?.Level ?? 0);
                float textX = icon.xMax + 8;
                if (def == null)
                {
                    var emptyStyle = new GUIStyle(row) { fontSize = 14 };
                    float textW = r.xMax - 10 - textX;
                    emptyStyle.fontSize = TextFit.Shrink(T("slot." + slot), textW, 14, 11,
                        s => new GUIStyle(emptyStyle) { fontSize = s });
                    TextFit.Label(new Rect(textX, r.y, textW, r.height), T("slot." + slot), emptyStyle);
                    if (UiNav.Hover(r)) HoverText.Request(r, T("garage.empty_to_shop"));
                    // Clicking an empty slot opens the shop for it.
                    if (NavGui.Button(r, GUIContent.none, GUIStyle.none)) ShopForSlot(slot);
                    continue;
                }
                var up = Economy.NextLevel(def);
                var arrow = new Rect(r.xMax - 10 - 30, r.y + (r.height - 30) / 2, 30, 30);
                // The text stops before the upgrade arrow when one is drawn.
                float textW2 = (up != null ? arrow.x - 8 : r.xMax - 10) - textX;
                string head = SlotHeadLine(new Rect(textX, r.y + 5, textW2, 17), T("slot." + slot),
                    instance, def, row, out bool defaultTag);
                string body = $"<color={(def.Level <= 1 ? "#C8C8C8" : StatFormat.LevelColor(def.Level))}>Tier {ItemLevels.Roman[def.Level]}</color> · {StatFormat.StyleText(def)}";
                if (head.Length > 0)
                {
                    // The head line joins this one when it still fits the column at 10 px.
                    var gemSize = new GUIStyle(NeonGui.Small) { fontSize = 10, wordWrap = false };
                    // The head is appended only if the combined line, measured at 10 px, fits the
                    // text width.
                    if (TextFit.Width(body + head, gemSize) <= textW2) body += head;
                }
                FitLine(new Rect(textX, r.y + 23, textW2, 21), body, 14);
                // The item tooltip appears on icon hover or when the `HoverText.ShotsAt` check
                // passes. The "#worn-kits" tag is passed only if at least one gem entry is
                // non-empty.
                if ((HoverText.ShotsFind != null && HoverText.ShotsAt(icon, instance.Gems.Any(g => !string.IsNullOrEmpty(g)) ? "#worn-kits" : null))
                    || UiNav.Hover(icon))
                    ItemTooltip.Request(def, instance, _profile, tank);
                var mouse = Event.current.mousePosition;
                bool onArrow = up != null && arrow.Contains(mouse);
                // The slot's own hover text is left out over the arrow and the icon, which carry
                // their own.
                if (r.Contains(mouse) && !onArrow && !icon.Contains(mouse))
                    HoverText.Request(r, (defaultTag ? T("slot." + slot) + "\n" : "") + T("garage.worn_to_shop"));
                if (up != null)
                {
                    // An upgrade is possible when either enough tokens of the new level or enough
                    // credits are held.
                    bool canUp = _profile.Tokens[up.Level] >= Economy.UpgradeTokenPrice(up)
                                 || _profile.Credits >= Economy.UpgradeCreditPrice(up);
                    bool wasEnabled = GUI.enabled;
                    // ANDing with the previous state keeps the arrow disabled if the caller had
                    // already disabled the GUI.
                    GUI.enabled = wasEnabled & canUp;
                    if (UiKit.Button(arrow, "", UiKit.Kind.Plate))
                        _upgradePick = instance.Uid;
                    // The arrow lifts 1 px when hovered and enabled.
                    float lift = GUI.enabled && UiNav.Hover(arrow) ? -1f : 0f;
                    UiKit.UpArrow(new Rect(arrow.x + 8, arrow.y + 4.5f + lift,
                        arrow.width - 16, arrow.height - 15), GUI.enabled ? UiKit.Gold : new Color(0.62f, 0.6f, 0.68f));
                    GUI.enabled = wasEnabled;
                    string worth = T("garage.upgrade_item", StatFormat.ItemName(up));
                    // Costs are added to the hover text only when the upgrade is not affordable.
                    HoverText.Request(arrow, canUp ? worth
                        : worth + "\n" + T("garage.upgrade_cost",
                            Economy.UpgradeTokenPrice(up),
                            T(ItemLevels.NameKeys[up.Level]),
                            Economy.UpgradeCreditPrice(up).ToString("N0")));
                }
                // With touch controls a tap acts on release, otherwise on press. `Use()` marks the
                // event handled so other controls do not react to it too.
                bool touch = Event.current.type == (TouchControls.On ? EventType.MouseUp : EventType.MouseDown);
                if (touch && Event.current.button == 0 && r.Contains(mouse) && !onArrow)
                {
                    Event.current.Use();
                    ShopForSlot(slot);
                }
                else if (UiNav.Item(r, "slot." + slot))
                    ShopForSlot(slot);
            }

            // Set keys, then the stat box, in the space under the slots.
            float keyY = area.y + 40 + rowsH + 8;
            KeyTiles(new Rect(area.x + 8, keyY, area.width - 16, SlotStep), _profile, tank, loadout, null, false);

            // The box sits under the key row with an 8 px gap.
            float boxY = keyY + SlotStep + 8;
            var box = new Rect(area.x + 8, boxY, area.width - 16, boxMaxShown);
            UiKit.Inset(box);
            var inner = new Rect(box.x + 8, box.y + 5, box.width - 16, box.height - 10);
            float statsViewport = inner.height;
            // The half-pixel margin keeps float rounding alone from adding a scrollbar.
            bool innerScroll = statsH > statsViewport + 0.5f;
            if (innerScroll)
                _statsScroll = UiKit.BeginScroll(inner, _statsScroll,
                    new Rect(inner.x, inner.y, inner.width - 14, statsH), false, false, GUIStyle.none, GUI.skin.verticalScrollbar);
            else
                _statsScroll = Vector2.zero;
            // 14 px is always reserved for a scrollbar, so the columns do not jump when one
            // appears.
            float colSlot = (inner.width - 14) / cols;
            // Stat cell i: row by row under the tank line, cols cells a row.
            Rect StatRect(int i) => new Rect(inner.x + i % cols * colSlot, inner.y + (1 + i / cols) * StatRowH, colSlot, StatRowH);
            var statStyle = new GUIStyle(row) { fontSize = PageSize, clipping = TextClipping.Overflow, wordWrap = false };
            // The tank multiplier is in permille, so 1150 shows "15" %. The set bonus is appended
            // only when positive.
            string tankLine = T("garage.tank_bonus", ((loadout.TankMultiplier - 1000) / 10f).ToString("0.#"))
                + (loadout.SetBonus > 0 ? "   " + T("garage.set_bonus", loadout.SetBonus / 10f) : "");
            FitLine(new Rect(inner.x, inner.y, inner.width - 14, StatRowH), tankLine, PageSize);
            // Cells 0–2 hold luck, credits and Tyrium, which is why stats start at cell 3 and
            // `statsH` counts three extra cells.
            LuckLine(StatRect(0), _profile, statStyle);
            CreditsLine(StatRect(1), _profile, statStyle);
            TyriumLine(StatRect(2), _profile, statStyle);
            for (int i = 0; i < stats.Count; i++)
            {
                var r2 = StatRect(i + 3);
                TextFit.Label(r2, $"<color={Palette.Good("#3CFF5A")}>{StatFormat.Line(stats[i], loadout.Stats[stats[i]])}</color>",
                    statStyle);
                HoverText.Request(r2, HoverText.Describe(stats[i]));
            }
            // The scroll views close in reverse order of opening: inner box first, then the whole
            // panel.
            if (innerScroll) GUI.EndScrollView();
            if (tight) GUI.EndScrollView();
        }

        /// <summary>
        /// An item still holding kits goes through the warning dialog; any other item is upgraded
        /// at once.
        /// </summary>
        private void RequestUpgrade(ItemInstance instance, bool tokens)
        {
            if (Economy.KitsIn(instance) > 0)
            {
                _confirmUpgrade = (instance.Uid, tokens);
                return;
            }
            ProgressOps.Run(_profile, ProgressOps.UpgradeModuleOp(instance.Uid, tokens));
            Changed();
        }

        private void DrawUpgradeWarning(float w, float h)
        {
            // Nothing to show unless an upgrade is waiting for confirmation.
            if (_confirmUpgrade is not { } pair) return;
            (long uid, bool tokens) = pair;
            var instance = _profile.Find(uid);
            // If the item no longer exists, the pending upgrade is dropped silently.
            if (instance == null) { _confirmUpgrade = null; return; }
            // Dims the whole screen behind the dialog.
            NeonGui.Fill(new Rect(0, 0, w, h), new Color(0, 0, 0, 0.6f));
            var box = new Rect(w / 2 - 260, h / 2 - 90, 520, 180);
            UiKit.Window(box, Palette.Magenta);
            TextFit.Label(new Rect(box.x + 20, box.y + 16, box.width - 40, 90),
                $"<b><color={Palette.Bad("#FF6A6A")}>⚠</color></b>  {T("garage.kits_warning", Economy.KitsIn(instance))}",
                new GUIStyle(NeonGui.Label) { wordWrap = true, fontSize = 17 });
            // "Yes" runs the deferred upgrade with the same token choice; "no" only clears the
            // pending state.
            if (NavGui.Button(new Rect(box.x + 20, box.yMax - 54, 230, 38), T("garage.yes"), NeonGui.Button))
            {
                ProgressOps.Run(_profile, ProgressOps.UpgradeModuleOp(uid, tokens));
                _confirmUpgrade = null;
                Changed();
            }
            if (NavGui.Button(new Rect(box.xMax - 250, box.yMax - 54, 230, 38), T("garage.no"), NeonGui.Button))
                _confirmUpgrade = null;
        }

        /// <summary>Sell confirm for an item: the kits still inside are lost.</summary>
        private void DrawSellConfirm(float w, float h)
        {
            // A uid of 0 means no sale is pending.
            if (_confirmSell == 0) return;
            var instance = _profile.Find(_confirmSell);
            var d = instance != null ? ItemCatalog.Item(instance.DefinitionId) : null;
            // A missing item or definition cancels the pending sale.
            if (d == null) { _confirmSell = 0; return; }
            int kits = Economy.KitsIn(instance);
            // The kits-lost warning line is added only when kits remain in the item; the yes
            // button needs a hold.
            int r = ConfirmDialog(w, h, icon => ItemIcon.Draw(icon, d),
                T("garage.sell_confirm", StatFormat.ItemName(d), Economy.SellValue(d).ToString("N0"))
                + (kits > 0 ? "\n<color=" + Palette.Bad("#FF6A6A") + ">⚠ " + T("garage.sell_kits_lost", kits) + "</color>" : ""),
                T("garage.yes_plain"), hold: true, holdHint: HoldConfirm.ConfirmHint);
            if (r == 1)
            {
                ProgressOps.Run(_profile, ProgressOps.SellOp(_confirmSell));
                Changed();
            }
            // Any answer clears the pending sale; while undecided it stays and the dialog is drawn
            // again.
            if (r != 0) _confirmSell = 0;
        }

        private string RealMoneyNote() => T("shop.realmoney_note");

        /// <summary>Primary button that needs a deliberate hold.</summary>
        private bool HoldButton(Rect r, string label, string hint = null)
            => HoldConfirm.Button(r, label, UiKit.Kind.Primary, size: 18, hint: hint);

        /// <summary>Same hold gate on a plate of the given kind.</summary>
        private bool HoldPlate(Rect r, string label, int size, UiKit.Kind kind = UiKit.Kind.Tyrium)
            => HoldConfirm.Button(r, label, kind, size: size);

        private void DrawUndoBuy(float w, float h)
        {
            // The button sits `SlotStep` above the bottom edge, with the result message 30 px
            // above it.
            var r = new Rect(16, h - SlotStep, 230, 40);
            // The result message stays for 4 seconds, timed with unscaled time so a paused game
            // still counts.
            if (Time.unscaledTime - _undoMessageAt < 4 && _undoMessage != null)
                UiKit.Text(new Rect(r.x, r.y - 30, 600, 26), _undoMessage, 16);
            // The button appears only when there is a purchase that can be undone and the profile
            // is registered with the server.
            if (Cosmetics.Undoable(_profile) is not { } buy || !GameServer.Registered(_profile)) return;
            GUI.enabled = !_undoBusy;
            if (UiKit.Button(r, "↶ " + T("shop.undo"), size: _profile.NoobMode ? 20 : 15))
            {
                // The busy flag disables the button until the server callback runs, so a second
                // request cannot start meanwhile.
                _undoBusy = true;
                GameServer.UndoBuy(_profile, buy, error =>
                {
                    _undoBusy = false;
                    // Success shows the done text. The "undo_month" error gets its own message;
                    // every other error gets the generic failure.
                    _undoMessage = error == null ? T("shop.undo_done") : T(error == "undo_month" ? "shop.undo_month" : "shop.undo_failed");
                    _undoMessageAt = Time.unscaledTime;
                    if (error == null) Changed();
                });
            }
            GUI.enabled = true;
            HoverText.Request(r, T("shop.undo_tip"));
        }

        /// <summary>-1 no / 0 pending / 1 yes. <paramref name="hold"/> demands a deliberate
        /// press on yes instead of a tap.</summary>
        private int ConfirmDialog(float w, float h, Action<Rect>? picture, string text, string yes,
            bool hold = false, string note = null, string holdHint = null)
        {
            // The yes/no answers are gamepad targets while the dialog is up.
            using var _ = UiNav.Layer();
            NeonGui.Fill(new Rect(0, 0, w, h), new Color(0, 0, 0, 0.6f));
            var box = new Rect(w / 2 - 290, h / 2 - 105, 580, 210);
            UiKit.Window(box, Palette.Gold);
            var icon = new Rect(box.x + 24, box.y + 24, 80, 80);
            picture?.Invoke(icon);
            // Without a picture the text starts at the left edge instead of beside the icon.
            float textX = picture != null ? icon.xMax + 20 : box.x + 24;
            TextFit.Label(new Rect(textX, box.y + 20, box.xMax - 24 - textX, 96), text,
                new GUIStyle(NeonGui.Label) { wordWrap = true, fontSize = 17, alignment = TextAnchor.MiddleLeft });
            // Two equal buttons with a 16 px gap, 24 px above the box bottom.
            float bw = (box.width - 48 - 16) / 2, by = box.yMax - 24 - 42;
            // The optional note sits just above the buttons.
            if (note != null)
                TextFit.Label(new Rect(box.x + 24, by - 26, box.width - 48, 22), "<color=#AAB>" + note + "</color>",
                    new GUIStyle(NeonGui.Small) { fontSize = 13, wordWrap = true });
            bool yesClicked = hold
                ? HoldButton(new Rect(box.x + 24, by, bw, 42), yes, holdHint)
                : UiKit.Button(new Rect(box.x + 24, by, bw, 42), yes, UiKit.Kind.Primary, size: 18);
            // Yes is checked first and returns 1; with neither pressed the result is 0, so callers
            // keep drawing the dialog on later GUI passes.
            if (yesClicked)
                return 1;
            if (UiKit.Button(new Rect(box.x + 24 + bw + 16, by, bw, 42), T("garage.no"), UiKit.Kind.Plate, size: 18))
                return -1;
            return 0;
        }
    }
}
