/*
 * Draws the medals screen and the planner screen with immediate-mode GUI calls that run again
 * every frame. DrawMedals draws a banner of five worn-medal slots, then a scrolling grid of
 * non-hidden medals followed by the hidden ones already earned. Each grid card is drawn by
 * MedalCard, which also passes the hovered medal back through a ref argument, and once the scroll
 * view closes a hidden or tier tooltip is drawn for that medal. The column count and card width
 * are stored in fields that Rows and MedalCell read, so those helpers must run after DrawMedals
 * sets them in the same frame. Static helpers turn a medal id and tier into badge art, tip text,
 * bonus text and colours, while DrawPlanner copies the current tank into the dream build once and
 * then lays out its panels.
 */
using System;
using System.Linq;
using TankTyrant.Localization;
using TankTyrant.Meta;
using TankTyrant.Sim;
using TankTyrant.Sim.Tanks;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class MetaScreens
    {
        public void DrawMedals(float w, float h)
        {
            UiMenuArt.Backdrop(w, h);
            Header(w, "medals");

            // Keeps the last medal found under the pointer across the banner and the grid; the
            // tooltip is drawn only after everything else so it sits on top.
            TankTyrant.Meta.MedalDefinition hovered = null;

            // The tooltip rises from the Shots point when there is one, else the mouse.
            Vector2? mouseOpt = HoverText.ShotsScreenPoint;
            // The shot point is in screen space, so it is converted to GUI space to match
            // Event.current.mousePosition.
            Vector2 mouse = mouseOpt.HasValue
                ? GUIUtility.ScreenToGUIPoint(mouseOpt.Value)
                : Event.current.mousePosition;
            Vector2 anchorPoint = mouse;
            Rect anchorRect = new Rect(16, 68, w - 32, 66);
            UiKit.Draw(anchorRect, "panel");
            // Five worn-medal slots on the right of the banner.
            float wornX = anchorRect.xMax - 22 - 5 * 56 + 10;
            var subtitle = new GUIStyle(NeonGui.Small)
                { wordWrap = true, fontSize = 15, alignment = TextAnchor.MiddleLeft };
            subtitle.normal.textColor = UiKit.Soft;
            TextFit.Label(new Rect(anchorRect.x + 22, anchorRect.y + 4, wornX - 150 - anchorRect.x - 22,
                    anchorRect.height - 12),
                T("medals.title"), subtitle);
            UiKit.Text(new Rect(wornX - 140, anchorRect.y, 128, anchorRect.height - 6),
                T("medals.active").ToUpperInvariant(), 18, TextAnchor.MiddleRight,
                UiKit.Gold);
            // Only the first five worn ids get drawn, and slots past the list's end show the
            // dashed "+" placeholder; an id that Medals.Get cannot resolve also falls to the
            // placeholder.
            var ids = _profile.ActiveMedals.ToList();
            Rect wornAnchor = default;
            MedalDefinition wornMedal = null;
            for (int i = 0; i < 5; i++)
            {
                Rect c = new Rect(wornX + i * 56,
                    anchorRect.center.y - 23 - 3, 46, 46);
                MedalDefinition m = i < ids.Count ? Medals.Get(ids[i]) : null;
                if (m != null)
                {
                    int mt = Medals.Tier(_profile, m);
                    MedalBadge(c, m.Id, mt);
                    // A slot counts as hovered by the mouse or by the shot lookup under the key
                    // "#worn-" + id; wornMedal and wornAnchor record it so the tooltip can be kept
                    // below this slot.
                    if (UiNav.Hover(c)
                        || (HoverText.ShotsFind != null
                            && HoverText.ShotsAt(c, "#worn-" + m.Id)))
                    { hovered = wornMedal = m; wornAnchor = c; }
                }
                else
                {
                    NeonGui.Fill(new Rect(c.x + 2, c.y + 2,
                        c.width - 4, c.height - 4),
                        new Color(0, 0, 0, 0.3f));
                    UiKit.DashedFrame(c,
                        new Color(1, 1, 1, 0.3f), 1.5f, 5, 4);
                    UiKit.Text(c, "+", 22, TextAnchor.MiddleCenter,
                        new Color(1, 1, 1, 0.35f));
                }
            }

            // allMedals holds the visible medals, hiddenCount gives the total for the "n/m" title,
            // and secrets holds only the hidden medals with a tier above zero.
            var allMedals = Medals.All.Where(m => !m.Hidden).ToList();
            int hiddenCount = Medals.All.Count(m => m.Hidden);
            var secrets = Medals.All.Where(IsHiddenUnlocked).ToList();

            // The grid takes as many columns as the width allows.
            Rect area = new Rect(0, anchorRect.yMax + 10, w, h - anchorRect.yMax - 14);
            // Each column needs 218 px (204 card plus a 14 gap), with 56 px of margin and no gap
            // after the last card; at w = 1280, (1280 - 42) / 218 = 5.68, giving 5 columns. At
            // least one column is kept for very narrow widths.
            _medalColumns = Mathf.Max(1,
                Mathf.FloorToInt((w - 56 + 14) / 218f));
            // The width left after margins and gaps is shared out: at w = 1280 with 5 columns,
            // (1280 - 56 - 56) / 5 = 233.6 px per card.
            _medalCardW = (w - 56 - 14 * (_medalColumns - 1)) / _medalColumns;
            // Named medals, the hidden title, then the unlocked hidden ones.
            float contentH = Rows(allMedals.Count) * 296
                             + 52                                        // the hidden marker
                             + Mathf.Max(1, Rows(secrets.Count)) * 296;
            // Registers a rect under "medals.list" that is no taller than one card (282 px).
            UiMarks.Mark("medals.list",
                new Rect(16, area.y, w - 52, Mathf.Min(area.height, 282)));
            // The content height always reserves one row for hidden medals, so the "none yet" line
            // fits; 12 visible medals in 5 columns give 3 × 296 + 52 + 296 = 1236.
            _medalScroll = UiKit.BeginScroll(area, _medalScroll,
                new Rect(0, 0, w - 20, contentH),
                false, false, null, null);

            // Visible cards start at y = 0 in scroll-content coordinates.
            for (int i = 0; i < allMedals.Count; i++)
                MedalCard(MedalCell(i, 0), allMedals[i], ref hovered);

            // Hidden medals follow under their own title.
            float badgeTop = Rows(allMedals.Count) * 296 + 4;
            // The hidden title sits 4 px under the last visible row (892 with 3 rows), and the
            // hidden cards start 52 px lower, at 944.
            UiKit.Text(new Rect(20, badgeTop, w - 60, 36),
                T("medals.hidden_title") + "  ·  " + secrets.Count + "/" + hiddenCount,
                22, TextAnchor.MiddleLeft, UiKit.Gold, edge: 1.5f);
            badgeTop += 52;
            // With no earned hidden medals, the reserved row shows a short message instead of
            // cards.
            if (secrets.Count == 0)
                TextFit.Label(new Rect(24, badgeTop, w - 60, 40),
                    "<color=#A8AEC2>" + T("medals.hidden_none") + "</color>",
                    NeonGui.Small);
            for (int i = 0; i < secrets.Count; i++)
                MedalCard(MedalCell(i, badgeTop), secrets[i], ref hovered);
            // Closes the view opened by BeginScroll; the tooltips below are drawn outside it, so
            // the list area does not clip them.
            GUI.EndScrollView();

            // A worn medal's tooltip stays below its slot.
            if (hovered != null)
            {
                // A worn medal's tooltip top is pushed to at least 10 px above the slot's bottom
                // (111 with the slot at 75–121); the tooltip then adds its own 18 px offset.
                float top = anchorPoint.y;
                if (wornMedal != null && hovered == wornMedal)
                    top = Mathf.Max(top, wornAnchor.yMax - 10);
                // Hidden medals get the short tooltip without tiers; the rest get the five-tier
                // table.
                if (hovered.Hidden)
                    DrawHiddenTooltip(hovered, new Vector2(anchorPoint.x, top), w, h);
                else
                    DrawTierTooltip(hovered, new Vector2(anchorPoint.x, top), w, h);
            }
        }

        // Grid layout of the current frame, used by the cell helpers.
        private int _medalColumns;
        /// <summary>
        /// Both layout fields are rewritten on every DrawMedals call, so they always match the
        /// current width.
        /// </summary>
        private float _medalCardW;

        /// <summary>Grid rows for a number of cards.</summary>
        private int Rows(int count) => (count + _medalColumns - 1) / _medalColumns;

        /// <summary>Card i of a grid starting at top: 20 px in, 14 px gaps, rows 296 apart, cards 282 tall.</summary>
        private Rect MedalCell(int i, float top)
            => new Rect(20 + i % _medalColumns * (_medalCardW + 14), top + i / _medalColumns * 296, _medalCardW, 282);

        /// <summary>A hidden medal shows in the grid once it is earned.</summary>
        private bool IsHiddenUnlocked(MedalDefinition m) => m.Hidden && Medals.Tier(_profile, m) > 0;

        /// <summary>
        /// Draws one grid card in scroll-content coordinates: outline, worn pill, progress ring and
        /// badge, name, description, bonus, progress line and the wear/remove button. It sets
        /// hovered when the badge is under the pointer.
        /// </summary>
        private void MedalCard(Rect r, MedalDefinition medal, ref MedalDefinition hovered)
        {
            int tier = Medals.Tier(_profile, medal);
            bool earned = tier > 0;
            bool active = _profile.ActiveMedals.Contains(medal.Id);
            // A hidden medal that has not been earned hides its name and bonus behind "???".
            bool folded = medal.Hidden && !earned;
            // The tier is raised to at least 1 to get a colour; tierColor is only used on earned
            // cards, where the tier is already 1 or more.
            Color tierColor = HexColor(TierHex(Mathf.Max(1, tier)));

            // Outline colour: gold when worn, the tier colour when earned, none otherwise.
            UiKit.Card(r, false, active ? Palette.Gold : (earned ? (Color?)tierColor : null));
            if (active)
            {
                // Active pill in the top-left corner.
                string aLabel = T("medals.active").ToUpperInvariant();
                // The pill is the label's width plus 14 px of padding, capped at 64 px.
                float aw = Mathf.Min(64, UiKit.TextStyle(10, TextAnchor.MiddleCenter).CalcSize(new GUIContent(aLabel)).x + 14);
                Rect ap = new Rect(r.x + 7, r.y + 6, aw, 17);
                UiKit.Draw(ap, "pill_on");
                UiKit.Text(new Rect(ap.x, ap.y - 1, ap.width, ap.height),
                    aLabel, 10, TextAnchor.MiddleCenter, Color.white, edge: 0.8f);
            }

            // Progress ring around the badge; full ring = the max tier.
            var center = new Vector2(r.center.x, r.y + 66);
            var badge = new Rect(center.x - 40, center.y - 40, 80, 80);
            // The badge is hovered by the mouse or by the shot lookup under "#medal-" + id.
            if (UiNav.Hover(badge)
                || (HoverText.ShotsFind != null
                    && HoverText.ShotsAt(badge, "#medal-" + medal.Id)))
                hovered = medal;
            // The raw progress count, compared against each tier's goal below.
            long progress = medal.Progress(_profile);
            float progress01;
            Color ringColor;
            string line;
            // Three ring cases: hidden medals are full or empty, tiers 0–4 fill toward the next
            // goal, and tier 5 and above are full.
            if (medal.Hidden)
            {
                progress01 = earned ? 1 : 0;
                ringColor = HexColor(TierHex(5));
                line = T(earned ? "medals.feat_done" : "medals.feat_todo");
            }
            else if (tier < 5)
            {
                // The ring shows progress inside the current tier band; with tier 2, goals 100 and
                // 250, and progress 175, it is (175 - 100) / 150 = 0.5. Math.Max(1, …) keeps equal
                // goals from dividing by zero.
                long floor = tier == 0 ? 0 : Medals.GoalFor(medal, tier);
                long ceil = Medals.GoalFor(medal, tier + 1);
                progress01 = Mathf.Clamp01((float)(progress - floor)
                                           / Math.Max(1, ceil - floor));
                ringColor = HexColor(TierHex(tier + 1));
                // Both numbers are formatted with N0 digit grouping; if the line turns out too
                // wide for the card, it is rebuilt below with short numbers.
                line = T("medals.next",
                    T("medal.tier." + (tier + 1)),
                    string.Format("{0:N0} / {1:N0}", progress,
                        Medals.GoalFor(medal, tier + 1)));
            }
            else
            {
                // Past the top tier there is no next goal, so the ring is full.
                progress01 = 1;
                ringColor = HexColor(TierHex(5));
                line = T("medals.max");
            }
            if (earned)
                UiKit.Glow(new Rect(center.x - 80, center.y - 80, 160, 160),
                    new Color(tierColor.r, tierColor.g, tierColor.b, 0.55f));
            UiKit.Ring(center, 52, progress01, ringColor, 40, 5f);
            // The colour is saved and restored so the 70% alpha applies only to a locked badge;
            // without the restore, the rest of the card would be dimmed too.
            Color savedColor = GUI.color;
            if (!earned) // locked — dimmed
                GUI.color = new Color(savedColor.r, savedColor.g, savedColor.b, savedColor.a * 0.7f);
            MedalBadge(badge, medal.Id, tier);
            GUI.color = savedColor;

            // Tier pill under the badge.
            if (earned && !medal.Hidden)
            {
                // The pill is sized to the label plus 22 px and centred just under the 80 px
                // badge.
                string tierLabel = T("medal.tier." + tier).ToUpperInvariant();
                float tw = UiKit.TextStyle(12, TextAnchor.MiddleCenter).CalcSize(new GUIContent(tierLabel)).x + 22;
                Rect tp = new Rect(center.x - tw / 2, center.y + 40, tw, 20);
                UiKit.Pill(tp);
                UiKit.Text(new Rect(tp.x, tp.y - 1, tp.width, tp.height),
                    tierLabel, 12, TextAnchor.MiddleCenter, tierColor);
            }

            // Name, centred, shrunk until it fits.
            string name = folded ? "???" : T("medal." + medal.Id + ".name");
            // Steps the size down from 19 to no lower than 13 until the name fits r.width - 16; at
            // 13 it is drawn even if it still overflows.
            int nameSize = 19;
            for (; nameSize > 13
                   && UiKit.TextStyle(nameSize, TextAnchor.MiddleCenter).CalcSize(new GUIContent(name)).x > r.width - 16;
                 nameSize--)
            {
            }
            UiKit.Text(new Rect(r.x + 8, r.y + 124, r.width - 16, 24), name, nameSize, TextAnchor.MiddleCenter,
                earned ? Color.white : new Color(0.88f, 0.87f, 0.93f));

            // Description sits tight under the name...
            var styleCenter = new GUIStyle(NeonGui.Small) { wordWrap = true, fontSize = 13, alignment = TextAnchor.UpperCenter, clipping = TextClipping.Clip };
            // The description gets a fixed 36 px block starting at y + 149, which TextFit.Block
            // fills.
            styleCenter.normal.textColor = UiKit.Soft;
            TextFit.Block(new Rect(r.x + 12, r.y + 149, r.width - 24, 36),
                folded ? T("medal.hidden_desc") : T("medal." + medal.Id + ".desc"), styleCenter);

            // ...and the bonus under it, shrunk the same way.
            string bonus = folded ? "???" : MedalBonusText(medal, Mathf.Max(1, tier));
            // Same shrink loop as the name, from 14 down to 11, measured in the Body font it is
            // drawn with.
            int bonusSize = 14;
            for (; bonusSize > 11
                   && UiKit.TextStyle(bonusSize, TextAnchor.MiddleCenter, UiKit.Body).CalcSize(new GUIContent(bonus)).x > r.width - 16;
                 bonusSize--)
            {
            }
            UiKit.Text(new Rect(r.x + 8, r.y + 186, r.width - 16, 20), bonus, bonusSize,
                TextAnchor.MiddleCenter, earned ? UiKit.Gold : UiKit.Soft, edge: 0f, font: UiKit.Body);

            // Progress line; short numbers when the full ones don't fit.
            if (!medal.Hidden && tier < 5)
            {
                // The probe matches the drawn style (12 px, Body font), so the measurement is the
                // real width; only the next-tier line is ever shortened.
                var probe = UiKit.TextStyle(12, TextAnchor.MiddleCenter, UiKit.Body);
                if (probe.CalcSize(new GUIContent(line)).x > r.width - 20)
                    line = T("medals.next",
                        T("medal.tier." + (tier + 1)),
                        ShortNumber(progress) + " / " + ShortNumber(Medals.GoalFor(medal, tier + 1)));
            }
            UiKit.Text(new Rect(r.x + 8, r.y + 205, r.width - 16, 18), line, 12,
                TextAnchor.MiddleCenter,
                new Color(1, 1, 1, 0.62f), edge: 0f, font: UiKit.Body);

            // Earned medals can be worn; an active one can always be taken off.
            if (!earned && !active) return;
            // Cards that are neither earned nor worn return before this point, so they get no
            // button and no limit note.
            Rect ab = new Rect(r.x + 14, r.yMax - 40, r.width - 28, 30);
            string al = T(active ? "medals.deactivate" : "medals.activate");
            // The button toggles the medal through ProgressOps. A failed activation while five
            // medals are already worn records this id and the time, and plays a click. Changed()
            // runs whether or not the toggle succeeded.
            if (UiKit.Button(ab, al, UiKit.Kind.Primary,
                    active ? (Color?)null : UiKit.Gold, 14, false))
            {
                // A refused activation with every slot taken shows the limit note.
                if (!ProgressOps.Run(_profile, ProgressOps.MedalOp(medal.Id)) && !active
                    && _profile.ActiveMedals.Count >= 5)
                { _medalFullId = medal.Id; _medalFullAt = Time.unscaledTime;
                  GameAudio.Play("klik", 0.5f); }
                Changed();
            }
            // The limit note stays on the refused card for 3.5 s of unscaled time, so a zero
            // Time.timeScale does not freeze it; a new refusal moves it to another card.
            if (_medalFullId == medal.Id
                && Time.unscaledTime - _medalFullAt < 3.5f)
            {
                // Limit note over the lower half of the card.
                Rect fb = new Rect(r.x + 6, r.y + 150, r.width - 12, 56);
                NeonGui.Fill(fb, new Color(0.1f, 0.06f, 0.02f, 0.95f));
                NeonGui.Frame(fb, UiKit.Gold, 1f);
                var fs = new GUIStyle(NeonGui.Small)
                    { wordWrap = true, fontSize = 13, alignment = TextAnchor.MiddleCenter };
                fs.normal.textColor = UiKit.Gold;
                TextFit.Label(new Rect(fb.x + 6, fb.y, fb.width - 12, fb.height),
                    T("medals.max_three", 5), fs);
            }
        }

        /// <summary>
        /// Short tooltip for a hidden medal: a badge, a masked or real name and description, and a
        /// bonus row only once earned. The text is measured at 340 px, the label's exact width (420
        /// - 30 - 50). The body is at least 56 px so the 50 px badge fits, and the box is kept
        /// inside the screen: x up to w - 440, y up to h - bodyH - 60.
        /// </summary>
        private void DrawHiddenTooltip(MedalDefinition medal, Vector2 mouse, float w, float h)
        {
            int tier = Medals.Tier(_profile, medal);
            bool earned = tier > 0;
            var descStyle = new GUIStyle(NeonGui.Small) { wordWrap = true, fontSize = 13 };
            descStyle.normal.textColor = UiKit.Soft;
            string desc = earned ? T("medal." + medal.Id + ".desc") : T("medal.hidden_desc");
            float descH = Mathf.Ceil(descStyle.CalcHeight(new GUIContent(desc), 340)) + 4;
            float bodyH = Mathf.Max(descH + 30, 56);
            Rect box = new Rect(Mathf.Min(mouse.x + 18, w - 420 - 20),
                Mathf.Min(mouse.y + 18, h - bodyH - 60), 420, bodyH + (earned ? 40 : 12));
            NeonGui.Fill(box, new Color(0.05f, 0.05f, 0.12f, 1f));
            NeonGui.Frame(box, Palette.Gold, 2f);
            MedalBadge(new Rect(box.x + 10, box.y + 6, 50, 50), medal.Id, tier);
            TextFit.Label(new Rect(box.x + 18 + 50, box.y + 6, box.width - 30 - 50, 22),
                "<b>" + (earned ? T("medal." + medal.Id + ".name") : "???") + " · "
                + T("medal.hidden_one") + "</b>", NeonGui.Label);
            TextFit.Label(new Rect(box.x + 18 + 50, box.y + 30, box.width - 30 - 50, descH), desc, descStyle);
            if (earned)
            {
                Rect row = new Rect(box.x + 12, box.y + bodyH + 6, box.width - 24, 25);
                NeonGui.Fill(row, new Color(1, 1, 1, 0.08f));
                var rowStyle = new GUIStyle(NeonGui.Small) { wordWrap = false, clipping = TextClipping.Clip };
                rowStyle.normal.textColor = Color.white;
                TextFit.Label(new Rect(row.x + 4, row.y, row.width - 8, row.height),
                    "<color=" + TierHex(5) + "><b>✔</b></color>  " + MedalBonusText(medal, Mathf.Max(1, tier)),
                    rowStyle);
            }
        }

        /// <summary>
        /// Five-tier tooltip: the box height is 172 + blockH, because the rows start at 32 + blockH
        /// and run 27 px apart, so the fifth row ends at 165 + blockH. The box is kept inside the
        /// screen at x up to w - 440 and y up to h - 190 - blockH.
        /// </summary>
        private void DrawTierTooltip(MedalDefinition medal, Vector2 mouse, float w, float h)
        {
            int tier = Medals.Tier(_profile, medal);
            var descStyle = new GUIStyle(NeonGui.Small) { wordWrap = true, fontSize = 13 };
            descStyle.normal.textColor = UiKit.Soft;
            string desc = T("medal." + medal.Id + ".desc");
            float descH = Mathf.Ceil(descStyle.CalcHeight(new GUIContent(desc), 338)) + 4;
            float blockH = Mathf.Max(descH, 24);
            Rect box = new Rect(Mathf.Min(mouse.x + 18, w - 440),
                Mathf.Min(mouse.y + 18, h - 190 - blockH), 420, 172 + blockH);
            NeonGui.Fill(box, new Color(0.05f, 0.05f, 0.12f, 0.98f));
            NeonGui.Frame(box, Palette.Gold, 2f);
            MedalBadge(new Rect(box.x + 10, box.y + 6, 50, 50), medal.Id, tier);
            TextFit.Label(new Rect(box.x + 18 + 50, box.y + 6, box.width - 30 - 50, 22),
                "<b>" + T("medal." + medal.Id + ".name") + " · " + T("medals.tiers_title") + "</b>",
                NeonGui.Label);
            TextFit.Label(new Rect(box.x + 18 + 50, box.y + 30, box.width - 30 - 50, descH), desc, descStyle);
            // One row per tier: name, goal, bonus.
            for (int t = 1; t <= 5; t++)
            {
                Rect row = new Rect(box.x + 12, box.y + 32 + blockH + (t - 1) * 27, box.width - 24, 25);
                // The current tier's row is shaded, and every tier up to the current one gets a
                // check mark.
                if (t == tier)
                    NeonGui.Fill(row, new Color(1, 1, 1, 0.08f));
                string check = t <= tier ? "✔ " : "";
                TextFit.Label(new Rect(row.x + 4, row.y, 140, row.height),
                    "<color=" + TierHex(t) + "><b>" + check + T("medal.tier." + t) + "</b></color>",
                    NeonGui.Label);
                // The goal column is right-aligned and ends 220 px into the row; the bonus starts
                // at 240 and is clipped rather than wrapped.
                TextFit.Label(new Rect(row.x + 120, row.y, 100, row.height),
                    Medals.GoalFor(medal, t).ToString("N0"),
                    new GUIStyle(NeonGui.Small) { alignment = TextAnchor.MiddleRight });
                TextFit.Label(new Rect(row.x + 240, row.y, row.width - 240, row.height),
                    MedalBonusText(medal, t),
                    new GUIStyle(NeonGui.Small) { wordWrap = false, clipping = TextClipping.Clip });
            }
        }

        /// <summary>
        /// Maps tiers 1 to 5 to fixed colours; any other value, including 0 and negatives, gets the
        /// default.
        /// </summary>
        public static string TierHex(int tier)
        {
            switch (tier)
            {
                case 1: return "#9FA8B0";
                case 2: return "#CD7F32";
                case 3: return "#D8D8D8";
                case 4: return "#FFD700";
                case 5: return "#9FFFF5";
                default: return "#555555";
            }
        }

        /// <summary>
        /// Builds rich-text tip lines from GameText directly, with no instance needed. A hidden
        /// medal with tier 0 or below is masked, and the tier suffix appears only above 0. An id
        /// that Medals.Get cannot find returns just the name line.
        /// </summary>
        public static string MedalTip(string id, int tier)
        {
            MedalDefinition medal = Medals.Get(id);
            if (medal != null && medal.Hidden && tier <= 0)
                return "<b>???</b>\n" + GameText.Get("medal.hidden_desc");
            string head = "<b>" + GameText.Get("medal." + id + ".name") + "</b>"
                          + (tier > 0
                              ? " · <color=" + TierHex(tier) + ">" + GameText.Get("medal.tier." + tier) + "</color>"
                              : "");
            if (medal != null)
                return head + "\n" + GameText.Get("medal." + id + ".desc") + "\n"
                       + MedalBonusText(medal, Mathf.Max(1, tier));
            return head;
        }

        /// <summary>
        /// The first match wins: the special id, then the collection feats, then the pat case, then
        /// a stat line, and otherwise the credit bonus divided by 10 (25 is shown as 2.5).
        /// </summary>
        public static string MedalBonusText(MedalDefinition medal, int tier)
        {
            if (medal.Id == "living_legend")
                return GameText.Get("medals.legend_reward");
            if (Array.IndexOf(Medals.CollectionFeatIds, medal.Id) >= 0)
                return GameText.Get("medals.collection_reward");
            if (Medals.IsPatOnTheBack(medal, tier))
                return GameText.Get("medals.pat");
            if (medal.Stat.HasValue)
                return StatFormat.Line(medal.Stat.Value, Medals.StatBonus(medal, tier));
            return GameText.Get("medals.credits_bonus", Medals.CreditBonusFor(medal, tier) / 10f);
        }

        /// <summary>
        /// Sets the list's vertical scroll directly and resets the horizontal offset to 0.
        /// </summary>
        public void ShotsMedalScroll(float y)
        {
            _medalScroll = new Vector2(0, y);
        }

        /// <summary>
        /// Hidden medals first try their own art, "feat_&lt;id&gt;_gold" or
        /// "feat_&lt;id&gt;_locked". MedalIcons also stores the null that Resources.Load returns
        /// for missing art, so each key is loaded at most once.
        /// </summary>
        public static void MedalBadge(Rect r, string id, int tier, bool still = false)
        {
            if (Medals.Get(id)?.Hidden ?? false)
            {
                string featKey = "feat_" + id + "_" + (tier > 0 ? "gold" : "locked");
                if (!MedalIcons.TryGetValue(featKey, out Texture2D featTex))
                    MedalIcons[featKey] = featTex = Resources.Load<Texture2D>("UI/Medals/" + featKey);
                if (featTex != null)
                {
                    DrawMedalPicture(r, featTex, tier > 0 ? 8 : 0, still);
                    return;
                }
            }
            // A hidden, unearned medal with no feat art shows a "?" tile.
            if (tier <= 0 && (Medals.Get(id)?.Hidden ?? false))
            {
                NeonGui.Fill(r, new Color(0.15f, 0.13f, 0.2f, 1f));
                NeonGui.Frame(r, new Color(0.45f, 0.42f, 0.55f), 2f);
                TextFit.Label(r, "<b>?</b>",
                    new GUIStyle(NeonGui.Center) { fontSize = Mathf.RoundToInt(r.height * 0.55f) });
                return;
            }
            // The tier is clamped to 0–5 for the key, so tier 7 of "x" loads "medal_x_5".
            string key = string.Format("medal_{0}_{1}", id, Mathf.Clamp(tier, 0, 5));
            if (!MedalIcons.TryGetValue(key, out Texture2D tex))
                MedalIcons[key] = tex = Resources.Load<Texture2D>("UI/Medals/" + key);
            if (tex != null)
            {
                // The effect level comes from the table by tier (tier 3 gives 5); tier 0 or below
                // gives 0, which draws the picture without effects.
                DrawMedalPicture(r, tex,
                    tier <= 0 ? 0 : new[] { 0, 2, 3, 5, 7, 9 }[Mathf.Clamp(tier, 0, 5)], still);
                return;
            }
            // No art: a tinted square with the name's initial.
            Color c = HexColor(TierHex(tier));
            // Without art, the tier colour is dimmed to 40% for the fill and kept full for the
            // frame, with the name's first letter sized to half the rect's height.
            NeonGui.Fill(r, tier > 0
                ? new Color(c.r * 0.4f, c.g * 0.4f, c.b * 0.4f, 1f)
                : new Color(0.2f, 0.2f, 0.25f, 1f));
            NeonGui.Frame(r, tier > 0 ? c : new Color(0.5f, 0.5f, 0.55f), 2f);
            string name = GameText.Get("medal." + id + ".name");
            TextFit.Label(r, "<b>" + name.Substring(0, 1) + "</b>",
                new GUIStyle(NeonGui.Center) { fontSize = Mathf.RoundToInt(r.height * 0.5f) });
        }

        /// <summary>
        /// Draws only on Repaint events, so layout and input passes skip texture work. Level 0 or
        /// "still" gives a plain scaled texture, and anything else goes through BadgeFx.
        /// </summary>
        private static void DrawMedalPicture(Rect r, Texture2D tex, int level, bool still)
        {
            if (Event.current.type != EventType.Repaint) return;
            if (still || level <= 0)
            {
                GUI.DrawTexture(r, tex, ScaleMode.ScaleToFit, true);
                return;
            }
            BadgeFx.Draw(r, tex, level, false, BadgeFx.BadgeShape.Medal);
        }

        /// <summary>
        /// Nothing is drawn for one page or fewer. The arrows keep _page within 0 to pages - 1, and
        /// the label shows pages counted from 1.
        /// </summary>
        private void Pager(Rect r, int pages)
        {
            if (pages <= 1) return;
            if (NavGui.Button(new Rect(r.x, r.y, 40, r.height), "<", NeonGui.Button) && _page > 0)
                _page--;
            TextFit.Label(new Rect(r.x + 44, r.y, 160, r.height), T("shop.page", _page + 1, pages), NeonGui.Center);
            if (NavGui.Button(new Rect(r.x + 208, r.y, 40, r.height), ">", NeonGui.Button) && _page < pages - 1)
                _page++;
        }

        private static void Panel(Rect area, string title)
        {
            UiKit.Panel(area, title, null);
        }

        /// <summary>
        /// The starter tank has its own text key; every other tank uses "tank.name." + its id.
        /// </summary>
        public static string TankName(TankDefinition tank)
        {
            if (tank.Id == "starter")
                return GameText.Get("tank.starter");
            return GameText.Get("tank.name." + tank.Id);
        }

        /// <summary>
        /// A string that fails to parse as a colour falls back to white.
        /// </summary>
        private static Color HexColor(string hex)
        {
            return ColorUtility.TryParseHtmlString(hex, out Color c) ? c : Color.white;
        }

        /// <summary>
        /// Copies the current tank into the dream build on the first draw only. While a picker slot
        /// is open (_pickSlot ≥ 0), the panels behind it are disabled. At w = 1600 the side panel
        /// is 272, the slots panel (1600 - 272 - 56) / 2 = 636, and the summary 636. GUI.enabled is
        /// turned back on before the picker and the pending tooltips, so those stay usable and are
        /// drawn on top.
        /// </summary>
        public void DrawPlanner(float w, float h)
        {
            if (!_dreamCopied)
            {
                CopyCurrentToDream();
                _dreamCopied = true;
            }
            UiMenuArt.Backdrop(w, h);
            // Everything behind the item picker is inert while it is open.
            GUI.enabled = _pickSlot < 0;
            Header(w, "planner");
            TextFit.Label(new Rect(16, 64, w - 32, 22), T("planner.hint"), NeonGui.Small);
            float sideW = Mathf.Clamp(w * 0.17f, 230, 300);
            float slotsW = Mathf.Clamp((w - sideW - 56) * 0.5f, 440, 760);
            DrawDreamTank(new Rect(16, 90, sideW, h - 106));
            DrawDreamSlots(new Rect(16 + sideW + 12, 90, slotsW, h - 106));
            float summaryX = 16 + sideW + 12 + slotsW + 12;
            DrawDreamSummary(new Rect(summaryX, 90, w - summaryX - 16, h - 106));
            GUI.enabled = true;
            DrawItemPicker(w, h);
            ItemTooltip.DrawPending(w, h);
            HoverText.DrawPending(w, h);
        }

        /// <summary>
        /// With no current tank it returns without copying, although the caller still marks the
        /// copy as done. Each of the 18 slots takes the equipped item's definition id, or null when
        /// the profile finds no item for it.
        /// </summary>
        private void CopyCurrentToDream()
        {
            OwnedTank current = _profile.Current;
            if (current == null) return;
            _dream.TankId = current.TankId;
            _dream.Rank = current.Level;
            for (int s = 0; s < 18; s++)
                _dream.Items[s] = _profile.Find(current.Equipped[s])?.DefinitionId;
        }
    }
}
