using System;
using System.Collections.Generic;
using System.Globalization;

namespace Bririto.Addin.Model
{
    // The growth ribbon's arithmetic, kept pure: endpoint resolution stays in
    // GrowthEndpoints, so nothing here touches a workbook.
    public static class GrowthMath
    {
        /// <summary>End over start as a fraction, or false when start is zero.</summary>
        public static bool TryTotalGrowth(double start, double end, out double growth)
        {
            // Growth stays zero on every false return, so a caller that ignores the result never
            // writes a stale rate.
            growth = 0;
            if (double.IsNaN(start) || double.IsInfinity(start)
                || double.IsNaN(end) || double.IsInfinity(end)
                || Math.Abs(start) < 1e-12) return false;
            // Growth is measured against the signed start, so start -100 and end -50 give (−50 +
            // 100) / −100 = −50%.
            growth = (end - start) / start;
            // Huge finite inputs can still overflow the quotient, so the result is checked again
            // before it is reported.
            return !double.IsNaN(growth) && !double.IsInfinity(growth);
        }

        /// <summary>(end / start)^(1 / periods) - 1, or false when the span does not exist.</summary>
        public static bool TryCagr(double start, double end, int periods, out double rate)
        {
            rate = 0;
            // Zero periods would give a 1 / 0 exponent, so a span of no periods has no rate at
            // all.
            if (periods <= 0) return false;
            if (double.IsNaN(start) || double.IsInfinity(start)
                || double.IsNaN(end) || double.IsInfinity(end)) return false;
            // A fractional power of a negative ratio is NaN, and a zero endpoint makes the ratio
            // meaningless, so both endpoints must be positive.
            if (start <= 0 || end <= 0) return false;
            // Start 100, end 121 over 2 periods gives (1.21)^(0.5) − 1 = 10%.
            rate = Math.Pow(end / start, 1.0 / periods) - 1.0;
            return !double.IsNaN(rate) && !double.IsInfinity(rate);
        }

        /// <summary>A captured endpoint on the same number scale as the marks: the category
        /// value for one series, or its total across every series.</summary>
        public static double EndpointValue(ChartModel model, GrowthEndpoint endpoint)
        {
            // A missing model or series list reads as 0, the same value a missing cell has.
            if (model?.Series == null) return 0;
            int category = endpoint.Category;
            // A waterfall is checked before the series index, so a waterfall endpoint is always
            // the running level, whatever series it names.
            if (model.Type == BriritoChartType.WaterfallUp
                || model.Type == BriritoChartType.WaterfallDown)
                return WaterfallLevel(model, category);
            // A series index outside the list means the endpoint is the category's stacked total
            // across every series.
            if (endpoint.Series >= 0 && endpoint.Series < model.Series.Count)
                return ValueAt(model.Series[endpoint.Series], category);
            double sum = 0;
            foreach (var series in model.Series) sum += ValueAt(series, category);
            return sum;
        }

        // A waterfall's endpoint is the running level at the end of the category's bar.
        private static double WaterfallLevel(ChartModel model, int category)
        {
            // A negative category never matches any bar, so it returns early instead of walking
            // the layout.
            if (category < 0) return 0;
            bool decreasing = model.Type == BriritoChartType.WaterfallDown;
            foreach (var item in WaterfallLayout.Build(model, decreasing))
                if (item.CategoryIndex == category) return item.To;
            // A category with no bar in the layout reads as level 0.
            return 0;
        }

        /// <summary>The rate the Total CAGR tab writes, compounded between whichever endpoint
        /// comes first along the chart so a reversed arrow is still read as growth.</summary>
        public static bool TryCagrRate(ChartModel model, IGrowthArrow arrow, out double rate)
        {
            rate = 0;
            if (model == null || arrow == null) return false;
            int seriesCount = model.Series?.Count ?? 0;
            var start = GrowthEndpoints.Start(arrow, seriesCount);
            var end = GrowthEndpoints.End(arrow, seriesCount);
            // Endpoints are ordered by category so the period count stays positive; otherwise
            // TryCagr would refuse a reversed arrow.
            if (start.Category > end.Category)
            {
                var swap = start; start = end; end = swap;
            }
            // Categories 2 and 5 compound over 3 periods.
            return TryCagr(EndpointValue(model, start), EndpointValue(model, end),
                           end.Category - start.Category, out rate);
        }

        /// <summary>The rate the Total growth tab writes, from the arrow's start to its end.</summary>
        public static bool TryGrowthRate(ChartModel model, IGrowthArrow arrow, out double rate)
        {
            rate = 0;
            if (model == null || arrow == null) return false;
            int seriesCount = model.Series?.Count ?? 0;
            // Unlike CAGR, the endpoints are not swapped here, so a reversed arrow reads as the
            // change from its start to its end.
            return TryTotalGrowth(
                EndpointValue(model, GrowthEndpoints.Start(arrow, seriesCount)),
                EndpointValue(model, GrowthEndpoints.End(arrow, seriesCount)), out rate);
        }

        /// <summary>How far, straight up or down, the connector must travel before it
        /// reaches a horizontal corridor clear of every obstacle it crosses, measured from
        /// the shaft's own height at that obstacle.
        /// <para>An obstacle the crossing never reaches constrains nothing. Zero means no
        /// lift is needed.</para>
        /// </summary>
        public static double GrowthShaftLift(
            double fromX, double fromY, double toX, double toY,
            IReadOnlyList<double> obstacleX,
            IReadOnlyList<double> obstacleEdge,
            double clearance, bool reversed)
        {
            if (obstacleX == null) throw new ArgumentNullException(nameof(obstacleX));
            if (obstacleEdge == null) throw new ArgumentNullException(nameof(obstacleEdge));
            if (obstacleX.Count != obstacleEdge.Count)
                throw new ArgumentException(
                    "Every obstacle needs both an x and an edge.", nameof(obstacleEdge));

            double dx = toX - fromX;
            double lift = 0;
            for (int i = 0; i < obstacleX.Count; i++)
            {
                // A vertical shaft (dx near zero) treats every obstacle as sitting at its start, t
                // = 0, so each one is checked against fromY.
                double t = Math.Abs(dx) < 1e-9 ? 0 : (obstacleX[i] - fromX) / dx;
                // The 1e-9 slack keeps obstacles that sit exactly on an endpoint.
                if (t < -1e-9 || t > 1 + 1e-9) continue; // a crossing the span never reaches
                // shaftY is the shaft's height where it passes the obstacle, found by linear
                // interpolation along the segment.
                double shaftY = fromY + (toY - fromY) * t;
                // Reversed lifts go up past edge + clearance, and the normal direction goes down
                // to edge − clearance, so the sign of the lift follows the direction.
                double requiredLift = (reversed
                    ? obstacleEdge[i] + clearance
                    : obstacleEdge[i] - clearance) - shaftY;
                // The lift only grows away from zero in its own direction, so the result is the
                // largest move any single obstacle needs. An obstacle already cleared leaves the
                // lift at 0.
                lift = reversed
                    ? Math.Max(lift, requiredLift)
                    : Math.Min(lift, requiredLift);
            }
            return lift;
        }

        /// <summary>The ribbon's options, in the order the gallery draws them. CAGR leads.</summary>
        public static IReadOnlyList<GrowthValueMode> Menu => MenuOrder;

        /// <summary>What a level difference offers: every option but CAGR, which has no
        /// period to compound over.</summary>
        public static IReadOnlyList<GrowthValueMode> LevelDifferenceMenu =>
            LevelDifferenceOrder;

        private static readonly GrowthValueMode[] MenuOrder =
        {
            GrowthValueMode.Cagr,
            GrowthValueMode.PercentChange,
            GrowthValueMode.AbsoluteChange,
            GrowthValueMode.AbsoluteThenPercent,
            GrowthValueMode.PercentThenAbsolute,
            GrowthValueMode.PercentOfBase
        };
        private static readonly GrowthValueMode[] LevelDifferenceOrder =
        {
            GrowthValueMode.PercentChange,
            GrowthValueMode.AbsoluteChange,
            GrowthValueMode.AbsoluteThenPercent,
            GrowthValueMode.PercentThenAbsolute,
            GrowthValueMode.PercentOfBase
        };

        /// <summary>The row a mode selects, with the first row for anything it does not name.</summary>
        public static int MenuIndex(IReadOnlyList<GrowthValueMode> menu, GrowthValueMode mode)
        {
            if (menu != null)
            {
                for (int i = 0; i < menu.Count; i++)
                    if (menu[i] == mode) return i;
            }
            // Any mode the menu does not list, or a null menu, selects row 0.
            return 0;
        }

        /// <summary>The mode behind a gallery row, with anything outside the list reading as the
        /// first row, and % change when there is no list.</summary>
        public static GrowthValueMode MenuAt(IReadOnlyList<GrowthValueMode> menu, int index)
        {
            // An index out of range falls back to row 0 rather than throwing.
            return menu == null || menu.Count == 0
                ? GrowthValueMode.PercentChange
                : menu[index >= 0 && index < menu.Count ? index : 0];
        }

        /// <summary>The gallery row's caption; anything unnamed reads as CAGR.</summary>
        public static string MenuText(GrowthValueMode mode)
        {
            switch (mode)
            {
                case GrowthValueMode.PercentChange: return "% change";
                case GrowthValueMode.AbsoluteChange: return "Absolute change";
                case GrowthValueMode.AbsoluteThenPercent: return "Absolute change (%)";
                case GrowthValueMode.PercentThenAbsolute: return "% change (absolute)";
                case GrowthValueMode.PercentOfBase: return "% of base";
                default: return "CAGR";
            }
        }

        public static int MenuIndex(GrowthValueMode mode)
        {
            for (int i = 0; i < MenuOrder.Length; i++)
                if (MenuOrder[i] == mode) return i;
            return 0;
        }

        /// <summary>The pane's order, not the enum's, so an inserted value cannot shift one.</summary>
        public static GrowthValueMode MenuAt(int index)
        {
            // An index out of range reads as the first row, CAGR.
            if (index < 0 || index >= MenuOrder.Length) return MenuOrder[0];
            return MenuOrder[index];
        }

        /// <summary>CAGR is the one mode that compounds per period.</summary>
        public static bool IsPerPeriod(GrowthValueMode mode)
        {
            return mode == GrowthValueMode.Cagr;
        }

        /// <summary>"+0.0%;-0.0%". Both signs are written explicitly.</summary>
        public static string PercentFormat(int decimals)
        {
            // The digit count is clamped to 0..4; for example, 2 gives "+0.00%;-0.00%". Zero uses
            // the first section, so it prints as "+0.00%".
            string zeros = decimals <= 0 ? "0" : "0." + new string('0', Math.Min(decimals, 4));
            return "+" + zeros + "%;-" + zeros + "%";
        }

        public static string RatioFormat(int decimals)
        {
            // No sign section here, because a ratio of base is shown as a plain share, for example
            // "121%".
            return decimals > 0
                ? "0." + new string('0', Math.Min(decimals, 4)) + "%"
                : "0%";
        }

        /// <summary>A change in the data's own units, which a percentage cannot carry; zero
        /// never reads "+0".</summary>
        public static string FormatAbsolute(double value, int decimals)
        {
            // The group and decimal separators follow the current culture, unlike the % forms,
            // which use the thread's default formatting.
            string number = value.ToString("N" + Math.Max(0, Math.Min(decimals, 4)).ToString(),
                CultureInfo.CurrentCulture);
            // Only a positive change gets the "+"; negatives already carry "-", and zero stays
            // bare.
            return value > 0 ? "+" + number : number;
        }

        /// <summary>The caption's own text for every mode. Absolute and combined forms are
        /// computed from the endpoint values.</summary>
        public static bool TryCaptionNumber(ChartModel model, IGrowthArrow arrow,
            GrowthValueMode mode, int decimals, out string text)
        {
            text = null;
            if (model == null || arrow == null) return false;
            int seriesCount = model.Series?.Count ?? 0;
            // These endpoint values feed only the absolute and % of base branches; the rate
            // branches resolve their own endpoints, and CAGR also reorders them.
            double start = EndpointValue(model, GrowthEndpoints.Start(arrow, seriesCount));
            double end = EndpointValue(model, GrowthEndpoints.End(arrow, seriesCount));
            switch (mode)
            {
                case GrowthValueMode.Cagr:
                    if (!TryCagrRate(model, arrow, out double rate)) return false;
                    text = rate.ToString(PercentFormat(decimals)); return true;
                case GrowthValueMode.PercentChange:
                    if (!TryGrowthRate(model, arrow, out double growth)) return false;
                    text = growth.ToString(PercentFormat(decimals)); return true;
                case GrowthValueMode.AbsoluteChange:
                    if (!TryAbsoluteChange(start, end, out double change)) return false;
                    text = FormatAbsolute(change, decimals); return true;
                case GrowthValueMode.AbsoluteThenPercent:
                    if (!TryAbsoluteChange(start, end, out double absLead)
                        || !TryGrowthRate(model, arrow, out double pctTail)) return false;
                    text = FormatAbsolute(absLead, decimals)
                        + " (" + pctTail.ToString(PercentFormat(decimals)) + ")";
                    return true;
                case GrowthValueMode.PercentThenAbsolute:
                    if (!TryAbsoluteChange(start, end, out double absTail)
                        || !TryGrowthRate(model, arrow, out double pctLead)) return false;
                    text = pctLead.ToString(PercentFormat(decimals))
                        + " (" + FormatAbsolute(absTail, decimals) + ")";
                    return true;
                // % of base: the default branch is end over start, guarded the same way as total
                // growth. End 121 over start 100 reads "121%".
                default:
                    if (double.IsNaN(start) || double.IsInfinity(start)
                        || double.IsNaN(end) || double.IsInfinity(end)
                        || Math.Abs(start) < 1e-12) return false;
                    double ratio = end / start;
                    if (double.IsNaN(ratio) || double.IsInfinity(ratio)) return false;
                    text = ratio.ToString(RatioFormat(decimals)); return true;
            }
        }

        private static bool TryAbsoluteChange(double start, double end, out double change)
        {
            change = 0;
            if (double.IsNaN(start) || double.IsInfinity(start)
                || double.IsNaN(end) || double.IsInfinity(end)) return false;
            change = end - start;
            return !double.IsNaN(change) && !double.IsInfinity(change);
        }

        private static double ValueAt(SeriesModel series, int category)
        {
            // A category out of range or a missing value reads as 0, so a sparse series still
            // sums.
            if (series?.Values == null || category < 0 || category >= series.Values.Count)
                return 0;
            return series.Values[category] ?? 0;
        }
    }
}
