/*
 * Draws the beginner-mode hub and a card-by-card tip sequence for a kid profile's first battle, as
 * members of GameApp that run inside its immediate-mode GUI pass. DrawMiniTips counts the local
 * tank's aiming turns and uses MiniMoment to decide whether the current tip fits the moment. It
 * reports each shown step and the final completion to GameServer, and saves the profile at the
 * end. DrawNoobHub builds a compact centered layout and a three-column layout, then moves each
 * element between them by a progress value from NoobLayoutProgress. A free upgrade runs at once,
 * while a paid one only raises _noobUpgradeAsk, after which DrawNoobUpgradeAsk shows the confirm
 * card and runs the upgrade.
 */
using TankTyrant.Bots;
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
        /// Decides whether a tip step fits the present moment, which can only happen while the
        /// local tank index is in range, that tank is alive and the match is aiming. Step 0 wants
        /// the local turn with at least one counted turn, step 1 an opponent's turn, step 2 the
        /// local turn with two counted, and any higher step three. Example: with _miniTurns at 1
        /// during the opponent's turn, only step 1 holds.
        /// </summary>
        private bool MiniMoment(int step)
        {
            var m = _controller.CurrentMatch;
            int me = _controller.LocalTankIndex;
            if (me < 0 || me >= m.Tanks.Count || !m.Tanks[me].Alive
                || m.Phase != MatchPhase.Aiming) return false;
            bool mine = m.IsTurnOf(me);
            return step switch
            {
                0 => mine && _miniTurns >= 1,
                1 => !mine && _miniTurns >= 1,
                2 => mine && _miniTurns >= 2,
                _ => mine && _miniTurns >= 3,
            };
        }

        /// <summary>First battle of a kid profile.</summary>
        private bool MiniTipsDue =>
            _profile.NoobMode
            && Onboarding.IsActive(_profile)
            && !_tutorialPending
            && !_profile.TutorialDone
            && _tutorial == null
            && _profile.MatchesPlayed == 0
            && !_profile.Visited.Contains(MiniTipsSeen)
            && _controller != null
            && _controller.CurrentMatch != null;

        private void DrawMiniTips()
        {
            if (!MiniTipsDue) return;
            var m = _controller.CurrentMatch;
            // A different match instance restarts the whole sequence, so counters from an earlier
            // match do not carry over.
            if (_miniMatch != m) { _miniMatch = m; _miniTurns = 0; _miniTurnSeen = -1;
                _miniStep = 0; _miniSub = 0; }
            int me = _controller.LocalTankIndex;
            // Counts each local aiming turn once: TurnNumber is remembered, so the many frames
            // drawn during one turn add only one to _miniTurns.
            if (me >= 0 && m.Phase == MatchPhase.Aiming && m.IsTurnOf(me)
                && m.TurnNumber != _miniTurnSeen)
            { _miniTurnSeen = m.TurnNumber; _miniTurns++; }

            // Moves on only from a step that has already been shown and whose moment has passed. A
            // step reached by the button but not yet shown is kept until its moment comes.
            // Example: step 0 is shown on the local turn, the turn passes to the opponent, step
            // becomes 1, and that step holds right then.
            if (_miniStepReported == _miniStep && !MiniMoment(_miniStep))
            {
                // Past the last step there is nothing to advance to, so the sequence is closed
                // instead.
                if (_miniStep >= MiniSteps.Length - 1) { MiniTipsFinished(); return; }
                _miniStep++; _miniSub = 0;
            }
            // The card is drawn only while the current step's moment holds; otherwise this frame
            // shows nothing.
            if (!MiniMoment(_miniStep)) return;

            // Negative depth puts the card above the other GUI, and the skin and shared matrix
            // make it scale like the rest of the neon UI.
            GUI.depth = -10;
            UiKit.ApplySkin();
            GUI.matrix = NeonGui.Matrix;
            float panelW = NeonGui.Width;
            // The clamped index keeps the table lookup in range even if _miniStep has run past it.
            var (textKey, mark) = MiniSteps[Mathf.Clamp(_miniStep, 0, MiniSteps.Length - 1)];
            string textNow = textKey;
            string marks = mark;
            // Reports each step to the server once, as tip1, tip2 and so on (step index plus one).
            // _miniStepReported also feeds the advance check above.
            if (_miniStepReported != _miniStep)
            {
                _miniStepReported = _miniStep;
                GameServer.Step(_profile, "tip" + (_miniStep + 1));
            }
            UiMarks.Highlight(marks);
            // Text comes as a kid-key line list when that has entries, otherwise as the plain
            // localized string. Both are measured at 584 wide, which is the card width of 620
            // minus 18 on each side.
            var lines = KidKeys("mini." + textNow);
            string text = GameText.Get("mini." + textNow);
            var ts = new GUIStyle(NeonGui.Label) { wordWrap = true, fontSize = 22, richText = true };
            // Text height never drops below 56. The card adds 48 above it for the header and 56
            // below for the button, so a 56-high text gives a 160-high card.
            float h = Mathf.Max(56f, lines.Count > 0
                ? KidLinesHeight(lines, ts, 584f) : ts.CalcHeight(new GUIContent(text), 584f));
            var card = new Rect(panelW / 2f - 310f, 140f, 620f, 48f + h + 56f);
            UiKit.Window(card, UiKit.Gold);
            // The header counter is one-based, so step index 1 shows as 2 out of MiniSteps.Length.
            UiKit.Text(new Rect(card.x + 18f, card.y + 8f, 300f, 26f),
                GameText.Get("onboarding.tess") + "  " + (_miniStep + 1) + "/" + MiniSteps.Length,
                20, TextAnchor.MiddleLeft, UiKit.Gold, 0f, UiKit.Body);
            if (lines.Count > 0)
                DrawKidLines(new Rect(card.x + 18f, card.y + 40f, card.width - 36f, h), lines, ts);
            else TextFit.Label(new Rect(card.x + 18f, card.y + 40f, card.width - 36f, h), text, ts);
            bool last = _miniStep >= MiniSteps.Length - 1;
            // On the last step the button ends the sequence; on any other it moves to the next
            // step, which still waits for its own moment before it is drawn.
            if (UiKit.Button(new Rect(card.xMax - 174f, card.yMax - 50f, 156f, 40f),
                GameText.Get("mini.done"), UiKit.Kind.Primary, size: 20))
            {
                GameAudio.Play("klik", 0.6f);
                if (last) MiniTipsFinished();
                else { _miniStep++; _miniSub = 0; }
            }
        }

        /// <summary>
        /// Adding MiniTipsSeen to Visited makes MiniTipsDue false from then on; the server is told,
        /// the profile saved and the step counters rewound.
        /// </summary>
        private void MiniTipsFinished()
        {
            _profile.Visited.Add(MiniTipsSeen);
            GameServer.Step(_profile, "tips_done");
            ProfileStore.Save(_profile);
            _miniStep = 0;
            _miniSub = 0;
        }

        private static bool WebCapped(PlayerProfile p) => false;

        /// <summary>
        /// Lays out every hub element twice and draws each at a point between the two layouts. The
        /// compact layout is a stack centered on screen; the big one has three columns, with tank
        /// details left, battle, record, daily and chat in the middle, and social right. Feature
        /// panels appear only when onboarding has opened them and their hint has been introduced.
        /// GUI.enabled is set back to !blocked after each sub-panel, so every later control starts
        /// from the same state.
        /// </summary>
        private void DrawNoobHub(float w, float h, bool blocked)
        {
            var owned = _profile.Current;
            var tank = TankCatalog.Get(owned.TankId);
            var result = LoadoutCalculator.Compute(_profile, owned);
            bool showFriends = Onboarding.NoobFriendsOpen(_profile) && Introduced("friends");
            bool showRanks = Onboarding.NoobRanksOpen(_profile) && Introduced("leaderboard");
            bool showDaily = Onboarding.NoobDailyOpen(_profile) && Introduced("noob_daily");
            bool showChat = showFriends;
            bool recruit = Economy.IsRecruit(owned);
            var tanks = _profile.Tanks;
            // Compact side columns exist only when at least one social panel is shown. Their width
            // is 22% of the screen, clamped between LinkWaitSeconds and 400.
            float sideW = (showFriends || showRanks || showDaily) ? Mathf.Clamp(w * 0.22f, LinkWaitSeconds, 400f) : 0f;
            float cx = w / 2f;
            // The emblem width leaves out both side columns and their 16-wide gaps, is capped at
            // 900 and is scaled by EmblemFirstAt.
            float emblemW = Mathf.Min(w - ResItemH - (sideW > 0 ? 2 * (sideW + 16f) : 0f), 900f) * EmblemFirstAt;
            var emblemR = new Rect(cx - emblemW / 2f, 74f, emblemW,
                Mathf.Clamp(h * 0.46f, 220f, 520f) * EmblemFirstAt);
            // The compact stack runs downward from the emblem: battle button, level row, tank
            // tiles, class row, then the tank area takes the rest. The tiles row only takes space
            // when the profile owns more than one tank.
            float y = emblemR.yMax + 10f;
            var btn = new Rect(cx - 230f, y, 460f, 84f); y += 96f;
            var intelR = new Rect(cx - 230f, y, 460f, 44f); y += 58f;
            var tilesR = new Rect(cx - emblemW / 2f, y, emblemW, 56f);
            if (tanks.Count > 1) y += 68f;
            var tanksR = new Rect(cx - 230f, y, 460f, 52f); y += 64f;
            var tankR = new Rect(cx - emblemW / 2f, y + 6f, emblemW, h - 16f - (y + 6f));
            var sideR = new Rect(w - 16f - sideW, 78f, sideW, h - 78f - 16f);
            var chatR = new Rect(16f, h - 16f - 98f, sideW, 98f);
            // The compact social box sits at bottom-left, above the chat box when ranks are shown,
            // and its top never rises above 78.
            float rawNoobSocialBottom = showRanks ? (chatR.y - 12f) : (h - 16f);
            var socialR = new Rect(16f, Mathf.Max(78f, rawNoobSocialBottom - LinkWaitSeconds),
                sideW, Mathf.Min(LinkWaitSeconds, rawNoobSocialBottom - 78f));
            // These are the big-layout column widths; at a screen width of 1280, the left column
            // is 409.6 and the right 345.6.
            float leftW = Mathf.Clamp(w * 0.32f, 360f, 460f);
            float rightW = Mathf.Clamp(w * 0.27f, 340f, 440f);
            var fragR = new Rect(16f, 72f, leftW, 38f);
            var hintR = new Rect(16f, fragR.yMax + 6f, leftW, h - fragR.yMax - 6f - 16f);
            var hintInR = new Rect(hintR.x + 16f, hintR.y + 44f, hintR.width - ResItemH, hintR.height - 62f);
            // The left column fills bottom-up from the inner hint area: rank card, class button,
            // tiles, level row, then chip. The tiles are only spaced in when there are several
            // tanks, and the emblem takes whatever height remains at the top.
            var rankSlot = new Rect(hintInR.x, hintInR.yMax - 88f, hintInR.width, 88f);
            float zy = rankSlot.y - 12f;
            var classSlot = new Rect(hintInR.x, zy - 52f, hintInR.width, 52f); zy = classSlot.y - 12f;
            var tilesSlot = new Rect(hintInR.x, zy - 56f, hintInR.width, 56f);
            if (tanks.Count > 1) zy = tilesSlot.y - 12f;
            var levelSlot = new Rect(hintInR.x, zy - 54f, hintInR.width, 54f); zy = levelSlot.y - 12f;
            var chipSlot = new Rect(hintInR.x, zy - 56f, hintInR.width, 56f); zy = chipSlot.y - 8f;
            var emblemSlot = new Rect(hintInR.x, hintInR.y, hintInR.width, zy - hintInR.y);
            // The middle column sits between the left and right columns with 12-wide gaps and 16
            // margins.
            var midR = new Rect(16f + leftW + 12f, 78f, w - (16f + leftW + 12f) - rightW - 12f - 16f, h - 78f - 16f);
            var battleSlot = new Rect(midR.x, midR.y, midR.width, 84f);
            float t = NoobLayoutProgress();
            bool showRecord = t >= 1f && Onboarding.NoobRecordOpen(_profile) && Introduced("noob_record");
            var recordR = new Rect(midR.x, battleSlot.yMax + 34f, midR.width, 126f);
            // Daily moves up into the record's place when the record is hidden.
            var dailySlot = new Rect(midR.x, showRecord ? recordR.yMax + 12f : battleSlot.yMax + 34f,
                midR.width, 240f);
            var chatSlot = new Rect(midR.x, dailySlot.yMax + 12f, midR.width, midR.yMax - dailySlot.yMax - 12f);
            var socialSlot = new Rect(w - 16f - rightW, 78f, rightW, h - 78f - 16f);

            // Each element moves from a compact rect to its big-layout slot by the value
            // NoobLayoutStage gives for the shared progress t and a stage number. Elements with
            // the same stage number move together.
            var emblemNow = LerpRect(emblemR, emblemSlot, NoobLayoutStage(t, 0));
            var battleNow = LerpRect(btn, battleSlot, NoobLayoutStage(t, 1));
            var levelNow = LerpRect(intelR, levelSlot, NoobLayoutStage(t, 2));
            var tilesNow = LerpRect(tilesR, tilesSlot, NoobLayoutStage(t, 2));
            var classNow = LerpRect(tanksR, classSlot, NoobLayoutStage(t, 3));
            var dailyNow = LerpRect(socialR, dailySlot, NoobLayoutStage(t, 4));
            var chatNow = LerpRect(tankR, chatSlot, NoobLayoutStage(t, 5));
            var rankNow = LerpRect(chatR, rankSlot, NoobLayoutStage(t, 3));
            var socialNow = LerpRect(sideR, socialSlot, NoobLayoutStage(t, 1));
            bool layoutStarted = t > 0f;
            // Halfway through the move the tank parts change form: the left panel frame appears,
            // the identity row jumps to fragR, and the chip snaps to its slot.
            bool tankSettled = t >= 0.5f;
            if (tankSettled)
                UiKit.Panel(hintR, GameText.Get("hub.your_tank"));

            UiKit.Inset(emblemNow);
            UiMarks.Mark("hub.tank", emblemNow);
            // Before settling, the identity row rides on the top of the moving emblem.
            var identityR = tankSettled ? fragR : new Rect(emblemNow.x + 10f, emblemNow.y + 8f, emblemNow.width - 20f, 40f);
            if (tankSettled) DrawIdentity(identityR, false, true);
            else DrawIdentity(identityR, true, Onboarding.NoobFriendsOpen(_profile));
            GUI.enabled = !blocked;
            UiMarks.Mark("hub.identity", identityR);
            HoverText.Request(emblemNow, MetaScreens.StatsText(_profile, result));
            // This is the room at the top of the showcase for the avatar banner: 38 after
            // settling, 74 before (identity and view toggle sit above it there), and 6 without a
            // banner.
            float bannerRoom = BlackTyrantStorm.WearsBanner(_profile.Avatar)
                ? (tankSettled ? 38f : 74f) : 6f;
            DrawHubShowcase(new Rect(emblemNow.x + 8f, emblemNow.y + bannerRoom,
                emblemNow.width - 16f, emblemNow.height - bannerRoom - 4f), owned);
            DrawViewToggle(new Rect(emblemNow.x + 10f, tankSettled ? emblemNow.y + 8f : emblemNow.y + 44f, 150f, 26f));
            GUI.enabled = !blocked;
            bool chipSettled = t >= 0.5f;
            // The chip follows its own stage only while progress is strictly between 0 and 0.5. At
            // 0 it sticks to the moving emblem's lower left, and from 0.5 on it sits exactly in
            // chipSlot.
            var chipR = LerpRect(new Rect(emblemR.x + 12f, emblemR.yMax - 86f, 340f, 56f),
                new Rect(chipSlot.x, chipSlot.y, 340f, 56f), NoobLayoutStage(t, 2));
            if (chipSettled || t <= 0f)
                chipR = chipSettled ? new Rect(chipSlot.x, chipSlot.y, 340f, 56f)
                    : new Rect(emblemNow.x + 12f, emblemNow.yMax - 86f, 340f, 56f);
            int xp = ClassXp.Of(_profile, tank.Id);
            ClassLogo.DrawRimmed(new Rect(chipR.x - 2f, chipR.y - 4f, 64f, 64f),
                tank.Id, ClassXp.Milestone(xp), owned.Level, true, 0);
            UiKit.Text(new Rect(chipR.x + 72f, chipR.y + 2f, 260f, NameInset),
                MetaScreens.TankName(tank), 24, TextAnchor.MiddleLeft, Color.white, PresentsIn);
            TextFit.OneLine(new Rect(chipR.x + 72f, chipR.y + ResItemH, 260f, 22f),
                GameText.Get("tank.role." + tank.Role) + (xp > 0 ? "  ·  " + GameText.Get("classes.level", ClassXp.Shown(xp)) : ""),
                NeonGui.Small);
            // The rating line under the emblem belongs to the compact form only; after settling,
            // the Gear Score tile shows it instead.
            if (!chipSettled)
            {
                UiMarks.Mark("hub.rating", new Rect(emblemNow.x + 6f, emblemNow.yMax - 92f, LinkWaitSeconds, 90f));
                TextFit.Label(new Rect(emblemNow.x + 12f, emblemNow.yMax - 24f, emblemNow.width - 24f, 20f),
                    "<color=#9AA>" + GameText.Get("noob.tank_rating",
                        result.GearScore.ToString("N0")) + "</color>",
                    new GUIStyle(NeonGui.Small) { fontSize = 13, richText = true });
            }

            // The big layout counts as in force only once the move has fully finished.
            _noobBigLayout = t >= 1f;

            DrawToBattle(battleNow);
            GUI.enabled = !blocked;
            UiMarks.Mark("hub.battle", battleNow);

            if (showRecord)
            {
                DrawRecord(recordR);
                GUI.enabled = !blocked;
                UiMarks.Mark("hub.record", recordR);
            }

            // A negative upgrade price stands for no further level and is shown as the max-level
            // text.
            int level = Economy.NoobLevel(_profile);
            long upgrade = Economy.NoobUpgradePrice(_profile);
            bool capped = WebCapped(_profile);
            if (capped) upgrade = -1;
            // Once settled, the level row becomes the three-tile strip; before that it is a level
            // label plus one upgrade button.
            if (tankSettled)
            {
                DrawNoobTiles(levelNow, level: level, price: upgrade, rating: result.GearScore);
            }
            else
            {
                // The level label takes at most 180 or 40% of the row, and the upgrade button
                // fills the rest after a 10 gap.
                float levelW = Mathf.Min(180f, levelNow.width * 0.4f);
                var levelR = new Rect(levelNow.x, levelNow.y, levelW, 44f);
                UiKit.Text(levelR, GameText.Get("noob.level", level, 100), 24,
                    TextAnchor.MiddleLeft, UiKit.Gold, PresentsIn);
                var upgradeR = new Rect(levelR.xMax + 10f, levelNow.y, levelNow.xMax - levelR.xMax - 10f, 44f);
                UiMarks.Mark("hub.level", new Rect(levelNow.x - 6f, levelNow.y - 4f, levelNow.width + 12f, 52f));
                if (capped)
                {
                    if (UiKit.Button(upgradeR, GameText.Get("web.level_cap", 16),
                            UiKit.Kind.Primary, size: 16)) OpenWebAsk();
                    HoverText.Request(upgradeR, GameText.Get("web.level_cap_tip"));
                }
                else if (upgrade < 0)
                    UiKit.Text(upgradeR, GameText.Get("noob.level_max"), 18,
                        TextAnchor.MiddleCenter, UiKit.Gold);
                else if (_profile.NoobFreeUps > 0)
                {
                    // The pulse alpha swings between 0 and 1, one full cycle about every 1.26
                    // seconds (2π/5).
                    float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 5f);
                    NeonGui.Frame(new Rect(upgradeR.x - 4f, upgradeR.y - 4f, upgradeR.width + 8f, upgradeR.height + 8f),
                        new Color(1f, 0.85f, 0.3f, pulse), 3f);
                    // A free upgrade runs directly through ProgressOps; the visited flag, sound
                    // and save follow only when that call reports success.
                    if (UiKit.Button(upgradeR, GameText.Get("noob.free_upgrade", _profile.NoobFreeUps),
                        UiKit.Kind.Primary, size: 17) && ProgressOps.Run(_profile,
                        ProgressOp.Of("noob_upgrade")))
                    {
                        if (!_profile.Visited.Contains("noob_upgraded"))
                            _profile.Visited.Add("noob_upgraded");
                        GameAudio.Play("charm_rinkel", EmblemFirstAt);
                        ProfileStore.Save(_profile);
                    }
                }
                else
                {
                    // A paid upgrade button is disabled while credits fall short, and GUI.enabled
                    // is restored afterwards so later controls are not affected.
                    bool affordable = _profile.Credits >= upgrade;
                    bool wasEnabled = GUI.enabled;
                    GUI.enabled = wasEnabled && affordable;
                    if (UiKit.Button(upgradeR, GameText.Get("noob.upgrade",
                            KidAmount.Cr(upgrade, asCredits: true)), UiKit.Kind.Primary, size: 17)
                        && AskNoobUpgrade())
                    {
                        if (!_profile.Visited.Contains("noob_upgraded"))
                            _profile.Visited.Add("noob_upgraded");
                        GameAudio.Play("charm_rinkel", PresentsFade);
                        ProfileStore.Save(_profile);
                    }
                    GUI.enabled = wasEnabled;
                    // The shortfall of price minus credits is passed for both texts; e.g. a price
                    // of 500 with 320 credits gives 180.
                    HoverText.Request(upgradeR, GameText.Get(affordable ? "noob.upgrade_tip" : "noob.upgrade_short",
                        (upgrade - _profile.Credits).ToString("N0")));
                }
            }
            if (tanks.Count > 1)
                DrawNoobTankTiles(tilesNow, tanks);

            // A recruit sees the class button once it can pay or has reached NoobSpecFromLevel.
            // Below that level and short of credits the button is hidden; at or above it, the
            // button is shown disabled until the credits suffice.
            if (recruit)
            {
                long classPrice = Economy.NoobClassPrice;
                bool canPay = _profile.Credits >= classPrice;
                if (canPay || level >= NoobSpecFromLevel)
                {
                    bool wasEnabled = GUI.enabled;
                    GUI.enabled = wasEnabled && canPay;
                    if (UiKit.Button(classNow, GameText.Get("noob.choose_class",
                        KidAmount.Cr(classPrice, asCredits: true)), canPay ? UiKit.Kind.Primary : UiKit.Kind.Plate, size: 18))
                        _noobClassPicker = true;
                    GUI.enabled = wasEnabled;
                    HoverText.Request(classNow, GameText.Get(canPay ? "noob.choose_class_tip" : "noob.choose_class_later",
                        (classPrice - _profile.Credits).ToString("N0")));
                }
            }
            else
            {
                // Switching the class is a paid act, even for kids.
                long switchPrice = Economy.SwitchPrice(owned.Level);
                // The switch price depends on the current tank level. The button opens the same
                // picker as for recruits and is disabled while credits fall short.
                bool canSwitch = _profile.Credits >= switchPrice;
                bool wasEnabled = GUI.enabled;
                GUI.enabled = wasEnabled && canSwitch;
                if (UiKit.Button(classNow, GameText.Get("noob.switch_class",
                    KidAmount.Cr(switchPrice, asCredits: true)), UiKit.Kind.Plate, size: 18))
                    _noobClassPicker = true;
                GUI.enabled = wasEnabled;
                HoverText.Request(classNow, GameText.Get(canSwitch ? "noob.switch_class_tip" : "noob.choose_class_later",
                    (switchPrice - _profile.Credits).ToString("N0")));
            }

            // Chat is drawn only once its moving rect is at least 120 high.
            if (showChat && chatNow.height >= 120f)
            {
                DrawChat(chatNow);
                GUI.enabled = !blocked;
                UiMarks.Mark("hub.chat", chatNow);
            }

            // The social panel is drawn when friends are open, or as soon as the move has started.
            if (showFriends || layoutStarted)
            {
                DrawSocial(socialNow);
                GUI.enabled = !blocked;
                UiMarks.Mark("hub.social", socialNow);
            }
            if (showRanks)
            {
                RankBadge.Card(rankNow, _profile, NoobRankCardTap);
                // An invisible button over the whole rank card sends taps to the ranks screen; the
                // hover tip covers only the card's top third.
                if (NavGui.Button(rankNow, GUIContent.none, GUIStyle.none))
                    Navigate("ranks");
                HoverText.Request(new Rect(rankNow.x, rankNow.y, rankNow.width,
                    rankNow.height / 3f), RankBadge.ModeName(RankMode.PvE) + "\n"
                    + GameText.Get("noob.ranked_only"));
                UiMarks.Mark("hub.rank", rankNow);
            }
            if (showDaily)
            {
                DrawDaily(dailyNow);
                GUI.enabled = !blocked;
                UiMarks.Mark("hub.daily", dailyNow);
            }
        }

        /// <summary>
        /// Returns 0 before the layout is due. While the noob_layout hint is current, the first
        /// call sets a start 0.6 seconds ahead and the move runs over 2.2 seconds; 1.7 seconds
        /// after that call, (1.7 - 0.6) / 2.2 gives 0.5. At any other time the layout is complete
        /// once that hint has been introduced. A negative _noobLayoutAt means not started.
        /// </summary>
        private float NoobLayoutProgress()
        {
            if (!Onboarding.NoobLayoutDue(_profile)) return 0f;
            if (HintNow()?.Id == "noob_layout")
            {
                if (_noobLayoutAt < 0) _noobLayoutAt = Time.unscaledTime + 0.6f;
                return Mathf.Clamp01((Time.unscaledTime - _noobLayoutAt) / 2.2f);
            }
            return Introduced("noob_layout") ? 1f : 0f;
        }

        /// <summary>
        /// Smoothstep curve: 0 and 1 stay fixed, 0.5 maps to 0.5 and 0.25 to 0.15625, with zero
        /// slope at both ends.
        /// </summary>
        private static float EaseLayout(float x) => x * x * (3f - 2f * x);

        /// <summary>
        /// Unity's Mathf.Lerp clamps t to 0..1, so stage values outside that range give exactly a
        /// or b.
        /// </summary>
        private static Rect LerpRect(Rect a, Rect b, float t) =>
            new Rect(Mathf.Lerp(a.x, b.x, t), Mathf.Lerp(a.y, b.y, t),
                Mathf.Lerp(a.width, b.width, t), Mathf.Lerp(a.height, b.height, t));

        /// <summary>Upgrade tiles: level, Gear Score, and the upgrade button, in a row.</summary>
        private void DrawNoobTiles(Rect area, int level, long price, int rating)
        {
            var lstyle = TileLabel;
            // A null upgrade text marks max level (negative price). Otherwise it is the
            // free-upgrade label or the price, e.g. 1200 formats as ▲ 1,200 Cr under an
            // English-style culture.
            string upgradeText = price < 0 ? null
                : _profile.NoobFreeUps > 0 ? "▲ " + GameText.Get("noob.tile_free")
                : $"▲ {price:N0} Cr";
            // Each tile's wanted width is measured from its text; the upgrade tile's width comes
            // from its uppercase label at size 18 plus 28 of padding.
            var widths = new[]
            {
                TileTextWidth(GameText.Get("noob.tile_level"), $"{level} / {100}", lstyle),
                TileTextWidth(GameText.Get("hub.gear_score"), rating.ToString("N0"), lstyle),
                upgradeText == null
                    ? TileTextWidth(GameText.Get("noob.tile_upgrade"), GameText.Get("noob.level_max"), lstyle)
                    : UiKit.TextStyle(18).CalcSize(new GUIContent(upgradeText.ToUpperInvariant())).x + 28f,
            };
            // TextFit.Share splits the area width minus 16 among the three tiles according to
            // these wanted widths.
            float[] tileW = TextFit.Share(area.width - 16, widths);
            UnitTile(TileRect(area, tileW, 0), GameText.Get("noob.tile_level"), $"{level} / {100}",
                Color.white, lstyle);
            UnitTile(TileRect(area, tileW, 1), GameText.Get("hub.gear_score"), rating.ToString("N0"),
                UiKit.Gold, lstyle);
            UiMarks.Mark("hub.rating", TileRect(area, tileW, 1));
            UiMarks.Mark("hub.level", new Rect(area.x - 6f, area.y - 4f,
                area.width + 12f, area.height + 8f));
            var upgradeR = TileRect(area, tileW, 2);
            // At max level the third tile is a plain info tile with no button, and nothing more is
            // drawn.
            if (price < 0)
            {
                UnitTile(upgradeR, GameText.Get("noob.tile_upgrade"),
                    GameText.Get("noob.level_max"),
                    UiKit.Gold, lstyle);
                return;
            }
            bool free = _profile.NoobFreeUps > 0;
            // A free upgrade declares itself: gold frame that shines until spent.
            bool canUpgrade = free || _profile.Credits >= price;
            if (free)
            {
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 5f);
                NeonGui.Frame(new Rect(upgradeR.x - 3f, upgradeR.y - 3f,
                    upgradeR.width + 6f, upgradeR.height + 6f), new Color(1f, 0.85f, 0.3f, pulse), 3f);
            }
            // The enabled state is narrowed only for this button and restored right after it.
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && canUpgrade;
            bool clicked = UiKit.Button(upgradeR, upgradeText,
                canUpgrade ? UiKit.Kind.Primary : UiKit.Kind.Plate, size: 18);
            GUI.enabled = wasEnabled;
            HoverText.Request(upgradeR, GameText.Get(canUpgrade ? "noob.upgrade_tip"
                : "noob.upgrade_short", (price - _profile.Credits).ToString("N0")));
            // A click acts only when allowed. A paid click only opens the confirm card, so the
            // success branch here runs for free upgrades that ProgressOps accepts.
            if (clicked && canUpgrade
                && (free ? ProgressOps.Run(_profile, ProgressOp.Of("noob_upgrade"))
                    : AskNoobUpgrade()))
            {
                if (!_profile.Visited.Contains("noob_upgraded"))
                    _profile.Visited.Add("noob_upgraded");
                // The sound volume differs for free and paid upgrades.
                GameAudio.Play("charm_rinkel", free ? EmblemFirstAt : PresentsFade);
                ProfileStore.Save(_profile);
            }
        }

        /// <summary>
        /// Built once and cached in _tileLabel: the small style with wrapping off and overflow
        /// clipping, so tile labels stay on one line.
        /// </summary>
        private static GUIStyle TileLabel
        {
            get
            {
                var style = _tileLabel;
                if (style == null)
                {
                    style = new GUIStyle(NeonGui.Small);
                    style.wordWrap = false;
                    style.clipping = TextClipping.Overflow;
                    _tileLabel = style;
                }
                return style;
            }
        }

        /// <summary>Upgrading is irreversible, so it asks first.</summary>
        private bool AskNoobUpgrade()
        {
            // Raises the flag that opens the confirm card and returns false, so callers' success
            // branches do not run now; the upgrade itself happens in DrawNoobUpgradeAsk.
            _noobUpgradeAsk = true;
            GameAudio.Play("klik", 0.5f);
            return false;
        }

        /// <summary>
        /// Confirm card for a paid upgrade, drawn while _noobUpgradeAsk is set.
        /// </summary>
        private void DrawNoobUpgradeAsk(float w, float h)
        {
            long price = Economy.NoobUpgradePrice(_profile);
            // Rechecked every frame: if the level is maxed or credits have fallen short meanwhile,
            // the card closes itself.
            if (price < 0 || _profile.Credits < price) { _noobUpgradeAsk = false; return; }
            // A 70% dark fill covers the whole screen behind the card.
            NeonGui.Fill(new Rect(0, 0, w, h), new Color(0.03f, 0.02f, 0.05f, 0.7f));
            var card = new Rect(w / 2f - 260f, h / 2f - 110f, 520f, 220f);
            UiKit.Draw(card, "panel");
            UiKit.Text(new Rect(card.x, card.y + 18f, card.width, 34f),
                GameText.Get("noob.upgrade_ask_title"), 26, TextAnchor.MiddleCenter,
                UiKit.Gold, PresentsIn);
            if (UiKit.Button(new Rect(card.xMax - 50f, card.y + 12f, 38f, 34f), "×",
                UiKit.Kind.Plate, size: 18)) { _noobUpgradeAsk = false; return; }
            // The message names the next level, the current one plus one, and the price.
            UiKit.Label(new Rect(card.x + NameInset, card.y + 62f, card.width - 60f, 60f),
                GameText.Get("noob.upgrade_ask", Economy.NoobLevel(_profile) + 1,
                    KidAmount.Cr(price, asCredits: true)),
                new GUIStyle(NeonGui.Label)
                { wordWrap = true, fontSize = 17, alignment = TextAnchor.MiddleCenter });
            // Either the No button or the Escape key closes the card without upgrading.
            if (UiKit.Button(new Rect(card.x + NameInset, card.yMax - 70f, 210f, 48f),
                GameText.Get("noob.upgrade_no"), UiKit.Kind.Plate, size: 18)
                || (Event.current.type == EventType.KeyDown
                    && Event.current.keyCode == KeyCode.Escape)) { _noobUpgradeAsk = false; }
            // The yes button is hold-to-confirm. The flag is cleared before the upgrade runs, so
            // the card closes even when ProgressOps reports failure.
            if (HoldConfirm.Button(new Rect(card.xMax - 240f, card.yMax - 70f, 210f, 48f),
                GameText.Get("noob.upgrade_yes"), UiKit.Kind.Primary, null, 20))
            {
                _noobUpgradeAsk = false;
                if (ProgressOps.Run(_profile, ProgressOp.Of("noob_upgrade")))
                {
                    if (!_profile.Visited.Contains("noob_upgraded"))
                        _profile.Visited.Add("noob_upgraded");
                    GameAudio.Play("charm_rinkel", PresentsFade);
                    ProfileStore.Save(_profile);
                }
            }
        }

        /// <summary>
        /// True when onboarding is inactive or hints are off, when the hint id has already been
        /// seen, or when it is the hint showing now. &amp;&amp; binds tighter than ||, so the null
        /// check guards only the Contains call.
        /// </summary>
        private bool Introduced(string id) =>
            !(Onboarding.IsActive(_profile) && !_profile.HintsOff)
            || _profile.HintsSeen != null && _profile.HintsSeen.Contains(id)
            || HintNow()?.Id == id;
    }
}
