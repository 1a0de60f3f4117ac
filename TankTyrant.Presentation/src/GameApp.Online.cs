/*
 * Connects the game to the online hub and runs online and spectated matches. InitOnline turns hub
 * events into changes to the match controller and to UI state fields. StartOnline is the one path
 * into an online or watched match: it parses the settings JSON, checks the version and the
 * player's seat, replays any resume log into a LockstepLink, builds a MatchController and switches
 * to the Playing screen. Very large mayhem matches are built on a worker thread first, and
 * MegaBuilt then calls StartOnline again with the built match and its link. UpdateOnline expires
 * the watch and reconnect timers and republishes the party slot. The rest draws and handles the
 * matchmaking queue modal, the reconnect banner and the store-specific parent help links.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using UnityEngine;
using TankTyrant.Meta;
using TankTyrant.Pad;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class GameApp : MonoBehaviour
    {
        /// <summary>
        /// Subscribes every handler with +=, so calling it twice would run each handler twice.
        /// Where an event has several handlers (MatchStarted has three, Error has three), they run
        /// in subscription order. So StartOnline runs before _partyReady is cleared and before the
        /// loading message is dropped.
        /// </summary>
        private void InitOnline()
        {
            OnlineHub.Start(_profile);
            // The id is stored and also passed as matchId, which StartOnline uses to request a
            // match ticket on a fresh start.
            OnlineHub.MatchStarted += (id, json) => { _onlineMatchId = id; StartOnline(json, null, id); };
            // -1 in _watchEndedAt means no watch is ending. The spectator delay is set only if
            // StartOnline actually created a controller, because StartOnline can return early
            // without one.
            OnlineHub.WatchStarted += (id, json) => { _watchEndedAt = -1; _joinPopup = false; StartOnline(json, null, id, true); if (_controller != null) _controller.SpectatorDelay = OnlineHub.WatchDelay; };
            // This only stamps the time; UpdateOnline stops watching 15 unscaled seconds later.
            OnlineHub.WatchEnded += () => _watchEndedAt = Time.unscaledTime;
            // Builds PvP settings with m.host as the host id and sends them back as the lobby's
            // start JSON.
            OnlineHub.StreamerFound += m => { var s = OnlineMatch.BuildPvp(m.host, m.teamSize, m.roster, Skills, BotShares); OnlineHub.StartLobbyMatch(m.lobby, JsonUtility.ToJson(s)); };
            OnlineHub.MatchResume += m =>
            {
                // A resume for the match the profile marked as left, with no match running, is
                // answered by leaving instead of rejoining. Otherwise m.log is passed, which makes
                // StartOnline treat the start as a resume.
                if (!string.IsNullOrEmpty(m.match) && m.match == _profile.LeftMatch && _controller == null) { OnlineHub.LeaveMatch(); return; }
                _onlineMatchId = m.match;
                StartOnline(m.settings, m.log);
            };
            OnlineHub.MatchNone += () =>
            {
                // MatchNone matters only while a reconnect is pending. It ends the reconnect state
                // and shows the match-gone banner for 8 seconds through _matchGoneUntil, which
                // DrawReconnecting reads.
                if (_reconnectingSince < 0) return;
                _reconnectingSince = -1;
                _matchGoneUntil = Time.unscaledTime + 8;
            };
            // Net resolves to the mega link while a big match is building, so inputs that arrive
            // mid-build are still recorded. With neither a link nor a controller, the message is
            // dropped.
            OnlineHub.MatchInput += m => Net?.Received(m);
            // Dropped player ids feed TeammateDropped. StartOnline clears them only on a fresh
            // start, so a resume keeps them.
            OnlineHub.MatchDrop += m => { Net?.Dropped(m); if (!string.IsNullOrEmpty(m.playerId)) _droppedThisMatch.Add(m.playerId); };
            OnlineHub.MatchBack += player => Net?.RequestHandBack(player);
            OnlineHub.MatchEmote += (player, e) =>
            {
                if (_controller != null && Net != null)
                {
                    // Emote code 9 shows a sign; every other code is shown as an emote. Both need
                    // the link to map a player id to a tank.
                    if (e == 9) _controller.ShowSign(Net.TankOf(player));
                    else _controller.ShowEmote(Net.TankOf(player), e);
                }
            };
            OnlineHub.Lost += OnHubLost;
            OnlineHub.Nudged += () => GameAudio.Play("knock", 0.9f);
            OnlineHub.MatchStarted += (id, json) => _partyReady = false;
            OnlineHub.QueueFound += m =>
            {
                var s = OnlineMatch.BuildPvp(_profile.ServerPlayerId, m.teamSize, m.roster, Skills, BotShares);
                OnlineHub.StartLobbyMatch(m.lobby, JsonUtility.ToJson(s));
            };
            // Picks the text key prefix from the error code. For example "mayhem_full" becomes
            // "mayhem.error.mayhem_full", and any other code goes under "party.error.".
            OnlineHub.Error += e => _onlineError = GameText.Get(
                (e != null && e.StartsWith("mayhem_") ? "mayhem.error." : "party.error.") + e);
            // Mayhem errors are also kept in their own field.
            OnlineHub.Error += e => { if (e != null && e.StartsWith("mayhem_")) _mayhemError = GameText.Get("mayhem.error." + e); };
            OnlineHub.Error += e =>
            {
                string key = "streamer.error." + e;
                // The streamer message is set only when a streamer text exists for the code. A
                // lookup that returns the key itself is treated as no entry.
                if (GameText.Get(key) != key) { _streamerMessage = GameText.Get(key); _joinMessage = GameText.Get(key); }
            };
            // The loading text is cleared only if it is still showing, so any other streamer
            // message stays.
            OnlineHub.MatchStarted += (id, json) => { if (_streamerMessage == GameText.Get("social.loading")) _streamerMessage = null; };
            OnlineHub.WatchStarted += (id, json) => { if (_streamerMessage == GameText.Get("social.loading")) _streamerMessage = null; };
            // The text key depends on whether the draw reason is "smaller"; team size and waiting
            // count are passed as format arguments.
            OnlineHub.StreamerDrawn += m => { _streamerMessage = GameText.Get(m.reason == "smaller" ? "streamer.set.drawn_smaller" : "streamer.set.drawn", m.teamSize, m.waiting); _drawnOnce = true; _lobbyPlayersAt = -10; };
        }
        /// <summary>
        /// Yields the pending mega link while a build runs, otherwise the controller's link, or
        /// null when neither exists.
        /// </summary>
        LockstepLink Net => _megaLink ?? _controller?.Net;
        /// <summary>
        /// Polls the build task once per frame. If _megaLink no longer holds this link, a later
        /// StartOnline has replaced or cleared it, so the result is thrown away. A faulted build is
        /// logged and the match is built on the main thread instead. The link is passed back so
        /// StartOnline skips the log replay already done into it.
        /// </summary>
        IEnumerator MegaBuilt(System.Threading.Tasks.Task<TankTyrant.Sim.Match.Match> build,
            string settingsJson, string[] log, string matchId, bool spectate, LockstepLink link)
        {
            while (!build.IsCompleted) yield return null;
            if (_megaLink != link) yield break;                // cancelled while building
            TankTyrant.Sim.Match.Match prebuilt = null;
            // Reading Result on a faulted or cancelled task would throw, so the status is checked
            // first.
            if (build.Status == System.Threading.Tasks.TaskStatus.RanToCompletion) prebuilt = build.Result;
            else Debug.LogException(build.Exception);
            var settings = JsonUtility.FromJson<OnlineMatch.Settings>(settingsJson);
            StartOnline(settingsJson, log, matchId, spectate, prebuilt
                ?? new TankTyrant.Sim.Match.Match(OnlineMatch.ToMatchSettings(settings, _profile.ServerPlayerId)), link);
        }

        /// <summary>
        /// All timers use unscaled time, so time scale and pause do not stretch them.
        /// </summary>
        private void UpdateOnline()
        {
            // Watching stops 15 seconds after the hub reports the watch ended.
            if (_watchEndedAt >= 0 && Time.unscaledTime - _watchEndedAt > 15) { _watchEndedAt = -1; StopWatching(); }
            // A reconnect that has not resolved within 90 seconds is abandoned, which hides the
            // banner.
            if (_reconnectingSince >= 0 && Time.unscaledTime - _reconnectingSince > 90) _reconnectingSince = -1;
            if (!OnlineHub.InParty) _partyReady = false;
            // The slot is published at most once every 2 seconds, and only while in a party.
            if (!OnlineHub.InParty || Time.unscaledTime < _slotCheck) return;
            _slotCheck = Time.unscaledTime + 2;
            var slot = OnlineMatch.MySlot(_profile);
            // Busy while on the Playing screen, or while a controller exists with no online
            // settings (an offline match).
            slot.busy = _screen == Screen.Playing || (_controller != null && _online == null);
            slot.ready = _partyReady;
            string json = JsonUtility.ToJson(slot);
            var me = OnlineHub.Party.members.FirstOrDefault(m => m.playerId == _profile.ServerPlayerId);
            // Resends when the slot changed, or when the party's copy is missing or differs from
            // ours, so a lost update is repeated at the next check.
            if (json != _lastSlot || me == null || me.slot != json) { _lastSlot = json; OnlineHub.SetSlot(json); }
        }
        private void StartPartyMatch(OnlineMatch.Setup setup)
        {
            // Builds the full match settings from the party and setup, and sends them as the start
            // request.
            OnlineHub.StartMatch(JsonUtility.ToJson(OnlineMatch.Build(OnlineHub.Party, setup, Skills, BotShares)));
        }
        private void StartOnline(string settingsJson, string[] log, string matchId = null,
            bool spectate = false, TankTyrant.Sim.Match.Match prebuilt = null, LockstepLink builtLink = null)
        {
            // A call without a built link is a new request. Clearing _megaLink makes any pending
            // MegaBuilt coroutine see a mismatch and quit.
            if (builtLink == null) _megaLink = null;                       // a fresh start cancels a stale build
            OnlineMatch.Settings settings;
            // Unparsable settings and settings with no players are ignored silently.
            try { settings = JsonUtility.FromJson<OnlineMatch.Settings>(settingsJson); }
            catch (Exception) { return; }
            if (settings == null || settings.players == null || settings.players.Count == 0) return;
            // On a version mismatch only the part before '+' is shown; for example "1.4+abc" shows
            // as "1.4".
            if (settings.version != GameVersion.Full)
            {
                _onlineError = GameText.Get("party.error.version", settings.version.Split('+')[0]);
                OnlineHub.LeaveMatch();
                return;
            }
            string me = _profile.ServerPlayerId;
            int my = settings.players.FindIndex(p => p.owner == me);
            // A non-spectator with no seat in the plan does not start anything.
            if (my < 0 && !spectate) return;                    // we're just the seat plan for this one
            if (spectate) my = -1;                              // spectators hold no seat and fire no input
            // Mega builds run on a worker thread; the link must arrive
            // before the match so inputs that land behind the build still
            // reach it.
            if (prebuilt == null && settings.mega
                && TankTyrant.Sim.Match.MayhemRules.MegaHeight(settings.players.Count) > 3070)
            {
                // The link is created and fed the log before the build, then stored in _megaLink
                // so live input reaches it through Net. The match settings are computed on the
                // main thread, and only the Match constructor runs on the worker.
                var link = new LockstepLink(me, settings);
                if (log != null) foreach (string line in log)
                    { var d = OnlineHub.Parse(line); if (d?.t == "match.input") link.Received(d); else if (d?.t == "match.drop") link.Dropped(d); }
                _megaLink = link;
                var megaSettings = OnlineMatch.ToMatchSettings(settings, me);
                StartCoroutine(MegaBuilt(System.Threading.Tasks.Task.Run(() => new TankTyrant.Sim.Match.Match(megaSettings)),
                    settingsJson, log, matchId, spectate, link));
                return;
            }
            // A supplied log marks a resume.
            bool resumed = log != null;
            if (_controller != null)
            {
                // Replacing our own live online match on a fresh start saves its feats and leaves
                // it on the hub. A match running in the background is finished immediately.
                if (_controller.Online && !resumed && !_controller.Spectating) { SaveFeats(_controller); OnlineHub.LeaveMatch(); }
                else if (_controller.InBackground) _controller.FinishNow();
                if (_controller != null) Destroy(_controller.gameObject);
                _controller = null;
            }
            _streamerMatch = !spectate && InStreamerLobby;
            // A built link already has the log replayed, so replay happens only into a fresh link.
            var link2 = builtLink ?? new LockstepLink(me, settings);
            if (log != null && builtLink == null) foreach (string line in log)
            {
                var m = OnlineHub.Parse(line);
                if (m == null) continue;
                if (m.t == "match.input") link2.Received(m);
                else if (m.t == "match.drop") link2.Dropped(m);
            }
            _online = settings;
            // Dropped ids and the clan intro belong to fresh starts only.
            if (log == null) _droppedThisMatch.Clear();
            if (log == null && !spectate && OnlineHub.CurrentClans != null) StartClanIntro();
            _reconnectingSince = -1;
            _battlePopup = false;
            _inGameSettings = false;
            // A prebuilt match reuses its own settings so the controller agrees with what was
            // built.
            var matchSettings = prebuilt != null ? prebuilt.Settings : OnlineMatch.ToMatchSettings(settings, me);
            var go = new GameObject("Match");
            _controller = go.AddComponent<MatchController>();
            _controller.Prebuilt = prebuilt;
            // Spectators route both finish and leave to StopWatching; players go to OnFinished and
            // LeaveEarly.
            _controller.Finished = spectate ? (_, _) => StopWatching() : (Action<TankTyrant.Sim.Match.Match, int>)OnFinished;
            _controller.LeaveRequested = spectate ? StopWatching : (Action)LeaveEarly;
            ProfileStore.Save(_profile);
            var infos = settings.players.Select(p =>
            {
                // Owned seats, seats with a zero pilot seed, and seats without pilot data keep the
                // networked pilot, or a name-only pilot when it is null. Only unowned seeded seats
                // with pilot data become bots.
                if (!string.IsNullOrEmpty(p.owner) || p.pilotSeed == 0 || p.pilot == null) return p.pilot == null
                    ? new PilotInfo { Name = p.name } : p.pilot.ToPilot();
                var bot = BotPilot(p, settings.difficulty);
                return bot;
            }).ToList();
            if (my >= 0)
            {
                // The local seat always shows the local profile; incognito hides the name and clan
                // tag.
                infos[my] = PilotInfo.Of(_profile);
                if (settings.players[my].incognito)
                {
                    infos[my].Name = GameText.Get("hud.you");
                    infos[my].ClanTag = "";
                    infos[my].Incognito = true;
                }
            }
            _controller.Pilots = infos;
            _controller.Avatars = infos.Select(p => p.Look).ToList();
            _controller.LocalMatchesPlayed = _profile.MatchesPlayed;
            _controller.FeatsOwned = new HashSet<string>(_profile.Feats.ConvertAll(f => f.Id));
            _controller.LocalMedals = _profile.ActiveMedals.Select(id =>
                (id, Medals.Tier(_profile, Medals.Get(id)))).ToList();
            // A ticket is requested only on a fresh, non-spectating start.
            if (log == null && !spectate) RequestMatchTicket(matchId);
            _controller.StreamerMatch = _streamerMatch;
            // _megaLink is cleared first so Net then resolves to the controller's link. If the
            // start throws, the controller is torn down, the hub match is left and the Hub screen
            // is shown with an error.
            try { _megaLink = null; _controller.BeginOnline(matchSettings, my, link2); }
            catch (Exception e)
            {
                Debug.LogException(e);
                Destroy(_controller.gameObject);
                _controller = null;
                OnlineHub.LeaveMatch();
                _onlineError = GameText.Get("party.error.start_failed");
                SetScreen(Screen.Hub);
                return;
            }
            // A resumed match the player had left runs in the background without taking the
            // screen, and _leftOnlineMatch stays set.
            if (log != null && _leftOnlineMatch) { _controller.RunInBackground(); return; }
            _leftOnlineMatch = false;
            SetScreen(Screen.Playing);
        }
        /// <summary>
        /// Callers reach this only when p.pilot is non-null. Rank and gear score are floored at 1,
        /// and the bot counts as human when an almost value is present or the pilot is flagged
        /// human.
        /// </summary>
        private static PilotInfo BotPilot(OnlineMatch.NetPlayer p, int difficulty)
        {
            var info = PilotInfo.Bot(p.pilotSeed, p.botTarget, Mathf.Max(1, p.pilot.tankRank), difficulty);
            info.Name = p.name;
            info.GearScore = Mathf.Max(1, p.pilot.gearScore);
            info.Human = !string.IsNullOrEmpty(p.almost) || p.pilot.human;
            return info;
        }
        /// <summary>
        /// Acts only on a spectating controller. It resets blocked input and looping audio so the
        /// hub starts clean.
        /// </summary>
        private void StopWatching()
        {
            if (_controller == null || !_controller.Spectating) return;
            OnlineHub.LeaveMatch();
            Destroy(_controller.gameObject);
            _controller = null;
            _online = null;
            _inGameSettings = false;
            MatchController.InputBlocked = false;
            GameAudio.StopLoops();
            SetScreen(Screen.Hub);
        }
        /// <summary>
        /// Acts only during a running online match. It shows the reconnect banner unless the player
        /// had left the match or the session was replaced.
        /// </summary>
        private void OnHubLost()
        {
            if (_controller == null || !_controller.Online || _online == null) return;
            Destroy(_controller.gameObject);
            _controller = null;
            _online = null;
            _inGameSettings = false;
            MatchController.InputBlocked = false;
            if (!_leftOnlineMatch && !SessionNotice.Replaced) _reconnectingSince = Time.unscaledTime;
            SetScreen(Screen.Hub);
        }
        private void OnlineFinished()
        {
            _leftOnlineMatch = false;
            if (_online == null) return;
            // Flush runs before LeaveMatch.
            _controller?.Net?.Flush();
            OnlineHub.LeaveMatch();
            _online = null;
        }
        /// <summary>
        /// True when a human-owned teammate on that team, other than this player, dropped during
        /// this match.
        /// </summary>
        bool TeammateDropped(int team) => _online?.players != null &&
            _online.players.Any(p => !string.IsNullOrEmpty(p.owner) && p.team == team
                && _droppedThisMatch.Contains(p.owner) && p.owner != _profile.ServerPlayerId);

        // Why a clan battle can't start, or null when it can. The group must
        // be 3 or 4 strong, and at a party only the leader decides.
        string ClanBattleBlocked(int partySize)
        {
            // Checks run in order: clan membership, then group size 3 to 4, then leadership. The
            // first failing check gives the message.
            if (string.IsNullOrEmpty(_profile.Clan)) return GameText.Get("clan.battle.need_clan");
            if (partySize < 3 || partySize > 4) return GameText.Get("clan.battle.need_size");
            if (OnlineHub.InParty && !OnlineHub.IsLeader(_profile)) return GameText.Get("queue.leader_cancels");
            return null;
        }
        private void FindPvpMatch()
        {
            _onlineError = null;
            // Checks run in order, and each failure sets _onlineError and stops.
            if (MayhemConflict(FindPvpMatch)) return;
            if (Onboarding.IsLocked(_profile, "pvp"))
            { _onlineError = OnboardingUi.LockedText(_profile, "pvp"); return; }
            if (!OnlineHub.Connected) { _onlineError = GameText.Get("battle.server_needed"); return; }
            // Without a party the size is 1: 1 queues solo, 2 to 5 queue as a party, and anything
            // larger is refused.
            int partySize = OnlineHub.InParty ? OnlineHub.Party.members.Count : 1;
            if (partySize < 2)
            {
                if (_rankedQueue && !RankedSeason.Open(_profile))
                { _onlineError = GameText.Get("ranked.locked", 50); return; }
                _lastQueueRanked = _rankedQueue;
                // A ranked solo queues the chosen class: one tank, no perks,
                // no equipped levels.
                var slot = OnlineMatch.MySlot(_profile);
                if (_rankedQueue)
                {
                    // The index is clamped; for example class 7 with 4 classes gives index 3.
                    slot.tankId = RankedSeason.Classes[Mathf.Clamp(_rankedClass, 0, RankedSeason.Classes.Length - 1)];
                    slot.tankLevel = 1;
                    slot.stats = RankedSeason.StatsArray(slot.tankId);
                    slot.uniqueEffects = 0;
                }
                OnlineHub.JoinQueue(_soloTeamSize, JsonUtility.ToJson(slot), _rankedQueue);
            }
            else if (partySize <= 5)
            {
                // Party queues are never ranked.
                _lastQueueRanked = false;
                // A party that may hold a clan battle asks for one.
                OnlineHub.JoinQueue(partySize, JsonUtility.ToJson(OnlineMatch.MySlot(_profile)),
                    false,
                    _clanBattleQueue && ClanBattleBlocked(partySize) == null);
            }
            else { _onlineError = GameText.Get("queue.party_too_big", 5); }
        }
        /// <summary>
        /// Also guarantees OnlineHub.Queue is non-null for the click and draw code below.
        /// </summary>
        private bool QueueShown => OnlineHub.Queue != null && _screen != Screen.Playing
            && _screen != Screen.Splash && _screen != Screen.CreateCharacter
            && _screen != Screen.MainMenu;

        // The searching-for-a-match window, geometry shared by draw and hit
        static Rect QueueBox(float w, float h) => new(w / 2 - 300, h / 2 - 130, 600, 260);
        /// <summary>
        /// For a 1920x1080 screen the box is (660,410,600,260), so the cancel button is
        /// (850,606,220,46).
        /// </summary>
        static Rect QueueCancelButton(Rect box) => new(box.center.x - 110, box.yMax - 64, 220, 46);
        // The two buttons a clan battle offers when a member doesn't validate:
        // stay on and fill the gaps, or queue as the party that arrived.
        static Rect ClanKeepButton(Rect box) => new(box.center.x - 250, box.yMax - 64, 240, 46);
        /// <summary>
        /// The keep and party buttons sit on the cancel row, 240 wide with a 20-pixel gap around
        /// the centre.
        /// </summary>
        static Rect ClanPartyButton(Rect box) => new(box.center.x + 10, box.yMax - 64, 240, 46);

        // Only the search leader answers the ask.
        // Solo counts: a lone searcher is the leader of their own search.
        static bool ClanAsking(bool leader) => leader && OnlineHub.ClanWaitAsked
            && OnlineHub.Queue != null && OnlineHub.Queue.ClanBattle && !OnlineHub.Queue.Found;

        /// <summary>
        /// The modal consumes every mouse and scroll event while shown. A clan choice is made only
        /// on MouseDown.
        /// </summary>
        private void HandleQueueClick(float w, float h)
        {
            var e = Event.current;
            if (!QueueShown || (e.type != EventType.MouseDown && e.type != EventType.MouseUp
                && e.type != EventType.ScrollWheel)) return;
            bool leader = !OnlineHub.InParty || OnlineHub.IsLeader(_profile);
            if (e.type == EventType.MouseDown && ClanAsking(leader))
            {
                var box = QueueBox(w, h);
                if (ClanKeepButton(box).Contains(e.mousePosition)) OnlineHub.ClanChoice(keep: true);
                else if (ClanPartyButton(box).Contains(e.mousePosition)) OnlineHub.ClanChoice(keep: false);
                // The click sound plays on any MouseDown while asking, even outside both buttons.
                GameAudio.Play("klik", 0.5f);
                e.Use();              // never let a tap through to the battle list behind
                return;
            }
            // Only the leader can cancel, and only before a match is found.
            if (e.type == EventType.MouseDown && !OnlineHub.Queue.Found && leader)
            {
                if (QueueCancelButton(QueueBox(w, h)).Contains(e.mousePosition))
                { OnlineHub.LeaveQueue(); GameAudio.Play("klik", 0.5f); }
            }
            e.Use();                  // a modal keeps clicks away from what's behind it
        }
        /// <summary>
        /// Draws only on Repaint; clicks on the same rects are handled by HandleQueueClick.
        /// </summary>
        private void DrawQueue(float w, float h)
        {
            if (!QueueShown || Event.current.type != EventType.Repaint) return;
            var q = OnlineHub.Queue;
            NeonGui.Fill(new Rect(0, 0, w, h), new Color(0.03f, 0.02f, 0.05f, 0.6f));
            var box = QueueBox(w, h);
            UiKit.Draw(box, "panel");
            // Elapsed time is floored at 0; for example 125 seconds shows as "2:05".
            int secs = Mathf.Max(0, (int)(Time.unscaledTime - q.Since));
            UiKit.Text(new Rect(box.x, box.y + 18, box.width, 36),
                GameText.Get(q.Found ? "queue.found" : q.ClanBattle ? "clan.battle.searching" : "queue.title"),
                30, TextAnchor.MiddleCenter, UiKit.Gold, 2);
            UiKit.Text(new Rect(box.x, box.y + 60, box.width, 44),
                $"{q.TeamSize}v{q.TeamSize}   {secs / 60}:{secs % 60:00}",
                38, TextAnchor.MiddleCenter, Color.white, 2);
            // Eight dots turn at 0.6 turns per second on an 18-pixel radius. Alpha rises from 0.25
            // up to 0.906 for the last dot.
            for (int d = 0; d < 8; d++)
            {
                float ang = (d / 8f + Time.unscaledTime * 0.6f) * Mathf.PI * 2;
                var p = new Vector2(box.x + 60 + Mathf.Cos(ang) * 18, box.y + 82 + Mathf.Sin(ang) * 18);
                NeonGui.Fill(new Rect(p.x - 3, p.y - 3, 6, 6),
                    new Color(1, 0.69f, 0.36f, 0.25f + 0.75f * d / 8));
            }
            bool solo = !OnlineHub.InParty || OnlineHub.Party.members.Count < 2;
            // Priority is: found, then clan search, then the countdown to bots, then bots now.
            // With BotsAfter 30 and 12 seconds elapsed, the countdown shows 18.
            string line = q.Found ? GameText.Get("queue.found_hint")
                : q.ClanBattle ? GameText.Get(OnlineHub.ClanWaitAsked ? "clan.battle.wait" : "clan.battle.looking")
                : secs < q.BotsAfter ? GameText.Get(solo ? "queue.looking_solo" : "queue.looking", q.TeamSize, q.BotsAfter - secs)
                : GameText.Get(solo ? "queue.bots_now_solo" : "queue.bots_now");
            var lineStyle = new GUIStyle(UiKit.TextStyle(17, TextAnchor.MiddleCenter, UiKit.Body)) { wordWrap = true, clipping = TextClipping.Overflow };
            var q0 = GUI.color; GUI.color = UiKit.Muted;
            TextFit.Label(new Rect(box.x + NameInset, box.y + 108, box.width - 60, 64), line, lineStyle);
            GUI.color = q0;
            bool leader = !OnlineHub.InParty || OnlineHub.IsLeader(_profile);
            using var layer = UiNav.Layer();
            if (ClanAsking(leader))
            {
                if (UiKit.Button(ClanKeepButton(box), GameText.Get("clan.battle.keep")))
                    OnlineHub.ClanChoice(keep: true);
                if (UiKit.Button(ClanPartyButton(box), GameText.Get("clan.battle.as_party"), UiKit.Kind.Plate))
                    OnlineHub.ClanChoice(keep: false);
            }
            else if (!q.Found && leader)
            {
                if (UiKit.Button(QueueCancelButton(QueueBox(w, h)), GameText.Get("queue.cancel"), UiKit.Kind.Plate, null, 18))
                    OnlineHub.LeaveQueue();
            }
            // Non-leaders see a note in the cancel button's place.
            if (!q.Found && !leader)
                UiKit.Text(QueueCancelButton(QueueBox(w, h)), GameText.Get("queue.leader_cancels"), 14,
                    TextAnchor.MiddleCenter, UiKit.Muted, 0, UiKit.Body);
        }
        private void DrawReconnecting(float w)
        {
            if (Event.current.type != EventType.Repaint) return;
            // The match-gone banner shows only when no reconnect is pending.
            if (_reconnectingSince < 0 && Time.unscaledTime < _matchGoneUntil)
            {
                var gone = new Rect(w / 2 - HintW / 2, 70, HintW, 50);
                UiKit.Draw(gone, "panel");
                UiKit.Text(gone, GameText.Get("party.match_gone"), 17, TextAnchor.MiddleCenter, UiKit.Gold);
                return;
            }
            if (_reconnectingSince < 0) return;
            var rect = new Rect(w / 2 - HintW / 2, 70, HintW, 50);
            UiKit.Draw(rect, "panel");
            // Cycles 1 to 3 dots twice a second; at 1.2 seconds (int)2.4 % 3 gives 2, plus 1 makes
            // 3 dots.
            string dots = new string('.', 1 + (int)(Time.unscaledTime * 2) % 3);
            UiKit.Text(rect, GameText.Get("party.reconnecting") + dots, 18, TextAnchor.MiddleCenter, UiKit.Gold);
        }
        /// <summary>
        /// A stored override wins. Otherwise the store key follows the platform: iPhone, Android,
        /// or the desktop default.
        /// </summary>
        string ParentStore => _parentStoreShot ?? (Application.platform == RuntimePlatform.IPhonePlayer ? "apple"
            : Application.platform == RuntimePlatform.Android ? "google" : "steam");
        /// <summary>
        /// Maps a store key to pairs of text key and help address. Any unknown key falls to the
        /// single default entry.
        /// </summary>
        static (string, string)[] ParentLinks(string store) => store switch
        {
            "apple" => new[] { ("parent.link_ask_to_buy", "https://support.apple.com/105055"),
                ("parent.link_screen_time", "https://support.apple.com/108806") },
            "google" => new[] { ("parent.link_family_link", "https://families.google/familylink/"),
                ("parent.link_play_approvals", "https://support.google.com/googleplay/answer/7039872") },
            _ => new[] { ("parent.link_steam", "https://store.steampowered.com/promotion/familysharing") }
        };
    }
}
