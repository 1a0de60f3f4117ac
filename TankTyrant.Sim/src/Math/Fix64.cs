using System;

namespace TankTyrant.Sim.Math
{
    /// <summary>
    /// Signed fixed point, 32.32 in a long: a raw of 2^32 is 1.0. Every peer computes the same
    /// bits, which floats do not promise, so the match stays in lockstep.
    /// </summary>
    public readonly struct Fix64 : IEquatable<Fix64>
    {
        private const int FractionBits = 32;

        public readonly long Raw;

        public static readonly Fix64 Zero = new Fix64(0);
        public static readonly Fix64 One = new Fix64(1L << FractionBits);
        public static readonly Fix64 MaxValue = new Fix64(long.MaxValue);

        private Fix64(long raw)
        {
            Raw = raw;
        }

        public static Fix64 FromInt(int value) => new Fix64((long)value << FractionBits);

        /// <summary>numerator / denominator, rounded toward zero.</summary>
        public static Fix64 FromRatio(long numerator, long denominator)
            => new Fix64((long)(((Int128)numerator << FractionBits) / denominator));

        public static Fix64 Abs(Fix64 value) => value.Raw < 0 ? new Fix64(-value.Raw) : value;

        /// <summary>The whole part, rounded toward minus infinity (-0.5 gives -1).</summary>
        public int FloorToInt() => (int)(Raw >> FractionBits);

        /// <summary>Floor of the square root of a plain integer: 250000 gives 500.</summary>
        public static ulong IntegerSqrt(ulong value) => (ulong)Sqrt(value);

        /// <summary>Floor of the square root of a 128-bit integer, one result bit per round.</summary>
        internal static UInt128 Sqrt(UInt128 value)
        {
            UInt128 result = 0;
            UInt128 bit = (UInt128)1 << 126;
            while (bit > value) bit >>= 2;
            while (bit != 0)
            {
                if (value >= result + bit)
                {
                    value -= result + bit;
                    result = (result >> 1) + bit;
                }
                else
                {
                    result >>= 1;
                }
                bit >>= 2;
            }
            return result;
        }

        internal static Fix64 FromRaw(long raw) => new Fix64(raw);

        public static Fix64 operator +(Fix64 a, Fix64 b) => new Fix64(a.Raw + b.Raw);
        public static Fix64 operator -(Fix64 a, Fix64 b) => new Fix64(a.Raw - b.Raw);
        public static Fix64 operator -(Fix64 a) => new Fix64(-a.Raw);

        /// <summary>The 128-bit product is shifted back, which rounds toward minus infinity.</summary>
        public static Fix64 operator *(Fix64 a, Fix64 b) => new Fix64((long)(((Int128)a.Raw * b.Raw) >> FractionBits));

        /// <summary>Rounds toward zero.</summary>
        public static Fix64 operator /(Fix64 a, Fix64 b) => new Fix64((long)(((Int128)a.Raw << FractionBits) / b.Raw));

        public static Fix64 operator *(Fix64 a, int b) => new Fix64(a.Raw * b);
        public static Fix64 operator /(Fix64 a, int b) => new Fix64(a.Raw / b);

        public static bool operator ==(Fix64 a, Fix64 b) => a.Raw == b.Raw;
        public static bool operator !=(Fix64 a, Fix64 b) => a.Raw != b.Raw;
        public static bool operator <(Fix64 a, Fix64 b) => a.Raw < b.Raw;
        public static bool operator >(Fix64 a, Fix64 b) => a.Raw > b.Raw;
        public static bool operator <=(Fix64 a, Fix64 b) => a.Raw <= b.Raw;
        public static bool operator >=(Fix64 a, Fix64 b) => a.Raw >= b.Raw;

        public bool Equals(Fix64 other) => Raw == other.Raw;
        public override bool Equals(object obj) => obj is Fix64 other && Raw == other.Raw;
        public override int GetHashCode() => Raw.GetHashCode();
    }
}
