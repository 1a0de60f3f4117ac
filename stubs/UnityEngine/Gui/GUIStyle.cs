// Stand-in for the engine: IMGUI styles, measured by a plain deterministic metric instead of glyphs.
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    /// <summary>Row by row (upper, middle, lower), three columns each: callers compute with the numbers.</summary>
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum TextClipping { Overflow, Clip, Ellipsis }

    public enum FocusType { Keyboard = 1, Passive = 2 }

    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class GUIContent
    {
        public static GUIContent none { get; } = new GUIContent("");

        public string text { get; set; }

        public GUIContent() : this("") { }

        public GUIContent(string text) { this.text = text; }
    }

    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }

        public int horizontal => left + right;
        public int vertical => top + bottom;

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
        public Texture2D background { get; set; }

        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background };
    }

    /// <summary>
    /// A text style. Text is measured, not rasterised: a visible character is 0.55 of the font size wide
    /// (a tenth more in bold), a line is 1.2 font sizes high, rich-text tags take no room, and a font
    /// size of 0 means 14. Same input, same size; larger fonts never measure smaller.
    /// </summary>
    public class GUIStyle
    {
        private const int DefaultFontSize = 14;
        private static readonly Regex Tags = new Regex(@"</?(b|i|color|size)(=[^>]*)?>", RegexOptions.Compiled);
        private static GUIStyle _none;

        public static GUIStyle none => _none ?? (_none = new GUIStyle());

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset margin { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }

        public GUIStyle() { }

        /// <summary>A full copy: its states and offsets are new objects, so changing one leaves the other.</summary>
        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            onNormal = other.onNormal.Copy();
            onHover = other.onHover.Copy();
            onFocused = other.onFocused.Copy();
            border = other.border.Copy();
            margin = other.margin.Copy();
            padding = other.padding.Copy();
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            clipping = other.clipping;
            wordWrap = other.wordWrap;
            richText = other.richText;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
        }

        public float lineHeight => Size * 1.2f;

        private int Size => fontSize > 0 ? fontSize : DefaultFontSize;

        private float CharWidth => Size * 0.55f * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 1.1f : 1f);

        /// <summary>Size of the text unwrapped, lines split at '\n' only, with padding.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Visible(content).Split('\n');
            int longest = 0;
            foreach (var line in lines) longest = Mathf.Max(longest, line.Length);
            return new Vector2(
                fixedWidth > 0f ? fixedWidth : longest * CharWidth + padding.horizontal,
                fixedHeight > 0f ? fixedHeight : lines.Length * lineHeight + padding.vertical);
        }

        /// <summary>Height of the text in the given width, word-wrapped when wordWrap is set.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            var paragraphs = Visible(content).Split('\n');
            if (!wordWrap) return paragraphs.Length * lineHeight + padding.vertical;
            int perLine = Mathf.Max(1, (int)((width - padding.horizontal) / CharWidth));
            int lines = 0;
            foreach (var paragraph in paragraphs)
            {
                lines++;
                int used = 0;
                foreach (var word in paragraph.Split(' '))
                {
                    if (used > 0 && used + 1 + word.Length <= perLine) { used += 1 + word.Length; continue; }
                    if (used > 0) lines++;
                    // A word longer than a line breaks across lines.
                    lines += Mathf.Max(0, word.Length - 1) / perLine;
                    used = word.Length - Mathf.Max(0, word.Length - 1) / perLine * perLine;
                }
            }
            return lines * lineHeight + padding.vertical;
        }

        private string Visible(GUIContent content)
        {
            var text = content?.text ?? "";
            return richText ? StripTags(text) : text;
        }

        internal static string StripTags(string text) => text.IndexOf('<') < 0 ? text : Tags.Replace(text, "");
    }
}
