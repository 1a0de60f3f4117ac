/*
 * Shows a detail card for one item at the pointer. Request stores the item, optional owned copy,
 * profile, tank and pointer position. DrawPending then builds the rows, wraps them to the card
 * width, sizes and places the card, and draws each row. Build lists the item's stats, sockets,
 * unique effect and set chart, and notes the included bonuses. When a tank is given and this copy
 * isn't the one equipped, it adds a comparison against the slot's current item. Stat numbers use
 * the tank's loadout multiplier and set bonus, or 1000 and 0 without a tank.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TankTyrant.Meta;
using TankTyrant.Sim.Stats;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public static class ItemTooltip
    {
        const float TooltipWidth = 380f;

        static ItemDefinition? _item;
        static ItemInstance? _instance;
        static PlayerProfile? _profile;
        static OwnedTank? _tank;
        static Vector2 _at;
        /// <summary>
        /// Set by Request and cleared only on the Repaint pass of DrawPending. Other event passes
        /// keep it, so the card lasts one frame unless requested again.
        /// </summary>
        static bool _requested;

        static string T(string key, params object[] args) => GameText.Get(key, args);

        /// <summary>
        /// One card row: Left text, optional right-aligned Right text, font Size, and extra Gap
        /// above the row.
        /// </summary>
        struct Line
        {
            public string Left, Right;
            public int Size;
            public float Gap;
        }

        public static void Request(ItemDefinition item, ItemInstance? instance,
            PlayerProfile profile, OwnedTank? tank)
        {
            // A null item leaves the previous request untouched.
            if (item is null) return;
            _item = item;
            _instance = instance;
            _profile = profile;
            _tank = tank;
            _at = UiNav.PointerScreen();
            _requested = true;
        }

        public static void DrawPending(float w, float h)
        {
            if (!_requested) return;
            if (Event.current.type == EventType.Repaint) _requested = false;
            var at = GUIUtility.ScreenToGUIPoint(_at);
            var lines = Wrap(Build(), TooltipWidth - 24f);

            float height = 16f;
            // Each row adds its gap, its font size and 7 px; the starting 16 covers 8 px of
            // padding top and bottom. Example: one 14-size row with no gap gives 16 + 14 + 7 = 37.
            foreach (var l in lines) height += l.Gap + l.Size + 7f;

            // If the card would run past the right edge, it flips to the left of the pointer; the
            // Max below keeps it at least 8 px from the left edge.
            float x = at.x + 20f + TooltipWidth > w ? at.x - TooltipWidth - 20f : at.x + 20f;
            // The card starts 20 px above the pointer and is clamped between the margins; on a
            // card taller than the screen the upper bound falls to 8, so the top stays visible.
            float y = Mathf.Clamp(at.y - 20f, 8f, Mathf.Max(8f, h - height - 8f));
            var card = new Rect(Mathf.Max(8f, x), y, TooltipWidth, height);

            NeonGui.Fill(card, new Color(0.04f, 0.03f, 0.1f, 0.97f));
            NeonGui.Frame(card, HexColor(StatFormat.LevelColor(_item!.Level)), 2f);

            float yy = card.y + 8f;
            foreach (var l in lines)
            {
                yy += l.Gap;
                var style = new GUIStyle(NeonGui.Label) { fontSize = l.Size, wordWrap = false, clipping = TextClipping.Overflow };
                var row = new Rect(card.x + 12f, yy, card.width - 24f, l.Size + 6);
                TextFit.Label(row, l.Left, style);
                if (!string.IsNullOrEmpty(l.Right))
                    TextFit.Label(row, l.Right, new GUIStyle(style) { alignment = TextAnchor.MiddleRight });
                yy += l.Size + 7;
            }
        }

        /// <summary>
        /// Only left-only lines wider than max are split, by words; lines with a Right part, a null
        /// Left, or that already fit pass through. A line wrapped in exactly one color tag has the
        /// tag stripped and put back on each row; any other markup is left unsplit so no tag is cut
        /// apart.
        /// </summary>
        static List<Line> Wrap(List<Line> lines, float max)
        {
            var result = new List<Line>(lines.Count);
            foreach (var l in lines)
            {
                var s = new GUIStyle(NeonGui.Label) { fontSize = l.Size, wordWrap = false };
                if (!string.IsNullOrEmpty(l.Right) || l.Left is null || TextFit.Width(l.Left, s) <= max)
                {
                    result.Add(l);
                    continue;
                }
                string open = "", close = "", text = l.Left;
                var m = Regex.Match(text, @"^(<color=[^>]+>)([^<]*)(</color>)$");
                if (m.Success)
                {
                    open = m.Groups[1].Value;
                    text = m.Groups[2].Value;
                    close = m.Groups[3].Value;
                }
                else if (text.IndexOf('<') >= 0)
                {
                    result.Add(l);
                    continue;
                }
                var parts = new List<string>();
                var current = "";
                // Greedy fill: each word joins the current row until the joined width exceeds max.
                // A single word wider than max still becomes a row of its own.
                foreach (var word in text.Split(' '))
                {
                    string joined = current.Length == 0 ? word : current + " " + word;
                    if (current.Length > 0 && TextFit.Width(joined, s) > max)
                    {
                        parts.Add(current);
                        current = word;
                    }
                    else current = joined;
                }
                if (current.Length > 0) parts.Add(current);
                // When the greedy pass gives exactly two rows, every space is tried as the split
                // point, and the split whose wider half is narrowest while still within max wins.
                // This balances the two rows instead of leaving a long first row and a short tail.
                if (parts.Count == 2)
                {
                    float best = float.MaxValue;
                    int i = text.IndexOf(' ');
                    while (i > 0)
                    {
                        float w2 = Mathf.Max(TextFit.Width(text.Substring(0, i), s),
                                             TextFit.Width(text.Substring(i + 1), s));
                        if (w2 <= max && w2 < best)
                        {
                            best = w2;
                            parts[0] = text.Substring(0, i);
                            parts[1] = text.Substring(i + 1);
                        }
                        i = text.IndexOf(' ', i + 1);
                    }
                }
                // Only the first row keeps the original gap, so the wrapped rows stay together.
                for (int i = 0; i < parts.Count; i++)
                    result.Add(new Line { Left = open + parts[i] + close, Size = l.Size, Gap = i == 0 ? l.Gap : 0f });
            }
            return result;
        }

        // Equipped note, name, level, the definition's primary (so the previewed level matters), affix rows
        // in mint, sockets empty or filled in their gem's colour, unique, set chart, and comparison against
        // what this tank already has there.
        static List<Line> Build()
        {
            var lines = new List<Line>();
            void AddLine(string left, string? right = null, int size = 14, float gap = 0f) =>
                lines.Add(new Line { Left = left, Right = right, Size = size, Gap = gap });

            var d = _item!;
            var lc = StatFormat.LevelColor(d.Level);
            // current is the copy the tank has equipped in this item's slot, looked up by uid
            // through the profile; it is null without a tank. The shown item counts as equipped
            // only when it is that same copy by Uid.
            var current = _tank is null ? null : _profile!.Find(_tank.Equipped[(int)d.Slot]);
            bool equipped = _instance is not null && current is not null && current.Uid == _instance.Uid;

            if (equipped)
                AddLine("<color=#AAAAAA>" + T("tip.equipped") + "</color>", null, 12, 0f);
            AddLine("<b>" + StatFormat.ItemName(d) + "</b>", null, 18, 0f);
            AddLine(MetaScreens.ItemLevelText(_instance, d), null, 14, 0f);

            // Without a tank the defaults are a multiplier of 1000, a set bonus of 0 and a kit
            // weight of 0. A multiplier of 1000 adds nothing, as the note further down treats
            // (mult - 1000) / 10 as the added amount.
            var baseLoadout = _tank is null ? null : LoadoutCalculator.Compute(_tank, _profile!.Find);
            int mult = baseLoadout?.TankMultiplier ?? 1000;
            int setBonus = baseLoadout?.SetBonus ?? 0;
            long kitWeight = baseLoadout?.KitWeight ?? 0;

            var primary = d.PrimaryWith(_instance);
            if (primary != PrimaryStat.Universal)
            {
                AddLine($"+{LoadoutCalculator.PrimaryPoints(d, setBonus, mult)} {T("stat." + primary)}",
                    null, 14, 0f);
            }
            // An owned copy lists its actual rolled values; an unowned definition falls to the
            // range preview below.
            if (_instance is not null)
            {
                var values = LoadoutCalculator.ItemValues(_instance, setBonus, mult, kitWeight);
                for (int k = 0; k < values.Count; k++)
                {
                    var (stat, value) = values[k];
                    AddLine($"<color={Palette.Good("#3CFF5A")}>{StatFormat.Line(stat, value)}</color>", null, 14, 0f);
                }
            }
            else
            {
                // An unowned item lists its affix ranges the same way.
                var ranges = LoadoutCalculator.PreviewValues(d, setBonus, mult);
                for (int k = 0; k < ranges.Count; k++)
                {
                    var (stat, lo, hi) = ranges[k];
                    string range = T("stat." + stat) + " " + StatFormat.Value(stat, lo) + " – " + StatFormat.Value(stat, hi);
                    AddLine($"<color={Palette.Good("#3CFF5A")}>{range}</color>", null, 14, 0f);
                }
            }

            // The socket count comes from the item level. A socket shows a gem only when the
            // instance has a gem entry at that index; otherwise it shows the empty marker. Special
            // gems show just their stat name.
            int sockets = ItemLevels.Sockets(d.Level);
            if (sockets > 0)
            {
                for (int i = 0; i < sockets; i++)
                {
                    var gem = _instance is not null && i < _instance.Gems.Length
                        ? ItemCatalog.Gem(_instance.Gems[i]) : null;
                    AddLine(gem is not null
                        ? $"<color=#{ColorUtility.ToHtmlStringRGB(MetaScreens.KitColor(gem))}>■ {T("tip.kit_in", gem.Special ? T("stat." + gem.Stat) : StatFormat.KitLine(gem.Stat, ItemLevels.KitStatHundredths(gem, d.Level, mult)))}</color>"
                        : "<color=#A8AEC2>□ " + T("tip.socket_empty") + "</color>",
                        null, 13, i == 0 ? 6 : 0);
                }
                AddLine("<color=#A8AEC2>" + T("tip.socket_power") + "</color>", null, 11, 0f);
                // The share note appears only when the tank carries kit weight; KitSharePermille /
                // 10 turns permille into the shown number, e.g. 420 gives "42".
                if (baseLoadout is not null && baseLoadout.KitWeight > 0)
                    AddLine("<color=#A8AEC2>" + T("tip.kit_share", (baseLoadout.KitSharePermille / 10f).ToString("0")) + "</color>",
                        null, 11, 0f);
            }

            if (d.Unique != Sim.Match.UniqueEffect.None)
                AddLine("<color=#FF8000>" + T("shop.unique", T("unique." + d.Unique)) + "</color>", null, 13, 6f);

            var set = ItemCatalog.Set(d.Set);
            if (set is not null)
            {
                // worn counts distinct slots holding pieces of this set, shown out of a fixed 18.
                // Each threshold row turns green once that count reaches its threshold.
                var worn = WornSlots(set.Id);
                AddLine($"<color=#FFD24A>{set.Name} ({worn.Count}/18)</color>", null, 14, 8f);
                for (int k = 0; k < SetDefinition.Thresholds.Length; k++)
                {
                    bool active = worn.Count >= SetDefinition.Thresholds[k];
                    string row = T("tip.set_bonus", SetDefinition.Thresholds[k], SetDefinition.Bonus[k] / 10f);
                    AddLine(active ? $"<color={Palette.Good("#3CFF5A")}>{row}</color>" : "<color=#A8AEC2>" + row + "</color>",
                        null, 13, k == 0 ? 4 : 0);
                }
                AddLine("<color=#A8AEC2>" + T("tip.set_note") + "</color>", null, 11, 0f);
            }

            // The note appears only when the numbers above include a multiplier or set bonus; e.g.
            // a multiplier of 1150 shows as "15".
            if (mult != 1000 || setBonus > 0)
                AddLine("<color=#A8AEC2>" + T("tip.includes", ((mult - 1000) / 10f).ToString("0.#"), setBonus / 10f) + "</color>",
                    null, 11, 6f);

            if (_tank is not null && !equipped)
                AddComparison(lines, d, current, setBonus, mult, kitWeight);
            return lines;
        }

        /// <summary>
        /// Totals stats for the shown item (after) and the slot's current item (before), both with
        /// the same multiplier, set bonus and kit weight. It then lists each stat whose total
        /// differs. Primary points count under their stat from BaseValues.StatOf. An unowned item
        /// counts the midpoint of each range by integer division, e.g. 10–21 counts as 15. With an
        /// empty slot, before stays empty, so every stat shows as a gain.
        /// </summary>
        static void AddComparison(List<Line> lines, ItemDefinition item, ItemInstance? current,
            int setBonus, int mult, long kitWeight)
        {
            Dictionary<StatId, int> after = new Dictionary<StatId, int>(), before = new Dictionary<StatId, int>();
            void tally(Dictionary<StatId, int> into, ItemDefinition? def, ItemInstance? copy)
            {
                if (def is null) return;
                var p = def.PrimaryWith(copy);
                if (p != PrimaryStat.Universal)
                    Plus(into, BaseValues.StatOf(p), LoadoutCalculator.PrimaryPoints(def, setBonus, mult));
                if (copy is not null)
                    foreach (var (stat, value) in LoadoutCalculator.ItemValues(copy, setBonus, mult, kitWeight))
                        Plus(into, stat, value);
                else
                    foreach (var (stat, lo, hi) in LoadoutCalculator.PreviewValues(def, setBonus, mult))
                        Plus(into, stat, (lo + hi) / 2);
            }
            tally(after, item, _instance);
            tally(before, current is null ? null : ItemCatalog.Item(current.DefinitionId), current);

            var rows = after.Keys.Union(before.Keys)
                .Select(s => (stat: s, delta: (after.TryGetValue(s, out var a) ? a : 0)
                    - (before.TryGetValue(s, out var b) ? b : 0)))
                .Where(r => r.delta != 0).ToList();
            // With no differences, no heading is added either.
            if (rows.Count == 0) return;
            lines.Add(new Line { Left = "<color=#FFD24A>" + T("tip.compare") + "</color>", Size = 13, Gap = 8 });
            foreach (var (stat, delta) in rows)
                lines.Add(new Line
                {
                    Left = $"<color={(delta > 0 ? Palette.Good("#3CFF5A") : Palette.Bad("#FF5050"))}>"
                        + $"{(delta > 0 ? "+" : "−")}{StatFormat.Value(stat, System.Math.Abs(delta)).TrimStart('+')} {T("stat." + stat)}</color>",
                    Size = 13,
                });
        }

        static void Plus(Dictionary<StatId, int> into, StatId stat, int value)
        {
            // A missing stat starts from 0, so repeated stats add up.
            into[stat] = (into.TryGetValue(stat, out var v) ? v : 0) + value;
        }

        static HashSet<ItemSlot> WornSlots(string setId)
        {
            var slots = new HashSet<ItemSlot>();
            if (_tank is null) return slots;
            // A uid of 0 marks an empty slot. A set of slots counts each slot once.
            foreach (long uid in _tank.Equipped)
            {
                var def = uid != 0 ? ItemCatalog.Item(_profile!.Find(uid)?.DefinitionId) : null;
                if (def is not null && def.Set == setId) slots.Add(def.Slot);
            }
            return slots;
        }

        /// <summary>
        /// Falls back to white when the level colour string doesn't parse.
        /// </summary>
        static Color HexColor(string hex) => ColorUtility.TryParseHtmlString(hex, out var c) ? c : Color.white;
    }
}
