using System;

namespace TankTyrant.Pad;

/// <summary>
/// Hold-to-activate, deterministic. Start/Update/Progress take an explicit `time`
/// so it can be driven by a fixed dt or by an unscaled clock. Call Update once per
/// frame and fire when it returns true.
/// </summary>
public sealed class HoldTimer
{
    public const float DefaultSeconds = 0.6f;

    public float Seconds { get; }
    public State Now { get; private set; } = State.Idle;

    /// <summary>
    /// A zero, negative or NaN duration falls back to the default, so Progress never divides by
    /// zero.
    /// </summary>
    public HoldTimer(float seconds = DefaultSeconds) => Seconds = seconds > 0 ? seconds : DefaultSeconds;

    public void Start(float time)
    {
        Now = State.Holding;
        // Restarting while already Holding or Done moves the start point, so the full duration
        // must pass again.
        _start = time;
    }

    public void Cancel() => Now = State.Idle;

    /// <summary>0 at start → 1 when fired; stays 1 until the button is released.</summary>
    public float Progress(float time) => Now switch
    {
        State.Holding => Math.Max(0f, Math.Min(1f, (time - _start) / Seconds)),
        State.Done    => 1f,
        _             => 0f,
    };

    /// <returns>true exactly once, on the frame the timeout completes. Re-arming waits for release.</returns>
    public bool Update(bool held, float time, out bool early)
    {
        early = false;
        switch (Now)
        {
            case State.Holding:
                // Letting go before the timeout reports early = true so the caller can tell a
                // short tap from a held press.
                if (!held) { Now = State.Idle; early = true; return false; }
                if (time - _start >= Seconds) { Now = State.Done; return true; }
                break;
            // Done waits for release, so a button still held after firing cannot start a second
            // hold.
            case State.Done:
                if (!held) Now = State.Idle;
                break;
        }
        return false;
    }

    float _start;

    public enum State { Idle, Holding, Done }
}
