/*
 * Draws the avatar shop tab: a sidebar of view toggles (wardrobe, wishlist, sets and one per slot)
 * beside a scrolled grid of item cards with colour swatches and wear or buy buttons. Hovering a
 * card writes _tryOnNext, which DrawAvatarShop moves into _tryOn at the start of the next frame,
 * so the preview runs a frame behind the pointer. The glasses icon in WishAndHold and the set
 * toggle in TryOnSet fill the shared _held map slot by slot. _setHeld and _setHeldId record what a
 * set added so that it can be taken off again. The screenshot hooks at the end set the same view
 * fields directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Localization;
using TankTyrant.Meta;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class MetaScreens
    {
        // ── Avatar Shop ──
        // Choose what to WEAR (look is free) and what to TRY ON — hover opens a
        // preview, so you see a part on your avatar before committing to buy it.

        void DrawAvatarShop(Rect area)
        {
            // Move the previous pass's hover into the live fields, then reset the Next fields so
            // the preview drops one frame after hover stops unless a card sets them again; -1
            // means no colour.
            _tryOn = _tryOnNext;              // last frame's hover survives that frame only
            _tryOnColor = _tryOnColorNext;
            _tryOnNext = null;
            _tryOnColorNext = -1;
            Rect list = ShopSidebar(area, out Rect side);
            string[] slots = AvatarLook.Slots;
            float y = SideHead(side, side.y + 8f, T("shop.avatar_slots"));
            float roomW = side.width - 20f;
            // Shrink the rows when wishlist + wardrobe + every slot won't fit, so
            // 'WEAR IT' / 'WISHLIST' / the clear button never land off-screen.
            float rowH = Mathf.Min(30f, (side.height - 200f) / (slots.Length + 3f));
            // Row height is min(30, (side.height - 200) / (slot count + 3)); with seven slots, a
            // 500px sidebar gives 30 and a 400px one gives 20. Opening the wardrobe turns the
            // wishlist off and leaves the sets overview for the first slot, because the sets check
            // further down would otherwise bypass the filtered grid.
            if (NeonGui.Choice(new Rect(side.x + 10f, y, roomW, rowH - 4f), T("shop.wardrobe"), _wardrobe))
            { _wardrobe = !_wardrobe; _wishlistView = false; _avatarScroll = Vector2.zero;
                if (_wardrobe && _avatarSlot == SetsSlot) _avatarSlot = slots[0]; }
            HoverText.Request(new Rect(side.x + 10f, y, roomW, rowH - 4f), T("shop.wardrobe_tip"));
            y += rowH * 1.5f;
            // The wishlist toggle mirrors the wardrobe one, and its label carries the live
            // wishlist count.
            if (NeonGui.Choice(new Rect(side.x + 10f, y, roomW, rowH - 4f),
                    $"<color=#FF5C8A>♥</color> {T("shop.wishlist")} ({_profile.Wishlist.Count})", _wishlistView))
            { _wishlistView = !_wishlistView; _wardrobe = false; _avatarScroll = Vector2.zero;
                if (_wishlistView && _avatarSlot == SetsSlot) _avatarSlot = slots[0]; }
            HoverText.Request(new Rect(side.x + 10f, y, roomW, rowH - 4f), T("shop.wishlist_tip"));
            y += rowH * 1.5f;
            UiMarks.Mark("shop.sets", new Rect(side.x + 10f, y, roomW, rowH - 4f));
            // Sets is shown as selected only when neither the wishlist nor the wardrobe view is
            // active, since those views override the slot choice.
            if (NeonGui.Choice(new Rect(side.x + 10f, y, roomW, rowH - 4f),
                "◆ " + T("shop.sets"), _avatarSlot == SetsSlot && !_wishlistView && !_wardrobe))
            { _avatarSlot = SetsSlot; _wishlistView = false; _wardrobe = false; }
            y += rowH * 1.5f;
            for (int i = 0; i < slots.Length; i++)
            {
                Rect row = new Rect(side.x + 10f, y + i * rowH, side.width - 20f, rowH - 4f);
                // A slot with a held try-on piece gets a blue dot and its own tooltip.
                if (_held.ContainsKey(slots[i]))
                    HoverText.Request(row, T("shop.held_dot"));
                if (NeonGui.Choice(row, T("chibi.slot." + slots[i])
                        + (_held.ContainsKey(slots[i]) ? "  <color=#73D9FF>●</color>" : ""),
                        _avatarSlot == slots[i] && !_wishlistView && !_wardrobe))
                { _avatarSlot = slots[i]; _wishlistView = false; _wardrobe = false; _avatarScroll = Vector2.zero; }
            }
            // Appears only while something is held, placed just under the last slot row; it also
            // drops the set bookkeeping so TryOnSet starts fresh.
            if (_held.Count > 0 && UiKit.Button(
                    new Rect(side.x + 10f, y + slots.Length * rowH + 4f, side.width - 20f, rowH),
                    T("shop.held_clear", _held.Count), UiKit.Kind.Plate, null, size: 12))
            { _held.Clear(); _setHeld.Clear(); _setHeldId = null; }
            TextFit.Label(new Rect(side.x + 10f, side.yMax - 56f, side.width - 20f, SlotRowH), T("shop.avatar_hint"),
                new GUIStyle(NeonGui.Small) { wordWrap = true, fontSize = 11 });

            // The sets overview replaces the grid and returns before any scroll view is opened.
            if (_avatarSlot == SetsSlot) { DrawSetsOverview(list); return; }
            // Items come from the wishlist by key, from owned pieces in the wardrobe, or from the
            // current slot. Rank rewards are left out because they get their own card, and pieces
            // marked ShownOnlyWhenOwned stay hidden until owned.
            List<ChibiCatalog.Item> items =
                (_wishlistView ? ChibiCatalog.Items.Where(it => _profile.Wishlist.Contains(it.key))
                 : _wardrobe ? ChibiCatalog.Items.Where(it => Cosmetics.Owns(_profile, it.slot, it.id))
                 : ChibiCatalog.InSlot(_avatarSlot))
                .Where(it => !_wardrobe || Cosmetics.Owns(_profile, it.slot, it.id))
                .Where(it => !RankSets.IsRankReward(it.slot + "/" + it.id))   // shown once, above
                .Where(it => !RankSets.ShownOnlyWhenOwned(it.slot + "/" + it.id)
                    || Cosmetics.Owns(_profile, it.slot, it.id))              // entertainer stays hidden til it's got
                .ToList();
            // A rank-exclusive piece for the slot being browsed takes the grid's
            // first cell — stated up front, owned or not, and locked
            // pieces obey the same wardrobe filter as everything else.
            string rankPiece = _wishlistView || _wardrobe ? null
                : RankSets.AvatarPieces.FirstOrDefault(pc => pc.slot == _avatarSlot).piece;
            if (_wardrobe && rankPiece != null && !Cosmetics.OwnsRankPiece(_profile, rankPiece))
                rankPiece = null;
            // A rank piece takes grid cell 0, so every catalog item is shifted one cell along.
            int rankRow = rankPiece != null ? 1 : 0;
            Rect panel = list;
            if (items.Count == 0)
                TextFit.Label(new Rect(panel.x, panel.y + 20f, panel.width, 30f),
                    T(_wishlistView ? "shop.wishlist_empty" : "shop.wardrobe_empty"), NeonGui.Centered(NeonGui.Small));
            // Columns are at least 1. Card width shares what is left after the 10px gaps: if
            // panel.width - GroupGap is 610 and there are 3 columns, cardW = (610 - 20) / 3 ≈
            // 196.7.
            int per = Mathf.Max(1, (int)((panel.width - GroupGap + 10) / ShopSideW));
            float cardW = (panel.width - GroupGap - 10f * (per - 1)) / per;
            // Ceiling division over items plus the rank cell: 7 items + 1 with 3 columns gives (8
            // + 2) / 3 = 3 rows, each 226px (216 card + 10 gap).
            int rows = ((items.Count + rankRow) + per - 1) / per;
            _avatarScroll = UiKit.BeginScroll(panel, _avatarScroll,
                new Rect(0, 0, panel.width - GroupGap, rows * 226f));
            if (rankPiece != null)
                RankCard(new Rect(0f, 0f, cardW, 216f), rankPiece);
            for (int n = 0; n < items.Count; n++)
            {
                ChibiCatalog.Item item = items[n];
                ChibiChoice cur = _profile.Avatar.Get(item.slot);
                Color[] pal = ChibiCatalog.PaletteOf(item.slot);
                // With a rank card, item 0 lands in col 1, which is column 1 of row 0.
                int col = n + rankRow;
                Rect card = new Rect((col % per) * (cardW + 10f), (col / per) * 226f, cardW, 216f);
                FocusCard(card, item.slot + "/" + item.id, ref _avatarScroll, panel.height);
                string hex = ChibiCatalog.RarityHex(item.rarity);
                ColorUtility.TryParseHtmlString(hex, out Color rarity);
                bool colourable = item.tintable && pal.Length > 1;
                // Free means colourable, with a slot whose colour may change freely, and the item
                // already owned; a swatch click then recolours the worn piece at once.
                bool free = colourable && Cosmetics.IsFreeToChange(item.slot) && Cosmetics.Owns(_profile, item.slot, item.id);
                // The per-item swatch pick persists across frames in _avatarPick; -1 means nothing
                // has been picked yet.
                int picked = _avatarPick.TryGetValue(item.key, out int pk) ? pk : -1;
                // Without a usable pick, take the worn colour when this item is worn, and
                // otherwise the item's default colour.
                if (!colourable || (free && picked < 0))
                    picked = item.tintable && cur?.Item == item.id ? cur.Color : item.defaultColor;
                // Ownership is checked for the specific colour, so an unpicked colour (-1) never
                // counts as owned and the buy path is used.
                bool owned = picked >= 0 && Cosmetics.Owns(_profile, item.slot, item.id, picked);
                // Worn when the item matches and the colour matches, or colour does not apply, or
                // no pick has been made.
                bool wearing = cur?.Item == item.id && (!colourable || cur.Color == picked || picked < 0);

                UiKit.Card(card, wearing, new Color(rarity.r, rarity.g, rarity.b, 0.8f));
                // Recorded for the next frame's try-on preview, using the default colour when no
                // colour is picked.
                if (UiNav.Hover(card)) { _tryOnNext = item; _tryOnColorNext = picked >= 0 ? picked : item.defaultColor; }

                GUI.BeginGroup(new Rect(card.x + 8f, card.y + 26f, 72f, 72f));
                if (colourable) ChibiPainter.Icon(new Rect(0, 0, 72, 72), item, picked >= 0 ? picked : item.defaultColor);
                else ChibiPainter.Icon(new Rect(0, 0, 72, 72), item);
                GUI.EndGroup();
                // Name in its own 24px row, never wrapped;
                // shrink the font instead of overflowing into the footer row.
                string title = "<b>" + ChibiName(item) + "</b>";
                GUIStyle ts = new GUIStyle(NeonGui.Label) { fontSize = 15, wordWrap = false,
                    clipping = TextClipping.Clip };
                while (ts.fontSize > 11 && ts.CalcSize(new GUIContent(title)).x > card.width - 96f) ts.fontSize--;
                TextFit.Label(new Rect(card.x + 88f, card.y + 26f, card.width - 96f, 24f), title, ts);
                RarityCorner(card, hex, T("chibi.rarity." + item.rarity));
                WishAndHold(card, item, picked >= 0 ? picked : item.defaultColor);
                // Effect line, owned line and set line get their own rows (50/70/100).
                int luck = ChibiCatalog.Luck(item);
                // Luck is stored in tenths, so 25 displays as 2.5; the line stays empty when there
                // is no luck and the piece is not a credits piece.
                FitLine(new Rect(card.x + 88f, card.y + 50f, card.width - 96f, 20f),
                    (luck > 0 ? "<color=#87CEEB>" + T("chibi.luck", luck / 10f) + "</color>" : "")
                    + (ChibiSets.IsCreditsPiece(item.slot + "/" + item.id) ? "<color=#FFD24A>" + ChibiSets.CreditsPieceText() + "</color>" : ""),
                    0);
                ChibiSets.Set piece = ChibiSets.SetOf(item.slot + "/" + item.id);
                if (piece != null)
                    SetMark(card, new Rect(card.x + 8f, card.y + 100f, card.width - 16f, 20f), piece);
                if (Cosmetics.Owns(_profile, item.slot, item.id))
                    TextFit.Label(new Rect(card.x + 88f, card.y + 70f, card.width - 96f, 20f),
                        "<color=" + Palette.Good("#7CFF8C") + ">" + T("planner.owned") + "</color>",
                        new GUIStyle(NeonGui.Small) { fontSize = 11, wordWrap = false, clipping = TextClipping.Clip });

                // Swatch size is min(20, (card.width - 22 - 4 × (n - 1)) / n): a 200px card with 8
                // colours gives (200 - 22 - 28) / 8 = 18.75.
                if (colourable)
                {
                    // Size swatches to the card so 8 of them never spill past the right edge.
                    float sw = Mathf.Min(20f, (card.width - 22f - (pal.Length - 1) * 4) / pal.Length);
                    for (int i = 0; i < pal.Length; i++)
                    {
                        Rect dot = new Rect(card.x + 11f + i * (sw + 4f), card.y + 126f, sw, sw);
                        if (picked == i) NeonGui.Fill(new Rect(dot.x - 3, dot.y - 3, dot.width + 6, dot.height + 6), UiKit.Highlight);
                        NeonGui.Fill(dot, pal[i]);
                        NeonGui.Frame(dot, picked == i ? Color.white : new Color(0, 0, 0, 0.5f), picked == i ? 2 : 1);
                        // Green pips mark colours already bought; they are hidden for free items
                        // because the colour then costs nothing.
                        if (!free && Cosmetics.Owns(_profile, item.slot, item.id, i))
                            NeonGui.Fill(new Rect(dot.center.x - 2, dot.yMax + 2, 4, 4), UiKit.Green);
                        // A click stores the pick, and for free items also wears it immediately
                        // and calls Changed.
                        if (NavGui.Button(dot, GUIContent.none, GUIStyle.none))
                        { _avatarPick[item.key] = i; if (free) { _profile.Avatar.Set(item.slot, item.id, i); Changed(); } }
                    }
                    if (picked < 0) TextFit.Label(new Rect(card.x + 8f, card.y + 152f, card.width - 16f, 20f), "<color=#FFB05C>" + T("shop.pick_color") + "</color>", NeonGui.Small);
                }

                Rect foot = new Rect(card.x + 8f, card.yMax - 40f, card.width - 16f, 32f);
                if (owned)
                {
                    // The wear button greys out while the exact item and colour are worn; enabled
                    // is reset to true afterwards.
                    GUI.enabled = !wearing;
                    if (NavGui.Button(foot, wearing ? T("shop.avatar_wearing") : T("shop.avatar_wear"), SmallButton))
                    { _profile.Avatar.Set(item.slot, item.id, picked); Changed(); }
                    GUI.enabled = true;
                }
                else
                {
                    // Buying stays disabled until a colour is picked; the previous enabled state
                    // is restored afterwards.
                    bool prev = GUI.enabled; GUI.enabled = picked >= 0;
                    int colour = picked; string slot = item.slot;
                    // Two purchase delegates, one for each currency path, plus a final delegate
                    // that puts the item on in the chosen colour.
                    BuyButtons(foot, item.price, item.rarity,
                        () => Cosmetics.Buy(_profile, item.slot, item.id, colour, item.price),
                        () => Cosmetics.BuyWithTyrium(_profile, item.slot, item.id, colour, item.price),
                        ChibiName(item), icon => ChibiPainter.Icon(icon, item, colour),
                        () => _profile.Avatar.Set(slot, item.id, colour));
                    GUI.enabled = prev;
                }
            }
            // Closes the scroll area opened by BeginScroll; the sets branch returned before it
            // opened.
            GUI.EndScrollView();
        }

        // Heart for the wishlist, glasses for trying the part on.
        void WishAndHold(Rect r, ChibiCatalog.Item item, int color)
        {
            // Held compares only the item id in that slot, not the colour.
            bool wished = _profile.Wishlist.Contains(item.key);
            bool held = _held.TryGetValue(item.slot, out var hv) && hv.id == item.id;
            Rect heart = new Rect(r.x + 6, r.y + 4, 20, 20);
            Rect specs = new Rect(r.x + 30, r.y + 4, 26, 20);
            // The icons are painted only on Repaint events, while the buttons below handle every
            // event type.
            if (Event.current.type == EventType.Repaint)
            {
                Color bak = GUI.color;
                GUI.color = wished ? new Color(1f, 0.33f, 0.52f) : new Color(1, 1, 1, UiNav.Hover(heart) ? 0.7f : 0.3f);
                GUI.DrawTexture(new Rect(heart.x - 2, heart.y - 2, heart.width + 4, heart.height + 4), UiIcons.Get(UiIcons.Icon.Heart), ScaleMode.ScaleToFit, true);
                // Centred, square cell so the glasses art isn't squashed.
                GUI.color = held ? new Color(0.45f, 0.85f, 1f) : new Color(1, 1, 1, UiNav.Hover(specs) ? 0.7f : 0.3f);
                GUI.DrawTexture(new Rect(specs.center.x - specs.width / 2f, specs.center.y - specs.width / 2f, specs.width, specs.width),
                    UiIcons.Get(UiIcons.Icon.Glasses), ScaleMode.ScaleToFit, true);
                GUI.color = bak;
            }
            HoverText.Request(heart, T(wished ? "shop.wish_remove" : "shop.wish_add"));
            HoverText.Request(specs, T(held ? "shop.hold_release" : "shop.hold"));
            // Forces the icons clickable whatever GUI.enabled the caller left, then restores it at
            // the end.
            bool prev = GUI.enabled; GUI.enabled = true;
            if (NavGui.Button(heart, GUIContent.none, GUIStyle.none))
            {
                if (wished) _profile.Wishlist.Remove(item.key); else _profile.Wishlist.Add(item.key);
                GameAudio.Play("klik", 0.5f); Changed();
            }
            if (NavGui.Button(specs, GUIContent.none, GUIStyle.none))
            {
                // The glasses act as a toggle per slot; holding stores the id with the colour
                // passed in, which replaces anything held there.
                if (held) _held.Remove(item.slot);
                else _held[item.slot] = (item.id, color);
                GameAudio.Play("klik", 0.5f);
            }
            GUI.enabled = prev;
        }

        // "Try the whole set on" toggle.
        void TryOnSet(Rect r, ChibiSets.Set set)
        {
            var pieces = new List<(string slot, string id)>();
            // Keys are "slot/id" split at the first slash; pieces whose slot is not an avatar slot
            // are skipped.
            foreach (string k in set.items)
            {
                int s = k.IndexOf('/'); string slot = k.Substring(0, s);
                if (Array.IndexOf(AvatarLook.Slots, slot) >= 0) pieces.Add((slot, k.Substring(s + 1)));
            }
            // A set with no avatar pieces draws no toggle at all.
            if (pieces.Count == 0) return;
            // Counts as on only when every piece is held with the matching id.
            bool on = pieces.All(pc => _held.TryGetValue(pc.slot, out var lv) && lv.id == pc.id);
            if (on) NeonGui.Frame(r, new Color(0.45f, 0.85f, 1f), 2f);
            HoverText.Request(r, T(on ? "sets.try_off" : "sets.try_on"));
            if (NavGui.Button(r, GUIContent.none, GUIStyle.none))
            {
                // Take off what the previously tried set put on, unless since replaced.
                foreach (var pc in _setHeld) if (_held.TryGetValue(pc.slot, out var hv) && hv.id == pc.id) _held.Remove(pc.slot);
                // With the old set's still-held pieces removed, turning off clears this set's
                // slots, even if they were held individually. Turning on holds each piece in its
                // catalog default colour, or 0 when the catalog lookup returns null.
                _setHeld.Clear();
                _setHeldId = on ? null : set.id;
                if (on) foreach (var (slot, _) in pieces) _held.Remove(slot);
                else
                    foreach (var (slot, id) in pieces)
                    {
                        _held[slot] = (id, ChibiCatalog.Get(slot, id)?.defaultColor ?? 0);
                        _setHeld.Add((slot, id));
                    }
                GameAudio.Play("klik", 0.5f);
            }
        }

        // Screenshot hooks for store shots of the avatar tab.
        internal AvatarLook ShotsAvatar => _profile.Avatar;

        /// <summary>
        /// Category count, used to clamp the index in ShotsAvatarTab.
        /// </summary>
        internal int ShotsAvatarCategories => AvatarCategories.Count();

        /// <summary>
        /// Returns null past the end, which ShotsAvatarTab treats as "keep the current slot".
        /// </summary>
        internal string ShotsAvatarSlot(int category) => AvatarCategories.ElementAtOrDefault(category);

        /// <summary>Opens the avatar tab on a category scrolled down by a number of card rows; popup
        /// opens the Arcade outfit window over it. Returns the category shown.</summary>
        internal int ShotsAvatarTab(int category, float rows, bool popup)
        {
            // Closes any open windows before the view is switched.
            CloseWindows();
            // Clamp example: category 5 with 3 categories becomes 2; with no categories it becomes
            // 0, and the null slot leaves _avatarSlot as it was.
            category = Mathf.Clamp(category, 0, Mathf.Max(0, ShotsAvatarCategories - 1));
            _avatarSlot = ShotsAvatarSlot(category) ?? _avatarSlot;
            _wardrobe = false;
            _wishlistView = false;
            // Cards stand 226 apart, as the avatar grid lays them out.
            _avatarScroll = new Vector2(0f, rows * 226f);
            // When popup is true, this opens the outfit window over the tab.
            ShotsOutfit(popup);
            return category;
        }
    }
}
