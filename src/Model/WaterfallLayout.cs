/*
 * Turns a chart model into waterfall bars. Build sums all series per category and collects the
 * in-range total markers. It then hands both to BuildUp or BuildDown, which walk the categories
 * with a running level and emit one item per category through Item, plus a synthetic final total
 * when markers don't rule it out. SegmentMovement applies the sign flip BuildDown uses once
 * markers exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bririto.Addin.Model
{
    public static class WaterfallLayout
    {
        public static List<WaterfallLayoutItem> Build(ChartModel model, bool buildDown)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            int count = model.Categories?.Count ?? 0;
            double[] sums = new double[count];
            // Null values add 0, and a series shorter than the category list is skipped at missing
            // indices. With series [1, 2] and [3], the sums are [4, 2].
            for (int c = 0; c < count; c++)
                foreach (SeriesModel series in model.Series ?? new List<SeriesModel>())
                    if (c < (series.Values?.Count ?? 0)) sums[c] += series.Values[c] ?? 0;

            // Null and out-of-range markers are dropped, and duplicate categories collapse into
            // one set entry.
            var totals = new HashSet<int>((model.WaterfallTotals ?? new List<WaterfallTotalMarker>())
                .Where(marker => marker != null && marker.Cat >= 0 && marker.Cat < count)
                .Select(marker => marker.Cat));

            return buildDown ? BuildDown(model, sums, totals) : BuildUp(model, sums, totals);
        }

        private static List<WaterfallLayoutItem> BuildUp(ChartModel model, IReadOnlyList<double> sums, ISet<int> totals)
        {
            var items = new List<WaterfallLayoutItem>();
            double running = 0;
            for (int c = 0; c < sums.Count; c++)
            {
                // A total bar ignores its own category's sum and shows the running level from 0.
                // For example, sums [5, -2, 3] give 0→5, 5→3 (kind 1), 3→6, then Total 0→6.
                if (totals.Contains(c)) items.Add(Item(model, c, 0, running, 2));
                else
                {
                    double previous = running;
                    running += sums[c];
                    items.Add(Item(model, c, previous, running, sums[c] < 0 ? 1 : 0));
                }
            }
            AddAutomaticFinalTotal(model, items, totals, running, false);
            return items;
        }

        private static List<WaterfallLayoutItem> BuildDown(ChartModel model, IReadOnlyList<double> sums, ISet<int> totals)
        {
            var items = new List<WaterfallLayoutItem>();
            bool hasExplicitTotal = totals.Count > 0;
            double running = 0;
            for (int c = 0; c < sums.Count; c++)
            {
                // The first bar is always kind 2 from 0. With a marker on category 0, its height
                // is the sum of the later non-total categories: sums [10, 3, 2] with marker {0}
                // give 0→5, 5→2, 2→0.
                if (c == 0)
                {
                    running = totals.Contains(0)
                        ? Enumerable.Range(1, sums.Count - 1).Where(index => !totals.Contains(index)).Sum(index => sums[index])
                        : sums[0];
                    items.Add(Item(model, c, 0, running, 2));
                }
                else if (totals.Contains(c))
                    items.Add(Item(model, c, 0, running, 2));
                else
                {
                    double previous = running;
                    // Any marker switches the steps to subtraction and kind 0. Without markers the
                    // sums add: [10, -3, 2] give 0→10, 10→7 (kind 1), 7→9, then Σ 0→9.
                    running = hasExplicitTotal ? running - sums[c] : running + sums[c];
                    double delta = running - previous;
                    items.Add(Item(model, c, previous, running, !hasExplicitTotal && delta < 0 ? 1 : 0));
                }
            }
            if (!hasExplicitTotal) AddAutomaticFinalTotal(model, items, totals, running, true);
            return items;
        }

        /// <summary>
        /// The label falls back to a one-based "Category n" past the category list. SeriesIndex
        /// comes from the first marker on this category, or its type's default if there is none.
        /// </summary>
        private static WaterfallLayoutItem Item(ChartModel model, int category, double from, double to, int kind)
            => new WaterfallLayoutItem
            {
                Category = category < (model.Categories?.Count ?? 0) ? model.Categories[category] : "Category " + (category + 1),
                From = from,
                To = to,
                Kind = kind,
                CategoryIndex = category,
                SeriesIndex = (model.WaterfallTotals ?? new List<WaterfallTotalMarker>()).
                    Where(marker => marker != null && marker.Cat == category)
                    .Select(marker => marker.Series)
                    .DefaultIfEmpty()
                    .First()
            };

        private static void AddAutomaticFinalTotal(ChartModel model, ICollection<WaterfallLayoutItem> items,
            ISet<int> totals, double running, bool buildDown)
        {
            int lastCategory = (model.Categories?.Count ?? 0) - 1;
            // A marker on the last category already closes the chart, so nothing is added here.
            // CategoryIndex -1 ties the synthetic bar to no category.
            if (lastCategory >= 0 && totals.Contains(lastCategory)) return;
            items.Add(new WaterfallLayoutItem
            {
                Category = buildDown ? "Σ" : "Total",
                From = 0,
                To = running,
                Kind = 2,
                CategoryIndex = -1,
                SeriesIndex = 0
            });
        }

        /// <summary>
        /// Negates only when both flags are set, so 4 becomes -4 then and stays 4 otherwise.
        /// </summary>
        public static double SegmentMovement(double rawValue, bool buildDown, bool markerMode)
            => buildDown && markerMode ? -rawValue : rawValue;
    }
}
