/*
 * Runs the dream-tank planner screen. The player picks a tank and rank, fills equipment slots
 * through a modal item picker, and sees the planned stats beside the current loadout with the
 * credit cost of reaching them. All panels read and write the shared `_dream` plan.
 * `DrawDreamSlots` opens the picker by setting `_pickSlot`, `DrawItemPicker` writes the chosen
 * item into `_dream.Items` and closes it by resetting `_pickSlot` to -1, and `DrawDreamSummary`
 * recomputes stats and cost from `_dream` every frame. The same partial class also opens player
 * cards, filling them from an asynchronous server fetch or from a fixed sample card.
 */
using System;
using System.Linq;
using TankTyrant.Meta;
using TankTyrant.Sim.Stats;
using TankTyrant.Sim.Tanks;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class MetaScreens
    {
        // ---------------- DREAM TANK planner ----------------
        private void DrawDreamTank(Rect area)
        {
            Panel(area, T("planner.tank"));
            var view = new Rect(area.x, area.y + 34f, area.width, area.height - 40f);
            // The scrollbar appears only when the content height measured on an earlier repaint
            // exceeds the view. On the first frame `_dreamTankH` has not been measured yet.
            bool vbar = _dreamTankH > view.height;
            // Without a scrollbar the offset is reset, so content that shrinks back to fit cannot
            // stay scrolled out of sight.
            if (!vbar) _dreamTankScroll = Vector2.zero;
            var content = new Rect(view.x, view.y, view.width - (vbar ? 16 : 0), Mathf.Max(view.height, _dreamTankH));
            var style = vbar ? GUI.skin.verticalScrollbar : GUIStyle.none;
            _dreamTankScroll = UiKit.BeginScroll(view, _dreamTankScroll, content, false, false, GUIStyle.none, style);
            // Narrows the drawing area by the scrollbar's 16 px so rows do not sit under the bar.
            if (vbar) area.width -= 16;
            float y = area.y + 36f;

            // Tank first; only unlocked ranks are pickable.
            foreach (var tankId in new[] { "starter" }.Concat(Economy.Classes))
            {
                var tr = new Rect(area.x + 8, y, area.width - 16, 28);
                HoverText.Request(tr, ClassInfo(TankCatalog.Get(tankId)));
                if (NeonGui.Choice(tr, TankName(TankCatalog.Get(tankId)), _dream.TankId == tankId))
                {
                    _dream.TankId = tankId;
                    // The starter tank is fixed at rank 1, and every other tank needs rank 2 or
                    // more. Switching from the starter therefore raises rank 1 to 2, while a
                    // higher rank already chosen is kept.
                    if (tankId == "starter") _dream.Rank = 1;
                    else if (_dream.Rank < 2) _dream.Rank = 2;
                }
                y += 31f;
            }
            y += 8f;
            TextFit.Label(new Rect(area.x + 10, y, area.width - 20, 22), T("planner.rank"), NeonGui.Label);
            y += 26f;
            float rw = (area.width - 16 - 12) / 4f;
            for (int level = 1; level <= 8; level++)
            {
                // This rule matches the one applied when a tank is picked. Disabled ranks are
                // still drawn, but in grey, and a click on one is ignored by the `&& ok` test.
                bool ok = _dream.TankId == "starter" ? level == 1 : level >= 2;
                // Eight rank buttons form a 4×2 grid. Level 5, for example, lands in column 0 of
                // the second row, 34 px lower.
                var rr = new Rect(area.x + 8 + ((level - 1) % 4) * (rw + 4), y + ((level - 1) / 4) * 34, rw, 30);
                string rl = ok ? "<color=" + (level == 1 ? "#FFFFFF" : StatFormat.LevelColor(level)) + ">" + ItemLevels.Roman[level] + "</color>" : "<color=#444>" + ItemLevels.Roman[level] + "</color>";
                if (NeonGui.Choice(rr, rl, _dream.Rank == level) && ok) _dream.Rank = level;
            }
            // 76 covers the two 34 px button rows plus an 8 px gap.
            y += 76f;
            // The tank bonus is shown as (multiplier − 1000) / 10, so a multiplier of 1150
            // displays as 15.
            var info = new GUIContent("<color=" + StatFormat.LevelColor(_dream.Rank) + ">" + T("garage.level", _dream.Rank) + "</color> · " + T("garage.tank_bonus", ((LoadoutCalculator.TankMultiplier(_dream.Rank) - 1000) / 10f).ToString("0.#")));
            var infoStyle = new GUIStyle(NeonGui.Small) { wordWrap = true };
            // Measures the wrapped text so a long translation pushes later controls down, with a
            // floor of 20 px.
            float ih = Mathf.Max(20, infoStyle.CalcHeight(info, area.width - 20));
            TextFit.Label(new Rect(area.x + 10, y, area.width - 20, ih), info, infoStyle);
            y += ih + 10;
            _dream.WithKits = NavGui.Toggle(new Rect(area.x + 10, y, area.width - 20, 24), _dream.WithKits, " " + T("planner.with_kits"));
            y += 34;
            if (NavGui.Button(new Rect(area.x + 8, y, area.width - 16, 32), T("planner.copy_current"), SmallButton)) CopyCurrentToDream();
            y += 38;
            if (NavGui.Button(new Rect(area.x + 8, y, area.width - 16, 32), T("planner.clear"), SmallButton))
                Array.Clear(_dream.Items, 0, _dream.Items.Length);
            y += 40;
            GUI.EndScrollView();
            if (Event.current.type == EventType.Repaint) _dreamTankH = y - view.y;
        }

        private void DrawDreamSlots(Rect area)
        {
            Panel(area, T("garage.slots"));
            // Slot positions follow the enum's declared order, and index `i` is also the index
            // into `_dream.Items`.
            var slots = (ItemSlot[])Enum.GetValues(typeof(ItemSlot));
            float width = (area.width - 24) / 2f;
            // Row height is capped at 46 px and otherwise shrinks so nine rows fit below the 44 px
            // header.
            float rowH = Mathf.Min(46f, (area.height - 44f) / 9f);
            for (int i = 0; i < slots.Length; i++)
            {
                // The first `PageSize` slots fill columns of six rows. The remaining slots go into
                // rows 6–8 in columns of three, so slot `PageSize + 4` lands in column 1, row 7.
                int col = i < PageSize ? i / 6 : (i - PageSize) / 3;
                int row = i < PageSize ? i % 6 : 6 + (i - PageSize) % 3;
                var r = new Rect(area.x + 8 + col * (width + 8), area.y + 38f + row * rowH, width, rowH - 4);
                var item = ItemCatalog.Item(_dream.Items[i]);
                // An item counts as owned if any inventory entry has its definition id.
                bool owned = item != null && _profile.Inventory.Exists(x => x.DefinitionId == item.Id);
                UiKit.Slot(r, item == null ? (Color?)null : HexColor(StatFormat.LevelColor(item.Level)), UiNav.Hover(r));
                // Tints the slot whose picker is currently open.
                if (_pickSlot == i)
                {
                    NeonGui.Fill(r, new Color(1f, 0.69f, 0.36f, 0.15f));
                    UiKit.Edge(r, UiKit.Highlight, false, false);
                }
                float icon = Mathf.Min(34f, r.height - 6);
                ItemIcon.DrawSlot(new Rect(r.x + 4, r.y + (r.height - icon) / 2, icon, icon), slots[i], item == null, item?.Level ?? 0);
                var cell = r;
                // `r` is narrowed to the text area beside the icon, while `cell` keeps the full
                // rectangle for hover and clicks.
                r = new Rect(r.x + icon + 6, r.y, r.width - icon - 6, r.height);
                TextFit.Fit(new Rect(r.x + 6, r.y + 2, r.width - 12, 16), T("slot." + slots[i]) + (item != null ? (owned ? "  <color=" + Palette.Good("#7CFF8C") + ">✔ " + T("planner.owned") + "</color>" : "  <color=#FFB347>" + ShortNumber(Economy.CreditPrice(item)) + "</color>") : ""), new GUIStyle(NeonGui.Small) { fontSize = 11, wordWrap = false });
                TextFit.Fit(new Rect(r.x + 6, r.y + 17, r.width - 12, r.height - 18), item != null ? StatFormat.ItemName(item) : "<color=#A8AEC2>" + T("garage.empty") + "</color>", new GUIStyle(NeonGui.Label) { fontSize = 13, wordWrap = false });
                // Tooltips are suppressed while the picker is open, so they do not draw over it.
                if (item != null && _pickSlot < 0 && UiNav.Hover(cell))
                    ItemTooltip.Request(item, _profile.Inventory.Find(x => x.DefinitionId == item.Id), _profile, _profile.Current);
                // An invisible button spanning the whole cell opens the picker. When the slot
                // already has an item, the picker starts at that item's level; otherwise it keeps
                // the last chosen level.
                if (NavGui.Button(cell, GUIContent.none, GUIStyle.none))
                {
                    _pickSlot = i;
                    if (item != null) _pickLevel = item.Level;
                    _pickScroll = Vector2.zero;
                }
            }
        }

        private void DrawDreamSummary(Rect area)
        {
            void Tile(Rect t, string label, string value, string delta)
            {
                UiKit.Inset(t);
                UiKit.Text(new Rect(t.x + 10, t.y + 4, t.width - 20, 16), label, 12, TextAnchor.MiddleLeft, UiKit.Soft, 0f, UiKit.Body);
                TextFit.Label(new Rect(t.x + 10, t.y + 20, t.width - 20, 26), "<size=20><b>" + value + "</b></size>  " + delta, NeonGui.Label);
            }

            var content = UiKit.Panel(area, T("planner.stats"));
            var dreamStats = Planner.Stats(_dream);
            // `now` is null when the profile has no current loadout. All comparisons below then
            // treat current values as 0, so the full dream values appear as gains.
            var now = _profile.Current != null ? LoadoutCalculator.Compute(_profile.Current, _profile.Find) : null;
            // HP shown is the tank's base HP plus the Stamina stat from the loadout, for both the
            // dream tank and the current one.
            int hp = TankCatalog.Get(_dream.TankId).Hp + dreamStats.Stats[StatId.Stamina];
            int hpNow = now != null ? TankCatalog.Get(_profile.Current.TankId).Hp + now.Stats[StatId.Stamina] : 0;
            float ty = content.y;
            float tileW = (content.width - 10) / 2;
            // HP before Gear power — nobody deals well if they die immediately.
            Tile(new Rect(content.x, ty, tileW, SlotRowH), "HP", hp.ToString("N0"), Delta(hp - hpNow, ""));
            // Gear power is stored in tenths of a percent. A value of 125 shows as +12.5%, and its
            // delta is divided by 10 the same way.
            Tile(new Rect(content.x + tileW + 10, ty, tileW, SlotRowH), T("stat.GearPower"), string.Format("+{0:0.#}%", dreamStats.Stats[StatId.GearPower] / 10f), Delta(dreamStats.Stats[StatId.GearPower] - (now?.Stats[StatId.GearPower] ?? 0), "%", 10f));
            ty += 58f;
            if (dreamStats.SetBonus > 0) { TextFit.Label(new Rect(content.x, ty, content.width, 20), T("garage.set_bonus", dreamStats.SetBonus / 10f), NeonGui.Small); ty += 24; }
            // Lists only stats that are nonzero in the dream loadout or the current one.
            var ids = ((StatId[])Enum.GetValues(typeof(StatId))).Where(id => dreamStats.Stats[id] != 0 || (now?.Stats[id] ?? 0) != 0).ToList();
            // The stat list ends 8 px above the 196 px cost box anchored at the bottom of the
            // panel.
            var viewR = new Rect(content.x - 4, ty, content.width + 8, area.yMax - 196 - ty - 8);
            float half = (viewR.width - 20) / 2;
            // Stats fill two columns, with rows = (count + 1) / 2 rounded down. Five stats
            // therefore need three rows, a content height of 60 px.
            _statScroll = UiKit.BeginScroll(viewR, _statScroll, new Rect(0, 0, viewR.width - GroupGap, ((ids.Count + 1) / 2) * 20f));
            for (int i = 0; i < ids.Count; i++)
            {
                var id = ids[i];
                int diff = dreamStats.Stats[id] - (now?.Stats[id] ?? 0);
                // The difference is shown as a sign plus a magnitude. Any leading '+' that
                // `StatFormat.Value` adds is trimmed, so the sign is never doubled.
                string shown = diff == 0 ? "" : " <color=" + (diff > 0 ? Palette.Good("#7CFF8C") : Palette.Bad("#FF6A6A")) + ">(" + (diff > 0 ? "+" : "−") + StatFormat.Value(id, Math.Abs(diff)).TrimStart('+') + ")</color>";
                // Cells use scroll-content coordinates: index 3 sits in column 1, row 1, at y =
                // 20.
                var cellR = new Rect((i % 2) * half + 4, (i / 2) * 20f, half, 20);
                TextFit.Fit(cellR, "<color=" + Palette.Good("#3CFF5A") + ">" + StatFormat.Line(id, dreamStats.Stats[id]) + "</color>" + shown, StatLine);
                HoverText.Request(cellR, HoverText.Describe(id));
            }
            GUI.EndScrollView();
            var cost = Planner.CostFrom(_profile, _dream);
            var box = new Rect(area.x + 8, area.yMax - 196, area.width - 16, 188);
            NeonGui.Fill(box, new Color(1f, 0.70f, 0.20f, 0.07f));
            NeonGui.Frame(box, new Color(1f, 0.70f, 0.20f, 0.5f), 1f);
            // `Row` draws a line at `ly` and advances it by 20 px, so the lines stack in the order
            // they are called.
            float ly = box.y + 6;
            void Row(string text)
            {
                TextFit.Label(new Rect(box.x + 10, ly, box.width - 20, 20), text, new GUIStyle(NeonGui.Small) { richText = true });
                ly += 20;
            }
            Row("<b>" + T("planner.needed") + "</b>");
            Row(T("planner.tank_cost", cost.TankCredits.ToString("N0")));
            Row(T("planner.items_cost", cost.ItemCredits.ToString("N0"), cost.ItemsMissing, cost.ItemsOwned));
            if (_dream.WithKits) Row(T("planner.kits_cost", cost.KitCredits.ToString("N0")));
            if (cost.SpecialtyCredits > 0)
                Row(T("planner.specialty_cost", cost.SpecialtyCredits.ToString("N0"), cost.SpecialtyCredits / 100000L));
            // `cost.Tokens` is indexed by level 1–8. Levels needing no tokens are skipped, so the
            // result might read "II ×3  IV ×1", or be empty.
            string token = string.Join("  ", Enumerable.Range(1, 8).Where(l => cost.Tokens[l] > 0).Select(l => ItemLevels.Roman[l] + " ×" + cost.Tokens[l]));
            if (token.Length > 0) Row("<size=12>" + T("planner.or_tokens", token) + "</size>");
            Row("<b>" + T("planner.total", cost.TotalCredits.ToString("N0")) + "</b>");
            // A positive gap means the total cost exceeds the player's credits.
            long gap = cost.TotalCredits - _profile.Credits;
            Row(gap > 0 ? "<color=" + Palette.Bad("#FF8A6A") + ">" + T("planner.short", _profile.Credits.ToString("N0"), gap.ToString("N0"), MatchesFor(gap)) + "</color>" : "<color=" + Palette.Good("#7CFF8C") + ">" + T("planner.enough") + "</color>");
        }

        /// <summary>
        /// Ceiling division by 1200: 2400 gives 2, 2401 gives 3, and 0 gives 0.
        /// </summary>
        private static long MatchesFor(long credits) { return (credits + 1199) / 1200; }
        private static GUIStyle StatLine
        {
            get
            {
                // Built on first use and then cached, so the style is not reallocated every frame.
                if (_statLine == null) _statLine = new GUIStyle(NeonGui.Small) { fontSize = 12, wordWrap = false };
                return _statLine;
            }
        }
        private static string Delta(int diff, string unit, float divide = 1f)
        {
            if (diff == 0) return "";
            // A divisor of 1 gives a whole number with thousands separators. Otherwise one decimal
            // place is kept, so 125 divided by 10 shows as 12.5.
            string v = divide == 1 ? Math.Abs(diff).ToString("N0") : (Math.Abs(diff) / divide).ToString("0.#");
            return "<color=" + (diff > 0 ? Palette.Good("#7CFF8C") : Palette.Bad("#FF6A6A")) + ">(" + (diff > 0 ? "+" : "−") + v + unit + ")</color>";
        }

        // ---------------- item picker ----------------
        private void DrawItemPicker(float w, float h)
        {
            // -1 means the picker is closed.
            if (_pickSlot < 0) return;
            // The slot index stored by `DrawDreamSlots` is cast back to the slot enum to filter
            // the catalogue.
            var slot = (ItemSlot)_pickSlot;
            NeonGui.Fill(new Rect(0, 0, w, h), new Color(0, 0, 0, 0.6f));
            // An 840 px panel, centred horizontally, drawn over a dimmed full-screen backdrop.
            var r = new Rect(w / 2 - 420, 70, 840, h - 100);
            NeonGui.Fill(r, new Color(0.05f, 0.05f, 0.13f, 0.99f));
            NeonGui.Frame(r, UiKit.Highlight, 2f);
            TextFit.Label(new Rect(r.x + 16, r.y + 8, r.width - 200, 28), "<b>" + T("planner.pick", T("slot." + slot)) + "</b>", NeonGui.Label);
            // Back closes the picker and leaves the slot unchanged. The early return skips the
            // rest of the drawing for this frame.
            if (NavGui.Button(new Rect(r.xMax - 130, r.y + 8, 114, 30), T("menu.back"), SmallButton)) { _pickSlot = -1; return; }
            float y = r.y + 44f;
            for (int level = 1; level <= 8; level++)
                if (NeonGui.Choice(new Rect(r.x + 16 + (level - 1) * 66, y, 62, 28), "<color=" + StatFormat.LevelColor(level) + ">" + ItemLevels.Roman[level] + "</color>", _pickLevel == level)) { _pickLevel = level; _pickScroll = Vector2.zero; }
            // -1 means no kind filter; 0 and 2 are cast to `ItemKind` for both the filter and the
            // button label.
            var kinds = new[] { -1, 0, 2 };
            for (int i = 0; i < kinds.Length; i++)
                if (NeonGui.Choice(new Rect(r.x + 560 + i * 66, y, 62, 28), T(kinds[i] < 0 ? "shop.kind.all" : "shop.kind." + (ItemKind)kinds[i]), _pickKind == kinds[i])) _pickKind = kinds[i];
            y += 38f;
            var items = ItemCatalog.Items.Where(i => i.Slot == slot && i.Level == _pickLevel && (_pickKind < 0 || (int)i.Kind == _pickKind))
                .OrderBy(i => i.Kind).ThenBy(i => i.Primary).ThenBy(i => i.Stream).ToList();
            // Remove clears the planned slot and closes the picker.
            if (NavGui.Button(new Rect(r.x + 16, y, 200, 26), T("planner.remove"), SmallButton)) { _dream.Items[_pickSlot] = null; _pickSlot = -1; return; }
            y += 32f;
            var list = new Rect(r.x + 8, y, r.width - 16, r.yMax - y - 8);
            _pickScroll = UiKit.BeginScroll(list, _pickScroll, new Rect(0, 0, list.width - GroupGap, items.Count * 44f));
            // Only the visible rows are drawn, each 44 px tall. A scroll of 440 starts at row 10,
            // and a 300 px list draws 6 + 2 rows, capped at the item count.
            int first = Mathf.Max(0, (int)(_pickScroll.y / 44f));
            int last = Mathf.Min(items.Count, first + (int)(list.height / 44f) + 2);
            for (int i = first; i < last; i++)
            {
                var item = items[i];
                var row = new Rect(0, i * 44f, list.width - GroupGap, 41);
                // Highlights the item currently planned for this slot.
                bool current = _dream.Items[_pickSlot] == item.Id;
                if (UiNav.Hover(row)) ItemTooltip.Request(item, null, _profile, _profile.Current);
                bool owned = _profile.Inventory.Exists(x => x.DefinitionId == item.Id);
                NeonGui.Fill(row, current ? new Color(1f, 0.69f, 0.36f, 0.2f) : new Color(1f, 1f, 1f, i % 2 == 0 ? 0.03f : 0.06f));
                string primary = item.Primary == PrimaryStat.Universal ? "" : " · " + T("stat." + item.Primary);
                ItemIcon.DrawSlot(new Rect(row.x + 4, row.y + 3, 36, 36), item.Slot, false, item.Level);
                var cell = row;
                row = new Rect(row.x + 40, row.y, row.width - 40, row.height);
                TextFit.Label(new Rect(row.x + 8, row.y + 2, row.width - 220, 20), StatFormat.ItemName(item) + "<size=12><color=#AAB>" + primary + "</color></size>", NeonGui.Label);
                TextFit.Label(new Rect(row.x + 8, row.y + 22, row.width - 220, 18), string.Join(", ", item.Properties.Select(p => T("stat." + p))), new GUIStyle(NeonGui.Small) { fontSize = 11, clipping = TextClipping.Clip });
                TextFit.Label(new Rect(row.xMax - 210, row.y, 200, row.height), owned ? "<color=" + Palette.Good("#7CFF8C") + ">✔ " + T("planner.owned") + "</color>" : ShortNumber(Economy.CreditPrice(item)) + " Cr · " + Economy.TokenPrice(item) + " tok", new GUIStyle(NeonGui.Small) { alignment = TextAnchor.MiddleRight });
                // Selecting an item closes the picker; the loop stops there, since _pickSlot is
                // now -1 and must not be used as an index.
                if (NavGui.Button(cell, GUIContent.none, GUIStyle.none)) { _dream.Items[_pickSlot] = item.Id; _pickSlot = -1; break; }
            }
            // Still reached after the `break` above, so every `BeginScroll` is matched by an end.
            GUI.EndScrollView();
        }

        // ---------------- player card ----------------
        public bool PlayerCardOpen { get { return _cardId != null; } }
        public void OpenPlayerCard(string playerId, string name)
        {
            // An empty or null id opens nothing.
            if (string.IsNullOrEmpty(playerId)) return;
            GameAudio.Play("klik", 0.5f);
            // Clears the previous card's data and error, so nothing stale shows while the fetch
            // runs.
            _cardId = playerId; _cardName = name; _card = null; _cardError = null;
            // The callback is dropped if the card was closed or another player's card opened
            // before the reply arrived.
            GameServer.FetchPlayerCard(_profile, playerId, (c, e) => { if (_cardId != playerId) return; _card = c; _cardError = e; });
        }
        /// <summary>
        /// Only the id is cleared. A late reply then fails the id check in `OpenPlayerCard` and is
        /// ignored.
        /// </summary>
        private void ClosePlayerCard() { _cardId = null; }

        /// <summary>
        /// When `on` is true, a fixed sample card is installed directly with no server fetch;
        /// otherwise the card is closed and the sample data cleared.
        /// </summary>
        internal void ShotsPlayerCard(bool on)
        {
            _cardId = on ? "shots" : null;
            _cardName = "Tess";
            _cardError = null;
            _card = on
                ? new GameServer.PlayerCard
                {
                    playerId = "shots", name = "Tess", clanName = "Iron Dukes", clanTag = "IRON", status = "online",
                    pilotNumber = 42, pve = 1500, pvp = 2600, ranked = 3300,
                    pveMatches = 80, pvpMatches = 40, rankedMatches = 60, matches = 180, wins = 101,
                }
                : null;
        }
    }
}
