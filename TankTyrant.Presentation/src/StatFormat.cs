using System.Globalization;
using TankTyrant.Meta;
using TankTyrant.Sim.Stats;
using UnityEngine;

namespace TankTyrant.Presentation.Game {
  /// <summary>Stat ids to readable lines, and the gear bonus rule.</summary>
  public static class StatFormat {
    // Stats stored as flat units (not tenths of a percent): the ones CombatStats adds as they are.
    static bool IsFlat(StatId stat) => stat == StatId.Stamina || stat == StatId.Shield || stat == StatId.Mobility;

    /// <summary>One stat's formatted value: flat whole units or a percent from tenths (haste shows the delay cut).</summary>
    public static string Value(StatId stat, int value) {
      // Haste shows as a delay cut, not raw points: haste 250 gives 250*1000/1250 = 200 tenths,
      // shown as "−20%".
      if (stat == StatId.Haste) return $"−{DelayReduction(value) / 10f:0.#}%";
      // Non-flat stats are tenths of a percent, so 125 shows as "+12.5%".
      return IsFlat(stat) ? $"+{value}" : $"+{value/10f:0.#}%";
    }

    /// <summary>Haste as a delay cut in whole tenths: 1000 x haste / (1000 + haste).</summary>
    public static int DelayReduction(int haste) => haste > 0 ? haste * 1000 / (1000 + haste) : 0;

    public static string Line(StatId stat, int value) => GameText.Get("stat." + stat) + " " + Value(stat, value);

    // Kit bonuses are hundredths: same formatting — haste shows the delay cut, never the raw point value.
    public static string KitValue(StatId stat, long hundredths) {
      // Hundredths to the stat's own unit, so the rules below match Value and DelayReduction.
      double shown = hundredths / 100.0;
      var culture = CultureInfo.InvariantCulture;
      // This is the same rule as DelayReduction, rescaled to a percent: 25000 hundredths means 250
      // haste, and 250*100/1250 gives "−20.00%". Zero or negative haste shows no cut.
      if (stat == StatId.Haste) { double cut = shown <= 0 ? 0 : shown * 100 / (1000 + shown); return "−" + cut.ToString("0.00", culture) + "%"; }
      // Non-flat kit values are hundredths of tenths of a percent: 1250 gives 12.5 tenths, shown
      // as "+1.25%". InvariantCulture keeps the dot whatever the device locale.
      return IsFlat(stat) ? "+" + shown.ToString("0.#", culture) : "+" + (shown / 10.0).ToString("0.00", culture) + "%";
    }
    public static string KitLine(StatId stat, long hundredths) => GameText.Get("stat." + stat) + " " + KitValue(stat, hundredths);

    /// <summary>The level color, with the level clamped to 1 ... 8.</summary>
    public static string LevelColor(int level) => Palette.TierHex(Mathf.Clamp(level, 1, 8));

    /// <summary>Item and style names through the player's language.</summary>
    public static string Name(ItemDefinition item) => item.Name(key => GameText.Get(key));
    public static string StyleLabel(ItemDefinition item) => item.StyleLabel(key => GameText.Get(key));
    public static string StyleText(ItemDefinition item) => "<color=" + (item.Kind == ItemKind.SetPiece ? Palette.Good("#7CFF8C") : "#AAB") + ">" + StyleLabel(item) + "</color>";
    /// <summary>Level-colored name with its style marker.</summary>
    public static string ItemName(ItemDefinition item) => "<color=" + LevelColor(item.Level) + ">" + Name(item) + "</color> · " + StyleText(item);
  }
}
