// Stand-in for the engine: the default IMGUI skin, one style per control the game draws.
namespace UnityEngine
{
    public class GUISettings
    {
        public Color cursorColor { get; set; }
        public Color selectionColor { get; set; }
    }

    /// <summary>The skin GUI.skin hands out; the game restyles it in place, so every style exists up front.</summary>
    public class GUISkin
    {
        public Font font { get; set; }
        public GUISettings settings { get; } = new GUISettings();
        /// <summary>
        /// Unlike Unity's GUISkin, where each style property can also be assigned a new GUIStyle,
        /// these styles have no setter, so a caller can only change a style in place.
        /// </summary>
        public GUIStyle label { get; } = Style(2, 2, 1, 2, true);
        public GUIStyle button { get; } = Style(6, 6, 3, 3, false, TextAnchor.MiddleCenter);
        public GUIStyle box { get; } = Style(4, 4, 4, 4, true, TextAnchor.UpperCenter);
        public GUIStyle textField { get; } = Style(3, 3, 3, 3, false);
        public GUIStyle textArea { get; } = Style(3, 3, 3, 3, true);
        public GUIStyle toggle { get; } = Style(15, 0, 3, 0, false);
        public GUIStyle window { get; } = Style(8, 8, 18, 8, true, TextAnchor.UpperCenter);
        public GUIStyle horizontalSlider { get; } = new GUIStyle { fixedHeight = 12f };
        public GUIStyle horizontalSliderThumb { get; } = new GUIStyle { fixedWidth = 10f, fixedHeight = 12f };
        public GUIStyle horizontalScrollbar { get; } = new GUIStyle { fixedHeight = 15f };
        public GUIStyle horizontalScrollbarThumb { get; } = new GUIStyle { fixedHeight = 15f };
        public GUIStyle verticalScrollbar { get; } = new GUIStyle { fixedWidth = 15f };
        public GUIStyle verticalScrollbarThumb { get; } = new GUIStyle { fixedWidth = 15f };

        private static GUIStyle Style(int left, int right, int top, int bottom, bool wrap,
            TextAnchor alignment = TextAnchor.UpperLeft) => new GUIStyle
            {
                padding = new RectOffset(left, right, top, bottom),
                wordWrap = wrap,
                alignment = alignment,
                normal = { textColor = Color.white },
            };
    }
}
