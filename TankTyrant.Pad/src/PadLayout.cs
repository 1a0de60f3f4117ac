/*
 * Keeps a mapping from each game action to one gamepad button, starting from a fixed default
 * table, and converts it to and from a short text form. Set is the one path that changes a single
 * binding, used both for direct edits and by Parse, so reserved buttons are refused and each
 * button stays on at most one action either way. Serialize writes only differences from Defaults,
 * and Parse builds on a fresh default layout, so entries left out fall back to their defaults.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TankTyrant.Pad;

public sealed class PadLayout
{
    public static readonly PadAction[] All = (PadAction[])Enum.GetValues(typeof(PadAction));

    /// <summary>
    /// Has an entry for every PadAction, so the Defaults[a] lookup in Serialize cannot miss; an
    /// action added to the enum needs an entry here too.
    /// </summary>
    public static readonly IReadOnlyDictionary<PadAction, PadButton> Defaults = new Dictionary<PadAction, PadButton>
    {
        [PadAction.Fire] = PadButton.South,
        [PadAction.NextShot] = PadButton.RightShoulder,
        [PadAction.PrevShot] = PadButton.LeftShoulder,
        [PadAction.AbilityWheel] = PadButton.North,
        [PadAction.SelfHeal] = PadButton.West,
        [PadAction.EmoteWheel] = PadButton.Select,
        [PadAction.AimUp] = PadButton.RightTrigger,
        [PadAction.AimDown] = PadButton.LeftTrigger,
        [PadAction.ZoomIn] = PadButton.DpadUp,
        [PadAction.ZoomOut] = PadButton.DpadDown,
        [PadAction.LookAround] = PadButton.RightStick,
        [PadAction.CenterCamera] = PadButton.LeftStick,
    };

    // Buttons that can never be bound to an action.
    public static bool Reserved(PadButton b) =>
        b == PadButton.Start || b == PadButton.East || b == PadButton.DpadLeft || b == PadButton.DpadRight;

    readonly Dictionary<PadAction, PadButton> _buttons = new();

    public PadLayout()
    {
        foreach (var kv in Defaults)
            _buttons[kv.Key] = kv.Value;
    }

    public PadButton Get(PadAction action) => _buttons.TryGetValue(action, out var b) ? b : PadButton.None;

    /// <summary>Which action (if any) is bound to this button.</summary>
    public PadAction? ActionOn(PadButton button)
    {
        // Unbound actions hold None, so matching None would return whichever unbound action the
        // loop met first.
        if (button == PadButton.None) return null;
        foreach (var kv in _buttons)
            if (kv.Value == button) return kv.Key;
        return null;
    }

    /// <summary>Bind an action; None clears; reserved buttons are refused; if another action had this button, it becomes unbound.</summary>
    public bool Set(PadAction action, PadButton button)
    {
        if (Reserved(button)) return false;
        if (button != PadButton.None)
        {
            // Clears any other action on the same button before assigning; with defaults,
            // Set(SelfHeal, South) leaves Fire as None and frees West.
            foreach (var other in All)
                if (other != action && Get(other) == button)
                    _buttons[other] = PadButton.None;
        }
        _buttons[action] = button;
        return true;
    }

    public void Reset()
    {
        foreach (var kv in Defaults)
            _buttons[kv.Key] = kv.Value;
    }

    // Format: "Fire=West;NextShot=None;..."  Only non-default bindings are written.
    // Unknown keys ignored; missing keys keep defaults.
    public string Serialize()
    {
        var sb = new StringBuilder();
        foreach (var a in All)
        {
            // A default layout serializes to an empty string; after Set(SelfHeal, South) the
            // output is "Fire=None;SelfHeal=South", in enum order.
            if (Get(a) == Defaults[a])
                continue;
            if (sb.Length > 0) sb.Append(';');
            sb.Append(a).Append('=').Append(Get(a));
        }
        return sb.ToString();
    }

    public static PadLayout Parse(string? text)
    {
        var layout = new PadLayout();
        if (string.IsNullOrWhiteSpace(text))
            return layout;
        foreach (var part in text.Split(';'))
        {
            int eq = part.IndexOf('=');
            // Skips parts with no '=' and parts with nothing before the '='.
            if (eq <= 0) continue;
            var key = part.Substring(0, eq).Trim();
            var val = part.Substring(eq + 1).Trim();
            // Enum.TryParse also accepts numeric text, so IsDefined and IsNumber together keep
            // text such as "3" or "-1" from becoming a binding.
            if (Enum.TryParse<PadAction>(key, ignoreCase: false, out var a) && Enum.IsDefined(typeof(PadAction), a) && !IsNumber(key) &&
                Enum.TryParse<PadButton>(val, ignoreCase: false, out var b) && Enum.IsDefined(typeof(PadButton), b) && !IsNumber(val))
            {
                // The result of Set is ignored: an entry naming a reserved button is dropped and
                // that action keeps its default, and a later entry for the same button unbinds the
                // earlier action.
                layout.Set(a, b);
            }
        }
        return layout;
    }

    static bool IsNumber(string s) => s.Length > 0 && (char.IsDigit(s[0]) || s[0] == '-');
}
