using System;
using System.Globalization;
using Bririto.Addin.Model;
using Bririto.Addin.Rendering;

namespace Bririto.Addin.Services
{
    /// <summary>
    /// Feature-name constants and small policies shared by the render-time
    /// feature tagging and the Fill formatting pane routing.
    /// </summary>
    public static class ChartInteractionPolicy
    {
        /// <summary>
        /// Followed by a tier token such as "months". See TierToken for the full set.
        /// </summary>
        public const string GanttScalePrefix = "gantt-scale:";

        /// <summary>
        /// Non-working weekend columns. Separate from the gantt-scale: family
        /// so they get their own route.
        /// </summary>
        public const string GanttWeekendFeature = "gantt-weekend";

        /// <summary>Today-marker band and dash. Single addressable unit.</summary>
        public const string GanttTodayFeature = "gantt-today";

        public const string GanttRowPrefix = "gantt-row:";

        public const string GanttMilestonePrefix = "gantt-milestone:";

        // Duration brackets and shaded bands.
        public const string GanttBracketPrefix = "gantt-bracket:";

        public const string GanttShadePrefix = "gantt-shade:";

        // Activity bars, keyed by their index in model.GanttBars.
        public const string GanttBarPrefix = "gantt-bar:";

        // Separator lines, keyed by row index.
        public const string GanttSeparatorPrefix = "gantt-separator:";

        // Per-cell features for the three text columns (Activity /
        // Responsible / Remark). Independent family from gantt-row:, each
        // with its own route.
        public const string GanttActivityPrefix = "gantt-activity:";

        public const string GanttResponsiblePrefix = "gantt-responsible:";

        public const string GanttRemarkPrefix = "gantt-remark:";

        /// <summary>
        /// Suffix appended to the per-cell prefix to form a column's header
        /// feature, e.g. <c>gantt-activity:header</c>. A header click does not
        /// consume any of the per-row integer space; parsing treats the suffix
        /// as a sentinel rather than a row.
        /// </summary>
        public const string GanttColumnHeaderSuffix = "header";

        /// <summary>
        /// The scale band's font size for a Gantt model that never configured
        /// one; what <see cref="ScaleTextSize"/> falls back to.
        /// </summary>
        public const float DefaultScaleTextSize = 10f;

        /// <summary>
        /// The scale band's weight for a Gantt model that never configured
        /// one; what <see cref="ScaleTextBold"/> falls back to.
        /// </summary>
        public const bool DefaultScaleTextBold = true;

        /// <summary>
        /// The scale band's text color when no override is set.
        /// </summary>
        public const string DefaultScaleTextColor = "#000000";

        /// <summary>
        /// The total-label captions' default weight.
        /// </summary>
        public const bool DefaultTotalLabelBold = true;

        /// <summary>
        /// An element whose anchor bounds are larger than this in either
        /// dimension gets its panel at the cursor instead of at the anchor.
        /// </summary>
        public const double MaxPanelAnchorSpanPx = 220d;

        // Precedence when two target bands overlap.
        public const int ElementHitPriority = 3;
        /// <summary>
        /// Higher wins. Elements beat rows, rows beat the chart, and the legend frame (4) beats all
        /// of these.
        /// </summary>
        public const int RowHitPriority = 2;
        public const int ChartHitPriority = 1;
        public const int BandHitPriority = 0;

        // Only the legend's border band responds; it ranks above elements.
        public const int LegendFrameHitPriority = 4;

        // The legend surface's own routing priority.
        public const int LegendSurfaceHitPriority = 0;

        // Band depth for LegendFrame; see ChartInteractionPolicy.IsWithinLegendFrame.
        public const double LegendFrameBandPx = 6d;

        // Guard for legends that happen to be narrower or shorter than 12px in a dimension:
        // insetting a fixed 6 can close each axis off, not just thin it, so the band is
        // scaled down to a share of the shorter side and never reaches half of it.
        public const double LegendFrameMaxShare = 0.25d;

        // Common prefix of every Gantt feature.
        public const string GanttFeaturePrefix = "gantt-";

        // Storable OA-date bounds: year 100 to year 9999.
        public const double MinStorableOaDate = -657434d;
        public const double MaxStorableOaDate = 2958465d;

        // Feature-name prefixes for growth arrows, value lines and connectors,
        // together with their labels.
        public const string CagrPrefix = "cagr:";
        /// <summary>
        /// Label prefixes share their stem with the line prefixes but differ before the colon, so a
        /// label never parses as its line.
        /// </summary>
        public const string CagrLabelFeaturePrefix = "cagr-label:";
        public const string TotalGrowthPrefix = "total-growth:";
        public const string TotalGrowthLabelFeaturePrefix = "total-growth-label:";
        public const string ValueLinePrefix = "value-line:";
        public const string ValueLineLabelFeaturePrefix = "value-line-label:";
        public const string SeriesConnectorPrefix = "connector:";

        // Three layers: the whole family, one leg, and its label.
        // "level-difference-lines:" ends with its own colon so the singular
        // "level-difference:" prefix can never take it for one.
        public const string LevelDifferenceLinesPrefix = "level-difference-lines:";
        public const string LevelDifferenceLinesFeature = "level-difference-lines";
        public const string LevelDifferencePrefix = "level-difference:";
        public const string LevelDifferenceFeature = "level-difference";
        public const string LevelDifferenceLabelPrefix = "level-difference-label:";
        public const string LevelDifferenceLabelFeature = "level-difference-label";

        /// <summary>
        /// The percent-stacking control shows for the chart types the
        /// transform applies to.
        /// </summary>
        public static bool ShowPercentControl(BriritoChartType type)
        {
            return ChartFeatureRules.PercentStackingApplies(type);
        }

        /// <summary>
        /// True for the legend and its swatches.
        /// </summary>
        public static bool IsLegendFeature(string feature)
        {
            // The bare "legend" must match exactly, while swatches match by prefix. "legendswatch"
            // without a colon is neither.
            return string.Equals(feature, "legend", StringComparison.Ordinal)
                || (feature?.StartsWith("legendswatch:", StringComparison.Ordinal) ?? false);
        }

        public static string GanttScaleFeature(GanttScaleTier tier)
        {
            return GanttScalePrefix + TierToken(tier);
        }

        public static bool TryParseGanttScaleFeature(string feature, out GanttScaleTier tier)
        {
            // Months is only a placeholder for the out parameter. A false return carries no tier.
            tier = GanttScaleTier.Months;
            if (string.IsNullOrWhiteSpace(feature) ||
                !feature.StartsWith(GanttScalePrefix, StringComparison.Ordinal))
            {
                return false;
            }

            // The token is trimmed and compared case-insensitively, so "gantt-scale: Weeks"
            // parses. Building a feature always writes the lower-case token.
            string token = feature.Substring(GanttScalePrefix.Length).Trim();
            foreach (GanttScaleTier candidate in (GanttScaleTier[])Enum.GetValues(typeof(GanttScaleTier)))
            {
                if (string.Equals(token, TierToken(candidate), StringComparison.OrdinalIgnoreCase))
                {
                    tier = candidate;
                    return true;
                }
            }

            return false;
        }

        public static string GanttRowFeature(int rowIndex)
        {
            return GanttRowPrefix + rowIndex.ToString(CultureInfo.InvariantCulture);
        }

        public static string GanttMilestoneFeature(int index)
        {
            return GanttMilestonePrefix + index.ToString(CultureInfo.InvariantCulture);
        }

        public static string GanttBracketFeature(int index)
        {
            return GanttBracketPrefix + index.ToString(CultureInfo.InvariantCulture);
        }

        public static string GanttShadeFeature(int index)
        {
            return GanttShadePrefix + index.ToString(CultureInfo.InvariantCulture);
        }

        public static string GanttBarFeature(int index)
        {
            return GanttBarPrefix + index.ToString(CultureInfo.InvariantCulture);
        }

        public static string GanttSeparatorFeature(int rowIndex)
        {
            return GanttSeparatorPrefix + rowIndex.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Any value other than Responsible or Remark uses the Activity prefix. The same fallback
        /// applies in the visibility and colour switches below.
        /// </summary>
        public static string GanttTextColumnPrefix(GanttTextColumn column)
        {
            switch (column)
            {
                case GanttTextColumn.Responsible: return GanttResponsiblePrefix;
                case GanttTextColumn.Remark: return GanttRemarkPrefix;
                default: return GanttActivityPrefix;
            }
        }

        public static string GanttTextColumnFeature(GanttTextColumn column, int rowIndex)
        {
            return GanttTextColumnPrefix(column) + rowIndex.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Produces for example "gantt-activity:header". It shares the per-cell prefix but can
        /// never parse as a row.
        /// </summary>
        public static string GanttTextColumnHeaderFeature(GanttTextColumn column)
        {
            return GanttTextColumnPrefix(column) + GanttColumnHeaderSuffix;
        }

        public static string GanttActivityFeature(int rowIndex)
        {
            return GanttTextColumnFeature(GanttTextColumn.Activity, rowIndex);
        }

        public static string GanttResponsibleFeature(int rowIndex)
        {
            return GanttTextColumnFeature(GanttTextColumn.Responsible, rowIndex);
        }

        public static string GanttRemarkFeature(int rowIndex)
        {
            return GanttTextColumnFeature(GanttTextColumn.Remark, rowIndex);
        }

        public static bool TryParseGanttActivityFeature(string feature, out int rowIndex)
        {
            return TryParseIndexedFeature(feature, GanttActivityPrefix, out rowIndex);
        }

        public static bool TryParseGanttResponsibleFeature(string feature, out int rowIndex)
        {
            return TryParseIndexedFeature(feature, GanttResponsiblePrefix, out rowIndex);
        }

        public static bool TryParseGanttRemarkFeature(string feature, out int rowIndex)
        {
            return TryParseIndexedFeature(feature, GanttRemarkPrefix, out rowIndex);
        }

        /// <summary>
        /// Recognizes any of the per-cell features and names which column the
        /// feature belongs to. Returns false for anything not in one of the
        /// three families, so the caller can fall through to other dispatches.
        /// </summary>
        public static bool TryParseGanttTextColumnFeature(string feature, out GanttTextColumn column, out int rowIndex)
        {
            // Activity, Responsible, Remark is the fixed test order. The prefixes are disjoint, so
            // at most one can match.
            if (TryParseGanttActivityFeature(feature, out rowIndex))
            {
                column = GanttTextColumn.Activity;
                return true;
            }

            if (TryParseGanttResponsibleFeature(feature, out rowIndex))
            {
                column = GanttTextColumn.Responsible;
                return true;
            }

            if (TryParseGanttRemarkFeature(feature, out rowIndex))
            {
                column = GanttTextColumn.Remark;
                return true;
            }

            // On failure column is Activity and rowIndex -1. Callers must check the return value,
            // not the outputs.
            column = GanttTextColumn.Activity;
            rowIndex = -1;
            return false;
        }

        /// <summary>
        /// Recognizes either a per-cell feature (<c>gantt-activity:5</c>) or
        /// the column's header feature (<c>gantt-activity:header</c>). Header
        /// hits carry a row of <c>-1</c> so callers can branch on that
        /// sentinel when they need to act on the whole column rather than a
        /// single cell.
        /// </summary>
        public static bool TryParseGanttTextColumnTarget(string feature, out GanttTextColumn column, out int rowIndex)
        {
            // Per-cell features are tried first. Only a string that parses as no row index is
            // compared against the three exact header names.
            if (TryParseGanttTextColumnFeature(feature, out column, out rowIndex))
            {
                return true;
            }

            // The header test uses exact ordinal equality, so "gantt-activity: header" with a
            // space is not a header.
            foreach (GanttTextColumn candidate in TextColumns)
            {
                if (string.Equals(feature, GanttTextColumnHeaderFeature(candidate), StringComparison.Ordinal))
                {
                    column = candidate;
                    rowIndex = -1;
                    return true;
                }
            }

            return false;
        }

        public static bool IsTextColumnVisible(ChartModel model, GanttTextColumn column)
        {
            if (model == null)
            {
                return false;
            }

            switch (column)
            {
                case GanttTextColumn.Responsible: return model.ShowGanttResponsibleColumn;
                case GanttTextColumn.Remark: return model.ShowGanttRemarkColumn;
                default: return model.ShowGanttActivityColumn;
            }
        }

        public static void SetTextColumnVisible(ChartModel model, GanttTextColumn column, bool visible)
        {
            if (model == null)
            {
                return;
            }

            switch (column)
            {
                case GanttTextColumn.Responsible: model.ShowGanttResponsibleColumn = visible; break;
                case GanttTextColumn.Remark: model.ShowGanttRemarkColumn = visible; break;
                default: model.ShowGanttActivityColumn = visible; break;
            }
        }

        public static string GetTextColumnCellColor(SeriesModel row, GanttTextColumn column)
        {
            if (row == null)
            {
                return null;
            }

            switch (column)
            {
                case GanttTextColumn.Responsible: return row.ResponsibleTextColor;
                case GanttTextColumn.Remark: return row.RemarkTextColor;
                default: return row.ActivityTextColor;
            }
        }

        public static void SetTextColumnCellColor(SeriesModel row, GanttTextColumn column, string hex)
        {
            if (row == null)
            {
                return;
            }

            // A blank or whitespace value clears the row override to null. ResolveTextColumnColor
            // then falls back to the column colour.
            string value = string.IsNullOrWhiteSpace(hex) ? null : hex.Trim();
            switch (column)
            {
                case GanttTextColumn.Responsible: row.ResponsibleTextColor = value; break;
                case GanttTextColumn.Remark: row.RemarkTextColor = value; break;
                default: row.ActivityTextColor = value; break;
            }
        }

        /// <summary>
        /// Resolves the effective flat colour for a per-cell render: row-level
        /// override (<see cref="SeriesModel"/>'s own column colour) wins, then
        /// the column's chart-wide colour, then the caller's chart-default
        /// fallback. Returns the hex string as stored.
        /// </summary>
        public static string ResolveTextColumnColor(SeriesModel row, GanttTextColumn column, string columnColor, string chartDefaultColor)
        {
            string rowColor = GetTextColumnCellColor(row, column);
            // Row override first, then the column colour, then the chart default. Blank values at
            // each level are skipped, and the chart default is returned untrimmed.
            if (!string.IsNullOrWhiteSpace(rowColor))
            {
                return rowColor.Trim();
            }

            if (!string.IsNullOrWhiteSpace(columnColor))
            {
                return columnColor.Trim();
            }

            return chartDefaultColor;
        }

        /// <summary>
        /// True once a positive scale text size has been written.
        /// </summary>
        public static bool IsScaleTextConfigured(GanttScaleOptions scale)
        {
            // A size of zero or below counts as not configured. Both size and weight then fall
            // back together to 10 and bold.
            return scale != null && scale.TextSize > 0f;
        }

        /// <summary>
        /// The configured scale text size, or <see cref="DefaultScaleTextSize"/>
        /// when none is configured.
        /// </summary>
        public static float ScaleTextSize(GanttScaleOptions scale)
        {
            if (!IsScaleTextConfigured(scale))
            {
                return DefaultScaleTextSize;
            }

            return scale.TextSize;
        }

        /// <summary>
        /// The configured scale text weight, or bold when the scale text is
        /// not configured.
        /// </summary>
        public static bool ScaleTextBold(GanttScaleOptions scale)
        {
            if (!IsScaleTextConfigured(scale))
            {
                return DefaultScaleTextBold;
            }

            return scale.TextBold;
        }

        public static string ScaleTextColor(GanttScaleOptions scale)
        {
            // The colour does not depend on IsScaleTextConfigured. A set colour applies even while
            // size and weight still use defaults.
            if (!string.IsNullOrWhiteSpace(scale?.TextColor))
            {
                return scale.TextColor.Trim();
            }

            return DefaultScaleTextColor;
        }

        public static void MarkScaleTextConfigured(GanttScaleOptions scale)
        {
            // Only an unconfigured scale is touched, so an explicit size and weight are never
            // overwritten with defaults.
            if (scale == null || IsScaleTextConfigured(scale))
            {
                return;
            }

            // Both values must be read before either is written. Once TextSize turns positive the
            // scale counts as configured, and ScaleTextBold would then return the raw TextBold
            // (possibly false) instead of the bold default.
            bool bold = ScaleTextBold(scale);
            float size = ScaleTextSize(scale);
            scale.TextBold = bold;
            scale.TextSize = size;
        }

        /// <summary>
        /// Returns the total-label caption style, creating it bold the first
        /// time it is needed.
        /// </summary>
        public static TextStyle EnsureTotalLabelStyle(ChartModel model)
        {
            if (model == null)
            {
                return null;
            }

            // Created lazily on first use with bold on. Later calls return the same instance.
            if (model.TotalLabels == null)
            {
                model.TotalLabels = new TextStyle { Bold = true };
            }

            return model.TotalLabels;
        }

        /// <summary>
        /// True for value lines and their labels, whose pane should stay put
        /// once opened instead of following the cursor.
        /// </summary>
        public static bool PanelStaysAtCursor(string feature)
        {
            return IsValueLineFeature(feature) || IsValueLineLabelFeature(feature);
        }

        /// <summary>
        /// True for a Gantt feature that spans the chart: a shade, a
        /// separator, the weekend columns, or the today-marker — as opposed
        /// to a single row, a text cell, or the time-scale header.
        /// </summary>
        public static bool IsFullSpanGanttFeature(string feature)
        {
            if (string.IsNullOrWhiteSpace(feature))
            {
                return false;
            }

            // Prefix matches for shades and separators, exact matches for weekend and today. The
            // time-scale header and single rows are excluded.
            return feature.StartsWith(GanttShadePrefix, StringComparison.Ordinal)
                || feature.StartsWith(GanttSeparatorPrefix, StringComparison.Ordinal)
                || string.Equals(feature, GanttWeekendFeature, StringComparison.Ordinal)
                || string.Equals(feature, GanttTodayFeature, StringComparison.Ordinal);
        }

        /// <summary>
        /// True when the panel should open at the cursor rather than against
        /// <paramref name="anchor"/>: always without a usable anchor and for
        /// full-span Gantt features, never for the time scale, and otherwise
        /// when the anchor exceeds <see cref="MaxPanelAnchorSpanPx"/> in
        /// either dimension.
        /// </summary>
        public static bool PreferCursorPlacement(
            string feature,
            ChartScreenBounds? anchor)
        {
            // Checked first: without a usable anchor no other rule can place the panel.
            if (!anchor.HasValue || !anchor.Value.IsUsable)
            {
                return true;
            }

            // Full-span features go to the cursor before the size test. Their anchor is the whole
            // chart width, and the panel would otherwise open far from the click.
            if (IsFullSpanGanttFeature(feature))
            {
                return true;
            }

            // A time-scale band is usually wider than MaxPanelAnchorSpanPx, but it still anchors
            // to its bounds. This check must stay before the size test.
            if (feature != null && feature.StartsWith(GanttScalePrefix, StringComparison.Ordinal))
            {
                return false;
            }

            ChartScreenBounds bounds = anchor.Value;
            // Either dimension alone is enough. A 300x20 anchor opens at the cursor and a 220x220
            // anchor does not, because the test is strictly greater.
            return bounds.Width > MaxPanelAnchorSpanPx || bounds.Height > MaxPanelAnchorSpanPx;
        }

        /// <summary>
        /// Which overlapping hit target wins for a press: value lines and
        /// Gantt elements first, then Gantt rows, separators and text cells,
        /// then everything else.
        /// </summary>
        public static int HitPriority(string feature)
        {
            // A null or empty feature means the bare chart surface and ranks with
            // ChartHitPriority.
            if (string.IsNullOrEmpty(feature))
            {
                return ChartHitPriority;
            }

            // Value lines and their labels outrank Gantt rows and data cells, so a line drawn
            // across a bar still wins the press.
            if (IsValueLineLabelFeature(feature) || IsValueLineFeature(feature))
            {
                return ElementHitPriority;
            }

            // Shades rank as elements, but separators rank as rows, even though both are full-span
            // features for panel placement.
            if (feature.StartsWith(GanttMilestonePrefix, StringComparison.Ordinal)
                || feature.StartsWith(GanttBarPrefix, StringComparison.Ordinal)
                || feature.StartsWith(GanttBracketPrefix, StringComparison.Ordinal)
                || feature.StartsWith(GanttShadePrefix, StringComparison.Ordinal))
            {
                return ElementHitPriority;
            }

            if (feature.StartsWith(GanttRowPrefix, StringComparison.Ordinal)
                || feature.StartsWith(GanttSeparatorPrefix, StringComparison.Ordinal)
                || feature.StartsWith(GanttActivityPrefix, StringComparison.Ordinal)
                || feature.StartsWith(GanttResponsiblePrefix, StringComparison.Ordinal)
                || feature.StartsWith(GanttRemarkPrefix, StringComparison.Ordinal))
            {
                return RowHitPriority;
            }

            // Everything not listed, legends and BandHitPriority included, returns
            // ChartHitPriority. The legend frame and band priorities are assigned by the callers,
            // not by this method.
            return ChartHitPriority;
        }

        /// <summary>
        /// The inset depth of the legend frame: 6px for a large enough legend,
        /// reduced for a smaller one so the two insets through a single span
        /// never cross. Sizes are taken as absolute values so a flipped
        /// bounds keeps its band.
        /// </summary>
        public static double LegendFrameBand(double width, double height)
        {
            // Absolute values keep a band for bounds given right-to-left or bottom-to-top. A zero
            // or negative shorter side yields no band.
            double shorterSide = Math.Min(Math.Abs(width), Math.Abs(height));
            if (shorterSide <= 0d)
            {
                return 0d;
            }

            // Worked values: 200x100 gives 6 (capped); 200x16 gives 4 (16 * 0.25); 8x40 gives 2.
            // With the 0.25 share the two opposing insets together never exceed half the shorter
            // side, so the inner rectangle never inverts.
            return Math.Min(LegendFrameBandPx, shorterSide * LegendFrameMaxShare);
        }

        /// <summary>
        /// True when (<paramref name="x"/>, <paramref name="y"/>) is inside
        /// the rectangle but within the frame band along one of its edges.
        /// Each edge pair is normalized before comparing.
        /// </summary>
        public static bool IsWithinLegendFrame(
            double x,
            double y,
            double left,
            double top,
            double right,
            double bottom)
        {
            double minX = Math.Min(left, right);
            double maxX = Math.Max(left, right);
            double minY = Math.Min(top, bottom);
            double maxY = Math.Max(top, bottom);

            if (!ChartInteractionHitTest.Contains(x, y, minX, minY, maxX, maxY))
            {
                return false;
            }

            // The band is computed from the normalized width and height, so a flipped rectangle
            // gets the same frame as the upright one.
            double band = LegendFrameBand(maxX - minX, maxY - minY);
            // A zero-area legend has no inner hole, so any contained point counts as frame.
            if (band <= 0d)
            {
                return true;
            }

            // A hit lands on the frame when it is in the outer rectangle but not in the rectangle
            // inset by the band on every side. Clicks in the legend's interior fall through to
            // LegendSurfaceHitPriority.
            return !ChartInteractionHitTest.Contains(
                x,
                y,
                minX + band,
                minY + band,
                maxX - band,
                maxY - band);
        }

        /// <summary>
        /// True when (<paramref name="cursorX"/>, <paramref name="cursorY"/>)
        /// is within the panel rectangle plus a margin, or within the
        /// proximity anchor plus the same margin when that anchor is small
        /// enough in both dimensions or <paramref name="anchorAlwaysNear"/>
        /// is set.
        /// </summary>
        public static bool IsWithinPanelNearZone(
            ChartScreenBounds panel,
            ChartScreenBounds? proximityAnchor,
            bool anchorAlwaysNear,
            double marginPx,
            double smallAnchorMaxPx,
            double cursorX,
            double cursorY)
        {
            // The panel's own rectangle is always part of the near zone, grown by the margin on
            // every side.
            ChartScreenBounds zone = panel.Inflate(marginPx, marginPx);
            // The anchor joins the zone only when it is small in both dimensions or the caller
            // forces it. A large anchor would otherwise make almost the whole chart count as near
            // the panel.
            if (proximityAnchor.HasValue
                && proximityAnchor.Value.IsUsable
                && (anchorAlwaysNear
                    || (proximityAnchor.Value.Width <= smallAnchorMaxPx
                        && proximityAnchor.Value.Height <= smallAnchorMaxPx)))
            {
                zone = ChartScreenBounds.Union(
                    zone,
                    proximityAnchor.Value.Inflate(marginPx, marginPx));
            }

            return zone.Contains(cursorX, cursorY);
        }

        /// <summary>
        /// True when the two rects have a non-zero-area intersection.
        /// </summary>
        public static bool Overlaps(ChartScreenBounds first, ChartScreenBounds second)
        {
            // Strict comparisons, so rectangles that only share an edge, such as one ending at
            // x=100 and another starting there, do not overlap.
            return first.Left < second.Right
                && second.Left < first.Right
                && first.Top < second.Bottom
                && second.Top < first.Bottom;
        }

        /// <summary>
        /// Closing on cursor distance alone is off for every feature.
        /// </summary>
        public static bool CloseOnCursorDistance(string feature)
        {
            return false;
        }

        /// <summary>
        /// True for any feature in the "gantt-" family. Prefix match only.
        /// </summary>
        public static bool IsGanttFeature(string feature)
        {
            // Any "gantt-" string matches, including unknown names that Route sends to
            // ExplicitUnavailable.
            return feature != null
                && feature.StartsWith(GanttFeaturePrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// True when the Fill panel for this feature should anchor to the
        /// whole chart's bounds: Gantt features only. Every other feature
        /// anchors to its own bounds.
        /// </summary>
        public static bool AnchorPanelToChart(string feature)
        {
            return IsGanttFeature(feature);
        }

        /// <summary>
        /// Recognizes a per-row feature (<c>gantt-row:5</c>) and extracts its
        /// row index. A feature with non-numeric trailing text doesn't match.
        /// </summary>
        public static bool TryParseGanttRowFeature(string feature, out int rowIndex)
        {
            return TryParseIndexedFeature(feature, GanttRowPrefix, out rowIndex);
        }

        public static bool TryParseGanttMilestoneFeature(string feature, out int index)
        {
            return TryParseIndexedFeature(feature, GanttMilestonePrefix, out index);
        }

        public static bool TryParseGanttBracketFeature(string feature, out int index)
        {
            return TryParseIndexedFeature(feature, GanttBracketPrefix, out index);
        }

        public static bool TryParseGanttShadeFeature(string feature, out int index)
        {
            return TryParseIndexedFeature(feature, GanttShadePrefix, out index);
        }

        public static bool TryParseGanttBarFeature(string feature, out int index)
        {
            return TryParseIndexedFeature(feature, GanttBarPrefix, out index);
        }

        public static bool TryParseGanttSeparatorFeature(string feature, out int rowIndex)
        {
            return TryParseIndexedFeature(feature, GanttSeparatorPrefix, out rowIndex);
        }

        // Milestones are checked first, then brackets, shades and bars.
        public static bool TryParseGanttElementFeature(string feature, out GanttElementKind kind, out int index)
        {
            kind = GanttElementKind.Milestone;

            // Kind stays Milestone on a milestone match, because it was set before the first
            // parse.
            if (TryParseGanttMilestoneFeature(feature, out index))
            {
                return true;
            }

            if (TryParseGanttBracketFeature(feature, out index))
            {
                kind = GanttElementKind.Bracket;
                return true;
            }

            if (TryParseGanttShadeFeature(feature, out index))
            {
                kind = GanttElementKind.Shade;
                return true;
            }

            if (TryParseGanttBarFeature(feature, out index))
            {
                kind = GanttElementKind.Bar;
                return true;
            }

            // index is reset to -1 because the last failed parse may have left another value.
            index = -1;
            return false;
        }

        public static bool IsGanttPointElement(GanttElementKind kind)
        {
            return kind == GanttElementKind.Milestone;
        }

        public static string GanttElementNoun(GanttElementKind kind)
        {
            switch (kind)
            {
                case GanttElementKind.Bracket: return "Bracket";
                case GanttElementKind.Shade: return "Shaded Band";
                case GanttElementKind.Bar: return "Bar";
                default: return "Milestone";
            }
        }

        public static bool HasGanttElement(ChartModel model, GanttElementKind kind, int index)
        {
            // Only Gantt charts own these lists. Any other chart type, a null model or a negative
            // index reports no element.
            if (model == null || model.Type != BriritoChartType.Gantt || index < 0)
            {
                return false;
            }

            switch (kind)
            {
                case GanttElementKind.Bracket:
                    return model.GanttBrackets != null && index < model.GanttBrackets.Count;
                case GanttElementKind.Shade:
                    return model.GanttShades != null && index < model.GanttShades.Count;
                case GanttElementKind.Bar:
                    return model.GanttBars != null && index < model.GanttBars.Count;
                default:
                    return model.GanttMilestones != null && index < model.GanttMilestones.Count;
            }
        }

        /// <summary>
        /// Inclusive OA-date span of any Gantt element kind. A milestone is
        /// its own point (not a zero-width bracket), returned with start == end.
        /// </summary>
        public static bool TryGetGanttElementSpan(ChartModel model, GanttElementKind kind, int index, out double startOa, out double endOa)
        {
            startOa = 0d;
            endOa = 0d;
            if (!HasGanttElement(model, kind, index))
            {
                return false;
            }

            switch (kind)
            {
                case GanttElementKind.Bracket:
                    startOa = model.GanttBrackets[index].Start;
                    endOa = model.GanttBrackets[index].End;
                    return true;
                case GanttElementKind.Shade:
                    startOa = model.GanttShades[index].Start;
                    endOa = model.GanttShades[index].End;
                    return true;
                case GanttElementKind.Bar:
                    startOa = model.GanttBars[index].Start;
                    endOa = model.GanttBars[index].End;
                    return true;
                default:
                    // A milestone span is the single date, with start equal to end.
                    startOa = model.GanttMilestones[index].Date;
                    endOa = startOa;
                    return true;
            }
        }

        /// <summary>
        /// Persists a span without inverting it: an inverted date order is
        /// swapped first, and a milestone keeps its point semantics (its
        /// stored value is the span's own start).
        /// </summary>
        public static bool SetGanttElementSpan(ChartModel model, GanttElementKind kind, int index, double startOa, double endOa)
        {
            if (!HasGanttElement(model, kind, index))
            {
                return false;
            }

            // The swap makes stored spans always have start <= end, whatever order the caller
            // passes.
            if (endOa < startOa)
            {
                double swap = startOa;
                startOa = endOa;
                endOa = swap;
            }

            switch (kind)
            {
                case GanttElementKind.Bracket:
                    model.GanttBrackets[index].Start = startOa;
                    model.GanttBrackets[index].End = endOa;
                    return true;
                case GanttElementKind.Shade:
                    model.GanttShades[index].Start = startOa;
                    model.GanttShades[index].End = endOa;
                    return true;
                case GanttElementKind.Bar:
                    model.GanttBars[index].Start = startOa;
                    model.GanttBars[index].End = endOa;
                    return true;
                default:
                    // A milestone stores only the earlier of the two dates, and the end value is
                    // dropped.
                    model.GanttMilestones[index].Date = startOa;
                    return true;
            }
        }

        /// <summary>
        /// Validates an entered span. Reversed inclusive start and end are
        /// swapped first; in point mode the end is set to the start. Dates
        /// outside the storable range and spans over 100 years are rejected.
        /// </summary>
        public static GanttSpanIssue ValidateGanttSpan(
            DateTime start,
            DateTime endInclusive,
            bool pointMode,
            out DateTime resolvedStart,
            out DateTime resolvedEnd,
            out double startOa,
            out double endOa)
        {
            // The time of day is dropped first, so two entries on the same date compare as equal
            // and count as one day.
            resolvedStart = start.Date;
            resolvedEnd = endInclusive.Date;
            // The swap happens before the point-mode collapse, so a reversed point entry keeps the
            // earlier of the two dates.
            if (resolvedEnd < resolvedStart)
            {
                DateTime swap = resolvedStart;
                resolvedStart = resolvedEnd;
                resolvedEnd = swap;
            }

            if (pointMode)
            {
                resolvedEnd = resolvedStart;
            }

            startOa = 0d;
            endOa = 0d;
            // startOa and endOa are only meaningful when the result is None. On OutOfStorableRange
            // either may still hold 0 or a partially computed value.
            if (!TryToOaDate(resolvedStart, out startOa) || !TryToOaDate(resolvedEnd, out endOa))
            {
                return GanttSpanIssue.OutOfStorableRange;
            }

            // Inclusive day count: the same start and end date is 1 day, and Jan 1 to Jan 10 is 10
            // days. 36525 is 100 years of 365.25 days, so 36525 days still passes and 36526 is
            // TooLong.
            if ((resolvedEnd - resolvedStart).TotalDays + 1d > GanttTimeline.MaxSpanDays)
            {
                return GanttSpanIssue.TooLong;
            }

            return GanttSpanIssue.None;
        }

        public static string DescribeGanttSpanIssue(GanttSpanIssue issue)
        {
            switch (issue)
            {
                case GanttSpanIssue.TooLong:
                    return "A Gantt timeline cannot span more than 100 years.";
                case GanttSpanIssue.OutOfStorableRange:
                    return "Those dates are outside the range Bririto can store.";
                default:
                    return null;
            }
        }

        /// <summary>
        /// DateTime.ToOADate throws OverflowException for dates it cannot represent. That is turned
        /// into false, and the result is also clamped to the bounds stored by this model.
        /// </summary>
        private static bool TryToOaDate(DateTime date, out double oaDate)
        {
            oaDate = 0d;
            try
            {
                oaDate = date.ToOADate();
            }
            catch (OverflowException)
            {
                return false;
            }

            return oaDate >= MinStorableOaDate && oaDate <= MaxStorableOaDate;
        }

        /// <summary>
        /// Shared parser for every "&lt;prefix&gt;&lt;index&gt;" feature. The text after the prefix
        /// is trimmed and must parse as a non-negative invariant-culture integer. So "gantt-row: 5
        /// " gives 5, while "gantt-row:-1", "gantt-row:header", "gantt-row:" and values beyond
        /// int.MaxValue all return false with index -1. That is why a column header's "header"
        /// suffix can never be read as a row.
        /// </summary>
        internal static bool TryParseIndexedFeature(string feature, string prefix, out int index)
        {
            index = -1;
            if (string.IsNullOrWhiteSpace(feature)
                || !feature.StartsWith(prefix, StringComparison.Ordinal))
            {
                return false;
            }

            string suffix = feature.Substring(prefix.Length).Trim();
            int parsed;
            // NumberStyles.Integer allows surrounding whitespace and a leading sign, so "+7" is
            // accepted as 7. Only the explicit negative check keeps -1 free as the "no row"
            // sentinel.
            if (!int.TryParse(suffix, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)
                || parsed < 0)
            {
                return false;
            }

            index = parsed;
            return true;
        }

        /// <summary>
        /// Order from finest to coarsest. TryGetFinestVisibleTier returns the first visible entry,
        /// so the order sets the result.
        /// </summary>
        private static readonly GanttScaleTier[] FinestFirst = new[]
        {
            GanttScaleTier.Days,
            GanttScaleTier.Weeks,
            GanttScaleTier.Months,
            GanttScaleTier.Quarters,
            GanttScaleTier.Years
        };

        // Which tiers are actually shown.
        public static bool IsTierVisible(GanttScaleOptions scale, GanttScaleTier tier)
        {
            if (scale == null)
            {
                return false;
            }

            switch (tier)
            {
                case GanttScaleTier.Years: return scale.ShowYears;
                case GanttScaleTier.Quarters: return scale.ShowQuarters;
                case GanttScaleTier.Months: return scale.ShowMonths;
                case GanttScaleTier.Weeks: return scale.ShowWeeks;
                default: return scale.ShowDays;
            }
        }

        public static void SetTierVisible(GanttScaleOptions scale, GanttScaleTier tier, bool visible)
        {
            if (scale == null)
            {
                return;
            }

            switch (tier)
            {
                case GanttScaleTier.Years: scale.ShowYears = visible; break;
                case GanttScaleTier.Quarters: scale.ShowQuarters = visible; break;
                case GanttScaleTier.Months: scale.ShowMonths = visible; break;
                case GanttScaleTier.Weeks: scale.ShowWeeks = visible; break;
                default: scale.ShowDays = visible; break;
            }
        }

        public static bool IsTierSeparator(GanttScaleOptions scale, GanttScaleTier tier)
        {
            if (scale == null)
            {
                return false;
            }

            switch (tier)
            {
                case GanttScaleTier.Years: return scale.YearSeparators;
                case GanttScaleTier.Quarters: return scale.QuarterSeparators;
                case GanttScaleTier.Months: return scale.MonthSeparators;
                case GanttScaleTier.Weeks: return scale.WeekSeparators;
                default: return scale.DaySeparators;
            }
        }

        public static void SetTierSeparator(GanttScaleOptions scale, GanttScaleTier tier, bool value)
        {
            if (scale == null)
            {
                return;
            }

            switch (tier)
            {
                case GanttScaleTier.Years: scale.YearSeparators = value; break;
                case GanttScaleTier.Quarters: scale.QuarterSeparators = value; break;
                case GanttScaleTier.Months: scale.MonthSeparators = value; break;
                case GanttScaleTier.Weeks: scale.WeekSeparators = value; break;
                default: scale.DaySeparators = value; break;
            }
        }

        public static bool TryGetFinestVisibleTier(GanttScaleOptions scale, out GanttScaleTier tier)
        {
            tier = GanttScaleTier.Months;
            if (scale == null)
            {
                return false;
            }

            // Finest first: with days hidden and weeks and months shown, Weeks is returned.
            foreach (GanttScaleTier candidate in FinestFirst)
            {
                if (IsTierVisible(scale, candidate))
                {
                    tier = candidate;
                    return true;
                }
            }

            return false;
        }

        // Which tier Remove Scale drops: the clicked tier, falling back to
        // the finest visible tier. Automatic scales are switched off either
        // way. Returns true when this call actually changed anything.
        public static bool RemoveScaleTier(GanttScaleOptions scale, GanttScaleTier? clicked = null)
        {
            if (scale == null)
            {
                return false;
            }

            GanttScaleTier target;
            if (clicked.HasValue)
            {
                target = clicked.Value;
            }
            else if (!TryGetFinestVisibleTier(scale, out target))
            {
                // Nothing is visible and there was no clicked tier. The only possible change left
                // is leaving automatic mode, and when that is already off the call reports no
                // change.
                if (!scale.AutomaticScales)
                {
                    return false;
                }

                scale.AutomaticScales = false;
                return true;
            }

            // Captured before any write. An automatic scale counts as visible, so switching it off
            // is a change even when the target tier's flag was already false.
            bool wasVisible = scale.AutomaticScales || IsTierVisible(scale, target);
            // Automatic scales are always turned off here, so the tier the user removed cannot be
            // brought back by the automatic choice.
            scale.AutomaticScales = false;
            SetTierVisible(scale, target, false);
            return wasVisible;
        }

        /// <summary>
        /// These tokens are stored in feature names and matched by TryParseGanttScaleFeature.
        /// Renaming one breaks parsing of features already rendered.
        /// </summary>
        private static string TierToken(GanttScaleTier tier)
        {
            switch (tier)
            {
                case GanttScaleTier.Years: return "years";
                case GanttScaleTier.Quarters: return "quarters";
                case GanttScaleTier.Months: return "months";
                case GanttScaleTier.Weeks: return "weeks";
                default: return "days";
            }
        }

        // The first series for a clustered column chart that has any
        // series, and -1 for everything else.
        public static int DefaultCagrSeries(BriritoChartType type, int seriesCount)
        {
            // Only a clustered column chart with at least one series gets series 0. Other chart
            // types and empty charts get -1.
            if (type != BriritoChartType.ClusteredColumn || seriesCount <= 0)
            {
                return -1;
            }

            return 0;
        }

        public static CagrArrow NewCagrArrow(ChartModel model)
        {
            return new CagrArrow
            {
                SeriesIndex = DefaultCagrSeries(model?.Type ?? BriritoChartType.ClusteredColumn, model?.Series?.Count ?? 0),
                FromCat = 0,
                ToCat = Math.Max((model?.Categories?.Count ?? 0) - 1, 1),
            };
        }

        // The first series when there is one, spanning the first to the
        // last category.
        public static TotalGrowthArrow NewTotalGrowthArrow(ChartModel model)
        {
            return new TotalGrowthArrow
            {
                SeriesIndex = (model?.Series?.Count ?? 0) > 0 ? 0 : -1,
                FromCat = 0,
                ToCat = Math.Max((model?.Categories?.Count ?? 0) - 1, 1),
            };
        }

        /// <summary>
        /// Hit slack around a feature: wider for legend swatches.
        /// </summary>
        public static double HitPadding(string feature)
        {
            // Legend swatches get 12px of slack and every other feature 8px, null included.
            return feature?.StartsWith("legendswatch:", StringComparison.Ordinal) == true ? 12d : 8d;
        }

        /// <summary>
        /// Features whose selection is marked by the renderer's own lines
        /// rather than a composed selection frame.
        /// </summary>
        public static bool MarksItsOwnSelection(string feature)
        {
            return SelfMarkedLineRoles(feature) != null;
        }

        /// <summary>
        /// The line roles that mark a self-marked feature's selection, or
        /// null for every other feature.
        /// </summary>
        public static string[] SelfMarkedLineRoles(string feature)
        {
            int levelDifferenceIndex;
            // Level-difference lines are tested first. Both the bare "level-difference-lines" and
            // an indexed feature select the leader line role.
            if (TryParseLevelDifferenceLinesFeature(feature, out levelDifferenceIndex))
            {
                return new[] { "difference-leader" };
            }

            if (feature?.StartsWith(CagrPrefix, StringComparison.Ordinal) == true
                && !IsGrowthLabelFeature(feature))
            {
                return new[] { "growth-horizontal" };
            }

            // A total-growth arrow is marked by both its horizontal and vertical lines, while a
            // CAGR arrow uses only the horizontal one.
            if (feature?.StartsWith(TotalGrowthPrefix, StringComparison.Ordinal) == true
                && !IsGrowthLabelFeature(feature))
            {
                return new[]
                {
                    "growth-horizontal",
                    "growth-vertical",
                };
            }

            return null;
        }

        /// <summary>
        /// A press that does not land on the chart retires the selection
        /// chrome when it is shown.
        /// </summary>
        public static bool PressRetiresSelectionChrome(
            bool pressLandedOnChart,
            bool selectionChromeShown)
        {
            // A press on the chart never retires the chrome, and nothing changes when none is
            // shown.
            return selectionChromeShown && !pressLandedOnChart;
        }

        public static string LevelDifferenceLinesFeatureFor(int index)
        {
            return LevelDifferenceLinesPrefix
                + index.ToString(CultureInfo.InvariantCulture);
        }

        public static string LevelDifferenceFeatureFor(int index)
        {
            return LevelDifferencePrefix
                + index.ToString(CultureInfo.InvariantCulture);
        }

        public static string LevelDifferenceLabelFeatureFor(int index)
        {
            return LevelDifferenceLabelPrefix
                + index.ToString(CultureInfo.InvariantCulture);
        }

        public static bool TryParseLevelDifferenceLinesFeature(string feature, out int index)
        {
            index = 0;
            // The bare feature name without an index maps to index 0. The same applies to the two
            // siblings below.
            if (string.Equals(feature, LevelDifferenceLinesFeature, StringComparison.Ordinal))
            {
                return true;
            }

            return TryParseIndexedFeature(feature, LevelDifferenceLinesPrefix, out index);
        }

        public static bool TryParseLevelDifferenceFeature(string feature, out int index)
        {
            index = 0;
            if (string.Equals(feature, LevelDifferenceFeature, StringComparison.Ordinal))
            {
                return true;
            }

            return TryParseIndexedFeature(feature, LevelDifferencePrefix, out index);
        }

        public static bool TryParseLevelDifferenceLabelFeature(string feature, out int index)
        {
            index = 0;
            if (string.Equals(feature, LevelDifferenceLabelFeature, StringComparison.Ordinal))
            {
                return true;
            }

            return TryParseIndexedFeature(feature, LevelDifferenceLabelPrefix, out index);
        }

        public static bool IsLevelDifferenceFeature(string feature)
        {
            int ignored;
            return TryParseLevelDifferenceLinesFeature(feature, out ignored)
                || TryParseLevelDifferenceLabelFeature(feature, out ignored)
                || TryParseLevelDifferenceFeature(feature, out ignored);
        }

        public static bool IsGrowthLabelFeature(string feature)
        {
            return feature?.StartsWith(CagrLabelFeaturePrefix, StringComparison.Ordinal) == true
                || feature?.StartsWith(TotalGrowthLabelFeaturePrefix, StringComparison.Ordinal) == true;
        }

        public static bool IsGrowthLineFeature(string feature)
        {
            // && binds tighter than ||. The expression is (cagr: or total-growth:, and not a
            // label) OR a level-difference-lines feature. A lines feature therefore counts as a
            // growth line whatever the first part says.
            int ignored;
            return (feature?.StartsWith(CagrPrefix, StringComparison.Ordinal) == true
                || feature?.StartsWith(TotalGrowthPrefix, StringComparison.Ordinal) == true)
                && !IsGrowthLabelFeature(feature)
                || TryParseLevelDifferenceLinesFeature(feature, out ignored);
        }

        // One Delete path for chart elements, chart-wide self-marked lines,
        // and caption anchors.
        public static bool IsDeletableElementFeature(string feature)
        {
            // Must stay in step with DeleteElement. Every family listed here has a branch there,
            // or Delete would be offered but return false.
            ChartLabelFamily ignoredFamily;
            int ignored;
            return HiddenLabelRules.TryParseFeature(
                    feature,
                    out ignoredFamily,
                    out ignored,
                    out ignored)
                || TryParseCagrLabelFeature(feature, out ignored)
                || TryParseTotalGrowthLabelFeature(feature, out ignored)
                || IsValueLineFeature(feature)
                || IsValueLineLabelFeature(feature)
                || TryParseCagrFeature(feature, out ignored)
                || TryParseTotalGrowthFeature(feature, out ignored)
                || IsLevelDifferenceFeature(feature)
                || feature == "gridline"
                || feature == "yaxis";
        }

        /// <summary>
        /// Model-owned element removal shared by the right-click menu and the
        /// formatting panes. Returns false when no element was removed.
        /// </summary>
        public static bool DeleteElement(ChartModel model, string feature)
        {
            if (model == null)
            {
                return false;
            }

            // Gridlines and the y axis are chart-wide switches, not indexed elements. Deleting
            // them hides them, and a second delete returns false.
            if (feature == "gridline")
            {
                if (!model.ShowGridlines)
                {
                    return false;
                }

                model.ShowGridlines = false;
                return true;
            }

            if (feature == "yaxis")
            {
                if (!model.ShowYAxis)
                {
                    return false;
                }

                model.ShowYAxis = false;
                return true;
            }

            ChartLabelFamily hiddenFamily;
            int hiddenSeries;
            int hiddenPoint;
            // Hidden data-label features are tried before the growth and value-line families.
            // Deleting a label only hides it through HiddenLabelRules and never removes data.
            if (HiddenLabelRules.TryParseFeature(
                    feature,
                    out hiddenFamily,
                    out hiddenSeries,
                    out hiddenPoint))
            {
                return HiddenLabelRules.Hide(
                    model,
                    hiddenFamily,
                    hiddenSeries,
                    hiddenPoint);
            }

            int growthIndex;
            // A growth label is hidden rather than removed. The arrow stays, and an already hidden
            // label reports false so nothing counts as changed.
            if (TryParseCagrLabelFeature(feature, out growthIndex))
            {
                if (model.CagrArrows == null
                    || growthIndex < 0
                    || growthIndex >= model.CagrArrows.Count
                    || model.CagrArrows[growthIndex].HideLabel)
                {
                    return false;
                }

                model.CagrArrows[growthIndex].HideLabel = true;
                return true;
            }

            // Deleting the arrow itself removes it from the list. The indexes of later arrows
            // shift down by one, so any stored cagr:N feature above this index now names a
            // different arrow.
            if (TryParseCagrFeature(feature, out growthIndex))
            {
                return RemoveAt(model.CagrArrows, growthIndex);
            }

            if (TryParseTotalGrowthFeature(feature, out growthIndex))
            {
                return RemoveAt(model.TotalGrowthArrows, growthIndex);
            }

            int lineIndex;
            if (TryParseValueLineLabelFeature(feature, out lineIndex))
            {
                return HideValueLineLabel(model, lineIndex);
            }

            if (TryParseValueLineFeature(feature, out lineIndex))
            {
                return DeleteValueLine(model, lineIndex);
            }

            int differenceIndex;
            // Checked before the lines and vertical families. The label only hides, while the
            // other two layers remove the whole connector.
            if (TryParseLevelDifferenceLabelFeature(feature, out differenceIndex))
            {
                LevelDifferenceArrow difference =
                    LevelDifferenceRules.At(model, differenceIndex);
                if (difference == null || difference.HideLabel)
                {
                    return false;
                }

                difference.HideLabel = true;
                return true;
            }

            // Either layer of the family removes the whole connector.
            if (TryParseLevelDifferenceLinesFeature(feature, out differenceIndex)
                || TryParseLevelDifferenceFeature(feature, out differenceIndex))
            {
                if (LevelDifferenceRules.At(model, differenceIndex) == null)
                {
                    return false;
                }

                // Removing a connector shifts the later indexes down. The legacy mirror is
                // resynced right after so both stay in step.
                model.LevelDifferences.RemoveAt(differenceIndex);
                LevelDifferenceRules.SyncLegacy(model);
                return true;
            }

            int bracketIndex;
            // Last family tried. Any feature not matched so far returns false here.
            if (!TryParseTotalGrowthLabelFeature(feature, out bracketIndex))
            {
                return false;
            }

            if (model.TotalGrowthArrows == null
                || bracketIndex < 0
                || bracketIndex >= model.TotalGrowthArrows.Count
                || model.TotalGrowthArrows[bracketIndex].HideLabel)
            {
                return false;
            }

            model.TotalGrowthArrows[bracketIndex].HideLabel = true;
            return true;
        }

        private static bool RemoveAt<T>(System.Collections.Generic.List<T> annotations, int index)
        {
            if (annotations == null || index < 0 || index >= annotations.Count)
            {
                return false;
            }

            annotations.RemoveAt(index);
            return true;
        }

        private static bool HideValueLineLabel(ChartModel model, int index)
        {
            System.Collections.Generic.List<ValueLineAnnotation> lines =
                model.ValueLineAnnotations;
            if (lines == null || index < 0 || index >= lines.Count || lines[index].HideLabel)
            {
                return false;
            }

            lines[index].HideLabel = true;
            return true;
        }

        private static bool DeleteValueLine(ChartModel model, int index)
        {
            System.Collections.Generic.List<ValueLineAnnotation> lines =
                model.ValueLineAnnotations;
            if (lines == null || index < 0 || index >= lines.Count)
            {
                return false;
            }

            // The legacy value-line list is resynced after every removal, matching the
            // level-difference path above.
            lines.RemoveAt(index);
            ValueLineLevel.SyncLegacyList(model);
            return true;
        }

        public static bool CanRestoreElement(ChartModel model, string feature)
        {
            Action ignored;
            return TryResolveHiddenCaption(model, feature, out ignored);
        }

        /// <summary>
        /// Restores one hidden caption belonging to the targeted object kind.
        /// Callers supply model undo; this method reverses the visibility bit
        /// itself.
        /// </summary>
        public static bool RestoreElement(ChartModel model, string feature)
        {
            Action restore;
            if (!TryResolveHiddenCaption(model, feature, out restore))
            {
                return false;
            }

            restore();
            return true;
        }

        /// <summary>
        /// Resolves the restore action without applying it, so CanRestoreElement can ask the same
        /// question without changing the model.
        /// </summary>
        private static bool TryResolveHiddenCaption(ChartModel model, string feature, out Action restore)
        {
            restore = null;
            if (model == null)
            {
                return false;
            }

            int index;
            // Either the lines layer or the vertical layer of a level difference restores its
            // label. Nothing is restored when the label is already shown.
            if (TryParseLevelDifferenceLinesFeature(feature, out index)
                || TryParseLevelDifferenceFeature(feature, out index))
            {
                LevelDifferenceArrow difference =
                    LevelDifferenceRules.At(model, index);
                if (difference == null || !difference.HideLabel)
                {
                    return false;
                }

                // The lambda captures the element itself, not its index, so a later reorder of the
                // list does not redirect the restore.
                restore = () => difference.HideLabel = false;
                return true;
            }

            int lineIndex;
            int seriesIndex;
            int categoryIndex;
            // A value line or its label both restore the line's label, and they share the range
            // check below. The cagr and total-growth branches run only for features that are
            // neither.
            if (!TryParseValueLineFeature(feature, out lineIndex)
                && !TryParseValueLineLabelFeature(feature, out lineIndex))
            {
                if (TryParseCagrFeature(feature, out seriesIndex))
                {
                    CagrArrow arrow = At(model.CagrArrows, seriesIndex);
                    if (arrow == null || !arrow.HideLabel)
                    {
                        return false;
                    }

                    restore = () => arrow.HideLabel = false;
                    return true;
                }

                if (TryParseTotalGrowthFeature(feature, out categoryIndex))
                {
                    TotalGrowthArrow bracket = At(model.TotalGrowthArrows, categoryIndex);
                    if (bracket == null || !bracket.HideLabel)
                    {
                        return false;
                    }

                    restore = () => bracket.HideLabel = false;
                    return true;
                }

                return false;
            }

            var lines = model.ValueLineAnnotations;
            if (lines == null || lineIndex < 0 || lineIndex >= lines.Count || !lines[lineIndex].HideLabel)
            {
                return false;
            }

            var line = lines[lineIndex];
            restore = () => line.HideLabel = false;
            return true;
        }

        private static T At<T>(System.Collections.Generic.List<T> annotations, int index) where T : class
        {
            return annotations == null || index < 0 || index >= annotations.Count
                ? null
                : annotations[index];
        }

        /// <summary>
        /// Names the distinct bounds role of a growth, value-line or level
        /// difference feature, or null for every other feature.
        /// </summary>
        public static string BoundsRole(string feature)
        {
            // Only CAGR lines get a distinct bounds role among the growth arrows. Total-growth
            // lines and all growth labels return null.
            if (feature?.StartsWith(CagrPrefix, StringComparison.Ordinal) == true
                && !IsGrowthLabelFeature(feature))
            {
                return "growth-horizontal";
            }

            if (IsValueLineFeature(feature))
            {
                return "value-line-rule";
            }

            int ignored;
            // The lines test must come before the singular level-difference test. The order
            // decides which role a layer reports.
            if (TryParseLevelDifferenceLinesFeature(feature, out ignored))
            {
                return "difference-leader";
            }

            if (TryParseLevelDifferenceLabelFeature(feature, out ignored))
            {
                return "difference-text";
            }

            if (TryParseLevelDifferenceFeature(feature, out ignored))
            {
                return "difference-vertical";
            }

            return null;
        }

        /// <summary>
        /// Value-line targets, excluding their labels.
        /// </summary>
        public static bool IsValueLineFeature(string feature)
        {
            return feature?.StartsWith(ValueLinePrefix, StringComparison.Ordinal) == true
                && !IsValueLineLabelFeature(feature);
        }

        public static bool IsValueLineLabelFeature(string feature)
        {
            return feature?.StartsWith(ValueLineLabelFeaturePrefix, StringComparison.Ordinal) ?? false;
        }

        public static bool TryParseValueLineFeature(string feature, out int index)
        {
            return TryParseIndexedFeature(feature, ValueLinePrefix, out index);
        }

        public static bool TryParseValueLineLabelFeature(string feature, out int index)
        {
            return TryParseIndexedFeature(feature, ValueLineLabelFeaturePrefix, out index);
        }

        /// <summary>
        /// A value-line label maps to the line with the same index. Any other feature gives null.
        /// </summary>
        public static string ValueLineFeatureFor(string feature)
        {
            if (IsValueLineFeature(feature))
            {
                return feature;
            }

            int index;
            return TryParseValueLineLabelFeature(feature, out index)
                ? ValueLinePrefix + index.ToString(CultureInfo.InvariantCulture)
                : null;
        }

        public static ValueLineAnnotation NewValueLine(ChartModel model)
        {
            // A new line starts at the automatically chosen level with an arrowhead.
            return new ValueLineAnnotation
            {
                Value = ValueLineLevel.Automatic(model),
                Arrowhead = true,
            };
        }

        /// <summary>
        /// Maps a growth or level-difference feature, or one of their labels,
        /// to its line feature. Value-line labels stay in their own family.
        /// </summary>
        public static string GrowthLineFeatureFor(string feature)
        {
            // Line features pass through unchanged. Labels and the vertical layer map back to
            // their line feature, so a label click can address its arrow.
            if (IsGrowthLineFeature(feature))
            {
                return feature;
            }

            int index;
            if (TryParseCagrLabelFeature(feature, out index))
            {
                return CagrPrefix + index.ToString(CultureInfo.InvariantCulture);
            }

            if (TryParseTotalGrowthLabelFeature(feature, out index))
            {
                return TotalGrowthPrefix + index.ToString(CultureInfo.InvariantCulture);
            }

            // The singular level-difference layer and its label both map to the lines feature of
            // the same index.
            if (TryParseLevelDifferenceFeature(feature, out index))
            {
                return LevelDifferenceLinesFeatureFor(index);
            }

            if (TryParseLevelDifferenceLabelFeature(feature, out index))
            {
                return LevelDifferenceLinesFeatureFor(index);
            }

            return null;
        }

        public static bool TryParseGrowthLineFeature(
            string feature,
            out GrowthArrowKind kind,
            out int index)
        {
            kind = GrowthArrowKind.Cagr;
            index = -1;
            // Tried first. A level-difference lines feature is reported as LevelDifference and
            // never as a CAGR or total-growth arrow.
            if (TryParseLevelDifferenceLinesFeature(feature, out index))
            {
                kind = GrowthArrowKind.LevelDifference;
                return true;
            }

            if (TryParseCagrFeature(feature, out index))
            {
                kind = GrowthArrowKind.Cagr;
                return true;
            }

            if (TryParseTotalGrowthFeature(feature, out index))
            {
                kind = GrowthArrowKind.TotalGrowth;
                return true;
            }

            // index is reset because the failed parsers above leave it at -1 or 0.
            index = -1;
            return false;
        }

        /// <summary>
        /// A fresh difference spans the first two categories of the first
        /// series and takes the next free arrow slot.
        /// </summary>
        public static LevelDifferenceArrow NewLevelDifferenceArrow(ChartModel model)
        {
            // Series 0 and categories 0 to 1 are fixed, whatever the model holds. Only the slot
            // depends on the existing connectors.
            return new LevelDifferenceArrow
            {
                SeriesIndex = 0,
                FromCat = 0,
                ToCat = 1,
                ArrowSlot = NextLevelDifferenceSlot(model),
            };
        }

        private static int NextLevelDifferenceSlot(ChartModel model)
        {
            int categoryCount = model?.Categories?.Count ?? 0;
            // The slot count depends on category count and bars per category. With no slots the
            // new arrow gets -1.
            int slotCount = LevelDifferenceLayout.SlotCount(
                categoryCount,
                LevelDifferenceLayout.BarsPerCategory(model));
            if (slotCount <= 0)
            {
                return -1;
            }

            // Each existing connector moves the new one a slot above the
            // default slot, never below zero.
            int existing = LevelDifferenceRules.All(model).Count;
            // Example: if the default slot is 3 and two connectors already exist, the new one
            // takes slot 1. With five existing it clamps to 0.
            return Math.Max(
                0,
                LevelDifferenceLayout.DefaultSlot(slotCount) - existing);
        }

        public static bool TryParseCagrFeature(string feature, out int index)
        {
            return TryParseIndexedFeature(feature, CagrPrefix, out index);
        }

        public static bool TryParseCagrLabelFeature(string feature, out int index)
        {
            return TryParseIndexedFeature(feature, CagrLabelFeaturePrefix, out index);
        }

        public static bool TryParseTotalGrowthFeature(string feature, out int index)
        {
            return TryParseIndexedFeature(feature, TotalGrowthPrefix, out index);
        }

        public static bool TryParseTotalGrowthLabelFeature(string feature, out int index)
        {
            return TryParseIndexedFeature(feature, TotalGrowthLabelFeaturePrefix, out index);
        }

        /// <summary>
        /// Growth lines and their labels are separately movable layers, but
        /// one user entity. The shared window shell owns the actual hover
        /// union; this policy names which feature uses that union.
        /// </summary>
        public static bool HoverAsLogicalGroup(string feature)
        {
            // Any cagr: or total-growth: prefix matches, labels included. The "total-difference"
            // name and the scale prefix also use the group hover.
            return feature?.StartsWith(CagrPrefix, StringComparison.Ordinal) == true
                || feature?.StartsWith(TotalGrowthPrefix, StringComparison.Ordinal) == true
                || IsGrowthLabelFeature(feature)
                || IsValueLineFeature(feature)
                || IsValueLineLabelFeature(feature)
                || IsLevelDifferenceFeature(feature)
                || string.Equals(feature, "total-difference", StringComparison.Ordinal)
                || feature?.StartsWith(SeriesConnectorPrefix, StringComparison.Ordinal) == true
                || feature?.StartsWith(GanttScalePrefix, StringComparison.Ordinal) == true;
        }

        /// <summary>
        /// Iteration order for header matching. It matches the Activity, Responsible, Remark order
        /// used elsewhere.
        /// </summary>
        public static readonly GanttTextColumn[] TextColumns =
            new[] { GanttTextColumn.Activity, GanttTextColumn.Responsible, GanttTextColumn.Remark };

        /// <summary>
        /// Classifies a feature name into the route that serves it.
        /// </summary>
        public static FeatureRoute Route(string feature)
        {
            // A null or blank feature routes to the chart-wide pane, the same as the chart
            // outline.
            if (string.IsNullOrWhiteSpace(feature))
            {
                return FeatureRoute.ChartWide;
            }

            if (feature == "vlabel" || feature.StartsWith("vlabel:", StringComparison.Ordinal))
            {
                return FeatureRoute.SegmentLabels;
            }

            if (feature == "totallabel" || feature.StartsWith("totallabel:", StringComparison.Ordinal))
            {
                return FeatureRoute.TotalLabels;
            }

            if (feature == "catlabel" || feature.StartsWith("catlabel:", StringComparison.Ordinal))
            {
                return FeatureRoute.CategoryLabels;
            }

            if (feature == "legend")
            {
                return FeatureRoute.Legend;
            }

            if (feature.StartsWith("legendswatch:", StringComparison.Ordinal))
            {
                return FeatureRoute.LegendSwatch;
            }

            if (feature == "yaxis")
            {
                return FeatureRoute.YAxis;
            }

            if (feature == "xaxis")
            {
                return FeatureRoute.XAxis;
            }

            // Each label prefix is tested before its line prefix. The prefixes differ at the
            // character after the family name, so the order here is for readability rather than to
            // resolve a clash.
            if (feature.StartsWith(CagrLabelFeaturePrefix, StringComparison.Ordinal))
            {
                return FeatureRoute.CagrLabel;
            }

            if (feature.StartsWith(TotalGrowthLabelFeaturePrefix, StringComparison.Ordinal))
            {
                return FeatureRoute.TotalGrowthLabel;
            }

            if (feature.StartsWith(CagrPrefix, StringComparison.Ordinal))
            {
                return FeatureRoute.Cagr;
            }

            if (feature.StartsWith(TotalGrowthPrefix, StringComparison.Ordinal))
            {
                return FeatureRoute.TotalGrowth;
            }

            if (feature.StartsWith(SeriesConnectorPrefix, StringComparison.Ordinal))
            {
                return FeatureRoute.SeriesConnector;
            }

            if (feature.StartsWith(ValueLineLabelFeaturePrefix, StringComparison.Ordinal))
            {
                return FeatureRoute.ValueLineLabel;
            }

            if (feature.StartsWith(ValueLinePrefix, StringComparison.Ordinal))
            {
                return FeatureRoute.ValueLine;
            }

            // The three level-difference layers are tried in this order. Bare names and indexed
            // names both resolve to their own route.
            int levelDifferenceIndex;
            if (TryParseLevelDifferenceLinesFeature(feature, out levelDifferenceIndex))
            {
                return FeatureRoute.LevelDifferenceLines;
            }

            if (TryParseLevelDifferenceLabelFeature(feature, out levelDifferenceIndex))
            {
                return FeatureRoute.LevelDifferenceLabel;
            }

            if (TryParseLevelDifferenceFeature(feature, out levelDifferenceIndex))
            {
                return FeatureRoute.LevelDifference;
            }

            if (feature == "gridline")
            {
                return FeatureRoute.Gridlines;
            }

            if (feature.StartsWith("cell:", StringComparison.Ordinal))
            {
                return FeatureRoute.DataElement;
            }

            if (feature == "chartoutline")
            {
                return FeatureRoute.ChartWide;
            }

            if (feature.StartsWith(GanttScalePrefix, StringComparison.Ordinal))
            {
                return FeatureRoute.GanttScale;
            }

            // The today marker shares the time-scale route, while the weekend columns get their
            // own.
            if (feature == GanttTodayFeature)
            {
                return FeatureRoute.GanttScale;
            }

            if (feature == GanttWeekendFeature)
            {
                return FeatureRoute.GanttWeekend;
            }

            if (feature.StartsWith(GanttRowPrefix, StringComparison.Ordinal))
            {
                return FeatureRoute.GanttRow;
            }

            if (feature.StartsWith(GanttMilestonePrefix, StringComparison.Ordinal))
            {
                return FeatureRoute.GanttMilestone;
            }

            if (feature.StartsWith(GanttBracketPrefix, StringComparison.Ordinal))
            {
                return FeatureRoute.GanttBracket;
            }

            if (feature.StartsWith(GanttShadePrefix, StringComparison.Ordinal))
            {
                return FeatureRoute.GanttShade;
            }

            if (feature.StartsWith(GanttBarPrefix, StringComparison.Ordinal))
            {
                return FeatureRoute.GanttBar;
            }

            if (feature.StartsWith(GanttSeparatorPrefix, StringComparison.Ordinal))
            {
                return FeatureRoute.GanttSeparator;
            }

            // A header feature such as "gantt-activity:header" also takes the column route here,
            // because only the prefix is tested.
            if (feature.StartsWith(GanttActivityPrefix, StringComparison.Ordinal))
            {
                return FeatureRoute.GanttActivityColumn;
            }

            if (feature.StartsWith(GanttResponsiblePrefix, StringComparison.Ordinal))
            {
                return FeatureRoute.GanttResponsibleColumn;
            }

            if (feature.StartsWith(GanttRemarkPrefix, StringComparison.Ordinal))
            {
                return FeatureRoute.GanttRemarkColumn;
            }

            // Anything unrecognized gets an explicit no-pane route rather than falling back to
            // chart-wide.
            return FeatureRoute.ExplicitUnavailable;
        }
    }
}
