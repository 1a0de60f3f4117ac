/*
 * Draws the meta screens' top navigation bar, its gear dropdown and the garage screen with Unity's
 * immediate-mode GUI, so every method re-lays out, paints and hit-tests from scratch on each GUI
 * event. DrawNav works from right to left for the right-hand block: the gear button, then the
 * currency chips, each placed by BalanceChip left of the previous one. It then lays the page tabs
 * out from the left, scaled to fit the space that is left. The dropdown's row geometry comes from
 * NavMenuItems, which both HandleNavMenu (clicks) and DrawNavMenu (painting) enumerate, with
 * _navMenu as the shared open flag. DrawGarage sends input to any open garage window before the
 * panels and draws those windows last so they sit on top.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TankTyrant.Meta;
using TankTyrant.Sim.Stats;
using TankTyrant.Localization;
using TankTyrant.Presentation.Updates;

namespace TankTyrant.Presentation.Game
{
    /// <summary>The meta screens: the top nav bar, the gear menu and the garage.</summary>
    public sealed partial class MetaScreens
    {
        /// <summary>
        /// w is the screen width and active is the page key of the current screen, compared with
        /// each tab's page key to pick the highlighted tab.
        /// </summary>
        public void DrawNav(float w, string active)
        {
            // Bar background, then a one-pixel hairline along its bottom edge.
            NeonGui.Fill(new Rect(0, 0, w, NavHeight), new Color32(24, 22, 32, 238));
            NeonGui.Fill(new Rect(0, NavHeight - 1, w, 1), new Color(1, 1, 1, 0.08f));
            // The gear is the OPEN meta hub — settings, devices, help, discord, quit; leaderboard and clan
            // have moved to the main nav bar.
            HandleNavMenu(w);
            // HandleNavMenu has already taken any dropdown click above, and it ignores clicks on
            // the gear itself, so this button alone toggles the menu from the gear.
            var gearR = GearRect(w);
            UiMarks.Mark("nav.gear", gearR);
            // The button has an empty label and the gear icon is painted over it below; lit keeps
            // the plate highlighted while the dropdown is open.
            if (UiKit.Button(gearR, "", UiKit.Kind.Plate, lit: _navMenu))
                _navMenu = !_navMenu;
            var gear = Resources.Load<Texture2D>("UI/Kit/icon_gear");
            // Textures are only painted on Repaint; other event types skip the icon entirely.
            if (gear != null && Event.current.type == EventType.Repaint)
            {
                var iconR = new Rect(gearR.center.x - 13, gearR.center.y - 15, 26, 26);
                bool spin = UpdateNotifier.UpdateAvailable;
                var prev = GUI.matrix;
                // While an update is available the icon turns 60 degrees per second of unscaled
                // time, so it keeps turning when game time is paused; at 7.5 s the angle is 450 %
                // 360 = 90.
                if (spin) GUIUtility.RotateAroundPivot(Time.unscaledTime * 60f % 360f, NeonGui.Pivot(iconR.center));
                GUI.DrawTexture(iconR, gear, ScaleMode.ScaleToFit, true);
                // Restoring the saved matrix keeps the rotation from applying to everything drawn
                // after the icon in this event.
                GUI.matrix = prev;
            }
            if (UpdateNotifier.UpdateAvailable)
            {
                // A 17px red badge overlapping the gear's top-right corner, with a "!" on top and
                // an update hover hint for the whole gear.
                var dot = new Rect(gearR.xMax - 15, gearR.y - 3, 17, 17);
                if (Event.current.type == EventType.Repaint)
                {
                    var prev = GUI.color;
                    GUI.color = new Color(1f, 0.32f, 0.25f);
                    GUI.DrawTexture(dot, SpriteFactory.Circle.texture, ScaleMode.StretchToFill, true);
                    GUI.color = prev;
                }
                UiKit.Text(dot, "!", 13, TextAnchor.MiddleCenter, Color.white, 0, UiKit.Heading);
                HoverText.Request(gearR, T("menu.update_ready"));
            }

            // right is the running right edge of the chip block; each BalanceChip call draws left
            // of it and returns the edge for the next chip, 8px further left.
            float right = gearR.x - 8;
            // Tokens chip leads the right block; Tyrium next to it; Credits OUTERMOST.
            int tokTotal = Enumerable.Range(1, 8).Sum(l => _profile.Tokens[l]);
            string tokTip = string.Join("\n", Enumerable.Range(1, 8).Where(l => _profile.Tokens[l] > 0)
                .Select(l => $"<color={StatFormat.LevelColor(l)}>{T(ItemLevels.NameKeys[l])}</color>: {_profile.Tokens[l]}"));
            // In noob mode the tokens chip is skipped, so right stays at the gear and Tyrium takes
            // its place.
            if (!_profile.NoobMode)
            right = BalanceChip(right, T("shop.tokens_chip"), tokTotal.ToString(),
                new Color32(0xA0, 0xD0, 0xFA, 0xFF),
                (tokTip.Length > 0 ? tokTip + "\n\n" : "") + T("shop.tokens_tip"),
                () => TokensPopupOpen = true, "tokens");
            // While the "open" onboarding step is locked, the Tyrium chip shows the lock text and
            // gets a null click action, which also turns off its hover pill.
            bool openLocked = Onboarding.IsLocked(_profile, "open");
            // Noob mode shows the unit count divided by 10000 through KidAmount; otherwise the
            // formatted amount gets a prefix glyph, which BalanceChip strips again before
            // measuring.
            right = BalanceChip(right, "Tyrium", _profile.NoobMode ? KidAmount.TyriumAmount((decimal)Tyrium.Units(_profile) / 10000, false) : "\uE001 " + Tyrium.Format(Tyrium.Units(_profile)),
                new Color32(0xD2, 0xBF, 0xFF, 0xFF), openLocked ? OnboardingUi.LockedText(_profile, "open") : T("shop.tyrium_open"),
                openLocked ? null : (Action)(() => TyriumPopupOpen = true), "tyrium");
            // Credits is placed last, so it sits furthest from the gear; it has no hover text and
            // no click action.
            right = BalanceChip(right, "Credits", KidAmount.Cr(_profile.Credits), UiKit.Gold, null, iconName: "credits");

            // Tabs with 18px labels, shrunk to 15 when they don't fit; a hairline sets each group apart.
            string[] pages = _profile.NoobMode
                ? NoobPages.Concat(Onboarding.NoobMedalsOpen(_profile) ? new[] { "medals" } : new string[0])
                    .Concat(Onboarding.NoobBoardOpen(_profile) ? new[] { "ranks", "leaderboard" } : new string[0]).ToArray()
                : Pages;
            // Tab widths are measured at 18px with 28px padding. slotW adds one GroupGap for each
            // page that starts a group.
            var tabStyle = UiKit.TextStyle(18);
            var widths = pages.Select(p => tabStyle.CalcSize(new GUIContent(T("nav." + p).ToUpperInvariant())).x + 28).ToArray();
            float slotW = widths.Sum() + pages.Count(g => GroupStarts.Contains(g)) * GroupGap;
            // navLeft is the room between the 16px left margin and a 12px gap before the chips.
            float navLeft = right - 12 - 16, need = slotW;
            // k scales tab widths and group gaps together when they do not fit. If need is 900 and
            // navLeft is 720, k is 0.8, so each tab gets 80% of its width, and because k < 0.9 its
            // labels drop to 15px.
            float k = need > navLeft ? navLeft / need : 1f;
            float x = 16;
            for (int i = 0; i < pages.Length; i++)
            {
                // A page that starts a group gets a hairline centred in the scaled gap before it,
                // even when it is the first tab.
                if (GroupStarts.Contains(pages[i]))
                {
                    float g = GroupGap * k;                         // scaled (hairline)
                    // The hairline is 21.6px tall and centred vertically in the bar.
                    NeonGui.Fill(new Rect(x + g / 2f - 1, NavHeight / 2 - 10.8f, 1, 21.6f), new Color(1, 1, 1, 0.14f));
                    x += g;
                }
                var r = new Rect(x, 0, widths[i] * k, NavHeight);
                bool sel = pages[i] == active;
                bool hover = UiNav.Hover(r);
                // A page is locked when its onboarding step is locked and noob mode does not open
                // that page early; pages without a step are never locked.
                var step = Onboarding.StepOfPage(pages[i]);
                bool locked = step != null && Onboarding.IsLocked(_profile, step) && !Onboarding.NoobPageOpen(_profile, pages[i]);
                // Coming-soon tabs (locked clans or any locked page) are dimmed, show a reason on
                // hover and get no button.
                bool comingSoon = (ClansLocked && pages[i] == "clan") || locked;
                bool medalsNew = pages[i] == "medals" && !comingSoon && MedalsUnseen(); // freebie tabs pulse GOLD until visited
                // Opening the medals tab while medals are unseen marks them seen, which ends the
                // gold pulse.
                if (medalsNew && sel) SeeMedals();
                var col = comingSoon ? new Color(1, 1, 1, 0.32f)
                    : sel ? Color.white : hover ? Color.white : new Color32(212, 208, 226, 255);
                // The lerp factor swings from 0 to 1 and back about every 1.57 s (4 rad/s),
                // pulsing the label towards gold.
                var tabCol = medalsNew && !sel ? Color.Lerp(col, UiKit.Gold, 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 4f)) : col;
                var pill = new Rect(r.x + 3, r.y + 20, r.width - 6, 31);
                if (sel) UiKit.Draw(pill, "pill_on");
                else if (hover && !comingSoon) UiKit.Draw(pill, "pill_hover");
                // GUI.enabled is forced on so the label colour stays as chosen; when the GUI was
                // disabled, the dimming is applied by hand at 60% alpha instead, and the old state
                // is restored after.
                bool prevEnabled = GUI.enabled; GUI.enabled = true;
                var tabR = new Rect(r.x, pill.y - 2.25f, r.width, pill.height - 1); // drawn label slightly above centre
                // The active tab gets a drop-shadowed label.
                string tabText = T("nav." + pages[i]).ToUpperInvariant();
                // The selected tab gets the drop-shadowed label. Every label uses 15px whenever
                // the tabs were squeezed below 90% of their natural width.
                if (sel) OpenTabLabel(tabR, tabText, k < .9f ? 15 : 18);
                else UiKit.Text(tabR, tabText, k < .9f ? 15 : 18, TextAnchor.MiddleCenter, prevEnabled ? tabCol : tabCol * new Color(1, 1, 1, 0.6f));
                GUI.enabled = prevEnabled;
                UiMarks.Mark("nav." + pages[i], r);
                // Both branches advance x by the scaled tab width, so locked tabs still take their
                // slot.
                if (comingSoon)
                {
                    HoverText.Request(r, locked ? OnboardingUi.LockedText(_profile, step) : T("menu.coming_later"));
                    x += r.width;
                }
                else
                {
                    // New-content dots are drawn for tabs tied to an onboarding step, except the
                    // leaderboard tab.
                    if (step != null && pages[i] != "leaderboard") OnboardingUi.NewDotAfter(new Rect(r.x, r.y + 12, r.width, r.height - 16), T("nav." + pages[i]).ToUpperInvariant(), k < .9f ? 15 : 18, _profile, step);
                    // Clicking the tab that is already active does nothing, so Navigate only fires
                    // on a change of page.
                    if (NavGui.Button(r, GUIContent.none, GUIStyle.none) && !sel)
                    {
                        GameAudio.Play("klik", 0.5f);
                        Navigate?.Invoke(pages[i]);
                    }
                    x += r.width;
                }
            }

            // Online / in-game / queue counts (quiet while offline)
            GameServer.RefreshOnlineCount();
            // A maintenance notice takes the top line; otherwise the player counts appear only
            // while OnlineCount is not negative, and they stay left of the chip block.
            if (!MaintenanceNotice.DrawTopLine(w, 1f, 16, right - 10)
                && GameServer.OnlineCount >= 0)
                DrawOnlineStats(new Rect(w / 2 - 260, 2, 520, 15), right - 10);
        }

        /// <summary>
        /// Paints only on Repaint. The two styles are cached and rebuilt only when the font size
        /// changes between 18 and 15.
        /// </summary>
        static void OpenTabLabel(Rect r, string text, int size)
        {
            if (Event.current.type != EventType.Repaint) return;
            if (_openTabStyle == null || _openTabStyle.fontSize != size)
            {
                // richText is off, so the label text is drawn literally.
                _openTabStyle = new GUIStyle(UiKit.TextStyle(size))
                {
                    richText = false
                };
                _openTabStyle.normal.textColor = Color.white;
                _openTabShadow = new GUIStyle(_openTabStyle);
                // The shadow copies the label style in the outline colour at 75% alpha.
                _openTabShadow.normal.textColor = new Color(UiKit.Outline.r, UiKit.Outline.g, UiKit.Outline.b, 0.75f);
            }
            var prevC = GUI.color; var prevCC = GUI.contentColor;
            // GUI.color and contentColor are forced to white so an outer tint does not change the
            // style colours; both are restored after drawing.
            GUI.contentColor = GUI.color = Color.white;
            // The shadow is drawn 1.5px lower first, then the white label over it.
            TextFit.Label(new Rect(r.x, r.y + 1.5f, r.width, r.height), text, _openTabShadow);
            TextFit.Label(r, text, _openTabStyle);
            GUI.color = prevC; GUI.contentColor = prevCC;
        }

        /// <summary>members / ingame / queue counts on the top line.</summary>
        static void DrawOnlineStats(Rect line, float maxX)
        {
            // A negative count shows as a dash; others get digit grouping through N0.
            string N(int n) => n < 0 ? "–" : n.ToString("N0");
            string txt = "<color=#FFFFFF>" + N(GameServer.OnlineCount) + "</color> " + GameText.Get("nav.stat_online")
                       + "   ·   <color=#FFFFFF>" + N(GameServer.InGameCount) + "</color> " + GameText.Get("nav.stat_ingame")
                       + "   ·   <color=#FFFFFF>" + N(GameServer.QueueCount) + "</color> " + GameText.Get("nav.stat_queue");
            // Centred on the screen, but nudged to the left whenever it would run into the
            // chips on the right.
            var style = UiKit.TextStyle(size: 11, anchor: TextAnchor.MiddleCenter, font: UiKit.Body);
            // Rich text must be on for the white colour tags around each number.
            style.richText = true;
            float w = style.CalcSize(new GUIContent(txt)).x;
            // The box is the text width plus 40, starting 24px left of the centred text, which
            // leaves room for the status dot.
            var box = new Rect(line.center.x - w / 2 - 24, line.y, w + 40, line.height);
            if (box.xMax > maxX)
            {
                // The shift is just enough to clear maxX but never moves the box left of x = 8.
                // With box.xMax 900, maxX 850 and box.x 300, the shift is min(50, 292) = 50.
                float shift = Mathf.Min(box.xMax - maxX, box.x - 8);
                // line moves with box so the centred text stays beside the dot.
                box.x -= shift; line.x -= shift;
            }
            // A 6px dot with a 12px halo at 35% alpha behind it, painted only on Repaint.
            var dot = new Rect(box.x + 10, box.center.y - 3, 6, 6);
            if (Event.current.type == EventType.Repaint)
            {
                var prev = GUI.color;
                var a = (Texture)SpriteFactory.Circle.texture;
                GUI.color = new Color(Palette.Online.r, Palette.Online.g, Palette.Online.b, 0.35f);
                GUI.DrawTexture(new Rect(dot.x - 3, dot.y - 3, dot.width + 6, dot.height + 6), a, ScaleMode.StretchToFill, true);
                GUI.color = Palette.Online;
                GUI.DrawTexture(dot, a, ScaleMode.StretchToFill, true);
                GUI.color = prev;
            }
            style.normal.textColor = UiKit.Muted;
            TextFit.Label(new Rect(line.x + 8, line.y - 1, line.width, line.height), txt, style);
            if (UiNav.Hover(box))
            {
                // The friends hook may be unset; a null or empty list gives the "none online"
                // text. Otherwise up to 12 names are listed plus a remainder, so 15 names show 12
                // and "+3".
                var names = OnlineFriendNames?.Invoke();
                HoverText.Request(box, names == null || names.Count == 0
                    ? GameText.Get("nav.friends_none_online")
                    : GameText.Get("nav.friends_online", names.Count) + "\n"
                      + string.Join("\n", names.Take(12).Select(n => "<color=#7CFF8A>•</color> " + n))
                      + (names.Count > 12 ? "\n+" + (names.Count - 12) : ""));
            }
        }

        /// <summary>The gear button — the open meta hub.</summary>
        static Rect GearRect(float w)
            => new Rect(w - 12 - 44, 10, 44, NavHeight - 20);

        /// <summary>The gear dropdown rows (hit-testable pure data from the current language).</summary>
        IEnumerable<(string key, string page, Rect row)> NavMenuItems(float w)
        {
            // Android and iPhone builds get no quit row.
            bool desktop = Application.platform != RuntimePlatform.Android
                        && Application.platform != RuntimePlatform.IPhonePlayer; // mobile has no quit
            // Each entry carries a group number; a change of group between neighbouring rows adds
            // extra spacing.
            var items = new List<(string, string, int)>(); // (key, page, group) — gaps between groups
            if (UpdateNotifier.UpdateAvailable)
                items.Add(("menu.update", "updates", 0));
            // The streamer row appears only when the hook exists and returns true.
            if (ShowJoinStreamer?.Invoke() == true)
                items.Add(("streamer.join_button", "join_streamer", 0));  // right under updates
            items.Add(("replay.code", "replay_code", 0));
            items.Add(("menu.settings", "settings", 1));
            items.Add(("settings.devices", "devices", 1));
            items.Add(("menu.help", "what", 1));
            items.Add(("menu.feedback", "feedback", 1));
            items.Add(("menu.discord", "discord", 2));
            items.Add(("menu.website", "website", 2));
            items.Add(("menu.main_menu", "main", 3));
            if (desktop) items.Add(("menu.quit", "quit", 3));

            var measure = UiKit.TextStyle(18, TextAnchor.MiddleLeft);
            // Rows are as wide as the widest uppercased label plus 40, at least 220 and at most w
            // - 24. A widest label of 150 gives max(220, 190) = 220.
            float itemW = Mathf.Min(w - 24, Mathf.Max(220, items.Max(it => measure.CalcSize(new GUIContent(T(it.Item1).ToUpperInvariant())).x) + 40));
            // The menu is right-aligned with the gear's 12px margin and starts 6px below the bar.
            float x = w - 12 - itemW, y = NavHeight + 6;
            for (int i = 0; i < items.Count; i++)
            {
                // Rows are 40px tall on a 44px pitch, with 12 more pixels at each group change.
                // The iterator recomputes everything on each enumeration, so callers see the
                // current language and update state.
                if (i > 0 && items[i].Item3 != items[i - 1].Item3) y += 12; // bigger gap between groups
                yield return (items[i].Item1, items[i].Item2, new Rect(x + 6, y, itemW - 12, 40));
                y += 44;
            }
        }
        Rect NavMenuBox(float w)
        {
            // rows is never empty because several entries are added unconditionally, so the
            // last-row access is safe.
            var rows = NavMenuItems(w).ToList();
            var last = rows[rows.Count - 1].row;
            // The box spans from the bar's bottom edge to 6px past the last row, with 6px padding
            // on each side.
            return new Rect(last.x - 6, NavHeight, last.width + 12, last.yMax - NavHeight + 6);
        }
        void HandleNavMenu(float w)
        {
            var e = Event.current;
            // Acts only on a mouse press while the menu is open and not on the gear, which is left
            // to toggle the menu itself.
            if (!_navMenu || e.type != EventType.MouseDown || GearRect(w).Contains(e.mousePosition)) return; // the gear toggles itself
            foreach (var (key, page, row) in NavMenuItems(w))
            {
                if (!row.Contains(e.mousePosition)) continue;
                // Such a row keeps the menu open and leaves the event unused.
                if (page == null || (page == "updates" && !UpdateNotifier.UpdateAvailable)) return; // greyed rows do nothing
                _navMenu = false;
                GameAudio.Play("klik", 0.5f);
                // Using the event stops controls drawn later in this event from reacting to the
                // same click.
                e.Use();
                Navigate?.Invoke(page);
                return;
            }
            // A press anywhere else closes the menu. It is swallowed only inside the box, so a
            // click outside still reaches whatever is underneath.
            _navMenu = false;
            if (NavMenuBox(w).Contains(e.mousePosition)) e.Use(); // swallow clicks on the box itself
        }

        public void DrawNavMenu(float w)
        {
            // Painting happens only on Repaint and only while open; clicks are taken by
            // HandleNavMenu.
            if (!_navMenu || Event.current.type != EventType.Repaint) return;
            using var layer = UiNav.Layer(); // top-most, over the panel behind
            var box = NavMenuBox(w);
            NeonGui.Fill(box, new Color32(24, 22, 32, 248));
            NeonGui.Frame(box, new Color(1, 1, 1, 0.12f), 1);
            foreach (var (key, page, row) in NavMenuItems(w))
            {
                // Same greyed-row rule as HandleNavMenu, so a row that is not clickable is also
                // drawn muted and without hover.
                bool ok = !(page == null || (page == "updates" && !UpdateNotifier.UpdateAvailable));
                if (ok && UiNav.Hover(row)) NeonGui.Fill(row, new Color(1, 1, 1, 0.08f));
                string rowLabel = T(key).ToUpperInvariant() + (page == null ? "  <size=12>" + T("menu.coming_later") + "</size>" : "");
                UiKit.Text(new Rect(row.x + 12, row.y, row.width - 16, row.height), rowLabel, 18, TextAnchor.MiddleLeft,
                    !ok ? UiKit.Muted : page == "quit" ? new Color(1f, 0.45f, 0.4f) : Color.white);
                // Enumeration stops once a row has navigated, because the menu is now closed.
                if (ok && UiNav.Item(row, key, UiNav.Kind.Button)) { _navMenu = false; Navigate?.Invoke(page); break; }
            }
        }
        /// <summary>
        /// Lets other screens read or set the dropdown's open flag.
        /// </summary>
        public bool NavMenuOpen { get => _navMenu; set => _navMenu = value; }

        /// <summary>
        /// Draws one balance chip whose right edge is right and returns its left edge minus 8.
        /// Icons are loaded once on first use and kept in fields.
        /// </summary>
        float BalanceChip(float right, string label, string value, Color color, string hover, Action onClick = null, string iconName = null)
        {
            // Prefix glyphs are removed so the value is measured and shown without them.
            value = value.Replace("\uE000", "").Replace("\uE001", "").Trim();
            // Value icons (kids-visual: CR before a credits amount, a tyrium star before tyrium).
            Texture2D icon = iconName switch
            {
                "credits" => _iconCredits ??= Resources.Load<Texture2D>("UI/Currency/icon_credits_64"),
                "tyrium" => _iconTyrium ??= Resources.Load<Texture2D>("UI/Currency/icon_tyrium_64"),
                "tokens" => _iconTokens ??= Resources.Load<Texture2D>("UI/Currency/icon_tokens_64"),
                _ => null,
            };
            // Sizing: reserved first, value widens from there when bigger.
            float valW0 = UiKit.TextStyle(19).CalcSize(new GUIContent(value)).x;
            float lblW0 = UiKit.TextStyle(11).CalcSize(new GUIContent(label.ToUpperInvariant())).x;
            bool showPlus = false;
            // The width fits the larger of value and label, at least 34, plus 6%, plus icon room
            // and padding. A 60px value with a 40px label gives ceil(63.6) = 64 + 44 + 12 = 120.
            float w = Mathf.Ceil(Mathf.Max(Mathf.Max(valW0, lblW0), 34f) * 1.06f) + (icon != null ? 44 : 18) + (showPlus ? 36 : 12);
            var r = new Rect(right - w, 8, w, NavHeight - 16);
            // Only clickable chips show the hover pill.
            bool hovered = UiNav.Hover(r) && onClick != null;
            UiKit.Draw(r, hovered ? "pill_hover" : "pill");
            float textX = r.x + 14;
            if (icon != null)
            {
                var span = new Rect(r.x + 7, r.center.y - 16, 32, 32);
                if (Event.current.type == EventType.Repaint)
                    GUI.DrawTexture(span, icon, ScaleMode.ScaleToFit, true);
                // A glint crosses each currency icon now and then; the credits coin flings sparks.
                if (iconName == "tyrium") BadgeFx.CurrencyTwinkle(span, 2.2f, 0.62f, 1f, 0.3f,
                    new Color(0.85f, 0.7f, 1f));
                else if (iconName == "credits") BadgeFx.CurrencyTwinkle(span, 4.6f, 0.54f, 0.9f, 1.7f,
                    new Color(1f, 0.85f, 0.4f), spots: BadgeFx.CoinSparks);
                else if (iconName == "tokens") BadgeFx.CurrencyTwinkle(span, 5.3f, 0.48f, 0.8f, 3.4f,
                    new Color(0.6f, 0.85f, 1f));
                // With an icon the text starts right of it instead of 14px in.
                textX = r.x + 44;
            }
            UiKit.Text(new Rect(textX, r.y + 4, r.width, 13), label.ToUpperInvariant(), 11, TextAnchor.MiddleLeft, UiKit.Soft, 0, UiKit.Body);
            UiKit.Text(new Rect(textX, r.y + 15, r.width, 24), value, 19, TextAnchor.MiddleLeft, color, 0, UiKit.Body);
            if (showPlus)
            {
                var btn = new Rect(r.xMax - 26, r.center.y - 10, 20, 20);
                if (Event.current.type == EventType.Repaint)
                {
                    var prev = GUI.color;
                    GUI.color = UiKit.Outline;
                    GUI.DrawTexture(new Rect(btn.x - 1.5f, btn.y - 1.5f, btn.width + 3, btn.height + 3), SpriteFactory.Circle.texture, ScaleMode.StretchToFill, true);
                    GUI.color = hovered ? Color.Lerp(color, Color.white, 0.3f) : color;
                    GUI.DrawTexture(btn, SpriteFactory.Circle.texture, ScaleMode.StretchToFill, true);
                    GUI.color = prev;
                }
                UiKit.Text(new Rect(btn.x, btn.y - 1, btn.width, btn.height), "+", 17, TextAnchor.MiddleCenter, UiKit.Outline, 0, UiKit.Heading);
            }
            // Chips with no hover text get no tooltip request.
            if (!string.IsNullOrEmpty(hover)) HoverText.Request(r, hover);
            if (onClick != null && NavGui.Button(r, GUIContent.none, GUIStyle.none)) onClick();
            // Return value becomes the right edge for the next chip.
            return r.x - 8;
        }

        /// <summary>
        /// The gear, tree and classes tabs are driven by two flags; gear is shown when neither flag
        /// is set.
        /// </summary>
        public void DrawGarage(float w, float h)
        {
            UiMenuArt.Backdrop(w, h, 0.5f, false);
            Header(w, "garage");
            var tank = _profile.Current;
            var calc = LoadoutCalculator.Compute(_profile, tank, (StatBlock)null);

            if (NeonGui.Choice(new Rect(20, 72, 200, 34), T("garage.tab_gear"), !_treeTab && !_classesTab))
            {
                _treeTab = false;
                _classesTab = false;
            }
            var treeR = new Rect(228, 72, 200, 34);
            bool treeLocked = Onboarding.IsLocked(_profile, "class");
            // While the class step is locked the tree flag is cleared every frame, so an earlier
            // selection cannot keep the tree open.
            if (treeLocked) _treeTab = false;
            bool prevEnabled = GUI.enabled;
            // Only the tree tab is disabled; the saved enabled state is restored straight after.
            GUI.enabled = prevEnabled && !treeLocked;
            if (NeonGui.Choice(treeR, T("garage.tab_tree"), _treeTab))
            {
                _treeTab = true;
                _classesTab = false;
            }
            GUI.enabled = prevEnabled;
            if (NeonGui.Choice(new Rect(436, 72, 200, 34), T("garage.tab_classes"), _classesTab))
            {
                _classesTab = true;
                _treeTab = false;
            }
            if (treeLocked) HoverText.Request(treeR, OnboardingUi.LockedText(_profile, "class"));
            else OnboardingUi.NewDot(treeR, _profile, "class");
            // Each event spent on the tree tab reports the class visit and the open-tree action to
            // onboarding.
            if (_treeTab)
            {
                OnboardingUi.Visit(_profile, "class");
                OnboardingUi.Report(_profile, "open_tree");
            }
            UiMarks.Mark("garage.tabs", new Rect(16, 68, 624, 42));

            // An open garage window takes the input first; the panels below get none of it.
            bool modal = _confirmUpgrade.HasValue || _confirmSell != 0 || _kitPick != 0 || _upgradePick != 0
                || _specialtyChoice != 0 || _destroyKit.HasValue || _slotAsk != null || _toGamer;
            // On input events an open window runs first and then uses up mouse, key and scroll
            // events, so the panels drawn below never see them.
            if (modal && Event.current.type != EventType.Repaint && Event.current.type != EventType.Layout)
            {
                DrawGarageWindows(w, h);
                if (Event.current.isMouse || Event.current.isKey || Event.current.type == EventType.ScrollWheel)
                    Event.current.Use();
            }

            // Panels are drawn disabled under a window, which dims them.
            GUI.enabled = !modal;
            DrawTanks(new Rect(20, 116, 290, h - 132));
            var panel = new Rect(324, 116, w - 344, h - 132);
            if (_classesTab || _treeTab)
            {
                if (_classesTab) DrawClasses(panel);
                else
                {
                    DrawTree(panel, tank);
                    UiMarks.Mark("garage.tree", panel);
                }
                GUI.enabled = true;
                // Under a window the windows were already handled above for input events, so here
                // they are drawn only on Repaint.
                if (!modal || Event.current.type == EventType.Repaint) DrawGarageWindows(w, h);
                return;
            }

            // Easy mode fills the whole panel with simple slots; otherwise a 520px slot column
            // sits beside the inventory.
            if (_profile.EasyMode)
            {
                DrawEasySlots(panel, tank, calc);
                UiMarks.Mark("garage.slots", panel);
            }
            else
            {
                var slots = new Rect(324, 116, 520, h - 132);
                DrawSlots(slots, tank, calc);
                UiMarks.Mark("garage.slots", slots);
                DrawInventory(new Rect(858, 116, w - 878, h - 132), tank);
            }
            GUI.enabled = true;
            // Pending item and hover tooltips are skipped while a window is open.
            if (!modal)
            {
                ItemTooltip.DrawPending(w, h);
                HoverText.DrawPending(w, h);
            }
            if (!modal || Event.current.type == EventType.Repaint) DrawGarageWindows(w, h);
        }

        /// <summary>
        /// Windows are drawn in this fixed order, so on Repaint later ones paint over earlier ones.
        /// </summary>
        void DrawGarageWindows(float w, float h)
        {
            DrawDestroyKit(w, h);
            DrawSpecialtyChoice(w, h);
            DrawKitPicker(w, h);
            DrawUpgradeChoice(w, h);
            DrawUpgradeWarning(w, h);
            DrawSellConfirm(w, h);
            DrawSlotAsk(w, h);
            DrawToGamer(w, h);
        }
    }
}
