namespace TankTyrant.Pad;

public enum NavDir { Up, Down, Left, Right }

public enum PadAction
{
    Fire, NextShot, PrevShot, AbilityWheel, SelfHeal, EmoteWheel,
    AimUp, AimDown, ZoomIn, ZoomOut, LookAround, CenterCamera
}

public enum PadButton
{
    /// <summary>
    /// None has to stay first, so default(PadButton) means unbound.
    /// </summary>
    None,
    /// <summary>
    /// Values are named by position rather than by the printed letter, because the letters differ
    /// between families.
    /// </summary>
    South, East, West, North,            // A B X Y (Cross Circle Square Triangle on PS)
    LeftShoulder, RightShoulder,         // LB RB
    LeftTrigger, RightTrigger,           // LT RT
    LeftStick, RightStick,               // L3 R3
    Start, Select,                       // Menu View (Options Create on PS)
    DpadUp, DpadDown, DpadLeft, DpadRight,
}
