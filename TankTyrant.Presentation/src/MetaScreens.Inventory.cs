/*
 * Draws the garage inventory list, the modal for choosing a kit for a socket and the modal for
 * paying for an item upgrade, and adds hooks that switch garage tabs and views. The draw methods
 * read `_profile` every frame. Most clicks only record a pending choice in a field such as
 * `_slotAsk`, `_confirmSell`, `_kitPick`/`_gemSocket`, `_destroyKit`, `_specialtyChoice` or
 * `_upgradePick`. Equip, unequip and socket actions run at once through `ProgressOps.Run` and are
 * followed by `Changed()`. `ShotsGarage` changes the profile by step name, and its "worn" step
 * saves `EasyMode` into `_shotsEasyWas` so that "done" can restore it.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using TankTyrant.Meta;
using UnityEngine;
namespace TankTyrant.Presentation.Game
{
    public sealed partial class MetaScreens
    {
        /// <summary>
        /// Draws a header with a slot count and a buy-slot button, then a scrolling list with one
        /// row per item. Rows are sorted by slot, then by level from highest to lowest. Items whose
        /// definition cannot be found in the catalog are left out, so the row count can be lower
        /// than the count shown in the header.
        /// </summary>
        void DrawInventory(Rect area, OwnedTank tank)
        {
            Panel(area, T("garage.inventory", _profile.Inventory.Count, _profile.InventorySlots));
            var price = Tyrium.NextInventorySlotPrice(_profile);
            float countW = TextFit.Width(T("garage.inventory", _profile.Inventory.Count, _profile.InventorySlots),
                UiKit.TextStyle(20, TextAnchor.MiddleCenter));
            float buyW = TyriumButton(13).CalcSize(new GUIContent(T("tyrium.inventory", price))).x + 28f;
            // When space is tight the buy label shrinks to the short "+1 (price ◆)" form. That
            // happens if the area is under 560 wide, or if the count text plus the full button
            // plus a 70 margin is too wide. Example: width 600, countW 250, buyW 300 gives 620,
            // which is over 600, so the short form is used.
            string buyText = "<color=#D2BFFF>" + (area.width < 560f || countW + buyW + 70f > area.width
                ? $"+1 ({price} ◆)" : T("tyrium.inventory", price)) + "</color>";
            // The width is measured with the color tags stripped so that markup does not count as
            // visible text. It is then capped at 45% of the area width.
            float barW = Mathf.Min(area.width * 0.45f, TyriumButton(13).CalcSize(new GUIContent(Regex.Replace(buyText, "<.*?>", ""))).x + 28f);
            // A click only stores "inventory" in `_slotAsk`; no purchase is made here.
            if (NavGui.Button(new Rect(area.xMax - 26f - barW, area.y + 7f, barW, 26f), buyText, TyriumButton(13)))
                _slotAsk = "inventory";
            float top = area.y + 4f;
            var visible = _profile.Inventory
                .Select(i => (Item: i, Def: ItemCatalog.Item(i.DefinitionId)))
                .Where(x => x.Def != null).OrderBy(x => x.Def.Slot).ThenByDescending(x => x.Def.Level).ToList();
            // The list begins 66 below the top, leaving room for the buy button and the column
            // header drawn at top + 42.
            var listRect = new Rect(area.x + 6f, top + 66f, area.width - 12f, area.yMax - top - 72f);
            float listW = listRect.width - GroupGap;
            var hdr = new GUIStyle(NeonGui.Small) { fontSize = 11 };
            float hdrY = top + 42f;
            // The header normally leaves 188 for the button columns. If that would leave less than
            // 120, the header takes almost the full list width instead.
            TextFit.Fit(new Rect(listRect.x + 8f, hdrY, listW - 188f < 120f ? listW - 8f : listW - 188f, 20f),
                T("garage.col_module"), new GUIStyle(hdr) { wordWrap = false });
            if (visible.Count == 0)
                TextFit.Label(new Rect(listRect.x, listRect.y + 20, listRect.width, 30),
                    T("garage.inventory_empty"), NeonGui.Centered(NeonGui.Small));
            // Stacked layout starts when the name column would be under 170 after removing the
            // icon (46), the buttons (188), the specialty column (112) and two gaps of 12.
            // Example: listW 500 leaves 130, so rows stack and grow to 82 high, with the badges
            // and buttons on a second line.
            bool stack = listW - 46 - 188 - 12 - 112 - 12 < 170f;
            float rowH = stack ? 82f : SlotRowH;
            // The content height is the row count times the row height, so the scroll range
            // matches the rows exactly. It is paired with the `GUI.EndScrollView` after the loop.
            _inventoryScroll = UiKit.BeginScroll(listRect, _inventoryScroll,
                new Rect(0, 0, listW, visible.Count * rowH));
            for (int n = 0; n < visible.Count; n++)
            {
                var item = visible[n].Item; var def = visible[n].Def;
                var row = new Rect(0, n * rowH, listW, rowH - 4);
                // onThis means the item is equipped on the tank passed in. onAvatar is checked
                // only when onThis is false, and reports whether `Economy.IsEquipped` finds the
                // item equipped for the profile.
                bool onThis = System.Array.IndexOf(tank.Equipped, item.Uid) >= 0;
                bool onAvatar = !onThis && Economy.IsEquipped(_profile, item.Uid);
                // Items equipped on this tank get an orange tint. Other rows alternate between
                // 0.03 and 0.06 white to form stripes.
                UiKit.Round(row, onThis ? new Color(1f, 0.69f, 0.36f, 0.12f) : new Color(1, 1, 1, n % 2 == 0 ? 0.03f : 0.06f));
                var slotRect = new Rect(row.x + 4, row.y + 3, 40, 40);
                ItemIcon.DrawSlot(slotRect, def.Slot, false, def.Level);
                // Because && binds tighter than ||, the tooltip shows in two cases: `ShotsFind` is
                // set and `ShotsAt` matches the icon, or `UiNav` hovers the icon. The "#row-kits"
                // tag is passed only when the item has at least one non-empty gem id.
                if (HoverText.ShotsFind != null
                    && HoverText.ShotsAt(slotRect, item.Gems.Any(g => !string.IsNullOrEmpty(g)) ? "#row-kits" : null)
                    || UiNav.Hover(slotRect)) ItemTooltip.Request(def, item, _profile, tank);
                // The rest of the row is shifted 46 to the right, past the 40-wide icon and its
                // margin.
                row = new Rect(row.x + 46, row.y, row.width - 46, row.height);
                float specW = 112;
                // In the stacked layout the name gets the full width minus the icon and 16.
                // Otherwise it also gives up the button block, the 112 specialty column and two
                // gaps of 12.
                float nameW = stack ? listW - 46 - 16f : listW - 46 - 188 - 12 - specW - 12;
                float lineY = stack ? row.y + 44f : row.y;
                float lineH = stack ? 36f : row.height;
                var nameRect = new Rect(row.x + 8, row.y + 2, nameW, 22);
                // Level 1 and below show in plain gray; higher levels take their color from
                // `StatFormat.LevelColor`.
                string nameColor = def.Level <= 1 ? "#C8C8C8" : StatFormat.LevelColor(def.Level);
                string name = (onThis ? "● " : "") + "<color=" + nameColor + ">" + StatFormat.Name(def) + "</color>";
                var nameStyle = new GUIStyle(NeonGui.Label)
                {
                    fontSize = 16, wordWrap = false, clipping = TextClipping.Clip,
                    alignment = TextAnchor.MiddleLeft, richText = true
                };
                // Lowers the font one point at a time until the name fits `nameW`, stopping at 11.
                // A name that still does not fit is clipped by the style.
                while (nameStyle.fontSize > 11 && nameStyle.CalcSize(new GUIContent(name)).x > nameW)
                    nameStyle.fontSize--;
                TextFit.Label(nameRect, name, nameStyle);
                var subStyle = new GUIStyle(NeonGui.Small)
                {
                    fontSize = 12, wordWrap = false, clipping = TextClipping.Clip,
                    alignment = TextAnchor.MiddleLeft, richText = true
                };
                string specialty = SpecialtyText(def, item);
                string styleText = StatFormat.StyleText(def) + (string.IsNullOrEmpty(specialty) ? "" : " · " + specialty);
                TextFit.Label(new Rect(row.x + 8, row.y + 24, nameW, 20), styleText, subStyle);
                // One hover zone, 42 high, covers both the name line and the style line below it.
                HoverText.Request(new Rect(row.x + 8, row.y + 2, nameW, 42),
                    StatFormat.Name(def) + " · " + StatFormat.StyleText(def));
                // In the stacked layout the badges start at the row's left edge. Otherwise they
                // start after the name column plus a 12 gap.
                float specX = stack ? row.x + 8 : row.x + 8 + nameW + 12;
                var specRect = new Rect(specX, lineY + (lineH - 22f) / 2f, 22, 22);
                PrimaryStat primary = def.PrimaryWith(item);
                Color orange = SpecialtyOrange;
                // The specialty badge has three cases. A primary stat draws a filled orange badge
                // showing the first character of the localized stat name. No primary but
                // `TakesSpecialty` draws an empty outlined badge with a plus that opens the
                // specialty choice. Otherwise nothing is drawn.
                if (primary != PrimaryStat.Universal)
                {
                    UiKit.Round(specRect, new Color(orange.r, orange.g, orange.b, 0.85f));
                    UiKit.Text(specRect, T("stat." + primary).Substring(0, 1), 13, TextAnchor.MiddleCenter,
                        Color.black, 0f, UiKit.Heading);
                    HoverText.Request(specRect, T("tip.specialty", T("stat." + primary)) + "\n"
                        + HoverText.Describe(BaseValues.StatOf(primary)));
                }
                else if (def.TakesSpecialty)
                {
                    UiKit.Round(specRect, new Color(0, 0, 0, 0.35f));
                    UiKit.Edge(specRect, new Color(orange.r, orange.g, orange.b, 0.7f), false, false);
                    Vector2 c = specRect.center;
                    NeonGui.Fill(new Rect(Mathf.Round(c.x - 5), Mathf.Round(c.y - 1), 10, 2), orange);
                    NeonGui.Fill(new Rect(Mathf.Round(c.x - 1), Mathf.Round(c.y - 5), 2, 10), orange);
                    bool locked = Onboarding.IsLocked(_profile, "styles");
                    HoverText.Request(specRect, locked
                        ? OnboardingUi.LockedText(_profile, "styles")
                        : T("garage.specialty_add", ShortNumber(100000L)));
                    // The button is evaluated before the lock test, so a click on a locked badge
                    // is still taken but does nothing.
                    if (NavGui.Button(specRect, GUIContent.none, GUIStyle.none) && !locked)
                    {
                        _specialtyChoice = item.Uid;
                        // -1 clears any earlier selection before the specialty choice for this
                        // item opens.
                        _specialtyChosen = -1;
                    }
                }
                // The column advances 34 whether or not a badge was drawn, so gem sockets line up
                // on every row. Sockets are then 28 apart; with specX 300 they sit at 334, 362 and
                // 390.
                specX += 34f;
                for (int s = 0; s < item.Gems.Length; s++)
                {
                    var gemRect = new Rect(specX + s * 28f, lineY + (lineH - 22f) / 2f, 22, 22);
                    var gem = ItemCatalog.Gem(item.Gems[s]);
                    Color kitColor = KitColor(gem);
                    UiKit.Round(gemRect, gem != null ? new Color(kitColor.r, kitColor.g, kitColor.b, 0.85f) : new Color(0, 0, 0, 0.35f));
                    UiKit.Edge(gemRect, gem != null ? kitColor : new Color(1, 1, 1, 0.3f), gem != null, false);
                    if (gem == null)
                    {
                        var plus = new Color(1, 1, 1, 0.55f);
                        Vector2 c = gemRect.center;
                        NeonGui.Fill(new Rect(Mathf.Round(c.x - 5), Mathf.Round(c.y - 1), 10, 2), plus);
                        NeonGui.Fill(new Rect(Mathf.Round(c.x - 1), Mathf.Round(c.y - 5), 2, 10), plus);
                    }
                    // A filled socket's tooltip adds the kit-destroy hint. Special kits show only
                    // the stat name. Normal kits show the value scaled to this item's level plus
                    // the current kit share divided by 10 with no decimals, so 250 shows as 25. An
                    // empty socket shows the socket hint instead.
                    HoverText.Request(gemRect, gem != null
                        ? (gem.Special
                            ? T("tip.kit_in", T("stat." + gem.Stat))
                            : T("tip.kit_in", StatFormat.KitLine(gem.Stat, ItemLevels.KitStatHundredths(gem, def.Level)))
                              + "\n" + T("tip.kit_share", (KitShareNow(tank) / 10f).ToString("0")))
                          + "\n" + T("garage.kit_destroy_tip")
                        : T("garage.socket_gem"));
                    // A right-click on a filled socket, while the GUI is enabled, queues that
                    // socket for destruction as (uid, socket index). `Use()` then consumes the
                    // event so later controls this frame do not react to it.
                    if (gem != null && Event.current.type == EventType.MouseDown && Event.current.button == 1
                        && gemRect.Contains(Event.current.mousePosition) && GUI.enabled)
                    {
                        _destroyKit = (item.Uid, s);
                        Event.current.Use();
                    }
                    // A left click opens `DrawKitPicker` for this socket by setting the item uid
                    // and socket index it reads.
                    if (NavGui.Button(gemRect, GUIContent.none, GUIStyle.none))
                    {
                        _kitPick = item.Uid;
                        _gemSocket = s;
                    }
                }
                // Buttons are laid out from right to left: sell is 76 wide, ending 4 before the
                // row edge, and equip is 92 wide, 96 further left.
                float buttonX = row.xMax - 4f;
                buttonX -= 80f;
                bool wasEnabled = GUI.enabled;
                // Selling is disabled while the item is equipped. The previous `GUI.enabled` is
                // kept and restored, so a surrounding disabled state still applies.
                GUI.enabled = wasEnabled && !onThis && !onAvatar;
                float buttonY = lineY + (lineH - 28f) / 2f;
                // Selling only records the uid in `_confirmSell` for confirmation.
                if (NavGui.Button(new Rect(buttonX, buttonY, 76, 28), T("garage.sell"), SmallButton))
                    _confirmSell = item.Uid;
                if (onThis || onAvatar)
                    HoverText.Request(new Rect(buttonX, buttonY, 76, 28), T("garage.sell_equipped"));
                GUI.enabled = wasEnabled;
                buttonX -= 96f;
                // This tank's index in the profile is looked up on each click. Unequipping works
                // by slot, and equipping works by item uid. The onboarding step is reported only
                // when the equip op returns true, but `Changed()` runs after either action.
                if (NavGui.Button(new Rect(buttonX, buttonY, 92, 28), T(onThis ? "garage.unequip" : "garage.equip"), NeonGui.Button))
                {
                    if (onThis)
                        ProgressOps.Run(_profile, ProgressOps.UnequipOp(_profile.Tanks.IndexOf(tank), def.Slot));
                    else if (ProgressOps.Run(_profile, ProgressOps.EquipOp(_profile.Tanks.IndexOf(tank), item.Uid)))
                        OnboardingUi.Report(_profile, "equip_module");
                    Changed();
                }
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Modal that puts a kit from the profile's gem inventory into socket `_gemSocket` of item
        /// `_kitPick`. It closes itself by clearing `_kitPick` if the item no longer resolves, has
        /// no definition, or no longer has that socket; for example, socket 2 on an item with only
        /// 2 gems.
        /// </summary>
        void DrawKitPicker(float w, float h)
        {
            var item = _kitPick != 0L ? _profile.Find(_kitPick) : null;
            var def = item != null ? ItemCatalog.Item(item.DefinitionId) : null;
            if (def == null || _gemSocket >= item.Gems.Length)
            {
                _kitPick = 0L;
                return;
            }
            NeonGui.Fill(new Rect(0, 0, w, h), new Color(0, 0, 0, 0.6f));
            var box = new Rect(w / 2 - 330, h / 2 - 170, 660, 340);
            UiKit.Window(box, Palette.Gold);
            TextFit.Label(new Rect(box.x + 20, box.y + 14, box.width - 40, 26), "<b>" + StatFormat.ItemName(def) + "</b>",
                new GUIStyle(NeonGui.Label) { fontSize = 17 });
            // Lists each kit id once. Special kits are offered only for a SpecialModule item, and
            // they are listed first, then sorted by stat. The list is capped at 16 to fill the 4×4
            // grid.
            var kits = _profile.GemInventory.Select(id => ItemCatalog.Gem(id))
                .Where(g => g != null && (!g.Special || def.Slot == ItemSlot.SpecialModule))
                .Distinct().OrderByDescending(g => g.Special).ThenBy(g => g.Stat).Take(16).ToList();
            if (kits.Count == 0)
                TextFit.Label(new Rect(box.x + 20, box.y + 60, box.width - 40, 60), T("garage.no_kits"),
                    new GUIStyle(NeonGui.Small) { wordWrap = true });
            for (int n = 0; n < kits.Count; n++)
            {
                var gem = kits[n];
                // Four columns 155 apart and rows 52 apart. Example: n = 5 gives column 1 and row
                // 1, which is x + 175 and y + 106 from the box.
                var cell = new Rect(box.x + 20 + n % 4 * 155, box.y + 54 + n / 4 * 52, 148, 46);
                // pick is what `HoldConfirm.Gate` returns for this cell's button, keyed by the kit
                // id.
                bool pick = HoldConfirm.Gate(cell, "kit." + gem.Id,
                    () => NavGui.Button(cell, GUIContent.none, NeonGui.Button), HoldConfirm.ConfirmHint);
                // The list above was made distinct, so duplicates are counted again here from the
                // raw gem inventory.
                int count = _profile.GemInventory.Count(id => id == gem.Id);
                TextFit.Label(new Rect(cell.x + 10, cell.y + 3, cell.width - 14, 20),
                    $"{T("stat." + gem.Stat)} <color=#A8AEC2>×{count}</color>",
                    new GUIStyle(NeonGui.Small) { fontSize = 12, wordWrap = false, clipping = TextClipping.Clip });
                string value = gem.Special
                    ? T("kit.special_hint." + gem.Stat)
                    : StatFormat.KitValue(gem.Stat, ItemLevels.KitStatHundredths(gem, def.Level));
                TextFit.Label(new Rect(cell.x + 10, cell.y + 22, cell.width - 14, 20),
                    "<color=" + Palette.Good("#7CFF8C") + ">" + value + "</color>",
                    new GUIStyle(NeonGui.Small) { fontSize = 11, wordWrap = false, clipping = TextClipping.Clip });
                HoverText.Request(cell, HoverText.Describe(gem.Stat));
                if (pick)
                {
                    // Sockets the kit and clears `_kitPick`, which closes the picker from the next
                    // frame. The remaining cells are still drawn this frame.
                    ProgressOps.Run(_profile, ProgressOps.SocketOp(item.Uid, _gemSocket, gem.Id));
                    _kitPick = 0L;
                    Changed();
                }
            }
            if (NavGui.Button(new Rect(box.center.x - 110, box.yMax - 50, 220, 36), T("menu.back"), NeonGui.Button))
                _kitPick = 0L;
            // Draws the tooltips requested inside the modal so they appear on top of it.
            HoverText.DrawPending(w, h);
        }

        /// <summary>
        /// Modal offering to upgrade item `_upgradePick` to its next level, paid either in tokens
        /// of that level or in credits. It closes itself when the item, its definition or a next
        /// level is missing.
        /// </summary>
        void DrawUpgradeChoice(float w, float h)
        {
            var item = _upgradePick != 0L ? _profile.Find(_upgradePick) : null;
            var def = item != null ? ItemCatalog.Item(item.DefinitionId) : null;
            var next = def != null ? Economy.NextLevel(def) : null;
            if (next == null)
            {
                _upgradePick = 0L;
                return;
            }
            NeonGui.Fill(new Rect(0, 0, w, h), new Color(0, 0, 0, 0.6f));
            var box = new Rect(w / 2 - 280, h / 2 - 100, 560, 200);
            UiKit.Window(box, Palette.Gold);
            TextFit.Label(new Rect(box.x + 20, box.y + 16, box.width - 40, 60), T("garage.upgrade_item", StatFormat.ItemName(next)),
                new GUIStyle(NeonGui.Label) { wordWrap = true, fontSize = 17 });
            int tokens = Economy.UpgradeTokenPrice(next);
            long credits = Economy.UpgradeCreditPrice(next);
            // The token balance is indexed by the next level, so only tokens of that tier count
            // toward this price.
            GUI.enabled = _profile.Tokens[next.Level] >= tokens;
            if (HoldConfirm.Button(new Rect(box.x + 20, box.y + 90, 250, 38),
                    T("shop.price_tokens", tokens, T(ItemLevels.NameKeys[next.Level])), NeonGui.Button, null))
            {
                // The pick is cleared before `RequestUpgrade` runs. The bool passed to it is true
                // for the token payment and false for the credit payment.
                _upgradePick = 0L;
                RequestUpgrade(item, true);
            }
            GUI.enabled = _profile.Credits >= credits;
            if (HoldConfirm.Button(new Rect(box.xMax - 270, box.y + 90, 250, 38),
                    T("shop.price_credits", credits.ToString("N0")), NeonGui.Button, null))
            {
                _upgradePick = 0L;
                RequestUpgrade(item, false);
            }
            GUI.enabled = true;
            if (NavGui.Button(new Rect(box.center.x - 110, box.yMax - 50, 220, 36), T("menu.back"), NeonGui.Button))
                _upgradePick = 0L;
        }

        /// <summary>
        /// Sets a y offset far beyond any list height to move the sets view to its end.
        /// </summary>
        public void ScrollSetsToEnd() => _setsScroll = new Vector2(0, 100000f);

        /// <summary>
        /// The tree tab and the classes tab are set so that only one is open at a time.
        /// </summary>
        public void ShowTreeTab()
        {
            _treeTab = true;
            _classesTab = false;
        }

        public bool TreeTabOpen => _treeTab;

        public void ShowAvatarSets()
        {
            // Tab 9 is the value that `ViewingAvatarSets` tests. The first-time tyrium, wish and
            // wardrobe views are cleared so they do not cover it.
            _tab = 9;
            _noobTyriumTab = false;
            _noobWishView = _noobWardrobeView = false;
        }

        public bool ViewingAvatarSets => _tab == 9;

        public void EnterGarage()
        {
            _treeTab = false;
            _classesTab = false;
        }

        /// <summary>
        /// Puts the garage into the state a step name asks for. Any step containing "tree" opens
        /// the tree tab, while the classes tab opens only for the exact name "classes". Unknown
        /// steps just close windows and reset these flags.
        /// </summary>
        public void ShotsGarage(string step)
        {
            CloseWindows();
            _treeTab = step.Contains("tree");
            _classesTab = step == "classes";
            _treeCell = null;
            var tank = _profile.Current;
            switch (step)
            {
                case "worn":
                    _shotsEasyWas = _profile.EasyMode;
                    _profile.EasyMode = false;
                    // Iterates a copy of the inventory so the loop does not enumerate the live
                    // list while `Economy.Equip` runs on the current tank.
                    foreach (var item in _profile.Inventory.ToList())
                        Economy.Equip(_profile, tank, item.Uid);
                    break;
                case "upgrade":
                    // Opens the upgrade modal for the first equipped item that has a next level,
                    // then returns. Empty slots (uid 0) are skipped.
                    foreach (long uid in tank.Equipped)
                    {
                        var item = uid != 0L ? _profile.Find(uid) : null;
                        var def = item != null ? ItemCatalog.Item(item.DefinitionId) : null;
                        if (def != null && Economy.NextLevel(def) != null)
                        {
                            _upgradePick = uid;
                            return;
                        }
                    }
                    break;
                case "tree_pick":
                    foreach (string specialty in Economy.Classes)
                    {
                        // Picks the first class with a tree action at the tank's level or the
                        // level above. The current level is preferred when both exist.
                        if (TreeAction(tank, specialty, tank.Level).Item1 != null
                            || TreeAction(tank, specialty, tank.Level + 1).Item1 != null)
                        {
                            _treeCell = (specialty, TreeAction(tank, specialty, tank.Level).Item1 != null ? tank.Level : tank.Level + 1);
                            return;
                        }
                    }
                    break;
                case "recruit_tree":
                {
                    int recruit = _profile.Tanks.FindIndex(t => Economy.IsRecruit(t));
                    if (recruit >= 0) _profile.SelectedTank = recruit;
                    // Selects the first recruit tank when one exists, and always points the tree
                    // cell at the first class at level 2.
                    _treeCell = (Economy.Classes[0], 2);
                    break;
                }
                case "easy":
                    _profile.EasyMode = true;
                    break;
                case "empty":
                    _profile.EasyMode = false;
                    // Selects the first non-recruit tank. `FindIndex` returns -1 when there is
                    // none, and `Max` turns that into 0. Every slot of the selected tank is then
                    // unequipped.
                    _profile.SelectedTank = Mathf.Max(0, _profile.Tanks.FindIndex(t => !Economy.IsRecruit(t)));
                    foreach (ItemSlot slot in Enum.GetValues(typeof(ItemSlot)))
                        Economy.Unequip(_profile.Current, slot);
                    break;
                case "done":
                    // Restores the `EasyMode` that "worn" saved. If "worn" never ran,
                    // `_shotsEasyWas` holds whatever value the field already had.
                    _profile.EasyMode = _shotsEasyWas;
                    _treeTab = false;
                    break;
            }
        }

        public void ShowAvatarSlot(string slot) => _avatarSlot = slot;

        public void ShowLookKind(int kind) => _lookKind = kind;

        public void ShowFxKind(int kind, string id)
        {
            _lookKind = 5;
            _fxKind = kind;
            _fxScrollTo = id;
            // The category becomes -1 if "look.effects" is not in `MiscKinds`.
            _noobCategory = Array.IndexOf(MiscKinds, "look.effects");
        }

        public void EnterShop()
        {
            // Opens tab 3 and starts again from page 0.
            _tab = 3;
            _page = 0;
        }

        /// <summary>
        /// Averages the levels of the current tank's equipped items, rounds the result and clamps
        /// it to 1–8. It returns 1 when nothing is equipped. Example: levels 3, 4 and 4 average
        /// 3.67, which rounds to 4.
        /// </summary>
        int DefaultShopTier()
        {
            var levels = _profile.Current.Equipped
                .Select(uid => ItemCatalog.Item(_profile.Find(uid)?.DefinitionId))
                .Where(i => i != null).Select(i => i.Level).ToList();
            if (levels.Count == 0) return 1;
            return Mathf.Clamp(Mathf.RoundToInt((float)levels.Average()), 1, 8);
        }

        /// <summary>
        /// Reads and writes `_tab` directly with no range check; it is the same field that
        /// `ShowAvatarSets` and `EnterShop` set.
        /// </summary>
        public int ShopTab
        {
            get => _tab;
            set => _tab = value;
        }
    }
}
