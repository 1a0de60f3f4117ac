/*
 * Rate-limits haptic requests: `Play` returns early unless `Supported` and the vibration setting
 * are on, and drops any request within 0.08 seconds of the last one.
 */
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public static class Haptics
    {
        public enum Strength : int { Light, Medium, Heavy }

        public static bool Supported => false;

        static float _lastAt = -10f;

        public static void Play(Strength strength)
        {
            if (!Supported || !GameSettings.Vibration) return;
            if (Time.unscaledTime - _lastAt < 0.08f) return;
            _lastAt = Time.unscaledTime;
        }
    }
}
