using System;

namespace TankTyrant.Pad;

/// <summary>
/// Aim ramp: deadzone 0.2, then a quadratic rate from 1.5 deg/s just outside it to
/// 45 at the edge. Returns whole-degree steps, carrying the fraction across frames.
/// </summary>
public sealed class AimStick
{
    public const float DeadZone = 0.2f;
    public const float MaxRate = 45f;

    float _carry;

    /// <summary>
    /// `stick` is the signed axis (-1..1). Inside the deadzone, or with no elapsed time,
    /// the carried fraction is dropped and no step is made.
    /// </summary>
    public int Step(float stick, float dt)
    {
        float a = Math.Abs(stick);
        // A NaN stick fails this comparison and passes through.
        if (a < DeadZone || dt <= 0f)
        {
            _carry = 0f;
            return 0;
        }
        // For example, a tilt of 0.6 gives norm 0.5 and a rate of 1.5 + 43.5 × 0.25 = 12.375
        // deg/s.
        float norm = Math.Min(1f, (a - DeadZone) / (1f - DeadZone));
        float rate = (1.5f + 43.5f * norm * norm) * Math.Sign(stick);
        _carry += rate * dt;
        // Casting truncates toward zero, so the carried fraction keeps its sign and a negative
        // tilt produces symmetric negative steps.
        int step = (int)_carry;
        _carry -= step;
        return step;
    }

    public void Clear() => _carry = 0f;
}
