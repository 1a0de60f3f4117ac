/*
 * Runs the streamer-lobby join flow and the Target Practice mode for the hub. UpdateStreamers is a
 * repeated tick, timed in unscaled seconds: it asks the backend whether streamers are on, checks
 * the clipboard once on the hub, starts a queued join, re-sends the local slot and polls the held
 * lobby. A join passes through StartJoin, JoinCode and JoinFailed, which share _joinBusy,
 * _joinMessage and _joinPopup with the popup drawing. Target Practice gathers choices in
 * DrawTargetPracticeSetup, and StartTargetPractice builds a match with dummies from TpLayout.
 * ReportTargets sends destroyed targets in batches while the run lasts, and EndTargetPractice
 * forces a last report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TankTyrant.Localization;
using TankTyrant.Meta;
using TankTyrant.Sim.Match;
using TankTyrant.Sim.Stats;
using TankTyrant.Sim.Tanks;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class GameApp : MonoBehaviour
    {
        /// <summary>
        /// Each call runs several independent steps, each gated by its own timer. Nothing happens
        /// without a profile that is registered with the server.
        /// </summary>
        private void UpdateStreamers()
        {
            if (_profile == null || !GameServer.Registered(_profile)) return;
            // Playing a match sets the flag, so the next hub visit clears it and reopens the join
            // popup once, if a lobby place is still held.
            if (_screen == Screen.Playing) _wasAwayFromHub = true;
            else if (_screen == Screen.Hub && _wasAwayFromHub)
            {
                _wasAwayFromHub = false;
                if (InStreamerLobby) _joinPopup = true;
            }
            // Until the backend has answered (and a minute after an answer that says streamers are off), ask.
            if (!_streamersChecked
                || !GameServer.StreamersEnabled && Time.unscaledTime - _streamersCheckedAt > 60f)
            {
                // Only one check is in flight at a time; without this flag every call made while
                // waiting would send another request. Example: an answer at t=100 says streamers
                // are off, so the next check starts on the first call after t=160.
                if (!_streamersChecking)
                {
                    _streamersChecking = true;
                    GameServer.CheckStreamers(_profile, on =>
                    {
                        _streamersChecking = false;
                        _streamersChecked = true;
                        _streamersCheckedAt = Time.unscaledTime;
                        // Once the backend confirms streamers, make join links open in this install.
                        if (on) Presentation.Platform.LinuxUrlHandler.EnsureRegistered();
                    });
                }
                // Nothing below runs until the first answer arrives. Later re-checks while
                // streamers are off fall through, because _streamersChecked is already true.
                if (!_streamersChecked) return; // nothing streamer-shaped until we know
            }
            // The clipboard is looked at once on the HUB, and only when no join is queued and no lobby is held.
            if (!_clipboardCheckedOnHub && _screen == Screen.Hub && GameServer.StreamersEnabled)
            {
                // The flag is set before the condition is tested, so the clipboard is looked at no
                // more than once per set of the flag, even when a join is pending or a lobby is
                // held.
                _clipboardCheckedOnHub = true;
                if (!_joinWanted.HasValue && _lobby == null) CheckClipboard();
            }
            // A queued deep link waits for the HUB and a free join flow; with streamers off it only says so.
            if (_joinWanted.HasValue && _screen == Screen.Hub && !_joinBusy)
            {
                // The request is taken and cleared before it starts, so later calls can't start it
                // again. With streamers off it is dropped after the toast.
                JoinRequest request = _joinWanted.Value;
                _joinWanted = null;
                if (GameServer.StreamersEnabled) StartJoin(request);
                else _friendToasts.Enqueue(GameText.Get("streamer.not_open"));
            }
            // While in a lobby outside a match, our slot is re-sent when it changed, when the lobby changed,
            // or every 30 s anyway.
            if (_lobby != null && _screen != Screen.Playing && Time.unscaledTime >= _lobbySlotAt)
            {
                // The 3 s gate only limits how often the comparison runs; the send itself needs a
                // change or a 30 s lapse. Example: same slot and code, last sent at t=10; at t=41
                // it is sent again because 31 > 30.
                _lobbySlotAt = Time.unscaledTime + 3f;
                // The slot is compared as its JSON text, so a change in any serialized field
                // counts as a change.
                string slot = JsonUtility.ToJson(OnlineMatch.MySlot(_profile));
                if (slot != _lobbySlot || _lobbySlotCode != _lobby.code
                    || Time.unscaledTime - _lobbySlotSent > 30f)
                {
                    _lobbySlot = slot;
                    _lobbySlotCode = _lobby.code;
                    _lobbySlotSent = Time.unscaledTime;
                    OnlineHub.StreamerSlot(_lobby.code, slot);
                }
            }
            // The lobby is polled every 5 s outside a match; answers for a lobby we have left are ignored.
            if (_lobby != null && _screen != Screen.Playing && Time.unscaledTime >= _lobbyPollAt)
            {
                // The code is captured so the callback can tell whether its answer still belongs
                // to the lobby being held.
                _lobbyPollAt = Time.unscaledTime + 5f;
                string code = _lobby.code;
                GameServer.LobbyStatus(_profile, code, (info, error) =>
                {
                    // Answers for a lobby that was left or switched while the request was out are
                    // dropped.
                    if (_lobby == null || _lobby.code != code) return;
                    // Errors other than lobby_unknown keep the lobby, and the next poll tries
                    // again.
                    if (info == null)
                    {
                        // `lobby_unknown`: the lobby is gone.
                        if (error == "lobby_unknown")
                        {
                            _lobby = null;
                            _friendToasts.Enqueue(GameText.Get("streamer.closed"));
                        }
                        return;
                    }
                    // A missing own entry drops the lobby without a message; being kicked drops it
                    // and shows a toast.
                    if (info.me == null || info.me.state == "kicked")
                    {
                        _lobby = null;
                        if (info.me != null) _friendToasts.Enqueue(GameText.Get("streamer.removed"));
                        return;
                    }
                    // This is read from the old _lobby before it is replaced, so the toast and the
                    // sound fire only on the change to picked, not on every poll after it.
                    bool wasPicked = _lobby?.me != null && _lobby.me.state == "picked";
                    _lobby = info;
                    if (!wasPicked && info.me.state == "picked")
                    {
                        _friendToasts.Enqueue(GameText.Get("streamer.picked"));
                        GameAudio.Play("charm_rinkel", EmblemFirstAt);
                    }
                });
            }
        }

        /// <summary>
        /// The busy flag holds back queued deep links in UpdateStreamers and disables the Join
        /// button until JoinCode or JoinFailed clears it.
        /// </summary>
        private void StartJoin(JoinRequest request)
        {
            _joinBusy = true;
            _joinMessage = GameText.Get("social.loading");
            if (request.Kind == JoinKind.Invite)
            {
                // An invite is resolved to its lobby code first; from there it is the same flow as a code.
                GameServer.LobbyOfInvite(_profile, request.Value, (code, error) =>
                {
                    // A returned code that fails IsCode is treated like an unknown lobby, and a
                    // null error is reported as lobby_unknown.
                    if (code != null && StreamerLobby.IsCode(code)) JoinCode(code);
                    else JoinFailed(error ?? "lobby_unknown");
                });
                return;
            }
            JoinCode(request.Value);
        }

        /// <summary>One lobby may be joined at a time: leave another first, then join this one.</summary>
        private void JoinCode(string code)
        {
            // Joining the lobby already held sends no request; it only reopens the popup.
            if (_lobby != null && _lobby.code == code)
            {
                _joinBusy = false;
                _joinMessage = null;
                _joinPopup = true;
                return;
            }
            if (_lobby != null)
            {
                // _lobby is cleared before leaving, so slot sends and polls stop, and late poll
                // answers for the old code fail the code check. StartHello is passed as the
                // callback, so the join waits until the leave has finished.
                string previous = _lobby.code;
                _lobby = null;
                GameServer.LeaveLobby(_profile, previous, StartHello);
            }
            else StartHello();
            // Both paths end here: directly when no lobby is held, or after the leave has
            // answered.
            void StartHello()
            {
                GameServer.JoinLobby(_profile, code, (info, error) =>
                {
                    // On failure _lobby stays null; on the leave path the old lobby is already
                    // gone.
                    if (info == null) { JoinFailed(error); return; }
                    _lobby = info;
                    _joinBusy = false;
                    _joinPopup = false;
                    // The first poll is delayed 5 s, since the join's answer already holds fresh state.
                    _lobbyPollAt = Time.unscaledTime + 5f;
                    // The slot goes out at once. _lobbySlot and _lobbySlotCode are not updated
                    // here, so the 3 s check in UpdateStreamers may send the same slot again.
                    OnlineHub.StreamerSlot(code, JsonUtility.ToJson(OnlineMatch.MySlot(_profile)));
                    _friendToasts.Enqueue(GameText.Get("streamer.joined"));
                });
            }
        }

        /// <summary>
        /// Error texts are looked up by key, and a result equal to the key counts as a missing
        /// text. Example: error "full" gives key "streamer.error.full"; if no such text exists,
        /// streamer.error.error is shown. A null error gives the key "streamer.error.".
        /// </summary>
        private void JoinFailed(string error)
        {
            _joinBusy = false;
            _joinPopup = true;
            string key = "streamer.error." + error;
            string shown = GameText.Get(key);
            _joinMessage = shown == key ? GameText.Get("streamer.error.error") : shown;
        }

        /// <summary>
        /// The leave request is sent without a callback, and _lobby is cleared right away, so
        /// polling and slot updates stop on the next tick.
        /// </summary>
        private void LeaveStreamerLobby()
        {
            if (_lobby == null) return;
            GameServer.LeaveLobby(_profile, _lobby.code);
            _lobby = null;
        }

        /// <summary>Hub button for a player in a streamer lobby: shows the waiting place or the pick and opens
        /// the lobby popup; a Watch button sits beside it when watching is offered.</summary>
        private void DrawStreamerSlot(Rect r)
        {
            // The InStreamerLobby gate ensures _lobby.me is not null for the label below.
            if (!GameServer.StreamersEnabled || !InStreamerLobby) return;
            string label = _lobby.me.state == "picked"
                ? GameText.Get("streamer.slot_picked", _lobby.code)
                : GameText.Get("streamer.slot_waiting", _lobby.code, _lobby.me.place);
            if (CanWatchLobby)
            {
                // The Watch button sits left of the slot: 90 px wide with a 6 px gap, hence the 96
                // px offset.
                Rect watch = new Rect(r.x - 96, r.y, 90, r.height);
                if (UiKit.Button(watch, "▶ " + GameText.Get("streamer.watch"), UiKit.Kind.Primary, null, 13, false))
                    OnlineHub.WatchLobby(_lobby.code);
                HoverText.Request(watch, GameText.Get("streamer.watch_tip"));
            }
            // A picked place is drawn in the Primary style; a waiting place is drawn as a plate.
            if (UiKit.Button(r, label, _lobby?.me?.state == "picked" ? UiKit.Kind.Primary : UiKit.Kind.Plate, null, 13, false))
            {
                _joinPopup = true;
                _joinMessage = null;
            }
            HoverText.Request(r, GameText.Get("streamer.join_tip"));
        }

        /// <summary>Streamers are on and we hold a place in a lobby.</summary>
        private bool InStreamerLobby => GameServer.StreamersEnabled && _lobby?.me != null;

        /// <summary>Hub action: go to the Hub and open the streamer popup.</summary>
        private void OpenJoinStreamer()
        {
            // Clearing _joinMessage drops an earlier error, so the popup opens without it.
            SetScreen(Screen.Hub);
            _joinPopup = true;
            _joinMessage = null;
        }

        /// <summary>Watching a lobby is not offered from this build.</summary>
        private bool CanWatchLobby => false;


        /// <summary>The "join a streamer game / redeem a join token" popup (or the clipboard question)
        /// over the whole screen.</summary>
        private void DrawStreamerPopups(float w, float h)
        {
            if (!StreamerPopupOpen) return;
            // GUI.enabled is forced on so the popup stays usable even if the caller disabled the
            // controls behind it.
            GUI.enabled = true;
            // A translucent fill dims the whole screen behind the popup.
            NeonGui.Fill(new Rect(0, 0, w, h), new Color(0.03f, 0.02f, 0.05f, 0.75f));
            // A pending clipboard question takes the place of the join window.
            if (_clipboardAsk.HasValue) { DrawClipboardAsk(w, h); return; }
            // The window is 560×340 and centred on the screen.
            Rect window = new Rect(w / 2f - 280, h / 2f - 170, 560, 340);
            Rect panel = UiKit.Panel(window, GameText.Get("streamer.window"));
            // The close button in the top-right corner only hides the popup; it keeps any lobby
            // held.
            if (UiKit.Button(new Rect(window.xMax - 50, window.y + 8, 38, ResItemH), "×", UiKit.Kind.Plate, null, 18, false))
            {
                _joinPopup = false;
                return;
            }

            float y = panel.y + 6f;
            if (_lobby?.me != null)
            {
                string target = string.IsNullOrEmpty(_lobby.channelName)
                    ? GameText.Get("streamer.lobby", _lobby.code)
                    : GameText.Get("streamer.lobby_of", _lobby.channelName, _lobby.code);
                UiKit.Text(new Rect(panel.x, y, panel.width, 30f), target, 20, TextAnchor.MiddleLeft, UiKit.Gold);
                y += 36f;
                // The status line is chosen in this order: mega lobbies show everyone counted,
                // waiting plus picked; a picked place shows the team one-based (team 0 shows as
                // 1), except in mayhem lobbies, which show no team; otherwise the waiting place is
                // shown.
                bool picked = _lobby.me.state == "picked";
                string status = _lobby.kind == "mega"
                    ? GameText.Get("streamer.status_mega", (_lobby.waiting + _lobby.picked).ToString("N0"))
                    : picked
                        ? _lobby.kind == "mayhem"
                            ? GameText.Get("streamer.status_picked_mayhem")
                            : GameText.Get("streamer.status_picked", _lobby.me.team + 1)
                        : GameText.Get("streamer.status_waiting", _lobby.me.place);
                TextFit.Label(new Rect(panel.x, y, panel.width, 60f), status,
                    new GUIStyle(NeonGui.Label) { wordWrap = true, fontSize = 16 });
                y += 64f;
                if (CanWatchLobby)
                {
                    // The same gate as the hub slot's Watch button.
                    Rect watch = new Rect(panel.xMax - 200f, panel.yMax - 44f, 200f, 40f);
                    if (UiKit.Button(watch, "▶ " + GameText.Get("streamer.watch"), UiKit.Kind.Primary, null, 15, false))
                        OnlineHub.WatchLobby(_lobby.code);
                    HoverText.Request(watch, GameText.Get("streamer.watch_tip"));
                }
                // The last join message sits just above the Leave button.
                if (_joinMessage != null)
                    TextFit.Label(new Rect(panel.x, panel.yMax - 72f, panel.width, 22f), "<color=#FFB05C>" + _joinMessage + "</color>", NeonGui.Small);
                if (UiKit.Button(new Rect(panel.x, panel.yMax - 44f, 200f, 40f), GameText.Get("streamer.leave"), UiKit.Kind.Plate, null, 15, false))
                {
                    LeaveStreamerLobby();
                    _joinPopup = false;
                }
                return;
            }

            TextFit.Label(new Rect(panel.x, y, panel.width, 44f), GameText.Get("streamer.join_hint"),
                new GUIStyle(NeonGui.Label) { wordWrap = true, fontSize = 15 });
            y += 52f;
            // The input is capped at 80 characters, and the null check gives the field an empty
            // string on the first draw.
            _joinInput = NavGui.TextField(new Rect(panel.x, y, panel.width - 150f, 40f), _joinInput ?? "", 80,
                new GUIStyle(GUI.skin.textField) { fontSize = 22 });
            // The input is parsed again on each draw. The result decides whether the button is
            // enabled, whether Enter works and which status line is shown.
            JoinRequest? parsed = JoinLink.FromInput(_joinInput);
            // Enter counts only while the button is enabled, so invalid text or a busy join
            // ignores the key.
            bool enter = Event.current.type == EventType.KeyDown
                && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter);
            // The earlier enabled state is saved and restored, so disabling the Join button
            // doesn't grey out the controls drawn after it.
            bool lastEnabled = GUI.enabled; GUI.enabled = parsed.HasValue && !_joinBusy;
            if (UiKit.Button(new Rect(panel.xMax - 140f, y, 140f, 40f), GameText.Get("streamer.join"), UiKit.Kind.Primary, null, 17, false)
                || enter && GUI.enabled)
                if (parsed.HasValue) StartJoin(parsed.Value);
            GUI.enabled = lastEnabled;
            y += 50f;
            // Blank input shows nothing, unparsable text shows the invalid hint, a lobby code is
            // echoed back, and an invite only gets a confirmation.
            string state = !parsed.HasValue
                ? string.IsNullOrWhiteSpace(_joinInput) ? "" : GameText.Get("streamer.code_invalid")
                : parsed.Value.Kind == JoinKind.Lobby ? GameText.Get("streamer.code_ok", parsed.Value.Value) : GameText.Get("streamer.invite_ok");
            TextFit.Label(new Rect(panel.x, y, panel.width, 22f), "<color=#9FE0FF>" + state + "</color>", NeonGui.Small);
            y += 28f;
            if (_joinMessage != null)
                TextFit.Label(new Rect(panel.x, y, panel.width, 44f), "<color=#FFB05C>" + _joinMessage + "</color>",
                    new GUIStyle(NeonGui.Small) { wordWrap = true });
        }

        /// <summary>The system clipboard holds a join code or a Pad link when the HUB opens: ask first
        /// (a normal offer button), never act silently.</summary>
        private void DrawClipboardAsk(float w, float h)
        {
            // The parsed request is copied out first, because the Yes button clears _clipboardAsk
            // before the join starts.
            JoinRequest ask = _clipboardAsk.Value;
            Rect window = new Rect(w / 2f - 260, h / 2f - 110, 520, 220);
            Rect panel = UiKit.Panel(window, GameText.Get("streamer.window"));
            string what = ask.Kind == JoinKind.Lobby ? GameText.Get("streamer.clipboard_ask", ask.Value)
                                                    : GameText.Get("streamer.clipboard_ask_invite");
            UiKit.Text(new Rect(panel.x, panel.y + 10, panel.width, 40f), what, 22, TextAnchor.MiddleCenter, Color.white);
            TextFit.Label(new Rect(panel.x, panel.y + 52, panel.width, 22f),
                "<color=#AAB>" + GameText.Get("streamer.clipboard_hint") + "</color>", NeonGui.Centered(NeonGui.Small));
            float bw = 150f;
            if (UiKit.Button(new Rect(window.center.x - bw - 6, panel.yMax - 46, bw, 42f), GameText.Get("garage.yes_plain"), UiKit.Kind.Primary, null, 17, false))
            {
                // The question is cleared before the join so it is not asked again. No only clears
                // it.
                _clipboardAsk = null;
                StartJoin(ask);
            }
            if (UiKit.Button(new Rect(window.center.x + 6, panel.yMax - 46, bw, 42f), GameText.Get("garage.no"), UiKit.Kind.Plate, null, 17, false))
                _clipboardAsk = null;
        }

        /// <summary>Target Practice's mode index: 4 where this profile can run a stream lobby, else 3.</summary>
        private int TpMode => CanRunStreamLobby ? 4 : 3;

        /// <summary>The crash dummies' spawn columns/variants from the crashtest map's training block,
        /// with a hardcoded fallback if the map or the block is missing.</summary>
        private static TankTyrant.Meta.TargetPractice.Layout TpLayout()
        {
            // The map file is loaded from Resources on each call.
            TextAsset file = Resources.Load<TextAsset>("Maps/crashtest/map");
            // A missing file or a missing training block both give null, which is replaced by a
            // default Layout.
            TankTyrant.Meta.TargetPractice.Layout layout = file != null
                ? JsonUtility.FromJson<TpMapInfo>(file.text)?.training : null;
            layout ??= new TankTyrant.Meta.TargetPractice.Layout();
            // The fixed columns apply whenever the list of targets is null or empty; other layout
            // fields keep what was loaded or their defaults.
            if (layout.targets == null || layout.targets.Count == 0)
            {
                // The old crash-test 5-column layout, for a map file without a training block.
                layout.targets = new List<TankTyrant.Meta.TargetPractice.Target>
                {
                    new TankTyrant.Meta.TargetPractice.Target { id = "t1", x = 1000, variant = "wood" },
                    new TankTyrant.Meta.TargetPractice.Target { id = "t2", x = 1550, variant = "crash" },
                    new TankTyrant.Meta.TargetPractice.Target { id = "t3", x = 2010, variant = "wood" },
                    new TankTyrant.Meta.TargetPractice.Target { id = "t4", x = 2320, variant = "gold" },
                    new TankTyrant.Meta.TargetPractice.Target { id = "t5", x = 2810, variant = "iron" },
                };
            }
            return layout;
        }

        private void DrawTargetPracticeSetup(Rect panel, float y)
        {
            TextFit.Label(new Rect(panel.x + 24, y, panel.width - 48, 40),
                "<color=#AAB>" + GameText.Get("mode.target_practice.desc") + "</color>", new GUIStyle(NeonGui.Small) { wordWrap = true, fontSize = 14 });
            y += 44;

            // The two choices act as a radio pair that picks a class tank or an owned tank.
            if (NeonGui.Choice(new Rect(panel.x + 24, y, 200, ResItemH), GameText.Get("tp.try_class"), !_tpOwnTank)) _tpOwnTank = false;
            if (NeonGui.Choice(new Rect(panel.x + 234, y, 200, ResItemH), GameText.Get("tp.own_tank"), _tpOwnTank)) _tpOwnTank = true;
            y += 42;

            if (!_tpOwnTank)
            {
                // Tile width is the panel width less 48 px of margins and 48 px kept for gaps,
                // split evenly. Example: a 600 px panel with four classes gives (600−96)/4 = 126
                // px tiles with 6 px gaps.
                float cw = (panel.width - 48 - 48) / TpClasses.Length;
                for (int c = 0; c < TpClasses.Length; c++)
                {
                    Rect tile = new Rect(panel.x + 24 + c * (cw + 6), y, cw, 56);
                    if (NeonGui.Choice(tile, "", _tpClass == c)) _tpClass = c;
                    ClassLogo.Draw(new Rect(tile.center.x - 14, tile.y + 4, 28, 28), TpClasses[c]);
                    UiKit.Text(new Rect(tile.x, tile.y + ResItemH, tile.width, 22), GameText.Get("tank.name." + TpClasses[c]), 12, TextAnchor.MiddleCenter, Color.white, 0, UiKit.Body);
                }
                y += 64;
                TextFit.Label(new Rect(panel.x + 24, y, 120, 30), GameText.Get("tp.tier"), NeonGui.Label);
                // Tiers run 1 to 8, labelled through ItemLevels.Roman, which is indexed by the
                // tier itself.
                for (int t = 1; t <= 8; t++)
                    if (NeonGui.Choice(new Rect(panel.x + 120 + (t - 1) * 70, y, 64, 30), ItemLevels.Roman[t], _tpTier == t)) _tpTier = t;
                y += 42;
            }
            else
            {
                // The clamp keeps the selection in range if the tank list has shrunk; with no
                // tanks it becomes 0 and no tiles are drawn.
                _tpTank = Mathf.Clamp(_tpTank, 0, Mathf.Max(0, _profile.Tanks.Count - 1));
                for (int i = 0; i < _profile.Tanks.Count; i++)
                {
                    OwnedTank t = _profile.Tanks[i];
                    // Owned tanks are laid out in one row 176 px apart, without wrapping.
                    Rect tile = new Rect(panel.x + 24 + i * 176, y, 168, 56);
                    if (NeonGui.Choice(tile, "", _tpTank == i)) _tpTank = i;
                    ClassLogo.Draw(new Rect(tile.x + 8, tile.y + 12, 32, 32), t.TankId);
                    UiKit.Text(new Rect(tile.x + 46, tile.y + 6, tile.width - 50, 24), GameText.Get("tank.name." + t.TankId), 15, TextAnchor.MiddleLeft, Color.white, 0, UiKit.Body);
                    UiKit.Text(new Rect(tile.x + 46, tile.y + 28, tile.width - 50, 20), GameText.Get("garage.level", t.Level), 12, TextAnchor.MiddleLeft, UiKit.Muted, 0, UiKit.Body);
                }
                y += 106;
            }

            TextFit.Label(new Rect(panel.x + 24, y, 120, 30), GameText.Get("tp.wind"), NeonGui.Label);
            // Clicking the choice toggles random wind on or off; the fixed strength and direction
            // show only when it is off.
            if (NeonGui.Choice(new Rect(panel.x + 120, y, 110, 30), GameText.Get("tp.wind_random"), _tpRandomWind)) _tpRandomWind = !_tpRandomWind;
            if (!_tpRandomWind)
            {
                // The slider is rounded to whole strengths from 0 to 20.
                _tpWind = Mathf.RoundToInt(GUI.HorizontalSlider(new Rect(panel.x + 250, y + 10, 220, 20), _tpWind, 0, 20));
                UiKit.Text(new Rect(panel.x + 480, y, 60, 30), _tpWind.ToString(), 18, TextAnchor.MiddleLeft, Color.white, -1);
                y += 38;
                for (int i = 0; i < TpDirections.Length; i++)
                    if (NeonGui.Choice(new Rect(panel.x + 120 + i * 56, y, 50, 30), Arrow(TpDirections[i]), _tpDir == i)) _tpDir = i;
            }
            y += 44;

            // The Start button moves up when needed so it stays at least 60 px above the panel's
            // bottom.
            if (UiKit.Button(new Rect(panel.center.x - 120, Mathf.Min(y, panel.yMax - 60), 240, 46), GameText.Get("tp.start"), UiKit.Kind.Primary, null, 20, false))
                StartTargetPractice();
        }

        /// <summary>
        /// Angles other than the seven listed, 315 included, fall through to ↘.
        /// </summary>
        private static string Arrow(int degrees) => degrees switch { 0 => "→", 45 => "↗", 90 => "↑", 135 => "↖", 180 => "←", 225 => "↙", 270 => "↓", _ => "↘" };

        private void StartTargetPractice()
        {
            if (MayhemConflict(StartTargetPractice)) return;
            MapKit map = MapKit.Load(TpMap);
            // Without a map no match is started and the screen stays as it is.
            if (map == null) return;
            TankTyrant.Meta.TargetPractice.Layout layout = TpLayout();
            // The seed comes from the clock, so runs differ; a wind strength of -1 stands for
            // random wind.
            MatchSettings settings = new MatchSettings
            {
                Seed = (ulong)DateTime.UtcNow.Ticks,
                Mode = MatchMode.TargetPractice,
                TargetWindStrength = _tpRandomWind ? -1 : _tpWind,
                TargetWindDegrees = TpDirections[_tpDir],
            };
            settings.Map.Mask = map.Mask;
            settings.Map.PoolMask = map.Pools;
            settings.Map.MapId = map.Id;
            settings.Map.StartWater = map.Settings.simWater;
            PilotInfo pilotInfo;
            string tankId;
            StatBlock tankStats;
            // The owned tank is used only when the profile has one; otherwise the class path runs
            // even if owned tank was chosen.
            if (_tpOwnTank && _profile.Tanks.Count > 0)
            {
                OwnedTank own = _profile.Tanks[Mathf.Clamp(_tpTank, 0, _profile.Tanks.Count - 1)];
                tankId = own.TankId;
                tankStats = LoadoutCalculator.Compute(_profile, own).Stats; // THIS tank's parts and colours
                // SelectedTank is switched for a moment so PilotInfo.Of describes this tank, then
                // restored so the profile's own choice is unchanged.
                int saved = _profile.SelectedTank;
                _profile.SelectedTank = _profile.Tanks.IndexOf(own);
                pilotInfo = PilotInfo.Of(_profile);
                _profile.SelectedTank = saved;
            }
            else
            {
                tankId = TpClasses[Mathf.Clamp(_tpClass, 0, TpClasses.Length - 1)];
                // Every Enhancer in the test tank sits at the chosen tier.
                int tier = _tpTier;
                // The test tank is a level-1 tank of the chosen class whose 18 enhancer levels all
                // equal the tier.
                tankStats = LoadoutCalculator.ComputeEasy(new OwnedTank { TankId = tankId, Level = 1 }, Enumerable.Repeat(tier, 18).ToArray()).Stats;
                pilotInfo = PilotInfo.Of(_profile);
                pilotInfo.TankRank = 1; // never the player's real medal rank — enhancers, not reputation
            }
            settings.Players.Add(new PlayerSlot { Team = 0, TankId = tankId, Name = GameText.Get("hud.you"), Stats = tankStats });
            // The spawns, variants and pilots lists run parallel to settings.Players, one entry
            // per slot, with the player at position 0.
            List<int> spawns = new List<int> { layout.playerSpawnX };
            List<string> variants = new List<string> { null }; // position 0 is our own tank
            List<PilotInfo> pilots = new List<PilotInfo> { pilotInfo };
            // At most five targets are placed, even if the map lists more.
            foreach (TankTyrant.Meta.TargetPractice.Target t in layout.targets.Take(5))
            {
                StatBlock bonus = new StatBlock();
                // The stamina bonus is the target's HP minus the starter tank's base HP, so the
                // dummy's HP becomes the target's HP. Example: 500 target HP against a base of 300
                // gives a bonus of 200.
                bonus[StatId.Stamina] = TankTyrant.Meta.TargetPractice.TargetHp(t.variant) - TankCatalog.Get("starter").Hp;
                bonus[StatId.Armor] = TankTyrant.Meta.TargetPractice.TargetArmor(t.variant);
                settings.Players.Add(new PlayerSlot { Team = 1, TankId = "starter", IsDummy = true, Name = t.id.ToUpperInvariant(), Stats = bonus });
                spawns.Add(t.x);
                variants.Add(t.variant); // the map's training columns decide which dummy stands where
                pilots.Add(new PilotInfo { Name = t.id.ToUpperInvariant(), Look = pilotInfo.Look });
            }
            settings.TargetSpawnX = spawns.ToArray();

            // ReportedAt starts at the match start, so the first report's seconds count from
            // there.
            _tp = new TpSession { ReportedAt = Time.unscaledTime };
            _battlePopup = false;
            _controller = new GameObject("Match").AddComponent<MatchController>();
            // Both a finished match and a leave request end the session through the same path.
            _controller.Finished = (_, _) => EndTargetPractice();
            _controller.LeaveRequested = EndTargetPractice;
            _controller.Practice = true;
            _controller.SkipIntro();
            _controller.Pilots = pilots;
            _controller.Avatars = pilots.Select(p => p.Look).ToList();
            _controller.DummyVariants = variants.ToArray();
            // The controller's fields are all set before Begin starts the match.
            _controller.Begin(settings, localTeam: 0);
            SetScreen(Screen.Playing);
        }

        private void EndTargetPractice()
        {
            // The forced report must come before _tp is cleared, because ReportTargets does
            // nothing when _tp is null.
            ReportTargets(force: true);
            _tp = null;
            StopFreeMatch();
        }

        /// <summary>Sends destroyed targets to the backend (batched — one request per five targets, and a
        /// forced one at the end of the run), adopts its answer and shows what was won. Offline profiles
        /// simply train for free.</summary>
        private void ReportTargets(bool force = false)
        {
            // Only one request is in flight at a time. While one is waiting, new targets stay
            // uncounted until a later call.
            if (_tp == null || _controller == null || _tp.Waiting) return;
            int down = _controller.CurrentMatch?.TargetsDown ?? 0;
            // Example: with 12 targets down and 5 reported, min(5, 7) = 5 are sent. With 13 down
            // and 10 reported, 3 wait until a forced call.
            int maxDown = Mathf.Min(5, down - _tp.Reported);
            if (maxDown <= 0 || (!force && maxDown < 5)) return;

            // Seconds are counted since the last report, not since the match start.
            int seconds = Mathf.RoundToInt(Time.unscaledTime - _tp.ReportedAt);
            // The session is captured so the answer updates this run even after _tp is cleared.
            // Reported moves forward before the answer, so the same targets are not sent twice,
            // and a failed answer does not roll it back.
            TpSession session = _tp;
            session.Reported += maxDown;
            session.ReportedAt = Time.unscaledTime;
            session.Waiting = true;
            GameServer.TrainingReport(_profile, maxDown, seconds, answer =>
            {
                session.Waiting = false;
                if (answer == null) return; // offline or unreachable: nothing to adopt
                _profile.Credits += answer.credits;
                _profile.CreditsEarned += answer.credits;
                // A null piece list counts as empty. Each piece is added once, and the notice
                // keeps the name of the last one.
                foreach (string key in answer.pieces ?? new List<string>())
                {
                    if (!_profile.OwnedCosmetics.Contains(key)) _profile.OwnedCosmetics.Add(key);
                    session.Notice = GameText.Get("tp.piece_won", CrashPieceName(key));
                    session.NoticeAt = Time.unscaledTime;
                    GameAudio.Play("charm_rinkel", EmblemFirstAt);
                }
                // The feat is added only while the profile has none, so finishing the collection
                // again adds nothing.
                if (answer.hero && Medals.FeatCount(_profile, "crash_test_hero") == 0)
                {
                    Medals.AddFeat(_profile, "crash_test_hero");
                    session.Notice = GameText.Get("tp.collection_done");
                    session.NoticeAt = Time.unscaledTime;
                }
                session.Counter = answer.counter;
                session.DailyCap = answer.dailyCap;
                session.CreditsCap = answer.creditsCap;
                // The profile is saved after the answer's credits, pieces and caps have been
                // adopted.
                ProfileStore.Save(_profile);
            });
        }

        /// <summary>"vlag/crash_text" etc. → the catalog's display name.</summary>
        private static string CrashPieceName(string key)
        {
            // The key is split at its first slash. Example: "vlag/x" maps to "brul.flag.x", and an
            // unknown section such as "hat/x" maps to "chibi.item.hat.x".
            int slash = key.IndexOf('/');
            string section = key.Substring(0, slash), id = key.Substring(slash + 1);
            return section switch
            {
                "vlag" => GameText.Get("brul.flag." + id),
                "sticker" => GameText.Get("brul.sticker." + id),
                "div" => GameText.Get("div." + id),
                "paint" => GameText.Get("paint." + id),
                _ => GameText.Get("chibi.item." + section + "." + id),
            };
        }
    }
}
