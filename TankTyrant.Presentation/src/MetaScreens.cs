/*
 * Draws the clan flag panel, the flag designer and the clan admin lists for inviting players,
 * answering join requests and managing members. DrawClanFlagPanel decodes the profile's saved flag
 * and previews it. For a leader it offers a button that puts a copy of that design into _flagEdit.
 * DrawClanFlagDesigner then edits that copy in place every frame and sends it with
 * GameServer.SaveClanFlag, clearing _flagEdit once the save succeeds. OpenClanTab loads the
 * friends or join-request lists that the invite and request views read, and both views share
 * _clanAdminScroll. DrawMemberActions uses _clanConfirm for a two-step confirm before a kick or a
 * leader handover.
 */
using System;
using System.Collections.Generic;
using static TankTyrant.Presentation.Game.GameServer;
using TankTyrant.Meta;
using TankTyrant.Pad;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class MetaScreens
    {
        private readonly PlayerProfile _profile;

        public System.Action StartTutorial, StartTour;

        public const float NavHeight = 60f;

        public System.Func<bool> ShowJoinStreamer;

        public static System.Func<IList<string>> OnlineFriendNames;

        private int _tab;

        public System.Action<string> Navigate;

        private bool _navMenu;
        private static GUIStyle _openTabStyle, _openTabShadow;

        public bool TutorialPick;

        private int _page, _shopTier;
        private Vector2 _inventoryScroll;
        private (string, bool)? _confirmBuy;
        private (long, bool)? _confirmUpgrade;
        private long _confirmSell = -1;
        private string _shopSelected;
        private const int PageSize = 12;
        private const float CardW = 236f, CardH = 158f, Gap = 8f, ShopSideW = 230f;
        private Vector2 _gridScroll;
        private bool _dragFromScrollbar;
        private static GUIStyle _keyTileLabel;

        private System.Collections.Generic.List<ItemDefinition> _cache;
        private string _cacheKey;

        private static Texture2D _iconCredits, _iconTyrium, _iconTokens;

        private Vector2 _statsScroll, _slotsScroll;
        private bool _shotsEasyWas;

        private string _nameEdit, _nameMessage, _transferCode, _transferMessage, _linkCode, _linkMessage;
        private bool _transferAsking, _linkAsking, _linkOpen;
        private string _confirmKit;
        private Vector2 _createFormScroll;
        private float _createFormH;
        private static GUIStyle _createTitle;

        private const float SlotRowH = 50f, SlotGap = 4f, SlotStep = SlotRowH + SlotGap;
        private const float SlotHeadGap = 8f;
        private const float GroupGap = 18f;
        private bool _treeTab;
        private (long Uid, int Slot)? _destroyKit;
        private const float StatRowH = 19f;
        private (string id, int rank)? _treeCell = null;
        private string _slotAsk;
        private long _kitPick = -1, _upgradePick = -1, _specialtyItem = -1, _specialtyChoice = -1;
        private int _gemSocket = -1;
        private Vector2 _specialtyScroll;
        private string _fxScrollTo;

        private string _undoMessage;
        private bool _undoBusy;

        public bool TyriumPopupOpen, TokensPopupOpen;
        private long _buyStartUnits;
        private float _buyPollAt;
        private string _buyMessage;
        private static Texture2D _crystal;

        private const string SetsSlot = "__sets";
        private bool _wardrobe, _onlySets, _wishlistView;
        private ChibiCatalog.Item _tryOn, _tryOnNext;
        private Vector2 _avatarScroll;
        private string _setHeldId;
        private int _lookKind, _lookTarget;
        private Vector2 _lookScroll;
        private string _tryDecoration, _tryDecorationNext, _divCategory;
        private Vector2 _fxScroll;
        private int _paintFilter;
        private Vector2 _setsScroll;
        private bool _rankSetTried;
        private static Texture2D _heart, _heartGlow;
        private string _focusKey;
        private bool _focusScroll;
        private float _focusAt;
        private static GUIStyle _sliderTrack, _sliderThumb;
        private PendingLook _pendingLook;
        private static GUIStyle _smallButton;
        private OwnedTank _kitShareTank;

        private string _medalFullId;
        private float _medalFullAt;
        private Vector2 _medalScroll;
        private bool _dreamCopied;
        private Vector2 _pickScroll, _statScroll, _dreamTankScroll;
        private float _dreamTankH;
        private static GUIStyle _statLine;

        private int _boardMode;
        private GameServer.Board _board;
        private string _boardError;
        private Vector2 _boardScroll;
        private bool _boardRealOnly, _boardFriends;
        private string _boardFriendsFor;
        private bool _boardShots;
        private const int ClansBoard = 3;
        private GameServer.ClanBoard _clanBoard;
        private static Texture2D _checkMark;
        private Vector2 _clanBoardScroll;
        private bool _classesTab;
        private bool _toGamer;

        private const int NoobSetsTab = 9;
        private bool _noobTyriumTab;
        private Vector2 _noobShopScroll;
        private string _noobShopMessage;
        private (ChibiSets.Set, List<SetPiece>, bool) _noobSetPopup;
        private string _noobScrollTo;
        private List<string> _rankSetPopup;
        private List<string> _rankPremiumAsk;
        private (ChibiSets.Set, List<SetPiece>)? _premiumAsk;
        private int _noobCategory;
        private Vector2 _noobItemsScroll;
        private const int BoosterKind = 6;
        private LookEntry _noobPopup;
        private bool _noobOutfitOpen, _noobWardrobeView, _noobWishView;

        /// <summary>The clan's current flag on a tank and as cloth, with a
        /// design button for the leader.</summary>
        private void DrawClanFlagPanel(Rect r, bool leader)
        {
            // Faint backdrop for the whole panel; the title sits in the top 32 pixels and content
            // starts 40 pixels down.
            NeonGui.Fill(r, new Color(1, 1, 1, 0.03f));
            TextFit.Label(new Rect(r.x + 12, r.y + 6, r.width - 24, 26),
                "<b>" + T("clan.flag_title") + "</b>", NeonGui.Label);
            // A null result takes the "no flag" branch, which shows only a hint text and leaves 56
            // pixels before the leader's button.
            var design = ClanFlagDesign.Decode(_profile.ClanFlag);
            float y = r.y + 40;
            if (design == null)
            {
                TextFit.Label(new Rect(r.x + 12, y, r.width - 24, 50),
                    "<color=#A8AEC2>" + T("clan.flag_none") + "</color>",
                    new GUIStyle(NeonGui.Small) { wordWrap = true });
                y += 56;
            }
            else
            {
                // The preview key is "clan:" plus the saved design string, and the same key feeds
                // the tank showcase, the cloth flag and the sticker lookup.
                var id = "clan:" + _profile.ClanFlag;
                // The stage takes 45% of the height left below y, capped at 220; with 400 pixels
                // left it gets 180.
                float stageH = Mathf.Min(220, (r.yMax - y) * 0.45f);
                TankShowcase.Draw(new Rect(r.x + 6, y, r.width - 12, stageH), _profile.Avatar,
                    Palette.Player, Time.unscaledTime, flagIds: new[] { id, null, null },
                    stickerIds: new[] { id, null });
                y += stageH + 8;
                // The flag gets 55% of the inner width, capped at 160; a 300-wide panel gives 264
                // * 0.55 = 145.2.
                float flagW = Mathf.Min((r.width - 36) * 0.55f, 160);
                // Keeps the cloth at a 120:88 aspect, so a 160-wide flag is about 117.3 high.
                float flagH = flagW * 88f / 120f;
                FlagCloth.Draw(new Rect(r.x + 12, y, flagW, flagH), BrulArt.FindFlag(id));
                var sticker = BrulArt.Texture(BrulArt.FindSticker(id).file);
                // IMGUI runs this method for layout and input events too, so the texture is drawn
                // only on Repaint, and only when the sticker texture was found.
                if (sticker != null && Event.current.type == EventType.Repaint)
                    GUI.DrawTexture(new Rect(r.x + 24 + flagW, y + flagH * 0.1f,
                        r.width - 36 - flagW, flagH * 0.8f), sticker,
                        ScaleMode.ScaleToFit, true);
                y += flagH + 10;
                TextFit.Label(new Rect(r.x + 12, y, r.width - 24, 54),
                    "<color=#AAB>" + T("clan.flag_hint") + "</color>",
                    new GUIStyle(NeonGui.Small) { wordWrap = true });
                y += 58;
            }
            // The && short-circuits, so for non-leaders the design button is neither drawn nor
            // clickable.
            if (leader && NavGui.Button(new Rect(r.x + 12, y, r.width - 24, 32),
                T("clan.flag_design"), SmallButton))
            {
                // Cloning gives the designer its own copy to change, so editing never alters the
                // decoded design or ClanFlagDesign.Default; with no saved flag the editor starts
                // from Default.
                _flagEdit = (design ?? ClanFlagDesign.Default).Clone();
                // The designer opens with the first body color selected.
                _flagColorSlot = 0;
            }
        }

        /// <summary>Screenshot scene hook: the flag panel showing a given design, as a leader sees it.</summary>
        internal void ShotsFlagPanel(Rect r, string design)
        {
            // Writes the given design into the live profile before drawing, so the profile keeps
            // this value afterwards.
            _profile.ClanFlag = design;
            DrawClanFlagPanel(r, true);
        }

        /// <summary>Screenshot scene hook: the designer opened on a given design.</summary>
        internal void ShotsFlagDesigner(Rect r, string design)
        {
            // ??= keeps any design already being edited, so the given design only seeds the editor
            // on the first call while _flagEdit is null.
            _flagEdit ??= (ClanFlagDesign.Decode(design) ?? ClanFlagDesign.Default).Clone();
            DrawClanFlagDesigner(r);
        }

        // In-game flag designer: tank and flag preview, pattern and emblem grids,
        // color slots, palette and HSV sliders.
        private ClanFlagDesign _flagEdit;
        /// <summary>
        /// Selects which color the palette and sliders edit: 0 to 2 index d.Colors, and 3 means
        /// d.EmblemColor.
        /// </summary>
        private int _flagColorSlot;
        /// <summary>
        /// Scroll offset of the pattern and emblem grid; it also drives the culling of off-screen
        /// cells.
        /// </summary>
        private Vector2 _flagScroll;
        private void DrawClanFlagDesigner(Rect r)
        {
            // d is the same object as _flagEdit, so every change below persists into the next
            // frame without an explicit write-back.
            var d = _flagEdit;
            // Re-encoded every frame, so the tank, cloth and sticker previews follow each edit as
            // soon as it is made.
            var id = "clan:" + d.Encode();
            UiKit.Draw(r, "panel");
            // composition dock: both flags over the leader's own tank
            var dock = new Rect(r.x + 12, r.y + 12, Mathf.Min(420, r.width * 0.38f),
                r.height - 24);
            // The tank stage gets 55% of the dock height, capped at 300, and the cloth flag goes
            // 10 pixels below it.
            float stageH = Mathf.Min(dock.height * 0.55f, 300);
            TankShowcase.Draw(new Rect(dock.x, dock.y, dock.width, stageH), _profile.Avatar,
                Palette.Player, Time.unscaledTime, flagIds: new[] { id, null, null },
                stickerIds: new[] { id, null });
            float flagW = Mathf.Min(dock.width * 0.55f, 220);
            float flagH = flagW * 88f / 120f;
            FlagCloth.Draw(new Rect(dock.x, dock.y + stageH + 10, flagW, flagH), BrulArt.FindFlag(id));
            var sticker = BrulArt.Texture(BrulArt.FindSticker(id).file);
            if (sticker != null && Event.current.type == EventType.Repaint)
                GUI.DrawTexture(new Rect(dock.x + flagW + 16, dock.y + stageH + 20, 110, 80),
                    sticker, ScaleMode.ScaleToFit, true);
            // controls: pattern grid (32) + emblem grid (108) + color swatches + sliders
            float rx = dock.xMax + 24, rw = (r.xMax - 12) - rx, cy = r.y + 12;
            // Reserves 52 pixels for the footer plus 234 for the controls under the grid (8 gap,
            // 28 label, 40 swatches, 74 palette, 3 × 28 sliders), with at least 120 pixels of
            // grid.
            var grid = new Rect(rx, cy, rw, Mathf.Max(120, r.yMax - 52 - 234 - cy));
            // Each cell is 64 wide on a 70 step; with rw = 500, (500 - 18 + 6) / 70 gives 6 per
            // row, and at least 1.
            int perRow = Mathf.Max(1, (int)((rw - GroupGap + 6) / 70));
            const float rowH = 48.24f;
            // Ceiling division of the 32 patterns and 108 emblems; at 6 per row that is 6 and 18
            // rows.
            int pRows = (32 + perRow - 1) / perRow, eRows = (108 + perRow - 1) / perRow;
            // Two 28-pixel headers, the rows and two 8-pixel gaps; at 6 per row this is 72 + 24 ×
            // 48.24 = 1229.76 pixels of content.
            float content = 28 + pRows * rowH + 8 + 28 + eRows * rowH + 8;
            _flagScroll = UiKit.BeginScroll(grid, _flagScroll,
                new Rect(0, 0, rw - GroupGap, content), false, false);
            float gy = 0;
            TextFit.Label(new Rect(0, gy, rw - GroupGap, 24), "<b>" + T("clan.flag_pattern") + "</b>", NeonGui.Label);
            gy += 28;
            for (int i = 0; i < 32; i++)
            {
                var cellR = new Rect(i % perRow * 70, gy + i / perRow * rowH, 64, rowH - 6);
                // Cells wholly above or below the visible scroll window are skipped, so only
                // on-screen thumbnails are drawn and clickable.
                if (cellR.yMax < _flagScroll.y || cellR.y > _flagScroll.y + grid.height) continue;
                // Each thumbnail is a copy of the current design with this pattern and no emblem,
                // so patterns preview in the chosen colors.
                var cell = d.Clone(); cell.Pattern = i; cell.Emblem = 0;
                // The thumbnail texture is looked up by the encoded cell design, and the frame
                // marks the pattern currently chosen.
                if (IconButton(cellR, "clan:" + cell.Encode() + "#cell", d.Pattern == i))
                    d.Pattern = i;
            }
            gy += pRows * rowH + 8;
            TextFit.Label(new Rect(0, gy, rw - GroupGap, 24), "<b>" + T("clan.flag_emblem") + "</b>", NeonGui.Label);
            gy += 28;
            for (int i = 0; i < 108; i++)
            {
                var cellR = new Rect(i % perRow * 70, gy + i / perRow * rowH, 64, rowH - 6);
                if (cellR.yMax < _flagScroll.y || cellR.y > _flagScroll.y + grid.height) continue;
                // Emblem thumbnails keep the current pattern and colors and vary only the emblem.
                var cell = d.Clone(); cell.Emblem = i;
                if (IconButton(cellR, "clan:" + cell.Encode() + "#cell", d.Emblem == i))
                    d.Emblem = i;
            }
            // Closes the scroll view that UiKit.BeginScroll opened above; the color controls must
            // come after it to sit outside the scrolled area.
            GUI.EndScrollView();
            cy = grid.yMax + 8;
            TextFit.Label(new Rect(rx, cy, rw, 24), "<b>" + T("clan.flag_colors") + "</b>", NeonGui.Label);
            cy += 28;
            // Four slot buttons on a 150-pixel step: three body colors, then the emblem color,
            // each with a swatch of its present value.
            for (int i = 0; i < 4; i++)
            {
                int c = i < 3 ? d.Colors[i] : d.EmblemColor;
                var slotR = new Rect(rx + i * 150, cy, 144, 32);
                if (NeonGui.Choice(slotR, i < 3 ? T("clan.flag_color", i + 1) : T("clan.flag_emblem_color"), _flagColorSlot == i))
                    _flagColorSlot = i;
                NeonGui.Fill(new Rect(slotR.xMax - 26, slotR.y + 6, 20, 20), ClanFlagArt.Rgb(c));
            }
            cy += 40;
            // cur is the working color of the selected slot as a packed 0xRRGGBB int; a palette
            // click or slider move changes it, and it is written back below.
            int cur = _flagColorSlot < 3 ? d.Colors[_flagColorSlot] : d.EmblemColor;
            for (int i = 0; i < FlagPalette.Length; i++)
            {
                // Palette swatches run 10 per row on a 34-pixel step; the 74 pixels added after
                // the loop cover two such rows.
                var sw = new Rect(rx + i % 10 * 34, cy + i / 10 * 34, 30, 30);
                NeonGui.Fill(sw, ClanFlagArt.Rgb(FlagPalette[i]));
                if (FlagPalette[i] == cur) NeonGui.Frame(sw, Color.white, 2);
                if (NavGui.Button(sw, GUIContent.none, GUIStyle.none)) cur = FlagPalette[i];
            }
            cy += 74;
            // The sliders start each frame from the HSV of the working color.
            Color.RGBToHSV(ClanFlagArt.Rgb(cur), out float h, out float s, out float v);
            var names = new[] { "clan.flag_hue", "clan.flag_saturation", "clan.flag_brightness" };
            float[] vals = { h, s, v };
            for (int i = 0; i < 3; i++)
            {
                TextFit.Label(new Rect(rx, cy, 130, 24), T(names[i]), NeonGui.Small);
                float nv = NavGui.HorizontalSlider(new Rect(rx + 136, cy + 6, Mathf.Min(300, rw - 140), 20), vals[i], 0, 1);
                // cur is rebuilt only when a slider has actually moved, so an untouched color is
                // not requantized through HSV every frame.
                if (!Mathf.Approximately(nv, vals[i]))
                {
                    vals[i] = nv;
                    // The cast to Color32 quantizes each channel to 0–255 before packing.
                    var col = (Color32)Color.HSVToRGB(vals[0], vals[1], vals[2]);
                    // Packs the channels as 0xRRGGBB; for example (255, 128, 0) gives 0xFF8000,
                    // which is 16744448.
                    cur = (col.r << 16) | (col.g << 8) | col.b;
                }
                cy += 28;
            }
            // Writes the working color back into the selected slot of the edited design.
            if (_flagColorSlot < 3) d.Colors[_flagColorSlot] = cur; else d.EmblemColor = cur;
            var footY = r.yMax - 46;
            // Save and Cancel are disabled while a GameServer request is in flight.
            GUI.enabled = GameServer.Busy == 0;
            // Saves the encoded design; only a successful save closes the designer, so after an
            // error the edits stay open to retry, and the error goes to Done.
            if (NavGui.Button(new Rect(rx, footY, 200, 34), "<b>" + T("clan.flag_save") + "</b>", SmallButton))
                GameServer.SaveClanFlag(_profile, d.Encode(), e =>
                {
                    if (e == null) _flagEdit = null;
                    Done(e);
                });
            if (NavGui.Button(new Rect(rx + 210, footY, 160, 34), T("clan.flag_cancel"), SmallButton))
                _flagEdit = null;
            GUI.enabled = GameServer.Busy == 0;
        }

        /// <summary>An icon button: image filling the cell on a chip, accent frame
        /// when selected. True on click.</summary>
        private static bool IconButton(Rect b, string file, bool selected)
        {
            // The accent tint marks the selected cell; other cells get a faint chip.
            NeonGui.Fill(b, selected ? new Color(1f, 0.69f, 0.36f, 0.18f) : new Color(1, 1, 1, 0.04f));
            var tex = BrulArt.Texture(file);
            // The image is inset 4 pixels and drawn only on Repaint, and only if the texture
            // exists.
            if (tex != null && Event.current.type == EventType.Repaint)
                GUI.DrawTexture(new Rect(b.x + 4, b.y + 4, b.width - 8, b.height - 8), tex,
                    ScaleMode.ScaleToFit, true);
            if (selected)
                NeonGui.Frame(b, new Color(1f, 0.69f, 0.36f, 0.9f));
            // An invisible button over the whole cell supplies the click result.
            return NavGui.Button(b, GUIContent.none, GUIStyle.none);
        }

        private int _clanTab;  // 0 members, 1 invite, 2 join requests, 3 battles
        private const int BattlesTab = 3;
        public const long ClanRenameTyrium = 500L;
        private Vector2 _clanScroll, _clanAdminScroll;
        private string _clanNote;
        private List<Clan> _clanResults;
        private List<Friend> _clanFriends;
        private (string who, string what)? _clanConfirm;  // inline: kick | lead
        private List<GameServer.JoinRequest> _joinRequests;
        private bool _confirmLeave;
        private string _clanMessage;
        private bool _clanLoaded;

        private void OpenClanTab(int tab)
        {
            _clanTab = tab;
            // Clears any pending confirm and note, and resets the scroll that the invite and
            // request lists share, so a switch does not carry over an offset or a half-finished
            // action.
            _clanConfirm = null;
            _clanNote = null;
            _clanAdminScroll = Vector2.zero;
            // The invite tab reloads friends on every open; a null list becomes empty, which marks
            // it as loaded.
            if (tab == 1)
                GameServer.Friends(_profile, (list, _) =>
                    _clanFriends = list?.friends ?? new List<Friend>());
            if (tab == 2) RefreshJoinRequests();
        }

        private void RefreshJoinRequests()
        {
            GameServer.FetchJoinRequests(_profile, (list, e) =>
            {
                // A null list becomes empty so the view shows its "no requests" message instead of
                // an unloaded state; the error goes to Done.
                _joinRequests = list ?? new List<GameServer.JoinRequest>();
                Done(e);
            });
        }

        /// <summary>Invite by code, or pick from the friends list; either way
        /// it is one backend rpc.</summary>
        private void DrawClanInvite(Rect r)
        {
            const float btnW = 140f, inviteGap = GroupGap;
            float ry = r.y;
            // The send button sits 18 + 150 pixels in from the right edge, and the code field
            // fills the gap between its label and the button, at least 100 wide.
            var sendR = new Rect(r.xMax - inviteGap - 150, ry, btnW, 30);
            var fieldR = new Rect(r.x, ry, 170, 30);
            TextFit.Label(fieldR, T("clan.invite_code"), NeonGui.Small);
            // At most 9 characters, which leaves room for 8 code characters plus one hyphen.
            _inviteCode = NavGui.TextField(new Rect(r.x + 170, ry,
                Mathf.Max(100, sendR.x - 10 - (r.x + 170)), 30), _inviteCode, 9);
            // Send is enabled only when the code has exactly 8 characters after removing hyphens
            // and trimming; "ABCD-1234" counts as 8.
            GUI.enabled = GameServer.Busy == 0 && _inviteCode.Replace("-", "").Trim().Length == 8;
            if (NavGui.Button(sendR, T("clan.invite_send"), SmallButton))
            {
                // Sends the trimmed code with any hyphen kept; the code path passes null for the
                // player id.
                var code = _inviteCode.Trim();
                GameServer.InviteToClan(_profile, null, code, e =>
                {
                    Done(e);
                    // On success the note shows the code in upper case and the field is cleared.
                    if (e == null) { _clanNote = T("clan.invite_sent", code.ToUpperInvariant()); _inviteCode = ""; }
                });
            }
            GUI.enabled = GameServer.Busy == 0;
            float ty = ry + 44;
            TextFit.Label(new Rect(r.x, ty, r.width, 24), "<b>" + T("clan.invite_friends") + "</b>", NeonGui.Label);
            // Hides friends who already appear in GameServer.ClanMembers.
            var friends = (_clanFriends ?? new List<Friend>()).FindAll(f =>
                !GameServer.ClanMembers.Exists(m => m.playerId == f.playerId));
            // The empty message appears only after friends have loaded; while _clanFriends is null
            // nothing is shown.
            if (_clanFriends != null && friends.Count == 0)
                TextFit.Label(new Rect(r.x, ty + 28, r.width, 24),
                    "<color=#A8AEC2>" + T("clan.invite_no_friends") + "</color>", NeonGui.Small);
            const float itemH = 32f;
            var list = new Rect(r.x, ty + 28, r.width, r.yMax - ty - 28);
            _clanAdminScroll = UiKit.BeginScroll(list, _clanAdminScroll,
                new Rect(0, 0, list.width - inviteGap, friends.Count * itemH), false, false);
            for (int i = 0; i < friends.Count; i++)
            {
                var f = friends[i];
                var fr = new Rect(0, i * itemH, list.width - inviteGap, itemH - 2);
                NeonGui.Fill(fr, new Color(1, 1, 1, i % 2 == 0 ? 0.03f : 0.06f));
                NeonGui.Fill(new Rect(fr.x + 10, fr.y + 11, 8, 8),
                    f.online ? UiKit.Green : new Color(1, 1, 1, 0.2f));
                TextFit.Label(new Rect(fr.x + 26, fr.y, 320, fr.height), f.name, NeonGui.Label);
                // Invites by player id with a null code; f is a new variable on each pass, so each
                // callback names its own friend.
                if (NavGui.Button(new Rect(fr.xMax - 150, fr.y + 2, 140, 26), T("clan.invite_send"), SmallButton))
                    GameServer.InviteToClan(_profile, f.playerId, null, e =>
                    {
                        Done(e);
                        if (e == null) _clanNote = T("clan.invite_sent", f.name);
                    });
            }
            GUI.EndScrollView();
        }

        private void DrawClanRequests(Rect r)
        {
            var list = _joinRequests ?? new List<GameServer.JoinRequest>();
            // Same rule as the invite list: the empty message needs a loaded, empty list.
            if (_joinRequests != null && list.Count == 0)
                TextFit.Label(new Rect(r.x, r.y, r.width, 24),
                    "<color=#A8AEC2>" + T("clan.no_requests") + "</color>", NeonGui.Small);
            const float itemH = 32f;
            var view = new Rect(r.x, r.y, r.width, r.height);
            _clanAdminScroll = UiKit.BeginScroll(view, _clanAdminScroll,
                new Rect(0, 0, view.width - GroupGap, list.Count * itemH), false, false);
            for (int i = 0; i < list.Count; i++)
            {
                var j = list[i];
                var rr = new Rect(0, i * itemH, view.width - GroupGap, itemH - 2);
                NeonGui.Fill(rr, new Color(1, 1, 1, i % 2 == 0 ? 0.03f : 0.06f));
                TextFit.Label(new Rect(rr.x + 10, rr.y, 360, rr.height), j.name, NeonGui.Label);
                // Accept and decline both refetch the list after the answer, whether or not it
                // failed, so handled requests drop out.
                if (NavGui.Button(new Rect(rr.xMax - 300, rr.y + 2, 140, 26), T("clan.request_accept"), SmallButton))
                    GameServer.AnswerJoinRequest(_profile, j.playerId, true, e =>
                    { Done(e); RefreshJoinRequests(); });
                if (NavGui.Button(new Rect(rr.xMax - 150, rr.y + 2, 140, 26), T("clan.request_decline"), SmallButton))
                    GameServer.AnswerJoinRequest(_profile, j.playerId, false, e =>
                    { Done(e); RefreshJoinRequests(); });
            }
            GUI.EndScrollView();
        }

        private void DrawMemberActions(Rect r, Member m, bool leader, bool officer)
        {
            // Nothing is shown for the player's own row or on rows narrower than 120 pixels.
            // Leaders act on anyone else, officers only on role-0 members, and plain members on
            // nobody.
            if (m.playerId == _profile.ServerPlayerId || (!leader && (!officer || m.role != 0)) || r.width < 120)
                return;
            // Matches only when a confirm is pending with both parts set and it targets this row's
            // member; other rows keep their normal buttons.
            if (_clanConfirm is ({ } who, { } what) && who == m.playerId)
            {
                TextFit.Label(new Rect(r.x, r.y, r.width - 150, r.height),
                    "<color=" + Palette.Bad("#FF8A6A") + ">" + T(what == "lead" ? "clan.lead_sure" : "clan.kick_sure", m.name) + "</color>",
                    new GUIStyle(NeonGui.Small) { alignment = TextAnchor.MiddleRight, clipping = TextClipping.Clip });
                // Clears the confirm before the call so the row goes back to normal; "lead" sets
                // role 2 and anything else kicks.
                if (NavGui.Button(new Rect(r.xMax - 144, r.y, 70, r.height), T("garage.yes_plain"), SmallButton))
                {
                    _clanConfirm = null;
                    if (what == "lead")
                        GameServer.SetClanRole(_profile, m.playerId, 2, e => Done(e));
                    else
                        GameServer.KickFromClan(_profile, m.playerId, e => Done(e));
                }
                if (NavGui.Button(new Rect(r.xMax - 70, r.y, 70, r.height), T("garage.no"), SmallButton))
                    _clanConfirm = null;
                // While confirming, the normal buttons for this row are not drawn.
                return;
            }
            const float btnW = 110f, btnGap = 4f;
            // Sizes three buttons with two gaps to fit, capped at 110; a 300-wide row gives (300 -
            // 8) / 3 ≈ 97.3.
            var w = Mathf.Min(btnW, (r.width - btnGap * 2) / 3);
            float x = r.x;
            if (leader)
            {
                // Toggles between officer (1) and member (0) at once, with no confirm.
                if (NavGui.Button(new Rect(x, r.y, w, r.height), T(m.role == 1 ? "clan.make_member" : "clan.make_officer"), SmallButton))
                    GameServer.SetClanRole(_profile, m.playerId, m.role == 1 ? 0 : 1, e => Done(e));
                x += w + btnGap;
                // Handing over leadership only arms the confirm; the change is sent from the
                // confirm row.
                if (NavGui.Button(new Rect(x, r.y, w, r.height), T("clan.make_leader"), SmallButton))
                    _clanConfirm = (m.playerId, "lead");
                x += w + btnGap;
            }
            // Kicking also goes through the confirm; for an officer it is the only button and sits
            // at the row's left edge.
            if (NavGui.Button(new Rect(x, r.y, w, r.height), T("clan.kick"), SmallButton))
                _clanConfirm = (m.playerId, "kick");
        }
    }
}
