/*
 * Draws the social side of the hub with immediate-mode GUI: the party mayhem notice, the battle
 * button only the leader can press, an error banner, party and direct chat, and a friends panel
 * with three tabs. State carries over between frames and server callbacks in shared fields:
 * _chatWith chooses party or direct chat, _chatLines and _chatSeen feed the chat list and its
 * auto-scroll, and _friends, _found and _socialMessage feed the friend tabs. Server calls are
 * asynchronous, and their callbacks write results back into those fields. Refreshed zeroes
 * _friendsFetchAt so friend data is fetched again. A party launch goes from DrawToBattle to
 * LeaderGo, which checks versions and readiness before it starts a match or joins the PvP queue.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem.UI;
using TankTyrant.Sim;
using TankTyrant.Bots;
using TankTyrant.Meta;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// Entry point, UI frame, menus.
    /// </summary>
    public sealed partial class GameApp : MonoBehaviour
    {
        /// <summary>Everyone in a party — rooms and the in-game scoreboard.</summary>
        float DrawPartyMayhem(Rect inner, float y)
        {
            // Runs every GUI pass, so the request is sent at most once per 10 seconds of unscaled
            // time; unscaled time keeps the throttle counting while Time.timeScale is 0.
            if (Time.unscaledTime - _partyMayhemAskedAt > 10)
            {
                _partyMayhemAskedAt = Time.unscaledTime;
                OnlineHub.AskMayhem();
            }
            // This pass shows whatever OnlineHub.Mayhem holds right now, so a request just sent
            // does not affect it.
            var mayhem = OnlineHub.Mayhem;
            var hintStyle = new GUIStyle(NeonGui.Small) { fontSize = 12, wordWrap = true };
            TextFit.Label(new Rect(inner.x, y, inner.width, 34),
                GameText.Get("party.mayhem_hint"), hintStyle);
            // The hint is always drawn and always takes 36 pixels; only the countdown row depends
            // on the mayhem state.
            y += 36;
            if (mayhem != null && mayhem.On)
            {
                // Seconds until the start, rounded up and clamped at zero so a start time already
                // passed shows 0:00. Example: StartsAt 125.3 s ahead gives 126, shown as 2:06.
                int until = Mathf.Max(0, Mathf.CeilToInt(mayhem.StartsAt - Time.unscaledTime));
                string signed = mayhem.SignedUp
                    ? "<color=" + Palette.Good("#5BD16A") + ">✓ " + GameText.Get("party.mayhem_listed") + "</color>"
                    : "<color=#AAB>" + GameText.Get("party.mayhem_not_listed") + "</color>";
                TextFit.Label(new Rect(inner.x, y, inner.width, 22),
                    GameText.Get("mayhem.next_start", string.Format("{0}:{1:00}", until / 60, until % 60)) + "  ·  " + signed, NeonGui.Small);
                y += 26;
            }
            // Returns the y below the block so the caller can stack the next one: y+36 normally,
            // y+62 with the countdown row.
            return y;
        }

        /// <summary>
        /// The leader's start action. It checks in order: everyone on the same version, everyone
        /// ready, then the mode. Any failed check sets _onlineError and returns without starting
        /// anything.
        /// </summary>
        void LeaderGo(OnlineMatch.Setup setup)
        {
            // Clears the previous error so an old message doesn't stay up after a try that
            // succeeds.
            _onlineError = null;
            var p = OnlineHub.Party;

            // One party, one game: everyone here has to be on this exact version
            var mismatched = new List<string>();
            foreach (var m in p.members)
            {
                // A slot that fails to parse or has no version is not counted as mismatched; only
                // a non-empty version that differs from GameVersion.Full blocks the start.
                var slot = Parse<OnlineMatch.Slot>(m.slot);
                if (slot != null && !string.IsNullOrEmpty(slot.version) && slot.version != GameVersion.Full)
                    mismatched.Add(m.name);
            }
            // Lists every mismatched member in one message, joined by commas.
            if (mismatched.Count > 0) { _onlineError = GameText.Get("party.version_mismatch", string.Join(", ", mismatched)); return; }

            // If someone's still loading or offline, don't cancel on them — nudge
            // them and keep the level chosen and the party together
            if (!PartyReady(p))
            {
                // PartyReady also fails when a member is busy or the party is already in a match,
                // so those cases send a nudge too.
                OnlineHub.Nudge();
                _onlineError = GameText.Get("party.knocked");
                return;
            }
            // One queue for PvP — same matchmaking as 1x1
            if (setup.mode == "pvp") { FindPvpMatch(); return; }
            // Non-PvP modes pass the chosen setup on; on the PvP path the setup is not used.
            StartPartyMatch(setup);
        }

        /// <summary>
        /// Free means every member has a slot that parses and isn't busy, and the party isn't in a
        /// match. A missing or malformed slot counts as not free. With no members, only inMatch
        /// decides.
        /// </summary>
        static bool PartyFree(OnlineHub.PartyState p)
        {
            foreach (var m in p.members)
            {
                var slot = Parse<OnlineMatch.Slot>(m.slot);
                if (slot == null || slot.busy) return false;
            }
            return !p.inMatch;
        }

        /// <summary>
        /// Adds to PartyFree: each non-leader slot must report ready. The leader's own ready flag
        /// is never checked.
        /// </summary>
        static bool PartyReady(OnlineHub.PartyState p)
        {
            if (!PartyFree(p)) return false;
            foreach (var m in p.members)
                if (!m.leader && !(Parse<OnlineMatch.Slot>(m.slot)?.ready ?? false)) return false;
            return true;
        }

        /// <summary>Below the card: a button that only the leader can press while
        /// the chosen level is on — and says so when it can't.</summary>
        void DrawToBattle(Rect r)
        {
            // The hint row sits 4 pixels under the button and is shared by all three cases below:
            // no party, non-leader member, leader.
            var hint = new Rect(r.x, r.y + r.height + 4, r.width, 20);

            if (!OnlineHub.InParty)
            {
                // Bot game — no party or server needed
                if (UiKit.Button(r, GameText.Get("hub.to_battle"), UiKit.Kind.Primary, size: 40))
                    _battlePopup = true;
                // The top hint already says it to a noob
                if (!InStreamerLobby && (!_profile.NoobMode || _noobBigLayout))
                    TextFit.Label(hint, GameText.Get("hub.to_battle_hint"), NeonGui.Centered(NeonGui.Small));
                return;
            }

            var p = OnlineHub.Party;
            if (!OnlineHub.IsLeader(_profile))
            {
                // A non-leader still gets the button, drawn disabled so the layout stays the same.
                // GUI.enabled is restored to its earlier value, not true, so an outer disabled
                // scope stays disabled.
                bool wasEnabled = GUI.enabled;
                GUI.enabled = false;
                UiKit.Button(r, GameText.Get("hub.to_battle"), UiKit.Kind.Primary, size: 40);
                GUI.enabled = wasEnabled;
                TextFit.Label(hint, GameText.Get(p.inMatch ? "party.in_match" : "party.wait_leader"), NeonGui.Centered(NeonGui.Small));
                return;
            }
            // The leader can press only when the party is free and nothing is queued. Readiness is
            // not required, because LeaderGo answers "not ready" with a nudge, so the button stays
            // live while others load.
            bool free = PartyFree(p) && OnlineHub.Queue == null;
            bool enabledBefore = GUI.enabled;
            // Combined with the earlier state so a surrounding disabled scope still wins.
            GUI.enabled = enabledBefore & free;
            if (UiKit.Button(r, GameText.Get("hub.to_battle"), UiKit.Kind.Primary, size: 40))
                LeaderGo(_partySetup);
            GUI.enabled = enabledBefore;
            // Hint priority: not free gives not_ready; free but someone not ready gives
            // waiting_ready; otherwise the party start hint.
            TextFit.Label(hint, GameText.Get(!free ? "party.not_ready" : PartyReady(p) ? "hub.to_battle_party" : "party.waiting_ready"), NeonGui.Centered(NeonGui.Small));
        }

        /// <summary>
        /// Draws nothing and leaves y unchanged when there is no error. Otherwise y moves past the
        /// banner plus 6 pixels so the content below shifts down.
        /// </summary>
        void DrawOnlineError(Rect inner, ref float y)
        {
            if (_onlineError == null) return;
            var style = new GUIStyle(NeonGui.Small) { wordWrap = true, fontSize = 13, richText = true };
            style.normal.textColor = new Color(1f, .86f, TitleFade);
            // Height is measured at the label's own width (inner.width - 16) plus 8 for 4 pixels
            // of padding above and below, so a long wrapped error makes the banner taller.
            float h = style.CalcHeight(new GUIContent(_onlineError), inner.width - 16) + 8;
            var er = new Rect(inner.x, y, inner.width, h);
            NeonGui.Fill(er, new Color(.55f, .12f, .1f, EmblemEvery));
            // A 3-pixel accent strip along the banner's left edge.
            NeonGui.Fill(new Rect(er.x, er.y, 3, er.height), new Color(1f, .45f, .35f));
            TextFit.Label(new Rect(er.x + 10, er.y + 4, er.width - 16, h - 8), _onlineError, style);
            y += h + 6;
        }

        /// <summary>Null on empty input or a malformed blob.</summary>
        static T Parse<T>(string json) where T : class
        {
            // Any exception from JsonUtility becomes null, so callers treat a broken slot the same
            // as a missing one.
            if (string.IsNullOrEmpty(json)) return null;
            try { return JsonUtility.FromJson<T>(json); } catch (Exception) { return null; }
        }

        // ---------- PARTY CHAT ----------
        void OpenChat(GameServer.Friend friend)
        {
            _chatWith = friend;                       // a direct chat when given, else — party
            // Cleared at once so the previous conversation isn't shown while the new history
            // loads.
            _chatLines = new List<GameServer.ChatMessage>();
            _chatSeen = -1;                           // everything below is backlog — don't count it as news
            // Party chat reads OnlineHub.PartyChat directly in DrawChat, so only a direct chat
            // fetches its history.
            if (friend != null)
                GameServer.Conversation(_profile, friend.playerId, (list, error) =>
                {
                    // Drops a late reply if the player switched to another chat meanwhile. The
                    // check compares object references, not player ids.
                    if (list != null && ReferenceEquals(_chatWith, friend)) _chatLines = list;
                });
        }

        /// <summary>Show a date whenever it changes — three lines of history mean nothing</summary>
        static List<string> WithTimes(List<(DateTime at, string text)> timed)
        {
            System.Globalization.CultureInfo culture;
            // Weekday and month names follow the game language. An unknown culture name throws,
            // and the fallback is the invariant culture.
            try { culture = System.Globalization.CultureInfo.GetCultureInfo(GameText.Language); }
            catch (Exception) { culture = System.Globalization.CultureInfo.InvariantCulture; }

            var lines = new List<string>();
            // A header is added whenever a line's date differs from the previous line's date.
            // Example: two messages yesterday and one today give a weekday header, two lines, a
            // "today" header, then one line.
            DateTime? day = null;
            foreach (var (at, text) in timed)
            {
                if (day == null || day.Value != at.Date)
                {
                    day = at.Date;
                    // Other days are formatted with the pattern "dddd d MMMM", for example
                    // "Tuesday 4 March", in the chosen culture.
                    string label = at.Date == DateTime.Today ? GameText.Get("chat.today") : at.ToString("dddd d MMMM", culture);
                    lines.Add("<size=10><color=#6F6880>— " + label + " —</color></size>");
                }
                lines.Add(string.Format("<size=10><color=#7A7290>{0:HH:mm}</color></size>  {1}", at, text));
            }
            return lines;
        }

        void DrawChat(Rect r)
        {
            string name = _chatWith == null ? GameText.Get("chat.party") : GameText.Get("chat.with", _chatWith.name);
            var inner = UiKit.Panel(r, name);
            // In a direct chat this button switches back to party chat. The return skips the rest
            // of this pass because the chat state just changed.
            if (_chatWith != null && UiKit.Button(new Rect(r.xMax - 128, r.y + 10, 112, 28),
                GameText.Get("chat.to_party"), UiKit.Kind.Plate, size: 13))
            { OpenChat(null); return; }

            // Both sources become (time, rich text) pairs. Own lines are gold and others are blue.
            // Only the message text goes through Escape, not names or system text. Direct messages
            // carry Unix seconds, and a value of 0 or less shows the current time.
            var lines = WithTimes(_chatWith == null
                ? new List<(DateTime, string)>(
                    System.Linq.Enumerable.Select(OnlineHub.PartyChat,
                        l => (l.At, l.System
                            ? "<color=#A8AEC2><i>" + l.Text + "</i></color>"               // system lines
                            : "<color=" + (l.Mine ? "#FFD24A" : "#8FD3FF") + "><b>" + l.Name + "</b></color>  " + Escape(l.Text))))
                : new List<(DateTime, string)>(
                    System.Linq.Enumerable.Select(_chatLines,
                        l => (l.at > 0 ? DateTimeOffset.FromUnixTimeSeconds(l.at).LocalDateTime : DateTime.Now,
                              "<color=" + (l.mine ? "#FFD24A" : "#8FD3FF") + "><b>" + (l.mine ? _profile.PlayerName : _chatWith.name) + "</b></color>  " + Escape(l.text)))));

            var style = new GUIStyle(NeonGui.Small) { wordWrap = true, fontSize = 13, richText = true };
            var box = new Rect(inner.x, inner.y, inner.width, inner.height - 40);
            UiKit.Inset(box);
            // Content width leaves 8 pixels of inset and 26 for the vertical scrollbar.
            float contentW = box.width - 8 - 26;
            // Each line's height is measured every pass at that width plus 2 pixels of spacing;
            // the sum is the full content height.
            var heights = new List<float>(System.Linq.Enumerable.Select(lines, l => style.CalcHeight(
                new GUIContent(l), contentW) + 2));
            float sum = System.Linq.Enumerable.Sum(heights);
            // Jumps to the bottom only when the line count changes; _chatSeen of -1 from OpenChat
            // forces this on open. Example: sum 500 and box height 300 give scroll y 212. Short
            // content stays at 0.
            if (lines.Count != _chatSeen) { _chatSeen = lines.Count; _chatScroll.y = Mathf.Max(0, sum - box.height + 12); }

            if (lines.Count == 0)
                TextFit.Label(box, "<color=#A8AEC2>" + GameText.Get(_chatWith == null
                    ? (OnlineHub.InParty ? "chat.party_empty" : "chat.no_party")
                    : "chat.empty") + "</color>", NeonGui.Centered(NeonGui.Small));

            _chatScroll = UiKit.BeginScroll(new Rect(box.x + 4, box.y + 6, box.width - 8, box.height - 12),
                _chatScroll, new Rect(0, 0, contentW, Mathf.Max(sum, box.height - 12)), false, false,
                GUIStyle.none, GUI.skin.verticalScrollbar);
            float cy = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                var lr = new Rect(4, cy, contentW, heights[i]);
                // A shared replay is one line — as a line draws itself, a tap on it replays the fight
                string code = ReplayCodeIn(lines[i]);
                // A line is treated as a replay link only when a code is found and the bracket
                // marker is present. Each matching eight-character marker is swapped for a
                // localized play label.
                if (code != null && lines[i].Contains("[replay:"))
                {
                    string pretty = System.Text.RegularExpressions.Regex.Replace(lines[i], @"\[replay:[2-9A-Za-z]{8}\]",
                        "<color=#FFD24A><b>▶ " + GameText.Get("replay.watch") + "</b></color>");
                    TextFit.Label(lr, pretty, style);
                    HoverText.Request(lr, GameText.Get("replay.chat_tip"));
                    // An invisible button covers the whole line, so a tap anywhere on it calls
                    // WatchShared with the code.
                    if (NavGui.Button(lr, GUIContent.none, GUIStyle.none)) WatchShared(code);
                }
                else TextFit.Label(lr, lines[i], style);
                cy += heights[i];
            }
            GUI.EndScrollView();

            // A direct chat can always send; party chat can send only while in a party.
            bool canChat = _chatWith != null || OnlineHub.InParty;
            var field = new Rect(inner.x, inner.yMax - 34, inner.width - 84, 32);
            // Enter sends only when chat is possible, so pressing it in a disabled field does
            // nothing.
            if (canChat && NavGui.EnterIn(field)) SendChat();
            GUI.enabled &= canChat;
            // Input is capped at 300 characters.
            _chatInput = NavGui.TextField(field, _chatInput ?? "", 300);
            if (UiKit.Button(new Rect(field.xMax + 6, field.y, 78, 32), GameText.Get("chat.send"), UiKit.Kind.Primary, size: 14))
                SendChat();
            GUI.enabled = true;
        }

        static string Escape(string text) { return (text ?? "").Replace("<", "<\u200b"); }

        void SendChat()
        {
            string text = (_chatInput ?? "").Trim();
            // Whitespace-only input returns before the clear, so it stays in the field.
            if (text.Length == 0) return;
            // Cleared before sending, so the text of a failed direct message is not put back.
            _chatInput = "";
            // In party chat with no party the text is simply dropped.
            if (_chatWith == null) { if (OnlineHub.InParty) OnlineHub.SayInParty(text); return; }
            // The target is captured so the callback adds the echoed message only if the same
            // friend's chat is still open. It appends locally instead of fetching again.
            var who = _chatWith;
            GameServer.SendMessage(_profile, who.playerId, text, (msg, error) =>
            {
                if (msg != null && ReferenceEquals(_chatWith, who))
                    _chatLines.Add(new GameServer.ChatMessage { id = msg.id, mine = true, text = msg.text, at = msg.at });
                else if (error != null)
                    _socialMessage = GameText.Get("social.error." + (error == "chat_not_friends" ? error : "error"));
            });
        }

        // ---------- FRIENDS AND REQUESTS ----------
        void DrawFriends(Rect r)
        {
            // Counts friends whose id is in OnlineHub.Online; both counts are 0 until _friends has
            // loaded.
            int online = _friends == null ? 0 : System.Linq.Enumerable.Count(_friends.friends, f => OnlineHub.Online.Contains(f.playerId));
            var inner = UiKit.Panel(r, GameText.Get("social.friends_title", online, _friends?.friends.Count ?? 0));

            int inbox = _friends?.incoming.Count ?? 0;
            // The Requests label shows the incoming count only when it is positive.
            string[] tabs = { GameText.Get("social.tab_friends"),
                GameText.Get("social.tab_requests") + (inbox > 0 ? " (" + inbox + ")" : ""),
                GameText.Get("social.tab_add") };
            float tabW = inner.width / tabs.Length;
            for (int i = 0; i < tabs.Length; i++)
            {
                var tr = new Rect(inner.x + i * tabW, inner.y, tabW - 4, 30);
                // A pending request is worth noticing — the only thing that pulses
                if (i == 1 && inbox > 0 && _friendsTab != 1 && Mathf.Repeat(Time.unscaledTime, 1f) < .5f)
                {
                    if (UiKit.Button(tr, "<color=#000000>" + tabs[i].ToUpperInvariant() + "</color>",
                        UiKit.Kind.Primary, size: 14)) { _friendsTab = i; _socialMessage = null; _confirmRemove = null; }
                }
                else if (UiKit.Tab(tr, tabs[i], _friendsTab == i, 14)) { _friendsTab = i; _socialMessage = null; _confirmRemove = null; }
            }
            var body = new Rect(inner.x, inner.y + 36, inner.width, inner.height - 36);

            if (_socialMessage != null)
            {
                TextFit.Label(new Rect(body.x, body.yMax - 20, body.width, 20),
                    "<color=" + Palette.Bad("#FF8A6A") + ">" + _socialMessage + "</color>", new GUIStyle(NeonGui.Small) { fontSize = 11 });
                // An error line takes the bottom 22 pixels of the body.
                body.height -= 22;
            }

            // _friends is null until the first load. Tabs still draw but the body shows a loading
            // text.
            if (_friends == null)
            {
                TextFit.Label(body, "<color=#A8AEC2>" + GameText.Get("social.loading") + "</color>", NeonGui.Centered(NeonGui.Small));
                return;
            }

            if (_friendsTab == 0) DrawFriendList(body);
            else if (_friendsTab == 1) DrawRequests(body);
            else DrawAddFriend(body);
        }

        void DrawFriendList(Rect body)
        {
            // Online friends come first (true sorts above false when descending), then by name.
            var sorted = new List<GameServer.Friend>(System.Linq.Enumerable.ThenBy(
                System.Linq.Enumerable.OrderByDescending(_friends.friends, f => OnlineHub.Online.Contains(f.playerId)), f => f.name));
            if (sorted.Count == 0
            ) { TextFit.Label(body, GameText.Get("social.no_friends"), new GUIStyle(NeonGui.Small) { wordWrap = true, alignment = TextAnchor.MiddleCenter }); return; }

            // Each row takes 34 pixels (30 row plus 4 gap); 18 pixels of width are left for the
            // scrollbar.
            _friendsScroll = UiKit.BeginScroll(body, _friendsScroll, new Rect(0, 0, body.width - 18, sorted.Count * 34));
            float rowW = body.width - 18;
            for (int i = 0; i < sorted.Count; i++)
            {
                var f = sorted[i];
                var row = new Rect(0, i * 34, rowW, 30);
                // Brightens the row of the friend whose direct chat is open.
                NeonGui.Fill(row, new Color(1, 1, 1, _chatWith?.playerId == f.playerId ? .10f : .04f));

                bool on = OnlineHub.Online.Contains(f.playerId);
                NeonGui.Fill(new Rect(row.x + 8, row.y + row.height / 2 - 5, 10, 10), on ? Palette.Online : (Color)new Color32(90, 90, 100, 255));
                // A friend with no entry gets unread 0, the default that TryGetValue sets.
                OnlineHub.Unread.TryGetValue(f.playerId, out int unread);
                TextFit.Label(new Rect(row.x + 26, row.y, row.width - 150, row.height),
                    (on ? f.name : "<color=#A8AEC2>" + f.name + "</color>") + (unread > 0 ? "  <color=#FFB347><b>● " + unread + "</b></color>" : ""), NeonGui.Label);
                // The name opens their card — unless the remove menu is up for them
                var namePart = new Rect(row.x, row.y, row.width - 162, row.height);
                HoverText.Request(namePart, GameText.Get("card.open_tip"));
                // The name area stops 162 pixels short of the right edge, leaving room for the
                // buttons, which are laid out right to left from bx.
                if (GUI.Button(namePart, GUIContent.none, GUIStyle.none)) _meta.OpenPlayerCard(f.playerId, f.name);

                float bx = row.xMax;
                // Only one row can show the remove menu at a time, because _confirmRemove holds a
                // single id. The menu replaces that row's invite and chat buttons.
                if (_confirmRemove == f.playerId)
                {
                    bx -= 70;
                    if (UiKit.Button(new Rect(bx, row.y + 2, 66, row.height - 4), GameText.Get("social.remove"), UiKit.Kind.Plate, UiKit.Red, size: 12))
                    {
                        _confirmRemove = null;
                        // Remove and block both close the menu, report through Refreshed, and
                        // leave a direct chat with that friend for party chat.
                        GameServer.RemoveFriend(_profile, f.playerId, Refreshed);
                        if (_chatWith?.playerId == f.playerId) OpenChat(null);
                    }
                    bx -= 70;
                    if (UiKit.Button(new Rect(bx, row.y + 2, 66, row.height - 4), GameText.Get("social.block"), UiKit.Kind.Plate, UiKit.Red, size: 12))
                    {
                        _confirmRemove = null;
                        GameServer.BlockPlayer(_profile, f.playerId, Refreshed);
                        if (_chatWith?.playerId == f.playerId) OpenChat(null);
                    }
                    bx -= NameInset;
                    if (UiKit.Button(new Rect(bx, row.y + 2, 28, row.height - 4), "‹", UiKit.Kind.Plate, size: 14)) _confirmRemove = null;
                    continue;
                }

                bx -= NameInset;
                if (UiKit.Button(new Rect(bx, row.y + 2, 28, row.height - 4), "⋯", UiKit.Kind.Plate, size: 14))
                    _confirmRemove = f.playerId;

                // Invite needs the friend online and the hub connected. Inside a party it also
                // needs this player to be leader and the friend not already a member.
                bool canInvite = on && OnlineHub.Connected && (!OnlineHub.InParty || (OnlineHub.IsLeader(_profile)
                    && System.Linq.Enumerable.All(OnlineHub.Party.members, m => m.playerId != f.playerId)));
                bx -= 70;
                GUI.enabled = canInvite;
                if (UiKit.Button(new Rect(bx, row.y + 2, 66, row.height - 4), GameText.Get("party.invite"), UiKit.Kind.Plate, size: 12))
                { _onlineError = null; OnlineHub.InviteToParty(f.playerId); }
                GUI.enabled = true;
                bx -= 58;
                if (UiKit.Button(new Rect(bx, row.y + 2, 54, row.height - 4), GameText.Get("chat.open"), UiKit.Kind.Plate, size: 12))
                    OpenChat(f);
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Incoming requests come first, then outgoing, 34 pixels apart. There is no scrolling, so
        /// rows that would cross the bottom stop the list.
        /// </summary>
        void DrawRequests(Rect body)
        {
            float ry = body.y;
            if (_friends.incoming.Count == 0 && _friends.outgoing.Count == 0)
            {
                TextFit.Label(body, GameText.Get("social.no_requests"), NeonGui.Centered(NeonGui.Small)); return;
            }
            foreach (var f in _friends.incoming)
            {
                // Example: body from y 0 to 100. Rows at 0, 34 and 68 are drawn (68+32 is not
                // above 100); the next at 102 stops the loop.
                if (ry + 32 > body.yMax) break;
                var row = new Rect(body.x, ry, body.width, 30);
                NeonGui.Fill(row, new Color(1, .82f, .3f, .08f));
                TextFit.Label(new Rect(row.x + 8, row.y, row.width - 170, row.height), f.name, NeonGui.Label);
                if (UiKit.Button(new Rect(row.xMax - 162, row.y + 2, 90, 26), GameText.Get("social.accept"), UiKit.Kind.Primary, size: 12))
                    GameServer.AcceptFriend(_profile, f.playerId, Refreshed);
                // Declining an incoming request and withdrawing an outgoing one both go through
                // RemoveFriend.
                if (UiKit.Button(new Rect(row.xMax - 68, row.y + 2, 64, 26), GameText.Get("social.decline"), UiKit.Kind.Plate, size: 12))
                    GameServer.RemoveFriend(_profile, f.playerId, Refreshed);
                ry += 34;
            }
            foreach (var f in _friends.outgoing)
            {
                if (ry + 32 > body.yMax) break;
                var row = new Rect(body.x, ry, body.width, 30);
                NeonGui.Fill(row, new Color(1, 1, 1, .04f));
                TextFit.Label(new Rect(row.x + 8, row.y, row.width - 170, row.height), f.name + "  <size=11><color=#A8AEC2>" + GameText.Get("social.pending") + "</color></size>", NeonGui.Label);
                if (UiKit.Button(new Rect(row.xMax - 90, row.y + 2, 86, 26), GameText.Get("social.withdraw"), UiKit.Kind.Plate, size: 12))
                    GameServer.RemoveFriend(_profile, f.playerId, Refreshed);
                ry += 34;
            }
        }

        void DrawAddFriend(Rect body)
        {
            float y = body.y;
            TextFit.Label(new Rect(body.x, y, body.width, 20), GameText.Get("social.add_hint"), new GUIStyle(NeonGui.Small) { fontSize = 12 });
            y += 24;
            var field = new Rect(body.x, y, body.width - 96, 30);
            // Enter also searches; the field is capped at 24 characters.
            if (NavGui.EnterIn(field)) Find();
            _findText = NavGui.TextField(field, _findText ?? "", 24);
            if (UiKit.Button(new Rect(body.xMax - 90, y, 90, 30), GameText.Get("social.search"), UiKit.Kind.Primary, size: 13)) Find();
            y += 36;

            // Null means no search yet, so nothing is drawn below. An empty list shows "nobody".
            if (_found == null) return;
            if (_found.Count == 0) TextFit.Label(new Rect(body.x, y, body.width, 24), "<color=#A8AEC2>" + GameText.Get("social.nobody") + "</color>", NeonGui.Small);
            foreach (var f in _found)
            {
                if (y + 30 > body.yMax) break;
                var row = new Rect(body.x, y, body.width, 28);
                NeonGui.Fill(row, new Color(1, 1, 1, .04f));
                TextFit.Label(new Rect(row.x + 8, row.y, row.width - 130, row.height), f.name, NeonGui.Label);
                var br = new Rect(row.xMax - 120, row.y + 1, 116, 26);
                // Only status "none" offers Add. Other statuses show the localized key
                // social.status_ plus the status.
                if (f.status == "none")
                {
                    if (UiKit.Button(br, GameText.Get("social.add"), UiKit.Kind.Primary, size: 12))
                    {
                        // The captured row's status turns to "outgoing" on success, so it shows
                        // pending before the refetch. The query sent is the one that produced
                        // these results.
                        var who = f;
                        GameServer.RequestFriend(_profile, f.playerId, _foundQuery, error =>
                        {
                            if (error == null) who.status = "outgoing"; // not sent otherwise — don't mislabel
                            Refreshed(error);
                        });
                    }
                }
                else UiKit.Text(br, GameText.Get("social.status_" + f.status), 12, TextAnchor.MiddleCenter, UiKit.Muted);
                y += 32;
            }
        }

        void Find()
        {
            string q = (_findText ?? "").Trim();
            // Fewer than two characters after trimming are ignored.
            if (q.Length < 2) return;
            GameServer.FindPlayers(_profile, q, (list, error) =>
            {
                // Set inside the callback, so it always matches the list that arrived, even if the
                // field was edited meanwhile.
                _foundQuery = q;                                  // what's actually being sent
                // A failed search gives an empty list, so the tab shows "nobody" along with the
                // error.
                _found = list ?? new List<GameServer.FoundPlayer>();
                _socialMessage = error == null ? null : GameText.Get("social.error.error");
            });
        }

        void Refreshed(string error)
        {
            // Four known friend error codes get their own text; any other gets the generic one.
            // Success clears the message.
            _socialMessage = error == null ? null : GameText.Get(
                "social.error." + (error == "friend_max" || error == "friend_unknown" || error == "friend_self" || error == "friend_closed" ? error : "error"));
            _friendsFetchAt = 0; // refetch on the next pass
        }

        void StartSteam()
        {
            // Does nothing when Steam is unavailable.
            if (!Platform.SteamService.Available) return;
            Platform.SteamService.SyncAchievements(_profile);
            // An approved microtransaction is finalized with the game server; rejected ones are
            // ignored, and a failed finish is only logged.
            Platform.SteamService.MicroTxnAnswered += (orderId, approved) =>
            {
                if (approved) GameServer.SteamFinalize(_profile, orderId, error =>
                {
                    if (error != null) Debug.LogWarning("[Steam] purchase not finished: " + error);
                });
            };
            // Steam login runs when the profile is registered or has no name. A steam_not_linked
            // error is not logged.
            if (GameServer.Registered(_profile) || string.IsNullOrEmpty(_profile.PlayerName))
                GameServer.SteamLogin(_profile, error => { if (error != null && error != "steam_not_linked") Debug.LogWarning("[Steam] login: " + error); });
        }
    }
}
