/*
 * Draws the post-match and resume overlays with immediate-mode GUI and keeps their state between
 * passes. A replays popup lists this match's replays and the saved files, and lets the player
 * watch, save, delete or share one. A flag on each scoreboard line opens a report dialog that
 * sends the replay captured by CaptureReport. On mobile, SuspendMatch writes the running round to
 * the device when the app goes to the background. At start-up ResumeInsteadOfPenalty either offers
 * a local round back or waits for the online match to reappear. UpdateResume, DrawResumeOffer and
 * ContinueSuspended settle that state, deleting the stored round and, when nothing is picked up,
 * calling ApplyClosedPenalty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TankTyrant.Bots;
using TankTyrant.Meta;
using TankTyrant.Sim.Match;

namespace TankTyrant.Presentation.Game;

public sealed partial class GameApp : MonoBehaviour
{
    void DrawReplaysPopup(float w, float h)
    {
        // Runs on every GUI pass, and the early return keeps the whole popup off while the flag is
        // down.
        if (!_replaysPopup) return;
        // Forced on so the popup's controls stay clickable whatever enabled state earlier drawing
        // left behind.
        GUI.enabled = true;
        NeonGui.Fill(new Rect(0, 0, w, h), new Color(0.03f, 0.02f, 0.05f, 0.75f));
        // The popup is 760 wide and centred, its top at least 60 and its height at most 640 or the
        // screen height minus 80. For h=600 the top is max(60, -20)=60 and the height min(640,
        // 520)=520.
        var popup = new Rect(w / 2f - 380f, Mathf.Max(60f, h / 2f - 320f), 760f, Mathf.Min(640f, h - 80f));
        var body = UiKit.Panel(popup, GameText.Get("replay.window"));
        if (UiKit.Button(new Rect(popup.xMax - 50f, popup.y + 8f, 38f, ResItemH), "×", UiKit.Kind.Plate, null, 18))
        {
            _replaysPopup = false;
            return;
        }
        // The saved list is read lazily and cached. Save and delete set the cache to null, so the
        // folder is read again on the next pass.
        _savedReplays ??= ReplayFile.Saved();

        float y = body.y + 4f;
        TextFit.Label(new Rect(body.x, y, 200f, ResItemH), GameText.Get("replay.code"), NeonGui.Label);
        // Null is shown as empty text, and input is capped at 120 characters.
        _replayCode = NavGui.TextField(new Rect(body.x + 200f, y, 300f, ResItemH), _replayCode ?? "", 120, new GUIStyle(GUI.skin.textField) { fontSize = 15 });
        HoverText.Request(new Rect(body.x + 200f, y, 300f, ResItemH), GameText.Get("replay.code_tip"));
        // The && short-circuits, so the pasted text is parsed only on a click. Nothing happens
        // when ReplayCodeIn returns null.
        if (UiKit.Button(new Rect(body.x + 510f, y, 140f, ResItemH), GameText.Get("replay.watch"), UiKit.Kind.Primary, null, 15, false)
            && ReplayCodeIn(_replayCode) is { } pasted) WatchShared(pasted);

        // What the last shared one came back as: a link ready to copy, and who could have it.
        y += 42f;
        // The card appears only after a share has come back with a code, and it stays until
        // another share replaces it.
        if (_sharedCode != null)
        {
            var card = new Rect(body.x, y, body.width, 74f);
            NeonGui.Fill(card, new Color(0.45f, 0.85f, 1f, 0.08f));
            NeonGui.Frame(card, new Color(0.45f, 0.85f, 1f, 0.6f), 1f);
            var link = ShareLink(_sharedCode, _sharedTitle);
            TextFit.Label(new Rect(card.x + 10f, card.y + 4f, card.width - 20f, 22f), $"<color=#9FE0FF>{GameText.Get("replay.share_ready")}</color>  <b>TT-{_sharedCode}</b>", NeonGui.Label);
            float bx = card.x + 10f;
            if (UiKit.Button(new Rect(bx, card.y + 34f, 150f, ResItemH), GameText.Get("replay.copy_link"), UiKit.Kind.Primary, null, 13, false))
            {
                GUIUtility.systemCopyBuffer = link;
                _replayMessage = GameText.Get("replay.link_copied");
            }
            HoverText.Request(new Rect(bx, card.y + 34f, 150f, ResItemH), link);
            bx += 158f;
            if (UiKit.Button(new Rect(bx, card.y + 34f, 130f, ResItemH), GameText.Get("replay.copy_code"), UiKit.Kind.Plate, null, 13, false))
            {
                GUIUtility.systemCopyBuffer = $"TT-{_sharedCode}";
                _replayMessage = GameText.Get("replay.shared", $"TT-{_sharedCode}");
            }
            bx += 138f;
            // Offers at most three friends, with online ones first because descending order on a
            // bool puts true ahead. An empty list is used when friends are not loaded.
            foreach (var friend in (_friends?.friends ?? new List<GameServer.Friend>()).OrderByDescending(f => OnlineHub.Online.Contains(f.playerId)).Take(3).ToList())
            {
                var fr = new Rect(bx, card.y + 34f, 150f, ResItemH);
                // Stops adding buttons once the next one would pass the card's right edge, less a
                // 6 px margin.
                if (fr.xMax > card.xMax - 6f) break;
                if (UiKit.Button(fr, GameText.Get("replay.send_to", friend.name), UiKit.Kind.Plate, null, 13, false))
                {
                    var to = friend;
                    // The chat message carries the code as a [replay:…] tag followed by the title.
                    // Any error shows the same generic text.
                    GameServer.SendMessage(_profile, to.playerId, $"[replay:{_sharedCode}] {_sharedTitle}",
                        (msg, error) => _replayMessage = error == null ? GameText.Get("replay.sent", to.name) : GameText.Get("replay.error.error"));
                }
                bx += 158f;
            }
            y += 82f;
        }

        if (_replayMessage != null)
        {
            TextFit.Label(new Rect(body.x, y, body.width, 22f), $"<color=#FFB05C>{_replayMessage}</color>", NeonGui.Small);
            y += 26f;
        }

        // This match's own goes first, the saved ones below it.
        var rows = new List<(ReplayFile file, string path, bool match)>();
        // Match replays have no file path and are flagged true; saved rows carry the path that
        // delete needs.
        rows.AddRange(_matchReplays.Select(f => (f, (string)null, true)));
        rows.AddRange(_savedReplays.Select(s => (s.file, s.path, false)));

        var list = new Rect(body.x, y, body.width, body.yMax - y);
        _replaysScroll = UiKit.BeginScroll(list, _replaysScroll, new Rect(0f, 0f, list.width - 20f, Mathf.Max(list.height, rows.Count * 46f + 30f)));
        float ry = 0f;
        // Starting at -1 makes the first row always draw a header. Because rows are grouped, match
        // first and saved after, at most two headers appear.
        int lastKind = -1;
        foreach (var (f, spath, isMatch) in rows)
        {
            int kind = isMatch ? 0 : 1;
            if (kind != lastKind)
            {
                lastKind = kind;
                TextFit.Label(new Rect(0f, ry, 400f, 22f), $"<color=#AAB>{GameText.Get(isMatch ? "replay.this_match" : "replay.saved")}</color>", NeonGui.Small);
                ry += 24f;
            }
            var r = new Rect(0f, ry, list.width - 20f, 40f);
            NeonGui.Fill(r, new Color(1, 1, 1, 0.04f));
            // createdAt is Unix seconds and is shown in local time as day-month hour:minute.
            var when = System.DateTimeOffset.FromUnixTimeSeconds(f.createdAt).LocalDateTime;
            TextFit.Label(new Rect(r.x + 10f, r.y, r.width - 400f, r.height),
                $"{f.title}  <size=11><color=#A8AEC2>{when:dd-MM HH:mm}{(f.Playable ? "" : " · " + GameText.Get("replay.old_short"))}</color></size>", NeonGui.Label);
            // Three 120-wide buttons at a 128 px step fit inside the 380 px reserved at the row's
            // right.
            float bx = r.xMax - 380f;
            if (UiKit.Button(new Rect(bx, r.y + 4f, 120f, ResItemH), $"▶ {GameText.Get("replay.watch")}", UiKit.Kind.Primary, null, 14))
                WatchReplay(f);
            if (isMatch && UiKit.Button(new Rect(bx + 128f, r.y + 4f, 120f, ResItemH), GameText.Get("replay.save"), UiKit.Kind.Plate, null, 14))
            {
                // The replay is written to ReplayFile.Folder. Clearing the cache makes it show in
                // the saved section on the next pass.
                f.Save();
                _savedReplays = null; // reload
                _replayMessage = GameText.Get("replay.saved_to", ReplayFile.Folder);
            }
            if (!isMatch && UiKit.Button(new Rect(bx + 128f, r.y + 4f, 120f, ResItemH), GameText.Get("replay.delete"), UiKit.Kind.Plate, null, 14))
            {
                // Failures to delete are ignored. The list is reloaded anyway, so a file that is
                // still there simply reappears.
                try { System.IO.File.Delete(spath); } catch (Exception) { }
                _savedReplays = null;
            }
            if (UiKit.Button(new Rect(bx + 256f, r.y + 4f, 120f, ResItemH), GameText.Get("replay.share"), UiKit.Kind.Plate, null, 14))
            {
                _replayMessage = GameText.Get("social.loading");
                // The title is copied into a local so the returned code is paired with this row's
                // title when the callback runs.
                var sharedTitle = f.title;
                GameServer.ShareReplay(_profile, f, (code, error) =>
                {
                    if (code != null)
                    {
                        _sharedCode = code;
                        _sharedTitle = sharedTitle;
                        // On success the link goes straight to the clipboard, and the card above
                        // starts showing the code.
                        GUIUtility.systemCopyBuffer = ShareLink(code, sharedTitle);
                        _replayMessage = GameText.Get("replay.link_copied"); // the link is on the clipboard
                    }
                    else _replayMessage = GameText.Get($"replay.error.{error}");
                });
            }
            ry += 46f;
        }
        if (rows.Count == 0)
            TextFit.Label(new Rect(0f, ry, list.width - 20f, 40f), GameText.Get("replay.none"), NeonGui.Small);
        // Closes the scroll view opened by UiKit.BeginScroll above, so the two calls must stay
        // paired.
        GUI.EndScrollView();
    }

    /// Snapshots the finished online match as a replay to attach to reports. A match that was
    /// not online keeps no report.
    void CaptureReport(MatchController controller, Match match)
    {
        // Report state is cleared first, so a match that was not online leaves no replay, and
        // ReportFlag then draws nothing.
        _reportReplay = null;
        _reportMatchId = null;
        _reportedIds.Clear();
        _reportFor = null;
        if (_online == null || string.IsNullOrEmpty(_onlineMatchId)
            || controller == null || controller.Settings == null || match == null) return;
        _reportMatchId = _onlineMatchId;
        // Builds one name per player slot, in slot order, for the replay.
        var names = Enumerable.Range(0, controller.Settings.Players.Count)
            .Select(i => controller.TankName(controller.Tank(i))).ToList();
        // The report replay holds the recorded inputs up to the match's current tick.
        _reportReplay = ReplayFile.Report(controller.Settings, controller.Recorded, match.Tick,
            names, controller.Avatars, GameText.Get("report.replay_title"));
    }

    /// The owner account of the tank that fought at <paramref name="index"/>; other pilots are
    /// reportable, and your own tank carries no owner.
    static string ReportableId(OnlineMatch.Settings online, int index, int localTank)
    {
        // Own tank, a bad index or missing settings all give an empty string rather than null. A
        // null owner also becomes empty.
        if (online == null || localTank < 0 || index == localTank
            || online.players == null || index < 0 || index >= online.players.Count)
            return "";
        return online.players[index].owner ?? "";
    }

    /// The little flag next to a scoreboard name: opens the dialog for another pilot, or marks
    /// the report as sent. Not drawn on your own line or without a report to attach.
    void ReportFlag(Rect r, ScoreLine line)
    {
        // Nothing is drawn without a player id, without a captured report replay, or on the
        // player's own line.
        if (string.IsNullOrEmpty(line.PlayerId) || _reportReplay == null || line.You) return;
        // Once a report for this id has been sent, a check mark with a tip replaces the flag.
        bool done = _reportedIds.Contains(line.PlayerId);
        var flag = new GUIStyle(NeonGui.Small) { alignment = TextAnchor.MiddleCenter, fontSize = 14 };
        if (done)
        {
            TextFit.Label(r, "<color=#7C8>✓</color>", flag);
            HoverText.Request(r, GameText.Get("report.done_tip"));
            return;
        }
        if (GUI.Button(r, "<color=#C99>⚑</color>", flag))
        {
            // Opening the dialog resets reason, note, status and the sending flag, so nothing
            // carries over from a previous report.
            _reportFor = line;
            _reportReason = null;
            _reportNote = "";
            _reportStatus = null;
            _reportSending = false;
        }
        HoverText.Request(r, GameText.Get("report.button_tip", line.Name));
    }

    void DrawReportPopup(float w, float h)
    {
        if (_reportFor == null) return;
        GUI.enabled = true;
        NeonGui.Fill(new Rect(0f, 0f, w, h), new Color(0.03f, 0.02f, 0.05f, 0.75f));
        // The dialog is 520×460, centred, with its top no higher than 40.
        var popup = new Rect(w / 2f - 260f, Mathf.Max(40f, h / 2f - 230f), 520f, 460f);
        var body = UiKit.Panel(popup, GameText.Get("report.title", _reportFor.Name));
        // Escape closes the dialog as well as the × button. Event.current.Use consumes the event
        // so no later control also reacts to it.
        if (UiKit.Button(new Rect(popup.xMax - 50f, popup.y + 8f, 38f, ResItemH), "×", UiKit.Kind.Plate, null, 18)
            || (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape))
        {
            _reportFor = null;
            Event.current.Use();
            return;
        }

        float y = body.y + 2f;
        UiKit.Text(new Rect(body.x, y, body.width, 24f), GameText.Get("report.why"), 15, TextAnchor.MiddleLeft, UiKit.Muted, 0f, UiKit.Body);
        y += 30f;
        // Reasons and note are locked while a send is in flight or once a result status is shown.
        GUI.enabled = !_reportSending && _reportStatus == null;
        foreach (var r in ReportReasons)
        {
            bool picked = _reportReason == r;
            // Works as a single choice: clicking the picked reason is ignored, so once chosen a
            // reason can be changed but not cleared.
            if (NavGui.Toggle(new Rect(body.x + 8f, y, body.width - 16f, 30f), picked, " " + GameText.Get($"report.reason.{r}")) && !picked)
                _reportReason = r;
            y += 34f;
        }

        y += 6f;
        UiKit.Text(new Rect(body.x, y, body.width, 22f), GameText.Get("report.note"), 14, TextAnchor.MiddleLeft, UiKit.Muted, 0f, UiKit.Body);
        y += 24f;
        // The note is capped at 200 characters.
        _reportNote = NavGui.TextField(new Rect(body.x, y, body.width, ResItemH), _reportNote ?? "", 200, new GUIStyle(GUI.skin.textField) { fontSize = 15 });
        y += 42f;
        UiKit.Text(new Rect(body.x, y, body.width, 36f), GameText.Get("report.replay_note"), 12, TextAnchor.UpperLeft, UiKit.Muted, 0f, UiKit.Body);

        GUI.enabled = true;
        var foot = new Rect(body.x, body.yMax - 44f, body.width, 40f);
        // After a result arrives, the footer shows only the status and a Close button.
        if (_reportStatus != null)
        {
            UiKit.Text(new Rect(foot.x, foot.y, foot.width - 130f, foot.height), _reportStatus, 14, TextAnchor.MiddleLeft, Color.white, 1f, UiKit.Body);
            if (UiKit.Button(new Rect(foot.xMax - 120f, foot.y, 120f, 40f), GameText.Get("report.close"), UiKit.Kind.Plate, null, 15)) _reportFor = null;
            return;
        }
        // Send is enabled only with a reason chosen and no request in flight.
        GUI.enabled = _reportReason != null && !_reportSending;
        if (UiKit.Button(new Rect(foot.xMax - 160f, foot.y, 160f, 40f), GameText.Get(_reportSending ? "social.loading" : "report.send"), UiKit.Kind.Primary, null, 16))
        {
            _reportSending = true;
            // The line is held locally so the callback marks the right pilot even if the dialog
            // has closed or moved to another pilot.
            var line = _reportFor;
            GameServer.SendReport(_profile, _reportMatchId, line.PlayerId, _reportReason, _reportNote, _reportReplay,
                error =>
                {
                    _reportSending = false;
                    if (error == null)
                    {
                        _reportedIds.Add(line.PlayerId);
                        _reportStatus = GameText.Get("report.sent");
                    }
                    else _reportStatus = GameText.Get("report.error."
                        + (error is "report_day" or "report_not_in_match" or "offline" ? error : "other"));
                });
        }
        GUI.enabled = true;
        // Cancel closes the dialog but does not stop a request in flight. Its callback still
        // records the id when it succeeds.
        if (UiKit.Button(new Rect(foot.xMax - 290f, foot.y, 120f, 40f), GameText.Get("report.cancel"), UiKit.Kind.Plate, null, 15)) _reportFor = null;
    }

    /// <summary>
    /// The resume offer is shown only on the hub and only once the pilot has a name.
    /// </summary>
    bool ResumeOfferDue => _resumeOffer != null && _screen == Screen.Hub && !string.IsNullOrEmpty(_profile.PlayerName);

    /// <summary>
    /// Only mobile platforms put rounds aside.
    /// </summary>
    static bool SuspendsMatches => Application.isMobilePlatform;

    /// Who a suspended round belongs to: the server account, or the local pilot name.
    string PilotKey => !string.IsNullOrEmpty(_profile.ServerPlayerId)
        ? _profile.ServerPlayerId
        : "local:" + _profile.PlayerName;

    void InitResume()
    {
        // While a closed online round is awaited, the hub reporting no match marks it as gone.
        // UpdateResume then applies the penalty without waiting out its 90 s.
        OnlineHub.MatchNone += () => { if (_closedOnlineSince >= 0) _closedOnlineGone = true; };
    }

    /// Mobile: put the round aside on the device when the app leaves, so a dismissed app does not
    /// decide the match.
    void SuspendMatch()
    {
        // Only a live, desertable match that is not a replay is written.
        if (!SuspendsMatches || _profile == null || _screen != Screen.Playing
            || _controller == null || !_controller.CanDesert || _controller.Replay) return;
        var s = new SuspendedMatch
        {
            pilot = PilotKey,
            gameVersion = GameVersion.Full,
            savedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            online = _controller.Online,
        };
        if (!s.online)
        {
            // Local rounds are kept only from the training-grounds controller, with no tutorial
            // and no Shots map. Anything else writes no file.
            if (_controller != _tgController || _tgRequest == null || _tutorial != null
                || _tgRequest.ShotsMap != null || _controller.Settings == null) return; // scripted driver or Shots
            var match = _controller.CurrentMatch;
            // The round up to the current tick is packed into s.match. LoadSuspended later reads
            // it back from base64 through ReplayFile.Unpack.
            s.match = ReplayFile.Proof(_controller.Settings, _controller.Recorded, match.Tick, _controller.LocalTankIndex);
            s.tick = match.Tick;
            // An empty string means no ticket, and ContinueSuspended then skips parsing it.
            s.ticketJson = _tgTicket != null ? JsonUtility.ToJson(_tgTicket) : "";
            s.teamSize = _tgRequest.TeamSize;
            s.difficulty = _tgRequest.Difficulty;
            s.starter = _tgRequest.Starter;
            s.mapChoice = _tgRequest.MapChoice ?? "";
            // Titles and feats are copied into new lists for the saved record.
            s.titles = _controller.Titles.ToList();
            s.feats = _controller.Feats.ToList();
            s.damageTaken = _controller.LocalDamageTaken;
            s.gaveInput = _controller.LocalGaveInput;
        }
        s.Save(); // each press onto the background refreshes the stamp
        // Marks that this session wrote the file, so UnsuspendMatch knows to remove it.
        _suspendWritten = true;
    }

    /// Mobile: come back from the background. <paramref name="awaySeconds"/> is how long the app
    /// was out.
    void UnsuspendMatch(double awaySeconds)
    {
        // The file is deleted only if this session wrote it, so a round left by an earlier run
        // stays for ResumeInsteadOfPenalty.
        if (_suspendWritten) { SuspendedMatch.Delete(); _suspendWritten = false; }
        // Reconnects only after more than 8 seconds away, in an online match, and when not
        // spectating.
        if (SuspendsMatches && awaySeconds > 8 && _controller != null && _controller.Online
            && !_controller.Spectating)
            OnlineHub.Reconnect(); // the hub may have sat dead while away - the match must not hang on it
    }

    /// At start-up: a round left aside on the device is offered back (local) or waited for
    /// (online) instead of counting straight away as deserted.
    bool ResumeInsteadOfPenalty()
    {
        var s = SuspendedMatch.Load();
        if (s == null) return false;
        // How long the round has been aside, in seconds. A negative value means the clock is
        // behind the save stamp.
        long away = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - s.savedAt;
        // A round from another pilot or build, or with a negative age, is discarded. Returning
        // false lets the usual desertion handling go ahead.
        if (s.pilot != PilotKey || s.gameVersion != GameVersion.Full || away < 0)
        {
            SuspendedMatch.Delete();
            return false;
        }
        // The profile's underway mode is kept for a later ApplyClosedPenalty, which treats 1 as
        // PvP.
        _closedMode = _profile.MatchUnderway;
        if (s.online)
        {
            // An online round is waited for only within OnlineResumeSeconds and only for a
            // registered profile.
            if (away > OnlineResumeSeconds || !GameServer.Registered(_profile))
            {
                SuspendedMatch.Delete();
                return false;
            }
            // Starts the wait that UpdateResume watches.
            _closedOnlineSince = Time.unscaledTime;
            _reconnectingSince = Time.unscaledTime;
            return true;
        }
        // A local round must be within LocalResumeSeconds and still unpack into a playable replay.
        if (away > LocalResumeSeconds || LoadSuspended(s) == null)
        {
            SuspendedMatch.Delete();
            return false;
        }
        // DrawResumeOffer shows this on the hub.
        _resumeOffer = s;
        return true;
    }

    static ReplayFile LoadSuspended(SuspendedMatch s)
    {
        // Returns null for empty data, bad base64, a failed unpack, an unplayable replay or one
        // with no players.
        if (string.IsNullOrEmpty(s.match)) return null;
        try
        {
            var replay = ReplayFile.Unpack(Convert.FromBase64String(s.match));
            return replay != null && replay.Playable && replay.players.Count > 0 ? replay : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    void UpdateResume()
    {
        // If play starts by another route while the offer is pending, the offer is dropped and the
        // round counts as deserted.
        if (_resumeOffer != null && _screen == Screen.Playing)
        {
            _resumeOffer = null;
            SuspendedMatch.Delete();
            ApplyClosedPenalty(_closedMode);
        }
        // A value of -1 means no online round is being awaited.
        if (_closedOnlineSince < 0f) return;
        // An online controller running means the match came back. The wait ends with no penalty.
        if (_controller != null && _controller.Online)
        {
            _closedOnlineSince = -1f;
            _closedMode = -1;
            SuspendedMatch.Delete();
            return;
        }
        // Penalises when the hub reported no match or after 90 s of unscaled time. For example, a
        // wait started at t=10 ends at any t past 100.
        if (_closedOnlineGone || Time.unscaledTime - _closedOnlineSince > 90f)
        {
            _closedOnlineSince = -1f;
            _closedOnlineGone = false;
            SuspendedMatch.Delete();
            ApplyClosedPenalty(_closedMode);
        }
    }

    void DrawResumeOffer(float w, float h)
    {
        if (!ResumeOfferDue) return;
        NeonGui.Fill(new Rect(0f, 0f, w, h), new Color(0.02f, 0.02f, 0.05f, 0.82f));
        // The panel is at most 660 wide and keeps at least 16 px clear on each side.
        float pw = Mathf.Min(660f, w - 32f);
        var box = new Rect(w / 2f - pw / 2f, h / 2f - 140f, pw, 280f);
        UiKit.Window(box, UiKit.Gold);
        UiKit.Text(new Rect(box.x, box.y + 22f, box.width, 44f), GameText.Get("resume.title"), 30, TextAnchor.MiddleCenter, UiKit.Gold, 2f, null);
        TextFit.Label(new Rect(box.x + 32f, box.y + 80f, box.width - 64f, 100f), GameText.Get("resume.text"),
            new GUIStyle(NeonGui.Label) { wordWrap = true, alignment = TextAnchor.UpperCenter, fontSize = 17 });
        // Two buttons split the width after 32 px side padding and a 20 px gap. For pw=660,
        // bw=(660-84)/2=288.
        float bw = (box.width - 64f - 20f) / 2f;
        if (UiKit.Button(new Rect(box.x + 32f, box.yMax - 70f, bw, 48f), GameText.Get("resume.leave"), UiKit.Kind.Plate, null, 17, false))
        {
            _resumeOffer = null;
            SuspendedMatch.Delete();
            ApplyClosedPenalty(_closedMode);
        }
        if (UiKit.Button(new Rect(box.xMax - 32f - bw, box.yMax - 70f, bw, 48f), GameText.Get("resume.continue"), UiKit.Kind.Primary, null, 19, false))
            ContinueSuspended();
    }

    /// Puts the offered round back into the scene at the tick it was left.
    void ContinueSuspended()
    {
        var s = _resumeOffer;
        // The offer is cleared first, so the dialog closes whatever happens next.
        _resumeOffer = null;
        var replay = s != null ? LoadSuspended(s) : null;
        // An unreadable round counts as deserted instead.
        if (replay == null)
        {
            SuspendedMatch.Delete();
            ApplyClosedPenalty(_closedMode);
            return;
        }
        GameServer.LocalTicketAnswer ticket = null;
        if (!string.IsNullOrEmpty(s.ticketJson))
        {
            // Bad ticket JSON is dropped, and the round resumes without a ticket.
            try { ticket = JsonUtility.FromJson<GameServer.LocalTicketAnswer>(s.ticketJson); }
            catch (Exception) { ticket = null; }
        }
        var settings = replay.ToSettings();
        // Turn length is taken from the replay on top of its settings.
        settings.TurnSeconds = replay.turnSeconds;
        var request = new LocalMatchRequest
        {
            TeamSize = s.teamSize,
            Difficulty = s.difficulty,
            Starter = s.starter,
            MapChoice = string.IsNullOrEmpty(s.mapChoice) ? null : s.mapChoice,
        };
        _teamSize = s.teamSize;
        _difficulty = s.difficulty;
        // Set to -1 so any later ApplyClosedPenalty only saves the profile.
        _closedMode = -1;
        BeginTrainingGrounds(request, ticket, settings);
        // When the training controller was not installed, this stops before ResumeAt and leaves
        // the stored round in place.
        if (_controller == null || _controller != _tgController) return;
        // Brings the controller to the saved tick with the recorded inputs, titles, feats, damage
        // taken and input flag.
        _controller.ResumeAt(replay.Inputs(), s.tick, s.titles, s.feats, s.damageTaken, s.gaveInput);
        SuspendedMatch.Delete();
        // During a profile's first three matches, a resume is reported as a numbered step.
        if (_profile.MatchesPlayed < 3)
            GameServer.Step(_profile, $"match{_profile.MatchesPlayed + 1}_resumed");
    }

    /// A round that was closed and not picked up again counts as deserted.
    void ApplyClosedPenalty(int mode)
    {
        // The underway marker is always cleared. A negative mode only saves the profile.
        _profile.MatchUnderway = -1;
        if (mode < 0)
        {
            ProfileStore.Save(_profile);
            return;
        }
        // Mode 1 is ranked as PvP, and any other non-negative mode as PvE. The toast negates
        // change so the loss shows as a positive number.
        int change = RankedRanks.Desert(_profile, mode == 1 ? RankMode.PvP : RankMode.PvE);
        // During a profile's first three matches, a close is reported as a numbered step.
        if (_profile.MatchesPlayed < 3)
            GameServer.Step(_profile, $"match{_profile.MatchesPlayed + 1}_closed");
        ProfileStore.Save(_profile);
        _friendToasts.Enqueue(GameText.Get("desert.closed", -change));
    }

    /// Wires the live events once, and keeps the lists from going stale on their own.
    void HookFriends()
    {
        // Guards against adding the event handlers twice.
        if (_friendsHooked) return;
        _friendsHooked = true;
        OnlineHub.FriendsChanged += () => _friendsFetchAt = 0; // refetch on the next draw
        OnlineHub.DirectMessage += m =>
        {
            // A direct message from the pilot whose chat is open reopens that chat.
            if (_chatWith != null && _chatWith.playerId == m.from)
                OpenChat(_chatWith);
        };
    }
}
