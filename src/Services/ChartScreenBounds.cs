/*
 * Value types for the on-screen rectangle of a drawn chart element, and for a hover target that
 * pairs such a rectangle with an optional feature name. The rectangle is normalised on
 * construction, and each transform returns a new instance built through that same constructor.
 */
using System;

namespace Bririto.Addin.Services
{
    /// <summary>
    /// Screen-space bounds for one rendered chart element.
    /// </summary>
    public readonly struct ChartScreenBounds
    {
        public double Left { get; }
        public double Top { get; }
        public double Right { get; }
        public double Bottom { get; }
        public double Width => Math.Abs(Right - Left);
        public double Height => Math.Abs(Bottom - Top);

        public ChartScreenBounds(double left, double top, double right, double bottom)
        {
            // Corners are sorted so Left is at most Right and Top is at most Bottom, whatever
            // order they arrive in. For example, (10, 20, 4, 8) becomes Left 4, Top 8, Right 10,
            // Bottom 20.
            Left = Math.Min(left, right);
            Top = Math.Min(top, bottom);
            Right = Math.Max(left, right);
            Bottom = Math.Max(top, bottom);
        }

        public bool Contains(double x, double y)
        {
            return ChartInteractionHitTest.Contains(x, y, Left, Top, Right, Bottom);
        }

        public bool IsUsable => Width >= 1 && Height >= 1;

        /// <summary>
        /// Adds extra interactive space around the visible drawing.
        /// </summary>
        public ChartScreenBounds Inflate(double horizontal, double vertical)
        {
            // Negative amounts are clamped to zero, so this only ever grows the box.
            return new ChartScreenBounds(
                Left - Math.Max(0, horizontal),
                Top - Math.Max(0, vertical),
                Right + Math.Max(0, horizontal),
                Bottom + Math.Max(0, vertical));
        }

        public ChartScreenBounds EnsureMinimum(double width, double height)
        {
            // Grows the box to at least the requested size, never below 1, keeping the centre. A 2
            // by 2 box centred at (5,5) asked for 6 by 6 spans 2 to 8 each way.
            double minimumWidth = Math.Max(Width, Math.Max(1, width));
            double minimumHeight = Math.Max(Height, Math.Max(1, height));
            double centreX = (Left + Right) / 2.0;
            double centreY = (Top + Bottom) / 2.0;
            return new ChartScreenBounds(
                centreX - minimumWidth / 2.0,
                centreY - minimumHeight / 2.0,
                centreX + minimumWidth / 2.0,
                centreY + minimumHeight / 2.0);
        }

        public static ChartScreenBounds Union(
            ChartScreenBounds first, ChartScreenBounds second)
        {
            return new ChartScreenBounds(
                Math.Min(first.Left, second.Left),
                Math.Min(first.Top, second.Top),
                Math.Max(first.Right, second.Right),
                Math.Max(first.Bottom, second.Bottom));
        }
    }

    public readonly struct ChartHoverTarget
    {
        public ChartScreenBounds Bounds { get; }
        public string Feature { get; }
        /// <summary>
        /// Only a name containing non-whitespace text marks the target as a feature.
        /// </summary>
        public bool IsFeature => !string.IsNullOrWhiteSpace(Feature);

        public ChartHoverTarget(ChartScreenBounds bounds, string feature)
        {
            Bounds = bounds;
            Feature = feature;
        }
    }
}
