using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// The keyboard map: two keys for each action, rebound in Settings ▸ Controls and kept in
    /// PlayerPrefs. Only bindings that differ from the defaults are saved, so a player who never
    /// touched an action keeps its default. The on-screen touch buttons press the same actions.
    /// </summary>
    public static class KeyBindings
    {
        /// <summary>In the order the settings list shows them. Emote1..Emote5 stay consecutive: the HUD
        /// counts from Emote1.</summary>
        public enum Action
        {
            DriveLeft, DriveRight, AimUp, AimDown, Fire,
            Shot1, Shot2, Special, SelfHeal, PartyHeal, Teleport, Dome, AntiAir,
            Skip, Pause, ZoomIn, ZoomOut, LookAround, CenterCamera, NeonSign,
            Emote1, Emote2, Emote3, Emote4, Emote5,
        }

        public static readonly Action[] All = (Action[])Enum.GetValues(typeof(Action));

        // The pad layout is kept under its own key (PadInput); this one holds the keyboard's.
        private const string Pref = "tt.keys";

        // The action bar's eight slots (shots, items, abilities) sit on 1–8.
        private static readonly Dictionary<Action, (Key, Key)> Defaults = new Dictionary<Action, (Key, Key)>
        {
            [Action.DriveLeft] = (Key.LeftArrow, Key.A),
            [Action.DriveRight] = (Key.RightArrow, Key.D),
            [Action.AimUp] = (Key.UpArrow, Key.W),
            [Action.AimDown] = (Key.DownArrow, Key.S),
            [Action.Fire] = (Key.Space, Key.None),
            [Action.Shot1] = (Key.Digit1, Key.None),
            [Action.Shot2] = (Key.Digit2, Key.None),
            [Action.Special] = (Key.Digit3, Key.None),
            [Action.SelfHeal] = (Key.Digit4, Key.None),
            [Action.PartyHeal] = (Key.Digit5, Key.None),
            [Action.Teleport] = (Key.Digit6, Key.None),
            [Action.Dome] = (Key.Digit7, Key.None),
            [Action.AntiAir] = (Key.Digit8, Key.None),
            [Action.Skip] = (Key.Tab, Key.None),
            [Action.Pause] = (Key.P, Key.None),
            [Action.ZoomIn] = (Key.Equals, Key.NumpadPlus),
            [Action.ZoomOut] = (Key.Minus, Key.NumpadMinus),
            [Action.LookAround] = (Key.L, Key.None),
            [Action.CenterCamera] = (Key.C, Key.None),
            [Action.NeonSign] = (Key.N, Key.None),
            [Action.Emote1] = (Key.F1, Key.None),
            [Action.Emote2] = (Key.F2, Key.None),
            [Action.Emote3] = (Key.F3, Key.None),
            [Action.Emote4] = (Key.F4, Key.None),
            [Action.Emote5] = (Key.F5, Key.None),
        };

        /// <summary>Keys with a fixed meaning on every screen: Escape opens the settings and cancels,
        /// Enter confirms and sends chat, Backspace and Delete clear a binding while rebinding.</summary>
        private static readonly HashSet<Key> Fixed = new HashSet<Key>
        {
            Key.Escape, Key.Enter, Key.NumpadEnter, Key.Backspace, Key.Delete,
        };

        private static readonly Key[] Keys = (Key[])Enum.GetValues(typeof(Key));
        private static Dictionary<Action, Key[]> _map;
        private static string _read;

        /// <summary>The key in an action's slot (0 or 1); Key.None when the slot is empty.</summary>
        public static Key Get(Action a, int slot = 0) => Map[a][slot];

        /// <summary>Binds a key to an action's slot (Key.None clears it) and saves the map.</summary>
        public static void Set(Action a, int slot, Key key)
        {
            Map[a][slot] = key;
            var sb = new StringBuilder();
            foreach (var action in All)
            {
                var (first, second) = Defaults[action];
                var keys = _map[action];
                if (keys[0] == first && keys[1] == second) continue;
                if (sb.Length > 0) sb.Append(';');
                sb.Append(action).Append('=').Append(keys[0]).Append(',').Append(keys[1]);
            }
            _read = sb.ToString();
            PlayerPrefs.SetString(Pref, _read);
            PlayerPrefs.Save();
        }

        /// <summary>Every action back on its default keys.</summary>
        public static void ResetAll()
        {
            PlayerPrefs.DeleteKey(Pref);
            PlayerPrefs.Save();
            _map = null;
        }

        /// <summary>A key that cannot be bound, because it keeps its fixed meaning.</summary>
        public static bool Reserved(Key key) => Fixed.Contains(key);

        public static bool Held(Action a) => Any(a, k => k.isPressed) || TouchControls.Held(a);
        public static bool Pressed(Action a) => Any(a, k => k.wasPressedThisFrame) || TouchControls.Pressed(a);
        public static bool Released(Action a) => Any(a, k => k.wasReleasedThisFrame) || TouchControls.Released(a);

        /// <summary>The key pressed this frame, for a rebinding that waits for one; Key.None when none was.</summary>
        public static Key PressedNow()
        {
            var kb = Keyboard.current;
            if (kb == null) return Key.None;
            foreach (var key in Keys)
                if (key != Key.None && kb[key].wasPressedThisFrame) return key;
            return Key.None;
        }

        /// <summary>The short name a key chip shows.</summary>
        public static string Name(Key key)
        {
            switch (key)
            {
                case Key.None: return "—";
                case Key.Space: return GameText.Get("key.space");
                case Key.LeftArrow: return "←";
                case Key.RightArrow: return "→";
                case Key.UpArrow: return "↑";
                case Key.DownArrow: return "↓";
                case Key.Equals: return "=";
                case Key.Minus: return "-";
                case Key.NumpadPlus: return "Num +";
                case Key.NumpadMinus: return "Num -";
            }
            var name = key.ToString();
            if (name.StartsWith("Digit", StringComparison.Ordinal)) return name.Substring(5);
            if (name.StartsWith("Numpad", StringComparison.Ordinal)) return "Num " + name.Substring(6);
            return name;
        }

        private static bool Any(Action a, Func<UnityEngine.InputSystem.Controls.KeyControl, bool> state)
        {
            var kb = Keyboard.current;
            if (kb == null) return false;
            foreach (var key in Map[a])
                if (key != Key.None && state(kb[key])) return true;
            return false;
        }

        /// <summary>The map, read again whenever the saved text is not the one last read (a reset,
        /// or a new start).</summary>
        private static Dictionary<Action, Key[]> Map
        {
            get
            {
                var saved = PlayerPrefs.GetString(Pref, "");
                if (_map != null && saved == _read) return _map;
                _read = saved;
                _map = new Dictionary<Action, Key[]>();
                foreach (var a in All) _map[a] = new[] { Defaults[a].Item1, Defaults[a].Item2 };
                foreach (var entry in saved.Split(';'))
                {
                    var parts = entry.Split('=', ',');
                    if (parts.Length == 3 && Enum.TryParse(parts[0], out Action a)
                        && Enum.TryParse(parts[1], out Key first) && Enum.TryParse(parts[2], out Key second))
                        _map[a] = new[] { first, second };
                }
                return _map;
            }
        }
    }
}
