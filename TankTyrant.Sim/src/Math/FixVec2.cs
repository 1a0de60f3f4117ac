using System;

namespace TankTyrant.Sim.Math
{
    /// <summary>A point or velocity in world units; Y grows upward.</summary>
    public readonly struct FixVec2 : IEquatable<FixVec2>
    {
        public readonly Fix64 X;
        public readonly Fix64 Y;

        public FixVec2(Fix64 x, Fix64 y)
        {
            X = x;
            Y = y;
        }

        /// <summary>The vector of this length pointing at the angle (counter-clockwise from +X).</summary>
        public static FixVec2 FromAngle(Angle angle, Fix64 length)
            => new FixVec2(Trig.Cos(angle) * length, Trig.Sin(angle) * length);

        public Fix64 LengthSquared => X * X + Y * Y;

        /// <summary>Taken from the raw parts in 128 bits, so long vectors neither overflow nor lose bits.</summary>
        public Fix64 Length
            => Fix64.FromRaw((long)Fix64.Sqrt((UInt128)((Int128)X.Raw * X.Raw) + (UInt128)((Int128)Y.Raw * Y.Raw)));

        public static FixVec2 operator +(FixVec2 a, FixVec2 b) => new FixVec2(a.X + b.X, a.Y + b.Y);
        public static FixVec2 operator -(FixVec2 a, FixVec2 b) => new FixVec2(a.X - b.X, a.Y - b.Y);
        public static FixVec2 operator *(FixVec2 a, Fix64 b) => new FixVec2(a.X * b, a.Y * b);
        public static bool operator ==(FixVec2 a, FixVec2 b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(FixVec2 a, FixVec2 b) => !(a == b);

        public bool Equals(FixVec2 other) => this == other;
        public override bool Equals(object obj) => obj is FixVec2 other && this == other;
        public override int GetHashCode() => HashCode.Combine(X, Y);
    }
}
