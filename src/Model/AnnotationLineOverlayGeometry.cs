/*
 * Encodes a line's slope direction as a short invariant-culture tag and decides which diagonal an
 * overlay mark should use. Every value is reduced to its sign: 1 for Descending, -1 for Ascending
 * and 0 for AxisAligned.
 */
using System;
using System.Globalization;

namespace Bririto.Addin.Model
{
    public static class AnnotationLineOverlayGeometry
    {
        public const int Descending = 1;
        public const int Ascending = -1;
        public const int AxisAligned = 0;
        public const double MarkPadPx = 2.5;
        public const double FlatEnoughPx = 3.0;

        public static string SlopeTag(double rise)
        {
            return Sign(rise).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Unparseable tags fall back to AxisAligned, and any other integer is reduced to its sign,
        /// so "7" reads as Descending.
        /// </summary>
        public static int ParseSlopeTag(string tag)
        {
            int slope;
            if (!int.TryParse(tag, NumberStyles.Integer, CultureInfo.InvariantCulture, out slope))
            {
                return AxisAligned;
            }
            return Sign(slope);
        }

        /// <summary>
        /// Boxes less than FlatEnoughPx tall are drawn axis-aligned whatever the stamp says; a NaN
        /// height fails the comparison and keeps the stamped sign.
        /// </summary>
        public static int MarkSlope(int stampedSlope, double boxHeightPx)
        {
            if (stampedSlope == AxisAligned)
            {
                return AxisAligned;
            }
            return !(Math.Abs(boxHeightPx) < FlatEnoughPx) ? Sign(stampedSlope) : AxisAligned;
        }

        private static int Sign(double value)
        {
            if (value > 0.0)
            {
                return Descending;
            }
            return value < 0.0 ? Ascending : AxisAligned;
        }
    }
}
