using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

namespace TankTyrant.Presentation.Game {

    /// <summary>
    /// The whole game in a window: intro splash, title and menu, the garage,
    /// the matches and the result screen, drawn with plain <see cref="OnGUI"/>.
    /// </summary>
    public sealed partial class GameApp : MonoBehaviour {
        bool _autoEligible;
        bool _autoWasPvp;
        float _autoRun;
        int _autoStreak;
        string _autoStoppedBy;
        string _upgradeHeldKey;
        string _upgradeDoneAt;
        bool _autoHooked;
        int _resultSerial;
        internal const bool AutoOnline = false;
        internal const bool SimCheck = false;
        List<OnlineHub.ClanSide> _clanIntro;
        const float ClanIntroTime = 2.5f;
        bool _cloudHooked;
        string _linkShown;
        string _linkTyped;
        string _linkMessage;
        string _devicesMessage;
        bool _linkBusy;
        bool _linkConfirm;
        bool _devicesBusy;
        bool _devicesPopup;
        float _linkUntil;
        bool _feedbackPopup;
        bool _feedbackSending;
        string _feedbackStatus;
        bool _feedbackSent;
        const int FeedbackMin = 5;
        const int FeedbackMax = 1000;
        const string OutsideKey = "hub.outside";
        static bool? _outside;
        internal static string TessSays;
        bool _idleWarned;
        string _idleNotice;
        static Dictionary<string, string> _kidIcons;
        const float KidLineGap = 8f;
        bool _inBackground;
        DateTime _pausedAt;
        const int LocalMinPlayers = 2;
        const int LocalMaxPlayers = 6;
        const int LocalMaxBots = 4;
        bool _localCoop;
        int _localBots;
        List<TankTyrant.Meta.ScoreLine> _localResult;
        string _localWinner;
        List<MayhemLine> _mayhemResult;
        int _mayhemPlayers;
        string _mayhemError;
        bool _mayhemOnline;
        string _mayhemRewardLine;
        bool _mayhemRankingOpen;
        Vector2 _mayhemRankingScroll;
        Action _mayhemAsk;
        bool _mayhemBypass;
        const string MiniTipsSeen = "mini_tips";
        int _miniStep;
        int _miniSub;
        int _miniTurns;
        TankTyrant.Sim.Match.Match _miniMatch;
        const int NoobSpecFromLevel = 15;
        static GUIStyle _tileLabel;
        bool _noobUpgradeAsk;
        bool _noobBigLayout;
        bool _noobClassPicker;
        bool _noobPlayers;
        bool _noobBots;
        bool _noobLocal;
        static bool _kidBotsChosen;
        int _dayTwoTier;
        bool _dayTwoChecked;
        bool _firstMatchNow;
        string _visitKey;
        float _visitAt;
        bool _visitPopupDone;
        bool _hintMoved;
        bool _hintDragging;
        Vector2 _hintGrab;
        bool _casualAsk;
        const float HintTextX = 122f;
        const float HintW = 660f;
        bool _tourGiftAsked;
        bool _tourGiftPaid;
        OnlineMatch.Settings _online;
        string _onlineError;
        float _slotCheck;
        string _lastSlot;
        bool _partyReady;
        LockstepLink _megaLink;
        bool _streamerMatch;
        bool _leftOnlineMatch;
        bool _rankedQueue;
        bool _lastQueueRanked;
        int _rankedClass;
        bool _clanBattleQueue;
        List<GameServer.HistoryRow> _parentHistory;
        bool _parentHistoryAsked;
        bool _parentPrefsCleared;
        bool _parentFake;
        bool _parentScrollToTitle;
        string _parentStoreShot;
        float _parentTitleOffset;
        bool _replaysPopup;
        string _replayMessage;
        Vector2 _replaysScroll;
        MatchController _replayController;
        Screen _replayBack;
        List<(string path, ReplayFile file)> _savedReplays;
        string _sharedCode;
        string _sharedTitle;
        string _reportReplay;
        string _reportMatchId;
        TankTyrant.Meta.ScoreLine _reportFor;
        string _reportReason;
        string _reportStatus;
        bool _reportSending;
        const long LocalResumeSeconds = 86400L;
        const long OnlineResumeSeconds = 1800L;
        MatchController _tgController;
        LocalMatchRequest _tgRequest;
        GameServer.LocalTicketAnswer _tgTicket;
        SuspendedMatch _resumeOffer;
        bool _closedOnlineGone;
        bool _suspendWritten;
        GameServer.FriendList _friends;
        float _friendsFetchAt;
        bool _friendsHooked;
        int _friendsTab; // 0 friends · 1 requests · 2 add
        List<GameServer.FoundPlayer> _found;
        string _socialMessage;
        GameServer.Friend _chatWith; // friend when direct (Steam or account), else null
        Vector2 _chatScroll;
        Vector2 _friendsScroll;
        int _chatSeen = -1;     // what's already shown — backlog or a fresh message?
        string _confirmRemove;
        string _partySetupSent;
        float _setupResendAt;
        bool _wasLeader;
        const float NameInset = 30f;
        bool _showPlayerId;
        Vector2 _socialPhoneScroll;
        string _foundQuery;
        float _steamPresenceAt;
        (int, int)? _streakShown;
        bool _streakChecked;
        int _streakRating;
        static GUIStyle _stripTitle;
        Vector2 _streamerScroll;
        string _streamerMessage;
        bool _streamerBusy;
        bool _streamerFetched;
        const float LinkWaitSeconds = 300f;
        const float PollEvery = 4f;
        bool _polling;
        bool _showJoinCode;
        bool _lobbyPlayersBusy;
        int _drawSize;
        bool _drawnOnce;
        int _streamFormat;
        string _pickName;
        const float LobbyPollSeconds = 5f;
        TankTyrant.Meta.JoinRequest? _joinWanted;
        bool _streamersChecked;
        bool _streamersChecking;
        bool _joinPopup;
        string _joinMessage;
        bool _joinBusy;
        bool _clipboardCheckedOnHub;
        bool _wasAwayFromHub;
        TankTyrant.Meta.JoinRequest? _clipboardAsk;
        GameServer.StreamerLobbyInfo _lobby;
        float _lobbyPollAt;
        float _lobbySlotAt;
        float _lobbySlotSent;
        string _lobbySlot;
        string _lobbySlotCode;
        const bool ClipboardJoinOff = true;
        float _streamersCheckedAt;
        const string TpMap = "crashtest";
        bool _tpOwnTank;
        int _tpClass;
        int _tpTank;
        TpSession _tp;
        bool _tutorialJustDone;
        string _tutorialFind;
        BattleTutorial _tutorial;
        float _tutorialStepAt;
        bool _tutorialPending;
        int _victoryShown;
        const float EmblemFirstAt = 0.9f;
        const float EmblemEvery = 0.55f;
        const float VictoryHold = 1.6f;
        bool _warningWalletFetched;
        bool _webAsk;
        bool _webCodeShown;
        string _webShortCode;
        string _webShortFor;
        bool _webShortAsking;
        const string WebAsked = "web_ask_10";
        const string WebAskedAgain = "web_ask_15";
        const string WebHeart = "web_heart";
        const string WebBeta = "web_beta";
        const float MenuFadeIn = 0.6f;
        const float LogoIn = 1f;
        const float PresentsIn = 1.5f;
        const float PresentsFade = 0.7f;
        const float FadeOutAt = 3.6f;
        const float SplashEnd = 4.6f;
        const float TitleIn = 4.9f;
        const float TitleFade = 0.8f;
        const float TitleEnd = 6.9f;
        const float MenuIntro = 1.3f;
        bool _menuIntro;
        bool _introDone;
        Screen _screen;
        float _splashTime;
        int _mode;
        Vector2Int? _pendingResolution;
        FullScreenMode _pendingMode;
        MatchController _controller;
        TankTyrant.Meta.PlayerProfile _profile;
        MetaScreens _meta;
        long _lastCredits;
        TankTyrant.Meta.MatchRewards.Summary _lastRewards;
        float _screenTime;
        TankTyrant.Sim.Match.Match _lastMatch;
        int _lastLocalTank;
        int _historyIndex;
        bool _confirmReset;
        bool _deleteOpen;
        string _deleteTyped;
        string _deleteError;
        bool _devPasswordOpen;
        bool _devPasswordWrong;
        string _devPassword;
        string _donateError;
        public const string DiscordUrl = "https://discord.gg/example";
        public const string WebsiteUrl = "https://studio.example";
        int _shotsAvatarToggle;
        int _shotsLookKind;
        internal string ShotsBackdrop;
        string _shotsMap;
        static Texture2D _studioLogo;
        object _ticketWait;
        int _tgTeamSize;
        int _tgDifficulty;
        const int ArcadeExtraSeconds = 5;
        string _matchTicket;
        int _classXpGained;
        int _classXpBefore;
        string _classXpClass;
        float _classXpAt;
        bool _matchRandomMap;
        string _secondFind;
        int _countedBefore;
        int _noobGrown;
        long _arcadeWelcome;
        TankTyrant.Meta.MatchRecord _resultReady;
        string _onlineMatchId;
        bool _confirmDesert;
        string _friendToast;
        bool _friendToastHooked;
        string _toastLinesFor;
        string _toastLines;
        Vector2 _settingsScroll;
        float _settingsContentH;
        bool _parentTabAsked;
        int _settingsTab;
        (KeyBindings.Action, int)? _binding;
        TankTyrant.Pad.PadAction? _padBinding;
        Vector2 _padScroll;
        Vector2 _controlsScroll;
        static GUIStyle _controlsLabel;
        bool _resOpen;
        int _resFirst;
        Rect _resButton;
        const int ResVisible = 9;
        const float ResItemH = 32f;
        bool _inGameSettings;
        Vector2 _createScroll;
        bool _phoneSocial;
        Vector2 _hubPhoneScroll;
        bool _battlePopup;    // "to battle" sheet
        bool _lastWasOnline;
        bool _lastMatchesOpen;
        const int StreamMode = 3;
        bool _pvpMayhem;
        const float CardH = 100f;
        Vector2 _streamScroll;
        string _styleAsk;
        bool _findsPopup;
        GameServer.ClanBattleAnswer _clanBattle;
        float _clanBattleAt;
        bool _clanBattleWasOn;
        bool _promotedPopup;
        Vector2 _historyScroll;

        /// <summary>
        /// Keep stats on the termination result screen while auto-continue is
        /// shown; do not fade into another match behind the countdown.
        /// </summary>
        void PrepareAutoContinue(bool hadInput, bool pvp, bool firstMatch) {
            if (!_autoHooked) {
                _autoHooked = true;
                // The handler is hooked only once. Hooking it on every result would stack
                // duplicate handlers on a static event.
                OnlineHub.PartyStayed += name => _autoStoppedBy = name;
            }
            _autoRun = 0;
            // A stop from an earlier result must not carry over into this one.
            _autoStoppedBy = null;
            _autoWasPvp = pvp;
            // Online Training Grounds (solo mayhem) is not an endless match loop:
            // back to Hub after report. Online PvP / MEGA still auto-continues.
            var online = !_lastWasOnline || pvp;
            // Offline matches and online PvP can auto-continue. Online non-PvP results go back to
            // the hub instead. The final word belongs to AutoContinue.Allowed, which also weighs
            // the setting, the tutorial, the first match, input and the streak.
            _autoEligible = online && TankTyrant.Meta.AutoContinue.Allowed(GameSettings.AutoContinue,
                _tutorial != null, firstMatch, deserted: false, mayhem: false, hadInput, _autoStreak);
        }

        /// <summary>
        /// Only meaningful on the result screen. _autoEligible alone can stay true after leaving
        /// it.
        /// </summary>
        bool AutoContinueShown => _autoEligible && _screen == Screen.Result;

        void StopAutoContinue() {
            _autoEligible = false;
            // A deliberate stop breaks the streak that Allowed is given.
            _autoStreak = 0;
            // Stopping on purpose is the whole party stopping.
            if (OnlineHub.InParty && _autoWasPvp) OnlineHub.PartyStay();
        }

        /// <summary>Starts the next match of the same kind as the last one.</summary>
        void GoNextMatch() {
            _autoEligible = false;
            // The match kind is read before leaving the result, because GoNextMatch decides from
            // it.
            var pvp = _autoWasPvp;
            BackToMenu();
            if (pvp) {
                // The next PvP search uses the same ranked or unranked queue as the last one.
                _rankedQueue = _lastQueueRanked;
                FindPvpMatch();
            } else {
                StartTrainingGrounds();
            }
        }

        /// <summary>
        /// True while the upgrade card belongs on the current result: a result
        /// with nothing to buy arms it, and it then shows for the result it
        /// first appeared on until it is closed there. False when not due.
        /// </summary>
        bool UpgradeCardDue(TankTyrant.Meta.AutoContinue.Upgrade u) {
            if (u.Kind == TankTyrant.Meta.AutoContinue.Kind.None) {
                // A result with nothing to buy arms the card for the next offer. It does not
                // re-arm on the result the card is already showing, so an offer that goes away and
                // comes back on the same result does not reset anything.
                if (_upgradeShownOn != _resultSerial) _upgradeArmed = true;
                return false;
            }
            // Once closed on this result, the card stays hidden until _resultSerial changes.
            if (_upgradeClosedOn == _resultSerial) return false;
            // The first due frame after arming pins the card to the current result serial. Later
            // results do not show it again until something re-arms it.
            if (_upgradeArmed) {
                _upgradeArmed = false;
                _upgradeShownOn = _resultSerial;
            }
            return _upgradeShownOn == _resultSerial;
        }

        /// <summary>
        /// Where the card has been dragged to, carried as an offset from its
        /// usual place.
        /// </summary>
        Vector2 _upgradeOffset;
        bool _upgradeDragging;
        Vector2 _upgradeGrab;

        void DrawAutoContinueButtons(float w, float h, TankTyrant.Meta.MatchRecord record) {
            // Over a match report the datacards and the report's own close
            // button are the on-screen controls now; the standing button
            // cluster comes back with the report when it goes.
            var inReport = _replaysPopup
                || _reportFor != null
                || ((_findsPopup || _promotedPopup) && ResultTime > MatchReportView.DoneAt(record));
            // Counting waits for the report animation, an unfocused window, or a party stop.
            var counting = ResultTime > MatchReportView.DoneAt(record)
                && !inReport && Application.isFocused && _autoStoppedBy == null;

            // The one upgrade the gold already in the wallet buys, found fresh
            // each frame — owning progress in between counts, and the next one
            // steps in without closing.
            var tank = _profile.Current;
            var upgrade = TankTyrant.Meta.AutoContinue.Best(_profile, tank);
            // UpgradeCardDue changes the arming state, so it must run exactly once per frame.
            // Calling it twice in one frame would not re-arm, but skipping frames could leave the
            // card armed for a later result.
            var dueNow = UpgradeCardDue(upgrade);
            // An offer the player already set aside no longer holds the
            // countdown; a fresh one does until it is dealt with.
            var upgradeShown = dueNow && upgrade.Key != _upgradeHeldKey;
            // The card does not wait for the standing cluster to be up.
            // Over a match report there counting is off and the upgrade
            // needs the same chance to surface the report's dismissal
            // gives it, else a player who keys straight through the
            // report reads the screen blind.
            if (dueNow || Time.unscaledTime - _upgradedAt < PresentsIn) {
                DrawUpgradeCard(
                    new Rect(w / 2f - 330f, h - 82f - 80f, 660f, 68f),
                    upgrade, small: !upgradeShown);
            }
            // The countdown only advances while counting is allowed and no fresh upgrade offer is
            // up. Going back to a held or closed offer resumes from where it paused.
            if (counting && !upgradeShown) _autoRun += Time.unscaledDeltaTime;
            // Whole seconds left on the 15-second countdown, never below zero. With _autoRun at
            // 12.2 it is ceil(2.8) = 3.
            var secs = Mathf.Max(0, Mathf.CeilToInt(15f - _autoRun));
            // This ticks once each time the countdown crosses a whole second in its last three
            // seconds. It compares this frame's whole seconds with the value one frame earlier.
            // For example, if _autoRun moved from 11.99 to 12.01, the earlier value is ceil(3.01)
            // = 4 and the current one is 3, so it ticks once. It never ticks while counting is off
            // or the upgrade offer holds the countdown.
            if (counting && !upgradeShown && secs <= 3 && Mathf.CeilToInt(15f - _autoRun + Time.unscaledDeltaTime) > secs) {
                GameAudio.Play("klik", 0.35f); // per-second tick in the last three seconds
            }
            var buttons = new List<String>();
            if (_matchReplays.Count > 0 && !_profile.NoobMode) buttons.Add("replays");
            buttons.Add("next");
            buttons.Add("lobby");

            // Each button sits one slot to the right of the last, so an empty
            // slot would open a hole in the middle of the row rather than just
            // close up at its edge — skip it while there is nothing to show.
            var start = w / 2f - (buttons.Count * 240f + (buttons.Count - 1) * 16f) / 2f;
            // Slots step 256 px, which is a 240 px button plus a 16 px gap. With three buttons the
            // row is 752 px wide and starts at w/2 - 376.
            Rect Slot(string id) => new Rect(start + buttons.IndexOf(id) * 256f, h - 82f, 240f, 44f);
            if (buttons.Contains("replays") && NavGui.Button(Slot("replays"), GameText.Get("replay.button", _matchReplays.Count), NeonGui.Button)) {
                _replaysPopup = true;
            }
            var auto = Slot("next");
            // Nobody clicks through a whole party — the leader is the one who
            // starts the next round, so the buttons wait for that round.
            var waitingOnLeader = PartyMemberNotLeader && _autoWasPvp;
            // A stopped countdown shows the plain label first. Party members see the leader's
            // countdown in place of their own.
            var next = _autoStoppedBy != null ? GameText.Get("result.next_match_plain")
                : waitingOnLeader ? GameText.Get("result.party_next", secs)
                : !upgradeShown && counting ? GameText.Get("result.next_match", secs)
                : !upgradeShown && _autoRun > 0f ? GameText.Get("result.next_match", secs)
                : GameText.Get("result.next_match_plain");
            var wasEnabled = GUI.enabled;
            // Party members cannot start the next match themselves. GUI.enabled is put back just
            // after.
            GUI.enabled = wasEnabled && !waitingOnLeader;
            if (NavGui.Button(auto, next, NeonGui.Button)) {
                // Moving on by hand sets the current offer aside as well, so
                // it does not come back on top of this choice.
                _upgradeHeldKey = upgrade.Key;
                // Starting a match by hand resets the auto-continue streak.
                _autoStreak = 0;
                GoNextMatch();
                return;
            }
            GUI.enabled = wasEnabled;
            // The progress bar is drawn only on repaint. Its width is the elapsed fraction, so 7.5
            // s fills half.
            if (!upgradeShown && _autoStoppedBy == null && Event.current.type == EventType.Repaint) {
                NeonGui.Fill(new Rect(auto.x + 6f, auto.yMax - 6f,
                    (auto.width - 12f) * Mathf.Clamp01(_autoRun / 15f), 3f),
                    UiKit.Gold);
            }
            if (_autoStoppedBy != null) {
                UiKit.Text(new Rect(w / 2f - 300, h - 30, 600, 24), GameText.Get("result.auto_stopped", _autoStoppedBy), 14,
                    TextAnchor.MiddleCenter, UiKit.Muted, 0f, UiKit.Body);
            }
            var lobby = Slot("lobby");
            var lobbyClicked = NavGui.Button(lobby, GameText.Get("result.lobby"), NeonGui.Button);
            // Escape leaves for the lobby only when no player report is open, so Escape there goes
            // to that report instead.
            if (lobbyClicked || (_reportFor == null && Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)) {
                StopAutoContinue();
                BackToMenu();
                return;
            }

            // The streak grows only for matches started by the countdown itself.
            if (_autoRun >= 15f && _autoStoppedBy == null) {
                _autoStreak++;
                // A member who is not leader leaves for the menu instead of queueing alone. The
                // leader's pick brings them along.
                if (waitingOnLeader) { BackToMenu(); return; }
                GoNextMatch();
            }
        }

        /// <summary>
        /// The upgrade offer under the result buttons. It can be dragged by
        /// its text side; the buttons on the right stay clickable. Right after
        /// a purchase it shows a short thanks instead.
        /// </summary>
        void DrawUpgradeCard(Rect r, TankTyrant.Meta.AutoContinue.Upgrade u, bool small) {
            // The drag offset moves the whole card, including its buttons and hit rectangles.
            r.position += _upgradeOffset;
            var ev = Event.current;
            if (ev.type == EventType.MouseDown && ev.button == 0 && r.Contains(ev.mousePosition)
                && ev.mousePosition.x < r.xMax - 190f) {
                _upgradeDragging = true;
                // The grab point is stored relative to the current offset, so the card keeps its
                // position under the cursor instead of jumping. Each event is consumed so nothing
                // else under the card reacts.
                _upgradeGrab = ev.mousePosition - _upgradeOffset;
                ev.Use();
            } else if (ev.type == EventType.MouseDrag && _upgradeDragging) {
                _upgradeOffset = ev.mousePosition - _upgradeGrab;
                ev.Use();
            } else if (ev.type == EventType.MouseUp && _upgradeDragging) {
                _upgradeDragging = false;
                ev.Use();
            }

            // For 1.5 seconds after a buy, the thanks replaces the offer and its buttons, so no
            // second purchase can be clicked in that window.
            if (Time.unscaledTime - _upgradedAt < 1.5f) {
                UiKit.Draw(r, "panel", null);
                UiKit.Text(r, GameText.Get("result.upgraded"), 26, TextAnchor.MiddleCenter, UiKit.Gold, 2f, UiKit.Heading);
                return;
            }

            // The small form is inset 60 px on each side and sits 24 px lower, so a held offer
            // reads as secondary.
            if (small) r = new Rect(r.x + 60f, r.y + 24f, r.width - 120f, 40f);
            UiKit.Draw(r, "panel", null);
            if (!small) UiKit.Edge(r, UiKit.Gold, false, true);

            string what;
            switch (u.Kind) {
                case TankTyrant.Meta.AutoContinue.Kind.Rank:
                    what = GameText.Get("result.upgrade_rank", _profile.Current.Level + 1,
                        GameText.Get("tank.name." + _profile.Current.TankId));
                    break;
                case TankTyrant.Meta.AutoContinue.Kind.ArcadeLevel:
                    what = GameText.Get("result.upgrade_level", TankTyrant.Meta.Economy.NoobLevel(_profile) + 1);
                    break;
                default:
                    what = GameText.Get("result.upgrade_tier",
                        GameText.Get("slot." + (TankTyrant.Meta.ItemSlot)u.Slot));
                    break;
            }
            // Token prices use the ◈ mark. Credits use thousand separators, so 12500 shows as
            // "12,500 Cr".
            var price = u.Tokens ? $"◈ {u.Price}" : $"{u.Price:N0} Cr";
            var buttonH = small ? 28f : 38f;
            var buy = new Rect(r.xMax - 48f - 132f, r.center.y - buttonH / 2f, 132f, buttonH);
            var size = small ? 13 : 16;
            var head = small ? "" : "<b>" + GameText.Get("result.upgrade_ready") + "</b>  ";
            UiKit.Text(new Rect(r.x + 18f, r.y - UiKit.ButtonLabelLift(buy, size), buy.x - 12f - r.x - 18f, r.height),
                head + what + " · " + price, size, TextAnchor.MiddleLeft, Color.white, 1f, UiKit.Body);

            if (UiKit.Button(new Rect(r.xMax - 40f, r.center.y - 15f, 30f, 30f), "×", UiKit.Kind.Plate, null, 13, false)) {
                // Closing the card hides it for this result only. Holding the key also keeps the
                // same offer from pausing later countdowns.
                _upgradeClosedOn = _resultSerial;
                _upgradeHeldKey = u.Key;
                return;
            }

            // Sending the player to the garage needs no hold; spending does.
            var toGarage = u.Kind == TankTyrant.Meta.AutoContinue.Kind.GamerTier;
            var label = GameText.Get("result.upgrade_button");
            // Only spending goes through a hold-to-confirm. The garage jump is a plain click.
            var clicked = toGarage
                ? UiKit.Button(buy, label, UiKit.Kind.Primary, null, 15, false)
                : HoldConfirm.Button(buy, label, UiKit.Kind.Primary, null, 15, false, null);
            if (!clicked) return;
            if (toGarage) {
                StopAutoContinue();
                BackToMenu();
                Navigate("garage");
                return;
            }
            if (TankTyrant.Meta.AutoContinue.Buy(_profile, _profile.Current, u)) {
                ProfileStore.Save(_profile);
                _upgradedAt = Time.unscaledTime;
                // A purchase restarts the countdown from a full 15 seconds.
                _autoRun = 0f;
                GameAudio.Play("charm_rinkel", 0.9f);
            }
        }

        /// <summary>
        /// True when the player currently in the party is not the one who
        /// controls what comes next — so their own result buttons stay off
        /// while the leader's pick for everyone waits out the countdown.
        /// False outside a party, and for the leader.
        /// </summary>
        bool PartyMemberNotLeader => OnlineHub.InParty && !OnlineHub.IsLeader(_profile);

        internal static void NoteAutoHash(int turn, ulong hash, int tick) {
        }

        bool StartAutoIfAsked() {
            return false;
        }

        void AutoNoteSettled(TankTyrant.Meta.MatchSettle.Result settled, TankTyrant.Meta.MatchRecord record) {
        }

        /// <summary>Opens the shop's avatar tab on a category for store shots.</summary>
        internal int ShotsAvatar(int category, float rows, bool popup = false) {
            var tab = _meta.ShotsAvatarTab(category, rows, popup);
            SetScreen(Screen.Shop);
            _meta.ShopTab = 3;
            return tab;
        }

        internal int ShotsAvatarCategories => _meta.ShotsAvatarCategories;

        internal string ShotsAvatarSlot(int category) => _meta.ShotsAvatarSlot(category);

        void StartClanIntro() {
            _clanIntro = OnlineHub.CurrentClans;
            _clanIntroAt = Time.unscaledTime;
        }

        /// <summary>
        /// The clan-versus-clan banner at the start of a clan battle: both
        /// flags and ranks slide in from the sides, then the band fades out.
        /// </summary>
        void DrawClanIntro() {
            // Drawn only on repaint. Expiry clears the banner, so it shows once per
            // StartClanIntro.
            if (_clanIntro == null || Event.current.type != EventType.Repaint) return;
            var t = Time.unscaledTime - _clanIntroAt;
            if (t > ClanIntroTime) {
                _clanIntro = null;
                return;
            }
            // The GUI matrix and colour are global IMGUI state. Both are restored at the end so
            // later drawing is unaffected.
            var oldMatrix = GUI.matrix;
            GUI.matrix = NeonGui.Matrix;
            var w = NeonGui.Width;
            var h = NeonGui.Height;
            // Fades in over the first 0.25 s and out over the last third of a second. For example,
            // at t = 0.1 alpha is 0.4, and at t = 2.4 it is 0.3.
            var alpha = Mathf.Clamp01(t * 4f) * Mathf.Clamp01((ClanIntroTime - t) * 3f);
            var oldColor = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, alpha);

            var band = new Rect(0f, h / 2f - 110f, w, 220f);
            var edge = new Color(0.2f, 0.75f, 0.45f, 1f);
            NeonGui.Fill(band, new Color(0.02f, 0.06f, 0.04f, 0.82f));
            NeonGui.Fill(new Rect(0f, band.y, w, 3f), edge);
            NeonGui.Fill(new Rect(0f, band.yMax - 3f, w, 3f), edge);
            UiKit.Text(new Rect(0f, band.y + 72f, w, 70f), GameText.Get("clan.battle.vs"), 54,
                TextAnchor.MiddleCenter, UiKit.Gold, 3f, UiKit.Heading);

            foreach (var side in _clanIntro) {
                // Team 0 is on the left quarter and any other team on the right.
                var left = side.team == 0;
                var x = left ? w * 0.25f : w * 0.75f;
                // Each side starts 120 px further out and reaches its place after one third of a
                // second.
                x += (1f - Mathf.Clamp01(t * 3f)) * (left ? -120 : 120);
                // The icon is only looked up when the flag code decodes, so an invalid code draws
                // no flag.
                var flag = TankTyrant.Meta.ClanFlagDesign.Decode(side.flag) != null
                    ? ClanFlagArt.Texture("clan:" + side.flag + "#icon")
                    : null;
                if (flag != null) {
                    GUI.DrawTexture(new Rect(x - 150f, band.y + 40f, 110f, 110f), flag, ScaleMode.ScaleToFit);
                }
                // The rank is clamped to 1..10 for both the badge and the "clan.rank." text key.
                var rank = Mathf.Clamp(side.rank, 1, 10);
                RankBadge.DrawClan(new Rect(x + 40f, band.y + 50f, 90f, 90f), rank, false);
                UiKit.Text(new Rect(x - 260f, band.y + 150f, 520f, 34f), side.name, 26,
                    TextAnchor.MiddleCenter, Color.white, 2f, UiKit.Heading);
                UiKit.Text(new Rect(x - 260f, band.y + 180f, 520f, 24f),
                    "[" + side.tag + "]  ·  " + GameText.Get("clan.rank." + rank), 16,
                    TextAnchor.MiddleCenter, new Color(0.6f, 0.95f, 0.75f), 1f, UiKit.Body);
            }

            GUI.color = oldColor;
            GUI.matrix = oldMatrix;
        }

        /// <summary>
        /// Hooks the cloud profile events once, then starts the cloud sync
        /// for a registered player or asks whether to keep progress online.
        /// </summary>
        void InitCloud() {
            if (!_cloudHooked) {
                _cloudHooked = true;
                // Never swap the profile out from under a running match or its result.
                GameServer.CloudMayReplace = () => _screen != Screen.Playing && _screen != Screen.Result;
                GameServer.CloudProfileReplaced += OnCloudReplaced;
                GameServer.PilotLinked += OnPilotLinked;
                GameServer.EntitlementsArrived += OnEntitlements;
                // Only warnings for the profile in use are toasted.
                GameServer.NotConfirmed += p => {
                    if (p == _profile) _friendToasts.Enqueue(GameText.Get("cloud.not_confirmed"));
                };
                SessionNotice.TookBack += OnSessionTookBack;
            }
            // A registered player syncs straight away. Anyone else is asked whether to keep
            // progress online.
            if (GameServer.Registered(_profile)) {
                GameServer.CloudStart(_profile);
                return;
            }
            GameServer.AskCloudProgress();
        }

        MetaScreens NewMeta() => new MetaScreens(_profile) {
            Navigate = Navigate,
            StartTutorial = StartBattleTutorial,
            StartTour = StartTour,
            ShowJoinStreamer = () => GameServer.StreamersEnabled && GameServer.Registered(_profile),
        };

        void OnCloudReplaced(TankTyrant.Meta.PlayerProfile p, GameServer.CloudReason reason) {
            // Events for any other profile object are ignored.
            if (p != _profile) return;
            RankSets.Grant(_profile);
            if (_profile.EasyMode) TankTyrant.Meta.Economy.SyncCasualFromGear(_profile);
            ProfileStore.SaveLocal(_profile);
            // MetaScreens is built around the profile and is rebuilt after every replace or link.
            _meta = NewMeta();
            // Only a conflict replace is announced to the player.
            if (reason == GameServer.CloudReason.Conflict) {
                _friendToasts.Enqueue(GameText.Get("cloud.updated"));
            }
        }

        void OnPilotLinked(TankTyrant.Meta.PlayerProfile p) {
            if (p != _profile) return;
            _meta = NewMeta();
            OnlineHub.Reconnect();
            GameServer.RefreshMe(_profile, error => { });
            GameServer.Friends(_profile, (list, error) => { });
            GameServer.SyncWallet(_profile);
            ProfileStore.SaveLocal(_profile);
            _friendToasts.Enqueue(GameText.Get("link.ok", _profile.PlayerName));
            // Linking finishes the create and settings flows, so both land on the hub.
            if (_screen == Screen.CreateCharacter || _screen == Screen.Settings) {
                SetScreen(Screen.Hub);
            }
        }

        void OnSessionTookBack() {
            // Only a registered profile restarts cloud sync after a session comes back.
            if (!GameServer.Registered(_profile)) return;
            GameServer.CloudStart(_profile);
            GameServer.RefreshMe(_profile, error => { });
            GameServer.Friends(_profile, (list, error) => { });
            GameServer.SyncWallet(_profile);
            _friendToasts.Enqueue(GameText.Get("session.back"));
        }

        void OnEntitlements(TankTyrant.Meta.PlayerProfile p, List<GameServer.EntitlementRow> rows) {
            if (p != _profile) return;
            var owned = rows.Select(r => new TankTyrant.Meta.Ownership.Owned(r.item, r.until)).ToList();
            // The profile is re-granted and saved only when Apply reports a change.
            if (TankTyrant.Meta.Ownership.Apply(_profile, owned, RankSets.SupporterKeys)) {
                RankSets.Grant(_profile);
                ProfileStore.Save(_profile);
            }
        }

        bool _tpRandomWind;

        static string[] _specialThanks;
        bool _showCredits;

    }
}
