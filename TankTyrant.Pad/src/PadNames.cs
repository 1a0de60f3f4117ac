/*
 * Turns a logical button into the label shown for a given controller family, and guesses that
 * family from the device's description strings. Name gives None and the four D-pad directions the
 * same label for every family, then uses a per-family table; labels follow button position, so
 * South reads A on Xbox, Cross on PlayStation and B on Nintendo. The Steam Deck table only
 * overrides shoulders, triggers and stick clicks and takes every other label from the Xbox table.
 * Buttons that no table lists fall back to the enum name.
 */
using System;

namespace TankTyrant.Pad;

public enum PadFamily { Xbox, PlayStation, Nintendo, SteamDeck }

public static class PadNames
{
    public static string Name(PadButton b, PadFamily family) => b switch
    {
        PadButton.None => "—",
        PadButton.DpadUp => "D-pad Up",
        PadButton.DpadDown => "D-pad Down",
        PadButton.DpadLeft => "D-pad Left",
        PadButton.DpadRight => "D-pad Right",
        _ => family switch
        {
            PadFamily.PlayStation => b switch
            {
                PadButton.South => "Cross",
                PadButton.East => "Circle",
                PadButton.West => "Square",
                PadButton.North => "Triangle",
                PadButton.LeftShoulder => "L1",
                PadButton.RightShoulder => "R1",
                PadButton.LeftTrigger => "L2",
                PadButton.RightTrigger => "R2",
                PadButton.LeftStick => "L3",
                PadButton.RightStick => "R3",
                PadButton.Start => "Options",
                PadButton.Select => "Create",
                _ => b.ToString(),
            },
            PadFamily.Nintendo => b switch
            {
                PadButton.South => "B",
                PadButton.East => "A",
                PadButton.West => "Y",
                PadButton.North => "X",
                PadButton.LeftShoulder => "L",
                PadButton.RightShoulder => "R",
                PadButton.LeftTrigger => "ZL",
                PadButton.RightTrigger => "ZR",
                PadButton.LeftStick => "LS",
                PadButton.RightStick => "RS",
                PadButton.Start => "+",
                PadButton.Select => "-",
                _ => b.ToString(),
            },
            PadFamily.SteamDeck => b switch
            {
                PadButton.LeftShoulder => "L1",
                PadButton.RightShoulder => "R1",
                PadButton.LeftTrigger => "L2",
                PadButton.RightTrigger => "R2",
                PadButton.LeftStick => "L3",
                PadButton.RightStick => "R3",
                _ => XboxName(b),
            },
            _ => XboxName(b),
        },
    };

    /// <summary>
    /// Also serves PadFamily.Xbox and any family value the switch in Name does not list.
    /// </summary>
    static string XboxName(PadButton b) => b switch
    {
        PadButton.South => "A",
        PadButton.East => "B",
        PadButton.West => "X",
        PadButton.North => "Y",
        PadButton.LeftShoulder => "LB",
        PadButton.RightShoulder => "RB",
        PadButton.LeftTrigger => "LT",
        PadButton.RightTrigger => "RT",
        PadButton.LeftStick => "LS",
        PadButton.RightStick => "RS",
        PadButton.Start => "Menu",
        PadButton.Select => "View",
        _ => b.ToString(),
    };

    /// <summary>Pick a glyph family from the connected controller's layout, product and manufacturer.</summary>
    public static PadFamily Detect(string layout, string product, string manufacturer)
    {
        // Joining all three strings lets a keyword in any of them count, and lowercasing with the
        // invariant culture makes matching case-insensitive whatever the locale.
        var s = (layout + " " + product + " " + manufacturer).ToLowerInvariant();
        // Checks run in this order and the first hit wins, so text naming both a Steam Deck and
        // Sony yields SteamDeck; with no keyword the result is Xbox.
        if (s.Contains("steam deck") || s.Contains("steamdeck")) return PadFamily.SteamDeck;
        if (s.Contains("dualshock") || s.Contains("dualsense") || s.Contains("playstation") || s.Contains("sony")) return PadFamily.PlayStation;
        if (s.Contains("switch") || s.Contains("nintendo") || s.Contains("pro controller")) return PadFamily.Nintendo;
        return PadFamily.Xbox;
    }
}
