/*
 * Static checks that decide which chart types and chart models offer each feature: gridlines,
 * series connectors, growth and difference arrows, value lines, axis breaks, total labels and the
 * Y axis group. The overloads that take a model combine a null check with the type check. Several
 * of them also turn a feature off when RendersAsPercent is true. The Valid methods check a stored
 * arrow's category and series indices against the model's current counts. They accept the end
 * series codes -2 and -1 as well as real indices.
 */
using System;

namespace Bririto.Addin.Model
{
    public static class ChartFeatureRules
    {
        public static bool SupportsGridlines(BriritoChartType type)
            => type == BriritoChartType.ClusteredColumn || type == BriritoChartType.StackedColumn ||
               type == BriritoChartType.Bar || type == BriritoChartType.StackedBar ||
               type == BriritoChartType.WaterfallUp || type == BriritoChartType.WaterfallDown ||
               type == BriritoChartType.Line || type == BriritoChartType.Area ||
               type == BriritoChartType.StackedArea || type == BriritoChartType.Scatter ||
               type == BriritoChartType.Bubble || type == BriritoChartType.Combination ||
               type == BriritoChartType.Mekko;
        public static bool SupportsSeriesConnectors(BriritoChartType type)
            => type == BriritoChartType.StackedColumn || type == BriritoChartType.StackedBar;

        /// <summary>
        /// Fails on any stored value that is NaN, infinite or negative, and skips null gaps. On a
        /// stacked column chart, values {3, null, 5} pass, while {3, -1} fails on the -1.
        /// </summary>
        public static bool ConnectorDataIsSupported(ChartModel model)
        {
            if (model == null || !SupportsSeriesConnectors(model.Type)) return false;
            foreach (var series in model.Series)
            foreach (var value in series.Values)
                if (value.HasValue && (double.IsNaN(value.Value) || double.IsInfinity(value.Value) || value.Value < 0)) return false;
            return true;
        }

        public static string ConnectorUnsupportedReason(ChartModel model)
        {
            // Returns null when connectors can be used, otherwise a message for the user. The type
            // is checked first, so a chart that is not stacked gets the availability message even
            // if its data is also bad.
            if (model == null || !SupportsSeriesConnectors(model.Type)) return "Available on stacked columns and stacked bars";
            return ConnectorDataIsSupported(model) ? null : "Connectors currently require non-negative stacked values";
        }

        /// <summary>
        /// Tells only whether connectors were requested, either for every series or for at least
        /// one listed index. It does not look at the data, unlike ShouldRenderSeriesConnector.
        /// </summary>
        public static bool SeriesConnectorsAreActive(ChartModel model)
            => model != null && (model.ShowSeriesConnectors || (model.ConnectorSeriesIndices?.Count ?? 0) > 0);

        public static bool ShouldRenderSeriesConnector(ChartModel model, int seriesIndex)
        {
            // Data and index are checked before the request flags, so a global
            // ShowSeriesConnectors still draws nothing once any value is negative. An index
            // outside the series list is also refused.
            if (!ConnectorDataIsSupported(model) || seriesIndex < 0 || seriesIndex >= model.Series.Count) return false;
            return model.ShowSeriesConnectors || (model.ConnectorSeriesIndices?.Contains(seriesIndex) ?? false);
        }

        public static bool SupportsLevelDifference(BriritoChartType type)
            => type == BriritoChartType.ClusteredColumn || type == BriritoChartType.StackedColumn ||
               type == BriritoChartType.Bar || type == BriritoChartType.WaterfallUp ||
               type == BriritoChartType.WaterfallDown || type == BriritoChartType.Combination;
        /// <summary>
        /// Level difference arrows are turned off on charts drawn as percent stacking.
        /// StackedColumn is the only percent-capable type in the list for this feature.
        /// </summary>
        public static bool SupportsLevelDifference(ChartModel model)
            => model != null && SupportsLevelDifference(model.Type) && !RendersAsPercent(model);
        public static bool SupportsTotalDifference(BriritoChartType type)
            => type == BriritoChartType.ClusteredColumn || type == BriritoChartType.StackedColumn;
        public static bool SupportsTotalGrowth(BriritoChartType type)
            => type == BriritoChartType.ClusteredColumn || type == BriritoChartType.StackedColumn;
        public static bool SupportsTotalGrowth(ChartModel model)
            => model != null && SupportsTotalGrowth(model.Type) && !RendersAsPercent(model);
        public static bool SupportsCagr(BriritoChartType type)
            => type == BriritoChartType.ClusteredColumn || type == BriritoChartType.StackedColumn;
        public static bool SupportsCagr(ChartModel model)
            => model != null && SupportsCagr(model.Type) && !RendersAsPercent(model);
        public static bool SupportsValueLines(BriritoChartType type)
            => type == BriritoChartType.ClusteredColumn || type == BriritoChartType.StackedColumn ||
               type == BriritoChartType.Bar || type == BriritoChartType.StackedBar ||
               type == BriritoChartType.WaterfallUp || type == BriritoChartType.WaterfallDown ||
               type == BriritoChartType.Line || type == BriritoChartType.Area ||
               type == BriritoChartType.StackedArea || type == BriritoChartType.Combination;
        public static bool SupportsValueLines(ChartModel model)
            => model != null && SupportsValueLines(model.Type) && !RendersAsPercent(model);
        /// <summary>
        /// Only the three stacked types can show percent. ShowAsPercent set on any other type is
        /// ignored by RendersAsPercent, so the model-level checks treat that chart as absolute.
        /// </summary>
        public static bool PercentStackingApplies(BriritoChartType type)
            => type == BriritoChartType.StackedColumn || type == BriritoChartType.StackedBar || type == BriritoChartType.StackedArea;
        public static bool RendersAsPercent(ChartModel model)
            => model != null && model.ShowAsPercent && PercentStackingApplies(model.Type);

        // Line, scatter and circular charts take no total labels.
        public static bool SupportsTotalLabels(BriritoChartType type)
            => type != BriritoChartType.Line && type != BriritoChartType.Scatter && !IsCircular(type);

        // Pie and donut have no value axis, so the Y axis group is meaningless.
        public static bool SupportsYAxis(BriritoChartType type) => !IsCircular(type);
        public static bool IsCircular(BriritoChartType type) => type == BriritoChartType.Pie || type == BriritoChartType.Donut;

        // Line/arrow options follow the axis, so they only make sense where the chart draws one.
        public static bool SupportsAxisMenuToggle(BriritoChartType type) => SupportsYAxis(type) && !IsPointBased(type);
        /// <summary>
        /// Scatter and bubble charts place points on two value axes, and SupportsAxisMenuToggle
        /// excludes them along with the circular charts.
        /// </summary>
        public static bool IsPointBased(BriritoChartType type) => type == BriritoChartType.Scatter || type == BriritoChartType.Bubble;

        public static bool SupportsAxisBreak(BriritoChartType type)
            => type == BriritoChartType.ClusteredColumn || type == BriritoChartType.Bar || type == BriritoChartType.StackedBar;
        /// <summary>
        /// Both indices must lie in [0, categoryCount) and differ. With 4 categories, (0, 3)
        /// passes, while (2, 2) and (1, 4) fail. A count of 0 rejects every pair.
        /// </summary>
        public static bool ValidCategoryPair(int from, int to, int categoryCount)
            => from >= 0 && to >= 0 && from < categoryCount && to < categoryCount && from != to;

        /// <summary>
        /// Any breakAt of zero or below means no break. A NaN value also compares false, so it
        /// counts as inactive.
        /// </summary>
        public static bool AxisBreakIsActive(double breakAt) => breakAt > 0;
        public static bool AxisBreakIsActive(ChartModel model)
            => model != null && SupportsAxisBreak(model.Type) && AxisBreakIsActive(model.AxisBreakAt);

        /// <summary>
        /// Checks the arrow's series index, both category indices and both end series against the
        /// model. Chart type support is left to the SupportsLevelDifference overloads. Unlike the
        /// total arrows, a level arrow may start and end in the same category.
        /// </summary>
        public static bool Valid(LevelDifferenceArrow arrow, ChartModel model)
        {
            if (arrow == null || model == null) return false;
            if (arrow.SeriesIndex < 0 || arrow.SeriesIndex >= model.Series.Count) return false;
            int categoryCount = model.Categories.Count;
            if (arrow.FromCat < 0 || arrow.ToCat < 0 || arrow.FromCat >= categoryCount || arrow.ToCat >= categoryCount) return false;
            if (!ValidEndSeries(arrow, model)) return false;
            if (arrow.FromCat != arrow.ToCat) return true;

            int seriesCount = model.Series.Count;
            // When FromCat equals ToCat, the arrow is valid only if its start and end resolve,
            // through GrowthEndpoints, to different series. Otherwise it would join a point to
            // itself.
            return GrowthEndpoints.Start(arrow, seriesCount).Series != GrowthEndpoints.End(arrow, seriesCount).Series;
        }
        /// <summary>
        /// Only the category pair is checked. There is no type check here and no series check,
        /// because a total difference arrow carries no series fields.
        /// </summary>
        public static bool Valid(TotalDifferenceArrow arrow, ChartModel model)
            => arrow != null && model != null && ValidCategoryPair(arrow.FromCat, arrow.ToCat, model.Categories.Count);
        /// <summary>
        /// SeriesIndex may be -1 or any real series index, but nothing lower. The type check is
        /// part of this rule, so an arrow stored on a chart later switched to a line chart fails.
        /// </summary>
        public static bool Valid(TotalGrowthArrow arrow, ChartModel model)
            => arrow != null && model != null && SupportsTotalGrowth(model.Type) &&
               arrow.SeriesIndex >= -1 && arrow.SeriesIndex < model.Series.Count &&
               ValidCategoryPair(arrow.FromCat, arrow.ToCat, model.Categories.Count) &&
               ValidEndSeries(arrow, model);

        /// <summary>
        /// Both ends must pass the same range test. A null arrow or model fails.
        /// </summary>
        public static bool ValidEndSeries(IGrowthArrow arrow, ChartModel model)
        {
            if (arrow == null || model == null) return false;
            return ValidEndSeries(arrow.FromSeries, model.Series.Count)
                && ValidEndSeries(arrow.ToSeries, model.Series.Count);
        }
        /// <summary>
        /// With 3 series, the values -2, -1, 0, 1 and 2 pass, while 3 and -3 fail.
        /// </summary>
        private static bool ValidEndSeries(int endSeries, int seriesCount)
            => endSeries == -2 ||
               endSeries == -1 ||
               (endSeries >= 0 && endSeries < seriesCount);
    }
}
