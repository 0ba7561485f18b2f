using System;
using System.Globalization;
using System.Linq;

namespace Bririto.Addin.Model {
    /// <summary>
    /// Formatting for a Value Line reference label. A non-negative
    /// <see cref="ValueLineAnnotation.LabelDecimals"/> overrides the chart's decimals.
    /// </summary>
    public static class ValueLineLabel {
        /// <summary>
        /// Label decimals are capped at 15; a negative value falls back to the chart's setting, and
        /// 0 without a chart.
        /// </summary>
        public static int Decimals(ChartModel model, ValueLineAnnotation line) {
            if (line != null && line.LabelDecimals >= 0) {
                return Math.Min(line.LabelDecimals, 15);
            }
            return model?.Decimals ?? 0;
        }

        /// <summary>Grouped fixed-decimal number, e.g. 13,141.00 for 2 decimals.</summary>
        public static string Number(ChartModel model, ValueLineAnnotation line, double value) {
            return Number(value, Decimals(model, line));
        }

        public static string Number(double value, int decimals) {
            // Uses the current culture, so the group and decimal separators follow the user's
            // locale.
            return value.ToString(
                "N" + Math.Max(0, Math.Min(decimals, 15)).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Returns the label text for a value using the line's decimal precision.
        /// </summary>
        public static string TextAt(ChartModel model, ValueLineAnnotation line, double value) {
            return TextAt(model, line, value, Decimals(model, line));
        }

        public static string TextAt(
            ChartModel model,
            ValueLineAnnotation line,
            double value,
            int decimals) {
            // A null line gives an empty label and not just the number.
            if (line == null) {
                return string.Empty;
            }
            return NumberLabelFormat.PrefixText(line.Prefix)
                + Number(value, decimals)
                + NumberLabelFormat.UnitSuffix(line.Suffix, model?.NumberFormat ?? ChartNumberFormat.General);
        }

        /// <summary>Prefix + number + number-format unit suffix for the line's current value.</summary>
        public static string Text(ChartModel model, ValueLineAnnotation line) {
            return TextAt(model, line, line?.Value ?? 0.0);
        }

        /// <summary>
        /// Gives the side of the rule a label sits on: vertical rules use Top and Bottom,
        /// horizontal ones Left and Right.
        /// </summary>
        public static string SideName(bool atLowEnd, bool ruleIsVertical) {
            if (ruleIsVertical) {
                return atLowEnd ? "Top" : "Bottom";
            }
            return atLowEnd ? "Left" : "Right";
        }
    }

    public static class ValueLineLevel {
        public const double EmptyDataLevel = 0.0;
        public const string BeyondAxisMessage =
            "Number beyond chart limits. Increase the chart limits using Y-axis menu";

        /// <summary>
        /// Whether a numeric level lies within the inclusive range between the two axis ends.
        /// </summary>
        public static bool WithinAxis(double level, double axisEndA, double axisEndB) {
            if (double.IsNaN(level) || double.IsInfinity(level)) {
                return false;
            }
            // Non-finite axis ends count as no limit, so any finite level passes.
            if (double.IsNaN(axisEndA) || double.IsInfinity(axisEndA)
                || double.IsNaN(axisEndB) || double.IsInfinity(axisEndB)) {
                return true;
            }
            double low = Math.Min(axisEndA, axisEndB);
            double high = Math.Max(axisEndA, axisEndB);
            double span = high - low;
            // The tolerance grows with the span so a level rounded at the axis end still counts;
            // with no span it is a fixed 1e-9.
            double tolerance = span > 0.0 ? span * 1e-9 : 1e-9;
            return level >= low - tolerance && level <= high + tolerance;
        }

        /// <summary>
        /// The average of all numeric <see cref="SeriesModel.Values"/> on the
        /// chart, rounded half-up to a whole number (the level of a newly-added
        /// Value Line). Charts with no data series, no values, or no finite values
        /// use <see cref="EmptyDataLevel"/>.
        /// </summary>
        public static double Automatic(ChartModel model) {
            if (model?.Series == null || model.Series.Count == 0) {
                return EmptyDataLevel;
            }
            double sum = 0.0;
            int count = 0;
            foreach (SeriesModel series in model.Series) {
                if (series?.Values == null) {
                    continue;
                }
                foreach (double? value in series.Values) {
                    if (value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value)) {
                        sum += value.Value;
                        count++;
                    }
                }
            }
            return count == 0 ? EmptyDataLevel : Round(sum / count);
        }

        /// <summary>Rounds a raw average half-up to a whole number.</summary>
        public static double Round(double average) {
            return double.IsNaN(average) || double.IsInfinity(average)
                ? EmptyDataLevel
                : Math.Round(average, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Keeps the legacy numeric ValueLines list in sync with ValueLineAnnotations.
        /// </summary>
        public static void SyncLegacyList(ChartModel model) {
            if (model == null) {
                return;
            }
            // No annotations leaves the legacy list null, not empty.
            model.ValueLines = model.ValueLineAnnotations == null || model.ValueLineAnnotations.Count == 0
                ? null
                : model.ValueLineAnnotations.Select(annotation => annotation.Value).ToList();
        }
    }
}
