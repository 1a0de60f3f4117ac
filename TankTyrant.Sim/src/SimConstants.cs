using TankTyrant.Sim.Math;

namespace TankTyrant.Sim
{
    /// <summary>The physics numbers of a match, in world units (one unit is two terrain pixels) and seconds.</summary>
    public static class SimConstants
    {
        private const int TicksPerSecond = 60;

        /// <summary>Seconds per tick.</summary>
        public static readonly Fix64 Dt = Fix64.FromRatio(1, TicksPerSecond);

        /// <summary>Downward acceleration, units/s²; a positive number subtracted from Y.</summary>
        public static readonly Fix64 Gravity = Fix64.FromInt(200);

        /// <summary>Launch speed at power 100, units/s.</summary>
        public static readonly Fix64 MaxLaunchSpeed = Fix64.FromInt(400);

        /// <summary>Horizontal acceleration per wind point (0–20), units/s².</summary>
        public static readonly Fix64 WindAccelerationPerPoint = Fix64.FromInt(2);

        /// <summary>Height in units at which the wind reaches twice its ground strength.</summary>
        private const int WindDoublingHeight = 1000;

        /// <summary>Wind factor at height y: 1 at the bottom of the map, rising to 2 at 1000 units and above.</summary>
        public static Fix64 WindAtHeight(Fix64 y)
        {
            Fix64 top = Fix64.FromInt(WindDoublingHeight);
            if (y <= Fix64.Zero) return Fix64.One;
            if (y >= top) return Fix64.FromInt(2);
            return Fix64.One + y / top;
        }
    }
}
