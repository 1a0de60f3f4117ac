// Stand-in for the engine: the player loop and the input feed, driven by the player (stubs/UnityPlayer) or a test.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    /// <summary>
    /// Does the engine's part for a loaded game: calls its start-up methods, runs frames (Start, Update,
    /// coroutines, LateUpdate, the OnGUI passes, then the frame's destroys) and feeds it input. Input
    /// given between frames reaches the devices and IMGUI in the next frame. An exception from the
    /// game's code is not caught: it goes on to the caller.
    /// </summary>
    public static class EngineHost
    {
        private static readonly List<Action> PendingInput = new List<Action>();
        private static readonly List<Event> PendingEvents = new List<Event>();
        private static readonly HashSet<Key> HeldKeys = new HashSet<Key>();
        private static readonly Dictionary<string, Key> KeyAliases = new Dictionary<string, Key>(StringComparer.OrdinalIgnoreCase)
        {
            ["Return"] = Key.Enter, ["KeypadEnter"] = Key.NumpadEnter, ["Esc"] = Key.Escape,
            ["Ctrl"] = Key.LeftCtrl, ["Control"] = Key.LeftCtrl, ["Shift"] = Key.LeftShift, ["Alt"] = Key.LeftAlt,
            ["Up"] = Key.UpArrow, ["Down"] = Key.DownArrow, ["Left"] = Key.LeftArrow, ["Right"] = Key.RightArrow,
        };

        /// <summary>The mouse in GUI space: pixels from the top left, as the screen lists rectangles.</summary>
        private static Vector2 _mouse;
        private static int _buttonsDown;

        /// <summary>Calls the game's [RuntimeInitializeOnLoadMethod] methods: BeforeSceneLoad ones first, then the rest.</summary>
        public static void Boot(Assembly game)
        {
            Mouse.current.position.Set(new Vector2(_mouse.x, Screen.height - _mouse.y));
            var marked = game.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (method: m, attribute: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.attribute != null)
                .ToList();
            foreach (bool before in new[] { true, false })
                foreach (var (method, attribute) in marked)
                    if ((attribute.loadType == RuntimeInitializeLoadType.BeforeSceneLoad) == before)
                        Call(method, null);
        }

        /// <summary>One frame of dt seconds of (virtual, unscaled) time.</summary>
        public static void Frame(float dt)
        {
            Time.AdvanceFrame(dt);
            foreach (var apply in Take(PendingInput)) apply();

            foreach (var b in MonoBehaviour.All.ToArray())
            {
                if (b.Started || !b.isActiveAndEnabled) continue;
                b.Started = true;
                if (b.Send(MonoBehaviour.Msg.Start) is IEnumerator routine) b.StartCoroutine(routine);
            }
            foreach (var b in MonoBehaviour.All.ToArray())
                if (Ready(b)) b.Send(MonoBehaviour.Msg.Update);
            Coroutine.ResumeAll();
            foreach (var b in MonoBehaviour.All.ToArray())
                if (Ready(b)) b.Send(MonoBehaviour.Msg.LateUpdate);

            // Each input event gets a Layout pass and then its own; then the frame is laid out and painted.
            foreach (var e in Take(PendingEvents))
            {
                GuiPass(new Event { type = EventType.Layout, mousePosition = e.mousePosition }, false);
                GuiPass(e, false);
            }
            GuiPass(new Event { type = EventType.Layout, mousePosition = _mouse }, true);
            GuiPass(new Event { type = EventType.Repaint, mousePosition = _mouse }, true);

            Object.FlushDestroys();
            Mouse.current.delta.Set(Vector2.zero);
        }

        /// <summary>
        /// A coroutine waits on a web request still in flight. Frames cost no real time here, so the
        /// player gives frames their real length while this holds, as the engine's frames would take.
        /// </summary>
        public static bool AwaitingOperation => Coroutine.AnyAwaitingOperation();

        /// <summary>OnApplicationQuit to every behaviour, then every object is destroyed (OnDisable, OnDestroy) and the input is cleared.</summary>
        public static void Quit()
        {
            foreach (var b in MonoBehaviour.All.ToArray())
                if (!b.Destroyed && b.gameObject.activeInHierarchy) b.Send(MonoBehaviour.Msg.OnApplicationQuit);
            foreach (var go in GameObject.All.ToArray())
                if (!go.Destroyed && ReferenceEquals(go.transform.parent, null)) go.DestroyNow();
            Object.ClearPending();
            Coroutine.Clear();
            PendingInput.Clear();
            PendingEvents.Clear();
        }

        /// <summary>The window gains or loses focus: OnApplicationFocus to every active behaviour.</summary>
        public static void Focus(bool focused) => SendAll(MonoBehaviour.Msg.OnApplicationFocus, focused);

        /// <summary>The application is paused or resumed: OnApplicationPause to every active behaviour.</summary>
        public static void Pause(bool paused) => SendAll(MonoBehaviour.Msg.OnApplicationPause, paused);

        private static void SendAll(MonoBehaviour.Msg message, bool value)
        {
            foreach (var b in MonoBehaviour.All.ToArray())
                if (b.isActiveAndEnabled) b.Send(message, value);
        }

        // -------- input --------

        /// <summary>Moves the mouse to a point in GUI space (from the top left); a move with a button down drags.</summary>
        public static void MoveMouse(float x, float y)
        {
            var to = new Vector2(x, y);
            var delta = to - _mouse;
            _mouse = to;
            PendingInput.Add(() =>
            {
                var m = Mouse.current;
                m.position.Set(new Vector2(x, Screen.height - y));
                m.delta.Set(m.delta.ReadValue() + new Vector2(delta.x, -delta.y));
            });
            if (_buttonsDown != 0)
                Post(new Event { type = EventType.MouseDrag, delta = delta, button = (_buttonsDown & 1) != 0 ? 0 : 1 });
        }

        /// <summary>Presses or releases a mouse button (0 left, 1 right) where the mouse is.</summary>
        public static void MouseButton(int button, bool down)
        {
            if (down) _buttonsDown |= 1 << button;
            else _buttonsDown &= ~(1 << button);
            PendingInput.Add(() => (button == 0 ? Mouse.current.leftButton : Mouse.current.rightButton).Set(down));
            Post(new Event { type = down ? EventType.MouseDown : EventType.MouseUp, button = button, clickCount = 1 });
        }

        /// <summary>Presses or releases a key by its name (Escape, Enter or Return, A, Digit1 or 1, F1, LeftArrow or Left, …).</summary>
        public static void KeyboardKey(string name, bool down)
        {
            var key = ParseKey(name);
            if (down) HeldKeys.Add(key);
            else HeldKeys.Remove(key);
            PendingInput.Add(() => Keyboard.current.Set(key, down));
            var code = key == Key.Enter ? KeyCode.Return
                : key == Key.NumpadEnter ? KeyCode.KeypadEnter
                : Enum.TryParse(key.ToString(), out KeyCode named) ? named : KeyCode.None;
            if (code != KeyCode.None) Post(new Event { type = down ? EventType.KeyDown : EventType.KeyUp, keyCode = code });
        }

        /// <summary>Turns the mouse wheel where the mouse is, by that many lines (positive scrolls down).</summary>
        public static void Wheel(float lines) => Post(new Event { type = EventType.ScrollWheel, delta = new Vector2(0f, lines) });

        /// <summary>Types text into the focused field: one KeyDown with its character per character.</summary>
        public static void Type(string text)
        {
            foreach (char c in text) Post(new Event { type = EventType.KeyDown, character = c });
        }

        /// <summary>Presses or releases a gamepad button by its PadButton name (South, East, Start, DpadUp, LeftShoulder, …); the first use plugs the pad in.</summary>
        public static void PadButton(string name, bool down)
        {
            var control = PadControl(Pad(), name) ?? throw new ArgumentException("no gamepad button " + name);
            PendingInput.Add(() => control.Set(down));
        }

        /// <summary>Holds the gamepad's left (or right) stick at (x, y), each -1..1 with +y up; (0, 0) lets it go.</summary>
        public static void Stick(float x, float y, bool right = false)
        {
            var pad = Pad();
            var stick = right ? pad.rightStick : pad.leftStick;
            PendingInput.Add(() => stick.Set(new Vector2(x, y)));
        }

        public static Key ParseKey(string name)
        {
            if (KeyAliases.TryGetValue(name, out var alias)) return alias;
            if (name.Length == 1 && char.IsDigit(name[0])) name = "Digit" + name;
            if (Enum.TryParse(name, true, out Key key) && !int.TryParse(name, out _)) return key;
            throw new ArgumentException("no key " + name);
        }

        private static Gamepad Pad() =>
            Gamepad.current ?? (Gamepad.current = new Gamepad { layout = "Gamepad", description = new InputDeviceDescription { product = "Gamepad" } });

        private static ButtonControl PadControl(Gamepad p, string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "south": return p.buttonSouth;
                case "east": return p.buttonEast;
                case "west": return p.buttonWest;
                case "north": return p.buttonNorth;
                case "leftshoulder": return p.leftShoulder;
                case "rightshoulder": return p.rightShoulder;
                case "lefttrigger": return p.leftTrigger;
                case "righttrigger": return p.rightTrigger;
                case "leftstick": return p.leftStickButton;
                case "rightstick": return p.rightStickButton;
                case "start": return p.startButton;
                case "select": return p.selectButton;
                case "dpadup": return p.dpad.up;
                case "dpaddown": return p.dpad.down;
                case "dpadleft": return p.dpad.left;
                case "dpadright": return p.dpad.right;
                default: return null;
            }
        }

        private static void Post(Event e)
        {
            e.mousePosition = _mouse;
            e.modifiers = (HeldKeys.Contains(Key.LeftShift) || HeldKeys.Contains(Key.RightShift) ? EventModifiers.Shift : 0)
                | (HeldKeys.Contains(Key.LeftCtrl) || HeldKeys.Contains(Key.RightCtrl) ? EventModifiers.Control : 0)
                | (HeldKeys.Contains(Key.LeftAlt) || HeldKeys.Contains(Key.RightAlt) ? EventModifiers.Alt : 0);
            PendingEvents.Add(e);
        }

        // -------- the loop's parts --------

        private static bool Ready(MonoBehaviour b) => b.Started && b.isActiveAndEnabled;

        /// <summary>
        /// One OnGUI pass over the behaviours that have OnGUI, ordered by the GUI.depth each last set:
        /// a paint goes back to front (higher depth first), an input event front to back.
        /// </summary>
        private static void GuiPass(Event e, bool backToFront)
        {
            var all = MonoBehaviour.All.Where(b => b.Has(MonoBehaviour.Msg.OnGUI) && Ready(b));
            var ordered = (backToFront ? all.OrderByDescending(b => b.GuiDepth) : all.OrderBy(b => b.GuiDepth)).ToList();
            ImguiHost.BeginPass(e);
            try
            {
                foreach (var b in ordered)
                {
                    if (!Ready(b)) continue;
                    ImguiHost.BeginOnGUI(b);
                    b.Send(MonoBehaviour.Msg.OnGUI);
                    b.GuiDepth = GUI.depth;
                }
            }
            finally
            {
                ImguiHost.EndPass();
            }
        }

        private static void Call(MethodInfo method, object target)
        {
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        private static T[] Take<T>(List<T> list)
        {
            var items = list.ToArray();
            list.Clear();
            return items;
        }
    }
}
