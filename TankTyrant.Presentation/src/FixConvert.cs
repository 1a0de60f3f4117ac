/*
 * Converts the sim's fixed-point values into Unity floats for drawing.
 */
using TankTyrant.Sim.Math;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public static class FixConvert
    {
        /// <summary>
        /// Raw carries 32 fraction bits, so dividing by 2^32 maps a Raw of 2^31 to 0.5.
        /// </summary>
        public static float ToFloat(this Fix64 value) => value.Raw / 4294967296f;

        public static Vector2 ToVector2(this FixVec2 value) => new Vector2(value.X.ToFloat(), value.Y.ToFloat());

        /// <summary>The sim's angle steps as the presentation's degrees.</summary>
        public static float ToDegrees(this Angle angle) => angle.Steps / 16f;
    }
}
