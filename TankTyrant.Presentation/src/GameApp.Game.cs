/*
 * Runs the onboarding hint box, the rewards popup and the onboarding task list for the game's UI.
 * HintBox works out where the hint sits: a saved or default spot, clamped to the screen and nudged
 * off the element it points at. HandleHintClick (input) and DrawHint (painting, on repaint only)
 * both take their button rects from HintGo, HintNext, HintAlt and NextRect, so hit areas and drawn
 * buttons always match. CheckDayTwo and ClaimTourGift fill the pending-reward fields alongside
 * _chestRewards and _streakShown. DrawRewards lists those rewards and clears every one of them
 * when OK is pressed. DrawTaskList fits as many task rows as the given area allows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Meta;
using UnityEngine;
using static TankTyrant.Presentation.Game.GuideScreen;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class GameApp
    {
        /// <summary>
        /// True while any of the four reward sources holds something; the OK button in DrawRewards
        /// resets all four at once.
        /// </summary>
        bool RewardsPending => _chestRewards.Count > 0 || _streakShown != null || _dayTwoTier > 0 || _tourGiftPaid;
        /// <summary>
        /// Because &amp;&amp; short-circuits, VisitDone, and with it TrackVisit, runs only when
        /// every earlier condition already holds.
        /// </summary>
        bool RewardsShown => RewardsPending && _screen == Screen.Hub && _profile != null && !string.IsNullOrEmpty(_profile.PlayerName)
            && !WelcomeDue && !TutorialOfferDue && !WarningDue && !NameRejectedDue && !_battlePopup && !ResultReadyShown && _tourStep < 0 && _tutorial == null && !VisitDone();

        /// <summary>
        /// The returned flag is read after TrackVisit has run, so it is whatever that call left
        /// behind.
        /// </summary>
        bool VisitDone()
        {
            TrackVisit();
            return _visitPopupDone;
        }

        Rect HintBox(float w, float h)
        {
            // The saved position is read from PlayerPrefs only on the first call; -1 is the
            // default for a missing key.
            if (!_hintMoved)
            {
                _hintMoved = true;  // read the saved spot once
                _hintAt = new Vector2(PlayerPrefs.GetFloat("tt.hintX", -1f), PlayerPrefs.GetFloat("tt.hintY", -1f));
            }
            var boxH = HintHeight();    // grows with the text
            // A negative x means nothing was saved, so the box is centred 330 px left of the
            // middle, 150 px above the bottom; at 1280×720 that is (310, 570).
            var pos = _hintAt.x < 0 ? new Vector2(w / 2f - 330f, h - 150f) : _hintAt;
            // Max(0, …) keeps the clamp range valid when the screen is smaller than the box,
            // pinning it to the top-left edge instead.
            var r = new Rect(Mathf.Clamp(pos.x, 0, Mathf.Max(0, w - HintW)), Mathf.Clamp(pos.y, 0, Mathf.Max(0, h - boxH)), HintW, boxH);
            var step = HintNow();
            // Nudging is skipped during a drag so the box stays under the pointer.
            if (step != null && !_hintDragging)
                foreach (var m in HintMark(step).Split('|'))    // move off the first highlighted rect it covers
                    if (UiMarks.TryGet(m, out var cr) && cr.Overlaps(r))
                    {
                        // Moves the box 12 px below the target if it fits there, otherwise 12 px
                        // above it, but never above the screen top. With yMax 500, boxH 200 and h
                        // 720: 512 + 200 = 712 ≤ 720, so y becomes 512.
                        r.y = cr.yMax + 12f + boxH <= h ? cr.yMax + 12f : Mathf.Max(0f, cr.y - 12f - boxH);
                        break;
                    }
            // Keep clear of the battle popup's start button.
            if (step != null && !_hintDragging && _battlePopup && UiMarks.TryGet("battle.start", out var battle) && battle.Overlaps(r))
                r.y = battle.yMax + 8f + boxH <= h ? battle.yMax + 8f : Mathf.Max(0f, battle.y - 8f - boxH);
            // The battle-start check comes after the marked-target nudge, so it decides the final
            // spot when both apply.
            return r;
        }
        /// <summary>
        /// The buttons are anchored to the box's bottom-right corner and laid out right to left: Go
        /// is 146 wide with a 14 px margin, then Next (108), then Alt (170), with 8 px gaps.
        /// </summary>
        static Rect HintGo(Rect r) => new Rect(r.xMax - 160f, r.yMax - 44f, 146f, 34f);
        static Rect HintNext(Rect r) => new Rect(r.xMax - 160f - 108f - 8f, r.yMax - 44f, 108f, 34f);
        /// <summary>
        /// When casual mode is offered, Next moves left of the Go slot; otherwise it takes the
        /// rightmost slot, 14 px from the edge.
        /// </summary>
        Rect NextRect(Rect r, OnboardingStep step) => OffersCasual(step) ? HintNext(r)
            : new Rect(r.xMax - 14f - 108f, r.yMax - 44f, 108f, 34f);
        static Rect HintAlt(Rect r) => new Rect(r.xMax - 160f - 108f - 8f - 170f, r.yMax - 44f, 170f, 34f);
        /// <summary>
        /// Once SwitchToCasual turns EasyMode on, the offer no longer appears on the modules step.
        /// </summary>
        bool OffersCasual(OnboardingStep step) => step.Id == "modules" && !_profile.EasyMode;
        void SwitchToCasual()
        {
            // Turns easy mode on, drops the pending confirmation and saves the profile straight
            // away.
            ProgressOps.Run(_profile, ProgressOps.SetEasyOp(true));
            _casualAsk = false;
            ProfileStore.Save(_profile);
        }

        /// <summary>
        /// Each access builds a new style whose font size depends on Arcade.
        /// </summary>
        static GUIStyle HintTextStyle => new GUIStyle(NeonGui.Label)
        {
            wordWrap = true, fontSize = Arcade ? 22 : 16, alignment = TextAnchor.UpperLeft, richText = true,
        };
        static GUIStyle HintTaskStyle => new GUIStyle(NeonGui.Small)
        {
            wordWrap = true, fontSize = Arcade ? 20 : 13, alignment = TextAnchor.MiddleLeft, richText = true,
        };
        List<string> KidHint(OnboardingStep step) => KidKeys("onboarding." + step.Id);
        /// <summary>
        /// GameText.Get is compared against its own key to detect a missing text. A noob variant
        /// wins over a casual one, and the plain key is the fallback; for step "shop" and part
        /// "task", "onboarding.shop.task.noob" is tried first.
        /// </summary>
        string HintText(OnboardingStep step, string part)
        {
            var key = "onboarding." + step.Id + "." + part;
            if (_profile.NoobMode)
            {
                var noob = GameText.Get(key + ".noob");
                if (noob != key + ".noob") return noob;
            }
            if (_profile.EasyMode)
            {
                var casual = GameText.Get(key + ".casual");
                if (casual != key + ".casual") return casual;
            }
            return GameText.Get(key);
        }

        // Casual players are pointed at the garage for the shop step, noob players at the
        // hub's rank and tank spots for the leaderboard and class-level steps.
        string HintMark(OnboardingStep step) => _profile.EasyMode && step.Id == "shop" ? "garage.slots|nav.garage"
            : _profile.NoobMode && step.Id == "leaderboard" ? "hub.rank|nav.leaderboard"
            : _profile.NoobMode && step.Id == "class_levels" ? "hub.tank" : step.Mark;
        /// <summary>
        /// No task gives an empty line. An open task shows its reward, as a glyph plus KidAmount in
        /// Arcade or with thousands grouping otherwise (1500 → "1,500"). A finished task shows a
        /// green tick.
        /// </summary>
        string HintTask(OnboardingStep step) => step.Task == null ? ""
            : !Onboarding.TaskDone(_profile, step.Id)
                ? GameText.Get("onboarding.task_line", HintText(step, "task"),
                    Arcade ? "\uE000 " + KidAmount.Format(step.Reward, false) : step.Reward.ToString("N0"))
                : "<color=" + Palette.Good("#7CC6A4") + ">✓ " + HintText(step, "task") + "</color>";
        /// <summary>
        /// Kid lines take precedence over the plain hint text, just as DrawHint draws them.
        /// </summary>
        float HintTextHeight(OnboardingStep step, float width)
        {
            var lines = KidHint(step);
            return lines.Count > 0 ? KidLinesHeight(lines, HintTextStyle, width)
                : HintTextStyle.CalcHeight(new GUIContent(HintText(step, "hint")), width);
        }
        /// <summary>
        /// With no step the box keeps its minimum height of 134.
        /// </summary>
        float HintHeight()
        {
            var step = HintNow();
            if (step == null) return 134f;
            var text = HintTextHeight(step, 524f);
            var task = HintTaskStyle.CalcHeight(new GUIContent(HintTask(step)), 254f);
            // Stacks the 38 px header, the text, an 8 px gap, the task line (at least 44), 4 px
            // and 30 more when casual is offered. With text 60 and task 20: 38 + 60 + 8 + 44 + 4 =
            // 154.
            return Mathf.Max(134f, 38f + text + 8f + Mathf.Max(44f, task + 10f) + 4f + (OffersCasual(step) ? 30 : 0));
        }

        void HandleHintClick(float w, float h)
        {
            var e = Event.current;
            // During a drag every drag or release event is consumed here, and both type and
            // rawType are checked for the release.
            if (_hintDragging)
            {
                if (e.type == EventType.MouseDrag) { _hintAt = e.mousePosition - _hintGrab; e.Use(); }
                else if (e.type == EventType.MouseUp || e.rawType == EventType.MouseUp)
                {
                    _hintDragging = false;
                    // The saved spot is taken from HintBox, so it is the clamped and nudged
                    // position rather than the raw pointer position.
                    var r = HintBox(w, h);
                    _hintAt = new Vector2(r.x, r.y);
                    PlayerPrefs.SetFloat("tt.hintX", _hintAt.x);        // remembered across sessions
                    PlayerPrefs.SetFloat("tt.hintY", _hintAt.y);
                    e.Use();
                }
                return;
            }
            // Only a mouse-down inside the box is handled; other events pass through untouched.
            if (e.type != EventType.MouseDown || !HintBox(w, h).Contains(e.mousePosition)) return;
            var step = HintNow();
            if (step == null) return;
            var r2 = HintBox(w, h);
            // While the casual confirmation is up, Go accepts and Next backs out. Any other click
            // in the box is swallowed and does not start a drag.
            if (_casualAsk && OffersCasual(step))
            {
                if (HintGo(r2).Contains(e.mousePosition)) { GameAudio.Play("klik", 0.5f); SwitchToCasual(); }
                else if (HintNext(r2).Contains(e.mousePosition)) { GameAudio.Play("klik", 0.5f); _casualAsk = false; }
                e.Use();
                return;
            }
            // The Alt button only opens the confirmation; the switch itself happens through Go.
            if (OffersCasual(step) && HintAlt(r2).Contains(e.mousePosition)) { GameAudio.Play("klik", 0.5f); _casualAsk = true; e.Use(); return; }

            // Next closes the hint. A left-button press elsewhere starts a drag; other buttons are
            // consumed and do nothing.
            if (NextRect(r2, step).Contains(e.mousePosition))
                CloseHint(step);
            else if (e.button == 0)
            {
                _hintDragging = true;
                // Storing the grab offset keeps the box from jumping so its corner sits under the
                // pointer.
                _hintGrab = e.mousePosition - new Vector2(r2.x, r2.y);
            }
            e.Use();
        }

        void CloseHint(OnboardingStep step)
        {
            GameAudio.Play("klik", 0.5f);
            // The seen state is recorded and saved before PopupDone lets the next popup take over.
            Onboarding.SeeHint(_profile, step.Id);
            ProfileStore.Save(_profile);
            PopupDone();
        }

        void GoToTask(OnboardingStep step)
        {
            // Casual players do the shop step in the garage.
            if (_profile.EasyMode && step.Id == "shop") { Navigate("garage"); return; }
            switch (step.Page)
            {
                case "tree": Navigate("garage"); _meta.ShowTreeTab(); break;
                // Shop tab 0 holds modules and tab 1 holds kits.
                case "shop-modules": Navigate("shop"); _meta.ShopTab = 0; break;
                case "shop-kits": Navigate("shop"); _meta.ShopTab = 1; break;
                case "hub": break;     // already here — the hint is enough
                default: Navigate(step.Page); break;
            }
        }

        void DrawHint(float w, float h)
        {
            // Painting only happens on Repaint; clicks are handled in HandleHintClick using the
            // same rects.
            if (Event.current.type != EventType.Repaint) return;
            var step = HintNow();
            if (step == null) return;
            // Picks the first mark that is currently registered, or null if none of them is.
            var mark = HintMark(step).Split('|').FirstOrDefault(m => UiMarks.TryGet(m, out _));
            UiMarks.Highlight(mark);
            if (mark != null && UiMarks.TryGet(mark, out var target))
            {
                // A bobbing arrow below the target when there is room, above it otherwise.
                var bob = Mathf.Sin(Time.unscaledTime * 5f) * 4f;
                // The arrow goes below the target when there is room; at h = 720 that means a
                // target bottom above 520.
                bool below = target.yMax + 40f < h - 160f;
                UiKit.Text(below ? new Rect(target.center.x - 16, target.yMax + 10 + bob, 32, 30)
                    : new Rect(target.center.x - 16, target.y - 40 - bob, 32, 30), below ? "▲" : "▼",
                    28, TextAnchor.MiddleCenter, UiKit.Gold, 2f);
            }
            var r = HintBox(w, h);
            NeonGui.Fill(new Rect(r.x - 4, r.y - 4, r.width + 8, r.height + 8), new Color(0.0f, 0f, 0f, 0.35f));
            UiKit.Window(r, UiKit.Gold);
            var portrait = new Rect(r.x + 10, r.y + 8, 96f, r.height - 16f);
            NeonGui.Fill(portrait, new Color(1, 1, 1, 0.04f));
            var bobY = Mathf.Sin(Time.unscaledTime * 2f) * 2f;
            ChibiPainter.Draw(new Rect(portrait.x + 2, portrait.y + 4 + bobY, portrait.width - 4, portrait.height - 8), Helper(), false, false);
            var textX = r.x + HintTextX;
            UiKit.Text(new Rect(textX, r.y + 8f, r.xMax - 14f - textX, 22f), GameText.Get("onboarding.tess"), Arcade ? 20 : 14,
                TextAnchor.MiddleLeft, UiKit.Gold, 0f, UiKit.Body);
            // The text area stops 6 px above the button row, and 30 px higher when casual is
            // offered, to make room for the task line drawn 28 px above Next.
            var btnTop = HintNext(r).y - 6f - (OffersCasual(step) ? 30 : 0);
            bool ask = _casualAsk && OffersCasual(step);
            // Clears a stale confirmation once the current step no longer offers casual mode.
            if (!OffersCasual(step)) _casualAsk = false;
            var textRect = new Rect(textX, r.y + 38f, r.xMax - 14f - textX, btnTop - r.y - 38f);
            var kidLines = ask ? null : KidHint(step);
            if (kidLines != null && kidLines.Count > 0) DrawKidLines(textRect, kidLines, HintTextStyle);
            else UiKit.Label(textRect, ask ? GameText.Get("onboarding.casual_sure") : HintText(step, "hint"), HintTextStyle);
            if (ask)
            {
                UiKit.Button(HintGo(r), GameText.Get("onboarding.casual_yes"), UiKit.Kind.Primary, null, 15);
                UiKit.Button(HintNext(r), GameText.Get("onboarding.casual_jk"), UiKit.Kind.Plate, null, 14);
                // Returning here leaves out the task line, the Next button and its close tip while
                // the confirmation is shown.
                return;
            }
            else
            {
                if (OffersCasual(step)) UiKit.Label(new Rect(textX, HintNext(r).y - 28f, r.xMax - 14f - textX, 24f),
                    HintTask(step), HintTaskStyle);
                else
                {
                    // The task sits left of the Next button, bottom-aligned.
                    var workW = NextRect(r, step).x - 8f - textX;
                    var workH = Mathf.Max(34f, HintTaskStyle.CalcHeight(new GUIContent(HintTask(step)), workW));
                    UiKit.Label(new Rect(textX, r.yMax - 10f - workH, workW, workH), HintTask(step), HintTaskStyle);
                }
                // Hints shown as kid lines use the "done" caption instead of "next".
                UiKit.Button(NextRect(r, step), GameText.Get(kidLines != null && kidLines.Count > 0 ? "mini.done" : "onboarding.next"),
                    UiKit.Kind.Primary, null, Arcade ? 20 : 14);
                if (OffersCasual(step))
                    UiKit.Button(HintAlt(r), GameText.Get("onboarding.casual_offer"), UiKit.Kind.Plate, null, 13);
            }
            HoverText.Request(NextRect(r, step), GameText.Get("onboarding.close_tip"));
        }

        void CheckDayTwo()
        {
            // The check runs at most once, because the flag is set before any work is done, and
            // only on the hub for a named player.
            if (_dayTwoChecked || _screen != Screen.Hub || string.IsNullOrEmpty(_profile.PlayerName)) return;
            _dayTwoChecked = true;  // checked once per visit
            var now = DateTime.Now;
            var tier = Onboarding.ClaimDayTwo(_profile, now);
            // The profile is saved even when no tier was claimed; a tier above zero makes
            // RewardsPending true.
            ProfileStore.Save(_profile);
            if (tier > 0) { _dayTwoTier = tier; ProgressOps.Record(_profile, ProgressOps.DayTwoOp(now)); }
        }

        /// One-time tyrium gift for finishing the tour.
        void ClaimTourGift()
        {
            // Setting the asked flag first means a failed or null reply is not retried.
            if (_tourGiftAsked || _screen != Screen.Hub || !Onboarding.TourGiftDue(_profile)) return;
            _tourGiftAsked = true;
            GameServer.ClaimTourGift(_profile, paid =>
            {
                // A null reply leaves the gift due; false still marks it received, but adds
                // nothing to the popup.
                if (paid == null) return;
                Onboarding.TourGiftReceived(_profile);
                ProfileStore.Save(_profile);
                _tourGiftPaid = paid == true;
            });
        }

        /// <summary>
        /// Rows come in a fixed order: streak, day two, then the tour gift.
        /// </summary>
        List<(string, string)> RewardRows()
        {
            var rows = new List<(string, string)>();
            if (_streakShown != null)
            {
                var streak = _streakShown.Value;
                // The streak count in Item1 is 1-based, so it is shifted down by one before going
                // to StreakGift.
                rows.Add((GameText.Get("streak.title", streak.Item1), StreakGift(streak.Item1 - 1, streak.Item2)));
            }
            if (_dayTwoTier > 0)
                rows.Add((GameText.Get("onboarding.day2_title"), GameText.Get("rewards.day2_token",
                    "<color=" + StatFormat.LevelColor(_dayTwoTier) + ">" + GameText.Get(ItemLevels.NameKeys[_dayTwoTier]) + "</color>")));
            if (_tourGiftPaid)
                rows.Add((GameText.Get("rewards.tour_label"), GameText.Get("rewards.tour_tyrium", string.Format("<color=#C9A2FF>◆ {0}</color>", 100))));
            return rows;
        }

        /// <summary>
        /// A reward row's height: its text wrapped in the 392-pixel text column plus 16 of padding,
        /// never below 50.
        /// </summary>
        static float RewardRowHeight(string text, GUIStyle style)
            => Mathf.Max(50f, style.CalcHeight(new GUIContent(text), 392) + 16);

        void DrawRewards(float w, float h)
        {
            NeonGui.Fill(new Rect(0f, 0f, w, h), new Color(0.03f, 0.02f, 0.05f, 0.6f));
            var rows = RewardRows();
            var textStyle = new GUIStyle(NeonGui.Label) { fontSize = 17, wordWrap = true, richText = true, alignment = TextAnchor.MiddleLeft };
            var tomorrow = _streakShown != null ? GameText.Get("streak.tomorrow", StreakGift(NextIndex(_streakShown.Value.Item1), 0)) : null;
            // Panel height is 150 for the title and OK button, plus each row's height and a 6 px
            // gap, plus 26 for the tomorrow line. These must match the drawing loop's increments;
            // two 50 px reward rows alone give 150 + 112 = 262.
            var panelH = 150f + _chestRewards.Sum(c => ChestRowHeight(c) + 6f)
                + rows.Sum(row => RewardRowHeight(row.Item2, textStyle) + 6f) + (tomorrow != null ? 26 : 0);
            // The panel is centred, but its top never goes above 8 px.
            var panel = new Rect(w / 2f - 320f, Mathf.Max(8f, h / 2f - panelH / 2f), 640f, panelH);
            UiKit.Draw(panel, "panel");
            UiKit.Text(new Rect(panel.x, panel.y + 14f, panel.width, 36f), GameText.Get("rewards.title"), 26,
                TextAnchor.MiddleCenter, UiKit.Gold, -1f);
            // Reward rows are drawn first and chest rows after them, starting 64 px below the
            // panel top.
            var y = panel.y + 64f;
            foreach (var (label, text) in rows)
            {
                var row = new Rect(panel.x + 24f, y, panel.width - 48f, RewardRowHeight(text, textStyle));
                UiKit.Card(row, false);
                TextFit.Label(new Rect(row.x + 14f, row.y, 170f, row.height), label,
                    new GUIStyle(NeonGui.Small) { fontSize = 15, wordWrap = true, alignment = TextAnchor.MiddleLeft });
                TextFit.Label(new Rect(row.x + 190f, row.y, row.width - 190f - 10f, row.height), text, textStyle);
                y += row.height + 6f;
            }
            foreach (var chest in _chestRewards)
            {
                var row = new Rect(panel.x + 24f, y, panel.width - 48f, ChestRowHeight(chest));
                UiKit.Card(row, false);
                UiKit.Text(new Rect(row.x + 14f, row.y, 170f, 50f), GameText.Get(chest.Item1), 17,
                    TextAnchor.MiddleLeft, UiKit.Muted, 0f, UiKit.Body);
                // Chests that hold an item show its icon and first three stat lines at the current
                // tank's multiplier; any other chest falls back to ChestText.
                var def = chest.Item2.Item != null ? ItemCatalog.Item(chest.Item2.Item.DefinitionId) : null;
                if (def != null)
                {
                    var icon = new Rect(row.x + 190f - 10f, row.y + 10f, 84f, 84f);
                    ItemIcon.Draw(icon, def);
                    var textLeft = icon.xMax + 12f;
                    TextFit.Label(new Rect(textLeft, row.y + 8f, row.xMax - textLeft - 8f, 24f), StatFormat.ItemName(def),
                        new GUIStyle(NeonGui.Label) { fontSize = 17, wordWrap = false, clipping = TextClipping.Clip });
                    var stats = string.Join("\n", LoadoutCalculator.ItemValues(chest.Item2.Item, 0,
                            LoadoutCalculator.TankMultiplier(_profile.Current.Level), 0L).Take(3)
                        .Select(v => "<color=" + Palette.Good("#3CFF5A") + ">" + StatFormat.Line(v.Item1, v.Item2) + "</color>"));
                    TextFit.Label(new Rect(textLeft, row.y + 34f, row.xMax - textLeft - 8f, 66f), stats,
                        new GUIStyle(NeonGui.Small) { fontSize = 13, wordWrap = false });
                    if (UiNav.Hover(row)) ItemTooltip.Request(def, chest.Item2.Item, _profile, _profile.Current);
                }
                else
                    UiKit.Text(new Rect(row.x + 190f, row.y, row.width - 190f - 10f, row.height), ChestText(chest.Item2), 18,
                        TextAnchor.MiddleLeft, Color.white, 0f, UiKit.Body);
                y += ChestRowHeight(chest) + 6f;
            }
            if (tomorrow != null)
                TextFit.Label(new Rect(panel.x + 24f, y, panel.width - 48f, 24f), "<color=#BEB8CD>" + tomorrow + "</color>",
                    new GUIStyle(NeonGui.Small) { alignment = TextAnchor.MiddleCenter, fontSize = 14, richText = true });
            if (UiKit.Button(new Rect(panel.center.x - 110f, panel.yMax - 64f, 220f, 46f), GameText.Get("result.ok"),
                    UiKit.Kind.Primary, null, 20))
            {
                GameAudio.Play("charm_rinkel", 0.8f);
                // Clearing all four sources makes RewardsPending false, which closes the popup.
                _chestRewards.Clear();
                _streakShown = null;
                _dayTwoTier = 0;
                _tourGiftPaid = false;
                PopupDone();
            }
            // The item tooltip is drawn last so it sits on top of the panel.
            ItemTooltip.DrawPending(w, h);
        }

        /// <summary>
        /// Gives the full height DrawTaskList would use: 62 for the frame, up to four 26 px rows,
        /// minus 2; three tasks give 138.
        /// </summary>
        float PhoneTaskListHeight()
        {
            var tasks = Onboarding.Tasks(_profile);
            // Returns zero when there are no tasks or every task is done, so the list is hidden.
            if (tasks.Count == 0 || tasks.All(t => Onboarding.TaskDone(_profile, t.Id))) return 0f;
            return 62f + Mathf.Min(4, tasks.Count) * 26f - 2f;
        }
        float DrawTaskList(Rect area)
        {
            var tasks = Onboarding.Tasks(_profile);
            if (tasks.Count == 0 || tasks.All(t => Onboarding.TaskDone(_profile, t.Id))) return 0f;
            var shown = Mathf.Min(4, tasks.Count);
            // 82 is the frame's 60 net plus one 22 px row, the smallest row allowed.
            if (area.height < 82f) return 0f;           // too short for even one row
            // Rows share the space left after the frame, clamped to 22–26 px, and then as many
            // rows fit as that height allows. With height 120 and four tasks, 60 / 4 = 15 is
            // clamped to 22, so two rows are shown.
            var rowH = Mathf.Clamp(Mathf.Floor((area.height - 62f + 2f) / Mathf.Max(1, shown)), 22f, 26f);
            shown = Mathf.Clamp(Mathf.FloorToInt((area.height - 62f + 2f) / rowH), 1, shown);
            // False sorts before true, so unfinished tasks are listed first.
            var rows = tasks.OrderBy(t => Onboarding.TaskDone(_profile, t.Id)).Take(shown).ToList();
            var h = 62f + rows.Count * rowH - 2f;   // taller screen, taller list
            var r = new Rect(area.x, area.y, area.width, h);
            var inner = UiKit.Panel(r, GameText.Get("tasks.title", tasks.Count(t => Onboarding.TaskDone(_profile, t.Id)), tasks.Count));
            for (var i = 0; i < rows.Count; i++)
            {
                var t = rows[i];
                var rr = new Rect(inner.x, inner.y + i * rowH, inner.width, rowH - 2f);
                var done = Onboarding.TaskDone(_profile, t.Id);
                var text = done ? "<color=" + Palette.Good("#7CC6A4") + ">✓ " + HintText(t, "task") + "</color>"
                    : string.Format("☐ {0}  <color=#FFD24A>+{1:N0} Cr</color>", HintText(t, "task"), t.Reward);
                var st = new GUIStyle(NeonGui.Small)
                { fontSize = 14, richText = true, wordWrap = false, clipping = TextClipping.Clip,
                    alignment = TextAnchor.MiddleLeft };
                // The button is invisible, so the hover fill and label drawn after it form what
                // the player sees.
                if (!done && NavGui.Button(rr, GUIContent.none, GUIStyle.none)) { GameAudio.Play("klik", 0.5f); GoToTask(t); }
                if (!done && UiNav.Hover(rr)) NeonGui.Fill(rr, new Color(1, 1, 1, 0.06f));  // the whole row is the button
                TextFit.Label(rr, text, st);
                HoverText.Request(rr, HintText(t, "hint"));     // what the shortened name was hiding
            }
            return r.height;
        }
    }
}
