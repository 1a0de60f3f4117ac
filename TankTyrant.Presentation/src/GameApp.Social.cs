/*
 * Draws the hub's social side with IMGUI: the identity panel with a maskable, copyable friend
 * code, the social column, the last-matches list and the online party panel. DrawSocial picks one
 * of three layouts: the offline message, the phone scroll view or the wide stack. Each layout
 * sizes its rects from LastMatchesHeight and PartyHeight before it calls the draw methods.
 * PartyHeight and DrawParty both call PartyModeCells with the same labels, so the measured height
 * matches the drawn mode rows. The leader edits a persistent _partySetup and pushes it as JSON
 * through OnlineHub.SetSetup, while other members re-parse the party's setup on every frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Meta;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class GameApp
    {
        /// <summary>Identity panel: name, clan and a copyable 8-digit friend code. With <paramref name="stacked"/>
        /// the parts take a line each, for the narrow column or the phone layout.</summary>
        void DrawIdentity(Rect r, bool stacked = false, bool showId = true)
        {
            UiMarks.Mark("hub.identity", r);
            // In the side-by-side layout the name gets the left 45 percent, which matches the id
            // box that starts at 45 percent and takes the other 55.
            float nameW = stacked ? r.width : r.width * 0.45f;
            const float inset = 30f;
            // A null or empty name is shown as "?" so the label is never blank.
            string name = string.IsNullOrEmpty(_profile.PlayerName) ? "?" : _profile.PlayerName;
            if (stacked)
            {
                UiKit.Text(new Rect(r.x + inset, r.y, r.width - inset, inset), name, 24, TextAnchor.MiddleLeft, Color.white);
                // With showId off the stacked form ends after the name, so no id box, eye toggle
                // or copy target is drawn.
                if (!showId) return;
                // In the stacked layout the name takes its own line above, so the id box is
                // redrawn as a 34 px strip below that line.
                r = new Rect(r.x, r.y + inset, r.width, 34f);
            }
            else if (string.IsNullOrEmpty(_profile.ClanTag))
                UiKit.Text(new Rect(r.x + inset, r.y, nameW - inset, r.height), name, 24, TextAnchor.MiddleLeft, Color.white);
            else
            {
                // With a clan tag the name drops from 24 to 21 px and moves up 2 px, so the 16 px
                // tag line at y + 23 fits below it.
                UiKit.Text(new Rect(r.x + inset, r.y - 2f, nameW - inset, 26f), name, 21, TextAnchor.MiddleLeft, Color.white);
                UiKit.Text(new Rect(r.x + inset + 1f, r.y + 23f, nameW - inset, 16f), "[" + _profile.ClanTag + "]", 13, TextAnchor.MiddleLeft, UiKit.Gold, 0f, UiKit.Body);
            }
            // A null id means the profile has no valid 8-character code, and that decides the "—"
            // text and the early return further down.
            string id = FormatCode(_profile.FriendCode);
            Rect box = stacked
                ? new Rect(r.xMax - Mathf.Min(r.width, 250f), r.y, Mathf.Min(r.width, 250f), r.height)
                : new Rect(r.x + r.width * 0.45f, r.y + 3f, r.width * 0.55f, r.height - 6f);
            UiKit.Inset(box); // the target the copy button and the letter glow measure against
            // Unscaled time keeps the 1.5 s "copied" window the same length when the time scale
            // changes.
            bool copied = Time.unscaledTime - _copiedAt < 1.5f;
            const float btn = 32f;
            // The masked form has the same 9 characters as a formatted code, so the per-character
            // cells below keep their places when the eye toggles.
            string codeText = id != null && !_showPlayerId ? "****-****" : id ?? "—";
            // The eye is 28 px wide inside a 32 px slot at the box's right edge and is centred
            // vertically. The code rect ends 4 px to its left.
            Rect eyeRect = new Rect(box.xMax - btn, box.y + (box.height - 24f) / 2f, 28f, 24f);
            Rect codeRect = new Rect(eyeRect.x - 104f, box.y, 100f, box.height);
            // Shrinks when the player id and its hide toggle take more room than a wide window has.
            string label = GameText.Get("social.player_id");
            // The label runs from 8 px inside the box to 6 px short of the code. In the wide
            // layout it is right-aligned so it sits against the digits.
            TextFit.Fit(new Rect(box.x + 8f, box.y, codeRect.x - box.x - 14f, box.height), "<color=#BEB8CD>" + label + "</color>",
                new GUIStyle(NeonGui.Label) { alignment = stacked ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight, fontSize = 10, wordWrap = false, clipping = TextClipping.Overflow }, 8);
            if (copied || id == null)
                TextFit.Label(codeRect, "<b>" + (copied ? GameText.Get("social.copied") : codeText) + "</b>", new GUIStyle(NeonGui.Label) { alignment = TextAnchor.MiddleLeft, fontSize = 13 });
            else
            {
                // Each character gets an equal column: 100 px across 9 characters is about 11.1 px
                // each, so digits stay in fixed slots whether shown or masked. Max(1) prevents a
                // division by zero.
                float cellW = codeRect.width / Mathf.Max(1, codeText.Length);
                var cellStyle = new GUIStyle(NeonGui.Label) { alignment = TextAnchor.MiddleCenter, fontSize = 13, fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Overflow };
                for (int i = 0; i < codeText.Length; i++)
                    TextFit.Label(new Rect(codeRect.x + i * cellW, codeRect.y, cellW, codeRect.height), codeText[i].ToString(), cellStyle);
            }
            // Without a code nothing is interactive: no eye, no hover text and no copy area.
            if (id == null) return;
            // Eye sits at the right edge of the frame, beside the copy hit area.
            if (UiKit.Button(eyeRect, _showPlayerId ? "◉" : "◎", UiKit.Kind.Plate, null, 13, false)) _showPlayerId = !_showPlayerId;
            HoverText.Request(eyeRect, GameText.Get(_showPlayerId ? "social.player_id_hide" : "social.player_id_show"));
            // The copy area spans from the box's left edge to the eye, so clicking the label or
            // the digits copies.
            Rect hit = new Rect(box.x, box.y, eyeRect.x - box.x, box.height);
            HoverText.Request(hit, GameText.Get("social.player_id_tip"));
            // The clipboard gets the hyphenated code even while it is masked, and the click starts
            // the "copied" window checked above.
            if (NavGui.Button(hit, GUIContent.none, GUIStyle.none)) { GUIUtility.systemCopyBuffer = id; _copiedAt = Time.unscaledTime; GameAudio.Play("klik", 0.5f); }
        }

        /// <summary>
        /// For example "12345678" becomes "1234-5678". A null or empty code, or any length other
        /// than 8, returns null.
        /// </summary>
        static string FormatCode(string code) => string.IsNullOrEmpty(code) || code.Length != 8 ? null : code.Substring(0, 4) + "-" + code.Substring(4);

        /// <summary>The earlier hub layout on a narrow screen: party (opt), friend list, then last matches with the
        /// offline and error messages inline. Online it swaps in the live friend and party board.</summary>
        void DrawSocial(Rect area)
        {
            HookFriends();
            // Offline means the profile is not registered with GameServer and OnlineHub does not
            // report ShotsOnline.
            if (!GameServer.Registered(_profile) && !OnlineHub.ShotsOnline)
            {
                // Passing the height minus 160 keeps room for the offline message.
                // LastMatchesHeight still returns at least 120. Example: height 500 with two
                // matches gives 58 + 60 + 4 = 122, and the message panel gets 500 − 122 − 12 =
                // 366.
                float offlineH = LastMatchesHeight(area.height - 160f);
                Rect offline = new Rect(area.x, area.y, area.width, area.height - offlineH - 12f);
                TextFit.Label(UiKit.Panel(offline, GameText.Get("social.title")), GameText.Get("social.offline"), new GUIStyle(NeonGui.Small) { wordWrap = true, alignment = TextAnchor.UpperLeft });
                DrawLastMatches(new Rect(area.x, area.yMax - offlineH, area.width, offlineH));
                return;
            }
            // The timer moves 30 s ahead before the request goes out, so the list is fetched at
            // most every 30 s even when a call fails. An error or a null list keeps the previous
            // _friends.
            if (Time.unscaledTime >= _friendsFetchAt && !OnlineHub.ShotsOnline) { _friendsFetchAt = Time.unscaledTime + 30f; GameServer.Friends(_profile, (list, error) => { if (list != null) _friends = list; }); }
            // ??= installs the delegate only once, but it reads _friends when it is called, so
            // later fetches are seen. It yields null until a list has arrived, and otherwise the
            // online friends' names sorted case-insensitively.
            MetaScreens.OnlineFriendNames ??= () => _friends?.friends.Where(f => OnlineHub.Online.Contains(f.playerId)).Select(f => f.name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            if (NeonGui.Phone) { DrawSocialPhone(area); return; }

            // Party board on top (config · ready) when online, last matches at the bottom, the list between.
            float partyH = PartyHeight(area.width);
            var party = new Rect(area.x, area.y, area.width, partyH);
            DrawParty(party);
            // The room passed excludes the party, the two 12 px gaps and 200 px kept for the
            // friend list. LastMatchesHeight can still return 120, so the list may end up shorter
            // than 200.
            float matchH = LastMatchesHeight(area.height - partyH - 24f - 200f);
            var last = new Rect(area.x, area.yMax - matchH, area.width, matchH);
            // The friend list fills whatever lies between the party and last matches, less the two
            // 12 px gaps.
            var list = new Rect(area.x, party.yMax + 12f, area.width, last.y - 12f - party.yMax - 12f);
            DrawFriends(list);
            DrawLastMatches(last);
        }

        /// <summary>The narrow column wraps party, friend list and last matches in one scroll view, so on a
        /// short screen the friendly messages reach the party even with a longer list above them. Never scrolls
        /// on a roomy screen, so nothing changes where everything fits.</summary>
        void DrawSocialPhone(Rect area)
        {
            // On the phone the friend list has a fixed 280 px, and last matches is sized as if 400
            // px were free.
            float partyH = PartyHeight(area.width), matchH = LastMatchesHeight(400f), friendH = 280f;
            // The 0.5 px slack stops float rounding from turning an exact fit into a scroll view.
            bool overflow = partyH + 12 + friendH + 12 + matchH > area.height + 0.5f;
            // Once scrolling, 16 px go to the scrollbar. The party is measured again at that width
            // because its mode labels may wrap onto more rows.
            if (overflow) partyH = PartyHeight(area.width - 16);
            float h = partyH + 12 + friendH + 12 + matchH;
            if (overflow)
            {
                // The message must stay readable however long your friend list below gets.
                _socialPhoneScroll = UiKit.BeginScroll(area, _socialPhoneScroll, new Rect(area.x, area.y, area.width - 16, h), false, false, GUIStyle.none, GUI.skin.verticalScrollbar);
                // While inside the view, UiMarks gets the scroll position. It is reset to default
                // just before the view ends.
                UiMarks.ScrollOffset = _socialPhoneScroll;
                area.width -= 16;
            }
            else
                _socialPhoneScroll = default;

            var party = new Rect(area.x, area.y, area.width, partyH);
            DrawParty(party);
            DrawFriends(new Rect(area.x, party.yMax + 12, area.width, friendH));
            DrawLastMatches(new Rect(area.x, party.yMax + 12 + friendH + 12, area.width, matchH));
            // EndScrollView is called only when BeginScroll ran above, keeping the pair balanced.
            if (overflow) { UiMarks.ScrollOffset = default; GUI.EndScrollView(); }
        }

        /// <summary>Three rows collapsed, every match when expanded, clamped to the room the caller has.</summary>
        float LastMatchesHeight(float room)
        {
            // A null match list counts as empty.
            int count = (_profile.RecentMatches ?? new List<MatchRecord>()).Count;
            int shown = _lastMatchesOpen ? count : Mathf.Min(3, count);
            // Five matches collapsed give 58 + 3 × 30 + 30 = 178, where the extra 30 is for the
            // show-all row. No matches give 58 + 30 + 4 = 92, which is raised to 120. Max(120,
            // room) keeps the upper bound at or above the lower bound.
            return Mathf.Clamp(58f + Mathf.Max(1, shown) * 30 + (count > 3 ? 30 : 4), 120f, Mathf.Max(120f, room));
        }

        /// <summary>Three rows and everything else about Last Matches. Farther matches are at the History screen.</summary>
        void DrawLastMatches(Rect last)
        {
            var matches = _profile.RecentMatches ?? new List<MatchRecord>();
            Rect box = UiKit.Panel(last, GameText.Get("hub.last_matches"));
            UiMarks.Mark("hub.last_matches", last);
            OnboardingUi.NewDot(new Rect(last.x, last.y + 4f, last.width - 8f, 20f), _profile, "credits");
            // The show-all/show-less toggle appears only with more than three matches, and its
            // label gets the total count.
            if (matches.Count > 3) // expands to the rest of the preserved history right here
                if (UiKit.Button(new Rect(last.xMax - 150f, last.y + 10f, 134f, 28f), GameText.Get(_lastMatchesOpen ? "hub.show_less" : "hub.show_all", matches.Count), UiKit.Kind.Plate, null, 13, false))
                    _lastMatchesOpen = !_lastMatchesOpen;
            // The empty note is drawn and the loop below then runs zero times.
            if (matches.Count == 0) TextFit.Label(box, GameText.Get("history.empty"), NeonGui.Centered(NeonGui.Small));
            int count = _lastMatchesOpen ? matches.Count : Mathf.Min(3, matches.Count);
            // Rows sit 30 px apart and are 26 px tall, so the 4 px slack lets the last row fit
            // exactly. A box 86 px high shows rows 0 to 2, since 3 × 30 ≤ 90.
            for (int i = 0; i < count && (i + 1) * 30f <= box.height + 4f; i++)
            {
                MatchRecord m = matches[i];
                var line = new Rect(box.x, box.y + i * 30f, box.width, 26f);
                // Alternate rows get 3 and 6 percent white for striping.
                NeonGui.Fill(line, new Color(1f, 1f, 1f, i % 2 == 0 ? 0.03f : 0.06f));
                // Mayhem matches show place out of players, and all others show their outcome key.
                string result = m.MayhemPlayers > 0 ? GameText.Get("history.mayhem", m.MayhemPlace, m.MayhemPlayers) : GameText.Get(m.OutcomeKey);
                // A positive outcome is gold, a negative one red, and zero muted.
                UiKit.Text(new Rect(line.x + 10, line.y, line.width / 2, line.height), result, 15, TextAnchor.MiddleLeft,
                    m.Outcome > 0 ? UiKit.Gold : m.Outcome < 0 ? UiKit.Red : UiKit.Muted);
                // PlayedAt is read as Unix seconds and shown in local time as day-month
                // hour:minute, right-aligned on the same row.
                TextFit.Label(new Rect(line.x, line.y, line.width - 10, line.height),
                    System.DateTimeOffset.FromUnixTimeSeconds(m.PlayedAt).LocalDateTime.ToString("dd-MM HH:mm"),
                    new GUIStyle(NeonGui.Small) { alignment = TextAnchor.MiddleRight });
                // Clicking a row passes its index to the history screen through _historyIndex
                // before navigating.
                if (NavGui.Button(line, GUIContent.none, GUIStyle.none)) { _historyIndex = i; Navigate("history"); }
            }
        }

        /// <summary>Height the party panel needs: the invites outside a party, otherwise the members, the host's
        /// setup rows or the members' summary line, and the footer.</summary>
        float PartyHeight(float width)
        {
            // Outside a party, two invites and an error give 114 + 80 + 24 = 218.
            if (!OnlineHub.InParty)  // caption + invites + your own friendly message
                return 114 + OnlineHub.Invites.Count * 40 + (_onlineError != null ? 24 : 0);
            bool leader = OnlineHub.IsLeader(_profile);
            int modeRows = _partySetup != null && _partySetup.mode == "pvp" ? 3 : 4; // coop gets the 3rd difficulty row
            // The mode row wraps onto more rows when its labels don't fit, pushing the rows below it down.
            float modeWrap = 0f;
            if (leader)
            {
                // This is measured at the origin only to get the wrapped height. A single row
                // returns 28, giving modeWrap 0. Two wrapped rows return 22 + 28 + 6 + 28 = 84,
                // giving 84 + 6 − 34 = 56 extra.
                PartyModeCells(0, 0, width - 32, PartyModeLabels(), out float modeLines);
                modeWrap = modeLines + 6 - 34;
            }
            // A coop leader with three members and one mode row gives 64 + 96 + 4 × 34 + 64 = 360.
            // A non-leader with three members gives 64 + 96 + 26 + 64 = 250.
            return 64 + OnlineHub.Party.members.Count * 32 + (leader ? modeRows * 34 + modeWrap : 26) + 64 + (_onlineError != null ? 24 : 0);
        }

        /// <summary>The mode labels the host can pick from; Mayhem only while it is on.</summary>
        static string[] PartyModeLabels()
        {
            // The order fixes the indices DrawParty reads: 0 coop, 1 teams, 2 pvp, 3 Mayhem.
            var labels = new List<string> { GameText.Get("party.mode_coop"), GameText.Get("party.mode_teams"), GameText.Get("party.mode_pvp") };
            if (OnlineHub.Mayhem?.On ?? false) labels.Add(GameText.Get("party.mode_mayhem"));
            return labels.ToArray();
        }

        /// <summary>One row beside the Mode label while every label fits; otherwise as many rows below it as the
        /// labels need.</summary>
        static Rect[] PartyModeCells(float x, float y, float width, IList<string> labels, out float height)
        {
            var cells = new Rect[labels.Count];
            const float h = 28f, gap = 4f;
            // In the one-row case the cells start 90 px in, to the right of the Mode label's
            // column.
            if (UiKit.TabsFit(labels, width - 90f, gap, h))
            {
                float[] widths = UiKit.TabWidths(labels, width - 90f, gap, h, float.MaxValue);
                float cx = x + 90f;
                for (int i = 0; i < labels.Count; i++) { cells[i] = new Rect(cx, y, widths[i], h); cx += widths[i] + gap; }
                height = h;
            }
            else
            {
                float cy = y + 22f; // below the Mode label, which keeps its own row
                for (int start = 0; start < labels.Count; )
                {
                    // Rows fill greedily. Each row takes at least one label, then adds the next
                    // label while the longer slice still fits the full width.
                    int chunk = start + 1;
                    while (chunk < labels.Count && UiKit.TabsFit(labels.Skip(start).Take(chunk + 1 - start).ToList(), width, gap, h)) chunk++;
                    var row = labels.Skip(start).Take(chunk - start).ToList();
                    float[] widths = UiKit.TabWidths(row, width, gap, h, float.MaxValue);
                    float cx = x;
                    for (int i = 0; i < row.Count; i++) { cells[start + i] = new Rect(cx, cy, widths[i], h); cx += widths[i] + gap; }
                    cy += h + 6f; start = chunk;
                }
                // The height counts the 22 px label row and every tab row, but not the gap after
                // the last row.
                height = cy - 6f - y;
            }
            return cells;
        }

        /// <summary>
        /// Draws the party panel from OnlineHub state: a connecting note, the invites when outside
        /// a party, or the members, setup and footer buttons. As a side effect the leader's setup
        /// is sent to the party.
        /// </summary>
        void DrawParty(Rect r)
        {
            UiMarks.Mark("hub.party", r);
            Rect box = UiKit.Panel(r, GameText.Get("party.title"));
            float y = box.y;
            // Until OnlineHub connects, only the connecting note is shown.
            if (!OnlineHub.Connected)
            {
                TextFit.Label(new Rect(box.x, y, box.width, 30f), "<color=#A8AEC2>" + GameText.Get("social.connecting") + "</color>", NeonGui.Small);
                return;
            }
            if (!OnlineHub.InParty)
            {
                TextFit.Label(new Rect(box.x, y, box.width, 46f), GameText.Get("party.empty_hint"), new GUIStyle(NeonGui.Small) { wordWrap = true });
                y += 50;
                // The loop walks a copy, so JoinParty or Decline changing Invites does not disturb
                // it.
                foreach (var invite in OnlineHub.Invites.ToList())
                {
                    var row = new Rect(box.x, y, box.width, 34f);
                    NeonGui.Fill(row, new Color(1f, 0.82f, 0.3f, 0.1f));
                    TextFit.Label(new Rect(row.x + 8, row.y, row.width - 150, row.height), GameText.Get("party.invited_by", invite.Name), NeonGui.Label);
                    if (UiKit.Button(new Rect(row.xMax - 140, row.y + 3, 90, 28), GameText.Get("party.join"), UiKit.Kind.Primary, null, 14, false)) OnlineHub.JoinParty(invite.PartyId);
                    if (UiKit.Button(new Rect(row.xMax - 44, row.y + 3, 40, 28), "×", UiKit.Kind.Plate, null, 16, false)) OnlineHub.Decline(invite);
                    y += 40;
                }
                DrawOnlineError(box, ref y);
                return;
            }
            OnlineHub.PartyState state = OnlineHub.Party;
            bool leader = OnlineHub.IsLeader(_profile);
            // On the frame a player becomes leader, _partySetup is seeded from the party's current
            // setup, or a default when that does not parse. After that the leader's edits live in
            // _partySetup instead of being re-parsed.
            if (leader && !_wasLeader) _partySetup = Parse<OnlineMatch.Setup>(state.setup) ?? new OnlineMatch.Setup();
            _wasLeader = leader;
            // Non-leaders rebuild setup from the party state on every frame, so they show whatever
            // the host last sent.
            var setup = leader ? _partySetup : Parse<OnlineMatch.Setup>(state.setup) ?? new OnlineMatch.Setup();
            foreach (var m in state.members)
            {
                var row = new Rect(box.x, y, box.width, 30f);
                NeonGui.Fill(row, new Color(1f, 1f, 1f, 0.04f));
                var slot = Parse<OnlineMatch.Slot>(m.slot);
                if (slot != null && !string.IsNullOrEmpty(slot.tankId))
                    ClassLogo.Draw(new Rect(row.x + 4, row.y + 2, 26, 26), slot.tankId, Mathf.Max(1, slot.tankLevel));
                // The leader gets a gold star, and the local player is marked by matching
                // ServerPlayerId.
                string who = (m.leader ? "<color=#FFD24A>★</color> " : "") + m.name + (m.playerId == _profile.ServerPlayerId ? " <color=#A8AEC2>(" + GameText.Get("party.you") + ")</color>" : "");
                // Mismatched build is a warning so you can see who to kick.
                bool other = slot != null && !string.IsNullOrEmpty(slot.version) && slot.version != GameVersion.Full;
                // The first match wins: no slot is waiting, then a build version other than
                // GameVersion.Full, then busy, then leader-or-ready as ready. The leader always
                // counts as ready.
                string state2 = slot == null ? GameText.Get("party.waiting")
                    : other ? "<color=" + Palette.Bad("#FF8A6A") + ">⚠ " + GameText.Get("party.other_version", slot.version) + "</color>"
                    : slot.busy ? GameText.Get("party.busy")
                    : m.leader || slot.ready ? "<color=" + Palette.Good("#5BD16A") + ">✓ " + GameText.Get("party.ready") + "</color>" : GameText.Get("party.not_ready_yet");
                TextFit.Label(new Rect(row.x + 36, row.y, row.width - 150, row.height), who + (state2 != "" ? "  <size=11><color=#A8AEC2>" + state2 + "</color></size>" : ""), NeonGui.Label);
                float rx = row.xMax;
                // Only the leader sees kick buttons, and not on their own row. Each control takes
                // room from the right edge, so the team cell sits left of the kick button.
                if (leader && m.playerId != _profile.ServerPlayerId)
                {
                    rx -= 32;
                    if (UiKit.Button(new Rect(rx, row.y + 2, 28, 26), "×", UiKit.Kind.Plate, null, 14, false)) OnlineHub.Kick(m.playerId);
                }
                if (setup.mode == "teams")
                {
                    rx -= 44;
                    // Being listed in teamB means team B, and every other member is A.
                    bool blue = setup.teamB.Contains(m.playerId);
                    var cell = new Rect(rx, row.y + 2, 40, 26);
                    if (leader)
                    {
                        if (UiKit.Button(cell, blue ? "B" : "A", UiKit.Kind.Plate, blue ? UiKit.Red : UiKit.Blue, 14, false))
                        {
                            // For the leader, setup is the same object as _partySetup, so toggling
                            // teamB persists and is sent below.
                            if (blue) setup.teamB.Remove(m.playerId); else setup.teamB.Add(m.playerId);
                        }
                    }
                    else UiKit.Text(cell, blue ? "B" : "A", 16, TextAnchor.MiddleCenter, blue ? UiKit.Red : UiKit.Blue);
                }
                y += 32;
            }
            y += 4;

            if (leader)
            {
                bool signedUp = OnlineHub.Mayhem?.On == true;
                var modes = PartyModeLabels();
                var mode = PartyModeCells(box.x, y, box.width, modes, out float modeGrid);
                Rect M(int i) { return mode[i]; }
                // When the modes wrap, the label gets its own 22 px row; otherwise it is 28 px to
                // line up with the single tab row.
                TextFit.Label(new Rect(box.x, y, 90, modeGrid > 28 ? 22 : 28), GameText.Get("party.mode"), NeonGui.Small);
                if (NeonGui.Choice(M(0), GameText.Get("party.mode_coop"), setup.mode == "coop")) setup.mode = "coop";
                if (NeonGui.Choice(M(1), GameText.Get("party.mode_teams"), setup.mode == "teams")) setup.mode = "teams";
                if (NeonGui.Choice(M(2), GameText.Get("party.mode_pvp"), setup.mode == "pvp")) setup.mode = "pvp";
                // Index 3 exists only when PartyModeLabels added Mayhem, which uses the same On
                // check as signedUp.
                if (signedUp && NeonGui.Choice(M(3), GameText.Get("party.mode_mayhem"), setup.mode == "mayhem")) setup.mode = "mayhem";
                if (!signedUp && setup.mode == "mayhem") setup.mode = "pvp"; // it was picked while Mayhem was on, which has since ended
                y += modeGrid + 6;
                if (setup.mode == "mayhem")
                    y = DrawPartyMayhem(box, y);
                else
                {
                TextFit.Label(new Rect(box.x, y, 90, 28), GameText.Get("menu.team_size"), NeonGui.Small);
                if (setup.mode == "pvp")
                {
                    setup.teamSize = state.members.Count; // pvp is 1v1 solo or NvN with a party
                    TextFit.Label(new Rect(box.x + 90, y, box.width - 90, 28), $"{state.members.Count}v{state.members.Count}", NeonGui.Label);
                }
                else
                {
                    float sw = (box.width - 90) / 4;
                    // Coop and teams need at least 2v2, so a smaller size, such as one left over
                    // from pvp with a single member, is raised to 2.
                    if (setup.teamSize < 2) setup.teamSize = 2;
                    for (int n = 2; n <= 5; n++)
                        if (NeonGui.Choice(new Rect(box.x + 90 + (n - 2) * sw, y, sw - 4, 28), $"{n}v{n}", setup.teamSize == n)) setup.teamSize = n;
                }
                y += 34;
                if (setup.mode == "pvp")
                {
                    int need = state.members.Count;
                    // Fewer than two members need a party, more than five are too many, and
                    // otherwise the hint names the member count.
                    string hint = need < 2 ? GameText.Get("party.error.queue_need_party") : need > 5 ? GameText.Get("queue.party_too_big", 5) : GameText.Get("queue.party_hint", need);
                    TextFit.Label(new Rect(box.x, y, box.width, 28), hint, new GUIStyle(NeonGui.Small) { fontSize = 11, wordWrap = true });
                }
                else if (setup.mode == "coop")
                {
                    TextFit.Label(new Rect(box.x, y, 90, 28), GameText.Get("menu.difficulty"), NeonGui.Small);
                    float dw = (box.width - 90) / 3;
                    // SkillKeys is read at indices 0 to 2, one choice per difficulty.
                    for (int d = 0; d < 3; d++)
                        if (NeonGui.Choice(new Rect(box.x + 90 + d * dw, y, dw - 4, 28), GameText.Get(SkillKeys[d]), setup.difficulty == d)) setup.difficulty = d;
                }
                else
                    TextFit.Label(new Rect(box.x, y, box.width, 28), GameText.Get("party.teams_hint"), new GUIStyle(NeonGui.Small) { fontSize = 11, wordWrap = true });
                y += 34;
                if (setup.mode != "pvp")
                {
                    TextFit.Label(new Rect(box.x, y, 90, 28), GameText.Get("menu.map"), NeonGui.Small);
                    setup.map = MapSelector(new Rect(box.x + 90, y, box.width - 90, 28), setup.map);
                    y += 34;
                }
                }
                // Ids of players who left or were kicked are dropped from teamB, so the JSON only
                // lists current members.
                setup.teamB.RemoveAll(id => state.members.All(m => m.playerId != id));
                string json = JsonUtility.ToJson(setup);
                // A changed setup is sent at once. While the party's stored setup still differs
                // from it, the same JSON is sent again at most once a second until it comes back.
                if (json != _partySetupSent || (state.setup != json && Time.unscaledTime >= _setupResendAt))
                {
                    OnlineHub.SetSetup(json);
                    _partySetupSent = json;
                    _setupResendAt = Time.unscaledTime + 1f; // resend while the host echo lags behind
                }
            }
            else if (setup.mode == "mayhem")
                y = DrawPartyMayhem(box, y);
            else
            {
                string mode = GameText.Get(setup.mode == "teams" ? "party.mode_teams" : setup.mode == "pvp" ? "party.mode_pvp" : "party.mode_coop");
                // Difficulty comes from the host's JSON, so it is clamped to 0..2 before indexing
                // SkillKeys.
                string diff = setup.mode == "coop" ? " · " + GameText.Get(SkillKeys[Mathf.Clamp(setup.difficulty, 0, 2)]) : "";
                // A map that MapKit does not know is shown as the random-map label.
                if (setup.mode != "pvp") diff += " · " + (MapKit.Has(setup.map) ? MapKit.NameOf(setup.map) : GameText.Get("menu.map_random"));
                TextFit.Label(new Rect(box.x, y, box.width, 22f), $"{mode} · {setup.teamSize}v{setup.teamSize}{diff}", NeonGui.Small);
                y += 26;
            }

            DrawOnlineError(box, ref y);

            // The footer row is 40 px high and ends 18 px above the bottom of the outer rect.
            float fy = r.yMax - 18 - 40;  // leave button
            float lw = 120;
            if (UiKit.Button(new Rect(box.x, fy, lw, 40), GameText.Get("party.leave"), UiKit.Kind.Plate, null, 15, false))
                OnlineHub.LeaveParty();
            var right = new Rect(box.x + lw + 10, fy, box.width - lw - 10, 40);
            // Footer choices: a leader in Mayhem signs up or leaves, another leader starts or
            // queues, a member gets an in-match note while the party plays, and otherwise a ready
            // toggle that flips _partyReady and sets _slotCheck to zero.
            if (leader && setup.mode == "mayhem")
            {
                bool signed = OnlineHub.Mayhem?.SignedUp == true;
                // Leaving Mayhem stays clickable. Signing up also needs PartyFree.
                GUI.enabled = GUI.enabled && (signed || PartyFree(state));
                if (UiKit.Button(right, GameText.Get(signed ? "party.mayhem_leave" : "party.mayhem_sign_up"), signed ? UiKit.Kind.Plate : UiKit.Kind.Primary, null, 18, false))
                {
                    // The old error is cleared before the new request, and signing up sends this
                    // player's slot as JSON.
                    _onlineError = null;
                    if (signed) OnlineHub.LeaveMayhem(); else OnlineHub.JoinMayhem(JsonUtility.ToJson(OnlineMatch.MySlot(_profile)));
                }
                GUI.enabled = true;
            }
            else if (leader)
            {
                bool pvp = setup.mode == "pvp";
                // Starting needs a free party and no queue already running.
                GUI.enabled &= PartyFree(state) && OnlineHub.Queue == null;
                // The label follows the same order: searching, not ready, find a match for pvp,
                // otherwise start.
                string leaderLabel = OnlineHub.Queue != null ? "queue.searching_short" : !PartyFree(state) ? "party.not_ready" : pvp ? "queue.find" : "party.start";
                if (UiKit.Button(right, GameText.Get(leaderLabel), UiKit.Kind.Primary, null, 18, false)) LeaderGo(setup);
                GUI.enabled = true;
            }
            else if (state.inMatch)
                UiKit.Text(right, GameText.Get("party.in_match"), 15, TextAnchor.MiddleCenter, UiKit.Muted);
            else
                if (UiKit.Button(right, GameText.Get(_partyReady ? "party.ready_on" : "party.ready_button"),
                    _partyReady ? UiKit.Kind.Plate : UiKit.Kind.Primary, _partyReady ? Palette.GoodColor(new Color(0.36f, 0.82f, 0.42f)) : (Color?)null, 18, false))
                { _partyReady = !_partyReady; _slotCheck = 0f; }
        }
    }
}
