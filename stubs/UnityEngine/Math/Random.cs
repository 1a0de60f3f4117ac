// Stand-in for the engine: the shared random source for presentation effects; seeded alike every run.
using System;

namespace UnityEngine
{
    public static class Random
    {
        private static readonly System.Random _rng = new System.Random(12345);

        /// <summary>In [0, 1], both ends included.</summary>
        public static float value => (float)(_rng.Next(0, 16777217) / 16777216.0);

        /// <summary>Both ends included.</summary>
        public static float Range(float minInclusive, float maxInclusive)
            => minInclusive + (maxInclusive - minInclusive) * value;

        /// <summary>Max excluded; min when the range is empty.</summary>
        public static int Range(int minInclusive, int maxExclusive)
            => maxExclusive <= minInclusive ? minInclusive : _rng.Next(minInclusive, maxExclusive);

        /// <summary>Uniform over the unit disc.</summary>
        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = _rng.NextDouble() * Math.PI * 2.0, r = Math.Sqrt(_rng.NextDouble());
                return new Vector2((float)(Math.Cos(angle) * r), (float)(Math.Sin(angle) * r));
            }
        }
    }
}
