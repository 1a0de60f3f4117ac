using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TankTyrant.Localization;
using TankTyrant.Pad;
using TankTyrant.Sim;
using TankTyrant.Meta;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// Single scene, procedural UI.
    /// Splash → Main Menu → (Hub | Settings); a match takes over the scene and the
    /// result screen puts you back in the Hub.
    /// </summary>
    public sealed partial class GameApp : MonoBehaviour
    {
        public static bool Arcade { get; private set; }
        public static bool Gamer { get; private set; }

        // Clicks on the "your match result is ready" popup, handled before the page underneath sees them.
        private void HandleResultReadyClick(float w, float h)
        {
            var e = Event.current;
            // Only MouseDown is handled here. DrawResultReady's own buttons run on Repaint only,
            // so they do not act on clicks, and this handler alone reacts to them.
            if (!ResultReadyShown || e.type != EventType.MouseDown) return;
            var box = ResultReadyBox(w, h);
            if (!box.Contains(e.mousePosition)) return;
            if (ResultViewButton(box).Contains(e.mousePosition))
            {
                _resultReady = null;
                _battlePopup = false;
                SetScreen(Screen.Result);
            }
            else if (ResultCloseButton(box).Contains(e.mousePosition))
            {
                _resultReady = null;
            }
            GameAudio.Play("klik", 0.5f);
            // The popup box swallows every click inside it, even one that misses both buttons, so
            // the page underneath never reacts through it.
            e.Use();                                       // modal: nothing underneath gets the click
        }

        // The popup itself, painted on Repaint only (clicks go through HandleResultReadyClick).
        private void DrawResultReady(float w, float h)
        {
            if (!ResultReadyShown || Event.current.type != EventType.Repaint) return;
            var box = ResultReadyBox(w, h);
            UiKit.Draw(box, "panel", null);
            // Outcome is read by sign only: above zero is a win, below zero a loss, zero a draw.
            string outcome = _resultReady.Outcome > 0 ? "result.victory" : _resultReady.Outcome < 0 ? "result.defeat" : "result.draw";
            string colour = _resultReady.Outcome > 0 ? "#FFD24A" : _resultReady.Outcome < 0 ? Palette.Bad("#FF6A6A") : "#DDDDDD";
            UiKit.Label(new Rect(box.x + 18f, box.y - UiKit.ButtonLabelLift(ResultViewButton(box), 16), box.width - 260f, box.height),
                GameText.Get("result.ready", "<color=" + colour + "><b>" + GameText.Get(outcome) + "</b></color>",
                    KidAmount.Cr(_resultReady.Rewards?.Credits ?? 0L, false)),
                new GUIStyle(NeonGui.Label) { fontSize = 16, alignment = TextAnchor.MiddleLeft, wordWrap = true });
            if (UiKit.Button(ResultViewButton(box), GameText.Get("result.view"), UiKit.Kind.Primary, null, 16))
            {
                _resultReady = null;
                _battlePopup = false;
                SetScreen(Screen.Result);
                return;
            }
            if (UiKit.Button(ResultCloseButton(box), "×", UiKit.Kind.Plate, null, 20))
                _resultReady = null;
        }

        private void BackToMenu()
        {
            if (_profile.PendingTyrium > 0L)
            {
                // Pending Tyrium is kept and saved only when there is some. A zero or negative
                // balance skips the write.
                Meta.Tyrium.KeepPending(_profile);
                ProfileStore.Save(_profile);
            }
            // The controller object is destroyed before the screen changes, so no match logic
            // keeps running in the Hub.
            if (_controller != null) Destroy(_controller.gameObject);
            _controller = null;
            SetScreen(Screen.Hub);
        }

        private void OnGUI()
        {
            HoverText.Covered = false;          // every drawer below decides for itself

            // Re-read every frame: the profile is assigned after Awake and its mode can change at any time.
            Arcade = _profile != null && _profile.NoobMode;
            // Arcade and Gamer are never both true. With no profile, both are false.
            Gamer = _profile != null && !_profile.NoobMode && !_profile.EasyMode; // Gamer: neither noob nor easy mode

            if (_screen == Screen.Playing)
            {
                // Match input is blocked while the settings panel is open.
                MatchController.InputBlocked = _inGameSettings;
                if (_controller != null) _controller.MenuOpen = _inGameSettings;

                // No keyboard on touch: a small menu button during the match instead.
                if (!_inGameSettings && TouchControls.On && _controller != null)
                {
                    // The matrix is saved and restored around the button, so the HUD drawers below
                    // keep whatever matrix they expect.
                    var topply = GUI.matrix;
                    GUI.matrix = NeonGui.Matrix;
                    if (UiKit.Button(new Rect(140f, 72f, 120f, 34f), GameText.Get("touch.menu"), UiKit.Kind.Plate, null, 15))
                        _inGameSettings = true;
                    GUI.matrix = topply;
                }

                if (!_inGameSettings)
                {
                    DrawClanIntro();
                    DrawTargetPracticeHud(); DrawIdleWarning(); DrawTutorialPanel();
                    DrawMiniTips(); DrawFriendToastScaled(inBattle: true);
                    return;
                }

                // Settings overlay: drawn in the smooth canvas scale over the frozen battlefield.
                GUI.depth = -10;                                // floats above the HUD it pauses
                UiKit.ApplySkin();
                // The result is discarded. Only the side effect of reading Scale is needed before
                // Matrix, Width and Height are used.
                _ = NeonGui.Scale;
                GUI.matrix = NeonGui.Matrix;
                using (UiNav.Layer()) DrawSettingsPanel(NeonGui.Width, NeonGui.Height, inMatch: true);
                HoverText.DrawPending(NeonGui.Width, NeonGui.Height);
                return;
            }
            MatchController.InputBlocked = false;
            // Menus draw in the scaled canvas space.
            UiKit.ApplySkin();
            GUI.matrix = NeonGui.Matrix;
            // Full-resolution smooth GUI (menus)
            float w = NeonGui.Width, h = NeonGui.Height;

            // The video preview owns the whole canvas while it is open.
            if (VideoPreview.Open) { VideoPreview.Draw(w, h); return; }

            TrackVisit();
            // Notices take input first; they are painted again on Repaint at the end.
            if (MaintenanceNotice.Away && _screen != Screen.Splash && Event.current.type != EventType.Repaint
                && Event.current.type != EventType.Layout)
                MaintenanceNotice.DrawAway(w, h);
            if (SessionNotice.Showing && _screen != Screen.Splash
                && Event.current.type != EventType.Repaint && Event.current.type != EventType.Layout)
                SessionNotice.Draw(w, h, _profile);
            HandleResultReadyClick(w, h);
            HandleQueueClick(w, h);
            HandleTourClick(w, h);
            HandleHintClick(w, h);

            // Player card popup: takes input before the current menu and the nav menu,
            // so a card opened from the hub header isn't hidden behind them.
            bool playerCardOpen = _meta != null && _meta.PlayerCardOpen && IsHubPage(_screen);
            // The player card, Tyrium and Tokens popups follow the same two-pass pattern. On input
            // events they draw first and use up mouse, key and scroll events so the page cannot
            // react. On Repaint they are painted last, near the end of OnGUI.
            if (playerCardOpen && Event.current.type != EventType.Repaint && Event.current.type != EventType.Layout)
            {
                _meta.DrawPlayerCard(w, h);
                // Events are only used after the popup has had its chance at them. Using them
                // before the draw call would starve the popup's own buttons.
                if (Event.current.isMouse || Event.current.isKey || Event.current.type == EventType.ScrollWheel) Event.current.Use();   // modal
            }

            // Tyrium popup: same overlay rules as the player card
            bool popupOpen = _meta != null && _meta.TyriumPopupOpen && TyriumPopupAllowed;
            if (popupOpen && Event.current.type != EventType.Repaint && Event.current.type != EventType.Layout)
            {
                _meta.DrawTyriumPopup(w, h);
                if (Event.current.isMouse || Event.current.isKey || Event.current.type == EventType.ScrollWheel) Event.current.Use();   // modal
            }

            // Tokens popup: same overlay rules as the Tyrium one above
            bool tokensOpen = _meta != null && _meta.TokensPopupOpen && TyriumPopupAllowed;
            if (tokensOpen && Event.current.type != EventType.Repaint && Event.current.type != EventType.Layout)
            {
                _meta.DrawTokensPopup(w, h);
                if (Event.current.isMouse || Event.current.isKey || Event.current.type == EventType.ScrollWheel) Event.current.Use();   // modal
            }

            if (_screen == Screen.Splash)
            {
                DrawSplash(w, h);
            }
            else if (_screen == Screen.CreateCharacter)
            {
                // The completion callback runs when the card is finished. It saves the profile
                // before changing screen, so the tutorial choice and the first quest step persist.
                DrawFitted(w, h, 1150, 600, ref _createScroll, (fw, fh) => _meta.DrawCreateCharacter(fw, fh, () =>
                {
                    GrantBetaSet();              // a beta pilot's kit comes with the card
                    // the tutorial question is asked on the card itself
                    _profile.TutorialOffered = true;
                    _profile.TessIntroSeen = true;
                    GameServer.Step(_profile, "pilot_created");   // first quest: my first card
                    _tutorialPending = _meta.TutorialPick;
                    ProfileStore.Save(_profile);
                    SetScreen(Screen.Hub);
                    // the first-match prompt waits until the tutorial is done
                    _firstMatchNow = !_tutorialPending;
                }));
            }
            else if (_screen == Screen.MainMenu)
            {
                DrawMainMenu(w, h);
            }
            else if (_screen == Screen.Settings)
            {
                DrawSettings(w, h);
            }
            else if (_screen == Screen.Hub)
            {
                // The Battle screen is never left standing. Reaching it turns on the popover flag
                // and sends the player to the Hub instead.
                DrawHub(w, h);   // battle page is a popover now, not this screen
            }
            else if (_screen == Screen.Battle)
            {
                // the legacy battle screen shows as the popover it is now
                _battlePopup = true;
                SetScreen(Screen.Hub);
            }
            else if (_screen == Screen.Planner)
            {
                _meta.DrawPlanner(w, h);
            }
            else if (_screen == Screen.History)
            {
                DrawHistory(w, h);
            }
            else if (_screen == Screen.Clan)
            {
                _meta.DrawClan(w, h);
            }
            else if (_screen == Screen.Guide)
            {
                _meta.DrawGuide(w, h);
            }
            else if (_screen == Screen.Garage)
            {
                _meta.DrawGarage(w, h);
            }
            else if (_screen == Screen.Shop)
            {
                _meta.DrawShop(w, h);
            }
            else if (_screen == Screen.Ranks)
            {
                _meta.DrawRanks(w, h);
            }
            else if (_screen == Screen.Leaderboard)
            {
                _meta.DrawLeaderboard(w, h);
            }
            else if (_screen == Screen.Medals)
            {
                _meta.DrawMedals(w, h);
            }
            else
            {
                DrawResult(w, h);
            }

            // Nav menu last, on top of the page (not on the main menu, splash, settings or character creation)
            if (_screen != Screen.MainMenu && _screen != Screen.Splash && _screen != Screen.Settings && _screen != Screen.CreateCharacter)
                _meta.DrawNavMenu(w);

            // "Your match result is ready" popup
            DrawResultReady(w, h);

            // reconnect banner
            DrawReconnecting(w);

            // MM queue overlay: always on top of any screen, so the player sees it
            // even if they tab away to another page while waiting for a match.
            DrawQueue(w, h);

            // Weekly-tour card (drawn over the queue overlay).
            DrawTourCard(w, h);

            // Tutorial offer popup
            DrawTutorialOffer(w, h);

            DrawWebAsk(w, h);

            DrawWarning(w, h);

            DrawCloudChoice(w, h);

            DrawResumeOffer(w, h);

            // These checks run on every IMGUI event, several times a frame.
            CheckStreak();
            CheckDayTwo();
            ClaimTourGift();
            DrawTessIntro(w, h);

            DrawHint(w, h);

            // Repaint pass for the popups: they took their input above, here they are painted over everything else.
            if (playerCardOpen && Event.current.type == EventType.Repaint)
                _meta.DrawPlayerCard(w, h);

            if (popupOpen && Event.current.type == EventType.Repaint)
                _meta.DrawTyriumPopup(w, h);

            if (tokensOpen && Event.current.type == EventType.Repaint)
                _meta.DrawTokensPopup(w, h);

            DrawFriendToast(w, inBattle: false);

            // the top line on the main menu, settings and character creation
            if (_screen == Screen.MainMenu || _screen == Screen.Settings || _screen == Screen.CreateCharacter)
                MaintenanceNotice.DrawTopLine(w, 8f, 16f, w - 16f);
            // ...and the notices painted on top of everything
            if (Event.current.type == EventType.Repaint && _screen != Screen.Splash)
                MaintenanceNotice.DrawAway(w, h);
            if (Event.current.type == EventType.Repaint && _screen != Screen.Splash)
                SessionNotice.Draw(w, h, _profile);
        }

        // Queues the friend banner when a friend comes online or a clan message arrives.
        private void HookFriendToasts()
        {
            // The guard keeps the event handlers from being added again on every frame's call.
            // Each subscription would otherwise repeat every banner.
            if (_friendToastHooked) return;
            _friendToastHooked = true;
            OnlineHub.FriendOnline += id =>
            {
                var f = _friends?.friends.Find(x => x.playerId == id);
                // An event for a player who is not in the loaded friends list, or who has no name,
                // queues nothing.
                if (string.IsNullOrEmpty(f?.name)) return;
                _friendToasts.Enqueue(GameText.Get("friends.came_online", f.name));
            };
            OnlineHub.ClanEvent += m =>
            {
                // a fresher invite list, and a fresh roster after a join
                switch (m.t)
                {
                    case "clan.invite":
                        _friendToasts.Enqueue(GameText.Get("clan.toast.invite", m.name, m.clanName, m.tag));
                        GameServer.FetchClanInvites(_profile, _ => { });
                        break;
                    case "clan.request":
                        _friendToasts.Enqueue(GameText.Get("clan.toast.request", m.name));
                        GameServer.RefreshMe(_profile, _ => { });
                        break;
                    case "clan.joined":
                        _friendToasts.Enqueue(string.IsNullOrEmpty(m.name)
                            ? GameText.Get("clan.toast.welcome") : GameText.Get("clan.toast.joined", m.name));
                        GameServer.RefreshMe(_profile, _ => { });
                        break;
                    case "clan.kicked":
                        _friendToasts.Enqueue(GameText.Get("clan.toast.kicked"));
                        GameServer.RefreshMe(_profile, _ => { });
                        break;
                    // Unknown clan event types still refresh the player's data, but they show no
                    // banner.
                    default:
                        GameServer.RefreshMe(_profile, _ => { });
                        break;
                }
            };
        }

        // The banner lives in the scaled canvas space; callers outside the menu pass
        // (match HUD) set that matrix up here.
        private void DrawFriendToastScaled(bool inBattle)
        {
            var prev = GUI.matrix;
            GUI.matrix = NeonGui.Matrix;
            DrawFriendToast(NeonGui.Width, inBattle);
            GUI.matrix = prev;
        }

        private void DrawFriendToast(float w, bool inBattle)
        {
            HookFriendToasts();
            while (OnboardingUi.Toasts.Count > 0) _friendToasts.Enqueue(OnboardingUi.Toasts.Dequeue());
            // painted on Repaint only
            if (Event.current.type != EventType.Repaint) return;
            // A banner holds its slot for 4 seconds of unscaled time, so a paused or slowed match
            // does not freeze it. After that the next queued message takes over, or the slot
            // empties. The timestamp is reset even when the queue is empty, so a new message can
            // wait up to 4 s before it shows.
            if (_friendToast == null || Time.unscaledTime - _friendToastAt > 4f)
            {
                _friendToast = _friendToasts.Count > 0 ? _friendToasts.Dequeue() : null;
                _friendToastAt = Time.unscaledTime;
                if (_friendToast != null) GameAudio.Play("knock", 0.35f);     // a friend's ping
            }
            if (_friendToast == null) return;

            float age = Time.unscaledTime - _friendToastAt;
            // Alpha ramps up over the first 0.25 s and down over the last 0.4 s of the 4 s slot.
            // At age 0.1 it is 0.4, at 2.0 it is 1, and at 3.8 it is 0.5. The box slides in from
            // the right edge by the same factor.
            float a = Mathf.Clamp01(age / 0.25f) * Mathf.Clamp01((4f - age) / 0.4f);
            string lines = ToastLines(_friendToast, 390f);
            bool two = lines.IndexOf('\n') >= 0;
            var box = new Rect(w - 16f - 440f * a, inBattle ? 64f : 132f, 440f, two ? 76f : 52f);
            GUI.depth = -30;                                 // floats above everything that can be open
            UiKit.Draw(box, "panel", null);
            NeonGui.Fill(new Rect(box.x + 16f, box.y + (box.height - 12f) / 2f, 12f, 12f), UiKit.Green);
            UiKit.Text(new Rect(box.x + 38f, box.y + 4f, box.width - 50f, box.height - 8f), lines, 15,
                TextAnchor.MiddleLeft, Color.white, 1f, UiKit.Body);
        }

        /// <summary>Wraps a toast onto at most two lines; the text is measured only once per message.</summary>
        private string ToastLines(string text, float width)
        {
            // The cache holds one message only. Alternating between two different messages
            // re-measures each time, but a banner repaints the same text every frame.
            if (text == _toastLinesFor) return _toastLines;                       // same message as last time
            _toastLinesFor = text;
            var look = UiKit.TextStyle(15, TextAnchor.MiddleLeft, UiKit.Body);
            _toastLines = text;
            // Text that already fits, or already carries its own line break, is left untouched.
            if (TextFit.Width(text, look) <= width || text.IndexOf('\n') >= 0) return _toastLines;
            // one break at the space where the longer line is shortest
            float best = float.MaxValue;
            // The search starts at the first space and stops when IndexOf returns -1. A leading
            // space at index 0 is never taken as a break.
            for (int i = text.IndexOf(' '); i > 0; i = text.IndexOf(' ', i + 1))
            {
                // A break is scored by the wider of its two halves. The break that keeps that
                // width under the limit and smallest wins, which gives the most even pair of
                // lines. If no space fits, the text stays on one line.
                float worst = Mathf.Max(TextFit.Width(text.Substring(0, i), look), TextFit.Width(text.Substring(i + 1), look));
                if (worst <= width && worst < best) { best = worst; _toastLines = text.Substring(0, i) + "\n" + text.Substring(i + 1); }
            }
            return _toastLines;
        }

        /// <summary>The popups stay off the splash, the main menu, character creation and the match.</summary>
        private bool TyriumPopupAllowed =>
            _screen != Screen.Splash && _screen != Screen.MainMenu && _screen != Screen.CreateCharacter && !(_screen == Screen.Playing);
        private void DrawMainMenu(float w, float h)
        {
            // placement hook for the menu buttons; returns the rect as it is
            Rect Slide(Rect q, int index) { return q; }

            // a short intro beat when the menu first opens, afterwards the screen comes in at once
            float intro = _menuIntro ? Mathf.Clamp01(_screenTime / MenuIntro) : 1f;
            if (intro >= 1f) _menuIntro = false;
            // the timeline below starts after the intro
            float shown = _menuIntro || _introDone ? _screenTime - MenuIntro : _screenTime;
            // UiMenuArt draws the menu art and hands back where the logo, PLAY and the plates go.
            var arm = UiMenuArt.DrawMainMenu(w, h, _screenTime, ref _menuSoundTime, Mathf.Max(0f, shown), !_menuIntro);
            if (_menuIntro)
            {
                // the logo glides from the centre into place while the screen fades up from black
                NeonGui.Fill(new Rect(0f, 0f, w, h), new Color(0f, 0f, 0f, 1f - Smooth(intro)));
                UiMenuArt.DrawLogo(w, h, Lerp(UiMenuArt.CenteredLogo(w, h, arm.Logo), arm.Logo, Smooth(intro)));
            }
            float fade = Smooth(shown / MenuFadeIn);
            var prevT = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, fade);
            GUI.enabled = !_showCredits;                    // the credits panel holds the canvas until its own back button

            // Quit only where there is a desktop to quit to.
            string[] labels = !Application.isMobilePlatform
                             && Application.platform != RuntimePlatform.Android
                             && Application.platform != RuntimePlatform.IPhonePlayer
                             && !TouchControls.On
                             && !NeonGui.Phone
                ? new[] { "menu.settings", "menu.credits", "menu.quit" }   // Quit last on desktop
                : new[] { "menu.settings", "menu.credits" };

            // The column layout needs at least three plates. With fewer plates, the labels past
            // the plate count fall back to the top-right row.
            bool emblems = arm.Plates.Length >= 3;

            // with the plates in place, PLAY and the plates stack in one centred column
            if (emblems)
            {
                float centerX = arm.Primary.center.x;
                var play = new Rect(0f, arm.Primary.y, arm.Primary.width * 0.82f, arm.Primary.height * 0.8f);
                play.x = centerX - play.width / 2f;
                float plateW = arm.Plates[0].width * 0.82f;
                float plateH = arm.Plates[0].height * 0.78f;
                float plateGap = plateH * 0.13f;
                var plates = new Rect[arm.Plates.Length];
                for (int i = 0; i < plates.Length; i++)
                    plates[i] = new Rect(centerX - plateW / 2f, play.yMax + plateGap * 1.6f + i * (plateH + plateGap), plateW, plateH);
                arm.Primary = play;
                arm.Plates = plates;
            }

            if (UiKit.Button(Slide(arm.Primary, 0), GameText.Get("menu.play"), UiKit.Kind.Primary))
                SetScreen(Screen.Hub);
            MenuFx.ButtonShine(arm.Primary, Mathf.Max(0f, shown - MenuFadeIn), every: 4.5f);

            // buttons without a plate line up at the top right
            float x = w - 16f;
            for (int i = 0; i < labels.Length; i++)
            {
                // Everything else is disabled while the credits are open. Button 1 (Credits) is
                // re-enabled just for its own draw, then disabled again after each pass.
                if (i == 1) GUI.enabled = true;   // Credits stays clickable so it can close the panel again
                Rect q;
                if (i < arm.Plates.Length) q = Slide(arm.Plates[i], i + 1);
                else { x -= 166f; q = new Rect(x, 14f, 160f, 46f); }
                // Index 2 is Quit, which exists only in the desktop label set, so the Danger style
                // never lands on another button.
                if (UiKit.Button(q, GameText.Get(labels[i]), i == 2 ? UiKit.Kind.Danger : UiKit.Kind.Plate, null,
                                  Mathf.RoundToInt(Mathf.Clamp(q.height * 0.44f, 12f, 56f))))
                {
                    if (i == 0) { _settingsReturn = Screen.MainMenu; SetScreen(Screen.Settings); }
                    else if (i == 1) _showCredits = !_showCredits;
                    else Application.Quit();
                }
                GUI.enabled = !_showCredits;
            }
            // the link buttons sit in a row under the last plate
            if (emblems)
            {
                var last = arm.Plates[arm.Plates.Length - 1];
                float lh = last.height * 0.55f;
                float gap = 10f;
                // The row spans the last plate's width with one fixed 10-unit gap. Links[i]
                // therefore assumes exactly two links per row; with more, the buttons overrun the
                // plate.
                float lw = (last.width - gap) / Links.Length;
                for (int i = 0; i < Links.Length; i++)
                {
                    var lr = Slide(new Rect(last.x + i * (lw + gap), last.yMax + last.height * 0.25f, lw, lh), arm.Plates.Length + 1);
                    string label = Links[i].Item1, url = Links[i].Item2;
                    if (UiKit.Button(lr, GameText.Get(label), UiKit.Kind.Plate, null,
                            Mathf.RoundToInt(lh * 0.42f)) && !string.IsNullOrEmpty(url))
                        Application.OpenURL(url == WebsiteUrl ? WebsiteHome : url);
                    // empty url = destination is not up yet: the button does nothing and the hover says it is coming
                    if (string.IsNullOrEmpty(url)) HoverText.Request(lr, GameText.Get("menu.coming_soon"));
                }
            }
            GUI.enabled = true;
            GUI.color = prevT;

            UiKit.Text(new Rect(16f, h - 30f, w - 32f, 24f), GameVersion.Full, 13, TextAnchor.MiddleRight, UiKit.Muted, 1.2f, UiKit.Body);
            HoverText.DrawPending(w, h);                 // hover hints sit under the credits

            if (_showCredits) DrawCredits(w, h);
        }

        private void DrawCredits(float w, float h)
        {
            NeonGui.Fill(new Rect(0, 0, w, h), new Color(0.04f, 0.03f, 0.06f, 0.6f));
            var names = SpecialThanks;

            // Two columns of special thanks under the makers (one centred name when there is only one).
            int rows = (names.Length + 1) / 2;
            float extra = names.Length > 0 ? 50f + rows * 30f : 0f;     // heading + rows, 2 names per row
            var box = new Rect(w / 2f - 210f, h / 2f - 190f - extra / 2f, 420f, 380f + extra);
            UiKit.Draw(box, "panel");

            UiKit.Text(new Rect(box.x, box.y + 20f, box.width, 44f), GameText.Get("menu.credits").ToUpperInvariant(), 34, TextAnchor.MiddleCenter, UiKit.Gold);
            UiKit.Text(new Rect(box.x, box.y + 72f, box.width, 26f),
                GameText.Get("settings.made_by"), 18, TextAnchor.MiddleCenter, UiKit.Muted, 0f, UiKit.Body);

            for (int i = 0; i < Makers.Length; i++)
                UiKit.Text(new Rect(box.x, box.y + 130f + i * 60f, box.width, 50f),
                    Makers[i], 40, TextAnchor.MiddleCenter, Color.white);

            if (names.Length > 0)
            {
                float tankyY = box.y + 130f + Makers.Length * 60f + 10f;
                UiKit.Text(new Rect(box.x, tankyY, box.width, 26f),
                    GameText.Get("credits.special_thanks"), 18, TextAnchor.MiddleCenter, UiKit.Muted, 0f, UiKit.Body);
                for (int i = 0; i < names.Length; i++)
                {
                    // A single name is centred across the full width. Otherwise the names
                    // alternate left and right, two to a row.
                    float cx  = names.Length == 1 ? box.x : box.x + (i % 2) * (box.width / 2f);
                    float cw  = names.Length == 1 ? box.width : box.width / 2f;
                    UiKit.Text(new Rect(cx, tankyY + 34f + (i / 2) * 30f, cw, 28f),
                        names[i], 22, TextAnchor.MiddleCenter, Color.white, 0f, UiKit.Body);
                }
            }

            if (UiKit.Button(new Rect(box.center.x - 110, box.yMax - 70, 220, 46), GameText.Get("menu.back"), UiKit.Kind.Plate))
                _showCredits = false;
        }

        /// <summary>
        /// Loaded and split once, then cached. A missing resource gives an empty array, and blank
        /// lines are dropped.
        /// </summary>
        private static string[] SpecialThanks => _specialThanks ?? (_specialThanks = (Resources.Load<TextAsset>("Credits/special_thanks")?.text ?? "")
            .Split('\n').Select(n => n.Trim()).Where(n => n.Length > 0).ToArray());

        private static bool BigButton(Rect r, string text, int size) => UiKit.Button(r, text, UiKit.Kind.Primary, null, size);

        private void DrawSettings(float w, float h) { DrawSettingsPanel(w, h, inMatch: false); HoverText.DrawPending(w, h); }

        /// <summary>The backdrop row in settings: Sunset first, then every backdrop the pilot owns.
        /// The arrows cycle through them and the choice is saved at once.</summary>
        private void DrawBackdropChoice(float lx, float cx, float y, float right)
        {
            // the empty id is the built-in Sunset backdrop
            string Name(string id) => string.IsNullOrEmpty(id) ? GameText.Get("settings.backdrop_sunset") : GameText.Get("map." + id + ".name");
            if (_profile == null) return;
            TextFit.Label(new Rect(lx, y, 220f, ResItemH), GameText.Get("settings.backdrop"), NeonGui.Label);
            var list = new List<string> { "" };
            list.AddRange(_profile.Backdrops ?? new List<string>());
            // A saved backdrop that is no longer in the owned list gives IndexOf -1. Clamping to 0
            // then shows Sunset instead of failing.
            int at = Mathf.Max(0, list.IndexOf(_profile.Backdrop ?? ""));
            var prev = new Rect(cx, y, 44f, ResItemH);
            if (UiKit.Button(prev, "◀", UiKit.Kind.Plate, null, 16) && list.Count > 1)
            {
                // Adding list.Count before the modulo keeps the index from going negative. From
                // slot 0 of 3 entries, stepping back gives (0 + 3 - 1) % 3 = 2, the last entry.
                Meta.Backdrops.Choose(_profile, list[(at + list.Count - 1) % list.Count]);
                ProfileStore.Save(_profile);
            }
            var nameBox = new Rect(prev.xMax + 6f, y, 220f, ResItemH);
            UiKit.Inset(nameBox);
            // the plate between the arrows carries the backdrop's name
            UiKit.Text(nameBox, Name(list[at]), 16, TextAnchor.MiddleCenter, Color.white);
            if (UiKit.Button(new Rect(nameBox.xMax + 6f, y, 44f, ResItemH), "▶", UiKit.Kind.Plate, null, 16) && list.Count > 1)
            {
                Meta.Backdrops.Choose(_profile, list[(at + 1) % list.Count]);
                ProfileStore.Save(_profile);
            }
            // The count leaves out the built-in Sunset entry. With two owned backdrops, list.Count
            // is 3 and the label shows 2.
            UiKit.Text(new Rect(nameBox.xMax + 60f, y, Mathf.Max(0f, right - nameBox.xMax - 60f), ResItemH), GameText.Get("settings.backdrop_count", list.Count - 1, MapCount),
                14, TextAnchor.MiddleLeft, UiKit.Muted, 0f, UiKit.Body);
            HoverText.Request(new Rect(lx, y, right - lx, ResItemH), GameText.Get("settings.backdrop_tip"));
        }

        private static int MapCount
        {
            get
            {
                // counted once, then cached
                if (_mapCount < 0) _mapCount = MapKit.All.Count;
                return _mapCount;
            }
        }
    }
}
