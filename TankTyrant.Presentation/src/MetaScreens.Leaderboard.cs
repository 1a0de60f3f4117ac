/*
 * Draws the leaderboard screen and, for a player without a clan, the clan screen's invite, create
 * and search panel, as Unity IMGUI code that runs on every frame. Board data arrives through
 * GameServer callbacks into the shared fields _board, _clanBoard and _boardError. Each callback
 * compares the mode and filters it captured when the request was sent with the current ones, and
 * drops the answer if they differ. DrawLeaderboard fetches again once _boardFetchedAt is more than
 * a minute old, and the friends switch, tab clicks and OpenLeaderboard force an earlier fetch. The
 * pilot board's header and rows share one column layout built by Columns.
 */
using System;
using System.Collections.Generic;
using TankTyrant.Bots;
using TankTyrant.Meta;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class MetaScreens
    {
        // The board opens on whatever it last drew — refresh on arrival instead.
        public void OpenLeaderboard()
        {
            // Time.unscaledTime is never negative, so the gap to -100 is at least 100 seconds,
            // which passes the 60 second check on the next DrawLeaderboard frame and starts a
            // fetch at once.
            _boardFetchedAt = -100;
        }

        /// <summary>
        /// Lays out top to bottom inside r: a band of pending invites if there are any, then the
        /// create form, then search with its result list, which takes whatever height is left.
        /// </summary>
        void DrawNoClan(Rect r)
        {
            var invites = GameServer.ClanInvites;
            if (invites.Count > 0)
            {
                TextFit.Label(new Rect(r.x, r.y, r.width, 26), "<b>" + T("clan.invites_title") + "</b>", NeonGui.Label);
                // At most three invites are drawn, 34 px apart, starting 30 px below the title.
                for (var i = 0; i < invites.Count && i < 3; i++)
                {
                    var inv = invites[i];
                    var row = new Rect(r.x, r.y + 30 + i * 34, r.width, 30);
                    NeonGui.Fill(row, new Color(1f, 0.82f, 0.29f, 0.1f));
                    TextFit.Label(new Rect(row.x + 10, row.y, 520, row.height),
                        "<b>" + inv.name + "</b>  <color=#FFD24A>[" + inv.tag + "]</color>  <color=#AAB>" +
                        T("clan.invited_by", inv.from) + "</color>", NeonGui.Label);
                    TextFit.Label(new Rect(row.x + 540, row.y, 160, row.height),
                        T("clan.members", inv.members, inv.memberSlots > 0 ? inv.memberSlots : 10),
                        NeonGui.Small);
                    if (NavGui.Button(new Rect(row.xMax - 300, row.y + 2, 140, 26), T("clan.invite_accept"), SmallButton))
                        GameServer.AnswerInvite(_profile, inv.clanId, true, Done);
                    if (NavGui.Button(new Rect(row.xMax - 150, row.y + 2, 140, 26), T("clan.invite_decline"), SmallButton))
                        GameServer.AnswerInvite(_profile, inv.clanId, false, Done);
                }
                // Height used by the invite band, so the form moves below it. With two invites it
                // is 30 + 2*34 + 16 = 114, and with five it is capped at three rows, 148.
                var bandH = 30 + Mathf.Min(3, invites.Count) * 34 + 16;
                // Moving r down and shrinking it by the same amount keeps r.yMax fixed, so the
                // search list still ends where it did.
                r = new Rect(r.x, r.y + bandH, r.width, r.height - bandH);
            }
            TextFit.Label(new Rect(r.x, r.y, r.width, 26), "<b>" + T("clan.create_title") + "</b>", NeonGui.Label);
            TextFit.Label(new Rect(r.x, r.y + 32, 80, 30), T("clan.name"), NeonGui.Small);
            // The name field takes at most 32 characters and the tag field 5. Both are trimmed
            // only when sent.
            _clanName = NavGui.TextField(new Rect(r.x + 80, r.y + 32, 280, 30), _clanName, 32);
            TextFit.Label(new Rect(r.x + 376, r.y + 32, 60, 30), T("clan.tag"), NeonGui.Small);
            _clanTag = NavGui.TextField(new Rect(r.x + 430, r.y + 32, 90, 30), _clanTag, 5);
            // Creating a clan costs 100000 credits. The same figure is checked here, shown on the
            // button and taken off after success.
            var affordable = _profile.Credits >= 100000L;
            // The &= keeps any disable already in force and adds affordability, so the hold button
            // only works when both allow it.
            GUI.enabled &= affordable;
            if (HoldConfirm.Button(new Rect(r.x + 536, r.y + 32, 260, 30),
                    T("clan.create_cost", 100000L.ToString("N0")), SmallButton))
                GameServer.CreateClan(_profile, _clanName.Trim(), _clanTag.Trim(), e =>
                {
                    if (e == null)
                    {
                        // Credits are taken off locally only when the server reports no error, and
                        // Changed runs before Done is told the result.
                        _profile.Credits -= 100000L;
                        Changed();
                    }
                    Done(e);
                });
            // Re-enables controls for the rest of the panel based only on whether the server is
            // idle, undoing the affordability limit.
            GUI.enabled = GameServer.Busy == 0;
            if (!affordable)
                TextFit.Label(new Rect(r.x + 806, r.y + 32, 400, 30),
                    "<color=#FFB05C>" + T("clan.create_need", 100000L.ToString("N0")) + "</color>", NeonGui.Small);
            var y = r.y + 90;
            TextFit.Label(new Rect(r.x, y, r.width, 26), "<b>" + T("clan.join_title") + "</b>", NeonGui.Label);
            _clanSearch = NavGui.TextField(new Rect(r.x, y + 32, 360, 30), _clanSearch, 32);
            // Besides the button, a search starts on its own when results are null and _clanLoaded
            // is set. Assigning an empty list at once stops this from firing again on every frame
            // while the request is pending.
            if (NavGui.Button(new Rect(r.x + 376, y + 32, 160, 30), T("clan.search"), SmallButton) || (_clanResults == null && _clanLoaded))
            {
                _clanResults = new List<GameServer.Clan>();
                GameServer.Search(_clanSearch, (list, e) =>
                {
                    // A null answer becomes an empty list, so the automatic search does not start
                    // again.
                    _clanResults = list ?? new List<GameServer.Clan>();
                    Done(e);
                });
            }
            // The result list starts 72 px below the join title and runs to the bottom of r.
            var listRect = new Rect(r.x, y + 72, r.width, r.yMax - y - 72);
            var shown = _clanResults ?? new List<GameServer.Clan>();
            _clanScroll = UiKit.BeginScroll(listRect,
                _clanScroll, new Rect(0, 0, listRect.width - GroupGap, shown.Count * 34), false, false);
            for (var i = 0; i < shown.Count; i++)
            {
                var c = shown[i];
                var row = new Rect(0, i * 34, listRect.width - GroupGap, 30);
                NeonGui.Fill(row, new Color(1, 1, 1, i % 2 == 0 ? 0.03f : 0.06f));
                TextFit.Label(new Rect(row.x + 10, row.y, 420, row.height),
                    "<b>" + c.name + "</b>  <color=#FFD24A>[" + c.tag + "]</color>", NeonGui.Label);
                // Same 10 slot fallback as the invite rows, so a clan at 10 of 10 counts as full.
                var slots = c.memberSlots > 0 ? c.memberSlots : 10;
                TextFit.Label(new Rect(row.x + 440, row.y, 200, row.height),
                    T("clan.members", c.members, slots), NeonGui.Small);
                var full = c.members >= slots;
                var actionR = new Rect(row.xMax - 190, row.y + 2, 180, 26);
                // The branches are checked in order: a full clan shows "full" even when it has
                // invited the player or holds a request, and invite-only is shown only when none
                // of the other cases apply.
                if (full)
                    TextFit.Label(actionR, "<color=#A8AEC2>" + T("clan.full") + "</color>",
                        new GUIStyle(NeonGui.Small) { alignment = TextAnchor.MiddleRight });
                // An invitation waiting on this clan: joining is a yes, no request to make.
                else if (invites.Exists(inv => inv.clanId == c.id))
                {
                    if (NavGui.Button(actionR, T("clan.join"), SmallButton)) GameServer.Join(_profile, c.id, Done);
                }
                // A request already out: offer to call it back — not to send it a second time.
                else if (GameServer.RequestedClans.Contains(c.id))
                {
                    if (NavGui.Button(actionR, T("clan.requested"), SmallButton))
                        GameServer.CancelJoin(_profile, c.id, Done);
                }
                else if (c.acceptsRequests)
                {
                    if (NavGui.Button(actionR, T("clan.ask_join"), SmallButton))
                        GameServer.Join(_profile, c.id, e =>
                        {
                            Done(e);
                            // The confirmation note is set only on success, after Done has handled
                            // the result.
                            if (e == null) _clanNote = T("clan.asked", c.name);
                        });
                }
                else
                    TextFit.Label(actionR, "<color=#A8AEC2>" + T("clan.invite_only") + "</color>",
                        new GUIStyle(NeonGui.Small) { alignment = TextAnchor.MiddleRight });
            }
            // Closes the scroll region opened by UiKit.BeginScroll above.
            GUI.EndScrollView();
        }

        /// <summary>
        /// The account id is part of the key, so each account on the device keeps its own switch.
        /// </summary>
        string BoardFriendsKey => "tt.board.friends." + _profile.ServerPlayerId;

        // The switch is stored per account; the shots run only toggles it for the session.
        bool BoardFriends
        {
            get
            {
                // PlayerPrefs is read again only when the account changes. In the shots run it is
                // never read, and the in-memory value stands.
                if (_boardShots || _boardFriendsFor == _profile.ServerPlayerId)
                    return _boardFriends;
                _boardFriendsFor = _profile.ServerPlayerId;
                // A stored 1 means on. A missing key, any other value or a read that throws all
                // mean off.
                try { _boardFriends = PlayerPrefs.GetInt(BoardFriendsKey, 0) == 1; }
                catch { _boardFriends = false; }
                return _boardFriends;
            }
            set
            {
                _boardFriends = value;
                _boardFriendsFor = _profile.ServerPlayerId;
                // In the shots run the toggle changes only the in-memory value and is never
                // written.
                if (_boardShots) return;
                try
                {
                    PlayerPrefs.SetInt(BoardFriendsKey, value ? 1 : 0);
                    PlayerPrefs.Save();
                }
                catch { }
            }
        }

        // Highlights the own row: in the shots run a player without an id still gets one.
        string BoardMeId => _boardShots && string.IsNullOrEmpty(_profile.ServerPlayerId) ? "shots-me" : _profile.ServerPlayerId;

        /// <summary>
        /// The switch exists in the shots run or for an account GameServer reports as registered.
        /// </summary>
        bool BoardFriendsShown => _boardShots || GameServer.Registered(_profile);

        /// <summary>
        /// Stamps the fetch time first, even in the shots run, so DrawLeaderboard waits another
        /// minute before it calls again.
        /// </summary>
        void FetchBoard()
        {
            _boardFetchedAt = Time.unscaledTime;
            // The shots board fetches nothing.
            if (_boardShots) return;
            // Mode and filters are copied into locals so the callbacks can tell whether the screen
            // changed while the request was out.
            var mode = _boardMode;
            var friends = BoardFriendsShown && BoardFriends;
            // Mode 3 is the clans tab, the one after the BoardModes entries. It has no real-only
            // option, so its staleness check leaves that flag out.
            if (mode == 3)
            {
                GameServer.FetchClanBoard(_profile, (board, error) =>
                {
                    // A clan answer is dropped if the tab or the effective friends filter changed
                    // meanwhile.
                    if (mode != _boardMode || friends != (BoardFriendsShown && BoardFriends)) return;
                    _clanBoard = board;
                    _boardError = error;
                }, friends);
                return;
            }
            var realOnly = _boardRealOnly;
            GameServer.FetchLeaderboard(_profile, BoardModes[mode], (board, error) =>
            {
                // Switching mode or the switch mid-fetch makes the answer about something else now:
                // stale answers are dropped.
                if (mode != _boardMode || realOnly != _boardRealOnly || friends != (BoardFriendsShown && BoardFriends)) return;
                _board = board;
                _boardError = error;
            }, realOnly, friends);
        }

        // The friends filter as a tab with a check box drawn inside it; leading spaces make room
        // for the box.
        Rect DrawFriendsSwitch(float right, float y, float height, int size)
        {
            var label = T("board.friends_only");
            var italic = UiKit.TextStyle(size, TextAnchor.MiddleCenter, null);
            var box = Mathf.Round(size * 0.9f);
            // Width of one space, measured as the difference between "a a" and "aa" and kept at
            // least 1 px so the division below is safe.
            var per = Mathf.Max(1f, TextFit.Width("a a", italic) - TextFit.Width("aa", italic));
            // Number of leading spaces needed to cover the box plus an 8 px gap. At size 15 the
            // box is 14 px, so with a 4 px space this is round(22/4) = 6.
            var sp = Mathf.Max(1, Mathf.RoundToInt((box + 8f) / per));
            var shown = new string(' ', sp) + label;
            // Measured upper-cased. The same w is used below to find where the centred label
            // starts.
            var w = TextFit.Width(shown.ToUpperInvariant(), italic);
            // Tab width is at least 160 px: text plus padding of max(20, 0.6 × height) plus 16. At
            // height 32 that is 20 + 16, so w + 36, rounded up.
            var tw = Mathf.Max(160f, Mathf.Ceil(w + Mathf.Max(20f, height * 0.6f) + 16f));
            // The tab's right edge sits at right, so it grows leftward as the text gets longer.
            var r = new Rect(right - tw, y, tw, height);
            var on = BoardFriends;
            if (UiKit.Tab(r, shown, on, size))
            {
                // Flipping the switch stores the new value, clears both boards, the error and both
                // scroll positions, then fetches at once, so old rows never show under the new
                // filter.
                BoardFriends = !on;
                _board = null;
                _clanBoard = null;
                _boardError = null;
                _boardScroll = _clanBoardScroll = Vector2.zero;
                FetchBoard();
            }
            // When the tab is enabled and hovered, or focused while keyboard navigation is
            // visible, the box moves up one pixel.
            var pop = GUI.enabled && (UiNav.Visible ? UiNav.Focused(r, shown) : r.Contains(Event.current.mousePosition)) ? -1f : 0f;
            // Scale taken from the tab height: height/34 clamped to 0.5–2, times 0.55. At height
            // 32 it is about 0.52.
            var bs = Mathf.Clamp(height / 34f, 0.5f, 2f) * 0.55f;
            // Vertical centre of the box. At height 32, size 15 and not raised: -0.52 + (32 -
            // 3.1)/2 - 1.8 + 0.75 ≈ r.y + 12.9.
            var boxY = r.y + pop - bs + (height - 6 * bs) / 2f - 0.12f * size + 0.05f * size;
            // Left edge of the centred text plus the width of the leading spaces gives the x where
            // the visible label begins. The box ends 8 px left of it.
            var boxedX = r.center.x - w / 2f + sp * per;
            var box2 = new Rect(Mathf.Round(boxedX - 8f - box), Mathf.Round(boxY - box / 2f), box, box);
            // A light rounded square, then a 1.5 px inset fill: highlighted when on, dark when
            // off.
            UiKit.Round(box2, on ? new Color(1f, 0.86f, 0.62f) : new Color(0.78f, 0.81f, 0.9f, 0.9f));
            UiKit.Round(new Rect(box2.x + 1.5f, box2.y + 1.5f, box - 3, box - 3), on ? UiKit.Highlight : new Color(0.07f, 0.08f, 0.13f, 0.95f));
            // The check texture is drawn only during Repaint events.
            if (on && Event.current.type == EventType.Repaint)
                GUI.DrawTexture(new Rect(box2.x + 2, box2.y + 2, box - 4, box - 4), CheckMark, ScaleMode.StretchToFill, true);
            UiMarks.Mark("board.friends", r);
            // The rect is returned so the caller can end its caption where the switch begins.
            return r;
        }

        // The check for the friend-filter switch: 48 px, supersampled at 4×4, white with a warm
        // dark edge.
        static Texture2D CheckMark
        {
            get
            {
                // Built once on first use and kept in the static _checkMark for every later call.
                if (_checkMark != null) return _checkMark;
                var t = _checkMark = new Texture2D(48, 48, TextureFormat.RGBA32, false);
                t.wrapMode = TextureWrapMode.Clamp;
                t.filterMode = FilterMode.Bilinear;
                // Each pixel is sampled on a 4×4 grid, 16 points, for smooth edges.
                const int n = 4;
                // The check is two segments, a to b and b to c, in a unit square.
                var a = new Vector2(0.17f, 0.52f);
                var b = new Vector2(0.41f, 0.76f);
                var c = new Vector2(0.85f, 0.24f);
                for (var py = 0; py < 48; py++)
                for (var px = 0; px < 48; px++)
                {
                    var mid = 0f;
                    var shade = 0f;
                    for (var sy = 0; sy < n; sy++)
                    for (var sx = 0; sx < n; sx++)
                    {
                        // y is flipped because texture row 0 is the bottom row, so the points are
                        // given with y growing downward, as on screen.
                        var p = new Vector2((px + (sx + 0.5f) / n) / 48f, 1f - (py + (sy + 0.5f) / n) / 48f);
                        var d = Mathf.Min(Dist(p, a, b), Dist(p, b, c));
                        // Samples within 0.095 of the stroke count toward the white core, and
                        // those up to 0.15 toward the dark edge.
                        if (d < 0.095f) mid++;
                        else if (d < 0.15f) shade++;
                    }
                    mid /= n * n;
                    shade /= n * n;
                    var warm = new Color(0.25f, 0.12f, 0.02f);
                    // Edge samples weigh 0.55. With 8 core and 8 edge samples: mid 0.5, shade 0.5,
                    // coverage 0.775, colour about 65% of the way from warm brown to white, alpha
                    // 0.775.
                    var cov = mid + shade * 0.55f;
                    var col = cov > 0 ? Color.Lerp(warm, Color.white, mid / cov) : Color.clear;
                    col.a = cov;
                    _checkMark.SetPixel(px, py, col);
                }
                // Uploads the pixels written by SetPixel to the GPU.
                _checkMark.Apply();
                return _checkMark;

                // Distance from p to the segment u-v.
                float Dist(Vector2 p, Vector2 u, Vector2 v)
                {
                    var s = v - u;
                    // Projection of p onto the segment, clamped so points past either end measure
                    // to that endpoint.
                    var k = Mathf.Clamp01(Vector2.Dot(p - u, s) / s.sqrMagnitude);
                    return (p - (u + s * k)).magnitude;
                }
            }
        }

        /// <summary>
        /// Runs once per frame at screen size w × h. The clans tab hands off to DrawClanBoard, and
        /// every other tab draws the pilot board here.
        /// </summary>
        public void DrawLeaderboard(float w, float h)
        {
            UiMenuArt.Backdrop(w, h);
            Header(w, "leaderboard");
            // Asks again once a minute.
            if (Time.unscaledTime - _boardFetchedAt > 60f)
                FetchBoard();
            // The panel sits below a 76 px header with 16 px margins on each side and at the
            // bottom.
            var ph = h - 76 - 16;
            var panelRect = new Rect(16, 76, w - 32, ph);
            Panel(panelRect, T("board.title"));

            var info = new Rect(panelRect.x + 20, panelRect.y + 46, panelRect.width - 40, 64);
            UiKit.Inset(info);
            // Only the board that matches the current tab is used, so totals and places never come
            // from the other kind of board.
            var board = _boardMode == 3 ? null : _board;
            var clan = _boardMode == 3 ? _clanBoard : null;
            var first = new Rect(info.x + 20, info.y + 4, 260, 30);
            // The total reads 0 until a board has loaded.
            UiKit.Text(first, (board != null ? board.total : clan != null ? clan.total : 0).ToString("N0"), 30, TextAnchor.MiddleLeft, UiKit.Gold);
            TextFit.Label(new Rect(info.x + 20, info.y + 36, 260, 20),
                _boardMode == 3 ? T("board.clans").ToLowerInvariant() : T("board.pilots"), NeonGui.Small);
            // A negative online count hides the online figure.
            if (GameServer.OnlineCount >= 0)
            {
                var on = new Rect(info.x + 260, info.y + 4, 200, 30);
                UiKit.Text(on, GameServer.OnlineCount.ToString("N0"), 30, TextAnchor.MiddleLeft,
                    Palette.Online);
                TextFit.Label(new Rect(info.x + 260, info.y + 36, 200, 20), T("board.online"), NeonGui.Small);
            }

            // A clan place counts only when it is above zero. A pilot place needs the server's own
            // row object.
            var placed = _boardMode == 3 ? clan != null && clan.myPlace > 0 : board?.you != null;
            if (placed)
            {
                var r = new Rect(info.xMax - 280, info.y + 4, 260, 30);
                UiKit.Text(r, "#" + (_boardMode == 3 ? clan.myPlace : board.you.place).ToString("N0"), 30,
                    TextAnchor.MiddleRight, Color.white);
                TextFit.Label(new Rect(info.xMax - 280, info.y + 36, 260, 20), T("board.your_place"),
                    new GUIStyle(NeonGui.Small) { alignment = TextAnchor.MiddleRight });
            }

            var tabY = info.yMax + 14;
            // the noob game has only its two boards
            if (_profile.NoobMode && _boardMode > 1) _boardMode = 0;
            // Noob mode draws two tabs with its own labels. Otherwise one tab per BoardModes entry
            // plus the clans tab, each 170 px apart.
            for (var i = 0; i < (_profile.NoobMode ? 2 : BoardModes.Length + 1); i++)
                if (UiKit.Tab(new Rect(panelRect.x + 20 + i * 170, tabY, 160, 32),
                        _profile.NoobMode ? T(i == 0 ? "noob.vs_bots" : "noob.vs_players")
                        : T(i == 3 ? "board.clans" : "board.mode." + BoardModes[i]), _boardMode == i, 15)
                    && _boardMode != i)
                {
                    _boardMode = i;
                    _board = null;
                    _clanBoard = null;
                    FetchBoard();
                }

            var friendsOn = BoardFriendsShown && BoardFriends;
            // Without a registered account there is no switch at all.
            var leg = BoardFriendsShown ? DrawFriendsSwitch(panelRect.xMax - 20, tabY, 32, 15) : new Rect(panelRect.xMax - 20, tabY, 0, 32);
            // The caption ends where the switch starts.
            if (!friendsOn && _boardMode != 3)
                TextFit.Label(new Rect(leg.x - 16 - 160, tabY - 3, 160, 30),
                    "<color=#AAB>" + T("board.top100") + "</color>", new GUIStyle(NeonGui.Small) { alignment = TextAnchor.MiddleRight });

            if (_boardMode == 3)
            {
                DrawClanBoard(new Rect(panelRect.x + 20, tabY + 44, panelRect.width - 40, panelRect.yMax - tabY - 44 - 20), friendsOn);
                return;
            }

            var list = new Rect(panelRect.x + 20, tabY + 44, panelRect.width - 40, panelRect.yMax - tabY - 44 - 20);
            // Its height is capped at ShopSideW, measured from just above the tabs.
            UiMarks.Mark("board.list", new Rect(panelRect.x + 16, tabY - 4, panelRect.width - 32, Mathf.Min(panelRect.yMax - tabY, ShopSideW)));
            var cols = Columns(list.width);
            var headY = list.y;
            void Head(int i, string key, TextAnchor a = TextAnchor.MiddleLeft) =>
                CellText(new Rect(cols[i].x, headY, cols[i].w, 24), key, 15, a, Palette.Muted);
            // Column 1 holds the class logo and has no header.
            Head(0, "board.col_place"); Head(2, "board.col_pilot");
            Head(3, "board.col_rank"); Head(4, "board.col_points", TextAnchor.MiddleRight); Head(5, "board.col_matches", TextAnchor.MiddleRight);
            var first2 = new Rect(list.x, headY + 26, list.width, list.height - 26);
            // No board yet: "offline" if the last fetch set an error, "loading" otherwise.
            if (_board == null)
            {
                TextFit.Label(first2, "<color=#A8AEC2>" + T(_boardError != null ? "board.offline" : "social.loading") + "</color>",
                    NeonGui.Centered(NeonGui.Small));
                return;
            }
            var meId = BoardMeId;
            var youListed = _board.rows.Exists(r => r.playerId == meId);
            // When the server sends the player's own row but it is not in the list, it is pinned
            // below the list. The scroll area gives up 48 px for it.
            var youPinned = _board.you != null && !youListed;
            var canvas = new Rect(first2.x, first2.y, first2.width, first2.height - (youPinned ? 48 : 0));
            _boardScroll = UiKit.BeginScroll(canvas,
                _boardScroll, new Rect(0, 0, canvas.width - GroupGap, _board.rows.Count * 40), false, false);
            for (var i = 0; i < _board.rows.Count; i++)
                BoardRow(new Rect(0, i * 40, canvas.width - GroupGap, 36), _board.rows[i], cols,
                    _board.rows[i].playerId == meId);
            GUI.EndScrollView();
            // Friends view without the own row: a calm line about what friendship means here,
            // some air below the last listed row.
            if (_board.friends >= 0 && !_board.rows.Exists(r => r.playerId == meId))
                FriendsEmpty(new Rect(canvas.x, canvas.y + _board.rows.Count * 40 + 12, canvas.width,
                    Mathf.Max(60, canvas.height - _board.rows.Count * 40 - 12)),
                    _board.friends == 0 ? "board.no_friends" : "board.friends_none_mode",
                    _board.friends == 0);
            else if (_board.rows.Count == 0)
                TextFit.Label(canvas, "<color=#A8AEC2>" + T("board.empty") + "</color>", NeonGui.Centered(NeonGui.Small));
            // Drawn after the scroll view ends, so the pinned own row stays fixed at the bottom
            // while the list scrolls.
            if (youPinned) BoardRow(new Rect(first2.x, first2.yMax - 40, first2.width - GroupGap, 36), _board.you.row, cols, true);
        }

        // The empty state of the friends board, with a way to add friends.
        void FriendsEmpty(Rect r, string key, bool button)
        {
            const float line = 28f;
            const float btn = 44f;
            // Height of the block: a 28 px line, plus a 12 px gap and a 44 px button when the
            // button is shown.
            var pitch = line + (button ? btn + 12f : 0f);
            // The block is centred in r but placed at most 40 px below its top, and never above
            // it. For a 200 px area with the button: (200 - 84)/2 = 58, capped to 40.
            var top = r.y + Mathf.Max(0f, Mathf.Min(40f, (r.height - pitch) / 2f));
            TextFit.Label(new Rect(r.x, top, r.width, line), "<color=#A8AEC2>" + T(key) + "</color>",
                NeonGui.Centered(NeonGui.Small));
            if (!button) return;
            // Not a fixed width: hugs the label where it fits, centred all the same.
            var label = T("board.add_friends");
            // The button is at least 220 px wide, otherwise as wide as its upper-cased label plus
            // 48.
            var bw = Mathf.Max(220f, Mathf.Ceil(TextFit.Width(label.ToUpperInvariant(), UiKit.TextStyle(18, TextAnchor.MiddleCenter, null)) + 48f));
            if (UiKit.Button(new Rect(Mathf.Round(r.center.x - bw / 2f), top + line + 12, bw, btn), label, UiKit.Kind.Plate, null, 18, false))
                Navigate?.Invoke("friends");
        }

        void DrawClanBoard(Rect list, bool friendsOn)
        {
            // The name column takes what the fixed columns leave, but never less than 200 px.
            var nameW = Mathf.Max(200, list.width - GroupGap - 10 - 70 - SlotRowH - SlotRowH - 120 - 100 - 140 - 30);
            // The name column starts at x 180, so points follow right after it.
            var pointsX = 180 + nameW;
            var headY = list.y;
            void Head(float x, float w, string key, TextAnchor a = TextAnchor.MiddleLeft) =>
                CellText(new Rect(x, headY, w, 24), key, 15, a, Palette.Muted);
            Head(10, 70, "board.col_place"); Head(180, nameW, "board.col_clan");
            Head(pointsX, 120, "board.col_points", TextAnchor.MiddleRight);
            Head(pointsX + 125, 100, "board.col_members", TextAnchor.MiddleRight);
            Head(pointsX + ShopSideW, 140, "board.col_battles", TextAnchor.MiddleRight);
            var first = new Rect(list.x, headY + 26, list.width, list.height - 26);
            if (_clanBoard == null)
            {
                TextFit.Label(first, "<color=#A8AEC2>" + T(_boardError != null ? "board.offline" : "social.loading") + "</color>", NeonGui.Centered(NeonGui.Small));
                return;
            }
            // A missing clan list draws as empty.
            var rows = _clanBoard.clans ?? new List<GameServer.ClanBoardRow>();
            _clanBoardScroll = UiKit.BeginScroll(first, _clanBoardScroll,
                new Rect(0, 0, first.width - GroupGap, rows.Count * 40), false, false);
            for (var i = 0; i < rows.Count; i++)
            {
                var c = rows[i];
                var r = new Rect(0, i * 40, first.width - GroupGap, 36);
                // The player's clan is the row whose id matches the board's myClan.
                var mine = c.id == _clanBoard.myClan;
                // Tinted as well as framed, so YOUR clan is the one thing on the board you need not
                // search out.
                NeonGui.Fill(r, mine ? new Color(1f, 0.69f, 0.36f, 0.18f) : new Color(1, 1, 1, c.place % 2 == 0 ? 0.04f : 0.07f));
                if (mine) NeonGui.Frame(r, UiKit.Highlight);
                UiKit.Text(new Rect(r.x + 10, r.y, 70, r.height), "#" + c.place.ToString("N0"), c.place <= 3 ? 20 : 16,
                    TextAnchor.MiddleLeft, Color.white);
                var rect = new Rect(r.x + 80, r.y + 2, r.height - 4, r.height - 4);
                // Rank is clamped to 1–10 before drawing the badge.
                RankBadge.DrawClan(rect, Mathf.Clamp(c.rank, 1, 10), mine);
                // Flags only for the rows actually on screen.
                var shown = r.yMax >= _clanBoardScroll.y && r.y <= _clanBoardScroll.y + first.height;
                // Only flags that ClanFlagDesign can decode get a texture lookup.
                var flag = shown && ClanFlagDesign.Decode(c.flag) != null ? ClanFlagArt.Texture("clan:" + c.flag + "#badge") : null;
                if (flag != null && Event.current.type == EventType.Repaint)
                {
                    const float fh = 24.5f;
                    GUI.DrawTexture(new Rect(r.x + 127, r.y + (r.height - fh) / 2f + 0.5f, 35, fh),
                        flag, ScaleMode.StretchToFill, true);
                }
                UiKit.Text(new Rect(r.x + 180, r.y, nameW, r.height), c.name + "  <color=#FFD24A>[" + c.tag + "]</color>", 17,
                    TextAnchor.MiddleLeft, mine ? UiKit.Gold : Color.white);
                UiKit.Text(new Rect(r.x + pointsX, r.y, 120, r.height), c.points.ToString("N0"), 16,
                    TextAnchor.MiddleRight, Color.white, 0f, UiKit.Body);
                UiKit.Text(new Rect(r.x + pointsX + 125, r.y, 100, r.height), c.members.ToString(), 16,
                    TextAnchor.MiddleRight, Color.white, 0f, UiKit.Body);
                // Shown as wins over battles.
                UiKit.Text(new Rect(r.x + pointsX + ShopSideW, r.y, 140, r.height), c.wins + " / " + c.battles, 16,
                    TextAnchor.MiddleRight, Color.white, 0f, UiKit.Body);
            }
            GUI.EndScrollView();
            // The clan board shows the friends empty state only when the filter is on, the server
            // sent a non-negative friends count and the player's clan is not listed. Otherwise it
            // shows a plain empty message when there are no rows.
            if (friendsOn && _clanBoard.friends >= 0 && !rows.Exists(c => c.id == _clanBoard.myClan))
                FriendsEmpty(new Rect(first.x, first.y + rows.Count * 40 + 12, first.width,
                    Mathf.Max(60, first.height - rows.Count * 40 - 12)),
                    _clanBoard.friends == 0 ? "board.no_friends" : "board.friends_no_clans", _clanBoard.friends == 0);
            else if (rows.Count == 0)
                TextFit.Label(first, "<color=#A8AEC2>" + T("board.empty") + "</color>", NeonGui.Centered(NeonGui.Small));
        }

        /// <summary>A header cell of a board: the text of a key, in the cell's own alignment.</summary>
        void CellText(Rect r, string key, int size, TextAnchor anchor, Color color) =>
            UiKit.Text(r, T(key), size, anchor, color, 0f, UiKit.Body);

        /// <summary>
        /// One pilot on the board, cell by cell under the header's ladder: place, class, name, rank and
        /// points in the board's mode, matches. The own row is tinted and framed, like the clan board's;
        /// another pilot's row opens that pilot's card.
        /// </summary>
        void BoardRow(Rect r, GameServer.BoardRow row, (float x, float w)[] cols, bool mine)
        {
            // Same tint, frame and place-parity striping as the clan board rows.
            NeonGui.Fill(r, mine ? new Color(1f, 0.69f, 0.36f, 0.18f) : new Color(1, 1, 1, row.place % 2 == 0 ? 0.04f : 0.07f));
            if (mine) NeonGui.Frame(r, UiKit.Highlight);
            Rect Cell(int i) => new Rect(r.x + cols[i].x, r.y, cols[i].w, r.height);
            UiKit.Text(Cell(0), "#" + row.place.ToString("N0"), row.place <= 3 ? 20 : 16, TextAnchor.MiddleLeft, Color.white);
            if (!string.IsNullOrEmpty(row.cls))
                ClassLogo.Draw(new Rect(Cell(1).x, r.y + 2, r.height - 4, r.height - 4), row.cls);
            UiKit.Text(Cell(2), row.name, 17, TextAnchor.MiddleLeft, mine ? UiKit.Gold : Color.white);
            // The tabs follow BoardModes: pve, pvp, ranked.
            var mode = _boardMode == 0 ? RankMode.PvE : _boardMode == 1 ? RankMode.PvP : RankMode.Ranked;
            int points = mode == RankMode.PvE ? row.pve : mode == RankMode.PvP ? row.pvp : row.ranked;
            // The badge and rank name are worked out on the client from the points of the selected
            // mode.
            int rank = RankedRanks.RankOf(points);
            var rankCell = Cell(3);
            RankBadge.Draw(new Rect(rankCell.x, r.y + 2, r.height - 4, r.height - 4), rank, mode, mine);
            // The rank name starts one row-height in, past the square badge.
            UiKit.Text(new Rect(rankCell.x + r.height, r.y, rankCell.width - r.height, r.height),
                T(RankedRanks.NameKey(rank)), 15, TextAnchor.MiddleLeft, Color.white, 0f, UiKit.Body);
            UiKit.Text(Cell(4), points.ToString("N0"), 16, TextAnchor.MiddleRight, Color.white, 0f, UiKit.Body);
            UiKit.Text(Cell(5), row.matches.ToString("N0"), 16, TextAnchor.MiddleRight, Color.white, 0f, UiKit.Body);
            // An invisible button over the whole row, only for other pilots, opens their card. It
            // is drawn last in the row.
            if (!mine && NavGui.Button(r, GUIContent.none, GUIStyle.none)) OpenPlayerCard(row.playerId, row.name);
        }

        // One ruled ladder for the header and the rows: cells, not spaces.
        static (float x, float w)[] Columns(float width)
        {
            // The fixed columns add up to 550 px. The pilot column gets the rest after GroupGap
            // and 56 px more, but never less than 180.
            var flex = Mathf.Max(180f, width - GroupGap - 550f - 30f - 10f - 16f);
            var x = 10f;
            float[] widths = { 70, 50, flex, 220, 110, 100 };
            var cols = new (float x, float w)[widths.Length];
            // 5 px between cells; the first starts 10 in.
            for (var i = 0; i < widths.Length; i++) { cols[i] = (x, widths[i]); x += widths[i] + 5f; }
            return cols;
        }
    }
}
