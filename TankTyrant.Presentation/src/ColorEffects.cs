using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>Text whose colour runs through a palette over time, for the flashier cosmetics' names.</summary>
    public static class ColorEffects
    {
        /// <summary>Where the colour cycle is now, 0 to 1, two seconds a round; the phase shifts a line
        /// so lines side by side do not change in step.</summary>
        public static float Pulse(int phase) => Mathf.Repeat(Time.unscaledTime * 0.5f + phase * 0.17f, 1f);

        /// <summary>
        /// The text in one rich-text colour, taken at <paramref name="pulse"/> along the palette (hex
        /// colours joined by '-', e.g. "62f2ff-ff7ad9-ffd23f"): each colour blends into the next, and the
        /// last back into the first.
        /// </summary>
        public static string Label(string text, float pulse, string palette)
        {
            var hex = palette.Split('-');
            float at = Mathf.Repeat(pulse, 1f) * hex.Length;
            int i = (int)at;
            Color32 c = Color.Lerp(Parse(hex[i % hex.Length]), Parse(hex[(i + 1) % hex.Length]), at - i);
            return $"<color=#{c.r:X2}{c.g:X2}{c.b:X2}>{text}</color>";
        }

        private static Color Parse(string hex) =>
            ColorUtility.TryParseHtmlString("#" + hex, out var c) ? c : Color.white;
    }
}
