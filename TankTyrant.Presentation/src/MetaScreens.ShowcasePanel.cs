/*
 * Draws the garage showcase panel for the current tank. It shows a header with name, level and
 * rank badge, then a preview (the chibi on tab 3, the tank otherwise), then rows of figures from
 * LoadoutCalculator. The static helpers (key tiles, luck/credits/tyrium lines and the stats popup
 * text) are internal and attach hover text through HoverText.Request. Luck, credits, tyrium and
 * gear power are kept in permille and divided by 10 to show percent. Medal "seen" state is one
 * "medals_seen:N" entry in the profile's Visited list, which SeeMedals replaces before calling
 * Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TankTyrant.Meta;
using TankTyrant.Sim.Stats;
using TankTyrant.Sim.Tanks;

namespace TankTyrant.Presentation.Game;
public sealed partial class MetaScreens
{
    /// <summary>
    /// Built on first use and cached in _keyTileLabel; overflow with no wrap keeps each tile label
    /// on a single line.
    /// </summary>
    static GUIStyle KeyTileLabel => _keyTileLabel ??= new GUIStyle(NeonGui.Small) { clipping = TextClipping.Overflow, wordWrap = false };

    void DrawShowcasePanel(Rect r)
    {
        OwnedTank own = _profile.Current;
        TankDefinition tn = TankCatalog.Get(own.TankId);
        UiKit.Draw(r, "panel");
        RankBadge.Draw(new Rect(r.xMax - 58, r.y + 8, 46, 46),
            RankedRanks.ShownRank(_profile), RankedRanks.ShownMode(_profile), true, false);
        TextFit.Label(new Rect(r.x + 14, r.y + 8, r.width - 28, 28),
            $"<b><size=20>{TankName(tn)}</size></b>  <color={StatFormat.LevelColor(own.Level)}>{T("garage.level", own.Level)}</color>",
            NeonGui.Label);
        TextFit.Label(new Rect(r.x + 14, r.y + 34, r.width - 28, 20),
            (string.IsNullOrEmpty(_profile.PlayerName) ? "" : _profile.PlayerName + " · ") + T("tank.role." + tn.Role), NeonGui.Small);

        // On tab 3 the preview takes all height below the header except 72 px for three 24 px
        // rows; on other tabs it is capped at 300 px or 45% of the panel, e.g. height 800 gives
        // min(300, 360) = 300.
        Rect frame = _tab == 3
            ? new Rect(r.x + 10, r.y + 58, r.width - 20, r.height - 58 - 72)
            : new Rect(r.x + 10, r.y + 58, r.width - 20, Mathf.Min(300f, r.height * 0.45f));
        if (_tab == 3) // the outfit tab shows the chibi instead of the tank
            ChibiPainter.Draw(new Rect(frame.x + frame.width * 0.05f, frame.y + 4, frame.width * 0.9f, frame.height - 8),
                ShowcaseLook());
        else
        {
            var (head, body, title, tag) = ShowcaseDecorations();
            var (label, color) = ShowcasePaint();
            TankShowcase.Draw(frame, _profile.Avatar, Palette.Player, Time.unscaledTime,
                head, body, title, tag, label, color, pilotNumber: _profile.PilotNumber);
        }
        var result = LoadoutCalculator.Compute(_profile, own);
        float y = frame.yMax + 8;
        if (_tab == 3) // the outfit tab only gets the luck/credit/tyrium rows below the preview
        {
            var lineStyle = new GUIStyle(NeonGui.Label) { fontSize = 17, clipping = TextClipping.Clip };
            // Clamps the rows so all three (72 px) plus an 8 px margin stay above the panel
            // bottom.
            float lyT = Mathf.Min(y + 2, r.yMax - 72 - 8);
            LuckLine(new Rect(r.x + 14, lyT, r.width - 28, 24), _profile, lineStyle);
            CreditsLine(new Rect(r.x + 14, lyT + 24, r.width - 28, 24), _profile, lineStyle);
            TyriumLine(new Rect(r.x + 14, lyT + 48, r.width - 28, 24), _profile, lineStyle);
            return;
        }
        // Unlike KeyTiles, this HP leaves the Shield stat out.
        int hp = tn.Hp + result.Stats[StatId.Stamina];
        // Starts at 16 px; the loop after the string shrinks it one point at a time, down to 11,
        // until the line fits the panel width less margins.
        var twoColumn = new GUIStyle(NeonGui.Label) { fontSize = 16, clipping = TextClipping.Clip, wordWrap = false, richText = true };
        // Gear power is in tenths of a percent, so 125 shows as "+12.5%"; the equipped count is
        // shown against a fixed 18.
        string right = $"<b><size=20>HP {hp:N0}</size></b> · {T("gear.level", result.GearScore)} · {T("stat.GearPower")} +{result.Stats[StatId.GearPower] / 10f:0.#}% · {result.Equipped}/18";
        while (twoColumn.fontSize > 11 && twoColumn.CalcSize(new GUIContent(right)).x > r.width - 28) twoColumn.fontSize--;
        TextFit.Label(new Rect(r.x + 14, y, r.width - 28, 30), right, twoColumn);
        y += 34;
        // GearPower is already in the header line, and stats at zero are skipped.
        var meaningful = Enum.GetValues(typeof(StatId)).Cast<StatId>().Where(st => st != StatId.GearPower && result.Stats[st] != 0).ToList();
        float colW = (r.width - 28) / 2;
        const int rowH = 21;
        var statStyle = new GUIStyle(NeonGui.Small) { fontSize = 13, clipping = TextClipping.Clip };
        LuckLine(new Rect(r.x + 14, y, colW, rowH), _profile, statStyle);
        CreditsLine(new Rect(r.x + 14 + colW, y, colW, rowH), _profile, statStyle);
        TyriumLine(new Rect(r.x + 14, y + rowH, colW, rowH), _profile, statStyle);
        for (int i = 0; i < meaningful.Count; i++)
        {
            // Cells 0 to 2 hold luck, credits and tyrium, so stat i goes to cell i+3: i=0 lands in
            // the right column of row 1, i=1 in the left column of row 2.
            int cell = i + 3;
            var rr = new Rect(r.x + 14 + (cell % 2) * colW, y + (cell / 2) * rowH, colW, rowH);
            // Stops at the first row that would pass 6 px above the panel bottom, so the remaining
            // stats are not drawn.
            if (rr.yMax > r.yMax - 6) break;
            TextFit.Label(rr, $"<color={Palette.Good("#3CFF5A")}>{StatFormat.Line(meaningful[i], result.Stats[meaningful[i]])}</color>", statStyle);
            HoverText.Request(rr, HoverText.Describe(meaningful[i]));
        }
    }

    internal static void KeyTiles(Rect area, PlayerProfile p, OwnedTank tank, LoadoutCalculator.Result gear, Action click, bool statsPopup = true)
    {
        var tn = TankCatalog.Get(tank.TankId);
        (string Name, string Value, Color Color)[] tiles =
        {
            // the label shows whether shields are counted into the number
            (gear.Stats[StatId.Shield] > 0 ? GameText.Get("hub.hp_shield") : "HP", (tn.Hp + gear.Stats[StatId.Stamina] + gear.Stats[StatId.Shield]).ToString("N0"), Color.white),
            (GameText.Get("hub.gear_score"), gear.GearScore.ToString(), UiKit.Gold),
            (GameText.Get("stat.GearPower"), $"+{gear.Stats[StatId.GearPower] / 10f:0.#}%", UiKit.Green)
        };
        // every tile takes the share its label+number need
        var valueStyle = UiKit.TextStyle(22, TextAnchor.MiddleLeft, null);
        // Each tile needs the wider of its label (14 px on phones) and its 22 px value, plus 20 px
        // padding; the width handed to TextFit.Share excludes 16 px, the two 8 px gaps between the
        // three tiles.
        float[] widths = TextFit.Share(area.width - 16, tiles.Select(tile => Mathf.Max(TextFit.Width(tile.Name, TextFit.At(KeyTileLabel, NeonGui.Phone ? 14 : KeyTileLabel.fontSize)),
            valueStyle.CalcSize(new GUIContent(tile.Value)).x)
            + 20).ToArray());
        // Built once and shared as the hover text of every tile.
        string popup = StatsText(p, gear);
        float x = area.x;
        for (int i = 0; i < tiles.Length; i++)
        {
            Rect tile = new Rect(x, area.y, widths[i], area.height);
            x += widths[i] + 8;
            UiKit.Card(tile, false);
            TextFit.Fit(new Rect(tile.x + 10, tile.y + 2, tile.width - 20, 22), tiles[i].Name, KeyTileLabel);
            UiKit.Text(new Rect(tile.x + 10, tile.y + 22, tile.width - 20, 26), tiles[i].Value, 22,
                TextAnchor.MiddleLeft, tiles[i].Color);
            if (statsPopup) HoverText.Request(tile, popup);
            // The invisible button covers the whole tile, so the card is the click target; with a
            // null click the tiles only display.
            if (click != null && NavGui.Button(tile, GUIContent.none, GUIStyle.none)) click();
        }
    }

    // the tile popup: luck, credits, tyrium and every stat the gear adds
    internal static string StatsText(PlayerProfile p, LoadoutCalculator.Result gear)
    {
        // Each value is in permille, divided by 10 for a percent figure.
        var lines = new List<string>
        {
            $"<color=#87CEEB>{GameText.Get("stat.Luck", ChibiSets.TotalLuck(p) / 10f)}</color>",
            $"<color=#FFD24A>{GameText.Get("stat.Credits", ChibiSets.Credits(p) / 10f)}</color>",
            $"<color=#D2BFFF>{GameText.Get("stat.Tyrium", ChibiSets.Tyrium(p) / 10f)}</color>"
        };
        lines.AddRange(Enum.GetValues(typeof(StatId)).Cast<StatId>()
            .Where(st => st != StatId.GearPower && gear.Stats[st] != 0)
            .Select(st => $"<color={Palette.Good("#3CFF5A")}>{StatFormat.Line(st, gear.Stats[st])}</color>"));
        return string.Join("\n", lines);
    }

    internal static void LuckLine(Rect r, PlayerProfile p, GUIStyle style)
    {
        // Permille, e.g. 155 shows as 15.5; the same value also sets the drop odds in the hover
        // text.
        int permille = ChibiSets.TotalLuck(p);
        TextFit.Label(r, $"<color=#87CEEB>{GameText.Get("stat.Luck", permille / 10f)}</color>", style);
        // hovering shows the drop odds this luck gives
        HoverText.Request(r, GameText.Get("statdesc.Luck",
            TankTyrant.Meta.Cosmetics.DropPermille(permille) / 10f));
    }

    internal static void CreditsLine(Rect r, PlayerProfile p, GUIStyle style)
    {
        int total = ChibiSets.Credits(p);
        // The shown credits figure is the PvP standing bonus total computed from the raw credits,
        // not the raw value itself.
        int standing = MatchRewards.StandingBonusTotal(p, RankMode.PvP, total);
        TextFit.Label(r, $"<color=#FFD24A>{GameText.Get("stat.Credits", standing / 10f)}</color>", style);
        // The breakdown tooltip is built only while the mouse is over the row.
        if (!r.Contains(Event.current.mousePosition)) return;
        var sb = new System.Text.StringBuilder(GameText.Get("bonus.title"));
        foreach (var (line, v) in MatchRewards.StandingBonuses(p, RankMode.PvP, total))
            if (v != 0) sb.Append('\n').Append(GameText.Get(line, (v / 10f).ToString("0.#")));
        // The ranked total is added as an extra line only when it differs from the PvP total.
        int welcome = MatchRewards.StandingBonusTotal(p, RankMode.PvP, total), ranked = MatchRewards.StandingBonusTotal(p, RankMode.Ranked, total);
        sb.Append('\n').Append(GameText.Get("bonus.total", (welcome / 10f).ToString("0.#")));
        if (ranked != welcome) sb.Append('\n').Append(GameText.Get("bonus.total_ranked", (ranked / 10f).ToString("0.#")));
        sb.Append('\n').Append(GameText.Get("bonus.per_match"));
        HoverText.Request(r, sb.ToString());
    }

    internal static void TyriumLine(Rect r, PlayerProfile p, GUIStyle style)
    {
        int total = ChibiSets.Tyrium(p);
        TextFit.Label(r, $"<color=#D2BFFF>{GameText.Get("stat.Tyrium", total / 10f)}</color>", style);
        var set = ChibiSets.EventSet("alpha");
        // Without the "alpha" event set, progress falls back to zeros.
        var (have, of, _) = set != null ? ChibiSets.Progress(set, ChibiSets.Worn(p)) : (0, 0, 0);
        // The set progress line is appended only when the set exists and the profile lists "alpha"
        // in EventSets.
        HoverText.Request(r, GameText.Get("statdesc.Tyrium", total / 10f) +
            (set != null && p.EventSets.Contains("alpha") ? "\n" + GameText.Get("statdesc.Tyrium_set", ChibiSets.Name(set), have, of, ChibiSets.Steps(set, " · ")) : ""));
    }

    static void RarityCorner(Rect card, string colorHex, string text)
    {
        var style = new GUIStyle(NeonGui.Small) { fontSize = 12, alignment = TextAnchor.MiddleRight, wordWrap = false };
        // Starts SlotRowH in from the card's left edge and is right aligned, so the text sits in
        // the card's top-right corner.
        TextFit.Label(new Rect(card.x + SlotRowH, card.y + 4, card.width - SlotRowH - 8, 18), $"<b><color={colorHex}>{text}</color></b>", style);
    }

    static void FitLine(Rect r, string text, int size = 0)
    {
        var style = new GUIStyle(NeonGui.Small) { wordWrap = false, clipping = TextClipping.Overflow };
        // Size 0 keeps the Small font size; the loop below shrinks it to no less than 10 until the
        // text fits the width.
        if (size > 0) style.fontSize = size;
        while (style.fontSize > 10 && style.CalcSize(new GUIContent(text)).x > r.width) style.fontSize--;
        TextFit.Label(r, text, style);
    }

    bool MedalsUnseen()
    {
        // A medal counts as earned when its tier is above 0.
        int earned = Medals.All.Count(m => Medals.Tier(_profile, m) > 0);
        // Unseen when the earned count differs from the recorded marker, e.g. "medals_seen:3" with
        // 4 earned gives true; with none earned it is always false.
        return earned > 0 && !_profile.Visited.Contains("medals_seen:" + earned);
    }

    void SeeMedals()
    {
        int earned = Medals.All.Count(m => Medals.Tier(_profile, m) > 0);
        // Old markers are removed so only one count stays recorded.
        _profile.Visited.RemoveAll(v => v.StartsWith("medals_seen:"));
        _profile.Visited.Add("medals_seen:" + earned);
        Changed();
    }

    /// <summary>
    /// Size 0 means the label uses NeonGui.Label's own font size.
    /// </summary>
    internal static bool CheckBox(Rect r, string label, bool on) => CheckBox(r, label, on, 0);

    // shared checkbox: a filled square when on; the whole row can be pressed
    internal static bool CheckBox(Rect r, string label, bool on, int size)
    {
        // A 20 px box centred vertically; the label starts 8 px to its right, which is why its
        // width is r.width less 28.
        var mark = new Rect(r.x, r.y + (r.height - 20) / 2, 20, 20);
        UiKit.Inset(mark);
        if (on) NeonGui.Fill(new Rect(mark.x + 5, mark.y + 5, 10, 10), UiKit.Highlight);
        TextFit.Fit(new Rect(mark.xMax + 8, r.y, r.width - 28, r.height), label,
            size > 0 ? TextFit.At(NeonGui.Label, size) : TextFit.At(NeonGui.Label, NeonGui.Label.fontSize));
        // Returns whether the row was pressed this frame, not a new state; the on value is only
        // drawn.
        return NavGui.Button(r, GUIContent.none, GUIStyle.none);
    }
}
