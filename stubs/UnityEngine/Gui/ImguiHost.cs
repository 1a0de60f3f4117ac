// Stand-in for the engine: the host's side of IMGUI (passes, the clip stack, the record of drawn text).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A text a repaint drew, with its rectangle on the screen (after GUI.matrix, groups and scroll views).</summary>
    public readonly struct DrawnText
    {
        public readonly string Text;
        public readonly Rect Rect;
        /// <summary>Drawn by a control (button, toggle, field) rather than a label.</summary>
        public readonly bool IsControl;

        public DrawnText(string text, Rect rect, bool isControl)
        {
            Text = text;
            Rect = rect;
            IsControl = isControl;
        }
    }

    /// <summary>
    /// Stand-in hook for the player loop: each OnGUI pass runs between BeginPass and EndPass, and a
    /// Repaint pass leaves the texts it drew in LastRepaint.
    /// </summary>
    public static class ImguiHost
    {
        /// <summary>One open group or scroll view: what to restore on its end, and the scroll view's state.</summary>
        internal sealed class Clip
        {
            public Vector2 SavedOffset;
            public Rect SavedScreenClip;
            public int ScrollId;
            public Vector2 Scroll;
            public Vector2 MaxScroll;
            public Rect ScreenClip;
            public Vector2 ViewPosition;
            public Vector2 ViewSize;
        }

        private static readonly List<Clip> Clips = new List<Clip>();
        private static readonly List<object> Owners = new List<object>();
        private static List<DrawnText> _drawing;
        private static IReadOnlyList<DrawnText> _lastRepaint = new DrawnText[0];

        /// <summary>Translation of the current GUI space inside groups and scroll views, before GUI.matrix.</summary>
        internal static Vector2 Offset;

        /// <summary>The visible part of the screen for what is drawn now.</summary>
        internal static Rect ScreenClip;

        internal static int NextControlId;

        public static IReadOnlyList<DrawnText> LastRepaint => _lastRepaint;

        /// <summary>Starts a pass with this event: GUI state, clips and control ids start afresh.</summary>
        public static void BeginPass(Event e)
        {
            Event.current = e;
            NextControlId = 0;
            ResetState();
            _drawing = e.type == EventType.Repaint ? new List<DrawnText>() : null;
        }

        /// <summary>
        /// Optional, before each behaviour's OnGUI inside a pass: the engine gives every OnGUI fresh GUI
        /// state, and control ids of its own so they match across passes whatever the order of behaviours.
        /// </summary>
        public static void BeginOnGUI(object owner)
        {
            int index = Owners.IndexOf(owner);
            if (index < 0) { index = Owners.Count; Owners.Add(owner); }
            NextControlId = index << 20;
            ResetState();
        }

        /// <summary>Ends the pass; a Repaint publishes its record, and a mouse release ends any press.</summary>
        public static void EndPass()
        {
            var e = Event.current;
            if (_drawing != null) _lastRepaint = _drawing.ToArray();
            _drawing = null;
            if (e != null && e.rawType == EventType.MouseUp) GUIUtility.hotControl = 0;
            Event.current = null;
        }

        private static void ResetState()
        {
            GUI.ResetState();
            Clips.Clear();
            Offset = Vector2.zero;
            ScreenClip = new Rect(0f, 0f, Screen.width, Screen.height);
        }

        internal static void Push(Clip clip, Rect guiRect, Vector2 offset)
        {
            clip.SavedOffset = Offset;
            clip.SavedScreenClip = ScreenClip;
            ScreenClip = clip.ScreenClip = Intersect(ScreenClip, ToScreen(guiRect));
            Offset = offset;
            Clips.Add(clip);
        }

        internal static Clip Pop()
        {
            if (Clips.Count == 0) return null;
            var clip = Clips[Clips.Count - 1];
            Clips.RemoveAt(Clips.Count - 1);
            Offset = clip.SavedOffset;
            ScreenClip = clip.SavedScreenClip;
            return clip;
        }

        /// <summary>The innermost open scroll view, or null.</summary>
        internal static Clip InnermostScroll()
        {
            for (int i = Clips.Count - 1; i >= 0; i--)
                if (Clips[i].ScrollId != 0) return Clips[i];
            return null;
        }

        /// <summary>Bounds on the screen of a rect in the current GUI space.</summary>
        internal static Rect ToScreen(Rect r)
        {
            var a = GUIUtility.GUIToScreenPoint(new Vector2(r.xMin, r.yMin));
            var b = GUIUtility.GUIToScreenPoint(new Vector2(r.xMax, r.yMin));
            var c = GUIUtility.GUIToScreenPoint(new Vector2(r.xMin, r.yMax));
            var d = GUIUtility.GUIToScreenPoint(new Vector2(r.xMax, r.yMax));
            return Rect.MinMaxRect(
                Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x)), Mathf.Min(Mathf.Min(a.y, b.y), Mathf.Min(c.y, d.y)),
                Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x)), Mathf.Max(Mathf.Max(a.y, b.y), Mathf.Max(c.y, d.y)));
        }

        private static Rect Intersect(Rect a, Rect b)
        {
            float xMin = Mathf.Max(a.xMin, b.xMin), yMin = Mathf.Max(a.yMin, b.yMin);
            return Rect.MinMaxRect(xMin, yMin, Mathf.Max(xMin, Mathf.Min(a.xMax, b.xMax)), Mathf.Max(yMin, Mathf.Min(a.yMax, b.yMax)));
        }

        /// <summary>Whether the mouse of the current event is over this rect and not clipped away.</summary>
        internal static bool Hit(Rect r)
        {
            var e = Event.current;
            return r.Contains(e.mousePosition) && ScreenClip.Contains(e.ScreenMouse);
        }

        /// <summary>
        /// Records a text drawn in a Repaint, tags stripped, its visible part only. An outline or shadow
        /// pass draws the same text a few pixels off; the last of them (the face) keeps the entry.
        /// </summary>
        internal static void Record(string text, Rect guiRect, bool isControl)
        {
            if (_drawing == null || string.IsNullOrWhiteSpace(text) || GUI.color.a <= 0f) return;
            text = GUIStyle.StripTags(text);
            if (string.IsNullOrWhiteSpace(text)) return;
            var rect = Intersect(ScreenClip, ToScreen(guiRect));
            if (rect.width <= 0f || rect.height <= 0f) return;
            var drawn = new DrawnText(text, rect, isControl);
            for (int i = _drawing.Count - 1; i >= 0 && i >= _drawing.Count - 32; i--)
            {
                var old = _drawing[i];
                if (old.Text == text && Mathf.Abs(old.Rect.x - rect.x) <= 6f && Mathf.Abs(old.Rect.y - rect.y) <= 6f
                    && Mathf.Abs(old.Rect.width - rect.width) <= 6f && Mathf.Abs(old.Rect.height - rect.height) <= 6f)
                {
                    _drawing.RemoveAt(i);
                    break;
                }
            }
            _drawing.Add(drawn);
        }
    }
}
