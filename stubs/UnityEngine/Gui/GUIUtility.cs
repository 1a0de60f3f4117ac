// Stand-in for the engine: IMGUI control ids, mouse and keyboard ownership, GUI-to-screen mapping.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUIUtility
    {
        /// <summary>Names given by GUI.SetNextControlName, by control id, as last registered.</summary>
        private static readonly Dictionary<int, string> Names = new Dictionary<int, string>();
        private static string _nextName;
        private static string _focusName;

        /// <summary>The control that holds the mouse between its press and its release.</summary>
        public static int hotControl { get; set; }

        /// <summary>The control that takes typed keys.</summary>
        public static int keyboardControl { get; set; }

        public static string systemCopyBuffer { get; set; } = "";

        /// <summary>Ids count up in call order and restart every pass, so a control gets the same id in each pass of a frame.</summary>
        public static int GetControlID(FocusType focus, Rect position)
        {
            int id = ++ImguiHost.NextControlId;
            if (_nextName == null) Names.Remove(id);
            else Names[id] = _nextName;
            if (_nextName != null && _nextName == _focusName) { keyboardControl = id; _focusName = null; }
            _nextName = null;
            return id;
        }

        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) =>
            GUI.matrix.MultiplyPoint3x4(guiPoint + ImguiHost.Offset);

        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) =>
            (Vector2)GUI.InverseMatrix.MultiplyPoint3x4(screenPoint) - ImguiHost.Offset;

        /// <summary>Turns what is drawn next about a point given in screen pixels (offset by the open groups).</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector2 pivot = pivotPoint + ImguiHost.Offset;
            GUI.matrix = Matrix4x4.Translate(pivot) * Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, angle))
                         * Matrix4x4.Translate(-pivot) * GUI.matrix;
        }

        internal static void SetNextControlName(string name) => _nextName = name;

        /// <summary>Focuses the named control now if it was drawn, else when it is next drawn.</summary>
        internal static void FocusControl(string name)
        {
            _focusName = null;
            foreach (var pair in Names)
                if (pair.Value == name) { keyboardControl = pair.Key; return; }
            keyboardControl = 0;
            _focusName = string.IsNullOrEmpty(name) ? null : name;
        }

        internal static string NameOfFocusedControl() =>
            Names.TryGetValue(keyboardControl, out var name) ? name : "";
    }
}
