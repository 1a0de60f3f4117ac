// Stand-in for the engine: IMGUI controls that answer the current event and record the text a repaint draws.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        /// <summary>Pixels a scroll view moves per unit of wheel delta.</summary>
        private const float WheelStep = 20f;

        /// <summary>Scroll positions a wheel or ScrollTo set, by scroll view id, for its next BeginScrollView.</summary>
        private static readonly Dictionary<int, Vector2> PendingScroll = new Dictionary<int, Vector2>();

        private static GUISkin _skin;
        private static Matrix4x4 _matrix = Matrix4x4.identity;

        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }

        /// <summary>Set by a behaviour in its OnGUI; the host draws higher depths first.</summary>
        public static int depth { get; set; }

        public static GUISkin skin => _skin ?? (_skin = new GUISkin());

        public static Matrix4x4 matrix
        {
            get => _matrix;
            set { _matrix = value; InverseMatrix = value.inverse; }
        }

        internal static Matrix4x4 InverseMatrix { get; private set; } = Matrix4x4.identity;

        internal static void ResetState()
        {
            matrix = Matrix4x4.identity;
            color = contentColor = Color.white;
            enabled = true;
            changed = false;
            depth = 0;
        }

        /// <summary>
        /// The style is ignored and the text is only recorded for the host, whereas Unity lays out
        /// and draws it with the given style.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => ImguiHost.Record(text, position, false);

        public static void Label(Rect position, GUIContent content, GUIStyle style) => ImguiHost.Record(content?.text, position, false);

        public static bool Button(Rect position, string text) => DoButton(position, text);

        public static bool Button(Rect position, string text, GUIStyle style) => DoButton(position, text);

        public static bool Button(Rect position, GUIContent content) => DoButton(position, content?.text);

        public static bool Button(Rect position, GUIContent content, GUIStyle style) => DoButton(position, content?.text);

        public static bool Button(Rect position, Texture image, GUIStyle style) => DoButton(position, null);

        /// <summary>Answers true once: on a release inside the rect that was pressed inside it.</summary>
        private static bool DoButton(Rect position, string text)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive, position);
            var e = Event.current;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (ImguiHost.Hit(position)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl != id) break;
                    GUIUtility.hotControl = 0;
                    e.Use();
                    if (!ImguiHost.Hit(position)) break;
                    changed = true;
                    return true;
                case EventType.Repaint:
                    ImguiHost.Record(text, position, true);
                    break;
            }
            return false;
        }

        public static bool Toggle(Rect position, bool value, string text) => DoButton(position, text) ? !value : value;

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) =>
            HorizontalSlider(position, value, leftValue, rightValue, skin.horizontalSlider, skin.horizontalSliderThumb);

        /// <summary>Press or drag sets the value where the thumb's centre would be under the mouse.</summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue,
            GUIStyle slider, GUIStyle thumb)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive, position);
            var e = Event.current;
            var type = e.GetTypeForControl(id);
            if (type == EventType.MouseDown && ImguiHost.Hit(position)) GUIUtility.hotControl = id;
            else if (GUIUtility.hotControl != id) return value;
            else if (type == EventType.MouseUp) { GUIUtility.hotControl = 0; e.Use(); return value; }
            else if (type != EventType.MouseDrag) return value;

            e.Use();
            float thumbWidth = thumb != null && thumb.fixedWidth > 0f ? thumb.fixedWidth : 10f;
            float t = Mathf.Clamp01((e.mousePosition.x - position.x - thumbWidth / 2f) / Mathf.Max(1f, position.width - thumbWidth));
            float result = leftValue + t * (rightValue - leftValue);
            if (result != value) changed = true;
            return result;
        }

        public static string TextField(Rect position, string text) => DoText(position, text, -1, false, '\0');

        public static string TextField(Rect position, string text, int maxLength) => DoText(position, text, maxLength, false, '\0');

        public static string TextField(Rect position, string text, GUIStyle style) => DoText(position, text, -1, false, '\0');

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) =>
            DoText(position, text, maxLength, false, '\0');

        public static string PasswordField(Rect position, string password, char maskChar, int maxLength) =>
            DoText(position, password, maxLength, false, maskChar);

        public static string TextArea(Rect position, string text, int maxLength, GUIStyle style) =>
            DoText(position, text, maxLength, true, '\0');

        /// <summary>
        /// A click focuses the field; while focused, typed characters append (up to maxLength when it
        /// is positive) and Backspace deletes the last one. A single line lets Return through.
        /// </summary>
        private static string DoText(Rect position, string text, int maxLength, bool multiline, char mask)
        {
            text = text ?? "";
            int id = GUIUtility.GetControlID(FocusType.Keyboard, position);
            var e = Event.current;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (ImguiHost.Hit(position)) { GUIUtility.keyboardControl = id; e.Use(); }
                    break;
                case EventType.KeyDown:
                    if (GUIUtility.keyboardControl != id) break;
                    char c = e.character;
                    // Only Backspace and appending at the end are handled, whereas Unity's text
                    // field also keeps a cursor and selection and handles arrow keys, Delete and
                    // the clipboard.
                    if (e.keyCode == KeyCode.Backspace)
                    {
                        if (text.Length > 0) { text = text.Substring(0, text.Length - 1); changed = true; }
                        e.Use();
                    }
                    else if (c >= ' ' || (multiline && c == '\n'))
                    {
                        if (maxLength <= 0 || text.Length < maxLength) { text += c; changed = true; }
                        e.Use();
                    }
                    break;
                case EventType.Repaint:
                    ImguiHost.Record(mask == '\0' ? text : new string(mask, text.Length), position, true);
                    break;
            }
            return text;
        }

        public static void SetNextControlName(string name) => GUIUtility.SetNextControlName(name);

        public static void FocusControl(string name) => GUIUtility.FocusControl(name);

        public static string GetNameOfFocusedControl() => GUIUtility.NameOfFocusedControl();

        public static void BeginGroup(Rect position) =>
            ImguiHost.Push(new ImguiHost.Clip(), position, ImguiHost.Offset + new Vector2(position.x, position.y));

        public static void EndGroup() => ImguiHost.Pop();

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect,
            bool alwaysShowHorizontal, bool alwaysShowVertical) =>
            BeginScrollView(position, scrollPosition, viewRect, alwaysShowHorizontal, alwaysShowVertical,
                skin.horizontalScrollbar, skin.verticalScrollbar);

        /// <summary>
        /// Clips to the view (less the bars it shows) and shifts the content by the scroll position,
        /// kept within the content. A wheel or ScrollTo taken in an earlier pass comes back here.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect,
            bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            // No scrollbars are drawn or dragged here, so only the wheel and ScrollTo move the
            // view, whereas Unity's scroll view also draws bars the user can drag.
            int id = GUIUtility.GetControlID(FocusType.Passive, position);
            if (PendingScroll.TryGetValue(id, out var pending))
            {
                scrollPosition = pending;
                PendingScroll.Remove(id);
            }
            // A bar shows when asked or when the content overflows; a horizontal bar can make the vertical one needed.
            float barWidth = verticalScrollbar?.fixedWidth ?? 0f, barHeight = horizontalScrollbar?.fixedHeight ?? 0f;
            bool vertical = alwaysShowVertical || viewRect.height > position.height;
            float width = position.width - (vertical ? barWidth : 0f);
            bool horizontal = alwaysShowHorizontal || viewRect.width > width;
            float height = position.height - (horizontal ? barHeight : 0f);
            if (!vertical && viewRect.height > height) width -= barWidth;

            var max = new Vector2(Mathf.Max(0f, viewRect.width - width), Mathf.Max(0f, viewRect.height - height));
            scrollPosition = new Vector2(Mathf.Clamp(scrollPosition.x, 0f, max.x), Mathf.Clamp(scrollPosition.y, 0f, max.y));
            var clip = new ImguiHost.Clip
            {
                ScrollId = id,
                Scroll = scrollPosition,
                MaxScroll = max,
                ViewPosition = new Vector2(position.x, position.y),
                ViewSize = new Vector2(width, height),
            };
            var origin = new Vector2(position.x - scrollPosition.x - viewRect.x, position.y - scrollPosition.y - viewRect.y);
            ImguiHost.Push(clip, new Rect(position.x, position.y, width, height), ImguiHost.Offset + origin);
            return scrollPosition;
        }

        /// <summary>A wheel over the view scrolls it; the new position reaches the caller through its next BeginScrollView.</summary>
        public static void EndScrollView()
        {
            var clip = ImguiHost.Pop();
            var e = Event.current;
            if (clip == null || clip.ScrollId == 0 || e.type != EventType.ScrollWheel || !clip.ScreenClip.Contains(e.ScreenMouse)) return;
            var scroll = clip.Scroll + e.delta * WheelStep;
            scroll = new Vector2(Mathf.Clamp(scroll.x, 0f, clip.MaxScroll.x), Mathf.Clamp(scroll.y, 0f, clip.MaxScroll.y));
            if (scroll == clip.Scroll) return;
            PendingScroll[clip.ScrollId] = scroll;
            e.Use();
        }

        /// <summary>Scrolls the innermost open scroll view just enough to show the rect (in the current GUI space).</summary>
        public static void ScrollTo(Rect position)
        {
            var clip = ImguiHost.InnermostScroll();
            if (clip == null) return;
            // The rect in the coordinates the scroll position counts in: the view's top-left plus the scroll.
            var shift = ImguiHost.Offset - clip.SavedOffset - clip.ViewPosition + clip.Scroll;
            var scroll = clip.Scroll;
            scroll.x = Reveal(scroll.x, position.xMin + shift.x, position.xMax + shift.x, clip.ViewSize.x);
            scroll.y = Reveal(scroll.y, position.yMin + shift.y, position.yMax + shift.y, clip.ViewSize.y);
            PendingScroll[clip.ScrollId] = scroll;
        }

        private static float Reveal(float scroll, float min, float max, float view) =>
            min < scroll ? min : max > scroll + view ? max - view : scroll;

        /// <summary>
        /// Draws and records nothing, whereas Unity draws the image in the rect; every DrawTexture
        /// and DrawTextureWithTexCoords overload below is empty in the same way.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect,
            Color color, float borderWidth, float borderRadius) { }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }
    }
}
