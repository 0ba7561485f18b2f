/*
 * Tests whether a point falls inside a rectangle whose corners may come in any order, with
 * optional padding.
 */
namespace Bririto.Addin.Services
{
    using System;

	public static class ChartInteractionHitTest
	{
		public static bool Contains(double x, double y, double left, double top, double right, double bottom)
		{
			// Edges may be swapped: left 10, right 2 still contains x 5; bounds are inclusive.
			var min_x = Math.Min(left, right);
			var max_x = Math.Max(left, right);
			var min_y = Math.Min(top, bottom);
			var max_y = Math.Max(top, bottom);
			return x >= min_x && x <= max_x && y >= min_y && y <= max_y;
		}

		public static bool ContainsWithPadding(double x, double y, double left, double top, double right, double bottom, double padding)
		{
			// Negative padding counts as zero, so the box never shrinks.
			var safe_padding = Math.Max(0, padding);
			return Contains(
				x,
				y,
				Math.Min(left, right) - safe_padding,
				Math.Min(top, bottom) - safe_padding,
				Math.Max(left, right) + safe_padding,
				Math.Max(top, bottom) + safe_padding);
		}
	}
}
