/*
 * Turns chart data into stacking bands, one set per category, for a stacked area chart. Within
 * each category every series gets a segment size plus its lower and upper cumulative edge, stacked
 * in series order, and the total is the last upper edge. In percent mode the values come from
 * PercentStacking after validation; otherwise raw values are read, with missing or negative
 * entries treated as zero. Example: raw values 3 and 5 give Lower 0, 3, Upper 3, 8 and Total 8.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bririto.Addin.Model {
    public sealed class StackedAreaCategoryLayout {
        public int Category { get; set; }
        public double Total { get; set; }
        public List<double> Segments { get; set; } = new List<double>();
        public List<double> Lower { get; set; } = new List<double>();
        public List<double> Upper { get; set; } = new List<double>();
    }

    public static class StackedAreaLayout {
        public static IReadOnlyList<StackedAreaCategoryLayout> Build(
            ChartModel model,
            bool percent) {
            if (model == null) {
                throw new ArgumentNullException(nameof(model));
            }
            // Validation runs once up front, so an invalid model fails before any layout is built.
            if (percent) {
                PercentStacking.Validate(model);
            }
            var categories = new List<StackedAreaCategoryLayout>();
            for (int category = 0; category < model.Categories.Count; category++) {
                var layout = new StackedAreaCategoryLayout { Category = category };
                double cumulative = 0.0;
                for (int series = 0; series < model.Series.Count; series++) {
                    double value = percent
                        ? PercentStacking.Percentage(model, series, category)
                        : Math.Max(Raw(model, series, category), 0.0);
                    layout.Segments.Add(value);
                    layout.Lower.Add(cumulative);
                    cumulative += value;
                    layout.Upper.Add(cumulative);
                }
                layout.Total = cumulative;
                categories.Add(layout);
            }
            return categories;
        }

        /// <summary>
        /// An out-of-range series or category, a null values list and a null entry all read as 0.
        /// </summary>
        private static double Raw(ChartModel model, int series, int category) {
            if (series < 0 || series >= model.Series.Count) {
                return 0.0;
            }
            List<double?> values = model.Series[series].Values;
            return values != null && category >= 0 && category < values.Count
                ? values[category] ?? 0.0
                : 0.0;
        }
    }
}
