namespace Bririto.Addin.UI
{
    /// <summary>
    /// Pure-logic floating panel placement helpers. Operates entirely in
    /// device pixels so the calculation is independent of UI framework
    /// DPI scaling. The caller is responsible for converting the cursor
    /// position and the desktop work area to device pixels.
    /// </summary>
    public static class FloatingPanelPlacement
    {
        /// <summary>
        /// Compute the top-left position for a panel of the given pixel
        /// size so it sits near the cursor but stays inside the supplied
        /// work area. The horizontal axis flips to the opposite side of
        /// the cursor when the right edge of the work area would be
        /// crossed; the vertical axis behaves similarly. A <paramref name="gapPx"/>
        /// padding separates the panel from the cursor so the wheel does
        /// not obscure what the user was pointing at.
        /// </summary>
        public static WheelPosition Calculate(
            double cursorPxX, double cursorPxY,
            double panelWidthPx, double panelHeightPx,
            double workLeftPx, double workTopPx,
            double workRightPx, double workBottomPx,
            double gapPx = 10)
        {
            // Guard against zero/negative panel sizes.
            var width = System.Math.Max(1.0, panelWidthPx);
            var height = System.Math.Max(1.0, panelHeightPx);

            double minLeft = workLeftPx;
            double minTop = workTopPx;
            // If the panel is wider than the work area, maxLeft falls back to the work-area left
            // so the final clamp pins the panel to the left edge rather than inverting the range.
            double maxLeft = System.Math.Max(minLeft, workRightPx - width);
            double maxTop = System.Math.Max(minTop, workBottomPx - height);

            // Default: place the panel below-right of the cursor so its
            // top-left corner sits one gap below and one gap to the right
            // of the pointer.
            double left = cursorPxX + gapPx;
            // Flip to the left of the cursor only when the right edge would be crossed; the clamp
            // below handles a flip that then crosses the left edge.
            if (left + width > workRightPx)
            {
                left = cursorPxX - gapPx - width;
            }

            double top = cursorPxY + gapPx;
            // Same flip vertically: e.g. cursor at y=1000, height 200, gap 10, bottom 1080 gives
            // top 790 instead of 1010.
            if (top + height > workBottomPx)
            {
                top = cursorPxY - gapPx - height;
            }

            // Clamp last as a safety net for narrow monitors where even the
            // flipped position still overflows.
            return new WheelPosition(
                System.Math.Max(minLeft, System.Math.Min(maxLeft, left)),
                System.Math.Max(minTop, System.Math.Min(maxTop, top)));
        }

        /// <summary>
        /// Places the panel beside a selected area, trying right, left, below, then above in that
        /// order and taking the first that fits entirely inside the work area.
        /// </summary>
        public static WheelPosition CalculateNearBounds(
            double anchorLeftPx, double anchorTopPx,
            double anchorRightPx, double anchorBottomPx,
            double panelWidthPx, double panelHeightPx,
            double workLeftPx, double workTopPx,
            double workRightPx, double workBottomPx,
            double gapPx = 8)
        {
            var width = System.Math.Max(1.0, panelWidthPx);
            var height = System.Math.Max(1.0, panelHeightPx);
            // The anchor corners may arrive in either order, so they are normalized before
            // computing sides and center.
            var anchor_left = System.Math.Min(anchorLeftPx, anchorRightPx);
            var anchor_right = System.Math.Max(anchorLeftPx, anchorRightPx);
            var anchor_top = System.Math.Min(anchorTopPx, anchorBottomPx);
            var anchor_bottom = System.Math.Max(anchorTopPx, anchorBottomPx);
            var center_x = (anchor_left + anchor_right) / 2.0;
            var center_y = (anchor_top + anchor_bottom) / 2.0;

            // Side candidates are vertically centered on the anchor, top and bottom candidates
            // horizontally centered.
            var candidates = new[]
            {
                new WheelPosition(anchor_right + gapPx, center_y - height / 2.0),
                new WheelPosition(anchor_left - gapPx - width, center_y - height / 2.0),
                new WheelPosition(center_x - width / 2.0, anchor_bottom + gapPx),
                new WheelPosition(center_x - width / 2.0, anchor_top - gapPx - height)
            };

            foreach (var candidate in candidates)
            {
                if (candidate.Left >= workLeftPx
                    && candidate.Top >= workTopPx
                    && candidate.Left + width <= workRightPx
                    && candidate.Top + height <= workBottomPx)
                {
                    return candidate;
                }
            }

            // When no side fits, fall back to the right-hand candidate clamped into the work area,
            // so the panel may overlap the anchor.
            var max_left = System.Math.Max(workLeftPx, workRightPx - width);
            var max_top = System.Math.Max(workTopPx, workBottomPx - height);
            return new WheelPosition(
                System.Math.Max(workLeftPx, System.Math.Min(max_left, candidates[0].Left)),
                System.Math.Max(workTopPx, System.Math.Min(max_top, candidates[0].Top)));
        }
    }
}
