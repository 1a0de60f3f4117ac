/*
 * Draws the screens after a match and the match history with Unity's immediate-mode GUI, redrawn
 * on every GUI event. DrawResult hands the whole screen to the mayhem or local result when either
 * is set. Otherwise it reads the newest entry of RecentMatches: it plays the victory intro, then
 * the report, the class XP and clan strips, a centered button row and the popups. The popups
 * (promotion, finds, replays, report) are layered by draw order and by toggling GUI.enabled, so
 * clicks never fall through to buttons beneath. DonateButton is passed into the report as a
 * callback and sends pending tyrium to the server. DrawHistory lists the same RecentMatches and
 * reuses the report view for the selected entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Bots;
using TankTyrant.Localization;
using TankTyrant.Meta;
using TankTyrant.Sim;
using TankTyrant.Sim.Tanks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = System.Random;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class GameApp : MonoBehaviour
    {
        /// <summary>
        /// DrawResult keeps the upgrade card up for 1.5 seconds after this time; starting at -10
        /// keeps that window closed until the field is set.
        /// </summary>
        float _upgradedAt = -10f;
        int _upgradeShownOn = -1;
        int _upgradeClosedOn = -1;
        bool _upgradeArmed = true;
        float _clanIntroAt = -10f;
        int _devicesCount = -1;
        float _devicesAskedAt = -100f;
        string _feedbackKind = "bug";
        string _feedbackText = "";
        readonly HashSet<int> _idleAnnounced = new HashSet<int>();
        float _idleNoticeAt = -10f;
        readonly List<LocalPlayer> _localPlayers = new List<LocalPlayer>();
        float _mayhemAskedAt = -100f;
        int _miniStepReported = -1;
        int _miniTurnSeen = -1;
        float _noobLayoutAt = -1f;
        Vector2 _hintAt = new Vector2(-1f, -1f);
        float _reconnectingSince = -1f;
        float _matchGoneUntil = -1f;
        float _watchEndedAt = -1f;
        int _soloTeamSize = 2;
        readonly HashSet<string> _droppedThisMatch = new HashSet<string>();
        /// <summary>
        /// When this is non-empty and noob mode is off, DrawResult adds a replays button whose
        /// label carries the count.
        /// </summary>
        List<ReplayFile> _matchReplays = new List<ReplayFile>();
        string _replayCode = "";
        readonly HashSet<string> _reportedIds = new HashSet<string>();
        string _reportNote = "";
        int _closedMode = -1;
        float _closedOnlineSince = -1f;
        string _findText = "";
        List<GameServer.ChatMessage> _chatLines = new List<GameServer.ChatMessage>(); // account chat, and party chat when not direct
        string _chatInput = "";
        OnlineMatch.Setup _partySetup = new OnlineMatch.Setup();
        float _copiedAt = -10f;
        float _partyMayhemAskedAt = -100f;
        bool _streakDecorGiven = true;
        float _linkWaitUntil = -1f;
        float _lastPoll = -100f;
        string _helperInput = "";
        bool _lobbyHostPlays = true;
        float _streamerContentH = 600f;
        float _megaRefreshAt = -10f;
        List<GameServer.QueuedPlayer> _lobbyPlayers = new List<GameServer.QueuedPlayer>();
        float _lobbyPlayersAt = -10f;
        string _joinInput = "";
        readonly HashSet<string> _clipboardSeen = new HashSet<string>();
        int _tpTier = 4;
        int _tpWind = 5;
        int _tpDir = 4;
        int _tutorialStepShown = -1;
        int _tourStep = -1;
        /// <summary>
        /// -1 means not yet computed; the first DrawResult for a record fills it from
        /// VictoryIntroLength, and the intro shows until _screenTime reaches it.
        /// </summary>
        float _victoryEnd = -1f;
        float _noticeAt = -1f;
        float _welcomeAt = -1f;
        float _menuSoundTime = -1f;
        int _teamSize = 2;
        int _difficulty = 1;
        Screen _settingsReturn = Screen.MainMenu;
        readonly Queue<string> _friendToasts = new Queue<string>();
        float _friendToastAt = -100f;
        int _controlsPage = -1;
        readonly List<(string, ChestReward)> _chestRewards = new List<(string, ChestReward)>();
        int _mayhemSize = 25;
        float _streamContentH = 400f;
        /// <summary>
        /// -1 until the promotion popup's first draw, which stamps the time and plays its sound
        /// once; the ok button sets it back to -1 so a later promotion animates again.
        /// </summary>
        float _promotedAt = -1f;

        /// <summary>
        /// Draws the clan battle line beside the report, only when _clanBattleWasOn; while
        /// _clanBattle is still null it shows a waiting text in the muted colour.
        /// </summary>
        void DrawClanPoints(Rect r)
        {
            if (!_clanBattleWasOn)
            {
                return;
            }

            // The rank is clamped to 1..10 before it forms the text key, so rank 14 reads the
            // rank-10 name; the sign of delta picks the won or lost wording and its absolute value
            // is shown, so -12 reads as lost 12.
            string line = _clanBattle == null
                ? GameText.Get("clan.points_waiting")
                : GameText.Get(_clanBattle.delta >= 0 ? "clan.points_won" : "clan.points_lost", Mathf.Abs(_clanBattle.delta))
                  + "  ·  " + GameText.Get("clan.rank." + Mathf.Clamp(_clanBattle.rank, 1, 10)) + $"  ({_clanBattle.points:N0})";
            // A delta of zero takes the won colour, matching the won wording chosen above.
            Color color = _clanBattle == null
                ? UiKit.Muted
                : _clanBattle.delta >= 0
                    ? Palette.GoodColor(new Color(0.35f, EmblemFirstAt, 0.6f))
                    : Palette.BadColor(new Color(1f, EmblemEvery, 0.45f));
            UiKit.Text(r, line, 15, TextAnchor.MiddleLeft, color, 1.5f, UiKit.Heading);
        }
        // The emblem with its grown band, and what was won, as the result screen opens.
        void DrawClassXpGain(Rect r)
        {
            // Nothing is drawn unless some class XP was gained and the class is named.
            if (_classXpGained <= 0 || string.IsNullOrEmpty(_classXpClass))
            {
                return;
            }

            int after = ClassXp.Of(_profile, _classXpClass);
            string className = GameText.Get("tank.name." + _classXpClass);
            // Noob mode gets only a right-aligned line with the final level: no logo, bar,
            // count-up or milestone banner.
            if (_profile.NoobMode)
            {
                UiKit.Text(r, GameText.Get("result.class_xp", _classXpGained) + "  ·  "
                    + GameText.Get("result.class_level", className, ClassXp.Shown(after)), 13, TextAnchor.MiddleRight,
                    new Color(1, 1, 1, 0.75f), 1f, UiKit.Body);
                return;
            }
            ClassLogo.Draw(new Rect(r.x, r.y, r.height, r.height), _classXpClass, 0);
            // t runs from 0 to 1 over one second after _classXpAt, in unscaled time so a paused
            // time scale doesn't stall it.
            float t = Mathf.Clamp01((Time.unscaledTime - _classXpAt) / 1f);
            int shown = Mathf.RoundToInt(Mathf.Lerp(_classXpBefore, after, t)); // the band counts up
            // Item2 of LevelOf fills the bar on a 0..1000 scale, so a value of 250 fills a quarter
            // of it.
            int band = ClassXp.LevelOf(shown).Item2;
            Rect bar = new Rect(r.x + r.height + 8f, r.y + r.height - 9f, r.width - r.height - 8f, 7f);
            UiKit.Bar(bar, band / 1000f, UiKit.Gold);
            UiKit.Text(new Rect(bar.x, r.y - 2f, bar.width, 20f),
                "<b>" + GameText.Get("result.class_xp", _classXpGained) + "</b>  ·  "
                + GameText.Get("result.class_level", className, ClassXp.Shown(shown)), 13, TextAnchor.MiddleLeft,
                Color.white, 1f, UiKit.Body);
            // The milestone banner shows only after the count-up has finished and only if the
            // milestone after the gain is higher than before; the bonus is in permille, so 25 is
            // shown as 2.5.
            int gained = ClassXp.Milestone(after);
            if (gained > ClassXp.Milestone(_classXpBefore) && t >= 1f)
            {
                UiKit.Text(new Rect(r.x - 200f, r.yMax + 2f, r.width + 200f, 22f),
                    GameText.Get("result.class_milestone", className, gained, (ClassXp.BonusPermille(after) / 10f).ToString("0.#")),
                    14, TextAnchor.MiddleRight, UiKit.Gold, 1.5f, UiKit.Heading);
            }
        }

        /// <summary>
        /// Runs on every GUI event while the result screen is up; with no recorded match it returns
        /// to the menu at once.
        /// </summary>
        void DrawResult(float w, float h)
        {
            // Everything drawn beneath the replays popup stays inert while it is open.
            GUI.enabled = !_replaysPopup;
            if (_mayhemResult != null)
            {
                DrawMayhemResult(w, h);
                return;
            }
            if (_localResult != null)
            {
                DrawLocalResult(w, h);
                return;
            }

            UiMenuArt.Backdrop(w, h, 0.5f);
            // Entry 0 of RecentMatches is read as the match just played.
            MatchRecord record = _profile.RecentMatches.Count > 0 ? _profile.RecentMatches[0] : null;
            if (record == null)
            {
                BackToMenu();
                return;
            }
            if (_victoryEnd < 0f)
            {
                _victoryEnd = VictoryIntroLength(record);
            }
            // Until _screenTime passes the intro length, the intro replaces the report completely.
            if (_screenTime < _victoryEnd)
            {
                DrawVictoryIntro(w, h, record);
                return;
            }

            // Credits fall back to 0 when the record has no Rewards.
            MatchReportView.DrawTitle(new Rect(0f, 8f, w, 110f), record.Outcome, record.Rewards?.Credits ?? 0, ResultTime, record.OutcomeKey);
            float width = Mathf.Min(860f, w - 40f);
            if (_profile.NoobMode)
            {
                _findsPopup = false; // names were never mentioned in noob mode
            }
            // Report/donate clicks here would otherwise land ON the open popups.
            GUI.enabled = !_replaysPopup && !((_findsPopup || _promotedPopup) && ResultTime > MatchReportView.DoneAt(record));
            if (_profile.NoobMode)
            {
                DrawNoobResult(new Rect(w / 2f - 300f, 140f, 600f, h - 140f - 110f), record);
            }
            else
            {
                // ReportFlag is set only for this one draw and cleared right after, so other
                // callers of MatchReportView.Draw, such as DrawHistory, draw without it.
                MatchReportView.ReportFlag = ReportFlag;
                MatchReportView.Draw(new Rect(w / 2f - width / 2f, 120f, width, h - 120f - 96f), record, _profile, ResultTime,
                    tyriumAction: DonateButton);                MatchReportView.ReportFlag = null;
            }
            UiMarks.Mark("result.report", new Rect(w / 2f - width / 2f, 120f, width, h - 120f - 96f));
            // Width of the class XP and clan strips: at most 320, shrinking with the screen; at w
            // = 1000 it is 1000/2 - 230 = 270.
            float side = Mathf.Min(320f, w / 2f - 230f);
            DrawClassXpGain(new Rect(w - 20f - side, 86f, side, 30f));
            DrawClanPoints(new Rect(20f, 86f, side, 30f));
            // With _autoEligible the auto-continue buttons replace the whole row; both branches
            // turn GUI.enabled back on so the popups below start from an enabled GUI.
            if (_autoEligible)
            {
                DrawAutoContinueButtons(w, h, record);
                GUI.enabled = true;
            }
            else
            {
                // The best upgrade for the current tank decides whether the card is due; after a
                // click it stays for 1.5 seconds even once it is no longer due.
                var upgrade = AutoContinue.Best(_profile, _profile.Current);
                if (UpgradeCardDue(upgrade) || Time.unscaledTime - _upgradedAt < 1.5f) // still says where the click came from
                {
                    DrawUpgradeCard(new Rect(w / 2f - HintW / 2f, h - 82f - 80f, HintW, 68f), upgrade, false);
                }
                // Buttons are collected by id first, so their total width can center the row
                // before any of them is drawn.
                var buttons = new List<string>();
                if (_matchReplays.Count > 0 && !_profile.NoobMode)
                {
                    buttons.Add("replays");
                }
                // Again is offered only after a match that wasn't online, and not while onboarding
                // is active within the first match played; it restarts the training grounds.
                bool stillTraining = Onboarding.IsActive(_profile) && _profile.MatchesPlayed <= 1;
                if (!_lastWasOnline && !stillTraining)
                {
                    buttons.Add("again");
                }
                buttons.Add("back");
                // Again is 260 wide and the others 220, with 16-pixel gaps: replays, again and
                // back make 700 in total, so the row starts 350 left of center.
                var widths = buttons.Select(id => id == "again" ? 260f : 220f).ToList();
                float total = widths.Sum() + (buttons.Count - 1) * 16f;
                float bx = w / 2f - total / 2f;
                // A button's place in the row: the widths before it plus a 16-pixel gap each.
                Rect NextButton(string id)
                {
                    int i = buttons.IndexOf(id);
                    // For back in that three-button row, i is 2, so x = bx + 220 + 260 + 32 = bx +
                    // 512.
                    return new Rect(bx + widths.Take(i).Sum() + i * 16f, h - 82f, widths[i], 56f);
                }
                if (buttons.Contains("replays") && NavGui.Button(NextButton("replays"), GameText.Get("replay.button", _matchReplays.Count), NeonGui.Button))
                {
                    _replaysPopup = true;
                }
                if (buttons.Contains("again") && NavGui.Button(NextButton("again"), GameText.Get("result.again"), NeonGui.Button))
                {
                    // Leaves the result screen before the new training match is started.
                    BackToMenu();
                    StartTrainingGrounds();
                }
                if (buttons.Contains("full") && NavGui.Button(NextButton("full"), GameText.Get("web.full_game"), NeonGui.Button))
                {
                    Platform.WebPlay.OpenFullGame();
                }
                if (NavGui.Button(NextButton("back"), GameText.Get("result.to_overview"), NeonGui.Button))
                {
                    BackToMenu();
                }
                GUI.enabled = true;
            }
            // Hover tips are drawn here only when no popup covers the screen, the same condition
            // used for GUI.enabled above.
            if (!_replaysPopup && !((_findsPopup || _promotedPopup) && ResultTime > MatchReportView.DoneAt(record)))
            {
                HoverText.DrawPending(w, h);
            }
            // The finds and promotion popups wait until the report's reveal has finished, that is,
            // until ResultTime passes MatchReportView.DoneAt.
            bool revealed = ResultTime > MatchReportView.DoneAt(record);
            // The promotion popup is drawn twice per frame: here for input events, ahead of the
            // finds popup so its ok button takes the click first, and again at the end for Repaint
            // so it paints on top.
            if (_promotedPopup && revealed && Event.current.type != EventType.Repaint && Event.current.type != EventType.Layout)
            {
                DrawPromotedPopup(w, h, record);
                // Swallow the click that reached us through the now-disabled rest of the screen too.
                if (Event.current.isMouse || Event.current.isKey)
                {
                    Event.current.Use();
                }
            }
            if (_findsPopup && revealed && !_profile.NoobMode)
            {
                // GUI.enabled is saved and restored around the finds popup, so its button is
                // disabled while the promotion is still open.
                bool was = GUI.enabled;
                GUI.enabled = was && !_promotedPopup; // the badge waits to be seen first
                DrawFindsPopup(w, h, record);
                GUI.enabled = was;
            }
            // Last, so the first ok press lands here rather than on the Again button beneath.
            if (_promotedPopup && revealed && Event.current.type == EventType.Repaint)
            {
                DrawPromotedPopup(w, h, record);
            }
            DrawReplaysPopup(w, h);
            DrawReportPopup(w, h);
        }

        // The ceremony for a promotion, before anything else gets a say. Shown once -
        // with what the win was worth - rather than only the new mark beside the report.
        void DrawPromotedPopup(float w, float h, MatchRecord record)
        {
            // Without Rewards there is nothing to celebrate, so the popup closes itself.
            MatchRewards.Summary award = record.Rewards;
            if (award == null)
            {
                _promotedPopup = false;
                return;
            }
            // The first draw stamps the start time and plays the sound; every later frame measures
            // t from it.
            if (_promotedAt < 0f)
            {
                _promotedAt = Time.unscaledTime;
                GameAudio.Play("charm_rinkel", 0.9f);
            }
            float t = Time.unscaledTime - _promotedAt;

            NeonGui.Fill(new Rect(0f, 0f, w, h), new Color(0.03f, 0.02f, 0.05f, 0.55f));
            Rect card = new Rect(w / 2f - 250f, h / 2f - 190f, 500f, 380f);
            UiKit.Draw(card, "panel");
            // The gold edge pulses with sin(3t), so its alpha swings between 0.2 and 1.
            UiKit.Edge(card, new Color(1f, 0.82f, 0.29f, 0.6f + 0.4f * Mathf.Sin(t * 3f)), false, true);

            // PointsMode is stored as a number and cast to RankMode for the badge and the mode
            // name.
            var mode = (RankMode)award.PointsMode;
            UiKit.Text(new Rect(card.x, card.y + 18f, card.width, 40f), GameText.Get("result.promoted"), 34,
                TextAnchor.MiddleCenter, UiKit.Gold);

            // Grows in, then holds - the badge is the whole subject of this screen.
            float grow = Mathf.Clamp01(t / 0.35f);
            // The badge grows from 60% of 120 to full size over 0.35 s, with up to 8% overshoot
            // midway: at grow 0.5 it is 120 × 0.8 × 1.08 ≈ 103.7.
            float size = 120f * (0.6f + 0.4f * grow) * (1f + 0.08f * Mathf.Sin(grow * Mathf.PI));
            // Offsetting by (120 - size) / 2 keeps the badge centered in its 120-pixel slot while
            // it grows.
            RankBadge.Draw(new Rect(card.center.x - size / 2f, card.y + 72f + (120f - size) / 2f, size, size),
                award.PointsRank, mode, true, false);

            UiKit.Text(new Rect(card.x, card.y + 200f, card.width, 34f),
                RankBadge.ModeName(mode) + " " + GameText.Get(RankedRanks.NameKey(award.PointsRank)), 26,
                TextAnchor.MiddleCenter, Color.white);
            TextFit.Label(new Rect(card.x + NameInset, card.y + 238f, card.width - 60f, 60f),
                GameText.Get("result.promoted_hint"), new GUIStyle(NeonGui.Small) { wordWrap = true, alignment = TextAnchor.UpperCenter, fontSize = 14 });

            // Ok closes the popup and clears _promotedAt, so the next promotion starts its
            // animation and sound afresh.
            if (UiKit.Button(new Rect(card.center.x - 110f, card.yMax - 64f, 220f, 46f), GameText.Get("result.promoted_ok"), UiKit.Kind.Primary, null, 20))
            {
                _promotedPopup = false;
                _promotedAt = -1f;
            }
        }

        // New things found, each with what they are; a click away dismisses.
        void DrawFindsPopup(float w, float h, MatchRecord record)
        {
            NeonGui.Fill(new Rect(0f, 0f, w, h), new Color(0.03f, 0.02f, 0.05f, 0.6f));
            // A missing Rewards or medal list counts as no medals.
            var medals = record.Rewards?.NewMedals ?? new List<string>();
            // shown counts the rows drawn below, one for each cosmetic, the backdrop, the token
            // and each medal; at 80 pixels a row, two finds make a card 76 + 160 + 46 + 24 = 306
            // high.
            int shown = (string.IsNullOrEmpty(record.CosmeticFound) ? 0 : 1)
                      + (string.IsNullOrEmpty(record.CosmeticFound2) ? 0 : 1)
                      + (record.TokenLevel > 0 ? 1 : 0) + medals.Count
                      + (string.IsNullOrEmpty(record.BackdropFound) ? 0 : 1);
            float height = 76f + shown * 80f + 46f + 24f;
            Rect card = new Rect(w / 2f - 270f, h / 2f - height / 2f, 540f, height);
            UiKit.Draw(card, "panel");
            UiKit.Text(new Rect(card.x, card.y + 16f, card.width, 36f),
                GameText.Get(shown == 1 ? "result.found_one" : "result.found_many"), 26, TextAnchor.MiddleCenter, UiKit.Gold);
            Rect row = new Rect(card.x + 28f, card.y + 68f, card.width - 56f, 72f);
            // The named line never clipped: informtion that was wrong, not merely cut.
            GUIStyle named = new GUIStyle(NeonGui.Label) { fontSize = 17, wordWrap = true, alignment = TextAnchor.MiddleLeft };
            // Badge draws one row at the current position and moves row down 80, so the rows stack
            // in call order; the cosmetic and backdrop rows move it by hand in the same way.
            void Badge(string symbol, Color color, string text, string tip)
            {
                UiKit.Card(row, false);
                HoverText.Request(row, tip);
                Rect swatch = new Rect(row.x + 8f, row.y + 8f, 56f, 56f);
                UiKit.Inset(swatch);
                UiKit.Text(swatch, symbol, 30, TextAnchor.MiddleCenter, color);
                TextFit.Label(new Rect(swatch.xMax + 14f, row.y, row.xMax - swatch.xMax - 22f, row.height), text, named);
                row.y += 80f;
            }
            if (!string.IsNullOrEmpty(record.CosmeticFound))
            {
                UiKit.Card(row, false);
                MatchReportView.DrawFind(row, record.CosmeticFound);
                HoverText.Request(row, GameText.Get("result.found_tip"));
                row.y += 80f;
            }
            if (!string.IsNullOrEmpty(record.CosmeticFound2))
            {
                UiKit.Card(row, false);
                MatchReportView.DrawFind(row, record.CosmeticFound2);
                HoverText.Request(row, GameText.Get("result.found_tip"));
                row.y += 80f;
            }
            // The strongest backdrop goes before the tokens: a found place is why the
            // player came back near the end, where token piles are how every tier ends.
            if (!string.IsNullOrEmpty(record.BackdropFound))
            {
                UiKit.Card(row, false);
                HoverText.Request(row, GameText.Get("settings.backdrop_tip"));
                // The picture is loaded by backdrop id from Resources; if it is missing only the
                // text shows, and it is drawn only on Repaint events.
                Texture2D picture = Resources.Load<Texture2D>("UI/Backdrops/1440p_ui/" + record.BackdropFound);
                Rect swatch = new Rect(row.x + 8f, row.y + 8f, 100f, 56f);
                if (picture != null && Event.current.type == EventType.Repaint)
                {
                    GUI.DrawTexture(swatch, picture, ScaleMode.ScaleAndCrop);
                }
                TextFit.Label(new Rect(swatch.xMax + 14f, row.y, row.xMax - swatch.xMax - 22f, row.height),
                    "<b><color=#FFD24A>" + GameText.Get("result.backdrop_won", GameText.Get("map." + record.BackdropFound + ".name")) + "</color></b>\n<size=14>"
                    + GameText.Get("result.backdrop_where") + "</size>", named);
                row.y += 80f;
            }
            if (record.TokenLevel > 0)
            {
                // TokenLevel selects both the name key and the colour string, which serves as a
                // rich-text colour in the label and, through ColorOf, as the symbol's colour.
                Badge("◈", ColorOf(StatFormat.LevelColor(record.TokenLevel)),
                    "<b><color=" + StatFormat.LevelColor(record.TokenLevel) + ">"
                    + GameText.Get("result.token_won", GameText.Get(ItemLevels.NameKeys[record.TokenLevel])) + "</color></b>",
                    GameText.Get("shop.tokens_tip"));
            }
            foreach (string id in medals)
            {
                MedalDefinition definition = Medals.Get(id);
                // An unknown medal id still gets a row, with tier 1 and no bonus line; the bonus
                // text is asked for tier 1 or higher.
                int tier = definition != null ? Medals.Tier(_profile, definition) : 1;
                string tip = "<b>" + GameText.Get("medal." + id + ".name") + "</b>\n" + GameText.Get("medal." + id + ".desc")
                    + (definition != null ? "\n" + MetaScreens.MedalBonusText(definition, Mathf.Max(1, tier)) : "")
                    + "\n\n" + GameText.Get("result.medal_tip");
                Badge("★", UiKit.Gold, "<b><color=#FFD700>" + GameText.Get("result.new_medal", GameText.Get("medal." + id + ".name")) + "</color></b>", tip);
            }
            if (UiKit.Button(new Rect(card.center.x - 110f, card.yMax - 60f, 220f, 44f), GameText.Get("result.found_ok"), UiKit.Kind.Primary, null, 18))
            {
                _findsPopup = false;
            }
            // Tips for these rows are drawn here, inside the popup, because DrawResult skips its
            // own hover pass while this popup is up after the reveal.
            HoverText.DrawPending(w, h);
        }
        /// <summary>
        /// Stores the choice on the newest match record and does nothing when there are none; a
        /// successful donation stores 2.
        /// </summary>
        void MarkTyriumChoice(int choice)
        {
            if (_profile.RecentMatches.Count > 0)
            {
                _profile.RecentMatches[0].TyriumChoice = choice;
            }
        }

        // The donate button inside the report: a held confirm, with any error shown beside it.
        void DonateButton(Rect r)
        {
            // The button is hidden when nothing is pending, the player has no clan, or clans are
            // locked.
            if (_profile.PendingTyrium <= 0 || string.IsNullOrEmpty(_profile.Clan) || MetaScreens.ClansLocked)
            {
                return;
            }
            // Disabled while any server call is busy or while FindsShown is true.
            GUI.enabled = GameServer.Busy == 0 && !FindsShown;
            if (HoldConfirm.Button(r, $"<color=#D2BFFF>◆ {GameText.Get("tyrium.donate_tag", _profile.ClanTag ?? "")}</color>",
                UiKit.Kind.Plate, null, 13, true, HoldConfirm.ConfirmHint))
            {
                // The full pending amount is captured at the click; the callback runs later, once
                // the server answers.
                long total = _profile.PendingTyrium;
                GameServer.Donate(_profile, total, error =>
                {
                    if (error == null)
                    {
                        Tyrium.DonatePending(_profile); // the outbox only clears once the server said yes
                        MarkTyriumChoice(2);
                    }
                    // Success clears the error; offline gets its own text and every other error
                    // the generic one. The profile is saved either way.
                    _donateError = error == null ? null : GameText.Get("clan.error." + (error == "offline" ? "offline" : "error"));
                    ProfileStore.Save(_profile);
                }, fromWin: true);
            }
            // The Busy check lasts only for the button; afterwards the GUI is enabled again unless
            // FindsShown.
            GUI.enabled = !FindsShown;
            if (_donateError != null)
            {
                TextFit.Label(new Rect(r.x - 200f, r.yMax, r.width + 200f, 20f),
                    $"<color={Palette.Bad("#FF8A6A")}>{_donateError}</color>", NeonGui.Small);
            }
        }
        /// <summary>
        /// Shows RecentMatches as a scrolling list on the left and the selected match's full report
        /// on the right; clicking a row selects it, and the replays button opens the same popup
        /// used on the result screen.
        /// </summary>
        void DrawHistory(float w, float h)
        {
            GUI.enabled = !_replaysPopup;
            UiMenuArt.Backdrop(w, h, 0.5f);
            _meta.DrawNav(w, "hub");
            var list = _profile.RecentMatches;
            if (list.Count == 0)
            {
                TextFit.Label(new Rect(0f, h / 2f - 20f, w, 40f), GameText.Get("history.empty"), NeonGui.Center);
                return;
            }

            // Clamping keeps the selection valid if the list has shrunk since it was last set.
            _historyIndex = Mathf.Clamp(_historyIndex, 0, list.Count - 1);
            Rect listRect = new Rect(16f, 76f, 380f, h - 92f);
            UiKit.Draw(listRect, "panel");
            TextFit.Label(new Rect(listRect.x + 12f, listRect.y + 6f, listRect.width - 24f, 26f),
                "<b>" + GameText.Get("history.title", list.Count) + "</b>", NeonGui.Label);
            GUIStyle row = new GUIStyle(NeonGui.Label) { fontSize = 16, wordWrap = false, clipping = TextClipping.Clip, alignment = TextAnchor.MiddleLeft };
            GUIStyle sub = new GUIStyle(NeonGui.Small) { fontSize = 12, wordWrap = false, clipping = TextClipping.Clip, alignment = TextAnchor.MiddleLeft };
            Rect replayButton = new Rect(listRect.x + 10f, listRect.yMax - 52f, listRect.width - 20f, 42f);
            Rect scroll = new Rect(listRect.x + 8f, listRect.y + 38f, listRect.width - 16f, listRect.height - 46f - 54f);
            // Each row takes 88 pixels, 80 plus an 8-pixel gap; the 18-pixel scrollbar strip is
            // reserved only when the rows overflow, so 10 rows need 880 pixels of view.
            bool hasList = list.Count * 88f > scroll.height;
            _historyScroll = UiKit.BeginScroll(scroll, _historyScroll, new Rect(0f, 0f, scroll.width - (hasList ? 18 : 0), list.Count * 88f), false, false, null, null);
            for (int i = 0; i < list.Count; i++)
            {
                var record = list[i];
                Rect rect = new Rect(0f, i * 88f, scroll.width - (hasList ? 18 : 0), 80f);
                // Positive outcomes are gold, negative red, zero muted; the same tone colours the
                // side strip and the outcome text.
                Color tone = record.Outcome > 0 ? Palette.Gold : record.Outcome < 0 ? UiKit.Red : Palette.Muted;
                NeonGui.Fill(rect, i == _historyIndex ? new Color(1f, 0.69f, 0.36f, 0.18f) : new Color(1f, 1f, 1f, 0.04f));
                NeonGui.Fill(new Rect(rect.x, rect.y, 5f, rect.height), tone);
                // Mayhem matches show place out of players instead of the outcome text.
                string outcome = record.MayhemPlayers > 0 ? GameText.Get("history.mayhem", record.MayhemPlace, record.MayhemPlayers) : GameText.Get(record.OutcomeKey);
                // PlayedAt is Unix seconds, shown in local time as day-month hour:minute.
                string when = DateTimeOffset.FromUnixTimeSeconds(record.PlayedAt).LocalDateTime.ToString("dd-MM HH:mm");
                float lineY = rect.y + 6f;
                TextFit.Label(new Rect(rect.x + 18f, lineY, rect.width - 130f, 24f), $"<b><color=#{ColorUtility.ToHtmlStringRGB(tone)}>{outcome}</color></b>", row);
                TextFit.Label(new Rect(rect.xMax - 124f, lineY, 110f, 24f), when, new GUIStyle(sub) { alignment = TextAnchor.MiddleRight });
                TextFit.Label(new Rect(rect.x + 18f, lineY + 26f, rect.width - 28f, 20f),
                    "<color=#AAB>" + MatchReportView.ModeText(record) + "</color>", sub);
                // Damage reads 0 when no score line is marked as the player's own.
                ScoreLine mine = record.Players.Find(p => p.You);
                string tyrium = record.Rewards != null && record.Rewards.TyriumWon > 0
                    ? " · <color=#D2BFFF>◆ " + Tyrium.FormatEarned(record.Rewards.TyriumWon) + "</color>" : "";
                TextFit.Label(new Rect(rect.x + 18f, lineY + 48f, rect.width - 28f, 20f),
                    GameText.Get("history.line", MetaScreens.TankName(TankCatalog.Get(record.TankId)), mine != null ? mine.Damage : 0, (record.Rewards?.Credits ?? 0).ToString("N0")) + tyrium,
                    sub);
                // An invisible button spanning the whole row handles selection.
                if (NavGui.Button(rect, GUIContent.none, GUIStyle.none))
                {
                    _historyIndex = i;
                }
            }
            GUI.EndScrollView();
            var selected = list[_historyIndex];
            // The history passes 999 as the time and no donate action, where the result screen
            // passes ResultTime and DonateButton.
            MatchReportView.Draw(new Rect(412f, 76f, w - 428f, h - 92f), selected, _profile, 999f);
            if (UiKit.Button(replayButton, "▶  " + GameText.Get("replay.window"), UiKit.Kind.Plate, null, 16))
            {
                _replaysPopup = true; // this match's recordings
            }
            if (!_replaysPopup)
            {
                HoverText.DrawPending(w, h);
            }
            DrawReplaysPopup(w, h);
        }
    }
}
