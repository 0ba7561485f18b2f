/*
 * Supplies the numbers for a waterfall bar's labels. A calculated total yields one entry: the
 * item's end level To, under its series index raised to at least 0. Any other item yields one
 * entry for each series with a value at the item's category; null entries and series too short to
 * reach that category are skipped. TotalValue adds up those entries, or returns To directly for a
 * calculated total.
 */
using System;
using System.Collections.Generic;

namespace Bririto.Addin.Model {
    public sealed class WaterfallSegmentLabelValue {
        public int SeriesIndex { get; set; }
        public double Value { get; set; }
    }

    public static class WaterfallLabelRules {
        /// <summary>
        /// Both arguments are checked, even though a calculated total never reads the model.
        /// </summary>
        public static IReadOnlyList<WaterfallSegmentLabelValue> SegmentValues(
            ChartModel model,
            WaterfallLayoutItem item) {
            if (model == null) {
                throw new ArgumentNullException(nameof(model));
            }
            if (item == null) {
                throw new ArgumentNullException(nameof(item));
            }
            if (item.IsCalculatedTotal) {
                return new[] {
                    new WaterfallSegmentLabelValue {
                        SeriesIndex = Math.Max(item.SeriesIndex, 0),
                        Value = item.To
                    }
                };
            }
            var result = new List<WaterfallSegmentLabelValue>();
            int categoryIndex = item.CategoryIndex;
            for (int seriesIndex = 0; seriesIndex < (model.Series?.Count ?? 0); seriesIndex++) {
                var values = model.Series[seriesIndex].Values;
                if (values != null && categoryIndex >= 0 && categoryIndex < values.Count
                    && values[categoryIndex].HasValue) {
                    result.Add(new WaterfallSegmentLabelValue {
                        SeriesIndex = seriesIndex,
                        Value = values[categoryIndex].Value
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Only item is checked here; for items that are not calculated totals, SegmentValues
        /// rejects a null model.
        /// </summary>
        public static double TotalValue(ChartModel model, WaterfallLayoutItem item) {
            if (item == null) {
                throw new ArgumentNullException(nameof(item));
            }
            if (item.IsCalculatedTotal) {
                return item.To;
            }
            double total = 0.0;
            foreach (WaterfallSegmentLabelValue segment in SegmentValues(model, item)) {
                total += segment.Value;
            }
            return total;
        }
    }
}
