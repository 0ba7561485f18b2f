using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Drawing = System.Drawing;
using Bririto.Addin.Model;

namespace Bririto.Addin.Rendering
{
    public static partial class ChartRenderer
    {
        private struct GanttHandleRequest
        {
            public float X;
            public float Top;
            public float Height;
            public string Color;
            public string Feature;
            public GanttDragTarget Target;
            public bool DrawCap;
            public float HitWidth;
            public bool IsBody;
            public float SlotHeight;
            public string Rows;
        }
    }

    public struct LayoutPoint
    {
        public double X { get; }
        public double Y { get; }
        public LayoutPoint(double x, double y) { X = x; Y = y; }
    }

    public struct LabelSpan
    {
        public double Left { get; }
        public double Width { get; }
        public double Right => Left + Width;
        public LabelSpan(double left, double width) { Left = left; Width = width; }
    }

    /// <summary>
    /// Geometry shared by the renderer and native editor for clustered column bars.
    /// </summary>
    public static class ClusteredColumnLayout
    {
        public const double AnnotationLevelRise = 0.20;
        public const int MaxAnnotationLevel = 5;

        public static LayoutPoint BarMidpoint(double left, double top, double width, double height)
        {
            if (width < 0) throw new ArgumentOutOfRangeException(nameof(width));
            if (height < 0) throw new ArgumentOutOfRangeException(nameof(height));
            return new LayoutPoint(left + width / 2.0, top + height / 2.0);
        }

        public static LabelSpan ClusterBar(
            double plotLeft, double slotWidth, double clusterWidth,
            int seriesCount, int category, int series)
        {
            if (seriesCount <= 0) throw new ArgumentOutOfRangeException(nameof(seriesCount));
            // Each series gets an equal period of the cluster, so with clusterWidth 30 and 3
            // series each period is 10; category and series indexes are not range-checked here.
            double barPeriod = clusterWidth / seriesCount;
            double left = plotLeft + category * slotWidth + (slotWidth - clusterWidth) / 2.0 +
                          series * barPeriod;
            // Keep a sub-point ink gap between grouped bars.
            double inkWidth = seriesCount > 1 ? barPeriod - 0.75 : barPeriod;
            // A period below 0.75pt would give a negative ink width, so the width is clamped to
            // zero.
            return new LabelSpan(left, Math.Max(inkWidth, 0));
        }

        public static LayoutPoint BarTopCenter(double left, double top, double width)
        {
            if (width < 0) throw new ArgumentOutOfRangeException(nameof(width));
            return new LayoutPoint(left + width / 2.0, top);
        }

        /// <summary>
        /// Top of a label centred vertically inside a bar; a label taller than the bar
        /// starts at the bar top.
        /// </summary>
        public static double InteriorLabelTop(double barTop, double barHeight, double labelHeight)
        {
            return barTop + Math.Max(0.0, (barHeight - labelHeight) / 2.0);
        }

        /// <summary>
        /// Label endpoints sit directly on their bars. With totals visible they stand on
        /// the total label, keeping a 0.5pt clearance above it.
        /// </summary>
        public static double AnnotationAnchorTop(double barTop, bool totalLabelsVisible,
            double totalLabelHeight)
        {
            if (!totalLabelsVisible) return barTop;
            return barTop - Math.Max(totalLabelHeight, 0.0) - 0.5;
        }

        public static double AnnotationAnchorEnd(double barValueEnd, bool totalLabelsVisible,
            double totalLabelHeight, bool reversed)
        {
            if (!reversed) return AnnotationAnchorTop(barValueEnd, totalLabelsVisible, totalLabelHeight);
            return barValueEnd +
                   (totalLabelsVisible ? Math.Max(totalLabelHeight, 0.0) + 0.5 : 0.0);
        }

        /// <summary>Whether an anchor has to clear a visible total label: bar anchors in
        /// unstacked charts, category anchors in stacked ones.</summary>
        public static bool AnnotationAnchorClearsTotalLabel(bool totalLabelsVisible,
            bool stacked, int anchorSeries)
        {
            return totalLabelsVisible && (stacked ? anchorSeries < 0 : anchorSeries >= 0);
        }

        /// <summary>
        /// A geometric growth arrow is parallel to its isoline, not to the vertical
        /// difference shaft: equal pixel lifts at slightly different category X positions
        /// create a slope, and a lift can even cross a column top. Project both endpoints
        /// onto one horizontal line below the tallest required obstacle. Returned Y
        /// coordinates are oriented to the value axis: larger numbers are lower in normal
        /// charts and higher in reversed ones.
        /// </summary>
        public static void GrowthDiagonalEnds(double fromAnchorY, double toAnchorY,
            double lineY, bool reversed, out double fromY, out double toY)
        {
            // The obstacle is the anchor nearest the line side: the smaller Y in a normal chart,
            // the larger in a reversed one.
            double obstacleY = reversed
                ? Math.Max(fromAnchorY, toAnchorY) : Math.Min(fromAnchorY, toAnchorY);
            // Both ends move by the same delta, so the arrow keeps the slope between the anchors.
            // For example, anchors at 80 and 100 with lineY 50 in a normal chart give 50 and 70.
            double verticalDelta = lineY - obstacleY;
            fromY = fromAnchorY + verticalDelta;
            toY = toAnchorY + verticalDelta;
        }

        public static double AnnotationLineY(double plotTop, double plotHeight,
            double automaticY, double lineHeightPct)
        {
            if (plotHeight < 0) throw new ArgumentOutOfRangeException(nameof(plotHeight));
            if (lineHeightPct <= 0) return automaticY;
            // The ratio is held between 2% and 98% so the line never sits on a plot edge. For
            // example, 150% on a 200pt plot at top 10 gives 10 + 196 = 206.
            double ratio = Math.Max(0.02, Math.Min(0.98, lineHeightPct / 100.0));
            return plotTop + plotHeight * ratio;
        }

        /// <summary>
        /// Step adjusters raise an automatic line by whole fractions of the plot height,
        /// bounded by the lane limit. Zero keeps the percentage or automatic line.
        /// </summary>
        public static double AnnotationLineY(double plotTop, double plotHeight,
            double automaticY, double lineHeightPct, int lineHeightLevel,
            double laneLimit, bool reversed)
        {
            if (plotHeight < 0) throw new ArgumentOutOfRangeException(nameof(plotHeight));
            if (lineHeightLevel <= 0) return AnnotationLineY(plotTop, plotHeight, automaticY, lineHeightPct);
            // Levels above MaxAnnotationLevel count as that level, so the rise is at most 5 × 0.20
            // = the full plot height.
            double requested = Math.Min(lineHeightLevel, MaxAnnotationLevel) *
                AnnotationLevelRise * plotHeight;
            // In a normal chart the line moves up, toward smaller Y, and laneLimit is the highest
            // it may go. In a reversed chart it moves down and laneLimit is the lowest.
            return reversed
                ? Math.Min(laneLimit, automaticY + requested)
                : Math.Max(laneLimit, automaticY - requested);
        }

        public static double AnnotationLinePercent(double plotTop, double plotHeight,
            double requestedY)
        {
            // A zero height would divide by zero, so it is rejected here, although AnnotationLineY
            // accepts it.
            if (plotHeight <= 0) throw new ArgumentOutOfRangeException(nameof(plotHeight));
            double ratio = (requestedY - plotTop) / plotHeight;
            // The 2–98 clamp mirrors the ratio clamp in AnnotationLineY, so a percentage read back
            // from here always lands inside that range.
            return Math.Max(2.0, Math.Min(98.0, ratio * 100.0));
        }

        /// <summary>
        /// A vertical drag becomes a lower/higher plot-height percentage.
        /// </summary>
        public static double AnnotationLinePercentAfterVerticalDrag(double plotTop,
            double plotHeight, double originalLineY, double verticalDeltaPoints)
        {
            return AnnotationLinePercent(plotTop, plotHeight,
                originalLineY + verticalDeltaPoints);
        }

        public static LabelSpan ValueLineLabelSpan(double numberRight,
            double numberWidth, double textWidth)
        {
            if (numberWidth < 0) throw new ArgumentOutOfRangeException(nameof(numberWidth));
            // The span is right-aligned on the number and widens leftward from it by the wider of
            // the two widths. So with number 20 and text 50 ending at 100, it covers 80 to 130.
            return new LabelSpan(numberRight - numberWidth, Math.Max(textWidth, numberWidth));
        }

        public static double ValueLineSuffixRoom(double numberWidth, double textWidth)
        {
            return Math.Max(0.0, textWidth - numberWidth);
        }

        /// <summary>
        /// The rendered horizontal shaft position on the plotted category scale. Zero
        /// position keeps the automatic position; otherwise the line sits at the requested
        /// fraction of the plot, kept 2pt inside the plot with room for its label.
        /// </summary>
        public static double DifferenceLineX(double plotLeft, double plotWidth,
            double automaticX, double linePositionPct, double labelWidth)
        {
            if (plotWidth < 0) throw new ArgumentOutOfRangeException(nameof(plotWidth));
            if (linePositionPct <= 0) return automaticX;
            // The percentage is held to 5–95%, then clamped again to the plot with a 2pt inset and
            // room for the label. If the label is wider than the plot, the left bound wins.
            double ratio = Math.Max(0.05, Math.Min(0.95, linePositionPct / 100.0));
            double ideal = plotLeft + plotWidth * ratio;
            return Math.Max(plotLeft + 2.0,
                Math.Min(ideal, plotLeft + plotWidth - Math.Max(labelWidth, 0.0) -
                    2.0));
        }

        public static double DifferenceLinePercent(double plotLeft, double plotWidth,
            double requestedX)
        {
            if (plotWidth <= 0) throw new ArgumentOutOfRangeException(nameof(plotWidth));
            double ratio = (requestedX - plotLeft) / plotWidth;
            // The 5–95 clamp matches the ratio clamp in DifferenceLineX, but it ignores the
            // label-width clamp, so a read-back percentage can differ from the drawn position.
            return Math.Max(5.0, Math.Min(95.0, ratio * 100.0));
        }

        /// <summary>
        /// A horizontal drag maps into a percentage of the horizontal plot.
        /// </summary>
        public static double DifferenceLinePercentAfterHorizontalDrag(double plotLeft,
            double plotWidth, double originalLineX, double horizontalDeltaPoints)
        {
            return DifferenceLinePercent(plotLeft, plotWidth,
                originalLineX + horizontalDeltaPoints);
        }

        /// <summary>
        /// Total labels must summarise actual stack occupancy. Missing values add to
        /// nothing; unstacked labels are intentionally per-bar values.
        /// </summary>
        public static IReadOnlyList<double?> TotalLabelValues(
            IReadOnlyList<double?> values, bool stacked)
        {
            if (values == null) throw new ArgumentNullException(nameof(values));
            // A stacked chart yields exactly one total, and an all-missing stack yields 0 rather
            // than null. Unstacked input is copied one to one, nulls included.
            return stacked
                ? new double?[] { values.Where(value => value.HasValue).Sum(value => value.Value) }
                : values.ToArray();
        }
    }

    public sealed class CombinationTrackLayout
    {
        public const double ClusterGap = 0.75;
        private readonly double _plotStart;

        public CombinationTrackLayout(double plotStart, double plotExtent,
            int categoryCount, int barCount, double barWidthFraction)
        {
            if (categoryCount < 0) throw new ArgumentOutOfRangeException(nameof(categoryCount));
            if (barCount < 0) throw new ArgumentOutOfRangeException(nameof(barCount));
            _plotStart = plotStart;
            CategoryCount = categoryCount;
            BarCount = barCount;
            // With no categories the slot width is zero, so every position collapses to plotStart
            // instead of dividing by zero.
            SlotExtent = categoryCount > 0 ? plotExtent / categoryCount : 0;
            ClusterExtent = SlotExtent * barWidthFraction;
            BarExtent = barCount > 0 ? ClusterExtent / barCount : 0;
            // The drawn width keeps a ClusterGap between neighbouring bars but never drops below
            // ClusterGap itself. For example, a BarExtent of 1 still draws 0.75.
            DrawnBarExtent = barCount > 0 ? Math.Max(BarExtent - ClusterGap, ClusterGap) : 0;
        }

        public int CategoryCount { get; }
        public int BarCount { get; }
        public double SlotExtent { get; }
        public double ClusterExtent { get; }
        public double BarExtent { get; }
        public double DrawnBarExtent { get; }

        public double SlotStart(int category) => _plotStart + category * SlotExtent;
        public double SlotCentre(int category) => _plotStart + SlotExtent * (category + 0.5);
        public double ClusterStart(int category) =>
            SlotStart(category) + (SlotExtent - ClusterExtent) / 2.0;
        public double ClusterEnd(int category) => ClusterStart(category) + ClusterExtent;
        public double BarStart(int category, int ordinal) =>
            ClusterStart(category) + ordinal * BarExtent;
        /// <summary>
        /// The centre uses the drawn width, not BarExtent, so it sits in the middle of the visible
        /// ink; the gap lies on the bar's right.
        /// </summary>
        public double BarCentre(int category, int ordinal) =>
            BarStart(category, ordinal) + DrawnBarExtent / 2.0;
    }

    /// <summary>
    /// Annotation geometry of a combination chart: a common track divides the plot, each
    /// category owns one slot, a cluster owns a fixed fraction, and all clustered bars
    /// share one step. Non-clustered series sit at the slot centre.
    /// </summary>
    public static class CombinationAnnotationGeometry
    {
        public static LevelDifferencePlotGeometry Build(ChartModel model,
            CombinationTrackLayout track, LevelDifferenceOrientation orientation,
            Func<double, double> primaryLevel)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            if (track == null) throw new ArgumentNullException(nameof(track));
            if (primaryLevel == null) throw new ArgumentNullException(nameof(primaryLevel));
            int categories = track.CategoryCount;
            int series = model.Series?.Count ?? 0;
            var geometry = new LevelDifferencePlotGeometry(orientation, categories, series,
                LevelDifferenceLayout.BarsPerCategory(model), track.BarExtent);
            double zeroLevel = primaryLevel(0);
            var clusteredRole = CombinationChartRules.ClusteredRole(model);
            bool vertical = orientation == LevelDifferenceOrientation.Vertical;
            for (int category = 0; category < categories; category++)
            {
                // Only clustered series use up a cluster position. Other roles share the slot
                // centre and do not shift later bars.
                int clusteredOrdinal = 0;
                // This starts at the zero level and moves toward the farthest drawable bar end. A
                // category with nothing drawable keeps the zero level.
                double fartherEdge = zeroLevel;
                for (int sIndex = 0; sIndex < series; sIndex++)
                {
                    var item = model.Series[sIndex];
                    bool clustered = item != null && item.ChartRole == clusteredRole;
                    double axis = clustered ? track.BarCentre(category, clusteredOrdinal)
                        : track.SlotCentre(category);
                    if (clustered) clusteredOrdinal++;
                    bool primaryValue = item != null && item.ValueAxis ==
                        SeriesValueAxis.Primary;
                    double? rawValue = ValueAt(item, category);
                    bool drawable = primaryValue && rawValue.HasValue;
                    // Secondary-axis and missing values are placed at the zero level and marked as
                    // not drawable, so they are not annotated against the primary scale.
                    double level = drawable ? primaryLevel(rawValue.Value) : zeroLevel;
                    geometry.SetBar(category, sIndex, axis, level, axis, drawable);
                    if (drawable)
                    {
                        fartherEdge = vertical
                            ? Math.Min(fartherEdge, level) : Math.Max(fartherEdge, level);
                    }
                }
                geometry.SetCategory(category, track.ClusterStart(category),
                    track.ClusterEnd(category), fartherEdge, track.SlotCentre(category));
            }
            return geometry;
        }

        private static double? ValueAt(SeriesModel series, int category)
        {
            // Out-of-range categories are treated as missing, because series can hold fewer values
            // than there are categories.
            if (series?.Values == null || category < 0 || category >= series.Values.Count)
                return null;
            return series.Values[category];
        }
    }
    /// <summary>
    /// Geometry contract for native Gantt text columns. Any visible column has a 40pt minimum
    /// and 150pt maximum; when the plot would fall below 60pt, the columns give up width above
    /// their 18pt floor in proportion to what they can concede.
    /// </summary>
    public sealed class GanttColumnLayout
    {
        public const float MinColumnWidth = 40f;
        public const float MaxColumnWidth = 150f;
        public const float MinPlotWidth = 60f;
        // Only the width a column holds above this floor can be given up to the plot.
        public const float FloorColumnWidth = 18f;
        public const float CellPadding = 3f;
        public bool ShowActivity { get; private set; }
        public bool ShowResponsible { get; private set; }
        public bool ShowRemark { get; private set; }
        public float ActivityLeft { get; private set; }
        public float ActivityWidth { get; private set; }
        public float ResponsibleLeft { get; private set; }
        public float ResponsibleWidth { get; private set; }
        public float RemarkLeft { get; private set; }
        public float RemarkWidth { get; private set; }
        public float PlotLeft { get; private set; }
        public float PlotWidth { get; private set; }
        public float PlotRight { get { return PlotLeft + PlotWidth; } }
        // The row striping, hover highlight and divider lines cover the text columns: they span
        // from the leftmost visible column to the rightmost edge. Identical to PlotLeft/PlotRight
        // with no columns.
        static readonly GanttTextColumn[] AllColumns =
            { GanttTextColumn.Activity, GanttTextColumn.Responsible, GanttTextColumn.Remark };
        public float RowBandLeft
        {
            get
            {
                // Starting from the plot bounds means that with no visible columns the band equals
                // the plot.
                float result = PlotLeft;
                foreach (var column in AllColumns) if (IsVisible(column)) result = System.Math.Min(result, Left(column));
                return result;
            }
        }
        public float RowBandRight
        {
            get
            {
                float result = PlotRight;
                foreach (var column in AllColumns) if (IsVisible(column)) result = System.Math.Max(result, Left(column) + Width(column));
                return result;
            }
        }
        /// <summary>
        /// This never returns less than 1pt, so dividing by the band width stays valid even for a
        /// degenerate layout.
        /// </summary>
        public float RowBandWidth { get { return System.Math.Max(RowBandRight - RowBandLeft, 1f); } }
        public float Width(GanttTextColumn column)
        {
            switch (column) { case GanttTextColumn.Responsible: return ResponsibleWidth; case GanttTextColumn.Remark: return RemarkWidth; default: return ActivityWidth; }
        }
        public float Left(GanttTextColumn column)
        {
            switch (column) { case GanttTextColumn.Responsible: return ResponsibleLeft; case GanttTextColumn.Remark: return RemarkLeft; default: return ActivityLeft; }
        }
        public bool IsVisible(GanttTextColumn column)
        {
            switch (column) { case GanttTextColumn.Responsible: return ShowResponsible; case GanttTextColumn.Remark: return ShowRemark; default: return ShowActivity; }
        }
        public static GanttColumnLayout Build(float left, float width, float? activityContent, float? responsibleContent, float? remarkContent)
        {
            var layout = new GanttColumnLayout { ShowActivity = activityContent.HasValue, ShowResponsible = responsibleContent.HasValue, ShowRemark = remarkContent.HasValue };
            float activity = Sized(activityContent);
            float responsible = Sized(responsibleContent);
            float remark = Sized(remarkContent);
            float desiredTotal = activity + responsible + remark;
            float inherentPlot = width - desiredTotal;
            // Shrinking happens only when the plot would fall under 60pt and at least one column
            // is shown. Columns never go below the 18pt floor, so the plot can still end up under
            // 60pt or even negative.
            if (inherentPlot < MinPlotWidth && desiredTotal > 0f)
            {
                float available = Giveable(activity) + Giveable(responsible) + Giveable(remark);
                if (available > 0f)
                {
                    // This takes only the shortfall, and at most what the columns can give. For
                    // example, width 300 with columns 150, 150 and 40 leaves a plot of -40, so 100
                    // is needed out of 132+132+22 = 286 available. Activity then gives up about
                    // 46.2pt.
                    float take = System.Math.Min(MinPlotWidth - inherentPlot, available);
                    // Each column gives up width in proportion to its giveable share, so the
                    // column widths still add up to width minus the plot.
                    activity -= take * Giveable(activity) / available;
                    responsible -= take * Giveable(responsible) / available;
                    remark -= take * Giveable(remark) / available;
                }
            }
            layout.ActivityWidth = activity; layout.ResponsibleWidth = responsible; layout.RemarkWidth = remark;
            // Activity sits at the left edge and Remark at the right edge, with Responsible just
            // left of Remark. The plot takes whatever space lies between them.
            layout.ActivityLeft = left; layout.RemarkLeft = left + width - remark; layout.ResponsibleLeft = layout.RemarkLeft - responsible;
            layout.PlotLeft = left + activity; layout.PlotWidth = width - activity - responsible - remark;
            return layout;
        }
        /// <summary>
        /// A hidden column has width zero. A visible one is held to 40–150pt whatever its content
        /// width, so short content still gets 40pt.
        /// </summary>
        static float Sized(float? content)
        {
            if (!content.HasValue) return 0f;
            return System.Math.Max(MinColumnWidth, System.Math.Min(MaxColumnWidth, content.Value));
        }
        // The width a column can concede: anything above FloorColumnWidth.
        static float Giveable(float width) { return width > FloorColumnWidth ? width - FloorColumnWidth : 0f; }
    }
    public static class GanttCellText
    {
        /// <summary>Datasheet header of a Gantt text column.</summary>
        public static string Header(GanttTextColumn column)
        {
            switch(column) { case GanttTextColumn.Responsible: return "Responsible"; case GanttTextColumn.Remark: return "Remark"; default: return "Activity"; }
        }
        /// <summary>The text columns appended to the datasheet, in order.</summary>
        public static readonly GanttTextColumn[] DatasheetColumns = {
            GanttTextColumn.Responsible, GanttTextColumn.Remark };
        // Case-insensitive match of a trimmed header against the Responsible/Remark headers.
        public static bool TryMatchHeader(string header, out GanttTextColumn column)
        {
            // Activity is only a placeholder for the out value; false is returned for an Activity
            // header, because only Responsible and Remark headers are matched.
            column = GanttTextColumn.Activity;
            if (string.IsNullOrWhiteSpace(header)) return false;
            var key = header.Trim();
            if (string.Equals(key, Header(GanttTextColumn.Responsible), System.StringComparison.OrdinalIgnoreCase)) {
                column = GanttTextColumn.Responsible; return true;
            }
            if (string.Equals(key, Header(GanttTextColumn.Remark), System.StringComparison.OrdinalIgnoreCase)) {
                column = GanttTextColumn.Remark; return true;
            }
            return false;
        }
        /// <summary>
        /// Caller-supplied headers followed by each of Responsible and Remark, in order, that
        /// is not already present in <paramref name="categories"/>.
        /// </summary>
        public static List<string> DatasheetHeaders(IEnumerable<string> categories)
        {
            var headers = new List<string>();
            if (categories != null) headers.AddRange(categories);
            foreach (var column in DatasheetColumns)
            {
                bool present = false;
                // An existing header that matches, in any case or with surrounding spaces, counts
                // as present, so the standard header is not appended twice. Duplicates already
                // among the categories are kept.
                foreach (var header in headers) if (TryMatchHeader(header, out var existing) && existing == column) { present = true; break; }
                if (!present) headers.Add(Header(column));
            }
            return headers;
        }

        /// <summary>
        /// Shape text is the canonical representation of this model column: each CR, LF
        /// or VT line break becomes one space and the result is trimmed.
        /// </summary>
        public static string Normalize(string raw) => string.IsNullOrEmpty(raw) ? string.Empty
            : raw.Replace('\r', ' ').Replace('\n', ' ').Replace('\u000B', ' ').Trim();

        /// <summary>The stored value for one column, defensive against a null series (empty
        /// string) rather than a thrown exception inside hit testing.</summary>
        public static string Current(SeriesModel series, GanttTextColumn column)
        {
            if (series == null) return string.Empty;
            switch (column)
            {
                case GanttTextColumn.Responsible: return series.Responsible ?? string.Empty;
                case GanttTextColumn.Remark: return series.Remark ?? string.Empty;
                default: return series.Name ?? string.Empty;
            }
        }

        public static bool IsEdited(SeriesModel rendered, GanttTextColumn column, string shapeText)
        {
            // Both sides are normalized before the ordinal comparison, so differences only in line
            // breaks or outer spaces do not count as edits.
            return !string.Equals(Normalize(shapeText), Normalize(Current(rendered, column)), System.StringComparison.Ordinal);
        }

        /// <summary>Writes the normalized text into the column's model field and returns true
        /// only when the value actually changed. An empty Responsible/Remark is stored as null;
        /// the series name is never blanked.</summary>
        public static bool Apply(SeriesModel series, GanttTextColumn column, string text)
        {
            if (series == null) return false;
            string normalized = Normalize(text);
            switch (column)
            {
                case GanttTextColumn.Responsible: return Assign(series.Responsible, normalized, value => series.Responsible = value);
                case GanttTextColumn.Remark: return Assign(series.Remark, normalized, value => series.Remark = value);
                default:
                    // Name is the series title: never blank it, and only assign when the
                    // value actually changed.
                    if (normalized.Length == 0) return false;
                    if (string.Equals(series.Name, normalized, System.StringComparison.Ordinal)) return false;
                    series.Name = normalized;
                    return true;
            }
        }

        private static bool Assign(string current, string value, System.Action<string> set)
        {
            // Null and empty are treated as the same stored value, so clearing an already-null
            // field reports no change and never stores an empty string.
            var canonical = value.Length == 0 ? null : value;
            if (string.Equals(current ?? string.Empty, canonical ?? string.Empty, System.StringComparison.Ordinal)) return false;
            set(canonical);
            return true;
        }
    }
}
