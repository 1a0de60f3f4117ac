/*
 * Draws the meta screens' cosmetic item views: a tabbed, searchable, scrollable grid of look
 * entries, and a detail popup for the entry last clicked. It also hosts the guide screen, a
 * one-line slot header that fits a name and a bonus text side by side, and the jump into the shop
 * for a slot. The fields keep IMGUI state from frame to frame. Clicking a grid cell sets
 * _noobPopup. While that is set, the grid is drawn disabled and the popup is drawn over it
 * afterwards. Changed() saves the whole profile through ProfileStore.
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
        /// <summary>
        /// One guide instance is kept for the screen's lifetime. DrawGuide hands it the profile and
        /// its callbacks before each draw.
        /// </summary>
        readonly GuideScreen _guide = new GuideScreen();
        string _inviteCode = "";
        string _playerName = "";
        string _clanName = "";
        string _clanTag = "";
        string _clanSearch = "";
        string _clanRename = "";
        float _boardFetchedAt = -100f;
        /// <summary>
        /// Holds one chosen style per slot for the casual-to-gamer switch.
        /// </summary>
        readonly Dictionary<ItemSlot, Stream> _gamerStyles = new Dictionary<ItemSlot, Stream>();

        /// <summary>Settings asked for the casual-to-gamer switch: the garage is to ask a style per
        /// slot, starting from none chosen.</summary>
        public void OpenToGamer()
        {
            _toGamer = true;
            // Cleared so that choices from an earlier switch do not carry over.
            _gamerStyles.Clear();
        }
        readonly Dictionary<string, string> _noobHeldDeco = new Dictionary<string, string>();
        /// <summary>
        /// Holds the grid's search text. Any non-blank value replaces the tab's contents with name
        /// matches across all entries.
        /// </summary>
        string _noobSearch = "";
        readonly Dictionary<string, int> _noobColor = new Dictionary<string, int>();
        /// <summary>
        /// Stays -1 until ShopForSlot stores an ItemSlot cast to int.
        /// </summary>
        int _shopSlot = -1;
        int _specialtyChosen = -1;
        bool? _casualPick = true;
        bool _noobPick = true;
        float _undoMessageAt = -10f;
        int _specialtyFor = -1;
        int _shopStyle = -1;
        string _avatarSlot = "haar";
        /// <summary>
        /// Holds an id and a colour index per slot. The popup's swatches update the colour only
        /// while the held id matches the entry shown.
        /// </summary>
        readonly Dictionary<string, (string id, int color)> _held = new Dictionary<string, (string id, int color)>();
        readonly List<(string slot, string id)> _setHeld = new List<(string slot, string id)>();
        readonly Dictionary<string, int> _avatarPick = new Dictionary<string, int>();
        int _tryOnColor = -1;
        int _tryOnColorNext = -1;
        bool _lookCountries = true;
        string _lookSearch = "";
        int _fxKind = 4;
        string _heartText = "supporter.thanks";
        float _heartAt = -1f;
        readonly Dictionary<string, (int mode, int value)> _rankPreview = new Dictionary<string, (int mode, int value)>();
        int _kitShareFrame = -1;
        int _kitShare = 1000;
        float _tyriumNoteAt = -10f;
        float _buyWaitingSince = -1f;
        readonly DreamSetup _dream = new DreamSetup();
        int _pickSlot = -1;
        int _pickLevel = 6;
        int _pickKind = -1;

        /// <summary>
        /// Only the profile is stored here; every other field starts from its initialiser.
        /// </summary>
        public MetaScreens(PlayerProfile profile) => _profile = profile;

        /// <summary>
        /// Many callers pass Array.Empty&lt;object&gt;() explicitly, which is the same as passing
        /// no arguments.
        /// </summary>
        static string T(string key, params object[] args) => GameText.Get(key, args);

        void Changed() => ProfileStore.Save(_profile);

        void Header(float w, string page) => DrawNav(w, page);

        public void OpenAsk() => _guide.OpenAsk();

        public void DrawGuide(float w, float h)
        {
            UiMenuArt.Backdrop(w, h, 0.5f);
            DrawNav(w, "what");
            // These are reassigned on every draw, so the guide uses whatever profile this screen
            // holds at the time.
            _guide.Profile = _profile;
            _guide.StartTutorial = StartTutorial;
            _guide.StartTour = StartTour;
            // Leaves a 16-pixel margin under the nav bar and on every side. On a 1280×720 screen
            // the guide is 1248 wide and h − NavHeight − 32 tall.
            _guide.Draw(new Rect(16f, NavHeight + 16f, w - 32f, h - NavHeight - 32f));
        }

        /// <summary>
        /// misc picks the MiscKinds tabs instead of the avatar slots. wish shows the wishlist.
        /// wardrobe shows owned entries and is then treated as wish (see below).
        /// </summary>
        void DrawNoobItems(Rect area, bool misc, bool wish = false, bool wardrobe = false)
        {
            // When the popup is open, the grid is drawn disabled so clicks cannot reach it. The
            // popup is drawn last so it sits on top.
            var base_ = _noobPopup != null;
            // Remembered so GUI.enabled can be restored, both on the booster early return and at
            // the end.
            bool enabled = GUI.enabled;
            if (base_) GUI.enabled = false;
            List<LookEntry> mine = null;
            if (wardrobe)
            {
                // Keeps only owned entries and leaves out the "geen" id.
                mine = NoobAllEntries().Where(e => e.Id != "geen" && NoobOwns(e)).ToList();
                UiKit.Text(new Rect(area.x, area.y, area.width, 32f), T("shop.wardrobe", Array.Empty<object>()) + " (" + mine.Count + ")", 20, TextAnchor.MiddleLeft, Color.white);
            }
            if (wish) UiKit.Text(new Rect(area.x, area.y, area.width, 32f), "<color=#FF5C8A>♥</color> " + T("shop.wishlist", Array.Empty<object>()) + " (" + _profile.Wishlist.Count + ")", 20, TextAnchor.MiddleLeft, Color.white);
            // The wardrobe reuses the wishlist path: no tabs, and the same empty-list message.
            wish |= wardrobe;
            var cats = wish ? new List<string>() : misc
                ? MiscKinds.Select(k => T(k)).ToList()
                : AvatarCategories.Select(s => T("chibi.slot." + s)).ToList();
            // Clamps the index in case the previous tab list was longer than this one.
            if (!wish && _noobCategory >= cats.Count) _noobCategory = 0;
            var widths = UiKit.TabWidths(cats, area.width, 6f, 32f, 150f);
            float cx = area.x;
            for (int i = 0; i < cats.Count; i++)
            {
                // Picking a different tab scrolls back to the top. Clicking the current tab
                // changes nothing.
                if (NeonGui.Choice(new Rect(cx, area.y, widths[i], 32f), cats[i], _noobCategory == i)
                    && _noobCategory != i) { _noobCategory = i; _noobItemsScroll = Vector2.zero; }
                cx += widths[i] + 6f;
            }
            // Zoeken vindt een deco hoe diep die ook in de kast zit.
            var barRect = new Rect(area.x, area.y + 40f, Mathf.Min(420f, area.width * 0.4f), 32f);
            UiKit.Inset(barRect);
            // Backgrounds are cleared so the inset drawn behind shows through the field.
            var loupe = new GUIStyle(GUI.skin.textField)
            { fontSize = 15, normal = { background = null }, focused = { background = null }, hover = { background = null } };
            // The field leaves 34 pixels on the left for the loupe and room on the right for the
            // clear button. Input is capped at 40 characters, and a null search is treated as
            // empty.
            _noobSearch = NavGui.TextField(new Rect(barRect.x + 34f, barRect.y + 3f, barRect.width - 70f, 26f), _noobSearch ?? "", 40, loupe);
            UiIcons.Draw(new Rect(barRect.x + 7f, barRect.y + 4f, 24f, barRect.height - 8f), UiIcons.Icon.Search, UiKit.Soft);
            var searching = !string.IsNullOrWhiteSpace(_noobSearch);
            // An empty search shows a faded hint as a placeholder. Otherwise a × button clears the
            // search.
            if (!searching)
                UiKit.Text(new Rect(barRect.x + 38f, barRect.y, barRect.width - 70f, barRect.height),
                    T("noob.search_hint", Array.Empty<object>()), 14, TextAnchor.MiddleLeft, new Color(1f, 1f, 1f, 0.30f), 0f, UiKit.Body);
            else if (UiKit.Button(new Rect(barRect.xMax - 32f, barRect.y + 3f, 28f, 26f), "×", size: 13)) _noobSearch = "";
            // The message starts 16 pixels right of the bar and ends 12 pixels before the x value
            // that RarityLegend returns.
            var legendEnd = RarityLegend(new Rect(barRect.xMax + 16f, barRect.y, area.xMax - barRect.xMax - 16f, barRect.height));
            if (_noobShopMessage != null)
                UiKit.Text(new Rect(barRect.xMax + 16f, barRect.y, legendEnd - barRect.xMax - 28f, barRect.height), _noobShopMessage, 14, TextAnchor.MiddleLeft, UiKit.Gold, 0f, UiKit.Body);
            // Boosters wonen apart.
            if (misc && !wish && !searching && MiscKindIds.ElementAtOrDefault(_noobCategory) == 6)
            {
                // Restored here because the early return skips the restore at the end.
                GUI.enabled = enabled;
                DrawBoosterCards(new Rect(area.x, area.y + 82f, area.width, area.height - 82f));
                return;
            }
            var entries = searching
                ? NoobAllEntries().Where(e => e.Name != null && e.Name.IndexOf(_noobSearch.Trim(), StringComparison.OrdinalIgnoreCase) >= 0).ToList()
                : mine ?? (wish ? NoobWishEntries() : NoobEntries(misc, _noobCategory));
            // Only the wishlist and wardrobe get an empty message. The grid below still runs with
            // zero rows.
            if (wish && entries.Count == 0)
                TextFit.Label(new Rect(area.x, area.y + 90f, area.width, 30f),
                    T(wardrobe ? "shop.wardrobe_empty" : "shop.wishlist_empty", Array.Empty<object>()), NeonGui.Centered(NeonGui.Small));
            var view = new Rect(area.x, area.y + 82f, area.width, area.height - 82f);
            // Each cell is at least 200 wide on phones and 240 elsewhere, after 20 pixels for the
            // scrollbar. With a 1000-wide view and a gap of 10: floor(990 / 250) = 3 per row.
            int perRow = Mathf.Max(1, Mathf.FloorToInt((view.width - 20f + GroupGap) / ((NeonGui.Phone ? 200 : 240) + GroupGap)));
            // Spreads the leftover width evenly. Continuing the example: (980 − 2·10) / 3 = 320.
            float cellW = (view.width - 20f - (perRow - 1) * GroupGap) / perRow;
            // Ceiling division, so 7 entries at 3 per row make 3 rows.
            int rows = (entries.Count + perRow - 1) / perRow;
            // Looks for a pending fx entry to scroll to, and only in the misc view.
            int pendingScroll = misc && _fxScrollTo != null
                ? entries.FindIndex(e => e.Fx != null && e.Id == _fxScrollTo) : -1;
            // The jump is applied on the Layout event so the Repaint in the same frame already
            // uses it. It is then cleared so it happens once. Index 7 at 3 per row lands on row 2,
            // so y = 576.
            if (pendingScroll >= 0 && Event.current.type == EventType.Layout)
            {
                _noobItemsScroll.y = (pendingScroll / perRow) * 288f;
                _fxScrollTo = null;
            }
            _noobItemsScroll = UiKit.BeginScroll(view, _noobItemsScroll, new Rect(0, 0, view.width - 20, rows * 288), false);
            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                // Positions are in scroll-content coordinates. Rows step by 288 while cells are
                // 270 tall, leaving an 18-pixel gap.
                var cell = new Rect((i % perRow) * (cellW + GroupGap), (i / perRow) * 288, cellW, 270);
                // Alleen voorwerpen die in beeld zijn kosten tekentijd.
                if (cell.yMax < _noobItemsScroll.y || cell.y > _noobItemsScroll.y + view.height) continue;
                // A worn entry counts only if it is also owned.
                bool worn = NoobOwns(entry) && NoobWorn(entry);
                var c = ColorOf(ChibiCatalog.RarityHex(entry.Rarity));
                // Worn cards keep the default highlight. Other cards get an edge in the rarity
                // colour at 0.9 alpha.
                UiKit.Card(cell, worn, worn ? (Color?)null : new Color(c.r, c.g, c.b, 0.9f));
                UiKit.Text(new Rect(cell.x + 10f, cell.y + 30f, cell.width - 20f, 24f), entry.Name,
                    17, TextAnchor.MiddleCenter, Color.white, 1f);
                var art = new Rect(cell.x + 12f, cell.y + 56f, cell.width - 24f, 132f);
                string numbers = BonusText(entry);
                // Only the "vlag" slot looks up a flag. A null result falls through to the other
                // art branches.
                var flag = entry.Slot == "vlag" ? BrulArt.FindFlag(entry.Id) : null;
                // The glow is weaker for "gewoon" rarity than for the rest.
                if (flag == null)
                    UiKit.Glow(new Rect(art.center.x - 100f, art.center.y - 76f, 200f, 152f),
                        new Color(c.r, c.g, c.b, entry.Rarity == "gewoon" ? 0.22f : 0.50f));
                if (flag != null)
                {
                    // A flag gets 150 pixels of height, or 130 when a bonus line must fit below
                    // it.
                    art = new Rect(cell.x + 12f, cell.y + 58f, cell.width - 24f, numbers.Length > 0 ? 130 : 150);
                    FlagCloth.Draw(art, flag, i * 2, itemColor: c);
                }
                else if (entry.Fx != null)
                {
                    // "streamer-pack" fills the whole art area. Other effects are centred in a
                    // 128-pixel square.
                    if (entry.Fx.id == "streamer-pack")
                        DrawFx(art, entry.Fx);
                    else
                        DrawFx(new Rect(art.center.x - 64f, art.center.y - 64f, 128f, 128f), entry.Fx);
                }
                else if (entry.Picture != null && entry.Slot == "sticker")
                {
                    // The texture is drawn only on Repaint, under a temporary rotation.
                    if (Event.current.type == EventType.Repaint)
                    {
                        var matrix = GUI.matrix;
                        // The tilt is (i·7 mod 5 − 2)·2.5 degrees, so it ranges from −5 to +5.
                        // Index 0 gives −5, 1 gives 0, 2 gives +5, and 3 gives −2.5.
                        GUI.matrix = TankShowcase.Rotated(matrix, art.center, (i * 7 % 5 - 2) * 2.5f);
                        GUI.DrawTexture(new Rect(art.center.x - 72f, art.center.y - 66f, 144f, 132f), entry.Picture, ScaleMode.ScaleToFit);
                        // Restoring the matrix keeps later cells from being drawn rotated.
                        GUI.matrix = matrix;
                    }
                }
                else if (entry.Slot == "div" && DrawDivLife(art, entry, i)) { }
                else if (entry.Picture != null)
                {
                    if (Event.current.type == EventType.Repaint)
                        GUI.DrawTexture(new Rect(art.center.x - 66f, art.center.y - 62f, 132f, 124f), entry.Picture, ScaleMode.ScaleToFit, true);
                }
                else if (entry.Item != null && entry.Slot == "mond")
                    ChibiPainter.DrawZoomed(new Rect(art.center.x - 90f, art.y, 180f, 132f), NoobLook(entry, true),
                        ChibiPainter.Face);
                else if (entry.Item != null && (entry.Slot == "gezicht" || entry.Slot == "tattoo")
                    && entry.Item.parts != null && entry.Item.parts.Count > 0)
                {
                    // "gezicht" items, and tattoos whose parts all lie on the "tattoo-gezicht"
                    // layer, are framed around the face. Other tattoos use Around with 190 and no
                    // anchor.
                    var around = entry.Slot == "gezicht" || entry.Item.parts.TrueForAll(p => p.layer == "tattoo-gezicht")
                        ? ChibiPainter.Around(entry.Item, 0f, ChibiPainter.Face)
                        : ChibiPainter.Around(entry.Item, 190f, null);
                    ChibiPainter.DrawZoomed(
                        ChibiPainter.Fit(new Rect(art.center.x - Mathf.Min(art.width, 200) / 2f, art.y,
                            Mathf.Min(art.width, 200), 136f), around), NoobLook(entry, true), around);
                }
                else if (entry.Item != null && entry.Key == "haar/kaal")
                    ChibiPainter.DrawZoomed(new Rect(art.center.x - 90f, art.y, 180f, 132f), NoobLook(entry, true),
                        ChibiPainter.Head);
                else if (entry.Item != null && (entry.Slot == "schoenen" || entry.Slot == "sokken")
                    && entry.Item.parts != null && entry.Item.parts.Count > 0)
                {
                    float w = Mathf.Min(art.width, 200);
                    var fit = new Rect(art.center.x - w / 2f, art.y, w, 136f);
                    // Shoes and socks are framed on the feet.
                    var feet = ChibiPainter.OnFeet(entry.Item);
                    ChibiPainter.DrawZoomed(ChibiPainter.Fit(fit, feet), NoobLook(entry, true), feet);
                }
                else
                {
                    float w = Mathf.Min(art.width, 200);
                    // The group makes the icon's coordinates start at 0,0 inside the art box.
                    GUI.BeginGroup(new Rect(art.center.x - w / 2f, art.y, w, 136f));
                    ChibiPainter.Icon(new Rect(0, 0, w, 136), entry.Item, entry.Color);
                    GUI.EndGroup();
                }
                // An invisible button covers the area from 32 pixels below the cell top to 4
                // pixels past the art, and opens the popup for that entry.
                if (NavGui.Button(new Rect(cell.x, cell.y + 32f, cell.width, art.yMax - cell.y - 28f), GUIContent.none, GUIStyle.none))
                {
                    _noobPopup = entry;
                    GameAudio.Play("klik", 0.5f);
                }
                // Heart and glasses sit in the top-left corner at size 20; the popup uses 30.
                NoobHeartAndGlasses(new Rect(cell.x + 8f, cell.y + 8f, 0, 0), entry, 20f);
                if (numbers.Length > 0)
                    UiKit.Text(new Rect(cell.x + 8f, art.yMax + 3f, cell.width - 16f, 18f), numbers, 13, TextAnchor.MiddleCenter, Palette.Hex(BonusHex(entry)), 0f, UiKit.Body);
                UiKit.Text(new Rect(cell.x + 60f, cell.y + 7f, cell.width - 70f, 20f),
                    T("chibi.rarity." + (entry.Rarity ?? "gewoon")).ToUpperInvariant(),
                    12, TextAnchor.MiddleRight, Palette.Hex(ChibiCatalog.RarityTextHex(entry.Rarity ?? "gewoon")), 0f, UiKit.Heading);
                // The buttons stay on one line, 52 pixels above the cell bottom.
                NoobLookButtons(new Rect(cell.x + 12f, cell.yMax - 52f, cell.width - 24f, 40f), entry, 16, oneLine: true);
            }
            GUI.EndScrollView();
            GUI.enabled = enabled;
            // Drawn after GUI.enabled is restored, so the popup stays clickable and is painted
            // over the grid.
            if (base_) DrawNoobLookPopup(area);
        }

        void DrawNoobLookPopup(Rect area)
        {
            var e = _noobPopup;
            // Dims the whole area before a fixed 840×500 panel is centred on it.
            NeonGui.Fill(area, new Color(0.03f, 0.02f, 0.05f, 0.7f));
            var p = new Rect(area.center.x - 420, area.center.y - 250, 840, 500);
            UiKit.Draw(p, "panel");
            var rc = ColorOf(ChibiCatalog.RarityHex(e.Rarity));
            UiKit.Edge(p, new Color(rc.r, rc.g, rc.b, 0.8f), thick: true); // gekleurde buitenrand
            // Closes on × or Escape. Escape is ignored while the video preview is open. Returning
            // at once means nothing else of the popup is drawn that frame.
            if (UiKit.Button(new Rect(p.xMax - 50f, p.y + 12f, 38f, 34f), "×", size: 18)
                || (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape
                    && !VideoPreview.Open))
            { _noobPopup = null; return; }
            var art = new Rect(p.x + 20f, p.y + 20f, 480, p.height - 40);
            UiKit.Inset(art);
            // An effect gets DrawFx, an item gets the full chibi, and anything else is drawn as a
            // tank.
            if (e.Fx != null)
                DrawFx(new Rect(art.x + 30, art.y + 30, art.width - 60, art.height - 60), e.Fx);
            else if (e.Item != null)
            {
                ChibiPainter.Draw(new Rect(art.x + 60, art.y + 10, art.width - 120, art.height - 20), NoobLook(e, false));
            }
            else
                NoobTank(new Rect(art.x + 8, art.y + 8, art.width - 16, art.height - 16), e);
            float rx = art.xMax + 20;
            // With the 480-wide art and 20-pixel margins, the right column is 840 − 20 − 480 − 20
            // − 20 = 300 wide.
            float rw = p.xMax - 20 - rx;
            UiKit.Text(new Rect(rx, p.y + 54, rw, 34), e.Name, 26, TextAnchor.MiddleLeft, Color.white, 1.5f);
            UiKit.Text(new Rect(rx, p.y + 90, rw, 24), T("chibi.rarity." + e.Rarity), 17, TextAnchor.MiddleLeft, rc, 0f, UiKit.Body);
            NoobHeartAndGlasses(new Rect(rx, p.y + 130, 0, 0), e, 30f);
            if (e.Fx != null)
            {
                TextFit.Label(new Rect(rx, p.y + 172, rw, 90), ShotFxArt.Description(e.Fx),
                    new GUIStyle(NeonGui.Small) { wordWrap = true, fontSize = 13 });
                string[] clips = ShotFxArt.VideoNames(e.Fx);
                // The watch button appears only if at least one clip is available.
                if (clips.Any(VideoPreview.Has) && UiKit.Button(new Rect(rx, p.y + 268, 180f, 36f), T("look.watch"), size: 15))
                    VideoPreview.Play(clips);
            }
            else
            {
                var set = ChibiSets.SetOf(KeyOf(e));
                var tip = T("noob.look_popup_tip");
                var lines = BonusText(e);
                // The bonus line is prepended first and the set line after it, so the set line
                // ends up on top.
                if (lines.Length > 0) tip = "<color=" + BonusHex(e) + ">" + lines + "</color>\n" + tip;
                if (set != null)
                    tip = "<color=" + (set.IsCredits || set.IsEvent ? "#FFD24A" : set.IsTyrium ? "#D2BFFF" : "#87CEEB") + ">"
                        + T("noob.piece_of_set", ChibiSets.Name(set), ChibiSets.Steps(set, " · ")) + "</color>\n" + tip;
                var tipStyle = new GUIStyle(NeonGui.Small) { wordWrap = true, fontSize = 13, richText = true, alignment = TextAnchor.UpperLeft };
                // The tip may grow at most to 160 pixels above the panel bottom, which is 168
                // pixels on a 500-tall panel. This leaves room for the swatches, the message and
                // the buttons.
                var tipHeight = Mathf.Min(tipStyle.CalcHeight(new GUIContent(tip), rw), p.yMax - 160 - (p.y + 172));
                TextFit.Label(new Rect(rx, p.y + 172, rw, tipHeight), tip, tipStyle);
                // Swatches appear only for tintable items whose palette has more than one colour.
                var pal = e.Item != null && e.Item.tintable ? ChibiCatalog.PaletteOf(e.Slot) : null;
                if (pal != null && pal.Length > 1)
                {
                    // Swatches are capped at 26 pixels, else shrunk to fit with 5-pixel gaps.
                    // Twelve colours in 300 pixels give (300 − 55) / 12 ≈ 20.4.
                    float sw = Mathf.Min(26f, (rw - (pal.Length - 1) * 5) / pal.Length);
                    for (int k = 0; k < pal.Length; k++)
                    {
                        // The swatch row sits 252 pixels below the panel top, or 10 pixels below a
                        // taller tip.
                        var sw2 = new Rect(rx + k * (sw + 5), Mathf.Max(p.y + 252, p.y + 172 + tipHeight + 10), sw, sw);
                        if (e.Color == k) NeonGui.Fill(new Rect(sw2.x - 3, sw2.y - 3, sw2.width + 6, sw2.height + 6), UiKit.Highlight); // welke kleur je hebt
                        NeonGui.Fill(sw2, pal[k]);
                        NeonGui.Frame(sw2, e.Color == k ? Color.white : new Color(0, 0, 0, 0.5f), e.Color == k ? 2 : 1);
                        if (NavGui.Button(sw2, GUIContent.none, GUIStyle.none))
                        {
                            // Picking a swatch changes the entry's colour and saves it. A held
                            // item of the same id takes the new colour. For free-to-change slots,
                            // an owned item is worn right away.
                            e.Color = k;
                            SaveNoobPick(KeyOf(e), k);
                            if (_held.TryGetValue(e.Slot, out var held) && held.id == e.Id) _held[e.Slot] = (e.Id, k);
                            if (Cosmetics.IsFreeToChange(e.Slot) && NoobOwns(e)) NoobWear(e, 0);
                        }
                        // A small dot marks colours already owned, shown only in slots that are
                        // not free to change.
                        if (!Cosmetics.IsFreeToChange(e.Slot) && Cosmetics.Owns(_profile, e.Slot, e.Id, k))
                            NeonGui.Fill(new Rect(sw2.center.x - 2, sw2.yMax + 3, 4, 4), UiKit.Green); // al van jou
                    }
                }
            }
            if (_noobShopMessage != null)
                UiKit.Text(new Rect(rx, p.yMax - 140, rw, 22), _noobShopMessage, 14, TextAnchor.MiddleLeft, UiKit.Gold, 0f, UiKit.Body);
            // The buttons fill the band from 110 to 20 pixels above the panel bottom.
            NoobLookButtons(new Rect(rx, p.yMax - 110, rw, 90), e, 17, false);
        }

        /// <summary>
        /// Draws a slot name on the left and its bonus/level text on the right of one line. The
        /// font shrinks first, then the kits tail is dropped, and last the name is cut with an
        /// ellipsis. Returns the kits text that could not be shown ("" when the full line fit), and
        /// sets cut when the name was shortened.
        /// </summary>
        string SlotHeadLine(Rect line, string slotName, ItemInstance instance, ItemDefinition item, GUIStyle nameStyle, out bool cut)
        {
            // Bonus, blok(ken) en peil zitten in één blok rechts; de naam veegt eerst.
            GUIStyle Tag(int t) => new GUIStyle(nameStyle) { fontSize = t, alignment = TextAnchor.MiddleRight };
            var nameW = TextFit.Width(slotName, nameStyle) + 2f;
            var fullKits = KitsText(LoadoutCalculator.Kits(instance));
            var fullLine = ItemLevelText(instance, item);
            // bonusPart is fullLine minus its last fullKits.Length characters, so that tail is
            // treated as the kits text.
            var bonusPart = string.IsNullOrEmpty(fullKits) ? fullLine
                : fullLine.Substring(0, fullLine.Length - fullKits.Length);
            // These are the fallbacks when nothing fits: the bonus part at font 9, with the kits
            // text returned.
            var shownLine = bonusPart; var shownExtra = fullKits;
            int meter = 9; bool found = false;
            // Tries the full line from PageSize down to 10, then the bonus part down to 9. The
            // first fit wins, and found ends the search. Text fits when its width plus 14 pixels
            // plus the name fits the line; a 300-wide line with a 120-wide name leaves 166 pixels.
            foreach (var (line2, minFont) in new[] { (fullLine, 10), (bonusPart, 9) })
                for (int t = PageSize; t >= minFont && !found; t--)
                    if (TextFit.Width(line2, Tag(t)) + 6f + 8f + nameW <= line.width)
                    { shownLine = line2; meter = t; found = true; shownExtra = line2 == fullLine ? "" : fullKits; }
            // The bonus column never takes more than 62% of the line, even when nothing fit.
            var bonusW = Mathf.Min(TextFit.Width(shownLine, Tag(meter)) + 6f, line.width * 0.62f);
            var nameSpace = line.width - bonusW - 8f;
            var shown = slotName;
            cut = nameW > nameSpace;
            if (nameW > nameSpace)
            {
                // Drops one character at a time, trimming trailing spaces, until name plus
                // ellipsis fits. At least one character is always kept.
                while (shown.Length > 1 && TextFit.Width(shown + "…", nameStyle) + 2f > nameSpace)
                    shown = shown.Substring(0, shown.Length - 1).TrimEnd();
                shown += "…";
            }
            var nameRaw = new GUIStyle(nameStyle) { clipping = TextClipping.Clip };
            // Clipped so a long name never runs into the bonus column.
            GUI.Label(new Rect(line.x, line.y, Mathf.Min(nameW, nameSpace), line.height), shown, nameRaw);
            // Overflow lets the bonus text draw past its capped width instead of being cut.
            var bonusRaw = new GUIStyle(Tag(meter)) { clipping = TextClipping.Overflow };
            GUI.Label(new Rect(line.xMax - bonusW, line.y, bonusW, line.height), shownLine, bonusRaw);
            return shownExtra;
        }

        /// <summary>Werkbank per vak: uitrusten en de kast optuigen.</summary>
        void ShopForSlot(ItemSlot slot)
        {
            // Tab, tier and page are reset so the shop opens fresh on this slot.
            _tab = 0;
            _shopSlot = (int)slot;
            _shopTier = DefaultShopTier();
            _page = 0;
            // If no Navigate handler is set, the shop state is still stored but no page change
            // happens.
            Navigate?.Invoke("shop-modules");
        }
    }
}
