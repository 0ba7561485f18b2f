using System.Collections.Generic;
using System.Linq;

namespace Bririto.Addin.Model
{
    /// <summary>
    /// Row resolution and mutation for per-mark/per-series label style
    /// overrides. The family's shared style paints everything; an override
    /// repaints one size, color, or bold on a chosen mark without changing
    /// another slice or the family control.
    /// </summary>
    public static class LabelStyleOverrideRules
    {
        /// <summary>
        /// Bar-family totals (Bar / StackedBar) store one label per series, so
        /// the Series axis carries the key.
        /// </summary>
        public static bool TotalsAreKeyedBySeries(BriritoChartType type)
            => type == BriritoChartType.StackedBar || type == BriritoChartType.Bar;

        /// <summary>
        /// The row a label draw resolves through, or null when none is stored.
        /// A null <paramref name="list"/> is what the family looks like before
        /// anything is styled, so it resolves like the empty list it would be.
        /// </summary>
        public static LabelStyleOverride Find(
            IEnumerable<LabelStyleOverride> list, int cat, int series)
            => list?.FirstOrDefault(item => item != null
                && item.Cat == cat && item.Series == series);

        public static float Size(
            IEnumerable<LabelStyleOverride> list, int cat, int series, float fallback)
        {
            var row = Find(list, cat, series);
            // A size of 0 or below means "not set", so it falls back to the family's size.
            return row != null && row.Size > 0 ? row.Size : fallback;
        }

        public static string Color(
            IEnumerable<LabelStyleOverride> list, int cat, int series, string fallback)
        {
            var row = Find(list, cat, series);
            // A blank color means "not set", the same way it is stored by SetColor.
            return !string.IsNullOrWhiteSpace(row?.Color) ? row.Color : fallback;
        }

        public static bool Bold(
            IEnumerable<LabelStyleOverride> list, int cat, int series, bool fallback)
            => Find(list, cat, series)?.Bold ?? fallback;

        /// <summary>Whether the family stores anything the pane has to say so about.</summary>
        public static bool Any(ChartModel model, LabelStyleFamily family)
        {
            var list = List(model, family);
            // Only rows that still hold a value count, so an empty row left in the list does not
            // report styling.
            return list != null && list.Any(item => item != null && !item.IsEmpty);
        }

        public static List<LabelStyleOverride> List(ChartModel model, LabelStyleFamily family)
        {
            if (model == null) return null;
            switch (family)
            {
                case LabelStyleFamily.CategoryLabels: return model.CategoryLabelStyles;
                case LabelStyleFamily.SegmentLabels: return model.SegmentLabelStyles;
                // Any family not named, including totals, reads the totals list, and Store matches
                // this same mapping.
                default: return model.TotalLabelStyles;
            }
        }

        private static void Store(ChartModel model, LabelStyleFamily family, List<LabelStyleOverride> value)
        {
            if (model == null) return;
            switch (family)
            {
                case LabelStyleFamily.CategoryLabels: model.CategoryLabelStyles = value; break;
                case LabelStyleFamily.SegmentLabels: model.SegmentLabelStyles = value; break;
                default: model.TotalLabelStyles = value; break;
            }
        }

        /// <summary>Unstyling is just the same setter at zero / null / null.</summary>
        public static void SetSize(
            ChartModel model, LabelStyleFamily family, int cat, int series, float size)
            => Write(model, family, cat, series, item => item.Size = size > 0 ? size : 0);

        public static void SetColor(
            ChartModel model, LabelStyleFamily family, int cat, int series, string color)
            => Write(model, family, cat, series, item =>
                item.Color = string.IsNullOrWhiteSpace(color) ? null : color.Trim());

        public static void SetBold(
            ChartModel model, LabelStyleFamily family, int cat, int series, bool? bold)
            => Write(model, family, cat, series, item => item.Bold = bold);

        /// <summary>
        /// Selection-wide flavor commits (Appearance): clear one flavor on every
        /// stored override and prune empties, so another flavor stays intact.
        /// </summary>
        public static void ClearAllSizes(ChartModel model, LabelStyleFamily family)
            => ClearAll(model, family, item => item.Size = 0);

        public static void ClearAllColors(ChartModel model, LabelStyleFamily family)
        {
            ClearAll(model, family, item => item.Color = null);
            // Segment colors are also kept in a separate store, so clearing every segment color
            // has to clear both.
            if (family == LabelStyleFamily.SegmentLabels)
                SegmentLabelColorRules.ClearAll(model);
        }

        public static void ClearAllBold(ChartModel model, LabelStyleFamily family)
            => ClearAll(model, family, item => item.Bold = null);

        /// <summary>
        /// Apply one flavor change to the row keyed (<paramref name="cat"/>,
        /// <paramref name="series"/>), creating it if the scope has none, then
        /// prune the row if every flavor came back clear.
        /// </summary>
        private static void Write(
            ChartModel model, LabelStyleFamily family, int cat, int series,
            System.Action<LabelStyleOverride> mutate)
        {
            // A negative category is never written, but a negative series is allowed as a
            // per-category row.
            if (model == null || cat < 0 || mutate == null) return;
            var list = List(model, family);
            var row = Find(list, cat, series);
            if (row == null)
            {
                row = new LabelStyleOverride { Cat = cat, Series = series };
                if (list == null)
                {
                    list = new List<LabelStyleOverride>();
                    // A new list is stored before the row is added, so the row is on the model
                    // when mutate and Prune run.
                    Store(model, family, list);
                }
                list.Add(row);
            }
            mutate(row);
            // Pruning after each write means a setter called at its clear value removes the row,
            // and the list becomes null when none are left.
            Prune(model, family);
        }

        private static void ClearAll(
            ChartModel model, LabelStyleFamily family, System.Action<LabelStyleOverride> mutate)
        {
            var list = List(model, family);
            if (list == null) return;
            foreach (var item in list)
                if (item != null) mutate(item);
            Prune(model, family);
        }

        /// <summary>Drop now-empty rows, and null the list when none survive.</summary>
        private static void Prune(ChartModel model, LabelStyleFamily family)
        {
            var list = List(model, family);
            if (list == null) return;
            list.RemoveAll(item => item == null || item.IsEmpty);
            if (list.Count == 0) Store(model, family, null);
        }

        public static void DeleteCategory(ChartModel model, int deleted)
            => ForEachFamily(model, family =>
            {
                var list = List(model, family);
                if (list == null) return;
                // Rows are removed before the shift for the same reason as hidden labels: shifting
                // first would collide the next column into the deleted one.
                list.RemoveAll(item => item == null || item.Cat == deleted);
                foreach (var item in list) if (item.Cat > deleted) item.Cat--;
                Prune(model, family);
            });

        public static void InsertCategory(ChartModel model, int inserted)
            => ForEachFamily(model, family =>
            {
                var list = List(model, family);
                if (list == null) return;
                foreach (var item in list)
                    if (item != null && item.Cat >= inserted) item.Cat++;
            });

        /// <summary>A moved column keeps its overrides; everything between re-sorts.</summary>
        public static void MoveCategory(ChartModel model, int from, int to)
            => ForEachFamily(model, family =>
            {
                var list = List(model, family);
                if (list == null) return;
                foreach (var item in list)
                    if (item != null) item.Cat = ChartDataMutation.RemapIndex(item.Cat, from, to);
            });

        public static void DeleteSeries(ChartModel model, int deleted)
            => ForEachFamily(model, family =>
            {
                var list = List(model, family);
                if (list == null) return;
                list.RemoveAll(item => item == null || item.Series == deleted);
                foreach (var item in list) if (item.Series > deleted) item.Series--;
                Prune(model, family);
            });

        public static void InsertSeries(ChartModel model, int inserted)
            => ForEachFamily(model, family =>
            {
                var list = List(model, family);
                if (list == null) return;
                foreach (var item in list)
                    if (item != null && item.Series >= inserted) item.Series++;
            });

        public static void MoveSeries(ChartModel model, int from, int to)
            => ForEachFamily(model, family =>
            {
                var list = List(model, family);
                if (list == null) return;
                foreach (var item in list)
                    if (item != null && item.Series >= 0)
                        item.Series = ChartDataMutation.RemapIndex(item.Series, from, to);
            });

        /// <summary>
        /// Apply one keyspace change across the three families; a family with
        /// no stored list is skipped by each mutation.
        /// </summary>
        private static void ForEachFamily(ChartModel model, System.Action<LabelStyleFamily> action)
        {
            if (model == null) return;
            // Each family is mutated independently, so the order of these three calls has no
            // effect on the result.
            action(LabelStyleFamily.CategoryLabels);
            action(LabelStyleFamily.TotalLabels);
            action(LabelStyleFamily.SegmentLabels);
        }
    }

    /// <summary>
    /// One cell in a completed label bake: the category, the series it is
    /// written under, and its numeric value.
    /// </summary>
    public sealed class LabelCellWrite
    {
        internal LabelCellWrite(int cat, int series, double value)
        {
            Cat = cat;
            Series = series;
            Value = value;
        }

        /// <summary>The category column.</summary>
        public int Cat { get; }

        /// <summary>The row the cell is written under.</summary>
        public int Series { get; }

        /// <summary>The numeric content.</summary>
        public double Value { get; }
    }
}
