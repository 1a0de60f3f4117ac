/*
 * Draws the modal popups and rows that sit over the garage and settings screens: the
 * casual-to-gamer style switch, the slot purchase ask, the kit destroy confirm, the two-step
 * specialty choice, the pilot name row and the chibi look pickers. It also holds the text helpers
 * for item levels and kits, transfer import and flag loading. Each popup is opened by setting its
 * own field (_toGamer, _slotAsk, _destroyKit, _specialtyChoice), is drawn on every immediate-mode
 * GUI pass while that field is set, and closes by resetting it. Profile changes go through
 * ProgressOps.Run, Tyrium, GameServer or direct avatar edits, each followed by Changed().
 */
using System;
using System.Linq;
using UnityEngine;
using TankTyrant.Meta;
using TankTyrant.Sim;

namespace TankTyrant.Presentation.Game
{
    /// <summary>Shop, inventory/sell and garage screens (procedural icons,
    /// neon UI) plus the popup windows used by the garage chip slots.</summary>
    public sealed partial class MetaScreens
    {
        /// <summary>
        /// Built on first read and kept in _createTitle, so every later read returns the same style
        /// instance instead of allocating a new one per GUI pass.
        /// </summary>
        static GUIStyle CreateTitleStyle
        {
            get
            {
                var style = _createTitle;
                if (style == null)
                {
                    style = new GUIStyle(NeonGui.Center) { fontSize = 36,
                        fontStyle = FontStyle.Bold, wordWrap = false };
                    _createTitle = style;
                }
                return style;
            }
        }

        /// <summary>
        /// The casual-to-gamer switch that settings opens: a style for every slot whose casual tier
        /// is above the gear the tank wears, then the switch, which builds that gear and leaves the
        /// casual track.
        /// </summary>
        void DrawToGamer(float w, float h)
        {
            // The popup draws nothing while _toGamer is unset, so it costs nothing until settings
            // turns it on.
            if (!_toGamer) return;
            var tank = _profile.Current;
            // needs holds one (slot, tier) pair per slot that must be rebuilt; it drives both the
            // rows and the confirm check below.
            var needs = Economy.GamerNeeds(_profile, tank);
            NeonGui.Fill(new Rect(0, 0, w, h), new Color(0.03f, 0.02f, 0.05f, 0.70f));
            var r = new Rect(w / 2 - 430f, 70f, 860f, h - 140f);
            var inner = UiKit.Panel(r, T("settings.style_switch", T("create.gamer")));
            // The × button and Escape both close the popup and return before any row is drawn, so
            // no half-drawn frame handles clicks.
            if (UiKit.Button(new Rect(r.xMax - 50f, r.y + 12f, 38f, 34f), "×", UiKit.Kind.Plate, null, 18, false)
                || Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
            { _toGamer = false; return; }
            // Rows share the inner height minus 60 px kept for the confirm button, capped at 32
            // px; Max(1, …) keeps an empty list from dividing by zero. Example: 440 px spare over
            // 20 needs gives 22 px rows.
            float rowH = Mathf.Min(32f, (inner.height - 60f) / Mathf.Max(1, needs.Count));
            float y = inner.y;
            foreach (var (slot, tier) in needs)
            {
                TextFit.OneLine(new Rect(inner.x, y, 180, rowH - 4), T("slot." + slot) + "  " + ItemLevels.Roman[tier], NeonGui.Small);
                // Only the styles the catalogue holds an item of this tier for are offered.
                var styles = ItemCatalog.Streams.Where(s => ItemCatalog.Item(ItemCatalog.StreamItemId(slot, s, tier)) != null).ToList();
                // Style buttons split the width left after the 190 px label column, up to 150 px
                // each; with no styles the width stays 0 and no buttons are drawn. Example: 820 px
                // inner width and 5 styles gives 630 / 5 = 126 px.
                float bw = styles.Count == 0 ? 0 : Mathf.Min(150f, (inner.width - 190) / styles.Count);
                // A style shows as picked when _gamerStyles already maps this slot to it; a click
                // overwrites the slot's earlier pick.
                for (int i = 0; i < styles.Count; i++)
                    if (NeonGui.Choice(new Rect(inner.x + 190 + i * bw, y, bw - 4, rowH - 4), T("stream." + styles[i]),
                            _gamerStyles.TryGetValue(slot, out var chosen) && chosen == styles[i]))
                        _gamerStyles[slot] = styles[i];
                y += rowH;
            }
            // Confirm is enabled only when every needed slot has a pick; with an empty needs list
            // All is true, so it is enabled right away.
            GUI.enabled = needs.All(n => _gamerStyles.ContainsKey(n.Slot));
            // ProgressOps.Run is evaluated only after a click because of the short-circuit, and
            // the popup closes only when the op reports success.
            if (UiKit.Button(new Rect(inner.xMax - 240, inner.yMax - 46, 240, 42), T("garage.confirm"), UiKit.Kind.Primary, null, 16)
                && ProgressOps.Run(_profile, ProgressOps.ToGamerOp(_profile.Tanks.IndexOf(tank), _gamerStyles)))
            {
                _toGamer = false;
                Changed();
            }
            // GUI.enabled is global IMGUI state, so it must be restored or everything drawn
            // afterwards would stay disabled.
            GUI.enabled = true;
        }

        void DrawSlotAsk(float w, float h)
        {
            if (_slotAsk == null) return;
            // Any _slotAsk value other than "tank" is treated as the inventory slot ask.
            bool tank = _slotAsk == "tank";
            long n = tank ? Tyrium.NextTankSlotPrice(_profile) : Tyrium.NextInventorySlotPrice(_profile);
            // A negative price means there is no further slot to buy, so the ask closes itself
            // instead of offering a purchase.
            if (n < 0) { _slotAsk = null; return; }
            NeonGui.Fill(new Rect(0, 0, w, h), new Color(0.03f, 0.02f, 0.05f, 0.70f));
            var r = new Rect(w / 2 - 290f, h / 2 - 130f, 580f, 260f);
            UiKit.Draw(r, "panel");
            UiKit.Text(new Rect(r.x + 20f, r.y + 16f, r.width - 80f, 34f),
                T(tank ? "slot.tank_title" : "slot.inventory_title"), 24,
                TextAnchor.MiddleCenter, UiKit.Gold, 1.5f);
            if (UiKit.Button(new Rect(r.xMax - 50f, r.y + 12f, 38f, 34f), "×", UiKit.Kind.Plate, null, 18, false)
                || Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
            { _slotAsk = null; return; }
            // The current slot count feeds the big "now → now + 1" line.
            int now = tank ? _profile.TankSlots : _profile.InventorySlots;
            // after is the price of the purchase after this one. For tanks it is the next entry of
            // the price table, or -1 past its end. For inventory it is this price plus 5, capped
            // at 100; e.g. 20 gives 25 and 98 gives 100.
            long after = tank
                ? (_profile.TankSlotsBought + 1 < Tyrium.TankSlotPrices.Length
                    ? Tyrium.TankSlotPrices[_profile.TankSlotsBought + 1] : -1)
                : Math.Min(100, n + 5);
            UiKit.Text(new Rect(r.x, r.y + 62f, r.width, 64f),
                $"{now}  →  {now + 1}", 52, TextAnchor.MiddleCenter,
                Color.white, 2f);
            UiKit.Text(new Rect(r.x, r.y + 124f, r.width, 22f),
                T(tank ? "slot.places_tank" : "slot.places_inventory"),
                16, TextAnchor.MiddleCenter, UiKit.Soft, 0f, UiKit.Body);
            // A positive next price is shown as a hint; otherwise the "last slot" text is shown.
            UiKit.Text(new Rect(r.x, r.y + 150f, r.width, 20f),
                after > 0 ? T("slot.next_short", after) : T("slot.last_short"),
                13, TextAnchor.MiddleCenter, UiKit.Muted, 0f, UiKit.Body);
            // The decline button only closes the ask and changes nothing.
            if (UiKit.Button(new Rect(r.x + 30f, r.yMax - 70f, 200f, 48f), T("noob.upgrade_no"),
                UiKit.Kind.Plate))
                _slotAsk = null;
            // 10 Tyrium = 100 000: the same hold-confirm as every other buy button.
            if (HoldConfirm.Button(new Rect(r.xMax - 260f, r.yMax - 70f, ShopSideW, 48f),
                T("noob.buy_set_tyrium", n.ToString("N0")).ToUpperInvariant()
                    .Replace("◆", "<color=#E6DAFF>◆</color>"),
                UiKit.Kind.Tyrium)
                && EnoughTyrium(n * 10000L))
            {
                // The buy call decides success; the sound and Changed() run only when it returns
                // true, but the ask closes either way.
                if (tank ? Tyrium.BuyTankSlot(_profile) : Tyrium.BuyInventorySlot(_profile))
                { GameAudio.Play("charm_rinkel", 0.6f); Changed(); }
                _slotAsk = null;
            }
        }

        void DrawDestroyKit(float w, float h)
        {
            if (_destroyKit == null) return;
            // The kit is looked up again every pass from uid and socket index, so the popup sees
            // the item's current state.
            var instance = _profile.Find(_destroyKit.Value.Uid);
            var item = instance == null ? null : ItemCatalog.Item(instance.DefinitionId);
            // kit ends up null when the item is gone, its definition is missing or the socket
            // index is past the gem array; the popup then closes itself.
            var kit = item == null || _destroyKit.Value.Slot >= instance.Gems.Length
                ? null : ItemCatalog.Gem(instance.Gems[_destroyKit.Value.Slot]);
            if (kit == null) { _destroyKit = null; return; }
            // From how the result is used here, 1 means confirmed, 0 means still open, and any
            // other value closes the dialog without acting.
            int d = ConfirmDialog(w, h, icon => KitBadge(icon, kit),
                T("garage.kit_destroy_confirm", "<b>"
                    + T("stat." + kit.Stat) + "</b>", StatFormat.ItemName(item)),
                T("garage.yes_plain"), true, null, HoldConfirm.ConfirmHint);
            // The destroy op's result is not checked; Changed() runs after any confirmed attempt.
            if (d == 1) { ProgressOps.Run(_profile, ProgressOps.DestroyKitOp(instance.Uid, _destroyKit.Value.Slot)); Changed(); }
            if (d != 0) _destroyKit = null;
        }

        void DrawSpecialtyChoice(float w, float h)
        {
            // _specialtyChoice holds the item uid, and 0 means the popup is closed.
            if (_specialtyChoice == 0) return;
            var instance = _profile.Find(_specialtyChoice);
            var item = instance == null ? null : ItemCatalog.Item(instance.DefinitionId);
            // Gone or no longer eligible while the dialog was open — don't show it.
            if (!Economy.CanTakeSpecialty(item, instance)) { _specialtyChoice = 0; return; }
            // A negative _specialtyChosen is the first step, the stat picker; a value of zero or
            // more is the chosen PrimaryStat cast to int and shows the confirm step instead.
            if (_specialtyChosen < 0)
            {
                NeonGui.Fill(new Rect(0, 0, w, h), new Color(0, 0, 0, 0.6f));
                var card = new Rect(w / 2f - 330f, h / 2f - 150f, 660f, 300f);
                UiKit.Window(card, SpecialtyOrange);
                ItemIcon.Draw(new Rect(card.x + 24f, card.y + 20f, 56f, 56f), item);
                TextFit.Label(new Rect(card.x + 96f, card.y + 20f, card.width - 120f, 56f),
                    "<b>" + StatFormat.ItemName(item) + "</b>\n<color=#AAB>"
                    + T("garage.specialty_pick",
                        ShortNumber(100000L)) + "</color>",
                    new GUIStyle(NeonGui.Label) { fontSize = 16, wordWrap = true });
                float gap = 12f;
                // Columns are sized for four cards: 660 − 48 padding − 3 × 12 gaps = 576, so 144
                // px each.
                float cardW = (card.width - 48f - gap * 3) / 4f;
                // The specialty costs 100 000 credits; when short, a warning is shown and card
                // clicks are ignored.
                bool weCanAfford = _profile.Credits >= 100000L;
                if (!weCanAfford)
                    TextFit.Label(new Rect(card.x + 24f, card.y + 212f, card.width - 48f, 20f),
                        $"<color=" + Palette.Bad("#FF6A6A") + ">"
                        + T("garage.specialty_short") + "</color>",
                        NeonGui.Centered(NeonGui.Small));
                for (int i = 0; i < ItemCatalog.Primaries.Length; i++)
                {
                    var stat = ItemCatalog.Primaries[i];
                    var slot = new Rect(card.x + 24 + i * (cardW + gap), card.y + 100f, cardW, 110f);
                    UiKit.Card(slot);
                    UiKit.Edge(slot, SpecialtyOrange, UiNav.Hover(slot));
                    UiKit.Text(new Rect(slot.x, slot.y + 14f, slot.width, 26f),
                        T("stat." + stat), 17, TextAnchor.MiddleCenter, SpecialtyOrange,
                        0f, UiKit.Body);
                    TextFit.Label(new Rect(slot.x + 8f, slot.y + 44f, slot.width - 16f, NavHeight),
                        "<color=#AAB>" + HoverText.Describe(BaseValues.StatOf(stat)) + "</color>",
                        new GUIStyle(NeonGui.Small)
                        {
                            fontSize = 11, wordWrap = true,
                            alignment = TextAnchor.UpperCenter,
                        });
                    // The button is evaluated before the afford check, so the card still handles
                    // the click; only the pick is withheld.
                    if (NavGui.Button(slot, GUIContent.none, GUIStyle.none) && weCanAfford)
                        _specialtyChosen = (int)stat;
                }
                // Back closes the whole popup rather than stepping back, since the picker is
                // already the first step.
                if (UiKit.Button(new Rect(card.center.x - 110f, card.yMax - 62f, 220f, 42f),
                    T("menu.back"), UiKit.Kind.Plate)) _specialtyChoice = 0;
                // Returning here keeps the confirm step from drawing in the same pass as the
                // picker.
                return;
            }
            var primary = (PrimaryStat)_specialtyChosen;
            // In this dialog 1 applies the specialty and -1 goes back to the picker with the popup
            // still open.
            int answer = ConfirmDialog(w, h, icon => ItemIcon.Draw(icon, item),
                T("kit.specialty_confirm",
                    StatFormat.ItemName(item), "<color=#FFB347>"
                    + T("stat." + primary) + "</color>",
                    100000L.ToString("N0")),
                T("garage.yes_plain"), true);
            if (answer == 1)
            {
                // The op's result is not checked; the popup closes after any confirmed attempt.
                ProgressOps.Run(_profile, ProgressOps.SpecialtyOp(instance.Uid, primary));
                Changed();
                _specialtyChoice = 0;
            }
            if (answer == -1) _specialtyChosen = -1;
        }

        /// <summary>
        /// Resets the popup and picker fields handled here to their closed values: 0 for uid
        /// fields, null for pending choices and -1 for stat indices. _toGamer and _slotAsk are not
        /// touched.
        /// </summary>
        public void CloseWindows()
        {
            _kitPick = 0; _upgradePick = 0; _confirmSell = 0; _confirmUpgrade = null;
            _specialtyFor = -1; _specialtyItem = 0; _confirmBuy = null; _confirmKit = null;
            _pendingLook = null;
            _specialtyChoice = 0; _specialtyChosen = -1; _destroyKit = null;
        }

        /// <summary>Name row: a plain label once the name is fixed, edit + save
        /// otherwise.</summary>
        float DrawNameField(float lx, float cx, float y)
        {
            // The edit buffer is filled from the profile name only once, so text typed in earlier
            // passes survives.
            _nameEdit ??= _profile.PlayerName ?? "";
            TextFit.Label(new Rect(lx, y, 160f, 30f), T("pilot.name"),
                NeonGui.Label);
            // Name fixed — this row stays where it is, so its width stays too:
            // nothing after it moves when the look rows / field row swap.
            if (!GameSettings.DevMode && !_profile.NameRejected)
            {
                // Read-only path: shows the saved name and a "fixed" note; it returns the same y +
                // 40 as the editable path.
                TextFit.Label(new Rect(cx, y, 600f, 30f), "<b>" + _profile.PlayerName + "</b>  <color=#A8AEC2>"
                    + T("pilot.name_fixed") + "</color>", NeonGui.Label);
                return y + 40f;
            }
            // The field allows 24 characters, the same upper bound SavePlayerName checks.
            _nameEdit = NavGui.TextField(new Rect(cx, y, 260f, 30f), _nameEdit, 24);
            // The banner owns the name errors and clears them when you edit, so
            // a rename must keep working afterwards — only a write in flight or
            // an unchanged name can't be saved.
            GUI.enabled = GameServer.Busy == 0
                && _nameEdit.Trim().Length >= 3
                && _nameEdit.Trim() != (_profile.PlayerName ?? "");
            // The trimmed name is saved with no callback; feedback arrives through _nameMessage.
            if (NavGui.Button(new Rect(cx + 270, y, 140, 30), T("pilot.save_name"),
                SmallButton))
                SavePlayerName(_nameEdit.Trim(), null);
            GUI.enabled = true;
            // The status or error text from the last save sits to the right of the save button.
            if (_nameMessage != null)
                TextFit.Label(new Rect(cx + 420, y, 400, 30), _nameMessage, NeonGui.Small);
            return y + 40;
        }

        /// <summary>The name row, reachable from outside the garage so a
        /// rejected name can always be fixed.</summary>
        public float DrawNameFix(float lx, float cx, float y)
            => DrawNameField(lx, cx, y);

        /// <summary>Save a (possibly new) pilot name for this account: server
        /// first, then the local copy. Shared by the garage row and the fix box,
        /// which differ only in how far the copy reaches afterwards.</summary>
        public void SavePlayerName(string name, Action<bool> done)
        {
            // The length is checked on the string as passed, and callers pass it trimmed.
            // Out-of-range names never reach the server and report failure to done.
            if (name.Length < 3 || name.Length > 24)
            {
                _nameMessage = $"<color=" + Palette.Bad("#FF8A6A") + ">"
                    + T("clan.error.name_length") + "</color>";
                done?.Invoke(false);
                return;
            }
            // The local name is set only after the server answers, so a rejected name leaves the
            // profile unchanged.
            GameServer.SaveName(_profile, name, error =>
            {
                // "offline" counts as success here: the name is stored locally and the done
                // callback gets true.
                if (error == null || error == "offline")
                {
                    _profile.PlayerName = name;
                    _nameMessage = error == null
                        ? $"<color=" + Palette.Good("#7CFF8C") + ">"
                            + T("pilot.name_saved") + "</color>"
                        // Offline: the name is kept locally for now.
                        : $"<color=#FFB347>" + T("pilot.name_offline")
                            + "</color>";
                    Changed();
                    done?.Invoke(true);
                }
                else
                {
                    // Only three known server codes get their own message key; any other error
                    // falls back to the generic "clan.error.error" text.
                    _nameMessage = $"<color=" + Palette.Bad("#FF8A6A") + ">"
                        + T("clan.error." + (error == "name_taken"
                            || error == "name_offensive" || error == "name_chars"
                            ? error : "error")) + "</color>";
                    done?.Invoke(false);
                }
            });
        }

        /// <summary>The chibi's look rows: a picker per slot over the owned
        /// items, plus the owned tints of the current one.</summary>
        float DrawLookControls(float lx, float cx, float y, float maxX = float.MaxValue)
        {
            var look = _profile.Avatar;
            foreach (var slot in CreateSlots)
            {
                // Each slot lists only the catalogue items this profile owns.
                var visible = ChibiCatalog.InSlot(slot)
                    .Where(it => Cosmetics.Owns(_profile, it.slot, it.id));
                var items = visible.Cast<ChibiCatalog.Item>().ToList();
                if (!AvatarLook.IsFreeSlot(slot))
                {
                    // "Niks" (nothing) leads every non-free slot: the picker
                    // has no blank state, it just moves through the options.
                    bool hasNone = items.Exists(it => it.id == "geen");
                    if (!hasNone) items.Insert(0, null);
                }
                var choice = look.Get(slot);
                // An item that is not found (-1) clamps to 0; with nothing worn, choice?.Item is
                // null and matches the leading null entry.
                int index = Mathf.Max(0,
                    items.FindIndex(it => it?.id == choice?.Item));

                TextFit.Label(new Rect(lx, y, 150f, 30f), T("chibi.slot." + slot),
                    NeonGui.Label);
                // Stepping back wraps around: with 4 options at index 0, (0 + 4 − 1) % 4 = 3. The
                // arrows are hidden when there is at most one option.
                if (items.Count > 1 && NavGui.Button(new Rect(cx, y, 26, 26), "<", SmallButton))
                    Step(items[(index + items.Count - 1) % items.Count], slot);
                // current is null for an empty list or for the leading "none" entry; both show the
                // "none" label.
                var current = items.Count > 0 ? items[index] : null;
                TextFit.Label(new Rect(cx + 28, y, 160, 26),
                    current != null
                        ? "<color=" + ChibiCatalog.RarityHex(current.rarity) + ">"
                            + ChibiName(current) + "</color>"
                        : "<color=#A8AEC2>" + T("chibi.none") + "</color>",
                    new GUIStyle(NeonGui.Center) { fontSize = 13,
                        clipping = TextClipping.Ellipsis });
                // Stepping forward wraps around: index 3 of 4 gives (3 + 1) % 4 = 0.
                if (items.Count > 1 && NavGui.Button(new Rect(cx + 190, y, 26, 26), ">", SmallButton))
                    Step(items[(index + 1) % items.Count], slot);
                var palette = ChibiCatalog.PaletteOf(slot);
                // The tint row appears only for tintable items.
                if (current != null && current.tintable)
                {
                    int owned = 0;
                    int tints = 0;    // only owned tints get shown, so size on them
                    for (int i = 0; i < palette.Length; i++)
                        if (Cosmetics.Owns(_profile, current.slot, current.id, i)) tints++;
                    // The swatch pitch splits the space from cx + 228 to maxX over the owned
                    // tints, clamped to 12–24 px; the default maxX always gives 24. Example: 120
                    // px for 8 tints gives 15 px.
                    float pitch = Mathf.Clamp((maxX - (cx + 228))
                        / Mathf.Max(1, tints), 12f, 24f);
                    for (int color = 0; color < palette.Length; color++)
                    {
                        if (!Cosmetics.Owns(_profile, current.slot, current.id, color)) continue;
                        // owned counts only the drawn swatches, so unowned palette entries leave
                        // no gaps.
                        var swatch = new Rect(cx + 228 + owned++ * pitch, y + 2, pitch - 4f, 22);
                        // With no choice or no stored color, tint 0 is shown as picked.
                        bool picked = (choice?.Color ?? 0) == color;
                        if (picked) NeonGui.Fill(new Rect(swatch.x - 3, swatch.y - 3,
                            swatch.width + 6, swatch.height + 6), UiKit.Highlight);
                        NeonGui.Fill(swatch, palette[color]);
                        NeonGui.Frame(swatch, picked ? Color.white
                            : new Color(1f, 1f, 1f, 0.2f), picked ? 2 : 1);
                        if (NavGui.Button(swatch, GUIContent.none, GUIStyle.none))
                        {
                            // Setting the tint keeps the same item and changes only its color
                            // index.
                            look.Set(slot, current.id, color);
                            Changed();
                        }
                    }
                }
                y += 44;
            }
            return y;
        }

        /// <summary>Steps a look picker onto an item, keeping the worn tint; null takes the part off.</summary>
        void Step(ChibiCatalog.Item item, string slot)
        {
            // A null entry comes from the "none" option inserted into the list of non-free slots.
            if (item == null) _profile.Avatar.Remove(slot);
            else _profile.Avatar.Set(slot, item.id);
            Changed();
        }

        /// <summary>Score with optional "enhanced to" horizon: levels, kits
        /// and their full paths.</summary>
        public static string ItemLevelText(ItemInstance instance, ItemDefinition item)
        {
            // Without an instance, as for a plain catalogue item, the bare power for the item's
            // level is scored; otherwise the instance's power including fitted kits is scored.
            int p = ItemLevels.Score(instance == null ? ItemLevels.BarePower(item.Level)
                : LoadoutCalculator.ItemPowerWithKits(instance));
            int m = ItemLevels.Score(ItemLevels.FullPower(item.Level));
            // When the score already reaches the level's full power, one value is shown; otherwise
            // the range from the current score to full is shown.
            string t = p >= m ? GameText.Get("item.lvl", p) : GameText.Get("item.lvl_range", p, m);
            // Only a real instance has sockets, so the kit line is added only for one.
            string k = instance == null ? "" : KitsText(LoadoutCalculator.Kits(instance));
            return "<color=#FFD24A>" + t + "</color>" + k;
        }

        /// <summary>The kit line shown wherever an ITEM's level is: how many
        /// sockets it's fitted with and the most it allows. Empty for kit-less
        /// items.</summary>
        public static string KitsText((int Fitted, int Max) kits)
        {
            // Items without sockets get no kit text at all.
            if (kits.Max == 0) return "";
            // Green when every socket is fitted, orange while any is empty.
            return " · <color=" + (kits.Fitted >= kits.Max ? Palette.Good("#7CFF8C") : "#FFB347") + ">"
                + GameText.Get("gear.kits", kits.Fitted, kits.Max) + "</color>";
        }

        /// <summary>
        /// The text key is built from the item's slot and id.
        /// </summary>
        static string ChibiName(ChibiCatalog.Item item)
            => GameText.Get($"chibi.item.{item.slot}.{item.id}");

        void ApplyTransfer(string longCode)
        {
            // The name is read from the code before Apply runs on the profile.
            string name = TankTyrant.Presentation.Platform.BrowserTransfer.NameIn(longCode);
            // Apply returns null on success, or a text key that is shown through T().
            string error = TankTyrant.Presentation.Platform.BrowserTransfer.Apply(_profile, longCode);
            _transferMessage = error == null
                ? $"<color={Palette.Good("#7CFF8C")}>" + T("transfer.ok") + "</color>"
                : $"<color=" + Palette.Bad("#FF8A6A") + ">" + T(error) + "</color>";
            // A failed transfer changes nothing else.
            if (error != null) return;
            // A blank name in the code leaves the current edit buffer as it is.
            if (!string.IsNullOrWhiteSpace(name)) _nameEdit = name;
            _casualPick = true;           // casual: the "start mode" question is no longer pending after a transfer
            _noobPick = true;             // the tutorial never asks "skip or not"
            Changed();
        }

        static Texture2D LanguageFlag(string language)
        {
            // Flags are cached per language code in LanguageFlags, so each texture is loaded at
            // most once.
            if (!LanguageFlags.TryGetValue(language, out var flag))
            {
                // Three language codes map to country codes for the flag file name; every other
                // code is used as it is.
                string code = language switch
                {
                    "en" => "gb",
                    "ja" => "jp",
                    "ko" => "kr",
                    _ => language,
                };
                // Resources.Load gives null for a missing texture, and that null is cached as
                // well, so a missing flag is not looked up again.
                LanguageFlags[language] = flag = Resources.Load<Texture2D>("Brul/vlaggen/iconen/" + code);
            }
            return flag;
        }
    }
}
