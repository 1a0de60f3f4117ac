namespace TankTyrant.Sim.Math
{
    /// <summary>
    /// PCG32 (XSH-RR): a 64-bit state and a stream picked by the caller, so each part of the game
    /// draws from its own sequence and every peer with the same seed draws the same numbers.
    /// A mutable struct: pass it by ref to advance the caller's copy.
    /// </summary>
    public struct Pcg32
    {
        private const ulong Multiplier = 6364136223846793005UL;

        private ulong _state;
        private readonly ulong _increment;

        public Pcg32(ulong seed, ulong stream)
        {
            _state = 0;
            _increment = (stream << 1) | 1UL;
            NextUInt();
            _state += seed;
            NextUInt();
        }

        public ulong State => _state;

        private uint NextUInt()
        {
            ulong old = _state;
            _state = old * Multiplier + _increment;
            uint xorShifted = (uint)(((old >> 18) ^ old) >> 27);
            int rotation = (int)(old >> 59);
            return (xorShifted >> rotation) | (xorShifted << (-rotation & 31));
        }

        /// <summary>Uniform in [0, maxExclusive); 0 when maxExclusive is 0 or less.</summary>
        public int NextInt(int maxExclusive) => NextInt(0, maxExclusive);

        /// <summary>Uniform in [min, maxExclusive); <paramref name="min"/> when the range is empty.</summary>
        public int NextInt(int min, int maxExclusive)
        {
            if (maxExclusive <= min) return min;
            uint range = (uint)((long)maxExclusive - min);
            // Draws below the threshold are redrawn so that every value is equally likely.
            uint threshold = (uint)(0x100000000UL % range);
            uint draw;
            do draw = NextUInt(); while (draw < threshold);
            return (int)(min + (long)(draw % range));
        }
    }
}
