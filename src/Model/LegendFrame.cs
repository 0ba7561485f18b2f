using System;
using System.Runtime.Serialization;

namespace Bririto.Addin.Model
{
    // Where a legend box sits on the slide, in points, as read back off
    // the live shape.
    [DataContract]
    public class LegendFrame
    {
        [DataMember] public double Left { get; set; }
        [DataMember] public double Top { get; set; }
        [DataMember] public double Width { get; set; }
        [DataMember] public double Height { get; set; }

        // The preset position tag the box was built at ("T", "TL",
        // "B", ...).
        [DataMember] public string Position { get; set; }

        /// <summary>
        /// A zero, negative or NaN size is unusable.
        /// </summary>
        public bool IsUsable => Width > 0 && Height > 0;

        public LegendFrame Clone()
        {
            return new LegendFrame
            {
                Left = Left,
                Top = Top,
                Width = Width,
                Height = Height,
                Position = Position
            };
        }
    }

    // How one series outlines its shapes on the slide.
    [DataContract]
    public class SeriesBorder
    {
        // "#66BAF5" for a picked colour; null when the border follows
        // the theme.
        [DataMember] public string Color { get; set; }

        // Points; 0 is the theme's own weight.
        [DataMember] public double Weight { get; set; }

        // The dash style name.
        [DataMember] public string Dash { get; set; }

        /// <summary>
        /// A weight or dash alone does not count as a set border; only a colour does.
        /// </summary>
        public bool IsSet => !string.IsNullOrEmpty(Color);

        public SeriesBorder Clone()
        {
            return new SeriesBorder
            {
                Color = Color,
                Weight = Weight,
                Dash = Dash
            };
        }
    }

    // The decisions about the chart's legend box: whether to build,
    // keep or remove it, and where and how wide it goes.
    public static class LegendPlacement
    {
        // The gap between the chart face and a box placed beside it.
        public const double SideGap = 8;

        // The one decision every pass boils down to. `shapePresent`
        // is whether the chart's own legend box exists.
        public static LegendSyncAction Decide(
            bool showLegend,
            bool hasEntries,
            bool boxRemembered,
            bool shapePresent)
        {
            // With the legend off or empty, an existing box is removed and otherwise nothing is
            // done.
            if (!showLegend || !hasEntries)
                return shapePresent
                    ? LegendSyncAction.Remove
                    : LegendSyncAction.None;
            // An existing box is always rebuilt, never created a second time.
            if (shapePresent)
                return LegendSyncAction.Rebuild;
            // A remembered box with no shape on the slide turns the legend off instead of building
            // a new box.
            return boxRemembered
                ? LegendSyncAction.TurnOff
                : LegendSyncAction.Create;
        }

        // Where a box built at `position` ("T","TL","BR",...) sits on
        // the chart's face: at the top just inside the chart, or flush
        // with its bottom when the position starts with B. The width
        // is the chart's own unless `boxWidth` names a narrower one,
        // which is then aligned left, centre or right after the
        // position's last letter. The height is the legend's own, or
        // 12 points when unknown.
        public static LegendFrame DefaultFrame(
            double chartLeft,
            double chartTop,
            double chartWidth,
            double chartHeight,
            double legendHeight,
            string position,
            double boxWidth = 0)
        {
            // Chart at 100,50 sized 400 by 300, legend height 20, position "BR", boxWidth 100: the
            // box is 100 wide with slack 300, so Left is 400 and Top is 50 + 280 = 330.
            double height = legendHeight > 0 ? legendHeight : 12;
            double width = chartWidth > 0 ? chartWidth : 1;
            double box = boxWidth > 0 ? Math.Min(boxWidth, width) : width;
            // Only the first letter decides top or bottom, so a null, "TL" or "L" position is
            // placed at the top.
            bool bottom = !string.IsNullOrEmpty(position)
                && char.ToUpperInvariant(position[0]) == 'B';
            double slack = Math.Max(width - box, 0);
            char halign = HorizontalAlignment(position);
            double x = chartLeft
                + (halign == 'R' ? slack
                    : halign == 'C' ? slack / 2
                    : 0);
            return new LegendFrame
            {
                Left = x,
                Top = bottom
                    ? chartTop + Math.Max(chartHeight - height, 0)
                    : chartTop + 1,
                Width = box,
                Height = height,
                Position = Normalize(position)
            };
        }

        // Whether the remembered box is to be forgotten: the legend
        // is off and no box is left on the slide.
        public static bool ShouldForgetBox(
            bool showLegend, bool hasEntries,
            bool boxRemembered, bool shapePresent)
        {
            // This holds only when Decide gives None with a box remembered, that is, when the
            // legend is off and its shape is gone.
            return boxRemembered && Decide(
                showLegend, hasEntries, boxRemembered, shapePresent)
                == LegendSyncAction.None;
        }

        // A box just right of the chart, top aligned with it, pulled
        // back onto the slide where the slide's size is known.
        public static LegendFrame BesideFrame(
            double chartLeft,
            double chartTop,
            double chartWidth,
            double legendWidth,
            double legendHeight,
            double slideWidth,
            double slideHeight)
        {
            double width = legendWidth > 0 ? legendWidth : 12;
            double height = legendHeight > 0 ? legendHeight : 12;
            double left = chartLeft + Math.Max(chartWidth, 0) + SideGap;
            // A box that would overrun the slide is moved so that its right edge meets the slide's
            // edge. The Max below still keeps it from going past the left edge when it is wider
            // than the slide.
            if (slideWidth > 0 && left + width > slideWidth)
                left = slideWidth - width;
            double top = chartTop;
            if (slideHeight > 0 && top + height > slideHeight)
                top = slideHeight - height;
            return new LegendFrame
            {
                Left = Math.Max(left, 0),
                Top = Math.Max(top, 0),
                Width = width,
                Height = height
            };
        }

        // The width of a legend box: a percentage of the chart's width
        // when one is given, otherwise the measured column width capped
        // at the chart's width, or the chart's width when nothing was
        // measured.
        public static double PresetBoxWidth(
            double chartWidth, double widthPct, double columnWidth)
        {
            // A width percentage wins over any measured width.
            if (widthPct > 0)
                return BoxWidth(chartWidth, widthPct);
            if (columnWidth <= 0)
                return chartWidth;
            return chartWidth > 0
                ? Math.Min(columnWidth, chartWidth)
                : columnWidth;
        }

        // `widthPct` percent of the chart's width; 0 or 100 and above
        // keep the chart's own width.
        public static double BoxWidth(double chartWidth, double widthPct)
        {
            if (widthPct <= 0 || widthPct >= 100 || chartWidth <= 0)
                return chartWidth;
            // A chart 400 wide at 25 percent gives a box 100 wide.
            return chartWidth * widthPct / 100.0;
        }

        // The horizontal alignment the position name carries: ending
        // in R sits against the right, ending in C in the centre,
        // everything else against the left.
        public static char HorizontalAlignment(string position)
        {
            if (string.IsNullOrEmpty(position))
                return 'L';
            char last = char.ToUpperInvariant(
                position[position.Length - 1]);
            // "BR" gives R, "TC" gives C, and "T" or "B" gives L.
            return last == 'R' || last == 'C' ? last : 'L';
        }

        // Uppercases the position tag so stored positions compare
        // alike; none reads as "TL".
        public static string Normalize(string position)
        {
            return string.IsNullOrEmpty(position)
                ? "TL"
                : position.ToUpperInvariant();
        }

        // Whether the box's position preset changed since it was
        // built.
        public static bool ShouldSnapToPreset(
            LegendFrame built,
            string currentPosition)
        {
            // A frame never built never snaps, and the tags compare after Normalize, so "tl" and a
            // null position both match "TL".
            return built != null && !string.Equals(
                Normalize(built.Position),
                Normalize(currentPosition),
                StringComparison.Ordinal);
        }

        // Whether a rebuilt legend may replace its previous frame's
        // width: only when the width differs by more than the
        // tolerance.
        public static bool ShouldRefitWidth(
            LegendFrame previous,
            LegendFrame current,
            double tolerance)
        {
            if (previous == null || current == null)
                return false;
            if (!previous.IsUsable || !current.IsUsable)
                return false;
            // A NaN or negative tolerance becomes 0, so any width difference counts.
            if (double.IsNaN(tolerance) || tolerance < 0)
                tolerance = 0;
            return Math.Abs(current.Width - previous.Width) > tolerance;
        }

        // The left edge a refitted box takes: the current one when the
        // left edge stayed put, and when the right edge stayed put
        // instead, the right edge less the fitted width.
        public static double RefitLeft(
            LegendFrame previous,
            LegendFrame current,
            double fittedWidth,
            double tolerance)
        {
            if (current == null)
                return 0;
            if (fittedWidth <= 0)
                return current.Left;
            if (previous == null)
                return current.Left;
            if (double.IsNaN(tolerance) || tolerance < 0)
                tolerance = 0;
            // When both edges stayed put, the left edge wins.
            if (Math.Abs(current.Left - previous.Left) <= tolerance)
                return current.Left;
            double right = current.Left + current.Width;
            // Previously at left 100 and width 200 (right edge 300), now at left 120 and width 180
            // with the right edge unchanged: a fitted width of 150 gives a left of 150.
            if (Math.Abs(right - (previous.Left + previous.Width)) <= tolerance)
                return right - fittedWidth;
            return current.Left;
        }

        // Whether a rebuilt legend may refit its height: only when the
        // height stayed the same while the width changed.
        public static bool ShouldRefitHeight(
            LegendFrame previous,
            LegendFrame current,
            double tolerance)
        {
            if (previous == null || current == null)
                return false;
            if (!previous.IsUsable || !current.IsUsable)
                return false;
            if (double.IsNaN(tolerance) || tolerance < 0)
                tolerance = 0;
            // A height the user changed is kept. It is refitted only when the height held while
            // the width moved.
            return Math.Abs(current.Height - previous.Height) <= tolerance
                && (Math.Abs(current.Width - previous.Width) > tolerance);
        }

        // A legend is adopted once at least two boxes carry its old
        // name.
        public static bool ShouldAdoptLegend(
            int legendsForOldName)
        {
            // A single box carrying the old name is not adopted.
            return legendsForOldName >= 2;
        }

        // The index of the candidate frame whose midpoint is nearest to
        // the given centre, or -1 when there is no candidate. Squared
        // distance - only the ordering is used.
        public static int NearestLegend(
            double chartCentreX,
            double chartCentreY,
            System.Collections.Generic.IReadOnlyList<LegendFrame> candidates)
        {
            if (candidates == null || candidates.Count == 0)
                return -1;
            int best = -1;
            double bestScore = double.PositiveInfinity;
            for (int i = 0; i < candidates.Count; i++)
            {
                var f = candidates[i];
                // Null candidates are skipped; on a tie the earlier candidate is kept because the
                // comparison is strict.
                if (f == null) continue;
                double cx = f.Left + f.Width / 2 - chartCentreX;
                double cy = f.Top + f.Height / 2 - chartCentreY;
                double score = cx * cx + cy * cy;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = i;
                }
            }
            return best;
        }
    }
}
