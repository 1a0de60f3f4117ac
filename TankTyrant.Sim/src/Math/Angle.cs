namespace TankTyrant.Sim.Math
{
    /// <summary>
    /// A direction in steps of 1/16 degree (5760 a turn), counter-clockwise from +X, always kept
    /// in [0, 5760).
    /// </summary>
    public readonly struct Angle
    {
        internal const int StepsPerDegree = 16;
        internal const int FullTurn = 360 * StepsPerDegree;

        public readonly int Steps;

        private Angle(int steps)
        {
            Steps = (steps % FullTurn + FullTurn) % FullTurn;
        }

        /// <summary>Whole degrees, 0–359.</summary>
        public int Degrees => Steps / StepsPerDegree;

        /// <summary>Negative and large values wrap: -30 is 330.</summary>
        public static Angle FromDegrees(int degrees) => new Angle(degrees % 360 * StepsPerDegree);

        internal static Angle FromSteps(int steps) => new Angle(steps);

        /// <summary>The same direction seen in a mirror standing on the Y axis: 180° minus the angle.</summary>
        public Angle MirrorHorizontal() => new Angle(FullTurn / 2 - Steps);

        public static Angle operator +(Angle a, Angle b) => new Angle(a.Steps + b.Steps);
    }
}
