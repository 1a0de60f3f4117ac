/*
 * Collects at most one hover tip per frame from IMGUI code and draws it afterwards as a framed box
 * near the pointer. Request picks one of three modes: a text search that latches onto the first
 * matching area, a fixed GUI point, or the live pointer, which on touch is allowed only for a
 * short window after a press. DrawPending must run after the frame's requests. It clears the text
 * on the Repaint pass, so a tip lasts one frame unless it is requested again.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace TankTyrant.Presentation.Game
{
    public static class HoverText
    {
        static string? _text;
        static Vector2 _at;

        internal static Vector2? ShotsPoint;
        internal static string? ShotsFind;
        static Rect? _shotsArea;
        static Vector2? _shotsPoint;
        /// <summary>
        /// While true, Request ignores every call, so no tip is stored.
        /// </summary>
        internal static bool Covered;

        /// <summary>
        /// A new search drops the latched area and point, so the next area whose text matches can
        /// latch again.
        /// </summary>
        internal static void ShotsSeek(string find)
        {
            ShotsFind = find;
            _shotsArea = null;
            _shotsPoint = null;
        }

        /// <summary>
        /// Stays null while no search is set, and also until some area has matched it.
        /// </summary>
        internal static Vector2? ShotsScreenPoint => ShotsFind is null ? null : _shotsPoint;

        // The first area whose text holds the find is latched; only that area answers afterwards.
        internal static bool ShotsAt(Rect area, string textOrTag)
        {
            if (ShotsFind is null || textOrTag is null || !textOrTag.Contains(ShotsFind))
                return false;
            _shotsArea ??= area;
            if (area != _shotsArea.Value)
                return false;
            _shotsPoint = GUIUtility.GUIToScreenPoint(area.center);
            return true;
        }

        public static void Request(Rect hoverArea, string text)
        {
            if (Covered)
                return;
            if (ShotsFind is not null)
            {
                if (ShotsAt(hoverArea, text))
                {
                    _text = text;
                    _at = _shotsPoint!.Value;
                }
                return;
            }
            // The fixed point is in GUI space: it is tested against the area first, then converted
            // to screen space for drawing.
            if (ShotsPoint is { } fixedAt)
            {
                if (!hoverArea.Contains(fixedAt))
                    return;
                _text = text;
                _at = GUIUtility.GUIToScreenPoint(fixedAt);
                return;
            }
            if (!UiNav.Hover(hoverArea))
                return;
            if (TouchControls.On && !TouchTipTime())
                return;
            _text = text;
            _at = UiNav.PointerScreen();
        }

        public static string Describe(Sim.Stats.StatId stat) => GameText.Get("statdesc." + stat);

        // A touch reads no hover; after a finger's press the tip is allowed for a spell.
        static float _lastTouch = -10f;

        static bool TouchTipTime()
        {
            var p = Pointer.current;
            if (p is not null && p.press.isPressed)
                _lastTouch = Time.unscaledTime;
            // Example: a press at 5.0 s keeps tips allowed until 7.0 s of unscaled time; the
            // starting value of -10 blocks tips until the first press.
            return Time.unscaledTime - _lastTouch < 2.0f;
        }

        public static void DrawPending(float w, float h)
        {
            HoldConfirm.DrawHint(w, h);
            if (_text is null)
                return;
            var pos = GUIUtility.ScreenToGUIPoint(_at);
            var style = new GUIStyle(NeonGui.Label) { fontSize = 14, wordWrap = true };
            // The text is measured unwrapped, with 32 px of padding, and capped at 380, so short
            // text gets a tight box and only long text wraps.
            float unwrapped = new GUIStyle(style) { wordWrap = false }.CalcSize(new GUIContent(_text)).x + 32f;
            float width = Mathf.Min(380f, unwrapped);
            float height = style.CalcHeight(new GUIContent(_text), width - 24f) + 14f;
            // The box sits 18 px right of and below the pointer, pulled back to keep an 8 px
            // margin from the right and bottom edges.
            var area = new Rect(Mathf.Min(pos.x + 18f, w - width - 8f), Mathf.Min(pos.y + 18f, h - height - 8f), width, height);
            NeonGui.Fill(area, new Color(0.04f, 0.03f, 0.1f, 0.97f));
            NeonGui.Frame(area, new Color(1f, 0.69f, 0.36f, 0.7f), 1f);

            TextFit.Label(new Rect(area.x + 12f, area.y + 7f, area.width - 24f, area.height - 14f), _text!, style);

            if (Event.current.type == EventType.Repaint)
                _text = null;   // one frame only: the next hover re-requests
        }
    }
}
