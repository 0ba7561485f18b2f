/*
 * Decides whether a chart's size has changed by more than a small tolerance, measured in points.
 */
using System;

namespace Bririto.Addin.Services
{
    public static class ChartResizeDetection
    {
        public const double SizeTolerancePoints = 0.25;

        public static bool HasResized(
            double recordedWidth, double recordedHeight, double currentWidth, double currentHeight)
        {
            return HasResized(recordedWidth, recordedHeight, currentWidth, currentHeight, SizeTolerancePoints);
        }

        public static bool HasResized(
            double recordedWidth, double recordedHeight, double currentWidth, double currentHeight, double tolerance)
        {
            // A non-positive, NaN or infinite dimension means the sizes can't be compared, so this
            // reports no resize.
            if (!IsUsable(recordedWidth) || !IsUsable(recordedHeight) ||
                !IsUsable(currentWidth) || !IsUsable(currentHeight))
                return false;

            // A NaN or negative tolerance becomes 0. With the default 0.25, a width going from 100
            // to 100.2 counts as unchanged, but 100.3 counts as a resize.
            if (double.IsNaN(tolerance) || tolerance < 0) tolerance = 0;
            return Math.Abs(currentWidth - recordedWidth) > tolerance ||
                   Math.Abs(currentHeight - recordedHeight) > tolerance;
        }

        private static bool IsUsable(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0;
        }
    }
}
