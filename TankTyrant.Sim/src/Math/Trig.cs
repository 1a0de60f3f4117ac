using System;

namespace TankTyrant.Sim.Math
{
    /// <summary>
    /// Sine, cosine and arctangent on <see cref="Angle"/> steps. The table is built with integer
    /// arithmetic only, so every machine gets the same bits.
    /// </summary>
    public static class Trig
    {
        private const int Quarter = Angle.FullTurn / 4;
        /// <summary>Pi with 60 fraction bits.</summary>
        private const long Pi60 = 3622009729038561421;

        /// <summary>Sine of 0..90 degrees, one entry a step, as Fix64 raws.</summary>
        private static readonly long[] QuarterSine = BuildTable();

        private static long[] BuildTable()
        {
            var table = new long[Quarter + 1];
            for (int s = 0; s <= Quarter; s++)
            {
                // Taylor series in 60-bit fixed point; by the 14th term x^27/27! is below 2^-60.
                Int128 x = (Int128)Pi60 * s / (Angle.FullTurn / 2);
                Int128 x2 = (x * x) >> 60;
                Int128 term = x, sum = x;
                for (int k = 1; k < 14; k++)
                {
                    term = -(term * x2 >> 60) / ((2 * k) * (2 * k + 1));
                    sum += term;
                }
                // Rounded to 32 fraction bits.
                table[s] = (long)((sum + ((Int128)1 << 27)) >> 28);
            }
            return table;
        }

        internal static Fix64 Sin(Angle angle)
        {
            int s = angle.Steps;
            if (s <= Quarter) return Fix64.FromRaw(QuarterSine[s]);
            if (s <= 2 * Quarter) return Fix64.FromRaw(QuarterSine[2 * Quarter - s]);
            if (s <= 3 * Quarter) return Fix64.FromRaw(-QuarterSine[s - 2 * Quarter]);
            return Fix64.FromRaw(-QuarterSine[4 * Quarter - s]);
        }

        internal static Fix64 Cos(Angle angle) => Sin(Angle.FromSteps(angle.Steps + Quarter));

        /// <summary>The angle of the point (x, y) seen from the origin, to the step below it; (0, 0) gives 0.</summary>
        public static Angle Atan2(Fix64 y, Fix64 x)
        {
            long ay = System.Math.Abs(y.Raw), ax = System.Math.Abs(x.Raw);
            // The largest step whose tangent is at most ay / ax: sin(s) * ax <= cos(s) * ay.
            int low = 0, high = Quarter;
            while (low < high)
            {
                int mid = (low + high + 1) / 2;
                if ((Int128)QuarterSine[mid] * ax <= (Int128)QuarterSine[Quarter - mid] * ay) low = mid;
                else high = mid - 1;
            }
            if (ax == 0 && ay == 0) low = 0;
            int steps = x.Raw < 0 ? 2 * Quarter - low : low;
            return Angle.FromSteps(y.Raw < 0 ? -steps : steps);
        }
    }
}
