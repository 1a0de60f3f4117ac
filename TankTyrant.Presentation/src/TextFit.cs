using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// Text that has to fit the rectangle it is drawn in. A line shrinks a point at a time, down to a
    /// floor that still reads, and whatever still does not fit ends in an ellipsis. Every measure is the
    /// style's own CalcSize, so what is measured is what GUI.Label draws.
    /// </summary>
    public static class TextFit
    {
        /// <summary>The overflow audit: while on, each label that does not fit its rectangle is logged
        /// once. Off unless a developer switches it on.</summary>
        public static bool On;

        private const string Dots = "…";
        // The rich-text tags IMGUI understands; they take no room and must survive a cut.
        private static readonly Regex Tags = new Regex(@"</?(b|i|color|size|material|quad)(=[^>]*)?>", RegexOptions.Compiled);
        private static readonly Regex TagHere = new Regex(@"\G</?(b|i|color|size|material|quad)(=[^>]*)?>", RegexOptions.Compiled);
        private static readonly HashSet<string> Reported = new HashSet<string>();

        /// <summary>A label in the small text style (the style the settings headings size before
        /// they call this).</summary>
        public static void Label(Rect r, string text) => Label(r, text, NeonGui.Small);

        /// <summary>GUI.Label, with the overflow audit when it is on.</summary>
        public static void Label(Rect r, string text, GUIStyle style)
        {
            if (On) Check(r, text, style);
            GUI.Label(r, text, style);
        }

        public static void Label(Rect r, GUIContent content, GUIStyle style)
        {
            if (On) Check(r, content?.text, style);
            GUI.Label(r, content, style);
        }

        /// <summary>Shrinks to the default floor (see <see cref="Floor"/>), then cuts with an ellipsis.</summary>
        public static void Fit(Rect r, string text, GUIStyle style) => Fit(r, text, style, Floor(style.fontSize));

        /// <summary>
        /// Draws the text as large as fits, never below <paramref name="min"/>. A single line that
        /// still overflows at the minimum is cut with an ellipsis; wrapped text only shrinks.
        /// </summary>
        public static void Fit(Rect r, string text, GUIStyle style, int min)
        {
            if (string.IsNullOrEmpty(text) || style.fontSize <= 0) { Label(r, text, style); return; }
            if (style.wordWrap)
            {
                var content = new GUIContent(text);
                int size = style.fontSize;
                while (size > Math.Max(1, min) && At(style, size).CalcHeight(content, r.width) > r.height) size--;
                Label(r, text, At(style, size));
                return;
            }
            var (fitted, shown, _) = Line(text, r.width, style.fontSize, min, s => At(style, s));
            Label(r, shown, At(style, fitted));
        }

        /// <summary>One line whatever the style's wrapping: shrinks to the default floor, then cuts.</summary>
        public static void OneLine(Rect r, string text, GUIStyle style)
        {
            if (style.wordWrap) style = new GUIStyle(style) { wordWrap = false };
            Fit(r, text, style);
        }

        /// <summary>A wrapped paragraph that shrinks, down to the default floor, until its lines fit
        /// the rectangle's height.</summary>
        public static void Block(Rect r, string text, GUIStyle style)
        {
            if (!style.wordWrap) style = new GUIStyle(style) { wordWrap = true };
            Fit(r, text, style, Floor(style.fontSize));
        }

        /// <summary>The text's width in the style, padding included.</summary>
        public static float Width(string text, GUIStyle style) => style.CalcSize(new GUIContent(text)).x;

        /// <summary>The style at another font size. A fresh copy each time, so it always carries
        /// the style's current colours; the style itself when the size is already its own.</summary>
        public static GUIStyle At(GUIStyle style, int size) =>
            style == null || style.fontSize == size ? style : new GUIStyle(style) { fontSize = size };

        /// <summary>The largest size from <paramref name="max"/> down to <paramref name="min"/> at which
        /// the text is no wider than <paramref name="width"/>; <paramref name="min"/> when none is.</summary>
        public static int Shrink(string text, float width, int max, int min, Func<int, GUIStyle> styleAt)
        {
            min = Math.Min(min, max);
            for (int s = max; s > min; s--)
                if (Width(text, styleAt(s)) <= width) return s;
            return min;
        }

        /// <summary>
        /// One line fitted to a width: the size it takes, the text to draw (cut with an ellipsis when even
        /// <paramref name="min"/> overflows) and whether it was cut, so the caller can offer the full
        /// text on hover.
        /// </summary>
        public static (int size, string text, bool clipped) Line(string text, float width, int size, int min,
            Func<int, GUIStyle> styleAt)
        {
            if (string.IsNullOrEmpty(text)) return (size, text, false);
            int fitted = Shrink(text, width, size, min, styleAt);
            var style = styleAt(fitted);
            if (Width(text, style) <= width) return (fitted, text, false);
            return (fitted, Cut(text, width, style), true);
        }

        /// <summary>Cuts the text with an ellipsis when it is wider than the rectangle; true when it did.</summary>
        public static bool Ellipsis(ref string text, Rect r, GUIStyle style)
        {
            if (string.IsNullOrEmpty(text) || Width(text, style) <= r.width) return false;
            text = Cut(text, r.width, style);
            return true;
        }

        /// <summary>Splits a total in proportion to what each part wants (equal parts when none
        /// wants anything); the parts add up to the total.</summary>
        public static float[] Share(float total, float[] wants)
        {
            var parts = new float[wants.Length];
            float sum = 0f;
            foreach (var w in wants) sum += Mathf.Max(0f, w);
            for (int i = 0; i < wants.Length; i++)
                parts[i] = sum > 0f ? total * Mathf.Max(0f, wants[i]) / sum : total / wants.Length;
            return parts;
        }

        /// <summary>The audit: logs, once per text, a label wider (or, wrapped, taller) than its rectangle.</summary>
        public static void Check(Rect r, string text, GUIStyle style)
        {
            if (string.IsNullOrEmpty(text) || style == null) return;
            var content = new GUIContent(text);
            bool over = style.wordWrap
                ? style.CalcHeight(content, r.width) > r.height + 0.5f
                : style.CalcSize(content).x > r.width + 0.5f;
            if (over && Reported.Add(text))
                Debug.LogWarning($"TextFit: \"{text}\" overflows its {r.width:0}×{r.height:0} rect");
        }

        /// <summary>
        /// The smallest a label shrinks to by default: three quarters of its size but never below 11;
        /// on phones at least its size capped at 14.
        /// </summary>
        private static int Floor(int size)
        {
            int floor = Mathf.Max(11, Mathf.RoundToInt(size * 0.75f));
            if (NeonGui.Phone) floor = Mathf.Max(floor, Mathf.Min(size, 14));
            return Mathf.Min(size, floor);
        }

        /// <summary>
        /// The longest start of the text that fits the width with an ellipsis after it. Rich-text tags
        /// take no room: those past the cut are kept (without their text) so every tag stays closed.
        /// </summary>
        private static string Cut(string text, float width, GUIStyle style)
        {
            var ends = new List<int>();
            for (int i = 0; i < text.Length;)
            {
                var tag = style.richText ? TagHere.Match(text, i) : Match.Empty;
                if (tag.Success) { i += tag.Length; continue; }
                i += char.IsHighSurrogate(text[i]) && i + 1 < text.Length ? 2 : 1;
                ends.Add(i);
            }
            // Binary search for the most visible characters that fit; none but the ellipsis at worst.
            int lo = 0, hi = ends.Count - 1;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (Width(Kept(text, ends[mid - 1], style.richText), style) <= width) lo = mid;
                else hi = mid - 1;
            }
            return Kept(text, lo == 0 ? 0 : ends[lo - 1], style.richText);
        }

        private static string Kept(string text, int end, bool rich)
        {
            var sb = new StringBuilder(text, 0, end, end + 16);
            while (sb.Length > 0 && char.IsWhiteSpace(sb[sb.Length - 1])) sb.Length--;
            sb.Append(Dots);
            if (rich)
                for (var m = Tags.Match(text, end); m.Success; m = m.NextMatch()) sb.Append(m.Value);
            return sb.ToString();
        }
    }
}
