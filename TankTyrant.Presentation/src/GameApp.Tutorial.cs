/*
 * Draws and drives the in-game guidance: the target-practice HUD, a one-time helper introduction
 * popup, the scripted battle tutorial, the hub tour, the tutorial-completion popup, and the timing
 * of the victory title intro. The battle tutorial runs as a loop: StartBattleTutorial launches a
 * solo training match with a fresh BattleTutorial, then each frame DrawTutorialPanel calls
 * AdvanceTutorial, which tests the current BattleSteps entry and calls NextTutorialStep. Past the
 * last step, NextTutorialStep ends the tutorial, plays the match out, may grant a cosmetic, and
 * sets _tutorialJustDone so DrawTutorialOffer shows the completion popup. The tour is an index
 * _tourStep into TourSteps, where -1 means no tour. HandleTourClick and DrawTourCard share the
 * same rectangle helpers so that clicks land where the buttons are drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using TankTyrant.Sim.Math;
using TankTyrant.Sim.Match;
using TankTyrant.Bots;
using TankTyrant.Meta;
using TankTyrant.Localization;
using TankTyrant.Pad;

namespace TankTyrant.Presentation.Game {
    public sealed partial class GameApp : MonoBehaviour {
        private void DrawTargetPracticeHud() {
            // Does nothing outside a target-practice match, so the HUD never appears in normal
            // battles.
            if (_tp == null || _controller == null || _controller.CurrentMatch == null || !_controller.CurrentMatch.IsTargetPractice) return;
            ReportTargets(false);
            Match m = _controller.CurrentMatch;
            // Shown remembers the last count that was announced, so the notice fires once per
            // increase rather than every frame.
            if (m.TargetsDown > _tp.Shown) {
                _tp.Shown = m.TargetsDown;
                if (!_tp.CreditsCap && (_tp.Notice == null || Time.unscaledTime - _tp.NoticeAt > 2f)) {
                    _tp.Notice = GameText.Get("tp.target_down", 25);
                    // Back-dating NoticeAt by 2 s makes the 4-second display check below keep the
                    // notice for about 2 s; at time 10, NoticeAt becomes 8 and the notice shows
                    // until 12.
                    _tp.NoticeAt = Time.unscaledTime - 2f;
                }
            }
            // The HUD draws under NeonGui's scaling matrix, and the previous matrix is restored at
            // the end so later GUI code is unaffected.
            Matrix4x4 oldMatrix = GUI.matrix;
            GUI.matrix = NeonGui.Matrix;
            var panel = new Rect(16, 200, 320, 166);
            UiKit.Draw(panel, "panel");
            UiKit.Text(new Rect(panel.x + 14, panel.y + 8, panel.width - 28, 26),
                GameText.Get("tp.title"), 20, TextAnchor.MiddleLeft, UiKit.Gold, 1.5f, UiKit.Heading);
            UiKit.Text(new Rect(panel.x + 14, panel.y + 36, panel.width - 28, 20),
                GameText.Get("tp.session", m.TargetsDown, m.RoundsCleared), 14, TextAnchor.MiddleLeft, Color.white, 0f, UiKit.Body);
            // Progress is counted toward a block of five: Counter plus kills not yet reported,
            // modulo 5. For example, Counter 3, TargetsDown 7 and Reported 6 give (3+1)%5 = 4. A
            // negative Counter drops that term, and the daily-cap text replaces the count
            // entirely.
            string progress = _tp.DailyCap ? GameText.Get("tp.daily_cap")
                : _tp.Counter >= 0 ? GameText.Get("tp.progress", (_tp.Counter + (m.TargetsDown - _tp.Reported)) % 5)
                : GameText.Get("tp.progress", (m.TargetsDown - _tp.Reported) % 5);
            UiKit.Text(new Rect(panel.x + 14, panel.y + 58, panel.width - 28, 36),
                progress, 12, TextAnchor.UpperLeft, UiKit.Muted, 0f, UiKit.Body);
            if (_tp.CreditsCap)
                UiKit.Text(new Rect(panel.x + 14, panel.y + 92, panel.width - 28, 30),
                    GameText.Get("tp.credits_cap"), 11, TextAnchor.UpperLeft, UiKit.Muted, 0f, UiKit.Body);
            // The wind row: strength, direction and the random toggle.
            float row = panel.y + 124;
            UiKit.Text(new Rect(panel.x + 14, row, 70, 28), GameText.Get("tp.wind"), 14, TextAnchor.MiddleLeft, Color.white, 0f, UiKit.Body);
            // A negative strength means random wind, so the random label is shown instead of a
            // number and an arrow.
            int strength = m.TargetWindStrength;
            string windText = strength < 0 ? GameText.Get("tp.wind_random") : $"{strength} {Arrow(m.TargetWindDegrees)}";
            UiKit.Text(new Rect(panel.x + 74, row, 80, 28), windText, 15, TextAnchor.MiddleLeft, Color.white, -1f);
            // current clamps random (negative) wind to 0 so the −, + and rotate buttons work from
            // a real value; − floors at 0 and + caps at 20.
            int current = Mathf.Max(0, strength);
            if (UiKit.Button(new Rect(panel.x + 156, row, 34, 28), "−", UiKit.Kind.Plate))
                SetWind(Mathf.Max(0, current - 1), m.TargetWindDegrees);
            if (UiKit.Button(new Rect(panel.x + 194, row, 34, 28), "+", UiKit.Kind.Plate))
                SetWind(Mathf.Min(20, current + 1), m.TargetWindDegrees);
            if (UiKit.Button(new Rect(panel.x + 232, row, 34, 28), "↻", UiKit.Kind.Plate))
                SetWind(current, (m.TargetWindDegrees + 45) % 360);
            if (UiKit.Button(new Rect(panel.x + 270, row, 40, 28), "?", UiKit.Kind.Plate))
                SetWind(strength < 0 ? _tpWind : -1, m.TargetWindDegrees);
            HoverText.Request(new Rect(panel.x + 270, row, 40, 28), GameText.Get("tp.wind_random"));
            if (_tp.Notice != null && Time.unscaledTime - _tp.NoticeAt < 4f) {
                float w = NeonGui.Width;
                UiKit.Text(new Rect(0, 150, w, 50), _tp.Notice, 30, TextAnchor.MiddleCenter, UiKit.Gold, 2.5f, UiKit.Heading);
            }
            GUI.matrix = oldMatrix;

            // Wind changes go through the controller as a SetWind input (Value = strength, Value2
            // = degrees) rather than editing the match directly.
            void SetWind(int value, int degrees) =>
                _controller.RequestInput(new MatchInput { Kind = InputKind.SetWind, Value = value, Value2 = degrees });
        }

        /// <summary>
        /// The intro waits until a named player is in the hub and no other popup, offer, reward
        /// screen or tour step is pending, so those all take precedence over it.
        /// </summary>
        private bool TessIntroDue =>
            !_profile.TessIntroSeen && !string.IsNullOrEmpty(_profile.PlayerName) && _screen == Screen.Hub
            && !WelcomeDue && !TutorialOfferDue && !WarningDue && !RewardsShown && _tourStep < 0
            && !_battlePopup && !ResultReadyShown && !VisitDone() && !ResumeOfferDue;

        private void DrawTessIntro(float w, float h) {
            if (!TessIntroDue) return;
            NeonGui.Fill(new Rect(0, 0, w, h), new Color(0.02f, 0.01f, 0.05f, 0.72f));
            var box = new Rect(w / 2f - 340f, h / 2f - 170f, 680f, 340f);
            UiKit.Window(box, UiKit.Gold);
            var portrait = new Rect(box.x + 20, box.y + 20, 220, box.height - 40);
            NeonGui.Fill(portrait, new Color(1, 1, 1, 0.04f));
            // The portrait bobs ±3 px on a sine at 2 rad/s, repeating about every 3.14 s of
            // unscaled time.
            float bob = Mathf.Sin(Time.unscaledTime * 2f) * 3f;
            ChibiPainter.Draw(new Rect(portrait.x + 4, portrait.y + 10 + bob, portrait.width - 8, portrait.height - 20), GuideScreen.Helper(), false, false);
            float x = portrait.xMax + 24;
            float tw = box.xMax - 24 - x;
            UiKit.Text(new Rect(x, box.y + 24, tw, 40), GameText.Get("tess.intro_title"), 30, TextAnchor.MiddleLeft, UiKit.Gold, 2f);
            TextFit.Label(new Rect(x, box.y + 74, tw, 180),
                GameText.Get(_profile.NoobMode ? "tess.intro_text_kid" : "tess.intro_text"),
                new GUIStyle(NeonGui.Label) { wordWrap = true, fontSize = 17, alignment = TextAnchor.UpperLeft });
            if (UiKit.Button(new Rect(x, box.yMax - 64, Mathf.Min(tw, 280f), 44),
                    GameText.Get(_profile.NoobMode ? "tess.intro_ok_kid" : "tess.intro_ok"), UiKit.Kind.Primary, null, 18))
                Seen();

            // Persisting TessIntroSeen makes TessIntroDue false from then on, so the intro appears
            // once per profile.
            void Seen() {
                _profile.TessIntroSeen = true;
                ProfileStore.Save(_profile);
                GameAudio.Play("klik", 0.5f);
                PopupDone();
            }
        }

        /// <summary>
        /// Team size and difficulty are forced to 1 and 0 only for the StartTrainingGrounds call
        /// and then restored, so the player's own settings survive the tutorial.
        /// </summary>
        private void StartBattleTutorial() {
            // The tutorial is always played solo on the easiest level.
            int size = _teamSize, level = _difficulty;
            _teamSize = 1;
            _difficulty = 0;
            _tutorial = new BattleTutorial();
            _battlePopup = false;
            StartTrainingGrounds();
            _teamSize = size;
            _difficulty = level;
            _profile.TutorialOffered = true;
            ProfileStore.Save(_profile);
        }

        private void AdvanceTutorial() {
            BattleTutorial tut = _tutorial;
            // Nothing happens without a tutorial and its controller, or once the step index has
            // run past BattleSteps.
            if (tut == null || tut.Controller == null || tut.Step >= BattleSteps.Length) return;
            MatchController c = tut.Controller;
            Match m = c.CurrentMatch;
            if (m == null) return;
            TutorialStep st = BattleSteps[tut.Step];
            // mineNow is true only while the local tank is active and in the Aiming phase.
            bool mineNow = m.ActiveTank == c.LocalTankIndex && m.Phase == MatchPhase.Aiming;
            // Steps that need the player's turn wait until the local tank is active in Aiming.
            if (st.MyTurn && !mineNow) return;
            // Each wait kind maps to a condition. Aim needs the aim to move at least 5 from
            // AimAtStart; for example, a start of 40 completes at 45 or 35. Drive needs more than
            // 3 units moved this turn. Any kind without a case, including Next, never completes
            // here and is advanced only by the card's button.
            bool done = st.Wait switch {
                Wait.Aim   => tut.AimAtStart >= 0 && Mathf.Abs(c.LocalAim - tut.AimAtStart) >= 5,
                Wait.Fire  => tut.Fired,
                Wait.Landed => tut.TurnPassed,
                Wait.Drive => c.LocalTankIndex >= 0 && m.Tanks[c.LocalTankIndex].MovedThisTurn > Fix64.FromInt(3),
                Wait.OtherShot => tut.OtherShotFired,
                Wait.Item  => tut.ItemUsed,
                _          => false,
            };
            // AimAtStart is captured after the switch, so on the first frame of an Aim step done
            // is false and movement is measured from this frame's aim.
            if (st.Wait == Wait.Aim && tut.AimAtStart < 0) tut.AimAtStart = c.LocalAim;
            if (done) NextTutorialStep();
        }

        private void NextTutorialStep() {
            BattleTutorial tut = _tutorial;
            tut.Step++;
            // Resetting AimAtStart to -1 lets the next Aim step capture a fresh starting aim.
            tut.AimAtStart = -1;
            // OtherShotFired is cleared on entering an OtherShot step, so a shot fired during an
            // earlier step doesn't count.
            if (tut.Step < BattleSteps.Length && BattleSteps[tut.Step].Wait == Wait.OtherShot)
                tut.OtherShotFired = false;
            GameAudio.Play("klik", 0.6f);
            if (tut.Step >= BattleSteps.Length) {
                // first must be read before EndTutorial, which sets TutorialDone to true.
                bool first = !_profile.TutorialDone;
                EndTutorial();
                // With a controller the match leaves practice mode and is played out at once;
                // otherwise the free match is stopped.
                if (_controller != null) {
                    _controller.Practice = false;
                    _controller.PlayOutNow();
                } else StopFreeMatch();
                // _tutorialJustDone makes TutorialOfferDue true, which shows the completion popup
                // in the hub.
                _tutorialJustDone = true;
                _tutorialFind = null;
                if (first) {
                    // A first completion is rewarded with a random rare cosmetic the player doesn't own yet.
                    System.Collections.Generic.List<string> rare = NewToYou(ChibiCatalog.Locked(_profile))
                        .Where(k => ChibiCatalog.ByKey(k)?.rarity == "zeldzaam").ToList();
                    // When no candidate remains, _tutorialFind stays null and the completion popup
                    // shows no find.
                    if (rare.Count > 0) {
                        _tutorialFind = rare[new System.Random().Next(rare.Count)];
                        _profile.OwnedCosmetics.Add(_tutorialFind);
                        ProfileStore.Save(_profile);
                    }
                }
                GameAudio.Play("charm_rinkel", 0.8f);
            }
        }

        private void EndTutorial() {
            if (_tutorial == null) return;
            _tutorial = null;
            _profile.TutorialDone = true;
            _profile.TutorialOffered = true;
            ProfileStore.Save(_profile);
        }


        private static string TutorialText(string key) {
            // Local helper that returns the pad button name for an action, used to fill in the
            // pad-specific texts.
            static string N(PadAction a) => PadInput.Name(a);
            // Without a pad every key uses its ".text" entry; with a pad, the listed keys switch
            // to ".text_pad" variants that have button names filled in, and the rest fall back to
            // ".text".
            if (!PadInput.UsingPad) return GameText.Get("tutorial." + key + ".text");
            switch (key) {
                case "aim":   return GameText.Get("tutorial.aim.text_pad",
                                  N(PadAction.AimUp), N(PadAction.AimDown));
                case "fire":  return GameText.Get("tutorial.fire.text_pad", N(PadAction.Fire));
                case "drive": return GameText.Get("tutorial.drive.text_pad");
                case "shots": return GameText.Get("tutorial.shots.text_pad",
                                  N(PadAction.PrevShot), N(PadAction.NextShot));
                case "heal":  return GameText.Get("tutorial.heal.text_pad",
                                  N(PadAction.SelfHeal), N(PadAction.AbilityWheel));
                default:      return GameText.Get("tutorial." + key + ".text");
            }
        }

        /// <summary>De verklarende kaart.</summary>
        private void DrawTutorialPanel() {
            // The pad-next flag is cleared on every call and set again only at the end, so it is
            // true only while a Next-type card is actually drawn.
            MatchController.PadTutorialNext = false;
            // The card belongs only to the match controller the tutorial started; other matches
            // skip it.
            if (_tutorial == null || _controller == null || _tutorial.Controller != _controller) return;
            AdvanceTutorial();
            // AdvanceTutorial may finish the last step, and EndTutorial then sets _tutorial to
            // null.
            if (_tutorial == null) return;    // Klaar: Step ≥ Count
            // A negative depth draws the card above GUI drawn at depth 0 or higher.
            GUI.depth = -10;
            UiKit.ApplySkin();
            float s = NeonGui.Scale;
            GUI.matrix = NeonGui.Matrix;
            float w = NeonGui.Width;
            TutorialStep step = BattleSteps[_tutorial.Step];
            UiMarks.Highlight(step.Mark);
            // The time a step first appears is recorded for the ten-second fade below.
            if (_tutorialStepShown != _tutorial.Step) {
                _tutorialStepShown = _tutorial.Step;
                _tutorialStepAt = Time.unscaledTime;
            }
            string text = TutorialText(step.Key);
            var textStyle = new GUIStyle(NeonGui.Label) { wordWrap = true, fontSize = 15, richText = true };
            // The text is measured at 524 px, the 560 px card minus 18 px padding on each side.
            // Card height is 70 plus the text, plus 46 for the Next button row or 14 without it.
            float th = textStyle.CalcHeight(new GUIContent(text), 524f);
            bool needsContinue = step.Wait == Wait.Next;
            var box = new Rect(w / 2f - 280f, 140f, 560f, 70f + th + (needsContinue ? 46 : 14));
            // After ten seconds the card fades unless the mouse is over it.
            bool restingAtEdge = Time.unscaledTime - _tutorialStepAt > 10f && !box.Contains(Event.current.mousePosition);
            Color old = GUI.color;
            GUI.color = new Color(1, 1, 1, restingAtEdge ? 0.3f : 1f);
            // pulse swings between 0 and 1 at 4 rad/s; it drives the glow alpha (0.12 to 0.24) and
            // the current step square's colour.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 4f);
            NeonGui.Fill(new Rect(box.x - 4, box.y - 4, box.width + 8, box.height + 8), new Color(1f, 0.82f, 0.29f, 0.12f + 0.12f * pulse));
            UiKit.Window(box, UiKit.Gold);
            // The squares at the top right should show how far along it is.
            for (int i = 0; i < BattleSteps.Length; i++)
                NeonGui.Fill(new Rect(box.xMax - 18 - (BattleSteps.Length - i) * 14, box.y + 16, 10, 6),
                    i < _tutorial.Step ? UiKit.Gold : i == _tutorial.Step ? Color.Lerp(UiKit.Gold, Color.white, pulse) : new Color(1, 1, 1, 0.15f));
            UiKit.Text(new Rect(box.x + 18, box.y + 6, 240, 24),
                GameText.Get("tutorial.title") + $"  {_tutorial.Step + 1}/{BattleSteps.Length}", 13, TextAnchor.MiddleLeft, UiKit.Gold, 0f, UiKit.Body);
            UiKit.Text(new Rect(box.x + 18, box.y + 30, box.width - 36, 30),
                GameText.Get("tutorial." + step.Key + ".title"), 22, TextAnchor.MiddleLeft, Color.white, 2f);
            TextFit.Label(new Rect(box.x + 18, box.y + 62, box.width - 36, th), text, textStyle);
            MatchController tc = _tutorial.Controller;
            // A my-turn step shows a waiting hint while another tank is active.
            if (step.MyTurn && tc.CurrentMatch != null && tc.CurrentMatch.ActiveTank != tc.LocalTankIndex)
                UiKit.Text(new Rect(box.x + 18, box.yMax - 24, 400, 20),
                    GameText.Get("tutorial.wait_turn"), 12, TextAnchor.MiddleLeft, UiKit.Muted, 0f, UiKit.Body);
            MatchController.PadTutorialNext = step.Wait == Wait.Next;
            var next = new Rect(box.xMax - 134, box.yMax - 40, 116, 30);
            if (step.Wait == Wait.Next) {
                // The pad press is read only during Repaint, so it is checked once per frame
                // rather than once for each GUI event in that frame.
                bool padNext = Event.current.type == EventType.Repaint && PadInput.Pressed(PadAction.EmoteWheel);
                if (UiKit.Button(next,
                        GameText.Get(_tutorial.Step == BattleSteps.Length - 1 ? "tutorial.finish" : "tutorial.next"),
                        UiKit.Kind.Primary) || padNext)
                    NextTutorialStep();
            }
            if (step.Wait == Wait.Next && PadInput.UsingPad) {
                PadButton pb = PadInput.Layout.Get(PadAction.EmoteWheel);
                // The pad glyph is placed just left of the Next button, with an 8 px gap.
                PadGlyph.Draw(new Rect(next.x - PadGlyph.Width(pb, 26) - 8, next.y + 4, PadGlyph.Width(pb, 26), 26), pb);
            }
            GUI.color = old;
        }

        private void StartTour() {
            _tourStep = 0;
            _profile.TutorialOffered = true;
            ProfileStore.Save(_profile);
            // The tour starts at step 0 and opens that step's screen; TutorialOffered is persisted
            // first.
            Navigate(TourSteps[0].Item1);
        }

        /// <summary>
        /// The tour card is 760×176 px, centred and 20 px above the bottom. Next, Back and Close
        /// sit along its bottom edge and are shared by the click handler and the drawing code.
        /// </summary>
        private static Rect TourBox(float w, float h) => new Rect(w / 2f - 380f, h - 196f, 760f, 176f);
        private static Rect TourNext(Rect box) => new Rect(box.xMax - 150, box.yMax - 44, 130, 34);
        private static Rect TourBack(Rect box) => new Rect(box.xMax - 290, box.yMax - 44, 130, 34);
        private static Rect TourClose(Rect box) => new Rect(box.x + 20, box.yMax - 44, 130, 34);

        /// <summary>
        /// The tour is hidden during play and on the result screen but keeps its step, so it
        /// reappears afterwards.
        /// </summary>
        private bool TourShown => _tourStep >= 0 && _screen != Screen.Playing && _screen != Screen.Result;

        /// <summary>Handles the tour card's buttons on mouse-down, before anything below it sees the click.</summary>
        private void HandleTourClick(float w, float h) {
            Event e = Event.current;
            if (!TourShown || e.type != EventType.MouseDown || !TourBox(w, h).Contains(e.mousePosition)) return;
            Rect box = TourBox(w, h);
            // On the last step only Next is offered and Close is not, so a finish always goes
            // through Onboarding.Finish.
            bool last = _tourStep == TourSteps.Length - 1;
            if (TourNext(box).Contains(e.mousePosition)) {
                GameAudio.Play("klik", 0.5f);
                // On the last step Next finishes the tour for good (its gift is then due); Close is not offered there.
                if (last) {
                    _tourStep = -1;
                    Onboarding.Finish(_profile);
                    ProfileStore.Save(_profile);
                } else {
                    _tourStep++;
                    Navigate(TourSteps[_tourStep].Item1);
                }
            } else if (_tourStep > 0 && TourBack(box).Contains(e.mousePosition)) {
                _tourStep--;
                Navigate(TourSteps[_tourStep].Item1);
            } else if (!last && TourClose(box).Contains(e.mousePosition)) {
                _tourStep = -1;
            }
            // Any mouse-down inside the card is consumed, even one that hits no button, so
            // controls underneath never react to it.
            e.Use();
        }

        private void DrawTourCard(float w, float h) {
            // The card draws only during Repaint; the mouse-down that picks a button is handled
            // and consumed first by HandleTourClick.
            if (!TourShown || Event.current.type != EventType.Repaint) return;
            // Each tour step holds the screen to navigate to, its text key and the UI mark to
            // highlight.
            var (_, key, mark) = TourSteps[_tourStep];
            UiMarks.Highlight(mark);
            Rect box = TourBox(w, h);
            NeonGui.Fill(new Rect(box.x - 4, box.y - 4, box.width + 8, box.height + 8), new Color(0, 0, 0, 0.35f));
            UiKit.Window(box, UiKit.Gold);
            UiKit.Text(new Rect(box.x + 20, box.y + 10, 300, 24),
                GameText.Get("tour.title") + $"  {_tourStep + 1}/{TourSteps.Length}", 15, TextAnchor.MiddleLeft, UiKit.Gold, 0f, UiKit.Body);
            UiKit.Text(new Rect(box.x + 20, box.y + 34, box.width - 40, 30),
                GameText.Get("tour." + key + ".title"), 24, TextAnchor.MiddleLeft, Color.white, 1.5f);
            TextFit.Label(new Rect(box.x + 20, box.y + 66, box.width - 40, 64),
                GameText.Get("tour." + key + ".text"), new GUIStyle(NeonGui.Label) { wordWrap = true, fontSize = 15 });
            bool last = _tourStep == TourSteps.Length - 1;
            if (UiKit.Button(TourNext(box), GameText.Get(last ? "tour.finish" : "tutorial.next"), UiKit.Kind.Primary)) {
                if (last) {
                    _tourStep = -1;
                    return;
                }
                _tourStep++;
                Navigate(TourSteps[_tourStep].Item1);
                return;
            }
            if (_tourStep > 0 && UiKit.Button(TourBack(box), GameText.Get("tour.back"), UiKit.Kind.Plate, null, 14)) {
                _tourStep--;
                Navigate(TourSteps[_tourStep].Item1);
                return;
            }
            if (!last && UiKit.Button(TourClose(box), GameText.Get("tour.close"), UiKit.Kind.Plate, null, 14))
                _tourStep = -1;
        }

        /// <summary>
        /// The completion popup waits for a named player in the hub with no welcome, tour or battle
        /// popup in the way.
        /// </summary>
        private bool TutorialOfferDue =>
            _tutorialJustDone && !string.IsNullOrEmpty(_profile.PlayerName) && !WelcomeDue
            && _screen == Screen.Hub && _tourStep < 0 && !_battlePopup;

        private void DrawTutorialOffer(float w, float h) {
            // A pending tutorial request starts the battle tutorial once the hub is free of other
            // popups. The flag is cleared first so the tutorial starts only once.
            if (_tutorialPending && _screen == Screen.Hub && !WelcomeDue && !_battlePopup && !RewardsShown && _tutorial == null) {
                _tutorialPending = false;
                StartBattleTutorial();
                return;
            }
            if (!TutorialOfferDue) return;
            NeonGui.Fill(new Rect(0, 0, w, h), new Color(0.03f, 0.02f, 0.05f, 0.7f));
            var box = new Rect(w / 2f - 300f, h / 2f - 140f, 600f, 280f);
            UiKit.Window(box, UiKit.Gold);
            if (_tutorialJustDone) {
                UiKit.Text(new Rect(box.x, box.y + 20, box.width, 40),
                    GameText.Get("tutorial.done_title"), 32, TextAnchor.MiddleCenter, UiKit.Gold, 2f);
                // The description shrinks from 90 to 46 px when there is a find, making room for
                // the find panel at y + 120.
                TextFit.Label(new Rect(box.x + 40, box.y + 70, box.width - 80, _tutorialFind != null ? 46 : 90),
                    GameText.Get("tutorial.done_text"),
                    new GUIStyle(NeonGui.Label) { wordWrap = true, fontSize = 16, alignment = TextAnchor.UpperCenter });
                if (_tutorialFind != null) {
                    var find = new Rect(box.x + 40, box.y + 120, box.width - 80, 70);
                    UiKit.Inset(find);
                    MatchReportView.DrawFind(find, _tutorialFind);
                }
                if (UiKit.Button(new Rect(box.x + 40, box.yMax - 70, box.width - 80, 46),
                        GameText.Get("tour.close"), UiKit.Kind.Primary, null, 20)) {
                    // Clearing both fields makes TutorialOfferDue false, which closes the popup.
                    _tutorialJustDone = false;
                    _tutorialFind = null;
                    PopupDone();
                }
            }
        }

        /// <summary>
        /// Seconds since the victory intro ended; a negative _victoryEnd is treated as 0, making
        /// this the plain screen time.
        /// </summary>
        private float ResultTime => _screenTime - Mathf.Max(0f, _victoryEnd);

        /// <summary>The titles earned in a won match, the most valuable first.</summary>
        private static List<TitleCount> VictoryTitles(MatchRecord record) {
            var titles = new List<TitleCount>();
            // A missing record, missing rewards, a non-winning outcome or a deserted match all
            // give an empty list.
            if (record?.Rewards?.Titles == null || record.Outcome <= 0 || record.Deserted) return titles;
            foreach (TitleCount t in record.Rewards.Titles)
                if (t.Count > 0) titles.Add(t);
            // Sorted by Credits, highest first.
            titles.Sort((a, b) => b.Credits.CompareTo(a.Credits));
            return titles;
        }

        private static float VictoryIntroLength(MatchRecord record) {
            List<TitleCount> titles = VictoryTitles(record);
            if (titles.Count == 0) return 0f;
            // The first emblem appears at EmblemFirstAt, one interval is added per title, and
            // VictoryHold is added at the end; with no titles the intro takes no time.
            return EmblemFirstAt + titles.Count * EmblemEvery + VictoryHold;
        }
    }
}
