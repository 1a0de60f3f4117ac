/*
 * Draws and drives part of the app's GUI: Steam rich presence, the daily login-streak gift and its
 * week strip, and the streamer settings panel for linking channels, helpers and invites. Streak
 * code shares `_streakRating` and `_streakDecorGiven` between claiming a gift and describing it,
 * so a claim must run before the gift text is read. Each streamer server call goes through
 * `StreamerAct`, whose `_streamerBusy` flag lets only one run at a time and greys the panel
 * meanwhile. `PollStreamer` refreshes the state while `_linkWaitUntil` is still ahead or an
 * account awaits approval.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TankTyrant.Bots;
using TankTyrant.Localization;
using TankTyrant.Meta;
using TankTyrant.Meta.Steam;
using TankTyrant.Presentation.Platform;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class GameApp : MonoBehaviour
    {
        /// <summary>Refreshes the Steam rich presence at most every two seconds: the match when playing,
        /// the menu otherwise.</summary>
        private void UpdateSteam()
        {
            // Unscaled time keeps the throttle running when the time scale is changed or zero.
            if (!SteamService.Available || Time.unscaledTime < _steamPresenceAt) return;
            _steamPresenceAt = Time.unscaledTime + 2f;
            // The match presence needs both the playing screen and a controller; `_online` may be
            // null, and then `ModeOf` receives null.
            SteamService.SetPresence(_screen == Screen.Playing && _controller != null
                ? SteamRichPresence.InMatch(SteamRichPresence.ModeOf(_online?.mode), _controller.Settings?.Map?.MapId)
                : SteamRichPresence.Menu());
        }

        /// <summary>Claims today's streak gift once per day, on the hub, for a named player.</summary>
        private void CheckStreak()
        {
            // StreakDate is compared as an invariant "yyyy-MM-dd" string of the local date, so a
            // gift already claimed today returns at once.
            if (_screen != Screen.Hub || string.IsNullOrEmpty(_profile.PlayerName)
                || _profile.StreakDate == DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) return;
            // The rating is computed before the claim and kept, so the strip and `StreakGift`
            // price credits with the same rating the claim used.
            _streakRating = LoginStreak.RatingOf(_profile);
            // One captured instant is shared by the claim and the progress record.
            var now = DateTime.Now;
            // `Claim` may call `GiveStreakDecor`, which sets `_streakDecorGiven`; the record below
            // reads that flag, so it must come after the claim.
            var claimed = LoginStreak.Claim(_profile, now, _streakRating, GiveStreakDecor);
            // Only a successful claim is recorded, shown and saved.
            if (claimed.HasValue)
            {
                ProgressOps.Record(_profile, ProgressOps.StreakOp(now, _streakDecorGiven));
                _streakShown = claimed;
                ProfileStore.Save(_profile);
            }
        }

        /// <summary>Gives one random locked piece per decor slot; true when anything was given.</summary>
        private bool GiveStreakDecor(PlayerProfile p)
        {
            // Only the keys (`Item1`) of the locked entries are needed for the slot match.
            var locked = BrulArt.Locked(p).Select(l => l.Item1).ToList();
            // A fresh time-seeded generator per call; picks are not reproducible.
            var rng = new System.Random();
            int given = 0;
            // Each slot gives at most one piece, so at most two are given per call.
            foreach (var slot in new[] { "sticker", "vlag" })
            {
                // The slash after the slot name keeps one slot's prefix from matching a longer
                // name that merely starts with it.
                var pool = locked.Where(k => k.StartsWith(slot + "/", StringComparison.Ordinal)).ToList();
                if (pool.Count == 0) continue;
                // With three locked stickers, `Next(3)` picks index 0, 1 or 2.
                p.OwnedCosmetics.Add(pool[rng.Next(pool.Count)]);
                given++;
            }
            // Kept so the gift text and the progress record tell a given decor from its credit
            // fallback.
            _streakDecorGiven = given > 0;
            return _streakDecorGiven;
        }

        /// <summary>The gift text for a streak day: tokens, decor (or its credit fallback), or credits.</summary>
        private string StreakGift(int index, int tokenTier)
        {
            // The day's kind and quantity come from the streak index alone.
            var (kind, qty) = LoginStreak.DayOf(index);
            // Checked in order: the next-tier text (only at tier 0), a count above one, a tier
            // shown as a Roman numeral, then a single token.
            if (kind == LoginStreak.Kind.Token)
                return LoginStreak.NextTier(index) && tokenTier == 0 ? GameText.Get("streak.token_next")
                     : qty > 1 ? GameText.Get("streak.tokens", qty)
                     : tokenTier > 0 ? GameText.Get("streak.token_tier", ItemLevels.Roman[tokenTier])
                     : GameText.Get("streak.token");
            // The decor text is shown only if decor was actually given; otherwise the credits paid
            // in its place are shown.
            if (kind == LoginStreak.Kind.Decor)
                return _streakDecorGiven ? GameText.Get("streak.decor")
                                         : $"{LoginStreak.DecorFallbackCredits(index, _streakRating):N0} Cr";
            // `N0` rounds to whole credits with the current culture's group separators.
            return $"{LoginStreak.CreditsFor(index, _streakRating):N0} Cr";
        }

        /// <summary>
        /// Built once and cached in `_stripTitle`; no wrap and overflow clipping let `TextFit`
        /// measure the line as a whole.
        /// </summary>
        private static GUIStyle StripTitle => _stripTitle ??= new GUIStyle(NeonGui.Small)
                                                               { richText = true, wordWrap = false, clipping = TextClipping.Overflow };

        /// <summary>The first day of the week that holds the given streak day.</summary>
        private static int WeekStart(int day) => day <= 0 ? 0 : ((day - 1) / 7) * 7;

        /// <summary>
        /// With `day` days done (indices 0 to day-1), the next gift's index is `day` itself.
        /// </summary>
        private static int NextIndex(int day) => day;

        /// <summary>One week of gifts: the days done filled in, today outlined, and the next gift named.</summary>
        private void DrawStreakStrip(Rect r)
        {
            // Both dates use the same invariant format as `StreakDate`, so plain string equality
            // works.
            var today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var yesterday = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // The streak survives only if the last claim was today or yesterday; otherwise it
            // counts as zero days done.
            var last = _profile.StreakDate == today || _profile.StreakDate == yesterday ? _profile.StreakDay : 0;
            // Recomputed while still 0, e.g. when the strip is drawn before any claim this
            // session.
            if (_streakRating == 0) _streakRating = LoginStreak.RatingOf(_profile);

            // After a claim today the strip shows the week holding the last done day, otherwise
            // the week holding the coming day. With `last` = 7: claimed today gives `WeekStart(7)`
            // = 0 (days 0–6); not yet claimed gives `WeekStart(8)` = 7 (days 7–13).
            var start = WeekStart(_profile.StreakDate == today ? last : last + 1);
            var head = new Rect(r.x, r.y - 2, r.width, 22);
            var week = GameText.Get("streak.week", start / 7 + 1, 4);
            var full = GameText.Get("streak.strip_title") + "  <color=#BEB8CD>" + week + "</color>";
            GUIStyle titleStyle = StripTitle;
            // Three quarters of the style's size, at least 11; with size 16 this gives 12, and on
            // a phone `Min(16, 14)` raises it to 14.
            int titleSize = Mathf.Max(11, Mathf.RoundToInt(titleStyle.fontSize * 0.75f));
            if (NeonGui.Phone)
                titleSize = Mathf.Max(titleSize, Mathf.Min(titleStyle.fontSize, 14));
            // The fitted style is used only to measure whether the combined title fits.
            var fit = TextFit.At(titleStyle, titleSize);
            // Too long for the strip: the title alone, with the week on hover.
            if (TextFit.Width(full, fit) > head.width)
            {
                full = GameText.Get("streak.strip_title");
                // The hover keeps the week visible after it is dropped from the title.
                HoverText.Request(head, GameText.Get("streak.strip_title") + "  ·  " + week);
            }
            TextFit.OneLine(head, full, titleStyle);
            // Each step is at most 29 px, and a cell is 3 px narrower to leave a gap; a 150 px
            // strip gives a step of 20 and a cell of 17.
            float step = Mathf.Min(29f, (r.width - 10) / 7f), cell = step - 3;
            for (int i = start; i < start + 7; i++)
            {
                // Cells are centred in a 26 px band below the 22 px title.
                var c = new Rect(r.x + (i - start) * step, r.y + 22 + (26 - cell) / 2, cell, cell);
                // Only the most recent done day gets the outline, and only when it was claimed
                // today.
                bool done = i < last, now = done && i == last - 1 && _profile.StreakDate == today;
                // Done days are gold, brighter for today's claim; pending days are a faint white.
                NeonGui.Fill(c, done ? new Color(1f, 0.82f, 0.29f, now ? 0.95f : 0.55f) : new Color(1, 1, 1, 0.08f));
                NeonGui.Frame(c, now ? Color.white : new Color(1, 1, 1, 0.2f));
                // Token days show a symbol; other days show their 1-based number.
                var mark = LoginStreak.DayOf(i).kind == LoginStreak.Kind.Token ? "◈" : (i + 1).ToString();
                UiKit.Text(c, mark, 13, TextAnchor.MiddleCenter,
                    done ? new Color(0.15f, 0.1f, 0.05f) : new Color(1, 1, 1, PresentsFade), 0, UiKit.Body);
                // Every cell's hover names its gift, at token tier 0.
                HoverText.Request(c, GameText.Get("streak.day", i + 1) + ": " + StreakGift(i, 0));
            }
            // Claimed or not, the next unclaimed gift sits at index `last`; only the wording below
            // differs.
            int next = _profile.StreakDate == today ? NextIndex(last) : last;
            // Today's match count feeds the "after matches" line.
            int today2 = LoginStreak.MatchesToday(_profile, DateTime.Now);
            var lineText = _profile.StreakDate == today
                ? GameText.Get("streak.tomorrow", StreakGift(next, 0))
                : GameText.Get("streak.after_matches", StreakGift(next, 0), 3, today2);
            // Shrinks until the line fits whole.
            var line = new GUIStyle(NeonGui.Small) { fontSize = 12, richText = true, clipping = TextClipping.Clip, wordWrap = false };
            while (line.fontSize > 9 && line.CalcSize(new GUIContent(lineText)).x > r.width - 10) line.fontSize--;
            // Placed below the cell band, at the strip's full width less the margin.
            TextFit.Label(new Rect(r.x, r.y + 52, r.width - 10, 20), "<color=#BEB8CD>" + lineText + "</color>", line);
        }

        /// <summary>Polls the streamer state every few seconds while a link is pending: during the wait
        /// after a code was shown, or while an account awaits approval. A new account ends the wait.</summary>
        private void PollStreamer()
        {
            // `first` is true while any linked account is still unapproved.
            var s = GameServer.Streamer;
            bool first = s?.accounts is { } all && all.Any(a => !a.approved);
            bool waiting = Time.unscaledTime < _linkWaitUntil;
            // Skips when a poll is in flight, a user action is running, nothing is pending, or
            // under four seconds have passed since the last poll.
            if (_polling || _streamerBusy || (!waiting && !first) || Time.unscaledTime - _lastPoll < 4f) return;
            // Stamped before the request, so failed polls are throttled too.
            _lastPoll = Time.unscaledTime;
            _polling = true;
            // The account count before the refresh is what a new account is detected against.
            int before = s?.accounts?.Count ?? 0;
            GameServer.RefreshStreamer(_profile, error =>
            {
                // Cleared on every reply, error or not, so polling can resume.
                _polling = false;
                // A new account showing IS the confirmation, whichever channel got it.
                if (error == null && (GameServer.Streamer?.accounts?.Count ?? 0) > before) _linkWaitUntil = -1;
            });
        }
        /// <summary>Whether the streamer tab shows: the backend has the feature on and the profile is registered.</summary>
        private bool StreamerTabShown => GameServer.StreamersEnabled && GameServer.Registered(_profile);

        /// <summary>
        /// Runs one server call at a time; the call must invoke the given callback, with null on
        /// success or an error code, or the panel stays busy.
        /// </summary>
        private void StreamerAct(System.Action<System.Action<string>> call)
        {
            // A second click while a call is pending is dropped, not queued.
            if (_streamerBusy) return;
            _streamerBusy = true;
            // Starting an action clears the old message, so success leaves the line empty.
            _streamerMessage = null;
            // An error is a code: shown translated, or as the generic error when it has no text.
            call(error =>
            {
                _streamerBusy = false;
                if (error == null) return;
                var text = GameText.Get("streamer.error." + error);
                // A lookup that returns the key itself counts as missing; for example, an error
                // code with no translation shows the generic error text.
                _streamerMessage = text == "streamer.error." + error ? GameText.Get("streamer.error.error") : text;
            });
        }

        private void DrawStreamerSettings(Rect area)
        {
            // The first draw fetches once through `StreamerAct`, so the controls stay disabled
            // until the reply.
            if (!_streamerFetched)
            {
                _streamerFetched = true;
                StreamerAct(cb => GameServer.RefreshStreamer(_profile, cb));
            }
            // Called every frame; its own checks limit it to one request every four seconds.
            PollStreamer();
            var me = GameServer.Streamer;
            float lx = area.x + 24, lv = area.x + 260;
            var content = new Rect(area.x + 4, area.y + 8, area.width - 8, area.height - 16);
            const float hdrH = 28f, lineH = 40f, gapB = 4f, gapS = 6f, gapAct = 6f;
            float contentW = content.width - 20;
            // The scroll height is the `y` reached on the previous frame, stored at the end of
            // this method.
            _streamerScroll = UiKit.BeginScroll(content, _streamerScroll, new Rect(0, 0, contentW, _streamerContentH));
            // Columns move to the scroll view's local coordinates.
            lx -= content.x; lv -= content.x;
            float y = 10;
            var wrap = new GUIStyle(NeonGui.Small) { wordWrap = true, fontSize = 13 };
            TextFit.Label(new Rect(lx, y, contentW - lx - 10, 26), GameText.Get("streamer.set.intro"), new GUIStyle(NeonGui.Label) { fontSize = 16 });
            y += NameInset;
            if (_streamerMessage != null)
            {
                TextFit.Label(new Rect(lx, y, contentW - lx - 10, 22), $"<color=#FFB05C>{_streamerMessage}</color>", NeonGui.Small);
                y += 24;
            }
            y += gapAct;
            // The caller's enabled state is kept and restored at the end; everything between is
            // disabled while busy.
            bool enabled = GUI.enabled; GUI.enabled = enabled && !_streamerBusy;
            // Both helpers draw at the shared `y` and advance it, so layout follows call order.
            System.Action<string> hdr = key => { UiKit.SectionHead(y, lx, contentW + content.x - lx - 10, key); y += hdrH; };
            System.Action<string> strip = key => { TextFit.Label(new Rect(lx, y, contentW - lx - 10, lineH), GameText.Get(key), wrap); y += lineH; };
            hdr("streamer.set.channel");
            strip("streamer.set.channel_line");
            foreach (var platform in StreamPlatforms)
            {
                // Null when this platform has no linked account, which shows the link button
                // instead.
                var ch = me?.accounts?.FirstOrDefault(a => a.platform == platform);
                DrawPlatformLogo(new Rect(lx, y + 4, 24, 24), platform);
                TextFit.Label(new Rect(lx + ResItemH, y, 168, ResItemH), GameText.Get("streamer.platform." + platform), NeonGui.Label);
                if (ch == null)
                {
                    // Linking is offered only for platforms the backend lists.
                    bool onPlatform = me?.platforms?.Contains(platform) == true;
                    bool was = GUI.enabled;
                    GUI.enabled = was && onPlatform;
                    // A link starts only from the button; `Application.OpenURL` is called for
                    // https URLs alone.
                    if (UiKit.Button(new Rect(lv, y, 160, ResItemH), GameText.Get("streamer.set.link"), UiKit.Kind.Primary, null, 14))
                        StreamerAct(cb => GameServer.StartLink(_profile, platform, (url, error) =>
                        {
                            // Only an https page is opened, and only then does the wait for the
                            // new account start.
                            if (url != null && url.StartsWith("https://"))
                            {
                                Application.OpenURL(url);
                                // The wait window lets `PollStreamer` run until the new account
                                // appears or the window ends.
                                _linkWaitUntil = Time.unscaledTime + LinkWaitSeconds;
                            }
                            // The callback runs whether or not a page opened, which releases the
                            // busy flag.
                            cb(error);
                        }));
                    // Restores the state saved before the platform check, so later rows are not
                    // left disabled.
                    GUI.enabled = was;
                    if (!onPlatform)
                        TextFit.Label(new Rect(lv + 172, y, 300, ResItemH),
                            $"<color=#A8AEC2>{GameText.Get("streamer.set.platform_off")}</color>", NeonGui.Small);
                }
                else
                {
                    // Approved accounts show in the palette's good colour, pending ones in yellow
                    // with a hover tip.
                    string text = ch.approved
                        ? "<color=" + Palette.Good("#7CFF9A") + ">" + GameText.Get("streamer.set.approved") + "</color>"
                        : "<color=#FFD24A>" + GameText.Get("streamer.set.waiting") + "</color>";
                    TextFit.Label(new Rect(lv, y, 340, ResItemH), $"<b>{ch.displayName}</b>  ·  {text}", NeonGui.Label);
                    if (!ch.approved)
                        HoverText.Request(new Rect(lv, y, 340, ResItemH), GameText.Get("streamer.set.waiting_tip"));
                    // Unlinking is offered for pending and approved accounts alike.
                    if (UiKit.Button(new Rect(lv + 350, y, 110, ResItemH), GameText.Get("streamer.set.unlink"), UiKit.Kind.Plate, null, 13))
                        StreamerAct(cb => GameServer.Unlink(_profile, platform, cb));
                }
                y += lineH;
            }
            y += gapB;
            // Only approved accounts get helper and invite sections.
            var shown = me?.accounts?.Where(a => a.approved).ToList() ?? new List<GameServer.Channel>();
            // The lobby header shows when there is any delegated or approved channel.
            if ((me?.delegated ?? new List<GameServer.Channel>()).Concat(shown).Count() > 0)
            {
                hdr("streamer.set.lobby");
                strip("streamer.set.lobby_in_battle");
                y += gapS;
            }
            foreach (var ch in shown)
            {
                // The channel name is added to headings only when several approved accounts are
                // listed.
                string tag = shown.Count > 1 ? $"  <size=13><color=#AAB>{ch.displayName}</color></size>" : "";
                UiKit.Text(new Rect(lx, y, contentW - lx, hdrH), GameText.Get("streamer.set.helpers") + tag, 19, TextAnchor.MiddleLeft, UiKit.Gold, -1f, null);
                y += NameInset;
                strip("streamer.set.helpers_line");
                // A null helper list counts as empty.
                var names = ch.delegates ?? new List<GameServer.Helper>();
                foreach (var h in names)
                {
                    TextFit.Label(new Rect(lv, y, 260, 30), h.name, NeonGui.Label);
                    // Removal sends the channel's platform and the helper's player id.
                    if (UiKit.Button(new Rect(lv + 270, y, 110, 30), GameText.Get("streamer.set.remove"), UiKit.Kind.Plate, null, 13))
                        StreamerAct(cb => GameServer.RemoveHelper(_profile, ch.platform, h.playerId, cb));
                    y += 36;
                }
                // The add row appears only while the channel has fewer than two helpers.
                if ((ch.delegates?.Count ?? 0) < 2)
                {
                    TextFit.Label(new Rect(lx, y, 220, 32), GameText.Get("streamer.set.player_id"), NeonGui.Label);
                    _helperInput = NavGui.TextField(new Rect(lv, y, 200, 32), _helperInput ?? "", 16,
                        new GUIStyle(GUI.skin.textField) { fontSize = 16 });
                    // The button is drawn first; a click with blank input does nothing.
                    if (UiKit.Button(new Rect(lv + 210, y, 110, 32), GameText.Get("streamer.set.add"),
                                     UiKit.Kind.Primary, null, 13) && !string.IsNullOrWhiteSpace(_helperInput))
                    {
                        // The trimmed id is captured before the field is cleared, so the request
                        // keeps it.
                        var id = _helperInput.Trim();
                        _helperInput = "";
                        StreamerAct(cb => GameServer.AddHelper(_profile, ch.platform, id, cb));
                    }
                    y += 40;
                }
                y += 8;
                UiKit.Text(new Rect(lx, y, contentW - lx, hdrH), GameText.Get("streamer.set.invite") + tag, 19, TextAnchor.MiddleLeft, UiKit.Gold, -1f, null);
                y += NameInset;
                strip("streamer.set.invite_line");
                // With no invite, only a create button shows; with one, it can be copied, replaced
                // or deleted.
                if (string.IsNullOrEmpty(ch.invite))
                {
                    if (UiKit.Button(new Rect(lv, y, 200, 32), GameText.Get("streamer.set.invite_make"), UiKit.Kind.Primary, null, 13))
                        StreamerAct(cb => GameServer.MakeInvite(_profile, ch.platform, cb));
                }
                else
                {
                    // The full link is shown; only its bare code is copied.
                    TextFit.Label(new Rect(lx, y, lv - lx - 10, 32), ch.invite, new GUIStyle(NeonGui.Small) { fontSize = 12, clipping = TextClipping.Clip });
                    // The hover shows the full link even when the label clips it.
                    HoverText.Request(new Rect(lx, y, lv - lx - 10, 32), ch.invite);
                    // Only the last path segment of the link goes to the clipboard.
                    StreamerCopyButton(new Rect(lv, y, 110, 32), InviteToken(ch.invite));
                    // "New" uses the same request as creating an invite.
                    if (UiKit.Button(new Rect(lv + 120, y, 110, 32), GameText.Get("streamer.set.new"), UiKit.Kind.Plate, null, 13))
                        StreamerAct(cb => GameServer.MakeInvite(_profile, ch.platform, cb));
                    HoverText.Request(new Rect(lv + 120, y, 110, 32), GameText.Get("streamer.set.new_tip"));
                    if (UiKit.Button(new Rect(lv + 240, y, 110, 32), GameText.Get("streamer.set.delete"), UiKit.Kind.Plate, null, 13))
                        StreamerAct(cb => GameServer.RemoveInvite(_profile, ch.platform, cb));
                }
                // Space after each channel's section.
                y += 48;
            }
            GUI.enabled = enabled;
            // The final `y` becomes next frame's scroll content height.
            _streamerContentH = y;
            // Closes the scroll view opened by `UiKit.BeginScroll` above.
            GUI.EndScrollView();
        }

        /// <summary>Draws the platform's logo on repaint only, loading and caching it on first use.</summary>
        private static void DrawPlatformLogo(Rect r, string platform)
        {
            // Drawing only on repaint skips layout and input events; a null or empty platform
            // draws nothing.
            if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(platform)) return;
            // A failed load is cached as null too, so a missing texture is not reloaded every
            // frame.
            if (!PlatformLogos.TryGetValue(platform, out var tex))
                PlatformLogos[platform] = tex = Resources.Load<Texture2D>($"UI/Platforms/{platform}");
            if (tex != null) GUI.DrawTexture(r, tex, ScaleMode.ScaleToFit);
        }

        /// <summary>A choice button, lit when chosen.</summary>
        private static bool StreamChoice(Rect r, string text, bool chosen)
            => UiKit.Button(r, text,
                chosen ? UiKit.Kind.Primary : UiKit.Kind.Plate,
                null, 14, lit: chosen);

        /// <summary>Copies an invite's code and says so in the streamer message line.</summary>
        private void StreamerCopyButton(Rect r, string text)
        {
            // Copying needs no server call, so it bypasses `StreamerAct`.
            if (UiKit.Button(r, GameText.Get("streamer.set.copy"), UiKit.Kind.Plate, null, 13))
            {
                // Writes to the system clipboard through Unity.
                GUIUtility.systemCopyBuffer = text;
                _streamerMessage = GameText.Get("streamer.set.copied");
            }
        }

        /// <summary>The last path segment of an invite link: its bare code.</summary>
        private static string InviteToken(string invite)
            => string.IsNullOrEmpty(invite) ? invite : invite.TrimEnd('/').Substring(invite.TrimEnd('/').LastIndexOf('/') + 1);
    }
}
