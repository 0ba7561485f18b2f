/*
 * Maps between plot pixel positions and value-axis values for value lines, stores that mapping as
 * a tag, and lays out a value line's rule and label. ValueLineAxisMap holds the linear mapping
 * plus an optional break that compresses values above BreakAt. Format and TryParse round-trip the
 * mapping through a pipe-separated string. ValueLineLayout splits a span between label and rule
 * into a ValueLinePlacement, and ValueLineStops snaps values to evenly spaced stops.
 */
using System;
using System.Globalization;

namespace Bririto.Addin.Rendering
{
    public sealed class ValueLineAxisMap
    {
        public const int Version = 1;
        const char Separator = '|';
        /// <summary>
        /// A BreakScale of zero or below, such as NoBreak, makes Break and Unbreak return their
        /// input unchanged.
        /// </summary>
        public const double NoBreak = 0.0;

        public ValueLineAxisMap(double axisMin, double axisRange,
                                double plotStart, double plotExtent,
                                bool positionIncreasesWithValue, bool valueAxisIsVertical,
                                double breakAt, double breakScale)
        {
            AxisMin = axisMin;
            AxisRange = axisRange;
            PlotStart = plotStart;
            PlotExtent = plotExtent;
            PositionIncreasesWithValue = positionIncreasesWithValue;
            ValueAxisIsVertical = valueAxisIsVertical;
            BreakAt = breakAt;
            BreakScale = breakScale;
        }

        /// <summary>
        /// AxisMin and AxisRange are in broken units; AxisMinValue and AxisMaxValue convert them
        /// back to data values.
        /// </summary>
        public double AxisMin { get; }
        public double AxisRange { get; }
        public double PlotStart { get; }
        public double PlotExtent { get; }
        public bool PositionIncreasesWithValue { get; }
        public bool ValueAxisIsVertical { get; }
        public double BreakAt { get; }
        public double BreakScale { get; }

        public double AxisMinValue { get { return Unbreak(AxisMin); } }
        public double AxisMaxValue { get { return Unbreak(AxisMin + AxisRange); } }

        /// <summary>
        /// Works as the inverse of PositionOf, clamped to the axis. Example: PlotStart 100,
        /// PlotExtent 200, positions decreasing with value, AxisMin 0, AxisRange 100: position 150
        /// gives travel 0.25, fraction 0.75 and transformed value 75. With BreakAt 50 and
        /// BreakScale 0.5, that unbreaks to 100.
        /// </summary>
        public double ValueAt(double position)
        {
            if (PlotExtent <= 0.0)
            {
                return Unbreak(AxisMin);
            }
            var travel = (position - PlotStart) / PlotExtent;
            var fraction = PositionIncreasesWithValue ? travel : 1.0 - travel;
            if (fraction < 0.0) fraction = 0.0;
            if (fraction > 1.0) fraction = 1.0;
            return Unbreak(AxisMin + fraction * AxisRange);
        }

        /// <summary>
        /// The result is not clamped, so values beyond the axis map outside the plot; a zero
        /// AxisRange puts every value at the minimum end.
        /// </summary>
        public double PositionOf(double value)
        {
            var transformed = Break(value);
            var travel = AxisRange == 0.0 ? 0.0 : (transformed - AxisMin) / AxisRange * PlotExtent;
            return PositionIncreasesWithValue ? PlotStart + travel : PlotStart + PlotExtent - travel;
        }

        /// <summary>
        /// Above BreakAt, the distance is multiplied by BreakScale: with BreakAt 50 and scale 0.5,
        /// 150 becomes 100. Unbreak divides instead, so the two are inverses.
        /// </summary>
        double Break(double value)
        {
            return BreakScale <= 0.0 || value <= BreakAt ? value : BreakAt + (value - BreakAt) * BreakScale;
        }

        double Unbreak(double transformed)
        {
            return BreakScale <= 0.0 || transformed <= BreakAt ? transformed : BreakAt + (transformed - BreakAt) / BreakScale;
        }

        /// <summary>
        /// The field order must match TryParse; "R" formatting and invariant culture let the
        /// doubles parse back exactly.
        /// </summary>
        public string Format()
        {
            string[] fields = { Version.ToString(CultureInfo.InvariantCulture), R(AxisMin), R(AxisRange),
                R(PlotStart), R(PlotExtent), PositionIncreasesWithValue ? "1" : "0",
                ValueAxisIsVertical ? "1" : "0", R(BreakAt), R(BreakScale) };
            return string.Join(Separator.ToString(), fields);
        }

        public static bool TryParse(string tag, out ValueLineAxisMap map)
        {
            map = null;
            if (string.IsNullOrEmpty(tag))
            {
                return false;
            }
            string[] fields = tag.Split(Separator);
            if (fields.Length != 9)
            {
                return false;
            }
            int version;
            if (!int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out version) || version != Version)
            {
                return false;
            }
            double axisMin, axisRange, plotStart, plotExtent, breakAt, breakScale;
            bool positionIncreasesWithValue, valueAxisIsVertical;
            // Any non-finite number, or a flag other than "1" or "0", rejects the whole tag.
            if (!TryR(fields[1], out axisMin) || !TryR(fields[2], out axisRange) ||
                !TryR(fields[3], out plotStart) || !TryR(fields[4], out plotExtent) ||
                !TryFlag(fields[5], out positionIncreasesWithValue) ||
                !TryFlag(fields[6], out valueAxisIsVertical) ||
                !TryR(fields[7], out breakAt) || !TryR(fields[8], out breakScale))
            {
                return false;
            }
            // A zero axisRange is accepted but a non-positive extent is not, which matches the
            // guard in ValueAt.
            if (plotExtent <= 0.0)
            {
                return false;
            }
            map = new ValueLineAxisMap(axisMin, axisRange, plotStart, plotExtent,
                                       positionIncreasesWithValue, valueAxisIsVertical,
                                       breakAt, breakScale);
            return true;
        }

        static string R(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        static bool TryR(string text, out double value)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        static bool TryFlag(string text, out bool value)
        {
            // The value is assigned even for invalid text, so callers must check the return value.
            value = text == "1";
            return text == "1" || text == "0";
        }
    }

    /// <summary>
    /// RuleTo is the rule end next to the label and RuleFrom is the far end, in both layouts.
    /// </summary>
    public struct ValueLinePlacement
    {
        internal ValueLinePlacement(double labelStart, double labelExtent, double ruleFrom, double ruleTo)
        {
            LabelStart = labelStart;
            LabelExtent = labelExtent;
            RuleFrom = ruleFrom;
            RuleTo = ruleTo;
        }

        public double LabelStart { get; }
        public double LabelExtent { get; }
        public double RuleFrom { get; }
        public double RuleTo { get; }
    }

    public static class ValueLineLayout
    {
        public const double LabelGap = 3.0;
        public const double MinimumRuleShare = 0.45;

        /// <summary>
        /// The label may take at most 55% of the span minus LabelGap, which leaves at least
        /// MinimumRuleShare for the rule. Example: extent 200 and label 150 at the low end give
        /// reserved 107, so the label spans 0 to 107 and the rule runs from 200 to 110, a length of
        /// 90. A zero-width label gets no gap, and the rule then spans the whole extent.
        /// </summary>
        public static ValueLinePlacement Place(double plotLow, double plotExtent, double labelExtent, bool labelAtLowEnd)
        {
            double extent = Math.Max(plotExtent, 0.0);
            double want = Math.Max(labelExtent, 0.0);
            double reserved = Math.Max(0.0, extent * (1.0 - MinimumRuleShare) - LabelGap);
            double labelExtentKept = Math.Min(want, reserved);
            double reserve = labelExtentKept <= 0.0 ? 0.0 : labelExtentKept + LabelGap;
            if (labelAtLowEnd)
            {
                return new ValueLinePlacement(plotLow, labelExtentKept, plotLow + extent, plotLow + reserve);
            }
            return new ValueLinePlacement(plotLow + extent - labelExtentKept, labelExtentKept,
                                          plotLow, plotLow + extent - reserve);
        }

        /// <summary>
        /// Outside placement never shrinks the label; it sits LabelGap beyond the chosen rule end
        /// while the rule covers the full extent.
        /// </summary>
        public static ValueLinePlacement PlaceOutside(double ruleLow, double ruleExtent, double labelExtent, bool labelAtLowEnd)
        {
            double extent = Math.Max(ruleExtent, 0.0);
            double want = Math.Max(labelExtent, 0.0);
            return labelAtLowEnd
                ? new ValueLinePlacement(ruleLow - LabelGap - want, want, ruleLow + extent, ruleLow)
                : new ValueLinePlacement(ruleLow + extent + LabelGap, want, ruleLow, ruleLow + extent);
        }

        /// <summary>
        /// Compares the position against the midpoint; a non-positive extent always answers false.
        /// </summary>
        public static bool DroppedAtLowEnd(double plotLow, double plotExtent, double position)
        {
            return plotExtent > 0.0 && position < plotLow + plotExtent / 2.0;
        }
    }

    public static class ValueLineStops
    {
        public const int Count = 10;
        public const int MaxDecimals = 6;

        /// <summary>
        /// Non-positive, NaN and infinite maxima yield 0, meaning no stops; otherwise the step
        /// comes from AxisTickGeometry.NiceStep applied to a tenth of the maximum.
        /// </summary>
        public static double Step(double axisMax)
        {
            if (!(axisMax > 0.0) || double.IsInfinity(axisMax))
            {
                return 0.0;
            }
            return AxisTickGeometry.NiceStep(axisMax / Count);
        }

        /// <summary>
        /// Candidates are step multiples 1 through Count that fall within the axis, so zero is
        /// never a stop. Only a strictly closer stop replaces the best one, so ties go to the lower
        /// stop: if the step is 10, value 35 snaps to 30. With no step, or no stop in range, the
        /// value comes back unchanged.
        /// </summary>
        public static double Snap(double value, double axisMin, double axisMax)
        {
            double step = Step(axisMax);
            if (step <= 0.0)
            {
                return value;
            }
            const double tolerance = 1e-09;
            bool found = false;
            double best = value;
            double bestDistance = 0.0;
            for (int i = 1; i <= Count; i++)
            {
                double stop = step * i;
                if (stop < axisMin - tolerance || stop > axisMax + tolerance)
                {
                    continue;
                }
                double distance = Math.Abs(stop - value);
                if (!found || !(distance >= bestDistance))
                {
                    found = true;
                    best = stop;
                    bestDistance = distance;
                }
            }
            return found ? best : value;
        }

        /// <summary>
        /// Returns the fewest decimals below MaxDecimals that reproduce step within 1e-9, otherwise
        /// MaxDecimals. Example: 0.25 fails at 0 and 1 decimals and returns 2.
        /// </summary>
        public static int DecimalsNeeded(double step)
        {
            if (step <= 0.0 || double.IsNaN(step) || double.IsInfinity(step))
            {
                return 0;
            }
            const double tolerance = 1e-09;
            for (int decimals = 0; decimals < MaxDecimals; decimals++)
            {
                if (Math.Abs(Math.Round(step, decimals) - step) < tolerance)
                {
                    return decimals;
                }
            }
            return MaxDecimals;
        }
    }
}
