using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using TankTyrant.Pad;
using TankTyrant.Presentation.Platform;

namespace TankTyrant.Presentation.Game
{
    /// <summary>Live controller state, polled once per frame (which is what every per-frame caller already
    /// wants: a held button moves the camera, a pressed button acts once).</summary>
    public sealed class PadInput : MonoBehaviour
    {
        // -------- state --------

        public static bool UsingPad { get; private set; }            // shows the icon legend instead of desktop keys
        public static PadFamily Family { get; private set; }

        public static Gamepad Pad => Gamepad.current;

        // -------- polling --------

        // The pad layout is kept under its own key, apart from the keyboard bindings.
        const string LayoutPref = "tt.pad.layout";
        static PadLayout _layout;

        public static PadLayout Layout
            => _layout ?? (_layout = PadLayout.Parse(UnityEngine.PlayerPrefs.GetString(LayoutPref, "")));

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Skipped in batch mode, so headless runs never create the object or a glyph source;
            // the instance check stops a second copy.
            if (Application.isBatchMode || _instance != null) return;
            var go = new GameObject("PadInput");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<PadInput>();

            // Real controller glyphs where Steam Input can supply them. Set once; PadGlyph reads it after.
            if (PadGlyph.Source == null) PadGlyph.Source = SteamInputGlyphs.Create();
        }

        /// <summary>Bind one action to a button and keep it, if the layout accepts the change.</summary>
        public static void Bind(PadAction action, PadButton button)
        {
            // A rejected change is neither applied nor saved.
            if (!Layout.Set(action, button)) return;
            SaveLayout();
        }

        public static void ResetLayout()
        {
            Layout.Reset();
            SaveLayout();
        }

        static void SaveLayout()
        {
            PlayerPrefs.SetString(LayoutPref, Layout.Serialize());
            PlayerPrefs.Save();   // not on OnApplicationQuit: autosave loses this on Editor/iOS/WebGL
        }

        // -------- vocabulary --------

        public static ButtonControl Control(PadButton b)
        {
            var p = Pad;
            if (p == null) return null;
            switch (b)
            {
                case PadButton.South:      return p.buttonSouth;
                case PadButton.East:       return p.buttonEast;
                case PadButton.West:       return p.buttonWest;
                case PadButton.North:      return p.buttonNorth;
                case PadButton.LeftShoulder:         return p.leftShoulder;
                case PadButton.RightShoulder:         return p.rightShoulder;
                case PadButton.LeftTrigger:         return p.leftTrigger;
                case PadButton.RightTrigger:         return p.rightTrigger;
                case PadButton.LeftStick:         return p.leftStickButton;
                case PadButton.RightStick:         return p.rightStickButton;
                case PadButton.Start:      return p.startButton;
                case PadButton.Select:     return p.selectButton;
                case PadButton.DpadUp:     return p.dpad.up;
                case PadButton.DpadDown:   return p.dpad.down;
                case PadButton.DpadLeft:   return p.dpad.left;
                case PadButton.DpadRight:  return p.dpad.right;
                default:                   return null;
            }
        }

        public static bool Held(PadButton b)     => Control(b)?.isPressed ?? false;
        public static bool Pressed(PadButton b)  => Control(b)?.wasPressedThisFrame ?? false;
        public static bool Released(PadButton b) => Control(b)?.wasReleasedThisFrame ?? false;

        /// <summary>Whatever button the current layout put this action on.</summary>
        public static bool Held(PadAction a)     => Held(Layout.Get(a));
        public static bool Pressed(PadAction a)  => Pressed(Layout.Get(a));
        public static bool Released(PadAction a) => Released(Layout.Get(a));

        // -------- navigation --------

        public static bool MenuPressed => Pressed(PadButton.Start);
        public static bool BackPressed => Pressed(PadButton.East);

        public static UnityEngine.Vector2 LeftStick  => Pad?.leftStick.ReadValue()  ?? UnityEngine.Vector2.zero;
        public static UnityEngine.Vector2 RightStick => Pad?.rightStick.ReadValue() ?? UnityEngine.Vector2.zero;

        // -------- labels --------

        /// <summary>The first button pressed this update, if any.</summary>
        public static PadButton PressedNow()
        {
            if (Pad == null) return PadButton.None;
            // Walks the enum from South to DpadRight, so the enum order decides which button wins
            // when several go down in the same frame.
            for (PadButton b = PadButton.South; b <= PadButton.DpadRight; b++)
                if (Pressed(b)) return b;
            return PadButton.None;
        }

        public static string Name(PadButton b) => PadNames.Name(b, Family);
        public static string Name(PadAction a) => Name(Layout.Get(a));

        /// <summary>The d-pad or left stick as one stepping direction for the menus: once on the press,
        /// then repeating while held.</summary>
        public static NavDir? MenuStep { get; private set; }

        NavDir? ReadDirection()
        {
            var p = Pad;
            if (p == null) return null;
            // D-pad wins over the stick.
            if (p.dpad.up.isPressed)    return NavDir.Up;
            if (p.dpad.down.isPressed)  return NavDir.Down;
            if (p.dpad.left.isPressed)  return NavDir.Left;
            if (p.dpad.right.isPressed) return NavDir.Right;

            Vector2 s = p.leftStick.ReadValue();
            // Below 0.55 the stick is treated as centred, so a slight drift does not step the
            // menu.
            if (s.magnitude < 0.55f) return null;
            return Mathf.Abs(s.x) > Mathf.Abs(s.y)
                ? (s.x > 0 ? NavDir.Right : NavDir.Left)
                : (s.y > 0 ? NavDir.Up : NavDir.Down);   // InputSystem's Up is +y
        }

        // -------- rumble --------

        static PadInput _instance;
        float _repeatAt;
        NavDir? _held;

        /// <summary>One short pulse on the current pad. Never loops; the timed stop in Update ends it.</summary>
        public static void Rumble(float low, float high, float seconds)
        {
            Gamepad p = Pad;
            if (_instance == null || p == null || !UsingPad || !GameSettings.Rumble) return;
            // Reduce Screen Shake also tones haptics down, to about a third of the strength.
            float k = GameSettings.ReduceShake ? 0.35f : 1f;
            p.SetMotorSpeeds(Mathf.Clamp01(low * k), Mathf.Clamp01(high * k));
            _instance._rumbling = true;
            // Max keeps the longer of two overlapping pulses, so a short pulse cannot cut off a
            // longer one already running.
            _instance._rumbleUntil = Mathf.Max(_instance._rumbleUntil, Time.unscaledTime + seconds);
        }

        static void StopRumble()
        {
            // The stop is unconditional on the device; only the window is our own.
            Pad?.SetMotorSpeeds(0f, 0f);
            if (_instance != null) _instance._rumbling = false;
        }

        float _rumbleUntil;
        bool  _rumbling;

        void Update()
        {
            Gamepad p = Pad;
            // Any pad press, or a stick pushed past 0.5, switches the prompts to the pad.
            if (p != null && (AnyPadButton(p) || p.leftStick.ReadValue().magnitude > 0.5f || p.rightStick.ReadValue().magnitude > 0.5f))
            {
                // Family is detected only on the switch to pad, not every frame, so it stays fixed
                // until keyboard or mouse takes over.
                if (!UsingPad)
                    Family = SteamService.OnSteamDeck
                        ? PadFamily.SteamDeck
                        : PadNames.Detect(p.layout, p.description.product, p.description.manufacturer);
                UsingPad = true;
            }
            else if (UsingPad && OtherInput()) UsingPad = false;

            var dir = ReadDirection();
            // MenuStep is cleared every frame, so it is non-null only on the frames that step.
            MenuStep = null;
            // A new direction steps at once and then waits 0.35 s; holding the same direction
            // repeats every 0.11 s. Release resets the timer.
            if (dir != _held)
            {
                _held = dir;
                if (dir.HasValue) { MenuStep = dir; _repeatAt = Time.unscaledTime + 0.35f; }
            }
            else if (dir.HasValue && Time.unscaledTime >= _repeatAt)
            {
                MenuStep = dir; _repeatAt = Time.unscaledTime + 0.11f;
            }

            // Unscaled time lets a pulse end while the game is paused with timeScale 0.
            if (_rumbling && Time.unscaledTime >= _rumbleUntil) StopRumble();
            // Runs after MenuStep is set, so navigation reads this frame's step.
            UiNav.Tick();
        }

        /// <summary>
        /// Motors keep spinning while the window is unfocused, so any pulse is stopped when focus
        /// is lost.
        /// </summary>
        void OnApplicationFocus(bool focus) { if (!focus && _rumbling) StopRumble(); }
        void OnDestroy()                    { if (_rumbling) StopRumble(); }

        static bool AnyPadButton(Gamepad pad)
        {
            // Same truth as the Pressed() query -- one switch, not a second pad->bit table to forget
            // when a button is added.
            for (PadButton b = PadButton.South; b <= PadButton.DpadRight; b++)
                if (Pressed(b)) return true;
            return false;
        }

        static bool OtherInput()
        {
            var k = Keyboard.current;  if (k != null && k.anyKey.wasPressedThisFrame) return true;
            var m = Mouse.current;     if (m != null && (m.leftButton.wasPressedThisFrame ||
                                           m.rightButton.wasPressedThisFrame || m.delta.ReadValue().sqrMagnitude > 16 ||
                                           m.scroll.ReadValue().sqrMagnitude > 0.01f)) return true;
            return false;
        }
    }
}
