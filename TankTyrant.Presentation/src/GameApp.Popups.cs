/*
 * Draws the game's modal overlays and small hub widgets in immediate-mode GUI: the cloud-save
 * choice, linked devices, the feedback form, the guide's message, the hub's tank/pilot view, idle
 * warnings and the kid-mode hint lines with icons. Each draw method runs on every GUI pass and
 * keeps its state in fields between frames, so a request started by a click sets a busy or sending
 * flag that greys the related buttons until the flag is cleared. Idle checks run alongside the
 * match and feed flags that DrawIdleWarning shows. App pause and focus events are routed to one
 * background/resume pair, which reports steps to the server once per transition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TankTyrant.Meta;
using TankTyrant.Sim.Tanks;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class GameApp : MonoBehaviour
    {
        /// <summary>
        /// Shown only while the server reports a pending cloud choice. Each button calls the server
        /// on the frame it is clicked, and the overlay goes away only once CloudChoicePending turns
        /// false.
        /// </summary>
        void DrawCloudChoice(float w, float h)
        {
            // Also skipped on the enum's default value, so the choice never covers a running
            // match, its result or the screen that value names.
            if (!GameServer.CloudChoicePending || _screen == Screen.Playing || _screen == default(Screen) || _screen == Screen.Result)
                return;
            NeonGui.Fill(new Rect(0, 0, w, h), new Color(0.02f, 0.02f, 0.05f, 0.82f));
            // The 660×300 box is centred but not clamped to the screen, unlike the devices and
            // feedback popups.
            var box = new Rect(w / 2 - 330, h / 2 - 150, 660, 300);
            UiKit.Window(box, UiKit.Gold);
            UiKit.Text(new Rect(box.x, box.y + 22, box.width, 44), GameText.Get("cloud.choice_title"), 30,
                TextAnchor.MiddleCenter, UiKit.Gold, 2f, null);
            TextFit.Label(new Rect(box.x + 40, box.y + 80, box.width - 80, 120),
                GameText.Get("cloud.choice_text", _profile.PlayerName),
                new GUIStyle(NeonGui.Label) { wordWrap = true, alignment = TextAnchor.UpperCenter, fontSize = 17 });
            if (UiKit.Button(new Rect(box.x + 40, box.yMax - 64, 280, 44), GameText.Get("settings.devices_keep"),
                    UiKit.Kind.Plate, null, 16, false))
                GameServer.CloudKeepThisDevice(_profile);
            if (UiKit.Button(new Rect(box.xMax - 320, box.yMax - 64, 280, 44), GameText.Get("cloud.use_saved"),
                    UiKit.Kind.Primary, null, 16, false))
                GameServer.CloudUseSaved(_profile);
        }

        /// <summary>
        /// Centres a panel of at most 980 wide, keeping it 16 from the screen edges. The close
        /// button clears _devicesPopup and returns before anything else is drawn. Without cloud
        /// progress or registration only a notice appears. Otherwise the rows are drawn with labels
        /// at inner.x and controls 230 to the right.
        /// </summary>
        void DrawDevicesPopup(float w, float h)
        {
            // Forces controls back on, so a disabled state left by earlier drawing does not grey
            // out the popup.
            GUI.enabled = true;
            NeonGui.Fill(new Rect(0, 0, w, h), new Color(0.03f, 0.02f, 0.05f, 0.75f));
            float pw = Mathf.Min(980f, w - 32f);
            // The extra 120 in height makes room for the confirmation text and its Yes/No row,
            // which add 104 to y further down.
            float ph = Mathf.Min(_linkConfirm ? 504f : 384f, h - 32f);
            var box = new Rect(w / 2 - pw / 2, Mathf.Max(16f, h / 2 - ph / 2), pw, ph);
            var inner = UiKit.Panel(box, GameText.Get("settings.devices"), null);
            if (UiKit.Button(new Rect(box.xMax - 50, box.y + 8, 38, 32), "×", UiKit.Kind.Plate, null, 18, false))
            {
                _devicesPopup = false;
                return;
            }
            UiKit.Text(new Rect(inner.x, inner.y, inner.width, 28), GameText.Get("settings.devices_hint"), 17,
                TextAnchor.MiddleLeft, UiKit.Gold, 0f, UiKit.Body);
            UiKit.Text(new Rect(inner.x, inner.y + 28, inner.width, 22), GameText.Get("settings.devices_tyrium"), 14,
                TextAnchor.MiddleLeft, new Color(0.85f, 0.8f, 1f), 0f, UiKit.Body);
            float y = inner.y + 68;
            if (!GameServer.CloudProgressOn || !GameServer.Registered(_profile))
            {
                TextFit.Label(new Rect(inner.x, y, inner.width, 60),
                    "<color=#FFB347>" + GameText.Get("link.not_on") + "</color>",
                    new GUIStyle(NeonGui.Label) { wordWrap = true, fontSize = 16, richText = true });
                return;
            }
            DrawDevicesSettings(inner.x, inner.x + 230, y, false);
        }

        /// <summary>
        /// Palette.Bad is given the hex fallback and returns the colour string placed in the tag.
        /// The colour only renders in styles with rich text enabled.
        /// </summary>
        static string Bad(string text) => "<color=" + Palette.Bad("#FF8A6A") + ">" + text + "</color>";

        /// <summary>
        /// The linked-devices rows (labels at lx, controls at x): a pairing code to type on another
        /// device, a code from another device to join its pilot (confirmed first, since this
        /// device's progress gives way), and the other devices with a way to sign them out.
        /// Returns the y below the last row. Not offered during a match or without cloud progress.
        /// </summary>
        float DrawDevicesSettings(float lx, float x, float y, bool inMatch)
        {
            // Returns y unchanged, so the caller lays out its following rows as if nothing had
            // been drawn.
            if (inMatch || !GameServer.CloudProgressOn || !GameServer.Registered(_profile)) return y;
            // The device list is asked for at most every 30 s, one request at a time.
            if (!_devicesBusy && Time.unscaledTime - _devicesAskedAt > 30f)
            {
                // The busy flag is set before the request, so later frames cannot send a second
                // one. For example, if the list was asked for at t=100 s, the next request goes
                // out at the first frame after 130 s with no request running.
                _devicesBusy = true;
                _devicesAskedAt = Time.unscaledTime;
                GameServer.LinkedDevices(_profile, Devices);
            }
            // Every disabling below restores this captured state rather than plain true, so a
            // caller that drew these rows disabled keeps them disabled.
            bool was = GUI.enabled;
            TextFit.Label(new Rect(lx, y, 220, ResItemH), GameText.Get("settings.devices_code"), NeonGui.Label);
            // A fetched code stays on screen until _linkUntil. The minutes left are rounded up, so
            // 61 s shows 2 and 59 s shows 1.
            if (_linkShown != null && Time.unscaledTime < _linkUntil)
            {
                UiKit.Text(new Rect(x, y, 200, ResItemH), _linkShown, 24, TextAnchor.MiddleLeft, UiKit.Gold, 0f, UiKit.Body);
                TextFit.Label(new Rect(x + 210, y, 260, ResItemH), "<color=#A8AEC2>" + GameText.Get("settings.devices_code_left",
                    Mathf.CeilToInt((_linkUntil - Time.unscaledTime) / 60f)) + "</color>", NeonGui.Small);
            }
            else
            {
                // Making a code is disabled while any link, redeem or sign-out request is running.
                // A click clears the previous message and passes MagicCode as the callback.
                GUI.enabled = was && !_linkBusy;
                if (UiKit.Button(new Rect(x, y, 220, ResItemH), GameText.Get("settings.devices_make_code"), UiKit.Kind.Plate, null, 14))
                {
                    _linkBusy = true;
                    _linkMessage = null;
                    GameServer.LinkCode(_profile, MagicCode);
                }
                GUI.enabled = was;
            }
            y += 44;
            TextFit.Label(new Rect(lx, y, 220, ResItemH), GameText.Get("settings.devices_enter"), NeonGui.Label);
            // Up to 9 characters fit, which is an 8-character code plus one dash.
            _linkTyped = NavGui.TextField(new Rect(x, y, 160, ResItemH), _linkTyped ?? "", 9);
            // Dashes and outer spaces are dropped before the length check and the redeem. For
            // example, "ABCD-EFGH" becomes "ABCDEFGH", whose length of 8 enables Link.
            string typed = (_linkTyped ?? "").Replace("-", "").Trim();
            GUI.enabled = was && !_linkBusy && !_linkConfirm && typed.Length >= 8;
            // Link only arms the confirmation row. No request is sent until Yes is pressed.
            if (UiKit.Button(new Rect(x + 170, y, 140, ResItemH), GameText.Get("settings.devices_link"), UiKit.Kind.Plate, null, 14))
                _linkConfirm = true;
            GUI.enabled = was;
            y += 44;
            if (_linkConfirm)
            {
                TextFit.Label(new Rect(x, y, 520, 56), "<color=#FFB347>" + GameText.Get("settings.devices_link_sure") + "</color>",
                    new GUIStyle(NeonGui.Label) { wordWrap = true, fontSize = 15, richText = true });
                y += 60;
                GUI.enabled = was && !_linkBusy;
                // Yes redeems the cleaned code with Upgraded as the callback. The typed text and
                // _linkConfirm are left for that path to change.
                if (UiKit.Button(new Rect(x, y, 160, ResItemH), GameText.Get("garage.yes_plain"), UiKit.Kind.Danger, null, 14))
                {
                    _linkBusy = true;
                    GameServer.LinkRedeem(_profile, typed, Upgraded);
                }
                GUI.enabled = was;
                // Drawn after enabled is restored, so No stays clickable even while a redeem is
                // running.
                if (UiKit.Button(new Rect(x + 170, y, 160, ResItemH), GameText.Get("garage.no"), UiKit.Kind.Plate, null, 14))
                    _linkConfirm = false;
                y += 44;
            }
            // Each optional message line adds 26 to y, on top of the 44 used by each row.
            if (_linkMessage != null)
            {
                TextFit.Label(new Rect(x, y, 520, 22), _linkMessage, NeonGui.Small);
                y += 26;
            }
            TextFit.Label(new Rect(lx, y, 220, ResItemH), GameText.Get("settings.devices_others"), NeonGui.Label);
            // A negative count means the device list has not arrived yet, so an ellipsis is shown
            // instead.
            UiKit.Text(new Rect(x, y, 60, ResItemH), _devicesCount < 0 ? "…" : _devicesCount.ToString(), 20,
                TextAnchor.MiddleLeft, UiKit.Gold, 0f, UiKit.Body);
            // Signing out is offered only when at least one other device is known and no request
            // is running.
            GUI.enabled = was && !_linkBusy && _devicesCount > 0;
            if (UiKit.Button(new Rect(x + 70, y, 240, ResItemH), GameText.Get("settings.devices_sign_out"), UiKit.Kind.Plate, null, 14))
            {
                _linkBusy = true;
                GameServer.SignOutOtherDevices(_profile, SignedOut);
            }
            GUI.enabled = was;
            y += 44;
            if (_devicesMessage != null)
            {
                TextFit.Label(new Rect(x, y, 520, 22), _devicesMessage, NeonGui.Small);
                y += 26;
            }
            return y;
        }

        /// <summary>
        /// Opens the feedback popup over the hub and clears any status or sending flag from the
        /// last attempt. Text and kind are reset only after a successful send, so an unsent draft
        /// survives closing and reopening the popup.
        /// </summary>
        void OpenFeedback()
        {
            SetScreen(Screen.Hub);
            _feedbackPopup = true;
            _feedbackStatus = null;
            _feedbackSending = false;
            if (_feedbackSent)
            {
                _feedbackText = "";
                _feedbackKind = "bug";
                _feedbackSent = false;
            }
        }

        /// <summary>
        /// Lays out the intro, kind buttons, text area and note from top to bottom, with a bottom
        /// bar of 40 height. The kind buttons and the text area are disabled while a send is
        /// running or after a send has succeeded. While a status is set, the bar shows that status
        /// and a Close button instead of Send and Cancel.
        /// </summary>
        void DrawFeedbackPopup(float w, float h)
        {
            GUI.enabled = true;
            NeonGui.Fill(new Rect(0, 0, w, h), new Color(0.03f, 0.02f, 0.05f, 0.75f));
            float pw = Mathf.Min(560f, w - 32f);
            var box = new Rect(w / 2 - pw / 2, Mathf.Max(16f, h / 2 - 220), pw, Mathf.Min(440f, h - 32f));
            var inner = UiKit.Panel(box, GameText.Get("feedback.title"), null);
            if (UiKit.Button(new Rect(box.xMax - 50, box.y + 8, 38, 32), "×", UiKit.Kind.Plate, null, 18, false))
            {
                _feedbackPopup = false;
                return;
            }
            float y = inner.y + 2;
            UiKit.Text(new Rect(inner.x, y, inner.width, 24), GameText.Get("feedback.intro"), 15,
                TextAnchor.MiddleLeft, UiKit.Muted, 0f, UiKit.Body);
            y += 32;

            GUI.enabled = !_feedbackSending && !_feedbackSent;
            // Fits three buttons per row with two 8-pixel gaps. For example, an inner width of 520
            // gives buttons 168 wide at x offsets 0, 176 and 352.
            float kw = (inner.width - 16) / 3f;
            for (int i = 0; i < FeedbackKinds.Length; i++)
            {
                string kind = FeedbackKinds[i];
                bool on = _feedbackKind == kind;
                // Clicking the kind that is already selected does nothing.
                if (UiKit.Button(new Rect(inner.x + i * (kw + 8), y, kw, 36), GameText.Get("feedback.kind." + kind),
                        on ? UiKit.Kind.Primary : UiKit.Kind.Plate, null, 15, false) && !on)
                    _feedbackKind = kind;
            }
            y += 46;
            if (_feedbackKind == "bug")
                UiKit.Text(new Rect(inner.x, y, inner.width, 20), GameText.Get("feedback.hint_bug"), 13,
                    TextAnchor.MiddleLeft, UiKit.Muted, 0f, UiKit.Body);
            y += 24;

            // The text area stretches down to the note, which sits 40 above the bar, and is never
            // shorter than 60.
            float th = Mathf.Max(60f, inner.yMax - 44 - 40 - y);
            var area = new GUIStyle(GUI.skin.textArea)
            {
                fontSize = 15, wordWrap = true, alignment = TextAnchor.UpperLeft,
                padding = new RectOffset(12, 12, 10, 10),
            };
            _feedbackText = NavGui.TextArea(new Rect(inner.x, y, inner.width, th), _feedbackText ?? "", FeedbackMax, area);
            y += th + 4;
            UiKit.Text(new Rect(inner.x, y, inner.width, 32), GameText.Get("feedback.note"), 12,
                TextAnchor.UpperLeft, UiKit.Muted, 0f, UiKit.Body);
            // Re-enables the controls so that Close, Send and Cancel are not affected by the
            // disabling above.
            GUI.enabled = true;

            var bar = new Rect(inner.x, inner.yMax - 44, inner.width, 40);
            if (_feedbackStatus != null)
            {
                UiKit.Text(new Rect(bar.x, bar.y, bar.width - 130, bar.height), _feedbackStatus, 14,
                    TextAnchor.MiddleLeft, Color.white, 1f, UiKit.Body);
                if (UiKit.Button(new Rect(bar.xMax - 120, bar.y, 120, 40), GameText.Get("report.close"),
                        UiKit.Kind.Plate, null, 15, false))
                {
                    // After a success, Close shuts the popup. After a failure, it only clears the
                    // status, which brings back Send with the text kept for a retry.
                    if (_feedbackSent)
                    {
                        _feedbackPopup = false;
                        return;
                    }
                    _feedbackStatus = null;
                }
                return;
            }

            // Send needs at least 5 characters once outer whitespace is trimmed, and is disabled
            // while a send is running.
            GUI.enabled = !_feedbackSending && (_feedbackText ?? "").Trim().Length >= 5;
            if (UiKit.Button(new Rect(bar.xMax - 160, bar.y, 160, 40),
                    GameText.Get(_feedbackSending ? "social.loading" : "feedback.send"), UiKit.Kind.Primary, null, 16, false))
            {
                _feedbackSending = true;
                // The callback maps a null error to success and "offline" to the offline text. It
                // maps "feedback_day" to its own message and any other error to a generic one.
                // _feedbackSent becomes true only on success.
                GameServer.SendFeedback(_profile, _feedbackKind, _feedbackText.Trim(), error =>
                {
                    _feedbackSending = false;
                    _feedbackSent = error == null;
                    if (error == null) _feedbackStatus = GameText.Get("feedback.sent");
                    else if (error == "offline") _feedbackStatus = GameText.Get("report.error.offline");
                    else _feedbackStatus = GameText.Get(error == "feedback_day" ? "feedback.error.feedback_day" : "feedback.error.other");
                });
            }
            GUI.enabled = true;
            // Cancel closes the popup without touching the text or kind, so the draft is kept.
            if (UiKit.Button(new Rect(bar.xMax - 290, bar.y, 120, 40), GameText.Get("report.cancel"),
                    UiKit.Kind.Plate, null, 15, false))
                _feedbackPopup = false;
        }

        /// <summary>
        /// Reads the PlayerPrefs flag once and caches it in _outside, where any stored value but 1,
        /// or a failed read, counts as false. The setter updates the cache first and ignores write
        /// failures, so the choice holds for the session even if saving fails.
        /// </summary>
        static bool Outside
        {
            get
            {
                if (!_outside.HasValue)
                    try { _outside = PlayerPrefs.GetInt(OutsideKey, 0) == 1; }
                    catch { _outside = false; }
                return _outside.Value;
            }
            set
            {
                _outside = value;
                try { PlayerPrefs.SetInt(OutsideKey, value ? 1 : 0); }
                catch { }
            }
        }

        /// <summary>
        /// The message stays set when the player leaves the hub and shows again on return, until OK
        /// clears it.
        /// </summary>
        bool TessSaysShown => TessSays != null && _screen == Screen.Hub;

        /// <summary>
        /// Dims the screen and shows the helper's portrait beside the text looked up from the
        /// TessSays key. OK sets TessSays to null, which ends the display.
        /// </summary>
        void DrawTessSays(float w, float h)
        {
            if (!TessSaysShown) return;
            NeonGui.Fill(new Rect(0, 0, w, h), new Color(0.03f, 0.02f, 0.05f, 0.6f));
            var box = new Rect(w / 2 - 300, h / 2 - 120, 600, 240);
            UiKit.Window(box, UiKit.Gold);
            var portrait = new Rect(box.x + 16, box.y + 16, 150, box.height - 32);
            UiKit.Inset(portrait);
            ChibiPainter.Draw(new Rect(portrait.x + 6, portrait.y + 6, portrait.width - 12, portrait.height - 12),
                GuideScreen.Helper(), false, false);
            UiKit.Text(new Rect(portrait.xMax + 18, box.y + 18, box.xMax - portrait.xMax - 36, 26),
                GameText.Get("onboarding.tess"), 16, TextAnchor.MiddleLeft, UiKit.Gold, 0f, UiKit.Body);
            TextFit.Label(new Rect(portrait.xMax + 18, box.y + 50, box.xMax - portrait.xMax - 36, 110),
                GameText.Get(TessSays),
                new GUIStyle(NeonGui.Label) { wordWrap = true, fontSize = 18, alignment = TextAnchor.UpperLeft });
            if (UiKit.Button(new Rect(box.xMax - 170, box.yMax - 58, 150, 42), GameText.Get("tess.says_ok"),
                    UiKit.Kind.Primary, null, 16, false))
                TessSays = null;
        }

        /// <summary>
        /// Assigns Outside only when the option clicked is not already the active one, so
        /// re-clicking the current view does not save it again.
        /// </summary>
        void DrawViewToggle(Rect at)
        {
            var en = GUI.enabled;
            var tank = new Rect(at.x, at.y, 70, 26);
            var mesa = new Rect(tank.xMax + 4, at.y, 70, 26);
            if (NeonGui.Choice(tank, GameText.Get("hub.view_tank"), !Outside) && Outside) Outside = false;
            if (NeonGui.Choice(mesa, GameText.Get("hub.view_pilot"), Outside) && !Outside) Outside = true;
            GUI.enabled = en;
        }

        /// <summary>
        /// Tank view draws the full showcase and returns. Pilot view draws the avatar at 86% of the
        /// area height with a 3:4 shape, centred, or shifted left by 0.85 of its width when the pet
        /// has idle frames. For example, an area 300 high gives a 258×193.5 avatar and a pet 120
        /// high, the lesser of 40% of 300 and 160.
        /// </summary>
        void DrawHubShowcase(Rect area, OwnedTank owned)
        {
            if (!Outside)
            {
                TankShowcase.Draw(area, _profile.Avatar, Palette.Player, Time.unscaledTime,
                    ClanFlagArt.Resolve(owned.Flags, _profile.ClanFlag), ClanFlagArt.Resolve(owned.Stickers, _profile.ClanFlag),
                    owned.Deck, owned.Pet, owned.HullPaint, owned.BarrelPaint, false, _profile.PilotNumber);
                return;
            }
            var def = BrulArt.FindDiv(owned.Pet);
            var pet = def?.pet;
            bool has = pet?.idle != null && pet.idle.Count > 0;
            float ch = area.height * 0.86f, cw = ch * 0.75f;
            float cx = has ? area.center.x - cw * 0.85f : area.center.x - cw / 2;
            ChibiPainter.Draw(new Rect(cx, area.yMax - ch - 6f, cw, ch), _profile.Avatar, false, false);
            // The pet is drawn only on Repaint events, since it uses GUI.DrawTexture directly.
            if (!has || Event.current.type != EventType.Repaint) return;
            // Cycles the idle frames at 4 per second. For example, at t=2.6 s with 3 frames,
            // floor(10.4)=10 and 10 % 3 gives frame 1.
            int i = Mathf.FloorToInt(Time.unscaledTime * 4f) % pet.idle.Count;
            var petTex = BrulArt.Texture(pet.idle[i]);
            if (petTex == null) return;
            float ph = Mathf.Min(area.height * 0.40f, 160f);
            // Keeps the pet's aspect ratio. A height of at least 1 is used to avoid dividing by
            // zero.
            float pw = ph * pet.w / Mathf.Max(1f, pet.h);
            // Flying pets float half their height higher and bob by up to 6 pixels.
            float fly = pet.flies ? ph * 0.5f + Mathf.Sin(Time.unscaledTime * 3f) * 6f : 0f;
            GUI.DrawTexture(new Rect(cx + cw * 0.95f, area.yMax - ph - 10f - fly, pw, ph), petTex,
                ScaleMode.ScaleToFit, true);
        }

        /// <summary>
        /// Outside a live, non-tutorial match, the warning flag and the set of announced tanks are
        /// reset. A missing or dead local tank returns without changing anything.
        /// </summary>
        void UpdateIdleCheck()
        {
            if (_screen != Screen.Playing || _controller == null || _controller.CurrentMatch == null || _tutorial != null)
            {
                _idleWarned = false;
                _idleAnnounced.Clear();
                return;
            }
            var match = _controller.CurrentMatch;
            int me = _controller.LocalTankIndex;
            if (me < 0 || me >= match.Tanks.Count || !match.Tanks[me].Alive) return;
            var mine = match.Tanks[me];
            // Kicking applies only when more than one player entry has an owner and the match is
            // not target practice. Player entries are indexed alongside match.Tanks.
            bool kicks = _online != null && _online.players != null
                && _online.players.Count(p => !string.IsNullOrEmpty(p.owner)) > 1
                && !match.IsTargetPractice;
            // At 4 idle turns the local player deserts. This is checked before the warning, so it
            // takes over even if no warning was ever shown.
            if (mine.IdleTurns >= 4 && kicks)
            {
                _idleWarned = false;
                Desert(true);
                return;
            }
            // The warning sound and window flash fire once, when the count reaches 3. The flag is
            // re-armed only when the count returns to 0, so it persists through 1 or 2.
            if (mine.IdleTurns >= 3 && !_idleWarned)
            {
                _idleWarned = true;
                GameAudio.Play("jouw_beurt", 1f);
                WindowFlash.Flash();
            }
            else if (mine.IdleTurns == 0)
                _idleWarned = false;

            // Each other owned tank reaching 4 idle turns is announced once, only when Add reports
            // a new index. A later announcement replaces the one shown before.
            if (kicks && _online.players != null)
                for (int i = 0; i < match.Tanks.Count && i < _online.players.Count; i++)
                    if (i != me && !string.IsNullOrEmpty(_online.players[i].owner)
                        && match.Tanks[i].IdleTurns >= 4 && _idleAnnounced.Add(i))
                    {
                        _idleNotice = GameText.Get("idle.kicked_other", _controller.TankName(match.Tanks[i]));
                        _idleNoticeAt = Time.unscaledTime;
                    }
        }

        /// <summary>
        /// Draws only on Repaint, in NeonGui's coordinate space, and restores the previous matrix
        /// afterwards. The kick notice stays up for 5 s after it is set.
        /// </summary>
        void DrawIdleWarning()
        {
            if (Event.current.type != EventType.Repaint) return;
            bool warn = _idleWarned && _controller != null;
            bool notice = _idleNotice != null && Time.unscaledTime - _idleNoticeAt < 5f;
            if (!warn && !notice) return;
            var old = GUI.matrix;
            GUI.matrix = NeonGui.Matrix;
            float w = NeonGui.Width, h = NeonGui.Height;
            if (warn)
            {
                var box = new Rect(w / 2 - 380, h * 0.3f, 760, 90);
                // The pulse swings between 0.7 and 1.0 three times a radian-second pair, scaling
                // the fill's alpha between about 0.62 and 0.88.
                float pulse = 0.85f + 0.15f * Mathf.Sin(Time.unscaledTime * 6f);
                NeonGui.Fill(box, new Color(0.35f, 0.05f, 0.05f, 0.88f * pulse));
                NeonGui.Frame(box, new Color(1f, 0.55f, 0.3f), 2f);
                UiKit.Text(new Rect(box.x + 20, box.y, box.width - 40, box.height), GameText.Get("idle.warning"), 24,
                    TextAnchor.MiddleCenter, Color.white, 2f, UiKit.Heading);
            }
            if (notice)
                UiKit.Text(new Rect(0, h * 0.3f + 100, w, 30), _idleNotice, 18,
                    TextAnchor.MiddleCenter, new Color(1f, 0.8f, 0.5f), 1.5f, UiKit.Body);
            GUI.matrix = old;
        }

        /// <summary>
        /// Built once, on first use, by matching "key.kid.N": "icon" pairs in the text asset. The
        /// keys use lowercase letters, digits, underscores and dots, and the icons use lowercase
        /// letters and underscores. If the asset is missing, an empty map is cached and never
        /// reloaded.
        /// </summary>
        static Dictionary<string, string> KidIcons
        {
            get
            {
                if (_kidIcons != null) return _kidIcons;
                _kidIcons = new Dictionary<string, string>();
                var asset = Resources.Load<TextAsset>("Localization/arcade_kids_icons");
                if (asset != null)
                    foreach (Match mm in Regex.Matches(asset.text,
                             "\"([a-z0-9_.]+\\.kid\\.[0-9]+)\"\\s*:\\s*\"([a-z_]+)\""))
                        _kidIcons[mm.Groups[1].Value] = mm.Groups[2].Value;
                return _kidIcons;
            }
        }

        /// <summary>
        /// Only in noob mode, collects prefix.kid.1 to prefix.kid.5, stopping at the first key that
        /// GameText returns unchanged. For example, if kid.1 and kid.2 exist but kid.3 does not,
        /// two keys are returned and kid.4 is never checked.
        /// </summary>
        List<string> KidKeys(string prefix)
        {
            var list = new List<string>();
            if (_profile == null || !_profile.NoobMode) return list;
            for (int i = 1; i <= 5; i++)
            {
                string key = $"{prefix}.kid.{i}";
                if (GameText.Get(key) == key) break;
                list.Add(key);
            }
            return list;
        }

        /// <summary>
        /// Draws the key's icon at r's top-left and returns the width it takes, so the text can
        /// start after it. Only r.x and r.y are read. The widths returned must match KidIconWidth,
        /// and an unknown key or icon returns 0.
        /// </summary>
        static float DrawKidIcon(Rect r, string key)
        {
            if (key == null || !KidIcons.TryGetValue(key, out var icon)) return 0f;
            switch (icon)
            {
                case "coin":
                case "tyrium":
                    var tex = Resources.Load<Texture2D>(icon == "coin" ? "UI/Currency/icon_credits_64" : "UI/Currency/icon_tyrium_64");
                    if (tex != null && Event.current.type == EventType.Repaint)
                        GUI.DrawTexture(new Rect(r.x, r.y, 56, 56), tex, ScaleMode.ScaleToFit);
                    return 66f;
                case "keys_updown":
                    Key(new Rect(r.x, r.y, 44, 44), "↑");
                    Key(new Rect(r.x + 48, r.y, 44, 44), "↓");
                    return 102f;
                case "keys_leftright":
                    Key(new Rect(r.x, r.y, 44, 44), "←");
                    Key(new Rect(r.x + 48, r.y, 44, 44), "→");
                    return 102f;
                case "key_space":
                    // The space key's label switches to the touch fire label when touch controls
                    // are on.
                    Key(new Rect(r.x, r.y, 110, 44), GameText.Get(TouchControls.On ? "touch.fire" : "key.space"));
                    return 120f;
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Gives the same widths as DrawKidIcon without drawing, so the text can be measured
        /// beforehand. The two switches must stay in sync.
        /// </summary>
        static float KidIconWidth(string key)
        {
            if (key == null || !KidIcons.TryGetValue(key, out var icon)) return 0f;
            switch (icon)
            {
                case "coin":
                case "tyrium":
                    return 66f;
                case "keys_updown":
                case "keys_leftright":
                    return 102f;
                case "key_space":
                    return 120f;
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// The height is the larger of the wrapped text height beside the icon and 50 when an icon
        /// exists, since icons are 44 to 56 tall. For example, text 30 high beside an icon gives
        /// 50.
        /// </summary>
        static float KidLineHeight(string key, GUIStyle style, float width)
        {
            float iw = KidIconWidth(key);
            return Mathf.Max(style.CalcHeight(new GUIContent(GameText.Get(key)), width - iw), iw > 0f ? 50f : 0f);
        }

        /// <summary>
        /// Adds each line's height plus an 8-pixel gap, then removes the last gap. For example,
        /// heights 50 and 30 give 88, and an empty list gives 0.
        /// </summary>
        static float KidLinesHeight(List<string> keys, GUIStyle style, float width)
        {
            float total = 0f;
            foreach (var key in keys)
                total += KidLineHeight(key, style, width) + 8f;
            return Mathf.Max(0f, total - 8f);
        }

        /// <summary>
        /// Must be given the same width and style that were measured with KidLinesHeight, or the
        /// lines will not match the space reserved for them.
        /// </summary>
        static void DrawKidLines(Rect r, List<string> keys, GUIStyle style)
        {
            float y = r.y;
            foreach (var key in keys)
            {
                float lh = KidLineHeight(key, style, r.width);
                float iw = DrawKidIcon(new Rect(r.x, y, 0, 0), key);
                TextFit.Label(new Rect(r.x + iw, y, r.width - iw, lh), GameText.Get(key),
                    new GUIStyle(style) { alignment = TextAnchor.MiddleLeft });
                y += lh + 8f;
            }
        }

        /// <summary>
        /// Draws a keycap: a plate with the label centred on it.
        /// </summary>
        static void Key(Rect r, string label)
        {
            UiKit.Draw(r, "plate", null);
            UiKit.Text(r, label, 22, TextAnchor.MiddleCenter, Color.white, -1f, null);
        }

        /// <summary>
        /// Stores the UTC time at pause and suspends the match. On resume, the elapsed seconds are
        /// passed to UnsuspendMatch before the resume step is reported.
        /// </summary>
        void OnApplicationPause(bool paused)
        {
            if (paused)
            {
                _pausedAt = DateTime.UtcNow;
                SuspendMatch();
                WentToBackground();
            }
            else
            {
                UnsuspendMatch((DateTime.UtcNow - _pausedAt).TotalSeconds);
                CameBack();
            }
        }

        /// <summary>
        /// Acts only on mobile. Losing and regaining focus go to the same pair used by pause.
        /// </summary>
        void LifecycleFocus(bool focus)
        {
            if (!Application.isMobilePlatform) return;
            if (!focus) WentToBackground(); else CameBack();
        }

        /// <summary>
        /// _inBackground makes this run once per transition, so a pause plus a focus loss reports a
        /// single step. During the first three matches, a match that can still be deserted also
        /// reports a numbered step, for example "match1_background" when MatchesPlayed is 0.
        /// </summary>
        void WentToBackground()
        {
            if (_inBackground || _profile == null) return;
            _inBackground = true;
            GameServer.Step(_profile, "app_background");
            if (_screen == Screen.Playing && _controller != null && _controller.CanDesert && _profile.MatchesPlayed < 3)
                GameServer.Step(_profile,
                    $"match{_profile.MatchesPlayed + 1}_background");
        }

        void CameBack()
        {
            if (!_inBackground || _profile == null) return;
            _inBackground = false;
            GameServer.Step(_profile, "app_resume");
        }

        /// <summary>
        /// Runs only when the list is empty, and offers every tank except "starter". Player 1 takes
        /// the profile name, or a localized fallback, with the first tank on team 0. Player 2 takes
        /// the second tank on team 1, or the first tank again when only one exists, since 1 % 1 is
        /// 0.
        /// </summary>
        void EnsureLocalPlayers()
        {
            if (_localPlayers.Count > 0) return;
            var tankIds = TankCatalog.Tanks.Where(t => t.Id != "starter").Select(t => t.Id).ToList();
            _localPlayers.Add(new LocalPlayer
            {
                Name = string.IsNullOrEmpty(_profile.PlayerName) ? GameText.Get("local.player", 1) : _profile.PlayerName,
                TankId = tankIds[0], Team = 0,
            });
            _localPlayers.Add(new LocalPlayer
            {
                Name = GameText.Get("local.player", 2), TankId = tankIds[1 % tankIds.Count], Team = 1,
            });
        }
    }
}
