/*
 * Draws the menu's battle-related popups and panels in immediate-mode GUI and applies the player's
 * picks straight to the profile and to GameApp fields. DrawBattlePopup is the hub: it dims the
 * screen, lays out one card per game mode, then branches on _mode to a mode-specific panel, and
 * for PvE and online queueing adds tank selection, a stats line and the start/find button.
 * OpenChests claims daily and weekly chests into _chestRewards, which ChestText turns into lines.
 * DrawDaily lays out mission rows whose text comes from MissionText, and both it and the popup
 * persist changes through ProfileStore.Save as soon as they happen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Sim.Stats;
using TankTyrant.Sim.Tanks;
using TankTyrant.Bots;
using TankTyrant.Meta;
using UnityEngine;
using R = UnityEngine.Rect;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class GameApp : MonoBehaviour
    {
        /// <summary>
        /// Find results show only while the popup flag is set, a recent match exists, and
        /// ResultTime is past the time at which that newest match's report finished.
        /// </summary>
        bool FindsShown => _findsPopup && _profile.RecentMatches.Count > 0
                           && ResultTime > MatchReportView.DoneAt(_profile.RecentMatches[0]);
        /// <summary>
        /// Runs the daily claim first and the weekly second, so when both are due the daily reward
        /// lands first in _chestRewards; each successful claim is also recorded through
        /// ProgressOps.
        /// </summary>
        void OpenChests()
        {
            if (_profile.NoobMode && _profile.MatchesPlayed < 3) return; // planner has their hands full; the shop lures them later
            // The first match is a reward of its own; chests are a routine earned from the second.
            if (Onboarding.BeforeFirstMatch(_profile) || _firstMatchNow || _ticketWait != null) return;
            // One timestamp serves both the availability checks and the claims, so the daily and
            // weekly decisions use the same moment.
            var now = DateTime.Now;
            if (Chests.DailyAvailable(_profile, now))
            {
                var r = Chests.OpenDaily(_profile, now);
                // A null result from the claim adds nothing and records no progress op.
                if (r != null) { _chestRewards.Add(("menu.daily_chest", r)); ProgressOps.Record(_profile, ProgressOps.ChestOp(false, now)); }
            }
            if (Chests.WeeklyAvailable(_profile, now))
            {
                var r = Chests.OpenWeekly(_profile, now);
                if (r != null) { _chestRewards.Add(("menu.weekly_chest", r)); ProgressOps.Record(_profile, ProgressOps.ChestOp(true, now)); }
            }
            // Saving is limited to the Layout event because OnGUI runs several event passes per
            // frame, and this keeps the other passes from each writing the profile.
            if (_chestRewards.Count > 0 && Event.current.type == EventType.Layout) ProfileStore.Save(_profile);
        }
        /// <summary>
        /// Picks the first matching reward kind in a fixed order: noob levels, then an easy slot
        /// upgrade, then an item, then tokens, and finally plain credits; later fields are ignored
        /// once an earlier one matches.
        /// </summary>
        static string ChestText(ChestReward reward)
        {
            // Only the noob-level line appends credits, and only when they are positive; "1"
            // selects the singular key and any larger count the plural one.
            if (reward.NoobLevels > 0)
                return (reward.NoobLevels == 1 ? GameText.Get("chest.noob_level")
                                               : GameText.Get("chest.noob_levels", reward.NoobLevels))
                       + (reward.Credits > 0 ? "  ·  " + GameText.Get("chest.credits", KidAmount.Cr(reward.Credits)) : "");
            // EasySlot is treated as unset when negative; otherwise it is cast to ItemSlot for the
            // slot name and EasyTier indexes the Roman numeral table.
            if (reward.EasySlot >= 0)
                return GameText.Get("chest.casual_upgrade", GameText.Get("slot." + (ItemSlot)reward.EasySlot),
                    ItemLevels.Roman[reward.EasyTier]);
            if (reward.Item != null) return GameText.Get("chest.item", StatFormat.ItemName(ItemCatalog.Item(reward.Item.DefinitionId)));
            if (reward.TokenCount > 0) return GameText.Get("chest.tokens", reward.TokenCount, GameText.Get(ItemLevels.NameKeys[reward.TokenLevel]));
            return GameText.Get("chest.credits", KidAmount.Cr(reward.Credits));
        }

        /// <summary>Map picker: the arrows cycle through the maps. MapChoice "" is the random option, shown with its bonus;
        /// a missing/unknown id falls back to random.</summary>
        public static string MapSelector(R r, string current)
        {
            // Index 0 is always the random entry, so the list is one longer than MapKit.All.
            var ids = new List<string> { "" };
            ids.AddRange(MapKit.All.Select(m => m.id));
            // An unknown current id is looked up as "" and lands on index 0; Max(0, …) also
            // catches the -1 IndexOf would give.
            int i = Mathf.Max(0, ids.IndexOf(MapKit.Has(current) ? current : ""));
            // Wraps around: with ids ["", a, b] and i = 0, the left arrow gives (0 + 3 - 1) % 3 =
            // 2, so it shows b.
            if (NeonGui.Choice(new R(r.x, r.y, 40, r.height), "◀", false)) i = (i + ids.Count - 1) % ids.Count;
            if (NeonGui.Choice(new R(r.xMax - 40, r.y, 40, r.height), "▶", false)) i = (i + 1) % ids.Count;
            string label = ids[i] == ""
                ? $"{GameText.Get("menu.map_random")}  <color=#FFD24A>+{2.5f:0.#}%</color>"
                : MapKit.NameOf(ids[i]);
            TextFit.Label(new R(r.x + 44, r.y, r.width - 88, r.height), label,
                new GUIStyle(NeonGui.Label) { alignment = TextAnchor.MiddleCenter });
            // Returns the id rather than storing it, so the caller decides whether the pick
            // changed and must be saved.
            return ids[i];
        }
        /// <summary>
        /// Malformed hex falls back to white instead of throwing.
        /// </summary>
        static Color ColorOf(string hex) => ColorUtility.TryParseHtmlString(hex, out var c) ? c : Color.white;

        /// <summary>
        /// Reading this property may start a network refresh, so it has a side effect every time it
        /// is evaluated, including once per frame from the popup.
        /// </summary>
        bool CanRunStreamLobby
        {
            get
            {
                if (!GameServer.StreamersEnabled) return false;
                // The fetch starts at most once per _streamerFetched reset and only when nothing
                // is cached or in flight, which stops the per-frame getter from firing a request
                // every repaint.
                if (GameServer.Streamer == null && !_streamerFetched && !_streamerBusy)
                {
                    _streamerFetched = true;
                    StreamerAct(done => GameServer.RefreshStreamer(_profile, done));
                }
                var me = GameServer.Streamer;
                // Until the fetch completes, the stream lobby is simply not offered.
                if (me == null) return false;
                bool approved = me.accounts != null && me.accounts.Any(a => a.approved);
                // A streamer qualifies with at least one approved account or any delegated entry;
                // a null delegated list counts as zero.
                return approved || (me.delegated?.Count ?? 0) > 0;
            }
        }

        /// <summary>Name prompt refused: BIG message, then the spot to fix it in.</summary>
        void DrawNameRejected(float w, float h)
        {
            // GUI.enabled is forced on so the rename controls respond even if the caller had
            // disabled the GUI.
            GUI.enabled = true; NeonGui.Fill(new Rect(0, 0, w, h), new Color(0.03f, 0.02f, 0.05f, 0.75f));
            const float cw = 960f;
            const float ch = 260f;
            var card = UiKit.Panel(new Rect(w / 2f - cw / 2f, h / 2f - ch / 2f, cw, ch), GameText.Get("pilot.name"));
            TextFit.Label(new Rect(card.x, card.y + 4f, card.width, 70f), "<color=#FFB347>" + GameText.Get("clan.name_rejected") + "</color>",
                new GUIStyle(NeonGui.Label) { wordWrap = true });
            const float rejectPadX = 110f;
            const float rejectFixY = 90f;
            // The left edge of the fix controls is inset by rejectPadX from the card and placed
            // rejectFixY below its top, under the rejection message.
            _meta.DrawNameFix(card.x, card.x + rejectPadX, card.y + rejectFixY);
        }

        void DrawBattlePopup(float w, float h)
        {
            // Noob mode has its own simplified popup and skips everything below.
            if (_profile.NoobMode) { DrawNoobBattlePopup(w, h); return; }
            // Whole screen dims while the popup is up.
            NeonGui.Fill(new R(0, 0, w, h), new Color(0.03f, 0.02f, 0.05f, PresentsFade));
            // Popup height is capped at 600 and leaves 90 px of margin, so a 620 px screen gets
            // 530 and falls into the short layout for the start button.
            var pop = new R(w / 2f - 380, Mathf.Max(70f, h / 2f - LinkWaitSeconds), 760, Mathf.Min(600f, h - 90));
            var start = pop.height < 560f ? new R(pop.xMax - 56 - 200, pop.y + 8, 200f, 44f)
                                          : new R(w / 2f - 150f, pop.yMax - 72, LinkWaitSeconds, 56f);
            // Short windows move the start button up beside the close button, with a smaller font.
            int cardPx = pop.height < 560f ? 22 : 26;
            UiKit.Draw(pop, "panel");
            UiKit.Text(new R(pop.x, pop.y + 10, pop.width, 34), GameText.Get("hub.to_battle"), 26, TextAnchor.MiddleCenter, UiKit.Gold);
            // Closing returns at once, so nothing else in the popup is drawn on that frame.
            if (UiKit.Button(new R(pop.xMax - 50, pop.y + 10, 38, 34), "×", UiKit.Kind.Plate, null, 18)) { _battlePopup = false; return; }
            // The 3D mode cards, equal width; LOCKED ones carry a hover note about what earns them.
            var localText = (Application.isMobilePlatform || TouchControls.On || NeonGui.Phone)
                ? "battle.local_hint_device" : "battle.local_hint";
            // Card order is significant: _mode stores the card index, and the later branches test
            // fixed values 1, 2 and 3 against it.
            var modes = new (string name, string hint, bool open)[]
            {
                ("battle.pve", "battle.pve_hint", true),
                ("battle.pvp", "battle.pvp_hint", true),
                ("battle.local", localText, true),
            };
            // The stream card is inserted before Target Practice only when the streamer check
            // passes, which shifts Target Practice's index by one.
            if (CanRunStreamLobby)
                modes = modes.Concat(new[] { ("battle.stream", "battle.stream_hint", true) }).ToArray();
            // Target Practice is always offered, last in the row.
            modes = modes.Concat(new[] { ("mode.target_practice", "battle.tp_hint", true) }).ToArray();
            // Cards share the width after 12 px gaps: at width 760 with five modes, (760 - 72) / 5
            // = 137.6 px per card.
            float cardW = (pop.width - 12 * (modes.Length + 1)) / modes.Length;
            if (_mode >= modes.Length) _mode = 0; // Stream lobby can disappear after a config change.
            UiMarks.Mark("battle.modes", new R(pop.x + 12f, pop.y + 52f, pop.width - 24f, CardH));
            for (int i = 0; i < modes.Length; i++)
            {
                var (nm, hint, open) = modes[i];
                var cr = new R(pop.x + 12f + i * (cardW + 12), pop.y + 52f, cardW, CardH);
                if (!open && _mode == 1) _mode = 0; // can't pick PvP while it's locked
                bool sel = _mode == i;
                // The previous enabled state is saved and restored right after the button so one
                // card's state never leaks into the next.
                bool prev = GUI.enabled; GUI.enabled = prev && open;
                bool newest = i == 3; // new content
                if (UiKit.Button(cr, "", sel ? UiKit.Kind.Primary : UiKit.Kind.Plate, newest ? UiKit.Green : (Color?)null, 20, sel) && _mode != i)
                { _mode = i; _onlineError = null; GameAudio.Play("klik", 0.5f); }
                GUI.enabled = prev;
                if (!open) HoverText.Request(cr, OnboardingUi.LockedText(_profile, "pvp"));
                int titlePx = TextFit.Shrink(GameText.Get(nm), cr.width - 16, 26, 15,
                    s => UiKit.TextStyle(s, TextAnchor.MiddleCenter));
                UiKit.Text(new R(cr.x + 8, cr.y + 10, cr.width - 16, 30), GameText.Get(nm), titlePx, TextAnchor.MiddleCenter, Color.white, 2f);
                var hintStyle = new GUIStyle(NeonGui.Small) { alignment = TextAnchor.UpperCenter, wordWrap = true, fontSize = 12 };
                hintStyle.normal.textColor = sel ? Color.white : new Color(1, 1, 1, 0.75f);
                var bodyR = new R(cr.x + 8, cr.y + 42, cr.width - 16, cr.height - 46);
                var content = new GUIContent(GameText.Get(hint));
                while (hintStyle.fontSize > 10 && hintStyle.CalcHeight(content, bodyR.width) > bodyR.height) hintStyle.fontSize--;
                TextFit.Label(bodyR, content, hintStyle);
            }
            // Panels per mode, below the card row.
            float y = pop.y + 52f + CardH + 14f;             // past the 3D mode cards
            // Target Practice and local play draw their own panels and start controls, so the
            // early return skips tank selection and the start button.
            if (_mode == TpMode) { DrawTargetPracticeSetup(pop, y); return; }
            if (_mode == 2) { DrawLocalSetup(pop, y, w); return; }
            if (_mode == 3)
            { // Stream lobby: scrollable (a streamer's clans with several approved accounts run long)
                var clip = new R(pop.x + 12, y, pop.width - 24, pop.yMax - y - 16);
                // Content height comes from the previous frame's _streamContentH, never smaller
                // than the clip, so the scroll range trails new content by one frame.
                _streamScroll = UiKit.BeginScroll(clip, _streamScroll, new R(0, 0, clip.width - 18, Mathf.Max(clip.height, _streamContentH)),
                    false, false);
                // DrawStreamLobby returns the height it used; 10 px are added as bottom padding
                // for the next frame's scroll view.
                _streamContentH = DrawStreamLobby(12, 200, 4, clip.width - 18) + 10;
                GUI.EndScrollView();
                return;
            }
            if (_mode == 1)
            {   // Format: teams or Mayhem; Mayhem carries the giveaway tip as a hover
                TextFit.Label(new R(pop.x + 24, y, 200, 34), GameText.Get("streamer.set.format"), NeonGui.Label);
                if (NeonGui.Choice(new R(pop.x + 200, y, 160, 34), GameText.Get("battle.format_teams"), !_pvpMayhem)) _pvpMayhem = false;
                if (NeonGui.Choice(new R(pop.x + 370, y, 160, 34), GameText.Get("battle.mayhem"), _pvpMayhem)) _pvpMayhem = true;
                HoverText.Request(new R(pop.x + 370, y, 160, 34), GameText.Get("mayhem.giveaway_tip"));
                y += 46;
                // Mayhem hands the rest of the popup to its own setup panel, skipping the queue,
                // tank and start sections.
                if (_pvpMayhem) { DrawMayhemSetup(pop, y); return; }
            }
            if (_mode != 0)
            { // Online queue: only here. PvE is vs bots, so the queue/party controls don't belong in it.
                // Outside a party the player counts as a party of one, which goes to the solo
                // queue controls.
                int party = OnlineHub.InParty ? OnlineHub.Party.members.Count : 1;
                if (party >= 2)
                {   // Queueing a party is a team match;
                    // there's nothing to choose and the size can't be changed mid-party.
                    TextFit.Label(new R(pop.x + 200, y - 6, pop.width - 224, 48), "<color=#AAB>" + GameText.Get("queue.party_is_team", party) + "</color>",
                        new GUIStyle(NeonGui.Label) { wordWrap = true, fontSize = 14 });
                    y += 50;
                    // CLAN BATTLE: queue against another clan (the server pairs it only with one)
                    string clanOff = ClanBattleBlocked(party);
                    TextFit.Label(new R(pop.x + 24, y, 200, 28), GameText.Get("clan.battle"), NeonGui.Label);
                    bool prevCb = GUI.enabled;
                    GUI.enabled = prevCb && clanOff == null;
                    // When clan battle is blocked, Off is shown selected whatever _clanBattleQueue
                    // holds, and pressing it clears the flag.
                    if (NeonGui.Choice(new R(pop.x + 200, y, 80, NameInset), GameText.Get("settings.off"), !_clanBattleQueue || clanOff != null)) _clanBattleQueue = false;
                    if (NeonGui.Choice(new R(pop.x + 290, y, 80, NameInset), GameText.Get("settings.on"), _clanBattleQueue && clanOff == null)) _clanBattleQueue = true;
                    GUI.enabled = prevCb;
                    HoverText.Request(new R(pop.x + 24, y, 350, NameInset), clanOff ?? GameText.Get("clan.battle.tip"));
                    y += 40;
                }
                else
                {
                    TextFit.Label(new R(pop.x + 24, y, 200, 34), GameText.Get("menu.team_size"), NeonGui.Label);
                    // Team sizes run from 2v2 to 5v5, one 90 px step per size.
                    for (int t = 2; t <= 5; t++)
                        if (NeonGui.Choice(new R(pop.x + 200 + (t - 2) * 90, y, 80, 34), $"{t}v{t}", _soloTeamSize == t)) _soloTeamSize = t;
                    y += 36;
                    TextFit.Label(new R(pop.x + 24, y, 200, 28), GameText.Get("queue.ranked"), NeonGui.Label);
                    if (NeonGui.Choice(new R(pop.x + 200, y, 80, NameInset), GameText.Get("settings.off"), !_rankedQueue)) _rankedQueue = false;
                    if (NeonGui.Choice(new R(pop.x + 290, y, 80, NameInset), GameText.Get("settings.on"), _rankedQueue)) _rankedQueue = true;
                    HoverText.Request(new R(pop.x + 24, y, 350, NameInset), GameText.Get("queue.ranked_tip"));
                    y += 36;
                    if (_rankedQueue)
                    {
                        // The class to queue ranked as
                        float csw = (pop.width - 48 - 48) / RankedSeason.Classes.Length;
                        for (int i = 0; i < RankedSeason.Classes.Length; i++)
                        {
                            var cr = new R(pop.x + 24 + i * (csw + 6), y, csw, 40);
                            if (NeonGui.Choice(cr, "", _rankedClass == i)) _rankedClass = i;
                            ClassLogo.Draw(new R(cr.center.x - NameInset/2, cr.y + 5, NameInset, NameInset), RankedSeason.Classes[i]);
                            HoverText.Request(cr, GameText.Get("tank.name." + RankedSeason.Classes[i]));
                        }
                        y += 46;
                    }
                    // Unranked shows the solo hint; ranked shows whether the season is open for
                    // this profile.
                    string note = !_rankedQueue ? "queue.solo_hint" : RankedSeason.Open(_profile) ? "ranked.fair" : "ranked.locked";
                    TextFit.Label(new R(pop.x + 24, y, pop.width - 48, 44), "<color=#AAB>" + GameText.Get(note, 50) + "</color>", new GUIStyle(NeonGui.Small) { wordWrap = true, fontSize = 14 });
                    y += 50;
                }
            }
            else
            {   // PvE only: team size, bot level and map
                TextFit.Label(new R(pop.x + 24, y, 200, 28), GameText.Get("menu.team_size"), NeonGui.Label);
                // The PvE team size is kept in _teamSize, separate from the online _soloTeamSize,
                // so each mode remembers its own pick.
                for (int t = 2; t <= 5; t++)
                    if (NeonGui.Choice(new R(pop.x + 200 + (t - 2) * 90, y, 80, NameInset), $"{t}v{t}", _teamSize == t)) _teamSize = t;
                y += 46;
                TextFit.Label(new R(pop.x + 24, y, 200, 28), GameText.Get("menu.difficulty"), NeonGui.Label);
                for (int i = 0; i < 3; i++)
                    if (NeonGui.Choice(new R(pop.x + 200 + i * 120, y, 110, NameInset), GameText.Get(SkillKeys[i]), _difficulty == i)) _difficulty = i;
                y += 46;
                TextFit.Label(new R(pop.x + 24, y, 200, 28), GameText.Get("menu.map"), NeonGui.Label);
                UiMarks.Mark("battle.map", new R(pop.x + 200, y, 350, NameInset));
                string picked = MapSelector(new R(pop.x + 200, y, 350, NameInset), _profile.MapChoice);
                // The profile is written only when the pick actually changes, not on every
                // repaint.
                if (picked != _profile.MapChoice) { _profile.MapChoice = picked; ProfileStore.Save(_profile); }
                y += 46;
            }
            TextFit.Label(new R(pop.x + 24, y, 200, 28), GameText.Get("menu.your_tank"), NeonGui.Label);
            for (int i = 0; i < _profile.Tanks.Count; i++)
            {
                var owned = _profile.Tanks[i];
                // Tanks are laid out three per row; index 4 sits in column 1 of row 1.
                var cr = new R(pop.x + 200 + (i % 3) * 170, y + (i / 3) * 40, 160, 34);
                string label = MetaScreens.TankName(TankCatalog.Get(owned.TankId));
                // The level is appended only when the profile owns more than one tank of the same
                // type, so duplicates can be told apart.
                if (_profile.Tanks.Count(t => t.TankId == owned.TankId) > 1) label += " · " + owned.Level;
                if (NeonGui.Choice(cr, label, _profile.SelectedTank == i))
                { _profile.SelectedTank = i; ProfileStore.Save(_profile); }
                HoverText.Request(cr, MetaScreens.ClassInfo(TankCatalog.Get(owned.TankId)));
            }
            // Row count is rounded up: 4 tanks give (4 + 2) / 3 = 2 rows, so y advances 80 px.
            y += 40 * ((_profile.Tanks.Count + 2) / 3);
            // Level, HP and gear power of the tank going into the fight.
            var battleTank = _profile.Current;
            // Stats are computed for _profile.Current, the tank selected just above, so the line
            // tracks the choice made this frame.
            var battleLoadout = LoadoutCalculator.Compute(_profile, battleTank);
            {
                // Level 1 and below use a fixed grey; higher levels take their colour from
                // StatFormat.LevelColor.
                string lvl = "<color=" + (battleTank.Level <= 1 ? "#C8C8C8" : StatFormat.LevelColor(battleTank.Level)) + ">" + GameText.Get("garage.level", battleTank.Level) + "</color>";
                // GearPower is divided by 10 for display, so a stored 125 shows as +12.5%.
                TextFit.Label(new R(pop.x + 200, y, 540, 22), lvl + " · " + $"HP {TankCatalog.Get(battleTank.TankId).Hp + battleLoadout.Stats[StatId.Stamina]:N0} · {GameText.Get("stat.GearPower")} +{battleLoadout.Stats[StatId.GearPower] / 10f:0.#}%", NeonGui.Small);
            }
            UiMarks.Mark("battle.start", start);
            // The caller's enabled state is captured so the start button's disabling is undone on
            // every path.
            bool rest = GUI.enabled;
            if (_mode != 0)
            {
                if (_onlineError != null) TextFit.Label(new R(pop.x + 24, pop.yMax - CardH, pop.width - 48, 22), $"<color={Palette.Bad("#FF8A6A")}>{_onlineError}</color>", NeonGui.Centered(NeonGui.Small));
                // While a queue exists the button shows the searching label and stays disabled.
                bool busy = OnlineHub.Queue != null;
                // Only the leader presses FIND; everyone waits for the party to match
                bool mayFind = !OnlineHub.InParty || OnlineHub.Party.members.Count < 2 || OnlineHub.IsLeader(_profile) || OnlineHub.Party.members.Count < 2;
                GUI.enabled = rest && !busy && mayFind;
                if (BigButton(start, GameText.Get(busy ? "queue.searching_short" : "queue.find"),
                              cardPx)) { FindPvpMatch(); if (_onlineError == null) _battlePopup = false; }
                GUI.enabled = rest;
            }
            else if (BigButton(start, GameText.Get("menu.start"), cardPx)) { if (!OnlineHub.InParty) { _battlePopup = false; StartTrainingGrounds(); } }
            GUI.enabled = rest;
        }

        void DrawDaily(R r)
        {
            // Missions are keyed by the local calendar day in yyyy-MM-dd form, so they roll over
            // at local midnight.
            var day = DateTime.Now.ToString("yyyy-MM-dd");
            var today = DailyMissions.Today(_profile, day);
            var card = UiKit.Panel(r, GameText.Get("missions.title"));
            string creditsInline = _profile.DailyReward.ToString("N0");
            bool allDone = today.All(m => m.Done);
            float y = card.y;
            UiKit.Text(new R(card.x, y, 200, 20), GameText.Get("missions.daily"), 14, TextAnchor.MiddleLeft, UiKit.Muted, 0f, UiKit.Body);
            // The bonus line turns green once every daily mission is done, and its text switches
            // to the paid key once the bonus has been paid.
            UiKit.Text(new R(card.xMax - 300, y, 300, 20),
                GameText.Get(_profile.DailyBonusPaid ? "daily.bonus_paid" : "daily.bonus", creditsInline),
                13, TextAnchor.MiddleRight, allDone ? UiKit.Green : UiKit.Muted, 0f, UiKit.Body);
            y += 22;

            var weekly = DailyMissions.ThisWeek(_profile, day);
            // The weekly mission is appended last, so its index equals today.Count, which the row
            // loop uses to spot it.
            var all = today.Concat(new[] { weekly }).ToList();
            // Reward text is part of every row, so the credit column must be as wide as its WIDEST entry
            // and the text column takes whatever remains — and when a long weekly task still doesn't fit
            // next to them, it gets a row of its own instead of overlapping the amount.
            float labelW = card.width * 0.46f;
            // Label width starts at 46% of the card and grows to fit the widest mission text, up
            // to the space left beside the reward and swap columns; the outer Max keeps the upper
            // bound from falling below the lower.
            if (all.Count > 0)
                labelW = Mathf.Clamp(all.Max(MissionTextW) + 4f, labelW,
                                     Mathf.Max(labelW, card.width - ResItemH - 6f - 76f - 70f));
            int mSize = 14;
            while (mSize > 10 && all.Any(m => Fit(m, labelW) > 1)) mSize--;
            // When any mission would still wrap at that width, every row switches to the stacked
            // layout, not only the long one.
            bool stacked = all.Any(m => Fit(m, labelW) > 1);
            if (stacked)
            {
                // Stacked rows give the text the full width except for the credit column and the
                // swap button.
                labelW = card.width - ResItemH - 6f - 76f - 8f;
                mSize = 14;
                while (mSize > 10 && all.Any(m => Fit(m, labelW) > 2)) mSize--; // a second line is the cap
            }
            for (int i = 0; i < all.Count; i++)
            {
                var m = all[i];
                bool isWeekly = i == today.Count;
                // A weekly heading is inserted before the weekly row, adding 26 px on top of the
                // row.
                if (isWeekly) { y += 4; UiKit.Text(new R(card.x, y, 200, 20), GameText.Get("missions.weekly"), 14, TextAnchor.MiddleLeft, UiKit.Muted, 0f, UiKit.Body); y += 22; }
                string reward = isWeekly ? _profile.WeeklyReward.ToString("N0") : creditsInline;
                var row = new R(card.x, y, card.width, ResItemH);
                string txt = MissionText(m);
                if (stacked) row.height = 26f;
                var textR = stacked ? new R(row.x, row.y - 1, labelW, 20) : new R(row.x, row.y, labelW, row.height);
                UiKit.Text(textR, txt, mSize, TextAnchor.MiddleLeft, m.Done ? UiKit.Muted : Color.white, 0f, UiKit.Body);
                HoverText.Request(textR, txt);
                var creditR = new R(row.xMax - ResItemH - 6f - 76, row.y, 76, row.height);
                // Stacked rows carry the progress bar under the text.
                var barR = stacked ? new R(row.x, row.y + 22, labelW, 4) : new R(textR.xMax + 8, row.y + 11, creditR.x - 10 - textR.xMax - 8, 10);
                NeonGui.Fill(barR, new Color(0, 0, 0, 0.4f));
                // Fill fraction is clamped to 0..1, and Max(1, Target) avoids dividing by zero;
                // Progress 3 of Target 5 fills 60% of the bar.
                NeonGui.Fill(new R(barR.x, barR.y, barR.width * Mathf.Clamp01(m.Progress / (float)Mathf.Max(1, m.Target)), barR.height), m.Done ? UiKit.Green : UiKit.Gold);
                UiKit.Text(creditR, m.Done ? GameText.Get("daily.paid") : "+" + reward + " Cr",
                    13, TextAnchor.MiddleRight, m.Done ? UiKit.Muted : UiKit.Gold, 0f, UiKit.Body);
                // Each mission can be swapped only while unfinished and not already swapped.
                if (!m.Done && !m.Swapped)
                {
                    var swapR = new R(row.xMax - ResItemH, row.y + row.height / 2f - 14, ResItemH, 28);
                    if (UiKit.Button(swapR, "↻", UiKit.Kind.Plate, null, 15))
                    {
                        bool did = isWeekly ? DailyMissions.SwapWeekly(_profile, day)
                                            : DailyMissions.Swap(_profile, i, day);
                        // Progress is recorded and saved only when the swap actually took place.
                        if (did)
                        {
                            // Daily swaps record the mission index; the weekly swap records only
                            // the time.
                            ProgressOps.Record(_profile, isWeekly ? ProgressOps.WeeklySwapOp(DateTime.Now) : ProgressOps.DailySwapOp(i, DateTime.Now));
                            ProfileStore.Save(_profile);
                        }
                    }
                    HoverText.Request(swapR, GameText.Get(isWeekly ? "missions.swap_weekly" : "daily.swap"));
                }
                // Stacked rows advance 34 px and inline rows 36 px.
                y += stacked ? 34 : 36;
            }
        }

        /// <summary>
        /// Measures the unwrapped text width in the Small style, which feeds the label width's
        /// lower clamp.
        /// </summary>
        float MissionTextW(DailyMission m) => NeonGui.Small.CalcSize(new GUIContent(MissionText(m))).x;
        /// <summary>
        /// Anything taller than 30 px at the given width counts as two lines, regardless of how
        /// many lines it actually wraps to.
        /// </summary>
        int Fit(DailyMission m, float width) => NeonGui.Small.CalcHeight(new GUIContent(MissionText(m)), width) > 30f ? 2 : 1;

        /// <summary>
        /// A daily mission's line: the Arcade wording where it has a text, the plural key when the
        /// target is not 1 and the table has one, and a tick once done.
        /// </summary>
        string MissionText(DailyMission m)
        {
            string key = "daily." + m.Kind;
            // A lookup that returns its own key is treated as missing, so the noob and plural
            // variants are used only when the text table defines them.
            if (_profile.NoobMode && GameText.Get(key + ".noob") != key + ".noob") key += ".noob";
            if (m.Target != 1 && GameText.Get(key + ".many") != key + ".many") key += ".many";
            // The target is formatted with thousands separators, and finished missions get a tick
            // prefix.
            return (m.Done ? "✓ " : "") + GameText.Get(key, m.Target.ToString("N0"));
        }
    }
}
