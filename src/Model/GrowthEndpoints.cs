using System;

namespace Bririto.Addin.Model
{
    // Where a growth arrow's two ends attach - the category supplies the bar position,
    // the series supplies the value being measured.
    public struct GrowthEndpoint : IEquatable<GrowthEndpoint>
    {
        public GrowthEndpoint(int category, int series)
        {
            Category = category;
            Series = series;
        }

        public int Category { get; }

        // -1 measures the category's summed total across series.
        public int Series { get; }

        public bool Equals(GrowthEndpoint other)
        {
            return Category == other.Category && Series == other.Series;
        }

        public override bool Equals(object obj)
        {
            return obj is GrowthEndpoint other && Equals(other);
        }

        public override int GetHashCode()
        {
            // 397 spreads Category so equal pairs with swapped fields hash apart.
            return (Category * 397) ^ Series;
        }
    }

    public static class GrowthEndpoints
    {
        // The endpoint follows the arrow's own series.
        public const int Inherit = -2;

        // The endpoint measures the category's summed total across series.
        public const int CategoryTotals = -1;

        // A valid series stands for itself and -1 for the total; any other setting follows
        // the arrow's own series, or the total when that series does not exist.
        public static int ResolveSeries(int endSeries, int arrowSeries, int seriesCount)
        {
            if (endSeries >= 0 && endSeries < seriesCount)
            {
                return endSeries;
            }
            if (endSeries == CategoryTotals)
            {
                return CategoryTotals;
            }
            return arrowSeries >= 0 && arrowSeries < seriesCount ? arrowSeries : CategoryTotals;
        }

        // As ResolveSeries, except that an end of a stacked arrow never follows the arrow's
        // own series and resolves to the total instead.
        public static int AnchorSeries(int endSeries, int arrowSeries, int seriesCount, bool stacked)
        {
            if (endSeries >= 0 && endSeries < seriesCount)
            {
                return endSeries;
            }
            if (endSeries == CategoryTotals)
            {
                return CategoryTotals;
            }
            // On a stacked chart only the total gives one comparable value per category.
            return stacked || arrowSeries < 0 || arrowSeries >= seriesCount
                ? CategoryTotals
                : arrowSeries;
        }

        // A null arrow resolves to the first category's total rather than throwing.
        public static GrowthEndpoint Start(IGrowthArrow arrow, int seriesCount)
        {
            return arrow == null
                ? new GrowthEndpoint(0, CategoryTotals)
                : new GrowthEndpoint(arrow.FromCat, ResolveSeries(arrow.FromSeries, arrow.SeriesIndex, seriesCount));
        }

        public static GrowthEndpoint End(IGrowthArrow arrow, int seriesCount)
        {
            return arrow == null
                ? new GrowthEndpoint(0, CategoryTotals)
                : new GrowthEndpoint(arrow.ToCat, ResolveSeries(arrow.ToSeries, arrow.SeriesIndex, seriesCount));
        }

        public static GrowthEndpoint Resolve(IGrowthArrow arrow, GrowthArrowEnd end, int seriesCount)
        {
            return end == GrowthArrowEnd.Start ? Start(arrow, seriesCount) : End(arrow, seriesCount);
        }

        // Cross-series when the two ends resolve to different series, which includes a total
        // at one end and a value at the other.
        public static bool IsCrossSeries(IGrowthArrow arrow, int seriesCount)
        {
            return arrow != null && Start(arrow, seriesCount).Series != End(arrow, seriesCount).Series;
        }

        // Sets one end. `category` and `series` are validated, never clamped: a rejected
        // value must not change the end. Both ends on one category are refused unless
        // `allowSameCategory` is set and they measure different series. Setting an end to
        // what it already resolves to also returns false.
        public static bool TrySetEnd(
            IGrowthArrow arrow,
            GrowthArrowEnd end,
            int category,
            int series,
            int categoryCount,
            int seriesCount,
            bool allowSameCategory = false)
        {
            if (arrow == null)
            {
                return false;
            }
            if (category < 0 || category >= categoryCount)
            {
                return false;
            }
            // -1 is allowed as the total; Inherit (-2) cannot be set through here.
            if (series < GrowthEndpoints.CategoryTotals || series >= seriesCount)
            {
                return false;
            }

            // The category of the other end, compared with the new value to refuse a zero-length
            // arrow.
            int endCategory = end == GrowthArrowEnd.Start ? arrow.ToCat : arrow.FromCat;
            if (category == endCategory)
            {
                if (!allowSameCategory)
                {
                    return false;
                }
                // The categories agree; the pair is still valid when the values differ.
                if (Resolve(arrow, end == GrowthArrowEnd.Start ? GrowthArrowEnd.End : GrowthArrowEnd.Start,
                    seriesCount).Series == series)
                {
                    return false;
                }
            }

            int currentCategory = end == GrowthArrowEnd.Start ? arrow.FromCat : arrow.ToCat;
            // The resolved series is compared, so an inherited end set explicitly to that same
            // series counts as no change.
            int currentSeries = Resolve(arrow, end, seriesCount).Series;
            if (currentCategory == category && currentSeries == series)
            {
                return false;
            }

            if (end == GrowthArrowEnd.Start)
            {
                arrow.FromCat = category;
                arrow.FromSeries = series;
            }
            else
            {
                arrow.ToCat = category;
                arrow.ToSeries = series;
            }
            return true;
        }
    }
}
