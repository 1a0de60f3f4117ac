/*
 * Draws the clan pages of the meta screens with Unity's immediate-mode GUI, which runs every
 * frame. It covers the unregistered and name-rejected states, the player's own clan header, and
 * the member, invite, request and battle tabs. OpenClanPage resets the page state and starts
 * server calls. Their callbacks end in Done, which sets _clanLoaded and turns error codes into the
 * localized message that DrawClan shows at the bottom. DrawClan is the per-frame entry point: it
 * disables controls while GameServer.Busy is above zero and sets GUI.enabled back to true on each
 * of its return paths. DrawMyClan narrows its rect as each side panel is placed.
 */
using System;
using System.Text;
using UnityEngine;
using TankTyrant.Meta;
using TankTyrant.Sim;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class MetaScreens
    {
        /// <summary>
        /// Left column shows the badge, rank name, point progress within the rank band, next-rank
        /// hint, rank bonus, record and season. Right column lists recent battles and member battle
        /// counts, but only when there is enough width.
        /// </summary>
        private void DrawClanBattles(Rect r)
        {
            var bs = GameServer.ClanBattle;
            UiKit.Card(r);
            // Clamping keeps the localization key and the Band and Bonus lookups within ranks
            // 1..10; a stored rank of 0 is shown as rank 1.
            int rank = Mathf.Clamp(_profile.ClanRank, 1, 10);
            // The badge is a square of at most 220 px that shrinks with the card, keeping a 40 px
            // margin.
            float badge = Mathf.Min(220f, r.height - 40f);
            RankBadge.DrawClan(new Rect(r.x + 16f, r.y + 16f, badge, badge), rank, true);
            float col = r.x + badge + 36f;
            // Example: a 1000 px card with a 220 px badge gives 0.45 * 1000 - 220 = 230 px; narrow
            // cards still get at least 200 px.
            float colW = Mathf.Max(200f, r.width * 0.45f - badge);
            UiKit.Text(new Rect(col, r.y + 16f, colW, 40f), T("clan.rank." + rank), 32, TextAnchor.MiddleLeft, new Color(0.49f, 0.88f, 0.66f), 2f, UiKit.Heading);
            // With no battle data yet, points fall back to 1000.
            int points = bs != null ? bs.points : 1000;
            var (lo, hi) = ClanRanks.Band(rank);
            UiKit.Text(new Rect(col, r.y + 60f, colW, 22f), T("clan.points", points.ToString("N0")), 16, TextAnchor.MiddleLeft, Color.white, 0f, UiKit.Body);
            // The fraction is progress through the current band: lo 1000, hi 1500 and 1250 points
            // give 0.5. Equal bounds show a full bar instead of dividing by zero.
            UiKit.Bar(new Rect(col, r.y + 86f, colW, 10f), hi > lo ? Mathf.Clamp01((points - lo) / (float)(hi - lo)) : 1f, new Color(0.3f, 0.8f, 0.5f));
            // Rank 10 has no next rank, so a fixed text replaces the "next rank at hi points"
            // line.
            UiKit.Text(new Rect(col, r.y + 100f, colW, 20f),
                rank >= 10
                    ? T("clan.rank_top") : T("clan.next_rank", T("clan.rank." + (rank + 1)), hi.ToString("N0")), 13, TextAnchor.MiddleLeft, UiKit.Muted, 0f, UiKit.Body);
            // The bonus is divided by 100 and printed with at most two decimals; 250 becomes
            // "2.5".
            UiKit.Text(new Rect(col, r.y + 128f, colW, 22f),
                T("clan.rank_bonus", (ClanRanks.Bonus(rank) / 100f).ToString("0.##")), 15, TextAnchor.MiddleLeft, UiKit.Gold, 0f, UiKit.Body);
            if (bs != null)
            {
                UiKit.Text(new Rect(col, r.y + 154f, colW, 22f), T("clan.battles_record", bs.battles, bs.wins), 14, TextAnchor.MiddleLeft, Color.white, 0f, UiKit.Body);
                // The season end string is parsed as UTC and shown in local time; if parsing
                // fails, the date is left empty.
                string ends = DateTime.TryParse(bs.seasonEnds, null, System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out DateTime ee) ? ee.ToLocalTime().ToString("d MMM yyyy") : "";
                UiKit.Text(new Rect(col, r.y + 178f, colW, 22f), T("clan.season", bs.season, ends), 13, TextAnchor.MiddleLeft, UiKit.Muted, 0f, UiKit.Body);
            }
            // The explanatory text goes beneath the badge and spans the whole card width.
            UiKit.Text(new Rect(r.x + 16f, r.y + badge + 24f, r.width - 32f, 40f), T("clan.battle.how"), 13, TextAnchor.UpperLeft, UiKit.Muted, 0f, UiKit.Body);

            float listX = col + colW + 24f;
            float listW = r.xMax - 16f - listX;
            // When less than 160 px remain right of the column, both lists are skipped.
            if (listW < 160f) return;
            UiKit.Text(new Rect(listX, r.y + 16f, listW, 22f), T("clan.last_battles"), 16, TextAnchor.MiddleLeft, UiKit.Gold, 1f, UiKit.Heading);
            float y = r.y + 42f;
            if (bs?.last == null || bs.last.Count == 0)
                UiKit.Text(new Rect(listX, y, listW, 22f), T("clan.no_battles"), 13, TextAnchor.MiddleLeft, UiKit.Muted, 0f, UiKit.Body);
            else
                foreach (var l in bs.last)
                {
                    var col2 = l.won ? Palette.GoodColor(new Color(0.35f, 0.9f, 0.6f)) : Palette.BadColor(new Color(1f, 0.55f, 0.45f));
                    // Positive deltas get an explicit "+", negative ones already carry "-", and
                    // zero shows "+0".
                    UiKit.Text(new Rect(listX, y, listW, 20f),
                        $"{T(l.won ? "clan.battle_won" : "clan.battle_lost")}  [{l.opponent}]  {(l.delta >= 0 ? "+" : "")}{l.delta}", 13, TextAnchor.MiddleLeft, col2, 0f, UiKit.Body);
                    y += 20f;
                }
            y += 12f;
            UiKit.Text(new Rect(listX, y, listW, 22f), T("clan.member_battles"), 16, TextAnchor.MiddleLeft, UiKit.Gold, 1f, UiKit.Heading);
            y += 26f;
            if (bs?.members != null)
                foreach (var m in bs.members)
                {
                    // Member rows stop before overflowing the card bottom; there is no scrolling
                    // here.
                    if (y > r.yMax - 22f) break;
                    // Names come from the roster by playerId; a member missing from the roster
                    // shows "?".
                    string mName = GameServer.ClanMembers.Find(c => c.playerId == m.playerId)?.name ?? "?";
                    UiKit.Text(new Rect(listX, y, listW, 20f),
                        mName + "  ·  " + T("clan.battles_record", m.battles, m.wins), 13, TextAnchor.MiddleLeft, Color.white, 0f, UiKit.Body);
                    y += 20f;
                }
        }

        /// <summary>
        /// Clears message, tab and confirmation state before loading. A registered profile
        /// refreshes itself and fetches invites, whose result is ignored. A named but unregistered
        /// profile registers. Otherwise the page is marked loaded at once so DrawClan shows the
        /// not-connected view.
        /// </summary>
        public void OpenClanPage()
        {
            _clanLoaded = false;
            _clanMessage = null;
            _clanTab = 0;
            _clanConfirm = null;
            if (GameServer.Registered(_profile))
            {
                GameServer.RefreshMe(_profile, Done);
                GameServer.FetchClanInvites(_profile, _ => { });
                return;
            }
            if (!string.IsNullOrEmpty(_profile.PlayerName))
            {
                GameServer.Register(_profile, _profile.PlayerName, e =>
                {
                    Done(e);
                    // Changed is signalled only after a successful registration; Done runs either
                    // way.
                    if (e == null) Changed();
                });
                return;
            }
            _clanLoaded = true;
        }

        /// <summary>
        /// Final step for every clan request here. It marks the page loaded and, on error, clears
        /// the success note so the bottom line shows the error. Listed codes and any code starting
        /// with "clan_" get their own key; any other code maps to "clan.error.error". For example,
        /// "not_leader" gives "clan.error.not_leader".
        /// </summary>
        private void Done(string error)
        {
            _clanLoaded = true;
            if (error != null) _clanNote = null;
            _clanMessage = error == null ? null : T("clan.error." +
                (error == "offline" || error == "unauthorized" || error.StartsWith("clan_") || error == "not_leader"
                 || error == "not_officer" || error == "name_taken" || error == "name_offensive" || error == "name_chars"
                 || error == "name_length" || error == "already_in_clan" ? error : "error"));
        }

        public void DrawClan(float w, float h)
        {
            UiMenuArt.Backdrop(w, h, 0.5f, false);
            Header(w, "clan");
            var panel = new Rect(16f, 76f, w - 32f, h - 92f);
            Panel(panel, T("clan.title"));
            // Controls are disabled while any request is pending, which stops double submissions.
            // Every return path below restores GUI.enabled so later GUI is not left disabled.
            bool busy = GameServer.Busy > 0;
            GUI.enabled = !busy;
            float x = panel.x + 16f;
            float y = panel.y + 44f;
            // An error message takes the bottom line in preference to a success note.
            if (_clanMessage != null)
                TextFit.Label(new Rect(x, panel.yMax - 34f, panel.width - 32f, 26f), "<color=" + Palette.Bad("#FF8A6A") + ">" + _clanMessage + "</color>", NeonGui.Label);
            else if (_clanNote != null)
                TextFit.Label(new Rect(x, panel.yMax - 34f, panel.width - 32f, 26f), "<color=" + Palette.Good("#7CFF8C") + ">" + _clanNote + "</color>", NeonGui.Label);
            if (busy)
                TextFit.Label(new Rect(panel.xMax - 220f, panel.y + 6f, 200f, 26f), "<color=#A8AEC2>" + T("clan.busy") + "</color>", new GUIStyle(NeonGui.Small) { alignment = TextAnchor.MiddleRight });
            // Checked before the not-connected case because a rejected name is also unregistered;
            // it lets the player enter a new name instead.
            if (!GameServer.Registered(_profile) && _profile.NameRejected)
            {
                TextFit.Label(new Rect(x, y, panel.width - 32f, 52f), "<color=#FFB347>" + T("clan.name_rejected") + "</color>", new GUIStyle(NeonGui.Label) { wordWrap = true });
                DrawNameField(x, x + 170f, y + 60f);
                GUI.enabled = true;
                return;
            }
            if (!GameServer.Registered(_profile))
            {
                TextFit.Label(new Rect(x, y, panel.width - 32f, 52f), T("clan.not_connected"), new GUIStyle(NeonGui.Label) { wordWrap = true });
                // Retry reruns the whole OpenClanPage sequence.
                if (NavGui.Button(new Rect(x, y + 60f, 220f, 32f), T("clan.retry"), SmallButton)) OpenClanPage();
                GUI.enabled = true;
                return;
            }
            TextFit.Label(new Rect(x, y, panel.width - 32f, 24f), T("clan.you_are", _profile.PlayerName), NeonGui.Small);
            y += 30f;
            // A non-empty clan name picks the member view. Otherwise the no-clan view is drawn;
            // both keep 44 px at the bottom free for the message line.
            if (!string.IsNullOrEmpty(_profile.Clan))
                DrawMyClan(new Rect(x, y, panel.width - 32f, panel.yMax - y - 44f));
            else
                DrawNoClan(new Rect(x, y, panel.width - 32f, panel.yMax - y - 44f));
            GUI.enabled = true;
        }

        /// <summary>
        /// Draws the header, officer and leader actions, and the leave confirmation. It then places
        /// the optional flag and achievement panels and finishes with the tab bar and the selected
        /// tab's content.
        /// </summary>
        private void DrawMyClan(Rect r)
        {
            int rank = Mathf.Clamp(_profile.ClanRank, 1, 10);
            RankBadge.DrawClan(new Rect(r.x, r.y - 6f, 96f, 96f), rank, true);
            HoverText.Request(new Rect(r.x, r.y - 6f, 96f, 96f), T("clan.rank_tip", T("clan.rank." + rank), (ClanRanks.Bonus(rank) / 100f).ToString("0.##")));
            // The rest of the layout starts 106 px right, past the badge.
            r = new Rect(r.x + 106f, r.y, r.width - 106f, r.height);
            TextFit.Label(new Rect(r.x, r.y + 60f, r.width, 24f),
                "<color=#7CE0A8><b>" + T("clan.rank." + rank) + "</b>  ·  " + T("clan.points", (GameServer.ClanBattle?.points ?? 1000).ToString("N0")) + "</color>", NeonGui.Small);
            TextFit.Label(new Rect(r.x, r.y, r.width, 34f), "<b><size=24>" + _profile.Clan + "</size></b>  <color=#FFD24A>[" + _profile.ClanTag + "]</color>   <color=#AAB>"
                + T("clan.members", _profile.ClanMembers, GameServer.ClanSlots) + "</color>", NeonGui.Label);
            // The bonus is in permille: the member-count bonus plus the achievement bonus. It is
            // shown divided by 10 as a percent, so 35 becomes 3.5.
            int bonus = Clans.CreditBonus(_profile.ClanMembers) + ClanAchievements.BonusPermille(_profile.ClanTogether);
            TextFit.Label(new Rect(r.x, r.y + 34f, r.width, 24f), "<color=#FFD24A>" + T("clan.bonus", bonus / 10f) + "</color>   <color=#D2BFFF>"
                + T("clan.treasury", Tyrium.Format(GameServer.ClanTyrium)) + "</color>", NeonGui.Small);
            // The leave button is hidden while its confirmation is showing.
            if (!_confirmLeave && NavGui.Button(new Rect(r.xMax - 200f, r.y, 200f, 32f), T("clan.leave"), SmallButton)) _confirmLeave = true;

            // Role 1 and above counts as officer, so leaders (role 2) pass this check too.
            bool officer = GameServer.ClanMembers.Exists(m => m.playerId == _profile.ServerPlayerId && m.role >= 1);
            if (officer)
            {
                long price = GameServer.NextSlotPrice;
                // The slot price is in whole Tyrium and is compared with the treasury in units at
                // 10000 per Tyrium. A price of 0 means no more slots, and the label changes to
                // match.
                GUI.enabled = price > 0 && GameServer.ClanTyrium >= price * 10000L && GameServer.Busy == 0;
                string label = price > 0 ? T("clan.buy_slot", price) : T("clan.max_slots");
                if (HoldConfirm.Button(new Rect(r.xMax - 370f, r.y + 66f, 370f, 28f), "<color=#D2BFFF>" + label + "</color>", SmallButton, null))
                    GameServer.BuyClanSlot(_profile, Done);
                // Resets enabled state to the general idle rule for the controls that follow.
                GUI.enabled = GameServer.Busy == 0;
            }

            bool leader = GameServer.ClanMembers.Exists(m => m.playerId == _profile.ServerPlayerId && m.role == 2);
            if (leader)
            {
                var field = new Rect(r.xMax - 640f, r.y + 34f, 260f, 28f);
                _clanRename = NavGui.TextField(field, _clanRename, 32);
                if (string.IsNullOrEmpty(_clanRename))
                    TextFit.Label(new Rect(field.x + 8f, field.y, field.width - 12f, field.height), "<color=#778>" + T("clan.rename_hint") + "</color>", new GUIStyle(NeonGui.Small) { alignment = TextAnchor.MiddleLeft });
                long cost = ClanRenameTyrium * 10000L;
                // The button also stays clickable when the player is short of Tyrium, so the click
                // reaches EnoughTyrium. The rename is sent only if that check passes and the
                // trimmed name has at least 3 characters.
                GUI.enabled = GameServer.Busy == 0 && (_clanRename.Trim().Length >= 3 || Tyrium.Units(_profile) < cost);
                if (HoldConfirm.Button(new Rect(r.xMax - 370f, r.y + 34f, 370f, 28f), "<color=#D2BFFF>" + T("clan.rename", ClanRenameTyrium) + "</color>", SmallButton, null)
                    && EnoughTyrium(cost) && _clanRename.Trim().Length >= 3)
                {
                    // On success the wallet is refreshed and the field cleared; Done then runs for
                    // success and failure alike.
                    GameServer.RenameClan(_profile, _clanRename.Trim(), e =>
                    {
                        if (e == null)
                        {
                            GameServer.RefreshWallet(_profile, _ => Changed());
                            _clanRename = "";
                            Changed();
                        }
                        Done(e);
                    });
                }
                GUI.enabled = GameServer.Busy == 0;
            }

            if (_confirmLeave)
            {
                TextFit.Label(new Rect(r.xMax - 520f, r.y, 300f, 32f), "<color=" + Palette.Bad("#FF8A6A") + ">" + T("clan.leave_sure") + "</color>", new GUIStyle(NeonGui.Small) { alignment = TextAnchor.MiddleRight });
                if (NavGui.Button(new Rect(r.xMax - 210f, r.y, 100f, 32f), T("garage.yes_plain"), SmallButton))
                {
                    // The flag is cleared before the request so the confirmation disappears at
                    // once.
                    _confirmLeave = false;
                    GameServer.Leave(_profile, Done);
                }
                if (NavGui.Button(new Rect(r.xMax - 100f, r.y, 100f, 32f), T("garage.no"), SmallButton)) _confirmLeave = false;
            }
            // While a flag is being edited, the designer replaces the remaining page, but only for
            // the leader.
            if (_flagEdit != null && leader)
            {
                DrawClanFlagDesigner(new Rect(r.x, r.y + 104f, r.width, r.yMax - r.y - 104f));
                return;
            }
            // Wide layouts add side panels from the right. With a width of 1600, the flag panel
            // leaves 1284. The achievement panel then takes min(520, 642) = 520 plus a 16 px gap,
            // leaving 748 for the tabs.
            if (r.width >= 900f)
            {
                DrawClanFlagPanel(new Rect(r.xMax - 300f, r.y + 104f, 300f, r.yMax - r.y - 104f), leader);
                r.width -= 316f;
            }
            if (r.width >= 900f)
            {
                float achW = Mathf.Min(520f, r.width * 0.5f);
                DrawClanAchievements(new Rect(r.xMax - achW, r.y + 104f, achW, r.yMax - r.y - 104f));
                r.width -= achW + 16f;
            }

            float tabY = r.y + 104f;
            // Officers get three tabs. The battles tab is always drawn after them and uses index
            // 3, whatever the tab count.
            string[] tabs = officer
                ? new[] { T("clan.tab.members"), T("clan.tab.invite"), T("clan.tab.requests", GameServer.ClanRequestCount) }
                : new[] { T("clan.tab.members") };
            // The divisor counts the battles tab as well. Width 748 with three tabs gives (748 -
            // 24) / 4 = 181, which is capped to 146.
            float tabW = Mathf.Min(146f, (r.width - 8f * tabs.Length) / (tabs.Length + 1));
            for (int t = 0; t < tabs.Length; t++)
                if (UiKit.Button(new Rect(r.x + t * (tabW + 8f), tabY, tabW, 28f), tabs[t], UiKit.Kind.Plate, default, 13, _clanTab == t)) OpenClanTab(t);
            if (UiKit.Button(new Rect(r.x + tabs.Length * (tabW + 8f), tabY, tabW, 28f), T("clan.tab.battles"), UiKit.Kind.Plate, default, 13, _clanTab == 3)) OpenClanTab(3);
            // A true result from CheckBox sends a request to flip the value currently held by
            // GameServer.
            if (leader && CheckBox(new Rect(r.x, tabY + 34f, Mathf.Min(r.width, 420f), 28f), T("clan.accepts_requests"), GameServer.ClanAcceptsRequests))
                GameServer.SetClanAcceptsRequests(_profile, !GameServer.ClanAcceptsRequests, Done);
            // Leaders need 70 px for the extra checkbox row; everyone else needs 36 px.
            int shift = leader ? 70 : 36;
            r = new Rect(r.x, r.y + shift, r.width, r.height - shift);
            // Non-officers are pushed back to the member tab unless they are on battles, since
            // tabs 1 and 2 are officer-only.
            if (!officer && _clanTab != 3) _clanTab = 0;
            if (_clanTab == 3)
            {
                DrawClanBattles(new Rect(r.x, r.y + 104f, r.width, r.yMax - r.y - 104f));
                return;
            }
            if (_clanTab == 1)
            {
                DrawClanInvite(new Rect(r.x, r.y + 104f, r.width, r.yMax - r.y - 104f));
                return;
            }
            if (_clanTab == 2)
            {
                DrawClanRequests(new Rect(r.x, r.y + 104f, r.width, r.yMax - r.y - 104f));
                return;
            }

            float headY = r.y + 104f;
            TextFit.Label(new Rect(r.x + 10f, headY, 300f, 20f), T("clan.col_member"), NeonGui.Small);
            TextFit.Label(new Rect(r.x + 330f, headY, 160f, 20f), T("clan.col_role"), NeonGui.Small);
            TextFit.Label(new Rect(r.xMax - 220f, headY, 210f, 20f), T("clan.col_donated"), new GUIStyle(NeonGui.Small) { alignment = TextAnchor.MiddleRight });
            var view = new Rect(r.x, headY + 24f, r.width, r.yMax - headY - 24f);
            var members = GameServer.ClanMembers;
            // Content height is 30 px per member, and the width leaves 18 px for the scrollbar.
            _clanScroll = UiKit.BeginScroll(view, _clanScroll, new Rect(0f, 0f, view.width - 18f, members.Count * 30), false, false, null, null);
            for (int i = 0; i < members.Count; i++)
            {
                var member = members[i];
                var row = new Rect(0f, i * 30, view.width - 18f, 28f);
                bool me = member.playerId == _profile.ServerPlayerId;
                // The player's own row is tinted orange; other rows alternate between two faint
                // shades.
                NeonGui.Fill(row, me ? new Color(1f, 0.69f, 0.36f, 0.12f) : new Color(1f, 1f, 1f, i % 2 == 0 ? 0.03f : 0.06f));
                TextFit.Label(new Rect(row.x + 10f, row.y, 310f, row.height), me ? "<b>" + member.name + "</b>" : member.name, NeonGui.Label);
                // Clamping the role keeps the localization key within roles 0..2.
                TextFit.Label(new Rect(row.x + 330f, row.y, 160f, row.height), T("clan.role." + Mathf.Clamp(member.role, 0, 2)), NeonGui.Small);
                // Actions sit between the role column and the donated column. The officer flag is
                // passed only for officers who are not the leader.
                DrawMemberActions(new Rect(row.x + 450f, row.y + 2f, row.width - 450f - 230f, row.height - 4f), member, leader, officer && !leader);
                TextFit.Label(new Rect(row.xMax - 220f, row.y, 210f, row.height), "<color=#D2BFFF>◆ " + Tyrium.Format(member.donatedUnits) + "</color>", new GUIStyle(NeonGui.Label) { alignment = TextAnchor.MiddleRight });
            }
            // Closes the scroll view opened by UiKit.BeginScroll above; the two must stay paired.
            GUI.EndScrollView();
        }

        private void DrawClanAchievements(Rect r)
        {
            // A missing ClanTogether record is treated as empty, so every achievement shows tier
            // 0.
            var together = _profile.ClanTogether ?? new ClanTogether();
            Rect inner = UiKit.Panel(r, T("clan.ach_title", ClanAchievements.BonusPermille(together) / 10f));
            // Rows are at most 48 px tall and shrink so that all achievements fit in the panel.
            float rowH = Mathf.Min(48f, inner.height / ClanAchievements.All.Length);
            for (int i = 0; i < ClanAchievements.All.Length; i++)
            {
                var def = ClanAchievements.All[i];
                var row = new Rect(inner.x, inner.y + i * rowH, inner.width, rowH - 4f);
                int tier = ClanAchievements.Tier(def, together);
                long value = def.Value(together);
                NeonGui.Fill(row, new Color(1f, 1f, 1f, i % 2 == 0 ? 0.03f : 0.06f));
                // Each reached tier adds 0.1 percent, so tier 3 shows "+0.3%".
                string medal = tier > 0
                    ? string.Format("  <color={0}>{1}</color> <color=#FFD24A>+{2:0.0}%</color>", TierHex(tier), T("medal.tier." + tier), tier / 10f)
                    : "";
                TextFit.Label(new Rect(row.x + 8f, row.y, row.width - 16f - 90f, 22f), "<b>" + T("clan.ach." + def.Id) + "</b>" + medal,
                    new GUIStyle(NeonGui.Label) { fontSize = 14, richText = true, clipping = TextClipping.Clip });
                var bar = new Rect(row.x + 8f, row.y + 26f, row.width - 130f, 8f);
                NeonGui.Fill(bar, new Color(1f, 1f, 1f, 0.1f));
                // The bar shows progress from the previous goal to the next one. With goals 10, 50
                // and 200, tier 1 and a value of 30, the fill is (30 - 10) / 40 = 0.5. Max(1)
                // guards against equal goals.
                if (tier < def.Goals.Length)
                {
                    long from = tier == 0 ? 0L : def.Goals[tier - 1];
                    long to = def.Goals[tier];
                    NeonGui.Fill(new Rect(bar.x, bar.y, bar.width * Mathf.Clamp01((value - from) / Mathf.Max(1f, to - from)), bar.height), HexColor(TierHex(tier + 1)));
                    TextFit.Label(new Rect(bar.xMax + 6f, row.y + 20f, 116f, 20f), string.Format("{0:N0} / {1:N0}", value, to),
                        new GUIStyle(NeonGui.Small) { fontSize = 11, alignment = TextAnchor.MiddleRight });
                }
                else
                {
                    // Once every goal is reached, the bar is filled in the tier-5 colour and the
                    // max label replaces the counter.
                    NeonGui.Fill(bar, HexColor(TierHex(5)));
                    TextFit.Label(new Rect(bar.xMax + 6f, row.y + 20f, 116f, 20f), T("medals.max"),
                        new GUIStyle(NeonGui.Small) { fontSize = 11, alignment = TextAnchor.MiddleRight });
                }
                for (int g = 0; g < def.Goals.Length; g++)
                {
                    // Dots are right-aligned 16 px apart, with the last goal nearest the right
                    // edge; dot g is coloured once tier exceeds g.
                    var dot = new Rect(row.xMax - 8f - (def.Goals.Length - g) * 16, row.y + 5f, 12f, 12f);
                    bool reached = tier > g;
                    NeonGui.Fill(dot, reached ? HexColor(TierHex(g + 1)) : new Color(1f, 1f, 1f, 0.12f));
                    NeonGui.Frame(dot, reached ? new Color(0f, 0f, 0f, 0.5f) : new Color(1f, 1f, 1f, 0.25f), 1f);
                }
                // The tooltip starts with the description, then adds one line per goal with its
                // tier name, threshold and bonus, plus a tick for goals already reached.
                var tip = new StringBuilder(T("clan.ach." + def.Id + ".tip"));
                for (int g = 0; g < def.Goals.Length; g++)
                    tip.Append('\n')
                        .Append(string.Format("<color={0}>{1}</color> {2:N0}  +{3:0.0}%", TierHex(g + 1), T("medal.tier." + (g + 1)), def.Goals[g], (g + 1) / 10f))
                        .Append(tier > g ? "  ✓" : "");
                HoverText.Request(row, tip.ToString());
            }
        }
    }
}
