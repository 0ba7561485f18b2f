/*
 * Answers layout questions about a combination chart and uses them to decide which
 * level-difference arrows can be drawn and how a chart is converted. A chart counts as horizontal
 * when any series has the Bar role, and ClusteredRole and ClusteredSeriesCount build on that. Each
 * arrow's two ends are resolved through GrowthEndpoints.AnchorSeries and must both land on the
 * primary axis. PrepareForConversion rewrites series roles and axes when another chart type
 * becomes a combination chart. Validate rejects models that break the combination rules, including
 * any mix of column and bar series.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bririto.Addin.Model
{
    public static class CombinationChartRules
    {
        public static bool IsHorizontal(ChartModel model)
        {
            // A single Bar series makes the whole chart horizontal, and null entries are skipped;
            // since Validate refuses to mix bars and columns, on a valid model this also means no
            // series is a column.
            return model?.Series != null &&
                   model.Series.Any(series => series != null && series.ChartRole == SeriesChartRole.Bar);
        }

        public static bool HasSecondaryAxis(ChartModel model)
        {
            return model?.Series != null &&
                   model.Series.Any(series => series != null && series.ValueAxis == SeriesValueAxis.Secondary);
        }

        public static bool IsPrimaryAxisSeries(ChartModel model, int seriesIndex)
        {
            // Any out-of-range index, including -1 for category totals, gives false rather than
            // throwing; EndpointIsOnLeftAxis handles -1 itself before reaching this.
            if (model?.Series == null || seriesIndex < 0 || seriesIndex >= model.Series.Count)
            {
                return false;
            }

            SeriesModel series = model.Series[seriesIndex];
            return series != null && series.ValueAxis == SeriesValueAxis.Primary;
        }

        public static SeriesChartRole ClusteredRole(ChartModel model)
        {
            // For example, roles Bar, Bar, Line give Bar, and roles Column, Line give Column; a
            // null or empty series list also gives Column.
            return IsHorizontal(model) ? SeriesChartRole.Bar : SeriesChartRole.Column;
        }

        public static int ClusteredSeriesCount(ChartModel model)
        {
            if (model?.Series == null)
            {
                return 0;
            }

            // Only series matching the chart's orientation are counted, so line series are left
            // out: Column, Column, Line counts 2.
            SeriesChartRole role = ClusteredRole(model);
            int count = 0;
            foreach (SeriesModel series in model.Series)
            {
                if (series != null && series.ChartRole == role)
                {
                    count++;
                }
            }

            return count;
        }

        // An arrow end is measured against the left (primary) value axis. The end may name
        // a series, or -1 for the category's summed total; the total lies on the left axis
        // only while no series uses the secondary axis.
        public static bool EndpointIsOnLeftAxis(ChartModel model, int resolvedSeries)
        {
            if (model == null)
            {
                return false;
            }

            if (resolvedSeries == GrowthEndpoints.CategoryTotals)
            {
                return !HasSecondaryAxis(model);
            }

            return IsPrimaryAxisSeries(model, resolvedSeries);
        }

        // Both ends of a difference arrow have to land on the left value axis.
        public static bool IsLeftAxisOnly(ChartModel model, LevelDifferenceArrow arrow)
        {
            if (model?.Series == null || arrow == null)
            {
                return false;
            }

            int count = model.Series.Count;
            // Passing stacked as false lets an Inherit end follow the arrow's own series:
            // FromSeries Inherit with SeriesIndex 1 and three series resolves to 1, which must
            // then be a primary-axis series; an out-of-range SeriesIndex falls back to the total.
            int fromSeries = GrowthEndpoints.AnchorSeries(arrow.FromSeries, arrow.SeriesIndex, count, false);
            int toSeries = GrowthEndpoints.AnchorSeries(arrow.ToSeries, arrow.SeriesIndex, count, false);
            return EndpointIsOnLeftAxis(model, fromSeries) && EndpointIsOnLeftAxis(model, toSeries);
        }

        // One entry per difference arrow, in the same order. An entry is the arrow itself
        // when it can be drawn on the current chart and null when the chart does not support
        // the feature or the arrow is not wholly on the left axis.
        public static IReadOnlyList<LevelDifferenceArrow> DrawableLevelDifferences(ChartModel model)
        {
            IReadOnlyList<LevelDifferenceArrow> arrows = LevelDifferenceRules.All(model);
            // A null model or an empty list is returned as LevelDifferenceRules gave it,
            // unfiltered.
            if (model == null || arrows.Count == 0)
            {
                return arrows;
            }

            // The feature check is made once; when it is off, every entry comes out null.
            bool featureOn = ChartFeatureRules.SupportsLevelDifference(model);
            // A fresh array keeps each arrow at its original index, so callers can pair entries
            // with arrows by position.
            var drawable = new LevelDifferenceArrow[arrows.Count];
            for (int index = 0; index < arrows.Count; index++)
            {
                drawable[index] = featureOn && IsLeftAxisOnly(model, arrows[index]) ? arrows[index] : null;
            }

            return drawable;
        }

        // The line the property panel shows under the Arrows section. Returns null
        // while no arrow is constrained, so the note stays invisible until needed.
        public static string LeftAxisRestrictionNote(ChartModel model)
        {
            // The note shows only on combination charts that have at least one secondary-axis
            // series.
            if (model == null || model.Type != BriritoChartType.Combination || !HasSecondaryAxis(model))
            {
                return null;
            }

            return "Measured against the left axis. Series on the right axis cannot carry an arrow end.";
        }

        public static void PrepareForConversion(ChartModel model, BriritoChartType sourceType)
        {
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            // Bar and StackedBar sources keep their horizontal orientation as Bar series; every
            // other source type becomes columns.
            bool clustered = sourceType == BriritoChartType.Bar || sourceType == BriritoChartType.StackedBar;
            for (int index = 0; index < model.Series.Count; index++)
            {
                model.Series[index].ChartRole = clustered
                    ? SeriesChartRole.Bar
                    : SeriesChartRole.Column;
                model.Series[index].ValueAxis = SeriesValueAxis.Primary;
            }

            // With two or more series, the last one becomes a line on the secondary axis. For
            // example, three series from a Column chart become Column, Column, Line (secondary),
            // while a single series stays a primary column or bar.
            if (model.Series.Count > 1)
            {
                SeriesModel line = model.Series[model.Series.Count - 1];
                line.ChartRole = SeriesChartRole.Line;
                line.ValueAxis = SeriesValueAxis.Secondary;
            }

            model.ShowAsPercent = false;
            model.ShowYAxis = true;
            // Axis styles are created only when missing, so any existing styling is kept.
            if (model.YAxis == null)
            {
                model.YAxis = new AxisStyle();
            }
            if (model.SecondaryAxis == null)
            {
                model.SecondaryAxis = new AxisStyle();
            }
        }

        public static void Validate(ChartModel model)
        {
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            if (model.Type != BriritoChartType.Combination)
            {
                throw new InvalidOperationException("Series roles are available only on combination charts.");
            }

            if (model.Categories == null || model.Categories.Count == 0)
            {
                throw new InvalidOperationException("A combination chart needs at least one category.");
            }

            if (model.Series == null || model.Series.Count == 0)
            {
                throw new InvalidOperationException("A combination chart needs at least one series.");
            }

            bool hasColumns = false;
            bool hasBars = false;
            foreach (SeriesModel series in model.Series)
            {
                if (series == null)
                {
                    throw new InvalidOperationException("Combination chart series cannot be empty.");
                }
                if (series.Values == null)
                {
                    throw new InvalidOperationException(
                        "Combination chart series must contain a value collection.");
                }
                // Enum.IsDefined is needed because an enum field can hold any integer, not only
                // the named roles and axes.
                if (!Enum.IsDefined(typeof(SeriesChartRole), series.ChartRole))
                {
                    throw new InvalidOperationException(
                        "A combination series has an unsupported chart role.");
                }
                if (!Enum.IsDefined(typeof(SeriesValueAxis), series.ValueAxis))
                {
                    throw new InvalidOperationException(
                        "A combination series has an unsupported value axis.");
                }

                // The flags build up over all series, and the mix is refused only after each
                // series has passed its own checks; for example, Column, Line, Bar throws here.
                hasColumns |= series.ChartRole == SeriesChartRole.Column;
                hasBars |= series.ChartRole == SeriesChartRole.Bar;
            }

            if (hasColumns && hasBars)
            {
                throw new InvalidOperationException(
                    "Column and bar series use different category orientations and cannot share one combination chart.");
            }
        }
    }
}
