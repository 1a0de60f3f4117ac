/*
 * Value types the solver passes around: the result of a trace, a tank's hit-test circle, the
 * impact kinds, and the shell state that Step mutates in place through its ref parameter.
 */
using TankTyrant.Sim.Math;

namespace TankTyrant.Sim.Ballistics
{
    public struct Impact
    {
        public ImpactKind Kind;
        public FixVec2 Point;
        public int TankIndex;

        /// <summary>
        /// TankIndex −1 marks results that involve no tank. The Point of None is the default
        /// vector.
        /// </summary>
        public static readonly Impact None = new Impact { Kind = ImpactKind.None, TankIndex = -1 };
    }

    public struct HitCircle
    {
        public FixVec2 Center;
        public Fix64 Radius;
        public bool Active;
    }

    public enum ImpactKind
    {
        None,
        Terrain,
        Tank,
        Water,
        OutOfBounds,
        TimedOut,
        Pool,
    }

    public struct Projectile
    {
        public FixVec2 Position;
        public FixVec2 Velocity;
        public int AgeTicks;
        public int OwnerTank;
        public bool SplitsAtTop;
        public int SplitCount;
        public int GravityPermille;
        public bool Fragment;
        public int DiveGravityPermille;
        public int Id;
        public int AntiAirTried;
        public int InterceptAtAge;
        public int Shot;
        public bool Doubled;
    }
}
