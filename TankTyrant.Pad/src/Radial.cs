using System;

namespace TankTyrant.Pad;

/// <summary>Radial picker: clockwise from noon, right = next.</summary>
public static class Radial
{
    /// <summary>
    /// Pick a slot from the right stick. `x` right positive, `y` up positive.
    /// Ring selection: clockwise, right = next, top = first.
    /// Inside the deadzone → -1 (keep current).
    /// </summary>
    public static int Pick(float x, float y, int count, float deadZone = 0.5f)
    {
        if (count <= 0) return -1;
        if (x * x + y * y < deadZone * deadZone) return -1;
        // Atan2(x, y) with the arguments swapped measures clockwise from up instead of
        // counter-clockwise from right.
        double deg = Math.Atan2(x, y) * 180.0 / Math.PI; // 0=up, 90=right
        if (deg < 0) deg += 360;
        double per = 360.0 / count;
        // Adding half a slot centres each slot on its direction. With 4 slots, 0-44.99 degrees
        // picks 0 and 45 picks 1. The final % count folds angles near 360 back to slot 0.
        return (int)Math.Floor((deg + per / 2) / per) % count;
    }

    /// <summary>Stick direction (up positive) for slot i of count, clockwise from noon.</summary>
    public static (float x, float y) Direction(int i, int count)
    {
        // A count of zero gives NaN components.
        double a = (double)i * 2 * Math.PI / count;
        return ((float)Math.Sin(a), (float)Math.Cos(a));
    }
}
