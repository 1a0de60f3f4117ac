/*
 * Draws the parents' page of the settings screen in IMGUI and handles watching replays.
 * DrawParentPage stacks its sections top to bottom by threading a running y through
 * DrawPrivacyRow, DrawAccountRows and its own wish-list and history blocks, then returns where the
 * content ends. The wish-list rows are resolved through WishName and WishTyrium against
 * ChibiCatalog. The replay half turns match kills into ReplayFile objects, pulls codes out of
 * pasted text, fetches shared replays, and runs one playback MatchController at a time.
 * CloseReplay tears that controller down and restores the screen saved in _replayBack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TankTyrant.Meta;
using TankTyrant.Pad;
using TankTyrant.Sim;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class GameApp : MonoBehaviour
    {
        /// <summary>For you, and for a grown-up in a hurry: what is saved, what leaves
        /// this device, and where to pause things / spend them for real.</summary>
        private float DrawParentPage(Rect area)
        {
            // Clears any saved parental PIN, salt and lock once per session.
            if (!_parentPrefsCleared)
            {
                // The flag is set before deleting, so the three PlayerPrefs keys are removed only
                // on the first draw while it is false, not every frame.
                _parentPrefsCleared = true;
                foreach (var k in new[] { "tt.parent.pin", "tt.parent.salt", "tt.parent.lock" })
                    PlayerPrefs.DeleteKey(k);
            }

            // The shared font size for the about paragraph; the other text blocks set their own
            // sizes.
            const int s = 16;
            // Content is inset 24 px on each side (48 in total) and 20 px from the top; every
            // section below advances y by its own height.
            float x = area.x + 24, y = area.y + 20, w = area.width - 48;
            DrawPrivacyRow(x, ref y, w);
            DrawAccountRows(area, x, ref y);
            // The offset is taken after the privacy and account rows, so it stays correct when
            // those rows grow, for example when the delete warning is open.
            _parentTitleOffset = y - area.y;          // "↑ What you can do with a 🔒 🎁" jumps here
            // The scroll is applied only on a Repaint event. It therefore uses the offset measured
            // in this pass, and the flag is spent once rather than on every layout or input event.
            if (_parentScrollToTitle && Event.current.type == EventType.Repaint)
            {
                _parentScrollToTitle = false;
                // enough above the title for its own heading to stay in view
                _settingsScroll = new Vector2(0, Mathf.Max(0, _parentTitleOffset - 12));
            }
            UiKit.Text(new Rect(x, y, w, 26), GameText.Get("parent.title"), 18, TextAnchor.MiddleLeft, UiKit.Gold);
            y += 32;

            var aboutStyle = new GUIStyle(NeonGui.Label) { wordWrap = true, fontSize = s };
            // The height is measured with the same style and width used to draw the text, so
            // wrapped text gets its full height and the next heading starts below it.
            float aboutH = aboutStyle.CalcHeight(new GUIContent(GameText.Get("parent.about")), w);
            TextFit.Label(new Rect(x, y, w, aboutH), GameText.Get("parent.about"), aboutStyle);
            y += aboutH + 18;

            UiKit.Text(new Rect(x, y, w, 26), GameText.Get("parent.spending"), 18, TextAnchor.MiddleLeft, UiKit.Gold);
            y += 30;
            string store = ParentStore;
            // The spending text key is chosen by ParentStore, so each store value needs its own
            // matching parent.spending_ entry in GameText.
            string spend = GameText.Get("parent.spending_" + store);
            var spendStyle = new GUIStyle(NeonGui.Label) { wordWrap = true, fontSize = NoobSpecFromLevel };
            float spendH = spendStyle.CalcHeight(new GUIContent(spend), w);
            TextFit.Label(new Rect(x, y, w, spendH), spend, spendStyle);
            y += spendH + 10;

            var linkStyle = new GUIStyle(NeonGui.Label) { fontSize = NoobSpecFromLevel };
            float lx = x;
            // Link buttons flow left to right and wrap into rows. Each button is at least 170 px
            // wide, or its label width plus 48.
            foreach (var (key, url) in ParentLinks(store))
            {
                var label = GameText.Get(key);
                float bw = Mathf.Max(170, linkStyle.CalcSize(new GUIContent(label)).x + 48);
                // A button moves to a new row only when it is not the first in its row and would
                // pass the right edge. A single over-wide button therefore stays on its row
                // instead of looping.
                if (lx > x && lx + bw > x + w) { lx = x; y += 46; }
                if (UiKit.Button(new Rect(lx, y, bw, 36), label, UiKit.Kind.Plate, null, 14)
                    && !_parentFake) Application.OpenURL(url);
                lx += bw + 10;
            }
            y += 56;

            // what has been wished for, for the grown-up who will do the buying
            string name = string.IsNullOrEmpty(_profile.PlayerName) ? "" : _profile.PlayerName;
            UiKit.Text(new Rect(x, y, w, 26), GameText.Get("parent.wishlist", name), 18, TextAnchor.MiddleLeft, UiKit.Gold);
            y += 30;
            // A null wishlist is treated as empty, so the empty message shows and the loop draws
            // no rows.
            var wish = _profile.Wishlist ?? new List<string>();
            if (wish.Count == 0)
            {
                TextFit.Label(new Rect(x, y, w, 24), "<color=#A8AEC2>" + GameText.Get("parent.wishlist_empty") + "</color>", NeonGui.Small);
                y += 28;
            }
            // At most six wishes are drawn, with row shading alternating between even and odd
            // rows.
            for (int i = 0; i < Mathf.Min(wish.Count, 6); i++)
            {
                var row = new Rect(x, y, w, 30);
                NeonGui.Fill(row, new Color(1, 1, 1, i % 2 == 0 ? 0.03f : 0.06f));
                TextFit.Label(new Rect(row.x + 8, row.y, row.width - 260, row.height),
                    WishName(wish[i]), NeonGui.Label);
                long t = WishTyrium(wish[i]);
                // A price is shown only when WishTyrium finds the item in the catalog; unknown or
                // unslashed keys give 0 and leave the price blank.
                if (t > 0)
                    TextFit.Label(new Rect(row.xMax - 250, row.y, 140, row.height),
                        $"<color=#D2BFFF>{t} ◆</color>", NeonGui.Small);
                // NoGlint is set just around the buy button and reset right after, so it does not
                // affect buttons drawn later.
                UiKit.NoGlint = true;
                if (UiKit.Button(new Rect(row.xMax - 100, row.y + 2, 96, 26),
                    GameText.Get("parent.buy"), UiKit.Kind.Tyrium, null, 13))
                    _meta.TyriumPopupOpen = true;
                UiKit.NoGlint = false;
                y += 32;
            }
            y += 14;

            // before and after, one line each: what changed, when, and for what
            UiKit.Text(new Rect(x, y, w, 26), GameText.Get("parent.history"), 18, TextAnchor.MiddleLeft, UiKit.Gold);
            y += 30;
            // The history is requested once, guarded by _parentHistoryAsked. Until the callback
            // stores its result, _parentHistory is null and the section shows the dash row.
            if (!_parentHistoryAsked && !_parentFake)
            {
                _parentHistoryAsked = true;
                // A null server answer is stored as an empty list, so the request is never
                // repeated after a failed reply.
                GameServer.TyriumHistory(_profile, r => { _parentHistory = r ?? new List<GameServer.HistoryRow>(); });
            }
            var rows = _parentHistory ?? new List<GameServer.HistoryRow>();
            // Only the first five rows are listed, in the order the server returned them.
            for (int i = 0; i < Mathf.Min(rows.Count, 5); i++)
            {
                var h = rows[i];
                // The timestamp is parsed round-trip, so a UTC value converts correctly to local
                // time. For example, a time parsed as 14:05 UTC in a UTC+2 zone shows as 16:05,
                // and an unparsable value shows as an empty time.
                string when = System.DateTime.TryParse(h.at, null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var d)
                    ? d.ToLocalTime().ToString("dd-MM HH:mm") : "";
                // Only the three known reasons are translated; any other reason string is shown as
                // it arrived.
                string reason = h.reason == "bought" ? GameText.Get("parent.history_bought")
                              : h.reason == "undo"   ? GameText.Get("parent.history_undo")
                              : h.reason == "shop"   ? GameText.Get("parent.history_shop")
                              : h.reason;
                TextFit.Label(new Rect(x + 8, y, w - 8, 24),
                    $"<color=#AAB>{when}</color>   {reason}   <color=#D2BFFF>{(decimal)h.units / 10000:0.##} ◆</color>",
                    NeonGui.Small);
                y += 24;
            }
            if (rows.Count == 0)
            {
                TextFit.Label(new Rect(x + 8, y, w, 24), "<color=#A8AEC2>–</color>", NeonGui.Small);
                y += 24;
            }

            // The returned value is the absolute y below the last drawn row plus a 24 px margin.
            return y + 24;
        }

        /// <summary>The privacy switches, or, without an account, the one thing
        /// that holds anyway.</summary>
        private void DrawPrivacyRow(float x, ref float y, float width)
        {
            UiKit.Text(new Rect(x, y, width, 26), GameText.Get("settings.privacy"), 18, TextAnchor.MiddleLeft, UiKit.Gold);
            y += 32;
            // Without an account there is nothing to keep off the page and nobody
            // to be searched for – show what IS true and leave the switch out of it,
            // rather than offering a toggle that saves into the void.
            if (!GameServer.Registered(_profile) && !_parentFake)
            {
                TextFit.Label(new Rect(x, y, width, 26), "✓ " + GameText.Get("parent.chat_friends"), NeonGui.Small);
                y += 40;
                return;
            }
            // greyed while the server answer is out, so changes cannot cross
            bool on = GUI.enabled;
            // The incoming GUI.enabled value is saved first and restored after the toggles, so a
            // page that was already disabled stays disabled.
            GUI.enabled = on && GameServer.Busy == 0;
            var checkOn   = new Rect(x, y, width, 30);
            var checkBoth = new Rect(x, y + 32, width, 30);
            var checkHide = new Rect(x, y + 64, width, 30);
            bool friends = NavGui.Toggle(checkOn, GameServer.LeaveMeAlone, " " + GameText.Get("settings.leave_me_alone"));
            // Each toggle sends SetPrivacy only when its drawn value differs from the current
            // server value. The other two flags are passed through unchanged, so one click changes
            // one setting.
            if (friends != GameServer.LeaveMeAlone)
                GameServer.SetPrivacy(_profile, friends, GameServer.HideOnline, _ => { });
            bool overall = NavGui.Toggle(checkBoth, GameServer.HideOnline, " " + GameText.Get("settings.no_one_knows"));
            if (overall != GameServer.HideOnline)
                GameServer.SetPrivacy(_profile, GameServer.LeaveMeAlone, overall, _ => { });
            // one toggle, framed the way a child reads it: findable ⇄ incognito
            bool findable = NavGui.Toggle(checkHide, !GameServer.Incognito, " " + GameText.Get("parent.friend_search"));
            if (findable == GameServer.Incognito)
                GameServer.SetPrivacy(_profile, GameServer.LeaveMeAlone, GameServer.HideOnline, !findable, _ => { });
            GUI.enabled = on;
            HoverText.Request(checkOn,   GameText.Get("settings.leave_me_alone_tip"));
            HoverText.Request(checkBoth, GameText.Get("settings.no_one_knows_tip"));
            HoverText.Request(checkHide, GameText.Get("settings.incognito_tip"));
            // This 102 px covers the three 30 px toggle rows on their 32 px spacing plus a gap.
            y += 102;
            TextFit.Label(new Rect(x, y, width, 24), "✓ " + GameText.Get("parent.chat_friends"), NeonGui.Small);
            y += 36;
        }

        /// <summary>The account things: how the game writes home about its own mishaps,
        /// an account making a start on leaving, and the legal pages.</summary>
        private void DrawAccountRows(Rect area, float lx, ref float y)
        {
            // Labels take a fixed 236 px column; the controls on each row start at cx.
            float cx = lx + 236;
            UiKit.Text(new Rect(lx, y, cx - lx, ResItemH), GameText.Get("settings.error_reports"), 18, TextAnchor.MiddleLeft, UiKit.Gold);
            if (NeonGui.Choice(new Rect(cx, y, 160, ResItemH), GameText.Get(GameSettings.ErrorReports ? "settings.on" : "settings.off"), GameSettings.ErrorReports))
            {
                // Each click flips error reporting and saves it at once, so the choice persists
                // without a separate save step.
                GameSettings.ErrorReports = !GameSettings.ErrorReports;
                GameSettings.Save();
            }
            HoverText.Request(new Rect(lx, y, cx - lx + 160, ResItemH), GameText.Get("settings.error_reports_tip"));
            y += 48;

            if (GameServer.Registered(_profile))
            {
                UiKit.Text(new Rect(lx, y, cx - lx, ResItemH), GameText.Get("account.delete_title"), 18, TextAnchor.MiddleLeft, UiKit.Gold);
                // A pending deletion date replaces the delete button with the date and a cancel
                // button.
                if (GameServer.DeleteAt is DateTime at)
                {
                    TextFit.Label(new Rect(cx, y, 420, ResItemH), "<color=" + Palette.Bad("#FF8A6A") + ">" +
                        GameText.Get("account.delete_pending", at.ToLocalTime().ToString("d MMM yyyy HH:mm")) + "</color>", NeonGui.Small);
                    if (UiKit.Button(new Rect(cx + 430, y, 200, ResItemH), GameText.Get("account.delete_cancel"), UiKit.Kind.Primary, null, 14))
                        GameServer.CancelDelete(_profile, _ => { });
                }
                else if (!_deleteOpen)
                {
                    if (UiKit.Button(new Rect(cx, y, 220, ResItemH), GameText.Get("account.delete_button"), UiKit.Kind.Plate, null, 14))
                    { _deleteOpen = true; _deleteTyped = ""; _deleteError = null; }
                }
                else
                {
                    TextFit.Label(new Rect(cx, y - 4, area.xMax - cx - 20, 40),
                        "<color=" + Palette.Bad("#FF8A6A") + ">" + GameText.Get("account.delete_warning", _profile.PlayerName) + "</color>",
                        new GUIStyle(NeonGui.Small) { wordWrap = true, fontSize = 12 });
                    y += 40;
                    _deleteTyped = NavGui.TextField(new Rect(cx, y, 220, 30), _deleteTyped ?? "", 32);
                    // Confirm is enabled only when the typed text, trimmed and compared without
                    // regard to case, equals the player's name and no server call is in progress.
                    GUI.enabled = string.Equals((_deleteTyped ?? "").Trim(), _profile.PlayerName, StringComparison.OrdinalIgnoreCase) && GameServer.Busy == 0;
                    if (UiKit.Button(new Rect(cx + 230, y, 220, 30), GameText.Get("account.delete_confirm"), UiKit.Kind.Danger, null, 14))
                        GameServer.RequestDelete(_profile, _deleteTyped.Trim(), error => { if (error != null) _deleteError = GameText.Get("meta.error." + error); });
                    // This resets GUI.enabled to true rather than to a saved earlier value.
                    GUI.enabled = true;
                    if (NavGui.Button(new Rect(cx + 460, y, 100, 30), GameText.Get("garage.no"), NeonGui.Button)) _deleteOpen = false;
                }
                if (_deleteError != null)
                    TextFit.Label(new Rect(cx, y + ResItemH, 420, 20), "<color=" + Palette.Bad("#FF6A6A") + ">" + _deleteError + "</color>", NeonGui.Small);
                // The account block takes a 48 px row like the others; the open form adds its own
                // 40 px above this.
                y += 48;
            }

            UiKit.Text(new Rect(lx, y, cx - lx, ResItemH), GameText.Get("settings.legal"), 18, TextAnchor.MiddleLeft, UiKit.Gold);
            if (UiKit.Button(new Rect(cx, y, 200, ResItemH), GameText.Get("settings.privacy_policy"), UiKit.Kind.Plate, null, 14))
                Application.OpenURL("https://game.example/privacy.html");
            if (UiKit.Button(new Rect(cx + 210, y, 200, ResItemH), GameText.Get("settings.terms"), UiKit.Kind.Plate, null, 14))
                Application.OpenURL("https://game.example/terms.html");
            y += 48;
        }

        /// <summary>One row of the wish-list for a grown-up to read out loud – the
        /// words are owned by the game (chibi.item.&lt;cat&gt;.&lt;id&gt;), whatever follows
        /// an '@' is left out.</summary>
        private static string WishName(string key)
        {
            // Keys are expected as category/id with an optional @ suffix. A key with no slash is
            // shown unchanged.
            int slash = key.IndexOf('/');
            if (slash < 0) return key;
            string cat = key.Substring(0, slash), id = key.Substring(slash + 1).Split('@')[0];
            // For example, "hat/crown@3" becomes category "hat" and id "crown". If the catalog
            // knows the item, its text comes from chibi.item.hat.crown; otherwise the bare id
            // "crown" is shown.
            return ChibiCatalog.Get(cat, id) == null ? id : GameText.Get("chibi.item." + cat + "." + id);
        }

        /// <summary>
        /// Parses the key the same way as WishName and converts the catalog price to Tyrium. It
        /// returns 0 for keys without a slash or for items the catalog does not know.
        /// </summary>
        private static long WishTyrium(string key)
        {
            int slash = key.IndexOf('/');
            if (slash < 0) return 0;
            var it = ChibiCatalog.Get(key.Substring(0, slash), key.Substring(slash + 1).Split('@')[0]);
            return it == null ? 0 : Cosmetics.TyriumPrice(it.price);
        }

        /// <summary>One replay file per kill of the match just played.</summary>
        private void CaptureReplays(MatchController c)
        {
            // The list is replaced before the checks, so a missing match, missing settings or a
            // match with no kills all leave it empty, not holding the previous match's replays.
            _matchReplays = new List<ReplayFile>();
            if (c == null || c.Settings == null || c.Kills.Count == 0) return;
            // Names are built per player slot so every replay file receives the same index-aligned
            // name list.
            var names = Enumerable.Range(0, c.Settings.Players.Count)
                .Select(i => c.TankName(c.Tank(i))).ToList();
            foreach (var k in c.Kills)
                _matchReplays.Add(ReplayFile.Of(c.Settings, c.Recorded, k, names, c.Avatars));
        }

        /// <summary>
        /// The title is escaped and appended as a t parameter; an empty or null title leaves the
        /// bare code link.
        /// </summary>
        private static string ShareLink(string code, string title)
            => "https://game.example/r/" + code + (string.IsNullOrEmpty(title) ? "" : "?t=" + Uri.EscapeDataString(title));

        /// <summary>The code out of anything a child is ever likely to be sent: the bare
        /// code, a /r/ link, a TT- line, or the chat's [replay:CODE],
        /// in any case. A code either parses or is nothing.</summary>
        internal static string ReplayCodeIn(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Prefixed forms are searched anywhere in the upper-cased text, and the first match
            // wins. For example, "look: tt-abcdefgh!" yields "ABCDEFGH".
            var links = Regex.Match(text.ToUpperInvariant(), @"(?:/R/|TT-|\[REPLAY:)([2-9A-HJKMNP-Z]{8})");
            if (links.Success) return links.Groups[1].Value;
            string bare = text.Trim().ToUpperInvariant();
            // Without a prefix, the whole trimmed text must be exactly eight characters from the
            // same class; anything else returns null.
            return Regex.IsMatch(bare, "^[2-9A-HJKMNP-Z]{8}$") ? bare : null;
        }

        private void WatchShared(string code)
        {
            // The loading text shows while the fetch runs. The callback clears it on success or
            // replaces it with the matching replay.error. text.
            _replayMessage = GameText.Get("social.loading");
            GameServer.FetchReplay(_profile, code, (file, error) =>
            {
                _replayMessage = error == null ? null : GameText.Get("replay.error." + error);
                if (file != null) WatchReplay(file);
            });
        }

        /// <summary>Watch a recorded game: rebuilt from its seed and button log, the
        /// fight nobody shot at. Playable only on the build that recorded it.</summary>
        private void WatchReplay(ReplayFile file)
        {
            if (file == null) return;
            // Files marked not playable set a message and start nothing.
            if (!file.Playable) { _replayMessage = GameText.Get("replay.old"); return; }
            // Any running replay is closed first, which also restores its saved screen. The
            // _replayBack captured next is therefore the screen from before both replays, not the
            // playing screen.
            CloseReplay();
            _replaysPopup = false;
            _replayBack = _screen;
            _replayController = new GameObject("Replay").AddComponent<MatchController>();
            _replayController.Pilots = file.players
                .Select(p => new PilotInfo { Look = p.look, Name = p.name }).ToList();
            // the same little face the game was recorded with
            _replayController.Avatars = file.players.Select(p => p.look).ToList();
            // When playback finishes, CloseReplay runs by itself and returns to the saved screen.
            _replayController.ReplayEnded = CloseReplay;
            _replayController.BeginReplay(file.ToSettings(), file.Inputs(), file.from, file.slowFrom, file.end, file.title);
            SetScreen(Screen.Playing);
        }

        private void CloseReplay()
        {
            // The null guard makes repeat calls harmless, for example an end-of-replay callback
            // arriving after the user has already stopped watching.
            if (_replayController == null) return;
            Destroy(_replayController.gameObject);
            _replayController = null;
            GameAudio.StopLoops();
            SetScreen(_replayBack);
        }

        /// <summary>Keys while a replay is playing: F speeds the whole thing up
        /// (×1/×2/×4/back), Escape or the back pad stops watching. Returns true
        /// while one is running.</summary>
        private bool HandleReplayKeys()
        {
            if (_replayController == null) return false;
            if (Keyboard.current != null && Keyboard.current.fKey.wasPressedThisFrame)
                _replayController.ReplayBoost = _replayController.ReplayBoost >= 4f ? 1f : _replayController.ReplayBoost * 2f;
            if ((Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
                || (Mouse.current != null && Mouse.current.rightButton.wasPressedThisFrame)
                || PadInput.BackPressed || PadInput.MenuPressed
                || (TouchControls.On && Pointer.current != null && Pointer.current.press.wasPressedThisFrame))
                CloseReplay();
            // The method returns true whenever a replay was running at the start of the call,
            // including the frame in which one of these inputs closed it.
            return true;
        }
    }
}
