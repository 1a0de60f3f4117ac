using UnityEngine;
using TankTyrant.Pad;

namespace TankTyrant.Presentation.Game
{
    /// <summary>One answer to "what do I press here", whichever device wrote it, so the legend, the
    /// counters, the tutorial and the flash messages cannot disagree about what a chip says.</summary>
    public static class Prompts
    {
        /// <summary>Which pad button a rebindable action sits on. Start is always pause.</summary>
        public static PadButton PadFor(KeyBindings.Action a)
        {
            // A layout that has not been read yet is parsed from PlayerPrefs on first use here.
            PadLayout l = PadInput.Layout;
            switch (a)
            {
                case KeyBindings.Action.Fire:         return l.Get(PadAction.Fire);
                case KeyBindings.Action.AimUp:        return l.Get(PadAction.AimUp);
                case KeyBindings.Action.AimDown:      return l.Get(PadAction.AimDown);
                case KeyBindings.Action.SelfHeal:     return l.Get(PadAction.SelfHeal);
                case KeyBindings.Action.PartyHeal:
                case KeyBindings.Action.Teleport:
                case KeyBindings.Action.Dome:
                case KeyBindings.Action.AntiAir:
                // Every power action shares one pad button; which one fires depends on the tank in
                // use, not the layout.
                case KeyBindings.Action.Skip:         return l.Get(PadAction.AbilityWheel);
                case KeyBindings.Action.Emote1:
                case KeyBindings.Action.Emote2:
                case KeyBindings.Action.Emote3:
                case KeyBindings.Action.Emote4:
                case KeyBindings.Action.Emote5:       return l.Get(PadAction.EmoteWheel);
                case KeyBindings.Action.Pause:        return PadButton.Start;
                case KeyBindings.Action.CenterCamera: return l.Get(PadAction.CenterCamera);
                case KeyBindings.Action.LookAround:   return l.Get(PadAction.LookAround);
                case KeyBindings.Action.ZoomIn:       return l.Get(PadAction.ZoomIn);
                case KeyBindings.Action.ZoomOut:      return l.Get(PadAction.ZoomOut);
                default:                              return PadButton.None;
            }
        }

        public static string Text(KeyBindings.Action a)
        {
            if (PadInput.UsingPad)
            {
                PadButton b = PadFor(a);
                // Falls back to the keyboard name when an action has no pad button, so the prompt
                // is never empty.
                if (b != PadButton.None) return PadInput.Name(b);
            }
            return KeyBindings.Name(KeyBindings.Get(a, 0));
        }

        /// <summary>The little button chip painted in a corner: the key's name on a keyboard, the drawn
        /// badge on a pad.</summary>
        // null pad arg = take the action's own button; a caller that genuinely holds no pad action (the
        // hover hint) passes None so its self-suppression still means something.
        public static void Corner(Rect slot, KeyBindings.Action a, PadButton? pad = null)
        {
            // On touch builds there is no key to name and no pad button to draw.
            if (!PadInput.UsingPad)
            {
                // Draws nothing here, because a touch build's keyboard names would point at keys
                // the player does not have.
                if (TouchControls.On) return;
                UiKit.Text(new Rect(slot.x + 5, slot.y + 2, 30, 16),
                    KeyBindings.Name(KeyBindings.Get(a, 0)), 13, TextAnchor.UpperLeft, Color.white, 0f, UiKit.Heading);
                return;
            }

            PadButton b = pad ?? PadFor(a);
            // None covers both an unbound action and a caller that passed None, so neither draws
            // an empty badge.
            if (b == PadButton.None) return;

            // Height is fixed at 18 and the width comes from PadGlyph.Width, so external glyphs
            // keep their aspect.
            PadGlyph.Draw(new Rect(slot.x + 3, slot.y + 3, PadGlyph.Width(b, 18f), 18f), b);
        }
    }
}
