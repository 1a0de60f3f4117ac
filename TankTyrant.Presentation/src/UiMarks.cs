/*
 * Stores where named GUI elements were drawn, in absolute screen coordinates, so other GUI code
 * can find and outline them. Mark runs only on repaint, removes ScrollOffset, maps corners through
 * GUI.matrix and stamps the frame number; TryGet maps back through the caller's inverse matrix;
 * Highlight uses TryGet to draw a pulsing gold double frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public static class UiMarks                 
    {
        /// <summary>
        /// Later marks under the same name overwrite earlier ones.
        /// </summary>
        static readonly Dictionary<string, (Rect, int)> Spots = new Dictionary<string, (Rect, int)>();

        public static Vector2 ScrollOffset;     



        public static void Mark(string name, Rect rect)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint)
                return;
            rect.position -= ScrollOffset;      
            var a = GUI.matrix.MultiplyPoint3x4(new Vector3(rect.xMin, rect.yMin, 0));
            var b = GUI.matrix.MultiplyPoint3x4(new Vector3(rect.xMax, rect.yMax, 0));
            Spots[name] = (Rect.MinMaxRect(a.x, a.y, b.x, b.y), Time.frameCount);
        }

        public static bool TryGet(string name, out Rect rect)
        {
            rect = default;
            // Entries older than three frames count as missing: marked at frame 100, still found
            // at 103, not at 104.
            if (name == null || !Spots.TryGetValue(name, out var e) || Time.frameCount - e.Item2 > 3)
                return false;                               
            var inv = GUI.matrix.inverse;                   
            var a = inv.MultiplyPoint3x4(new Vector3(e.Item1.xMin, e.Item1.yMin, 0));
            var b = inv.MultiplyPoint3x4(new Vector3(e.Item1.xMax, e.Item1.yMax, 0));
            rect = Rect.MinMaxRect(a.x, a.y, b.x, b.y);
            return true;
        }

        public static void Highlight(string name)
        {
            if (Event.current.type != EventType.Repaint || !TryGet(name, out var r))
                return;
            // pulse swings between 0 and 1 about every 1.26 seconds, so grow swings between 4 and
            // 9 pixels.
            var pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 5f);
            var grow = 4f + pulse * 5f;
            var box = new Rect(r.x - grow, r.y - grow, r.width + grow * 2, r.height + grow * 2);
            var gold = new Color(1f, 0.82f, 0.29f, 0.55f + 0.45f * pulse);
            NeonGui.Frame(box, gold, 4f);
            NeonGui.Frame(new Rect(box.x - 4, box.y - 4, box.width + 8, box.height + 8),
                          new Color(1f, 0.82f, 0.29f, 0.25f * pulse), 3f);
        }
    }
}
