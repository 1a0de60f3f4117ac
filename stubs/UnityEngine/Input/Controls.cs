// Stand-in for the engine: input controls whose state the host sets between frames (EngineHost).
namespace UnityEngine.InputSystem
{
    public class InputControl
    {
        public string layout { get; internal set; }
    }

    public abstract class InputControl<TValue> : InputControl
    {
        public abstract TValue ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>
    /// A button. Its presses and releases are stamped with the frame they came in, so a press and a
    /// release in one frame still count as pressed and released this frame.
    /// </summary>
    public class ButtonControl : InputControl<float>
    {
        private bool _down;
        private int _pressedFrame = -1, _releasedFrame = -1;

        public bool isPressed => _down;
        public bool wasPressedThisFrame => _pressedFrame == Time.frameCount;
        public bool wasReleasedThisFrame => _releasedFrame == Time.frameCount;

        public override float ReadValue() => _down ? 1f : 0f;

        internal void Set(bool down)
        {
            if (down == _down) return;
            _down = down;
            if (down) _pressedFrame = Time.frameCount;
            else _releasedFrame = Time.frameCount;
        }
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control : InputControl<Vector2>
    {
        private Vector2 _value;

        public override Vector2 ReadValue() => _value;

        internal void Set(Vector2 value) => _value = value;
    }

    public class DpadControl : InputControl<Vector2>
    {
        public ButtonControl up { get; } = new ButtonControl();
        public ButtonControl down { get; } = new ButtonControl();
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();

        public override Vector2 ReadValue() => new Vector2(right.ReadValue() - left.ReadValue(), up.ReadValue() - down.ReadValue());
    }

    public class TouchControl : InputControl
    {
        public ButtonControl press { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
    }
}
