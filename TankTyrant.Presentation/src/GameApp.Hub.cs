/*
 * Draws the main hub screen and several settings pieces with Unity's immediate-mode GUI, so every
 * method here runs again on each GUI event. DrawHub lays out a left tank column, a middle pane
 * (battle button, record, daily mission, tasks, chat) and a right social column. On a phone the
 * social panel instead swaps into the middle pane. A modal flag disables the hub's controls, and
 * DrawHubWindows then re-enables the GUI and draws at most one popup on top. The resolution popup
 * is split between HandleResolutionList for input and DrawResolutionList for repaint; both share
 * _resOpen, _resFirst and _pendingResolution.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Meta;
using TankTyrant.Pad;
using TankTyrant.Sim.Tanks;
using UnityEngine;

namespace TankTyrant.Presentation.Game;

public sealed partial class GameApp
{
    /// <summary>
    /// Gamepad bindings for each gameplay action, plus the fixed stick and menu buttons.
    /// </summary>
    /// <param name="area">
    /// Visible content rectangle supplied by the caller.
    /// </param>
    /// <param name="lx">
    /// Left edge of the settings column.
    /// </param>
    private void DrawControllerControls(Rect area, float lx)
    {
        // The reset button is pinned 230 px in from the right edge, and the rumble toggle and hint
        // text are placed relative to it.
        if (UiKit.Button(new Rect(area.xMax - 230, area.y + 14, 206, 34), GameText.Get("controls.reset"), UiKit.Kind.Plate, null, 15))
        {
            PadInput.ResetLayout();
            // Clearing _padBinding stops any row from staying in its waiting state after the
            // layout is replaced.
            _padBinding = null;
        }
        // The rumble toggle sits 12 px left of the reset slot: with area.xMax 1000, its x is 1000
        // - 230 - 12 - 200 = 558.
        var rumbleR = new Rect(area.xMax - 230 - 12 - 200, area.y + 14, 200, 34);
        if (NeonGui.Choice(rumbleR, GameText.Get(GameSettings.Rumble ? "settings.rumble_on" : "settings.rumble_off"), GameSettings.Rumble))
        {
            GameSettings.Rumble = !GameSettings.Rumble;
            GameSettings.Save();
            PadInput.Rumble(0.3f, 0.5f, 0.15f); // feel the motors turning back on
        }
        HoverText.Request(rumbleR, GameText.Get("settings.rumble_tip"));
        // The hint starts at lx on touch devices and 356 px further right otherwise, and stretches
        // to 10 px short of the rumble toggle.
        float pw = GameSettings.TouchDevice ? lx : lx + 356f;
        TextFit.Label(new Rect(pw, area.y + 14, rumbleR.x - pw - 10, 34), "<color=#AAB>" + GameText.Get("controls.pad_hint") + "</color>", new GUIStyle(NeonGui.Small) { wordWrap = true, fontSize = 12 });
        // The scroll viewport leaves 58 px at the top for the button row and an 8 px margin on
        // each side.
        var outer = new Rect(area.x + 8, area.y + 58, area.width - 16, area.height - 66);
        // These rows only display their glyphs and cannot be rebound; each pairs the shown text
        // with a caption key.
        var fixedRows = new(string Glyph, string Key)[]
        {
            (PadGlyph.Label(PadButton.Start), "controls.settings"),
            (GameText.Get("controls.pad_left_stick"), "controls.pad_drive"),
            (GameText.Get("controls.pad_right_stick"), "controls.pad_aim"),
            (PadGlyph.Label(PadButton.East), "controls.pad_cancel"),
        };
        // Every row is 38 px apart, plus 10 px of padding, so 8 bindable actions and 4 fixed rows
        // give a content height of 466.
        var content = new Rect(0, 0, outer.width - 20, (PadLayout.All.Length + fixedRows.Length) * 38 + 10);
        _padScroll = UiKit.BeginScroll(outer, _padScroll, content);
        const float rowH = 32f;
        // The button column sits 216 px in from the content's right edge, but never left of x 330,
        // so the captions keep room.
        float y = 4, right = Mathf.Max(330f, content.width - 216f);
        foreach (var a in PadLayout.All)
        {
            TextFit.Fit(new Rect(16, y, right - 30, 34), GameText.Get("controls.pad." + a), ControlsLabel);
            var r = new Rect(right, y, 200, rowH);
            // The row being rebound shows the press prompt in Danger style. Clicking it again
            // clears _padBinding, and clicking another row moves the wait to that action. This
            // method only sets and clears the field.
            bool wait = _padBinding == a;
            if (UiKit.Button(r, wait ? GameText.Get("controls.press_button") : PadGlyph.Label(PadInput.Layout.Get(a)), wait ? UiKit.Kind.Danger : UiKit.Kind.Plate, null, 15)) _padBinding = wait ? null : a;
            y += 38;
        }
        foreach (var (glyph, key) in fixedRows)
        {
            // The fixed glyphs are sized to their translated wording.
            float sw = Mathf.Clamp(UiKit.TextStyle(15, TextAnchor.MiddleCenter, UiKit.Body).CalcSize(new GUIContent(glyph)).x + 24, 200, Mathf.Max(200, content.width - 16 - 200));
            // The plate aligns with the bindable buttons unless a wide glyph would pass the right
            // edge's 10 px margin; then it shifts left and the caption narrows to fit.
            var r = new Rect(Mathf.Min(right, content.width - 10 - sw), y, sw, rowH);
            TextFit.Fit(new Rect(16, y, r.x - 30, 34), GameText.Get(key), ControlsLabel);
            UiKit.Inset(r);
            UiKit.Text(r, glyph, 15, TextAnchor.MiddleCenter, UiKit.Muted, 0f, UiKit.Body);
            y += 38;
        }
        // This closes the scroll view opened by UiKit.BeginScroll above; the two calls must stay
        // paired.
        GUI.EndScrollView();
    }

    /// <summary>
    /// A shared non-wrapping label style is created on first use and then reused, so each row's
    /// TextFit.Fit call does not allocate a new style.
    /// </summary>
    private static GUIStyle ControlsLabel => _controlsLabel ?? (_controlsLabel = new GUIStyle(NeonGui.Label) { wordWrap = false });

    /// <summary>
    /// Distinct resolution choices for the popup list, largest first.
    /// </summary>
    private static List<Vector2Int> ResolutionChoices()
    {
        // The list is rebuilt on every call with duplicate sizes removed, and it comes out in the
        // reverse of GameSettings.Resolutions' order.
        var all = GameSettings.Resolutions().Distinct().ToList();
        all.Reverse();
        return all;
    }

    /// <summary>
    /// The choice closest to what is running now: the display mode when fullscreen, the window size when windowed.
    /// </summary>
    private static Vector2Int CurrentResolutionChoice()
    {
        // The flag is true for every mode except Windowed; in that case the display's current mode
        // is the target, otherwise the window's pixel size is.
        var windowed = UnityEngine.Screen.fullScreenMode != FullScreenMode.Windowed;
        var target = windowed
            ? new Vector2Int(UnityEngine.Screen.currentResolution.width, UnityEngine.Screen.currentResolution.height)
            : new Vector2Int(UnityEngine.Screen.width, UnityEngine.Screen.height);
        var choices = ResolutionChoices();
        // With no choices, the raw target is returned, so callers always get a size.
        if (choices.Count == 0) return target;
        // The nearest choice is picked by summed width and height distance. For a target of
        // 1366×768, 1280×720 scores 134 and 1920×1080 scores 866, so 1280×720 wins. Ties keep list
        // order because OrderBy is stable.
        return choices.OrderBy(r => Mathf.Abs(r.x - target.x) + Mathf.Abs(r.y - target.y)).First();
    }
    /// <summary>
    /// The list opens over the button itself, at most 9 rows tall, plus 6 px for a 3 px inset at
    /// top and bottom.
    /// </summary>
    private Rect ResolutionListRect(int count) => new(_resButton.x, _resButton.y, _resButton.width, ResItemH * Mathf.Min(9, count) + 6);

    /// <summary>The wheel scrolls the open list; a click picks the row under it and closes the list</summary>
    private void HandleResolutionList()
    {
        var k = Event.current;
        // Only mouse-down and wheel events are handled, and only while the list is open; every
        // other event passes through untouched.
        if (!_resOpen || (k.type != EventType.MouseDown && k.type != EventType.ScrollWheel)) return;
        var rows = ResolutionChoices();
        var list = ResolutionListRect(rows.Count);
        if (k.type == EventType.ScrollWheel)
        {
            // Each wheel event moves one row whatever the delta size. The clamp keeps the last
            // page full: with 14 rows, _resFirst stays within 0..5. The event is consumed only
            // inside the list.
            if (list.Contains(k.mousePosition)) { _resFirst = Mathf.Clamp(_resFirst + (k.delta.y > 0 ? 1 : -1), 0, Mathf.Max(0, rows.Count - 9)); k.Use(); }
            return;
        }
        if (list.Contains(k.mousePosition))
        {
            // The row index comes from the offset below the 3 px inset plus the scroll start. A
            // click 2.5 rows down with _resFirst 3 picks index 5.
            var i = _resFirst + (int)((k.mousePosition.y - list.y - 3) / ResItemH);
            if (i >= 0 && i < rows.Count) _pendingResolution = rows[i];
        }
        // Any mouse-down closes the list, inside or outside, and is consumed so the click does not
        // also reach a control underneath. The pick is only stored in _pendingResolution here.
        _resOpen = false;
        k.Use();
    }

    /// <summary>
    /// Draws the open list on repaint, highlighting the pending or current choice and the row under the mouse.
    /// </summary>
    private void DrawResolutionList()
    {
        // Drawing happens on Repaint only, because clicks and scrolling are handled by
        // HandleResolutionList.
        if (!_resOpen || Event.current.type != EventType.Repaint) return;
        var rows = ResolutionChoices();
        // A pending choice outranks the running one, so the highlight shows what the player has
        // picked.
        var current = _pendingResolution ?? CurrentResolutionChoice();
        var list = ResolutionListRect(rows.Count);
        // A translucent shadow offset by 4 and 6 px is drawn first, and the nearly opaque body is
        // drawn over it.
        NeonGui.Fill(new Rect(list.x + 4, list.y + 6, list.width, list.height), new Color(0, 0, 0, 0.45f));
        NeonGui.Fill(list, new Color(0.12f, 0.1f, 0.17f, 0.98f));
        NeonGui.Frame(list, UiKit.Highlight, 2);
        var mouse = Event.current.mousePosition;
        // Up to 9 rows are drawn, starting at the scroll position _resFirst.
        for (int i = 0; i < 9 && _resFirst + i < rows.Count; i++)
        {
            var mode = rows[_resFirst + i];
            var r = new Rect(list.x + 3, list.y + 3 + i * ResItemH, list.width - 6, ResItemH);
            // The selected row's gold tint takes precedence over the hover tint.
            if (mode == current) NeonGui.Fill(r, new Color(1f, 0.69f, 0.36f, 0.25f)); else if (r.Contains(mouse)) NeonGui.Fill(r, new Color(1, 1, 1, 0.08f));
            UiKit.Text(new Rect(r.x + 14, r.y, r.width - 28, r.height), $"{mode.x} × {mode.y}", 16, TextAnchor.MiddleLeft, mode == current ? UiKit.Gold : Color.white, 0f, UiKit.Body);
        }
        // The arrows appear only when rows are hidden above or below the visible window of nine.
        if (_resFirst > 0) UiKit.Text(new Rect(list.xMax - 30, list.y + 2, 24, 18), "▲", 12, TextAnchor.MiddleCenter, UiKit.Muted);
        if (_resFirst + 9 < rows.Count) UiKit.Text(new Rect(list.xMax - 30, list.yMax - 20, 24, 18), "▼", 12, TextAnchor.MiddleCenter, UiKit.Muted);
    }

    /// <summary>One row: caption, slider and percentage; moves y to the next row</summary>
    private static float Slider(float lx, float cx, ref float y, string key, float value)
    {
        // Each row has a caption 200 px wide at lx, a 420 px slider at cx, and the percentage 436
        // px past cx.
        TextFit.Label(new Rect(lx, y, 200, NameInset), GameText.Get(key), NeonGui.Label);
        value = NavGui.HorizontalSlider(new Rect(cx, y + 10, 420, 20), value, 0, 1);
        // The displayed percentage rounds the value: 0.456 shows as 46%.
        TextFit.Label(new Rect(cx + 436, y, 80, NameInset), $"{Mathf.RoundToInt(value * 100)}%", NeonGui.Small);
        // Rows are 52 px apart. The caller gets the moved y through ref and must store the
        // returned value, because the slider does not write to the setting.
        y += 52;
        return value;
    }

    /// <summary>
    /// Draws at full size unless a phone window is smaller than the layout needs; then the layout is scaled
    ///   down to fit the width and the rest scrolls.
    /// </summary>
    private void DrawFitted(float w, float h, float minW, float minH, ref Vector2 scroll, Action<float, float> draw)
    {
        // Layouts draw unscaled off phones, or whenever both minimum sizes fit.
        if (!NeonGui.Phone || (w >= minW && h >= minH)) { draw(w, h); return; }
        // The scale uses the tighter of the two ratios. For example, w 800, h 500, minW 1000 and
        // minH 600 give k 0.8, so W is 1000, H is 625 and ch is 625.
        float k = Mathf.Min(1f, Mathf.Min(w / minW, h / minH));
        float W = w / k, H = h / k, ch = Mathf.Max(H, minH);
        // The current matrix is saved, multiplied by the scale, and restored after drawing, so the
        // scale does not carry over to anything drawn later.
        var saved = GUI.matrix;
        GUI.matrix = saved * Matrix4x4.Scale(new Vector3(k, k, 1));
        // A 16 px track is reserved only when the content height exceeds the scaled viewport
        // height.
        float trackW = ch > H ? 16f : 0;
        scroll = UiKit.BeginScroll(new Rect(0, 0, W, H), scroll, new Rect(0, 0, W - trackW, ch), false, false);
        draw(W - trackW, ch);
        GUI.EndScrollView();
        GUI.matrix = saved;
    }

    /// <summary>
    /// Time left on the active booster; a click opens the booster page of the shop
    /// </summary>
    private void DrawBoosterBadge(Rect r)
    {
        // Time left is measured against UTC now; a zero or negative remainder hides the badge
        // entirely.
        var left = Boosters.Left(_profile, DateTime.UtcNow);
        if (left <= TimeSpan.Zero) return;
        NeonGui.Fill(r, new Color(0.08f, 0.06f, 0.02f, 0.85f));
        NeonGui.Frame(r, UiKit.Gold);
        UiKit.Text(r, $"⚡ +{25}% · {MetaScreens.BoosterLeft(left)}", 14, TextAnchor.MiddleCenter, UiKit.Gold, 0f, UiKit.Body);
        HoverText.Request(r, GameText.Get("booster.badge_tip"));
        // An invisible button covers the whole badge. It navigates first and then sets the shop's
        // tab and look kind.
        if (NavGui.Button(r, GUIContent.none, GUIStyle.none)) { Navigate("shop"); _meta.ShopTab = 4; _meta.ShowLookKind(6); }
    }

    /// <summary>
    /// Switches the phone layout between the hub and the friends panel.
    /// </summary>
    private void DrawPhoneSwap(Rect swap)
    {
        // DrawHub reads _phoneSocial on the next frame to choose between the friends panel and the
        // battle column.
        if (UiKit.Button(swap, GameText.Get(_phoneSocial ? "hub.phone_back" : "hub.phone_friends"), UiKit.Kind.Plate, null, 18)) _phoneSocial = !_phoneSocial;
    }

    private void DrawHub(float w, float h)
    {
        UiMenuArt.Backdrop(w, h, 0.5f, true);
        // The flag is cleared before StartFirstMatch, so that call is made only once.
        if (_firstMatchNow) { _firstMatchNow = false; StartFirstMatch(); }
        OpenChests();
        // When any popup or notice is pending, every hub control below is drawn disabled;
        // DrawHubWindows turns the GUI back on for the popup itself.
        var modal = _mayhemAsk != null || _replaysPopup || _feedbackPopup || _devicesPopup || _reportFor != null || _webAsk || _battlePopup || _noobUpgradeAsk || TessSaysShown || RewardsShown || WelcomeDue || TutorialOfferDue || WarningDue || TessIntroDue || NameRejectedDue || StreamerPopupOpen || ResumeOfferDue;
        GUI.enabled = !modal;
        // Hub tooltips are suppressed while covered, including while the class picker is open in
        // noob mode.
        HoverText.Covered = modal || (_noobClassPicker && _profile.NoobMode);
        _meta.DrawNav(w, "hub");
        // New players get the simplified hub.
        if (_profile.NoobMode) { DrawNoobHub(w, h, modal); DrawHubWindows(w, h); return; }
        // The left column takes 32% of the width, clamped to 360–460 px.
        float leftW = Mathf.Clamp(w * 0.32f, 360, 460);
        var boosterR = new Rect(16, 72, leftW, 38);
        DrawIdentity(boosterR, false, true);
        var tankBox = new Rect(16, boosterR.yMax + 6, leftW, h - boosterR.yMax - 6 - 16);
        var box = UiKit.Panel(tankBox, GameText.Get("hub.your_tank"));
        var owned = _profile.Current;
        var tank = TankCatalog.Get(owned.TankId);
        var loadoutResult = LoadoutCalculator.Compute(_profile, owned);
        // Too little room below the tank frame for the name rows, tiles, rank card and tabs: the rank shrinks to a strip on the frame
        bool tight = tankBox.yMax - 18 - 44 - 10 - 88 - 12 - 66 - 58 - 10 - box.y < 180;
        // The subtracted terms are the bottom margin, tabs, rank card, tiles, name rows and gaps.
        // With box.y 120 and tankBox.yMax 700, 274 px remain, so tankH is 274. Below 180 the rank
        // card is dropped from the sum and the tank keeps at least 110 px.
        float tankH = tight ? Mathf.Max(110, tankBox.yMax - 18 - 44 - 12 - 66 - 58 - 10 - box.y) : Mathf.Clamp(tankBox.yMax - 18 - 44 - 10 - 88 - 12 - 66 - 58 - 10 - box.y, 180, 420);
        var frame = new Rect(box.x, box.y, box.width, tankH);
        UiKit.Inset(frame);
        // The mark extends 68 px below the frame so it also covers the name and role rows.
        UiMarks.Mark("hub.tank", new Rect(frame.x, frame.y, frame.width, frame.height + 68));
        HoverText.Request(frame, MetaScreens.StatsText(_profile, loadoutResult));
        // An avatar with a banner pushes the showcase 38 px down instead of 6 px.
        float hdr = BlackTyrantStorm.WearsBanner(_profile.Avatar) ? 38 : 6;
        var headline = new Rect(frame.x + 8, frame.y + hdr, frame.width - 16, frame.height - hdr - 4);
        DrawHubShowcase(headline, owned);
        DrawViewToggle(new Rect(frame.x + 8, frame.y + 8, 150, 26));
        DrawBoosterBadge(new Rect(frame.xMax - 8 - 170, frame.y + 8, 170, 26));
        float iy = frame.yMax + 10;
        var art = new Rect(box.x - 2, iy - 3, 62, 62);
        ClassLogo.DrawRimmed(art, tank.Id, 0, owned.Level, true);
        float tx = box.x + 68;
        UiKit.Text(new Rect(tx, iy, box.width - 68, NameInset), MetaScreens.TankName(tank), 26, TextAnchor.MiddleLeft, Color.white);
        UiKit.Text(new Rect(box.x, iy, box.width, NameInset), GameText.Get("garage.level", owned.Level), 16, TextAnchor.MiddleRight, ColorOf(StatFormat.LevelColor(owned.Level)), 0f, UiKit.Body);
        iy += NameInset;
        TextFit.OneLine(new Rect(tx, iy, box.width - 68, 20), GameText.Get("tank.role." + tank.Role), NeonGui.Small);
        iy += 28;
        MetaScreens.KeyTiles(new Rect(box.x, iy, box.width, 54), _profile, owned, loadoutResult, () => Navigate("garage"));
        UiMarks.Mark("hub.tiles", new Rect(box.x, iy, box.width, 54));
        iy += 66;
        // bottom is the top edge of the 44 px tab row, 18 px above the box's bottom.
        float bottom = tankBox.yMax - 18 - 44;
        // In tight layouts the rank becomes a strip laid over the bottom of the tank frame;
        // otherwise an 88 px card sits 10 px above the tabs.
        var rank = tight ? new Rect(frame.x + 2, frame.yMax - ResItemH, frame.width - 4, NameInset) : new Rect(box.x, bottom - 10 - 88, box.width, 88);
        if (tight) RankBadge.Strip(rank, _profile); else RankBadge.Card(rank, _profile, () => ProfileStore.Save(_profile));
        UiMarks.Mark("hub.rank", rank);
        if (NavGui.Button(rank, GUIContent.none, GUIStyle.none) && !_profile.NoobMode) Navigate("ranks");
        // Easy mode drops the planner tab.
        var pages = _profile.NoobMode ? new[] { "shop" } : _profile.EasyMode ? new[] { "garage", "shop" } : new[] { "garage", "shop", "planner" };
        // Tabs split the width equally around 12 px gaps: a 400 px box with three pages gives tabs
        // about 125 px wide.
        float tabW = (box.width - (pages.Length - 1) * 12) / pages.Length;
        for (int i = 0; i < pages.Length; i++)
        {
            var page = new Rect(box.x + i * (tabW + 12), bottom, tabW, 44);
            var step = Onboarding.StepOfPage(pages[i]);
            bool locked = step != null && Onboarding.IsLocked(_profile, step);
            // Saving and restoring GUI.enabled means a lock disables only this tab and leaves the
            // modal state for the rest of the hub.
            bool wasOn = GUI.enabled;
            GUI.enabled = wasOn && !locked;
            if (UiKit.Button(page, GameText.Get("nav." + pages[i]), UiKit.Kind.Plate)) Navigate(pages[i]);
            GUI.enabled = wasOn;
            // A locked page explains its lock in a tooltip. An unlocked onboarding page other than
            // the planner gets a new-marker dot sized from the tab height.
            if (locked) HoverText.Request(page, OnboardingUi.LockedText(_profile, step));
            else if (step != null && pages[i] != "planner") OnboardingUi.NewDotAfter(page, GameText.Get("nav." + pages[i]).ToUpperInvariant(), Mathf.RoundToInt(Mathf.Clamp(page.height * 0.44f, 12, 56)), _profile, step);
        }
        // On a phone the social panel shares the middle pane instead of having its own column
        bool phone = NeonGui.Phone;
        // The social column takes 27% of the width, clamped to 340–440 px, or nothing on a phone.
        float socW = phone ? 0 : Mathf.Clamp(w * 0.27f, 340, 440);
        // GUI.enabled is reapplied after each sub-drawer, so later controls keep the modal state
        // whatever the drawer left behind.
        if (!phone) { DrawSocial(new Rect(w - 16 - socW, 78, socW, h - 78 - 16)); GUI.enabled = !modal; UiMarks.Mark("hub.social", new Rect(w - 16 - socW, 78, socW, h - 78 - 16)); }
        // The middle pane fills the space between the tank column and the social column, with 12
        // px gaps and a 16 px outer margin.
        var pane = new Rect(tankBox.xMax + 12, 78, w - tankBox.xMax - 12 - 16 - (phone ? 0 : socW + 12), h - 78 - 16);
        if (phone)
        {
            // The swap button sits at the pane's bottom right, and the pane shrinks by 52 px (44
            // px plus an 8 px gap) to clear it.
            var swap = new Rect(pane.xMax - 260, pane.yMax - 44, 260, 44);
            pane.height -= 52;
            // In friends mode the social panel fills the pane and the hub returns early, skipping
            // the battle column.
            if (_phoneSocial) { DrawSocial(pane); GUI.enabled = !modal; UiMarks.Mark("hub.social", pane); DrawPhoneSwap(swap); DrawHubWindows(w, h); return; }
            DrawPhoneSwap(swap);
        }
        DrawToBattle(new Rect(pane.x, pane.y, pane.width, 84)); GUI.enabled = !modal; UiMarks.Mark("hub.battle", new Rect(pane.x, pane.y, pane.width, 84));
        DrawStreamerSlot(new Rect(pane.center.x - 160, pane.y + 87, 320, 26)); GUI.enabled = !modal;
        // The column starts 118 px down, below the 84 px battle button and the streamer slot at
        // +87.
        float y = pane.y + 118;
        var rawBack = new Rect(pane.x, y, pane.width, pane.yMax - y);
        // A phone scrolls the column below the battle button when record, daily mission and task list do not fit.
        float taskH = phone ? PhoneTaskListHeight() : 0;
        // The record, gap and daily panel take 126 + 12 + 240 = 378 px; on a phone the task list
        // and one more gap are added.
        float rawContent = 378 + (taskH > 0 ? 12 + taskH : 0);
        // The 0.5 px tolerance avoids a scrollbar caused by rounding. When scrolling, marks follow
        // the offset and the pane narrows 16 px for the bar; otherwise the offset resets, so
        // scrolling restarts at the top.
        bool scroll = phone && rawContent > rawBack.height + 0.5f;
        if (scroll)
        { _hubPhoneScroll = UiKit.BeginScroll(rawBack, _hubPhoneScroll, new Rect(rawBack.x, rawBack.y, rawBack.width - 16, rawContent), false, false, GUIStyle.none, GUI.skin.verticalScrollbar); UiMarks.ScrollOffset = _hubPhoneScroll; pane.width -= 16; }
        else _hubPhoneScroll = Vector2.zero;
        var rec = new Rect(pane.x, y, pane.width, 126);
        DrawRecord(rec);
        var daily = new Rect(pane.x, rec.yMax + 12, pane.width, 240);
        // A locked daily mission shows its panel with the lock text instead of the mission.
        if (Onboarding.IsLocked(_profile, "daily")) TextFit.Label(UiKit.Panel(daily, GameText.Get("daily.title")), OnboardingUi.LockedText(_profile, "daily"), NeonGui.Centered(NeonGui.Small));
        else { DrawDaily(daily); OnboardingUi.NewDot(new Rect(daily.x, daily.y + 4, daily.width - 8, 20), _profile, "daily"); }
        UiMarks.Mark("hub.daily", daily);
        // On a phone the task list gets a fixed 400 px inside the scroll area; elsewhere it gets
        // the rest of the pane. Its return value places the chat.
        float left = DrawTaskList(new Rect(pane.x, daily.yMax + 12, pane.width, phone ? 400 : pane.yMax - daily.yMax - 12));
        GUI.enabled = !modal;
        // The mark offset is cleared before the scroll view closes, so marks outside the view are
        // not shifted.
        if (scroll) { UiMarks.ScrollOffset = Vector2.zero; GUI.EndScrollView(); }
        if (phone) { DrawHubWindows(w, h); return; }
        // The chat takes what is left below the task list, if that is enough to read it
        float chatTop = left > 0 ? daily.yMax + 12 + left : daily.yMax;
        var chatR = new Rect(pane.x, chatTop + 12, pane.width, pane.yMax - chatTop - 12);
        if (GameServer.Registered(_profile) && chatR.height >= 120) DrawChat(chatR);
        // Popups are drawn last, so they cover the hub.
        DrawHubWindows(w, h);
    }

    /// <summary>Match totals, the active medals and the streak strip</summary>
    private void DrawRecord(Rect rec)
    {
        var panel = UiKit.Panel(rec, GameText.Get("hub.record_title"));
        // The win rate is an integer percentage that truncates (7 of 9 gives 77), and zero matches
        // gives 0 rather than dividing by zero.
        int won = _profile.MatchesPlayed > 0 ? _profile.MatchesWon * 100 / _profile.MatchesPlayed : 0;
        var stats = new (string, string)[] { (GameText.Get("hub.matches"), _profile.MatchesPlayed.ToString("N0")), (GameText.Get("hub.won"), string.Format("{0:N0}  ({1}%)", _profile.MatchesWon, won)) };
        // Narrow panels size each stat column to its own text and give the streak strip less room.
        bool narrow = panel.width < 600;
        // The streak strip is 186 px wide on narrow panels and 236 px otherwise.
        float streakW = narrow ? 186 : 236;
        float[] cw = new float[stats.Length + 1];
        cw[0] = panel.x;
        var numStyle = UiKit.TextStyle(22, TextAnchor.MiddleLeft, UiKit.Heading);
        for (int i = 0; i < stats.Length; i++)
        {
            // Wide panels split the space left after the streak strip and reserved room evenly,
            // clamped to 90–130 px. Narrow panels size each column to the wider of its caption and
            // number, plus 16 px.
            float colW = Mathf.Clamp((panel.width - streakW - 230 - 36) / stats.Length, 90, 130);
            if (narrow) colW = Mathf.Max(NeonGui.Small.CalcSize(new GUIContent(stats[i].Item1)).x, numStyle.CalcSize(new GUIContent(stats[i].Item2)).x) + 16;
            TextFit.Label(new Rect(cw[i], panel.y - 2, colW, 22), stats[i].Item1, NeonGui.Small);
            UiKit.Text(new Rect(cw[i], panel.y + 18, colW, 28), stats[i].Item2, 22, TextAnchor.MiddleLeft, Color.white);
            // cw accumulates the columns' x positions, so its last entry is where the medals area
            // begins, before a 4 or 12 px gap.
            cw[i + 1] = cw[i] + colW;
        }
        float after = cw[stats.Length] + (narrow ? 4 : 12);
        float medalsW = panel.xMax - streakW - 12 - after;
        // The full caption is used when it fits the medals width, and the short one otherwise.
        string caption = NeonGui.Small.CalcSize(new GUIContent(GameText.Get("hub.active_medals"))).x <= medalsW ? GameText.Get("hub.active_medals") : GameText.Get("hub.medals_short");
        var labelFont = new GUIStyle(NeonGui.Small) { wordWrap = false, clipping = TextClipping.Clip, alignment = TextAnchor.MiddleCenter };
        // The font shrinks one point at a time until the caption fits or the size reaches 10; a
        // zero size counts as 14 before stepping down.
        while (labelFont.fontSize > 10 && labelFont.CalcSize(new GUIContent(caption)).x > medalsW)
        {
            labelFont.fontSize = (labelFont.fontSize > 0 ? labelFont.fontSize : 14) - 1;
        }
        // A window too narrow for the medals column draws neither caption nor badges
        bool fits = medalsW >= 40;
        if (fits)
        {
            TextFit.Label(new Rect(after, panel.y - 2, medalsW, 22), caption, labelFont);
        }
        // The layout below is recomputed for each badge but comes out the same every time, because
        // it depends only on the medal count.
        for (int i = 0; fits && i < _profile.ActiveMedals.Count; i++)
        {
            var medal = _profile.ActiveMedals[i];
            int s = Mathf.Max(1, _profile.ActiveMedals.Count);
            float medalAvail = panel.height - 22;
            // A cell is the smallest of its share of the width, 44 px, and the height below the
            // caption. For example, 200 px and 3 medals give (200 - 12) / 3 ≈ 62, so the cell is
            // 44.
            float cell = Mathf.Floor(Mathf.Min((medalsW - 6 * (s - 1)) / s, 44f, medalAvail));
            int perRow = s;
            float gap = 6;
            // Badges too small in one row wrap into two
            if (cell < 22 && s > 1)
            {
                // Two rows hold ceil(s / 2) badges each, capped at 34 px: 5 medals give 3 in the
                // first row and 2 in the second.
                perRow = (s + 1) / 2;
                gap = 4;
                cell = Mathf.Floor(Mathf.Min((medalsW - gap * (perRow - 1)) / perRow, (medalAvail - gap) / 2f, 34f));
            }
            // rows and inRow handle a short last row, and rowW lets each row center on its own.
            int rows = (s + perRow - 1) / perRow;
            int row = i / perRow;
            int inRow = Mathf.Min(perRow, s - row * perRow);
            float rowW = inRow * cell + (inRow - 1) * gap;
            float blockH = rows * cell + (rows - 1) * gap;
            // Each badge is centered horizontally per row, and the block is centered vertically in
            // the area below the caption.
            var icon = new Rect(after + Mathf.Max(0f, (medalsW - rowW) / 2f) + i % perRow * (cell + gap), panel.y + 20 + (medalAvail + 2 - blockH) / 2f + row * (cell + gap), cell, cell);
            int tier = Medals.Tier(_profile, Medals.Get(medal));
            MetaScreens.MedalBadge(icon, medal, tier);
            HoverText.Request(icon, MetaScreens.MedalTip(medal, tier));
        }
        // With no active medals, a placeholder appears in the medals area, using the short wording
        // when the full one is too wide.
        if (fits && _profile.ActiveMedals.Count == 0)
        {
            var empty = new Rect(after, panel.y + 20, panel.xMax - after - streakW - 6, NameInset);
            var emptyFont = new GUIStyle(NeonGui.Small) { wordWrap = false, alignment = TextAnchor.MiddleLeft, fontSize = 13 };
            TextFit.Fit(empty, TextFit.Width(GameText.Get("hub.no_medals"), emptyFont) <= empty.width ? GameText.Get("hub.no_medals") : GameText.Get("hub.no_medals_short"), emptyFont);
        }
        // The streak strip fills the panel's right edge at full height.
        DrawStreakStrip(new Rect(panel.xMax - streakW, panel.y, streakW, panel.height));
    }

    private void DrawHubWindows(float w, float h)
    {
        // The GUI and tooltips are re-enabled, and pending hub tooltips are flushed before any
        // popup, so they sit beneath it.
        GUI.enabled = true; HoverText.Covered = false; HoverText.DrawPending(w, h);
        // Only the first pending popup in this order is drawn. Some popups flush tooltips again
        // afterward, so their own tooltips appear above them.
        if (_mayhemAsk != null) { DrawMayhemAsk(w, h); return; }
        if (_noobClassPicker && _profile.NoobMode) { DrawNoobClassPicker(w, h); return; }
        if (_noobUpgradeAsk && _profile.NoobMode) { DrawNoobUpgradeAsk(w, h); return; }
        if (TessSaysShown) { DrawTessSays(w, h); return; }
        if (NameRejectedDue) { DrawNameRejected(w, h); return; }
        if (WelcomeDue) { DrawWelcome(w, h); return; }
        if (_battlePopup) { DrawBattlePopup(w, h); HoverText.DrawPending(w, h); return; }
        if (RewardsShown) { DrawRewards(w, h); return; }
        if (StreamerPopupOpen) { DrawStreamerPopups(w, h); HoverText.DrawPending(w, h); return; }
        if (_feedbackPopup) { DrawFeedbackPopup(w, h); return; }
        if (_devicesPopup) { DrawDevicesPopup(w, h); HoverText.DrawPending(w, h); return; }
        if (_replaysPopup) { DrawReplaysPopup(w, h); HoverText.DrawPending(w, h); }
    }

    /// <summary>
    /// The rejected-name notice is due for an unregistered player outside developer mode.
    /// </summary>
    private bool NameRejectedDue => _profile.NameRejected && !GameServer.Registered(_profile) && !GameSettings.DevMode;
}
