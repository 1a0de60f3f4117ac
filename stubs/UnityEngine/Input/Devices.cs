// Stand-in for the engine: the input devices (keyboard, mouse, gamepad), fed by the host (EngineHost).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public struct InputDeviceDescription
    {
        public string manufacturer { get; set; }
        public string product { get; set; }
    }

    public class InputDevice : InputControl
    {
        public InputDeviceDescription description { get; internal set; }
    }

    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();

        /// <summary>The machine always has a keyboard.</summary>
        public static Keyboard current { get; } = new Keyboard { layout = "Keyboard" };

        public KeyControl this[Key key]
        {
            get
            {
                if (!_keys.TryGetValue(key, out var control)) _keys[key] = control = new KeyControl();
                return control;
            }
        }

        /// <summary>Down while any key is down.</summary>
        public ButtonControl anyKey { get; } = new ButtonControl();

        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl fKey => this[Key.F];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];

        internal void Set(Key key, bool down)
        {
            this[key].Set(down);
            bool any = false;
            foreach (var k in _keys.Values) any |= k.isPressed;
            anyKey.Set(any);
        }
    }

    /// <summary>Positions are in screen pixels with the origin at the bottom left.</summary>
    public class Pointer : InputDevice
    {
        /// <summary>The mouse, the only pointer here.</summary>
        public static Pointer current => Mouse.current;

        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public ButtonControl press { get; } = new ButtonControl();
    }

    public class Mouse : Pointer
    {
        /// <summary>
        /// In this stub this is never null. Unity's Mouse.current is null when no mouse is present.
        /// </summary>
        public static new Mouse current { get; } = new Mouse { layout = "Mouse" };

        public ButtonControl leftButton => press;
        public ButtonControl rightButton { get; } = new ButtonControl();
        public Vector2Control scroll { get; } = new Vector2Control();
    }

    /// <summary>No touchscreen here: current stays null.</summary>
    public class Touchscreen : Pointer
    {
        public static new Touchscreen current => null;

        public ReadOnlyCollection<TouchControl> touches { get; } = new ReadOnlyCollection<TouchControl>(new TouchControl[0]);
    }

    /// <summary>Absent (current is null) until the host first presses a pad button or moves its stick.</summary>
    public class Gamepad : InputDevice
    {
        public static Gamepad current { get; internal set; }

        public ButtonControl buttonSouth { get; } = new ButtonControl();
        public ButtonControl buttonEast { get; } = new ButtonControl();
        public ButtonControl buttonWest { get; } = new ButtonControl();
        public ButtonControl buttonNorth { get; } = new ButtonControl();
        public ButtonControl leftShoulder { get; } = new ButtonControl();
        public ButtonControl rightShoulder { get; } = new ButtonControl();
        /// <summary>
        /// In this stub a trigger is a plain ButtonControl, so ReadValue gives only 0 or 1, whereas
        /// Unity's gamepad triggers give analog values anywhere in [0, 1].
        /// </summary>
        public ButtonControl leftTrigger { get; } = new ButtonControl();
        public ButtonControl rightTrigger { get; } = new ButtonControl();
        public ButtonControl leftStickButton { get; } = new ButtonControl();
        public ButtonControl rightStickButton { get; } = new ButtonControl();
        public ButtonControl startButton { get; } = new ButtonControl();
        public ButtonControl selectButton { get; } = new ButtonControl();
        public DpadControl dpad { get; } = new DpadControl();
        public Vector2Control leftStick { get; } = new Vector2Control();
        public Vector2Control rightStick { get; } = new Vector2Control();

        /// <summary>The stand-in pad has no motors.</summary>
        public void SetMotorSpeeds(float lowFrequency, float highFrequency) { }
    }

    public class InputSettings
    {
        public enum ScrollDeltaBehavior { UniformAcrossAllPlatforms }

        public ScrollDeltaBehavior scrollDeltaBehavior { get; set; }
    }

    public static class InputSystem
    {
        public static InputSettings settings { get; } = new InputSettings();
    }
}
