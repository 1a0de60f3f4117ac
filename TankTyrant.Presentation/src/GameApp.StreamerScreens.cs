/*
 * Draws the streamer's lobby controls in an immediate-mode GUI and handles join links that reach
 * the game from outside. DrawStreamLobby either offers to open a lobby on each linked channel, or,
 * once a lobby exists, shows its code, the host's play choice and the match format. It then hands
 * off to DrawMegaLobby or DrawLobbyPlayers, which poll the lobby's player list into the shared
 * _lobbyPlayers field every three seconds. Server actions are mostly passed to StreamerAct with a
 * completion callback, and the player-changing actions reset _lobbyPlayersAt so the list is
 * fetched again at once. Join links come from the command line, the page address, a pending file
 * left by a second launch, deep-link events and the clipboard, and all of them set _joinWanted or
 * _clipboardAsk.
 */
using System;
using System.Linq;
using TankTyrant.Localization;
using TankTyrant.Meta;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class GameApp
    {
        /// <summary>
        /// Lays out one vertical column and returns the y below its last row; every row adds its
        /// own height to y, and the local Step helper advances the same captured y.
        /// </summary>
        private float DrawStreamLobby(float lx, float cx, float y, float contentW)
        {
            const float rowH = 34f;
            var own = GameServer.Streamer;
            var wrap = new GUIStyle(NeonGui.Small) { wordWrap = true, fontSize = 13 };
            // Only approved accounts of the streamer's own count as attached; delegated channels
            // are appended without that filter, so platforms lists own channels first and helper
            // channels after them.
            var attached = (own?.accounts ?? new System.Collections.Generic.List<GameServer.Channel>())
                .Where(a => a.approved).ToList();
            var platforms = attached.Concat(own?.delegated
                             ?? new System.Collections.Generic.List<GameServer.Channel>()).ToList();

            // A pending status line, such as the text set by CopyButton or a failed action, is
            // drawn above everything else and pushes the rest down by 26.
            if (_streamerMessage != null)
            {
                TextFit.Label(new Rect(lx, y, contentW - lx - 10f, 22), "<color=#FFB05C>"
                    + _streamerMessage + "</color>", NeonGui.Small);
                y += 26f;
            }

            // With no lobby the host chooses a play mode and opens one; with a lobby the screen
            // manages it, so the two branches never draw together.
            var lobby = own?.lobby;
            if (lobby == null)
            {
                Step("streamer.set.lobby_line");
                TextFit.Label(new Rect(lx, y, 200, rowH),
                    GameText.Get("streamer.set.you"), NeonGui.Label);
                // Before a lobby exists the play choice is only local state, and it is sent along
                // when a lobby is opened from one of the buttons below.
                if (StreamChoice(new Rect(cx, y, 150, rowH),
                                 GameText.Get("streamer.set.play"), _lobbyHostPlays))
                {
                    _lobbyHostPlays = true;
                }
                if (StreamChoice(new Rect(cx + 160, y, 150, rowH),
                                 GameText.Get("streamer.set.host_only"), !_lobbyHostPlays))
                {
                    _lobbyHostPlays = false;
                }
                y += 52;

                foreach (var ch in platforms)
                {
                    // Own channels say open on the platform, while a delegated channel's label
                    // also names the channel owner, because the host opens that lobby on someone
                    // else's channel.
                    var platform = GameText.Get("streamer.platform." + ch.platform);
                    var label = attached.Contains(ch)
                        ? GameText.Get("streamer.set.open", platform)
                        : GameText.Get("streamer.set.open_helper", platform, ch.displayName);
                    var button = new Rect(cx, y, 280, 42);
                    // The leading spaces keep the label clear of the platform logo, which is drawn
                    // after the button so it sits on top of it at an offset of 12.
                    if (UiKit.Button(button, "      " + label, UiKit.Kind.Streamer, size: 16))
                        StreamerAct(done => GameServer.OpenLobby(
                            _profile, ch.channel, 8, _lobbyHostPlays, false, done));
                    DrawPlatformLogo(new Rect(button.x + 12, button.y + 9, 24, 24), ch.platform);
                    // Invite controls are drawn only for the streamer's own approved channels,
                    // never for delegated ones.
                    if (attached.Contains(ch))
                    {
                        var channel = ch;
                        float field = cx + 290f;
                        // Without an invite the row offers to make one; once the server has stored
                        // one, the row shows the masked code and a copy button instead.
                        if (string.IsNullOrEmpty(channel.invite))
                        {
                            if (UiKit.Button(new Rect(field, y + 5, 200, 32),
                                    GameText.Get("streamer.set.invite_make"), UiKit.Kind.Plate, size: 13))
                                StreamerAct(done => GameServer.MakeInvite(_profile, channel.platform, done));
                        }
                        else
                        {
                            ShowCode(new Rect(field, y + 5, 80, 32), channel.invite, 14);
                            CopyButton(new Rect(field + 124, y + 5, 80, 32),
                                InviteToken(channel.invite), "streamer.set.copy");
                        }
                    }
                    y += 50;
                }
            }
            else
            {
                TextFit.Label(new Rect(lx, y, 200, 32),
                    GameText.Get("streamer.set.code"), NeonGui.Label);
                ShowCode(new Rect(cx, y, 130, 32), lobby.code, 22);
                CopyButton(new Rect(cx + 174, y, 100, 32), lobby.code, "streamer.set.copy_code");
                HoverText.Request(new Rect(cx, y, 130, 32), lobby.code);
                y += 40;
                TextFit.Label(new Rect(lx, y, 200, 32),
                    GameText.Get("streamer.set.you"), NeonGui.Label);
                var code = lobby.code;
                // Each choice acts only when it would change the current state, so clicking Play
                // while the host already plays sends nothing.
                if (NeonGui.Choice(new Rect(cx, y, 160, 32), GameText.Get("streamer.set.play"), lobby.hostPlays)
                    && !lobby.hostPlays)
                    StreamerAct(done => GameServer.SetHostPlays(_profile, code, true, done));
                if (NeonGui.Choice(new Rect(cx + 170, y, 160, 32),
                                   GameText.Get("streamer.set.host_only"), !lobby.hostPlays)
                    && lobby.hostPlays)
                    StreamerAct(done => GameServer.SetHostPlays(_profile, code, false, done));
                y += 40;
                // Keeps the draw size within the lobby's team size: with teamSize 4, a stored 0 or
                // 6 becomes 4.
                if (_drawSize <= 0 || _drawSize > lobby.teamSize) _drawSize = lobby.teamSize;
                TextFit.Label(new Rect(lx, y, 220, 32),
                    GameText.Get("streamer.set.format"), NeonGui.Label);
                // _streamFormat holds 0 for a sized draw, 1 for everyone, 2 for mayhem and 3 for
                // mega; a mega lobby forces 3, and a lobby that is not mega drops a leftover 3
                // back to 0.
                var isMega = lobby.kind == "mega";
                if (isMega) _streamFormat = 3;
                else if (_streamFormat == 3) _streamFormat = 0;
                var backupEnabled = GUI.enabled;
                // The previous GUI.enabled is saved and restored after the row, so format controls
                // work only while the lobby is open and no streamer action is running, without
                // changing what is enabled outside.
                GUI.enabled = backupEnabled && lobby.status == "open"
                              && !_streamerBusy;
                if (UiKit.Button(new Rect(cx, y, 32, 32), "−",
                    UiKit.Kind.Plate, size: 15))
                {
                    StreamFocus();
                    _streamFormat = 0;
                    // The minus button stops at 2 and the plus button at teamSize, so with
                    // teamSize 5 the size steps between 2v2 and 5v5.
                    _drawSize = Mathf.Max(2, _drawSize - 1);
                }
                if (StreamChoice(new Rect(cx + 34f, y, 64, 32),
                                 $"{_drawSize}v{_drawSize}", _streamFormat == 0))
                {
                    StreamFocus();
                    _streamFormat = 0;
                }
                if (UiKit.Button(new Rect(cx + 100, y, 32, 32), "+",
                    UiKit.Kind.Plate, size: 15))
                {
                    StreamFocus();
                    _streamFormat = 0;
                    _drawSize = Mathf.Min(lobby.teamSize, _drawSize + 1);
                }
                if (StreamChoice(new Rect(cx + 142f, y, 120, 32),
                                 GameText.Get("streamer.set.everyone"),
                                 _streamFormat == 1))
                {
                    StreamFocus();
                    _streamFormat = 1;
                }
                HoverText.Request(
                    new Rect(cx + 142f, y, 120, 32),
                    GameText.Get("streamer.set.everyone_tip"));
                var mayhemButton = new Rect(cx + 270, y, 120, 32);
                // A second saved flag nests inside the first, so the mayhem choice is disabled by
                // its own readiness check on top of the row's rule and then goes back to the row's
                // state.
                var mayhemBackupEnabled = GUI.enabled;
                GUI.enabled = mayhemBackupEnabled && MayhemStreamReady;
                if (StreamChoice(mayhemButton,
                                 GameText.Get("streamer.kind_mayhem"),
                                 _streamFormat == 2))
                    _streamFormat = 2;
                GUI.enabled = mayhemBackupEnabled;
                if (!MayhemStreamReady)
                    HoverText.Request(mayhemButton,
                        GameText.Get("streamer.set.mayhem_soon"));
                // The mega choice shows when the streamer is allowed mega lobbies or the lobby
                // already is one, and clicking it only sends a request when the lobby is not mega
                // yet.
                if ((own?.mega ?? false) | isMega)
                {
                    var megaButton = new Rect(cx + 398, y, 150, 32);
                    if (StreamChoice(megaButton,
                            GameText.Get("streamer.kind_mega"), isMega) && !isMega)
                    {
                        StreamerAct(done => GameServer.SetLobbyKind(_profile, code, "mega", done));
                    }
                    HoverText.Request(megaButton, GameText.Get("streamer.mega.tip"));
                }
                GUI.enabled = backupEnabled;
                y += 40;
                // A watch button appears only when a match is running that the host is not playing
                // in, and only while no online match controller is active.
                if (lobby.status == "playing" && !lobby.hostPlays)
                {
                    if (_controller == null || !_controller.Online)
                    {
                        if (UiKit.Button(new Rect(cx, y, 220, 38), "▶ "
                                         + GameText.Get("streamer.watch"),
                                         UiKit.Kind.Streamer, size: 15))
                            OnlineHub.WatchLobby(lobby.code);
                        y += 46f;
                    }
                }
                // A mega lobby gets the large-queue layout and any other kind gets the two-team
                // layout; both return the y where the close button goes.
                y = lobby.kind == "mega"
                    ? DrawMegaLobby(lobby, lx, cx, y, contentW, wrap)
                    : DrawLobbyPlayers(lobby, lx, cx, y, contentW, wrap);
                if (UiKit.Button(new Rect(cx, y, 160, 34), GameText.Get("streamer.set.close"),
                    UiKit.Kind.Danger, size: 14))
                    StreamerAct(done => GameServer.CloseLobby(_profile, code, done));
                y += 44f;
            }
            y += 10f;
            return y;

            // A grey hint line under the lobby heading.
            void Step(string key)
            {
                // The hint text is grey and wraps, and the 26 added here moves the caller's y
                // because the local function captures it.
                TextFit.Label(new Rect(lx, y, contentW - lx - 10, 22), "<color=#AAB>" + GameText.Get(key) + "</color>", wrap);
                y += 26;
            }
        }

        /// <summary>An invite or lobby code in an inset box, hidden behind dots until the eye toggle shows it.</summary>
        private void ShowCode(Rect r, string text, int size)
        {
            // The eye toggle sits 4 to the right of the box and is centred vertically at the
            // standard item height.
            Rect toggle = new Rect(r.xMax + 4, r.y + (r.height - ResItemH) / 2, 36, ResItemH);
            UiKit.Inset(r);
            // Example: a 12-character invite at size 14 shows as an ellipsis plus its last 6
            // characters, while the lobby code drawn at size 22 is always shown whole; the hover
            // text still carries the full code.
            Rect textRect = new Rect(r.x + 6, r.y, r.width - 12, r.height);
            // A shown code longer than 8 characters at a size below 20 is cut to its last 6.
            string value = _showJoinCode
                ? text.Length > 8 && size < 20 ? "…" + text.Substring(text.Length - 6) : text
                : "••••••";
            UiKit.Text(textRect, value, size, TextAnchor.MiddleCenter, UiKit.Gold, 0, UiKit.Body);
            if (_showJoinCode) HoverText.Request(r, text);
            // _showJoinCode is one shared field, so this toggle reveals or hides every code drawn
            // on the screen at once.
            if (UiKit.Button(toggle, _showJoinCode ? "◉" : "◎", UiKit.Kind.Plate, null, 20))
                _showJoinCode = !_showJoinCode;
            HoverText.Request(toggle, GameText.Get(_showJoinCode ? "streamer.set.code_hide" : "streamer.set.code_show"));
        }

        /// <summary>Copies a code and says so in the streamer message line.</summary>
        private void CopyButton(Rect r, string text, string label)
        {
            if (UiKit.Button(r, GameText.Get(label), UiKit.Kind.Plate, null, 13))
            {
                // The text goes to the system clipboard, and the confirmation reuses the same
                // message line that DrawStreamLobby draws at the top.
                GUIUtility.systemCopyBuffer = text;
                _streamerMessage = GameText.Get("streamer.set.copied");
            }
        }

        /// <summary>A format click takes typing focus from the pick-by-name box.</summary>
        private static void StreamFocus() => GUIUtility.keyboardControl = 0;

        private float DrawMegaLobby(GameServer.StreamerLobbyInfo lobby,
                                    float lx, float cx, float y, float contentW,
                                    GUIStyle wrap)
        {
            var code = lobby.code;
            // The busy flag stops a second list request while one is in flight, and the timestamp
            // spaces requests at least three seconds apart; a failed fetch keeps the previous
            // list.
            if (!_lobbyPlayersBusy && Time.unscaledTime - _lobbyPlayersAt > 3f)
            {
                _lobbyPlayersBusy = true;
                GameServer.LobbyQueue(_profile, code, (list, _) =>
                {
                    _lobbyPlayersBusy = false;
                    _lobbyPlayersAt = Time.unscaledTime;
                    if (list != null) _lobbyPlayers = list;
                });
            }
            // Streamer state is refreshed every four seconds with its result ignored, separately
            // from the queue poll.
            if (Time.unscaledTime - _megaRefreshAt > 4f)
            {
                _megaRefreshAt = Time.unscaledTime;
                GameServer.RefreshStreamer(_profile, _ => { });
            }
            // The count takes the larger of the server's waiting-plus-picked total and the fetched
            // list: 40 waiting and 2 picked with 12 rows fetched gives 42.
            int count = Mathf.Max(lobby.waiting + lobby.picked, _lobbyPlayers.Count);
            GUI.Label(new Rect(lx, y, contentW - lx - 10f, 40),
                "<color=#AAB>" + GameText.Get("streamer.mega.line") + "</color>", wrap);
            y += 44f;
            TextFit.Label(new Rect(lx, y, 220, 30),
                GameText.Get("streamer.mega.players"), NeonGui.Label);
            UiKit.Text(new Rect(cx, y, 360, 30),
                GameText.Get("streamer.mega.count", count.ToString("N0"),
                             lobby.maxPlayers.ToString("N0")),
                20, TextAnchor.MiddleLeft, UiKit.Gold);
            y += 34;
            // The scale figure is formatted to at most one decimal place for the field line.
            float fieldScale = TankTyrant.Sim.Match.MayhemRules.MegaHeight(count)
                               / 3070f;
            GUI.Label(new Rect(cx, y, contentW - cx - 10f, 24),
                "<color=#87CEEB>" + GameText.Get("streamer.mega.field",
                                                 fieldScale.ToString("0.#"))
                + "</color>",
                wrap);
            y += 30;
            var mine = _profile.ServerPlayerId;
            // Only the first 12 players are listed, and the host's own row gets no remove button.
            foreach (var p in _lobbyPlayers.Take(12))
            {
                var label = p.playerId == mine
                    ? "<b>" + p.name + "</b> (" + GameText.Get("streamer.set.you") + ")"
                    : p.name;
                GUI.Label(new Rect(cx, y, 260, 26), label, NeonGui.Label);
                if (p.playerId != mine)
                {
                    var id = p.playerId;
                    if (UiKit.Button(new Rect(cx + 270, y, 76, 26),
                            GameText.Get("streamer.set.remove"),
                            UiKit.Kind.Plate, size: 12))
                        StreamerAct(done => GameServer.KickFromLobby(
                            _profile, code, id, false, error =>
                            {
                                // Setting the poll time to -10 makes the next frame's three-second
                                // check pass at once, so the list is fetched again right after the
                                // removal.
                                _lobbyPlayersAt = -10f;
                                done(error);
                            }));
                }
                y += 30;
            }
            // Players beyond the listed 12 are summed in one line: a count of 42 reads as 30 more.
            if (count > 12)
            {
                GUI.Label(new Rect(cx, y, 300, 24), "<color=#A8AEC2>"
                    + GameText.Get("streamer.mega.more", (count - 12).ToString("N0"))
                    + "</color>", NeonGui.Small);
                y += 28;
            }
            y += 6f;
            // A mega match can start only with at least 6 players in an open lobby, and the same 6
            // is passed into the too-few hint.
            bool canStart = count >= 6 && lobby.status == "open";
            var backup = GUI.enabled;
            GUI.enabled = backup && canStart && !_streamerBusy;
            if (UiKit.Button(new Rect(cx, y, 260, 40),
                    GameText.Get("streamer.mega.start", count.ToString("N0")),
                    UiKit.Kind.Primary, size: 16))
            {
                _streamerMessage = GameText.Get("social.loading");
                // The start request goes over the online hub together with the host's own slot
                // serialized as JSON.
                OnlineHub.StreamerStart(code, JsonUtility.ToJson(OnlineMatch.MySlot(_profile)));
            }
            GUI.enabled = backup;
            var hint = lobby.status == "playing"
                ? GameText.Get("streamer.set.playing")
                : canStart
                    ? GameText.Get("streamer.mega.start_hint")
                    : GameText.Get("streamer.mega.too_few", 6);
            GUI.Label(new Rect(cx + 270, y, contentW - cx - 280, 40),
                "<color=#AAB>" + hint + "</color>", wrap);
            y += 50;
            return y;
        }

        private static bool MayhemStreamReady => false;

        private float DrawLobbyPlayers(GameServer.StreamerLobbyInfo lobby,
                                       float lx, float cx, float y, float contentW,
                                       GUIStyle wrap)
        {
            var code = lobby.code;
            // Same three-second, busy-guarded poll as the mega layout, sharing the same fields, so
            // switching layouts does not cause a second request.
            if (!_lobbyPlayersBusy && Time.unscaledTime - _lobbyPlayersAt > 3f)
            {
                _lobbyPlayersBusy = true;
                GameServer.LobbyQueue(_profile, code, (list, _) =>
                {
                    _lobbyPlayersBusy = false;
                    _lobbyPlayersAt = Time.unscaledTime;
                    if (list != null) _lobbyPlayers = list;
                });
            }
            // Team 0 is A, team 1 is B, and any negative team means the player is waiting in the
            // queue.
            int a = _lobbyPlayers.Count(p => p.team == 0);
            int b = _lobbyPlayers.Count(p => p.team == 1);
            var queued = _lobbyPlayers.Where(p => p.team < 0).ToList();
            var me = _profile.ServerPlayerId;

            TextFit.Label(new Rect(lx, y, contentW - lx, 22),
                "<color=#AAB>" + GameText.Get("streamer.set.pick_line", lobby.teamSize)
                + "</color>", wrap);
            y += 26;

            for (int team = 0; team < 2; team++)
            {
                int count = team == 0 ? a : b;
                TextFit.Label(new Rect(lx, y, 220, 28),
                              GameText.Get(team == 0 ? "streamer.set.team_a"
                                                     : "streamer.set.team_b",
                                           count, lobby.teamSize),
                              NeonGui.Label);
                var on = _lobbyPlayers.Where(p => p.team == team).ToList();
                if (on.Count == 0)
                {
                    TextFit.Label(new Rect(cx, y, 300, 28), "<color=#A8AEC2>"
                                  + GameText.Get("streamer.set.empty") + "</color>", NeonGui.Small);
                    y += 32;
                }
                // Each row returns its own bottom y, so the rows stack under the team heading.
                foreach (var p in on) y = DrawLobbyPlayer(lx, cx, y, p, me);
            }
            TextFit.Label(new Rect(lx, y, 220, 28),
                          GameText.Get("streamer.set.queue", queued.Count), NeonGui.Label);
            if (queued.Count == 0)
            {
                TextFit.Label(new Rect(cx, y, 300, 28), "<color=#A8AEC2>"
                              + GameText.Get("streamer.set.queue_empty") + "</color>", NeonGui.Small);
                y += 32;
            }
            // At most 30 queued players are drawn, while the heading shows the full queue count.
            foreach (var p in queued.Take(30)) y = DrawLobbyPlayer(lx, cx, y, p, me);
            y += 6;

            TextFit.Label(new Rect(lx, y, 220, 32), GameText.Get("streamer.set.by_name"), NeonGui.Label);
            _pickName = NavGui.TextField(new Rect(cx, y, 200, 32), _pickName ?? "", 24);
            var backup = GUI.enabled;
            // Both pick-by-name buttons are disabled while the box is empty or only whitespace.
            GUI.enabled = backup && !_streamerBusy && !string.IsNullOrWhiteSpace(_pickName);
            for (int team = 0; team < 2; team++)
            {
                if (UiKit.Button(new Rect(cx + 208 + team * 84, y, 78, 32),
                        GameText.Get(team == 0 ? "streamer.set.to_a" : "streamer.set.to_b"),
                        UiKit.Kind.Streamer, size: 13))
                {
                    var asked = _pickName.Trim();
                    // Seated players are searched first and the whole list only if none match, so
                    // exactly one prefix match is needed: typing "ab" with "Abby" seated and "Abe"
                    // queued picks Abby.
                    var hits = _lobbyPlayers.Where(p => p.team >= 0 && Named(p.name, asked)).ToList();
                    if (hits.Count == 0) hits = _lobbyPlayers.Where(p => Named(p.name, asked)).ToList();
                    if (hits.Count == 1)
                    {
                        var id = hits[0].playerId;
                        _pickName = "";
                        StreamerAct(done => GameServer.Pick(_profile, code, id, team, e =>
                        {
                            // The list is fetched again on the next frame rather than at the next poll.
                            _lobbyPlayersAt = -10f;
                            done(e);
                        }));
                    }
                    else
                        _streamerMessage = GameText.Get(
                            hits.Count == 0 ? "streamer.set.name_not_here" : "streamer.set.name_many");
                }
            }
            GUI.enabled = backup;
            y += 42;

            bool canDraw = lobby.status == "open";
            var backup2 = GUI.enabled;
            GUI.enabled = backup2 && canDraw && !_streamerBusy;
            int entries = _lobbyPlayers.Count;
            // For the everyone format the draw size is half the entries, clamped from 2 up to the
            // team size: with teamSize 5, 9 entries give 4, 3 give 2 and 20 give 5; every other
            // format uses _drawSize.
            int drawSize = _streamFormat == 1
                ? Mathf.Clamp(entries / 2, 2, lobby.teamSize)
                : _drawSize;
            TextFit.Label(new Rect(lx, y, 220, 32), GameText.Get("streamer.set.draw"), NeonGui.Label);
            var mine2 = JsonUtility.ToJson(OnlineMatch.MySlot(_profile));
            // Both draw buttons send the same code, slot and size, and differ only in the last
            // flag, which is true for the button labelled draw-and-start.
            if (UiKit.Button(new Rect(cx, y, 150, 32),
                GameText.Get(_drawnOnce ? "streamer.set.draw_again" : "streamer.set.lucky_draw"),
                UiKit.Kind.Primary, size: 14))
            {
                _streamerMessage = GameText.Get("social.loading");
                OnlineHub.StreamerDraw(code, mine2, drawSize, false);
            }
            if (UiKit.Button(new Rect(cx + 158, y, 150, 32), GameText.Get("streamer.set.draw_start"),
                UiKit.Kind.Plate, size: 14))
            {
                _streamerMessage = GameText.Get("social.loading");
                OnlineHub.StreamerDraw(code, mine2, drawSize, true);
            }
            GUI.enabled = backup2;
            HoverText.Request(new Rect(lx, y, cx - lx + 310, 32),
                              GameText.Get("streamer.set.draw_tip"));
            y += 40;

            // Starting needs equal teams of at least 2 in an open lobby: 3 against 3 may start,
            // but 1 against 1 or 3 against 2 may not.
            bool even = a == b && a >= 2 && lobby.status == "open";
            bool canStart = even;
            var backup3 = GUI.enabled;
            GUI.enabled = backup3 && canStart && !_streamerBusy;
            if (UiKit.Button(new Rect(cx, y, 220, 38),
                             GameText.Get("streamer.set.start_ab", a, b),
                             UiKit.Kind.Primary, size: 16))
            {
                _streamerMessage = GameText.Get("social.loading");
                var mine = JsonUtility.ToJson(OnlineMatch.MySlot(_profile));
                OnlineHub.StreamerStart(code, mine);
            }
            GUI.enabled = backup3;
            // The hint reports a running match first, then whether the teams are even enough to
            // start.
            var hint = lobby.status == "playing"
                ? GameText.Get("streamer.set.playing")
                : even
                    ? GameText.Get("streamer.set.start_hint")
                    : GameText.Get("streamer.set.uneven");
            TextFit.Label(new Rect(cx + 230, y, contentW - cx - 240, 38),
                          "<color=#AAB>" + hint + "</color>", wrap);
            y += 48;
            return y;
        }

        /// <summary>
        /// One lobby row: the name (bold with a "you" tag for the host), the A/B team buttons, a
        /// back-to-queue button for seated players and a remove button for everyone but the host.
        /// </summary>
        private float DrawLobbyPlayer(float lx, float cx, float y, GameServer.QueuedPlayer p, string me)
        {
            // The row reads the current lobby from the server state; with no lobby it draws
            // nothing but still returns one item height so the caller's layout keeps moving.
            var lobby = GameServer.Streamer?.lobby;
            if (lobby == null) return y + ResItemH;
            var code = lobby.code;
            // Team sizes are counted again from the shared list for each row, so the A and B
            // buttons disable as soon as a fetched list shows a team full.
            int a = _lobbyPlayers.Count(q => q.team == 0);
            int b = _lobbyPlayers.Count(q => q.team == 1);
            var label = p.playerId == me ? "<b>" + p.name + "</b> (" + GameText.Get("streamer.set.you") + ")" : p.name;
            TextFit.Label(new Rect(cx, y, 230f, 28f), label, NeonGui.Label);
            float bx = cx + 236f;
            var id = p.playerId;
            for (int t = 0; t < 2; t++)
            {
                int team = t;
                // A full team greys out only for players not already on it.
                bool taken = (team == 0 ? a : b) >= lobby.teamSize && p.team != team;
                bool was = GUI.enabled;
                // A team button is also disabled for the team the player is already on, and it is
                // drawn in the primary style to mark that seat.
                GUI.enabled = was && !taken && p.team != team && !_streamerBusy;
                if (UiKit.Button(new Rect(bx, y, 40f, 28f), team == 0 ? "A" : "B",
                                 p.team == team ? UiKit.Kind.Primary : UiKit.Kind.Plate, size: 13))
                    StreamerAct(done => GameServer.Pick(_profile, code, id, team, e => { _lobbyPlayersAt = -10f; done(e); }));
                GUI.enabled = was;
                bx += 44f;
            }
            // Only seated players other than the host get the back-to-queue button, which calls
            // the same pick call with team -1.
            if (p.team >= 0 && p.playerId != me
                && UiKit.Button(new Rect(bx, y, 76f, 28f), GameText.Get("streamer.set.to_queue"), UiKit.Kind.Plate, size: 12))
                StreamerAct(done => GameServer.Pick(_profile, code, id, -1, e => { _lobbyPlayersAt = -10f; done(e); }));
            // The remove button keeps its column whether or not the queue button was drawn.
            if (p.playerId != me
                && UiKit.Button(new Rect(bx + 80f, y, 76f, 28f), GameText.Get("streamer.set.remove"), UiKit.Kind.Plate, size: 12))
                StreamerAct(done => GameServer.KickFromLobby(_profile, code, id, false, e => { _lobbyPlayersAt = -10f; done(e); }));
            // Every row is the same standard item height, whichever buttons it drew.
            return y + ResItemH;
        }

        /// <summary>A typed name matches a player whose name starts with it, ignoring case.</summary>
        private static bool Named(string name, string wanted)
            => name != null && !string.IsNullOrEmpty(wanted) && name.StartsWith(wanted, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True only on the hub screen with streamer features on, while either the join popup or a
        /// clipboard offer is waiting.
        /// </summary>
        private bool StreamerPopupOpen => _screen == Screen.Hub && GameServer.StreamersEnabled
                                       && (_joinPopup || _clipboardAsk.HasValue);

        private void InitStreamers()
        {
            // A join link passed on the command line is taken first; on the Linux player, if
            // another copy of the game is already running, the link is written as pending with the
            // current time and this copy quits so the running one can pick it up.
            var here = TankTyrant.Meta.JoinLink.FromArgs(Environment.GetCommandLineArgs());
            if (here != null && Application.platform == RuntimePlatform.LinuxPlayer
                             && AnotherGameRunning())
            {
                TankTyrant.Meta.JoinLink.WritePending(here.Value, System.DateTime.UtcNow);
                Application.Quit();
                return;
            }
            // Taking the pending link here runs whenever this copy stays open, so a link left by
            // an earlier quit is used at most once.
            var pending = TankTyrant.Meta.JoinLink.TakePending(System.DateTime.UtcNow);

            var addressBar = !string.IsNullOrEmpty(Application.absoluteURL)
                ? TankTyrant.Meta.JoinLink.ParseUrl(Application.absoluteURL)
                : null;
            // A command-line link wins over one in the page address, which wins over a pending
            // one; any deep link arriving later replaces the choice.
            _joinWanted = here ?? addressBar ?? pending;
            Application.deepLinkActivated += url =>
            {
                // Deep links that fail to parse are ignored and leave the current choice as it is.
                if (TankTyrant.Meta.JoinLink.ParseUrl(url) is { } link) _joinWanted = link;
            };
        }

        private static bool AnotherGameRunning()
        {
            try
            {
                // Another process with the same name but a different id counts as a second running
                // game; each process handle is disposed, and any error during the lookup is
                // treated as none running.
                var self = System.Diagnostics.Process.GetCurrentProcess();
                foreach (var other in System.Diagnostics.Process.GetProcessesByName(self.ProcessName))
                {
                    using (other)
                        if (other.Id != self.Id) return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        private void OnApplicationFocus(bool focus)
        {
            // The lifecycle handler gets every focus change, while join checks run only on gaining
            // focus with a loaded profile.
            LifecycleFocus(focus);
            if (!focus || _profile == null) return;

            // A pending link written by a second launch takes priority, and the clipboard is
            // checked only when there is none.
            if (TankTyrant.Meta.JoinLink.TakePending(System.DateTime.UtcNow) is { } pending)
                _joinWanted = pending;
            else
                CheckClipboard();
        }

        /// <summary>Offers a join code or link found on the clipboard; a text looked at once is not offered again,
        /// so a "no" holds until something else is copied.</summary>
        private void CheckClipboard()
        {
            // A null clipboard is read as an empty string; the set's Add returns false for text
            // already seen, so only newly copied text replaces the current offer with what
            // FromClipboard finds in it.
            string text = GUIUtility.systemCopyBuffer ?? "";
            if (_clipboardSeen.Add(text)) _clipboardAsk = JoinLink.FromClipboard(text);
        }
    }
}
