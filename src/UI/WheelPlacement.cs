using System;

namespace Bririto.Addin.UI
{
    /// <summary>
    /// Top-left position of the wheel window.
    /// </summary>
    public struct WheelPosition
    {
        /// <summary>Left edge.</summary>
        public double Left { get; }

        /// <summary>Top edge.</summary>
        public double Top { get; }

        public WheelPosition(double left, double top) { Left = left; Top = top; }
    }

    /// <summary>
    /// Positions the wheel overlay so the cursor lands at its centre while keeping the whole disc inside the
    /// work area, and maps a cursor offset from the centre to the item under it.
    /// </summary>
    public static class WheelPlacement
    {
        /// <summary>
        /// Top-left of the wheel window, centred on the cursor and clamped into the work area after the
        /// DIP size has been scaled to pixels. Non-positive <paramref name="scale"/> is treated as 1.
        /// </summary>
        public static WheelPosition Calculate(
            double cursorPxX, double cursorPxY, double scale, double sizeDip,
            double workLeftPx, double workTopPx, double workRightPx, double workBottomPx)
        {
            // The scale is a DIP-to-pixel factor. For example, 1.5 turns a 200 DIP wheel into 300
            // px.
            if (scale <= 0) scale = 1;

            double sizePx = sizeDip * scale;

            double minLeft = workLeftPx;
            double minTop = workTopPx;
            // If the disc is larger than the work area, the maximum falls back to the minimum, so
            // the window pins to the left or top edge.
            double maxLeft = Math.Max(minLeft, workRightPx - sizePx);
            double maxTop = Math.Max(minTop, workBottomPx - sizePx);

            // Centred on the cursor, then clamped. For example, a cursor at x=50 with a 300 px
            // wheel starts at −100 and is clamped to the work-area left edge.
            double leftPx = cursorPxX - sizePx / 2;
            double topPx = cursorPxY - sizePx / 2;

            return new WheelPosition(
                Math.Max(minLeft, Math.Min(maxLeft, leftPx)),
                Math.Max(minTop, Math.Min(maxTop, topPx)));
        }

        /// <summary>
        /// The index under the cursor, counted clockwise from the top, or -1 inside the dead zone or
        /// beyond <paramref name="reachDip"/> when that is positive.
        /// </summary>
        public static int FocusedIndex(int itemCount, double offsetX, double offsetY, double deadZoneDip, double reachDip)
        {
            if (itemCount <= 0) return -1;
            double distSq = offsetX * offsetX + offsetY * offsetY;
            // The dead-zone test uses squared distances, which avoids a square root. A point
            // exactly on the dead-zone radius counts as outside it.
            if (distSq < deadZoneDip * deadZoneDip) return -1;
            if (reachDip > 0 && distSq > reachDip * reachDip) return -1;

            double anglePerItem = 360.0 / itemCount;
            // Adding 90° moves zero to the top, because y points down. Rounding centres each item
            // on its angle. For example, with 4 items, 44° is item 0 and 46° is item 1.
            double pointer = Normalize360(PointerAngleDegrees(offsetX, offsetY) + 90.0);
            // The modulo wraps angles near 360° back to item 0.
            return (int)Math.Round(pointer / anglePerItem, MidpointRounding.AwayFromZero) % itemCount;
        }

        /// <summary>True while the cursor is still too close to the centre to select anything.</summary>
        public static bool IsInDeadZone(double offsetX, double offsetY, double deadZoneDip)
        {
            return offsetX * offsetX + offsetY * offsetY < deadZoneDip * deadZoneDip;
        }

        /// <summary>Angle of the offset in degrees (0..360) from the positive x axis; clockwise with y pointing down.</summary>
        public static double PointerAngleDegrees(double offsetX, double offsetY)
        {
            return Normalize360(Math.Atan2(offsetY, offsetX) * 180.0 / Math.PI);
        }

        public static double Normalize360(double degrees)
        {
            // The C# remainder keeps the sign of the dividend, so negative angles are shifted up
            // by 360.
            degrees %= 360.0;
            return degrees < 0 ? degrees + 360.0 : degrees;
        }
    }
}
