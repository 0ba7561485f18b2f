/*
 * Computes axis bounds for a value range. The range is first stretched to include zero, and a
 * zero-width range is given some width. Each non-zero end is then rounded outward to the next
 * value on a fixed ladder of steps scaled by a power of ten.
 */
using System;

namespace Bririto.Addin.Rendering
{
    public static class AxisScale
    {
        /// <summary>Widens the range so that it includes zero and ends on nice values.</summary>
        public static void NiceRange(double min, double max, out double niceMin, out double niceMax)
        {
            if (min > 0d)
            {
                min = 0d;
            }
            if (max < 0d)
            {
                max = 0d;
            }
            // A zero-width range can only be 0..0 after the widening above; it becomes 0..1 so
            // that NiceCeil never receives zero, whose Log10 is negative infinity.
            if (Math.Abs(max - min) < 1e-09)
            {
                max = min + 1d;
            }
            // Example: max 730 has magnitude 100 and fraction 7.3, so the first step at or above
            // it is 8 and niceMax is 800. Min -0.37 rounds to niceMin -0.4.
            niceMax = max > 0d ? NiceCeil(max) : 0d;
            niceMin = min < 0d ? -NiceCeil(-min) : 0d;
        }

        private static double NiceCeil(double value)
        {
            // Magnitude is the power of ten at or below value, so fraction normally lies in [1,
            // 10); value must be positive.
            double magnitude = Math.Pow(10d, Math.Floor(Math.Log10(value)));
            double fraction = value / magnitude;
            foreach (double step in new double[] { 1d, 1.2, 1.5, 2d, 2.5, 3d, 4d, 5d, 6d, 8d, 10d })
            {
                // The small tolerance lets a fraction of 2.0000000001, left over from floating
                // error, still pick 2 rather than 2.5.
                if (fraction <= step + 1e-09)
                {
                    return step * magnitude;
                }
            }
            // Fallback for a fraction above every step on the ladder.
            return 10d * magnitude;
        }
    }
}
