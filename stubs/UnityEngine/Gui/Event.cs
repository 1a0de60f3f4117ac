// Stand-in for the engine: IMGUI events, fed by the host through ImguiHost and read by OnGUI code.
namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        Ignore = 11,
        Used = 12,
    }

    [System.Flags]
    public enum EventModifiers
    {
        None = 0,
        Shift = 1,
        Control = 2,
        Alt = 4,
        Command = 8,
    }

    /// <summary>The keys IMGUI code and the text controls test; numbered as the engine numbers them.</summary>
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Return = 13,
        Escape = 27,
        KeypadEnter = 271,
    }

    /// <summary>
    /// One IMGUI event. The host builds it with the mouse in screen space; while it is the current
    /// event, mousePosition reads back in the GUI space of the caller (GUI.matrix, groups, scroll views).
    /// </summary>
    public class Event
    {
        private EventType _type;
        private EventType _rawType;
        private Vector2 _screenMouse;

        public static Event current { get; internal set; }

        /// <summary>Use() turns this into Used; rawType keeps what the event was.</summary>
        public EventType type
        {
            get => _type;
            set { _type = value; _rawType = value; }
        }

        public EventType rawType => _rawType;

        public Vector2 mousePosition
        {
            get => current == this ? GUIUtility.ScreenToGUIPoint(_screenMouse) : _screenMouse;
            set => _screenMouse = current == this ? GUIUtility.GUIToScreenPoint(value) : value;
        }

        /// <summary>The mouse on the screen, for clip tests.</summary>
        internal Vector2 ScreenMouse => _screenMouse;

        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }

        public bool control => (modifiers & EventModifiers.Control) != 0;

        public bool isMouse => _type == EventType.MouseDown || _type == EventType.MouseUp
                               || _type == EventType.MouseMove || _type == EventType.MouseDrag;

        public bool isKey => _type == EventType.KeyDown || _type == EventType.KeyUp;

        public void Use() => _type = EventType.Used;

        /// <summary>
        /// The type as one control sees it: a disabled GUI reacts to no input, and while another
        /// control holds the mouse the mouse events are not this control's.
        /// </summary>
        public EventType GetTypeForControl(int controlID)
        {
            if (_type == EventType.Layout || _type == EventType.Repaint || _type == EventType.Used) return _type;
            if (!GUI.enabled) return EventType.Ignore;
            if (isMouse && GUIUtility.hotControl != 0 && GUIUtility.hotControl != controlID) return EventType.Ignore;
            return _type;
        }
    }
}
