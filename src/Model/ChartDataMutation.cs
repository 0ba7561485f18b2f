/*
 * Keeps every index-based store in a chart model aligned when a series or category is deleted,
 * inserted, moved or renamed. Each public mutator checks its arguments, changes the main list,
 * passes the same index to the per-series and per-category override rules, and then shifts or
 * drops every colour, marker, connector, arrow and Gantt row annotation that stores a position.
 * The private helpers all follow the same pattern: drop entries on a deleted index, move entries
 * above it down by one, move entries at or after an insertion up by one, and send moved entries
 * through RemapIndex. Negative indices mean "unset" and are left as they are. A false return means
 * the model was not touched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Bririto.Addin.Model
{
    /// <summary>
    /// Pure list and annotation mutations for editable chart data. Keeping this
    /// independent of the Office object model lets the fragile index remapping
    /// rules be verified without Office.
    /// </summary>
    public static class ChartDataMutation
    {
        /// <summary>
        /// Removes one series and reindexes every store that holds a series position. The last
        /// remaining series can't be deleted, so the model always keeps at least one. A Gantt chart
        /// treats series as rows, so its row-keyed stores are reindexed here as well.
        /// </summary>
        public static bool DeleteSeries(ChartModel model, int seriesIndex)
        {
            // Rejects a null model or series list, a chart with one series, and any index outside
            // the list, before anything changes.
            if (model?.Series == null || model.Series.Count <= 1 ||
                seriesIndex < 0 || seriesIndex >= model.Series.Count)
                return false;

            // Read once so both CellColors branches below agree on the chart type.
            bool gantt = model.Type == BriritoChartType.Gantt;
            model.Series.RemoveAt(seriesIndex);
            // The override rules get the same deleted index, so their stores stay aligned with the
            // shortened series list.
            SegmentLabelPositionRules.DeleteSeries(model, seriesIndex);
            SegmentLabelColorRules.DeleteSeries(model, seriesIndex);
            LabelStyleOverrideRules.DeleteSeries(model, seriesIndex);
            HiddenLabelRules.DeleteSeries(model, seriesIndex);
            // Colours and borders may be shorter than the series list; an index past their end is
            // ignored rather than thrown on.
            RemoveAtIfPresent(model.SeriesColors, seriesIndex);
            RemoveAtIfPresent(model.SeriesBorders, seriesIndex);

            if (model.CellColors != null)
            {
                // Gantt cell colours keep the row, which is the series, in Cat; other charts keep
                // it in Series.
                if (gantt)
                {
                    model.CellColors.RemoveAll(cell => cell.Cat == seriesIndex);
                    foreach (var cell in model.CellColors)
                        if (cell.Cat > seriesIndex) cell.Cat--;
                }
                else
                {
                    model.CellColors.RemoveAll(cell => cell.Series == seriesIndex);
                    foreach (var cell in model.CellColors)
                        if (cell.Series > seriesIndex) cell.Series--;
                }
            }

            // Markers on the deleted series are moved to series 0, not removed, and higher ones
            // shift down. Deleting series 1 maps markers on 0, 1, 2 to 0, 0, 1.
            if (model.WaterfallTotals != null)
                foreach (var marker in model.WaterfallTotals)
                    marker.Series = marker.Series == seriesIndex ? 0 :
                        marker.Series > seriesIndex ? marker.Series - 1 : marker.Series;

            if (model.ConnectorSeriesIndices != null)
            {
                // Drops the deleted index and shifts the higher ones down. Distinct guards against
                // repeated entries in the stored list.
                model.ConnectorSeriesIndices = model.ConnectorSeriesIndices
                    .Where(index => index != seriesIndex)
                    .Select(index => index > seriesIndex ? index - 1 : index)
                    .Distinct().ToList();
                // With no connector series left, the connector flag is cleared so it doesn't stay
                // on with nothing to draw.
                if (model.ConnectorSeriesIndices.Count == 0)
                    model.ShowSeriesConnectors = false;
            }

            // An arrow is removed if any of its three series fields names the deleted series.
            // Negative (unset) fields never match, because the deleted index is at least 0.
            ReindexSeriesAnnotations(model.CagrArrows, seriesIndex);
            ReindexSeriesAnnotations(model.TotalGrowthArrows, seriesIndex);
            ReindexSeriesAnnotations(model.LevelDifferences, seriesIndex);
            // Runs after all level-difference changes, so it sees the final indices.
            LevelDifferenceRules.SyncLegacy(model);
            // Gantt row annotations use series positions as rows.
            DeleteRowAnnotations(model.GanttMilestones, seriesIndex);
            DeleteRowAnnotations(model.GanttBrackets, seriesIndex);
            DeleteRowAnnotations(model.GanttBars, seriesIndex);
            return true;
        }

        /// <summary>
        /// Inserts a series at atIndex, which may equal Count to append, and shifts every stored
        /// series position at or after it up by one. When no series is given, it builds an empty
        /// one sized to the categories.
        /// </summary>
        public static bool InsertSeries(ChartModel model, int atIndex, SeriesModel series = null)
        {
            if (model?.Series == null || atIndex < 0 || atIndex > model.Series.Count)
                return false;

            bool gantt = model.Type == BriritoChartType.Gantt;
            // The series goes in first, so the rules calls below see the new count.
            model.Series.Insert(atIndex, series ?? NewSeries(model, atIndex));
            SegmentLabelPositionRules.InsertSeries(model, atIndex);
            SegmentLabelColorRules.InsertSeries(model, atIndex);
            LabelStyleOverrideRules.InsertSeries(model, atIndex);
            HiddenLabelRules.InsertSeries(model, atIndex);
            // Only lists that already hold entries are grown. See InsertIntoList for the padding.
            InsertIntoList(model.SeriesColors, atIndex);
            InsertIntoList(model.SeriesBorders, atIndex);

            if (model.CellColors != null)
            {
                if (gantt)
                {
                    // The same Gantt Cat-versus-Series split as in DeleteSeries; here entries at
                    // atIndex move up instead of being removed.
                    foreach (var cell in model.CellColors)
                        if (cell.Cat >= atIndex) cell.Cat++;
                }
                else
                {
                    foreach (var cell in model.CellColors)
                        if (cell.Series >= atIndex) cell.Series++;
                }
            }

            if (model.WaterfallTotals != null)
                foreach (var marker in model.WaterfallTotals)
                    if (marker.Series >= atIndex) marker.Series++;

            // Shifting is one-to-one, so Distinct only removes repeats that were already stored.
            if (model.ConnectorSeriesIndices != null)
                model.ConnectorSeriesIndices = model.ConnectorSeriesIndices
                    .Select(index => index >= atIndex ? index + 1 : index)
                    .Distinct()
                    .ToList();

            // ShiftOptionalIndex leaves negative (unset) fields alone, because they are always
            // below atIndex.
            ShiftSeriesAnnotations(model.CagrArrows, atIndex);
            ShiftSeriesAnnotations(model.TotalGrowthArrows, atIndex);
            ShiftSeriesAnnotations(model.LevelDifferences, atIndex);
            LevelDifferenceRules.SyncLegacy(model);
            InsertRowAnnotations(model.GanttMilestones, atIndex);
            InsertRowAnnotations(model.GanttBrackets, atIndex);
            InsertRowAnnotations(model.GanttBars, atIndex);
            return true;
        }

        /// <summary>
        /// Builds a series with one null value per category, so the values line up with the
        /// category list. The name comes from its position: inserting at 2 gives "Series 3". The
        /// name isn't checked against names already in use.
        /// </summary>
        private static SeriesModel NewSeries(ChartModel model, int atIndex)
        {
            var values = new List<double?>();
            int categories = model.Categories?.Count ?? 0;
            for (int i = 0; i < categories; i++) values.Add(null);
            return new SeriesModel
            {
                Name = DefaultSeriesName(atIndex),
                Values = values
            };
        }

        /// <summary>
        /// One-based and culture-invariant, so index 0 gives "Series 1" on any locale.
        /// </summary>
        public static string DefaultSeriesName(int index) =>
            "Series " + (index + 1).ToString(CultureInfo.InvariantCulture);

        /// <summary>Sets a series name; an empty value reverts to its default.
        /// Returns whether the stored name actually changed.</summary>
        public static bool RenameSeries(ChartModel model, int index, string name)
        {
            // An out-of-range index gives false, just like an unchanged name, so callers can't
            // tell the two apart.
            if (model?.Series == null || index < 0 || index >= model.Series.Count)
                return false;
            // A null name is treated as empty. A blank or whitespace name falls back to the
            // position-based default.
            string trimmed = (name ?? string.Empty).Trim();
            if (trimmed.Length == 0) trimmed = DefaultSeriesName(index);
            // The ordinal comparison means a change in case alone counts as a rename.
            if (string.Equals(model.Series[index].Name, trimmed, StringComparison.Ordinal))
                return false;
            model.Series[index].Name = trimmed;
            return true;
        }

        public static string DefaultCategoryName(int index) =>
            "Cat " + (index + 1).ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Works like RenameSeries on the category list, with "Cat n" as the default. It returns
        /// true only when the stored text changes.
        /// </summary>
        public static bool RenameCategory(ChartModel model, int index, string name)
        {
            if (model?.Categories == null || index < 0 || index >= model.Categories.Count)
                return false;
            string trimmed = (name ?? string.Empty).Trim();
            if (trimmed.Length == 0) trimmed = DefaultCategoryName(index);
            if (string.Equals(model.Categories[index], trimmed, StringComparison.Ordinal))
                return false;
            model.Categories[index] = trimmed;
            return true;
        }

        /// <summary>
        /// Removes one category and reindexes every store that holds a category position. It
        /// refuses once the list is at the chart type's minimum; for example, a bubble chart keeps
        /// at least three categories.
        /// </summary>
        public static bool DeleteCategory(ChartModel model, int categoryIndex)
        {
            if (model?.Categories == null || model.Categories.Count <= MinimumCategories(model.Type) ||
                categoryIndex < 0 || categoryIndex >= model.Categories.Count)
                return false;

            model.Categories.RemoveAt(categoryIndex);
            SegmentLabelPositionRules.DeleteCategory(model, categoryIndex);
            LabelStyleOverrideRules.DeleteCategory(model, categoryIndex);
            HiddenLabelRules.DeleteCategory(model, categoryIndex);
            // Each series loses the value at this position. Series with shorter value lists are
            // left as they are.
            foreach (var series in model.Series ?? new List<SeriesModel>())
                RemoveAtIfPresent(series.Values, categoryIndex);
            RemoveAtIfPresent(model.MekkoWidths, categoryIndex);
            RemoveAtIfPresent(model.CategoryBorders, categoryIndex);

            // In a Gantt chart cell colours store the row in Cat, so a category deletion leaves
            // them untouched.
            if (model.CellColors != null && model.Type != BriritoChartType.Gantt)
            {
                // Colours on the deleted category are dropped and later ones shift down. For
                // example, deleting 1 turns Cat values 0, 1, 3 into 0 and 2.
                model.CellColors.RemoveAll(cell => cell.Cat == categoryIndex);
                foreach (var cell in model.CellColors)
                    if (cell.Cat > categoryIndex) cell.Cat--;
            }

            if (model.WaterfallTotals != null)
            {
                // Unlike a series deletion, which moves such markers to series 0, markers on a
                // deleted category are removed outright.
                model.WaterfallTotals.RemoveAll(marker => marker.Cat == categoryIndex);
                foreach (var marker in model.WaterfallTotals)
                    if (marker.Cat > categoryIndex) marker.Cat--;
            }

            // Arrows with either end on the deleted category are removed. The helper returns the
            // same list instance, or null when the list was null.
            model.CagrArrows = ReindexCategoryAnnotations(model.CagrArrows, categoryIndex);
            model.TotalGrowthArrows = ReindexCategoryAnnotations(model.TotalGrowthArrows, categoryIndex);
            model.LevelDifferences = ReindexCategoryAnnotations(model.LevelDifferences, categoryIndex);
            LevelDifferenceRules.SyncLegacy(model);

            // A total difference that touches the deleted category can't be reindexed, so it is
            // cleared. Otherwise its ends shift down.
            if (TouchesCategory(model.TotalDifference, categoryIndex))
                model.TotalDifference = null;
            else
                ReindexCategories(model.TotalDifference, categoryIndex);

            // The legacy pair is reindexed one end at a time: an end on the deleted category
            // becomes -1, and ends above it drop by one.
            model.DiffFrom = ReindexLegacyCategory(model.DiffFrom, categoryIndex);
            model.DiffTo = ReindexLegacyCategory(model.DiffTo, categoryIndex);
            // Equal ends mean no difference to show, or both ends are already -1, so both are
            // reset to -1. Deleting 3 from the pair (3, 4) gives (-1, 3), which is not equal, so
            // both ends are kept.
            if (model.DiffFrom == model.DiffTo)
            {
                model.DiffFrom = -1;
                model.DiffTo = -1;
            }
            return true;
        }

        /// <summary>
        /// Compensates the per-category override stores for a category that has
        /// just been inserted at <paramref name="atIndex"/>. Removing a column is
        /// <see cref="DeleteCategory"/>.
        /// </summary>
        public static void InsertCategory(ChartModel model, int atIndex)
        {
            // Only the three override stores are shifted here. Categories, series values, cell
            // colours, waterfall markers and annotations are left for the caller.
            if (model == null || atIndex < 0) return;
            SegmentLabelPositionRules.InsertCategory(model, atIndex);
            LabelStyleOverrideRules.InsertCategory(model, atIndex);
            HiddenLabelRules.InsertCategory(model, atIndex);
        }

        /// <summary>
        /// Moves a series from fromIndex to toIndex, shifting every series between them by one
        /// place. Each stored series position goes through the same RemapIndex mapping, so all
        /// stores keep the same order as the series list.
        /// </summary>
        public static bool MoveSeries(ChartModel model, int fromIndex, int toIndex)
        {
            // Checks range, the chart type and that the two indices differ, so nothing changes
            // when the move is rejected.
            if (!CanMoveSeries(model, fromIndex, toIndex)) return false;
            MoveWithinList(model.Series, fromIndex, toIndex);
            SegmentLabelPositionRules.MoveSeries(model, fromIndex, toIndex);
            SegmentLabelColorRules.MoveSeries(model, fromIndex, toIndex);
            LabelStyleOverrideRules.MoveSeries(model, fromIndex, toIndex);
            HiddenLabelRules.MoveSeries(model, fromIndex, toIndex);
            // MoveWithinList pads short colour or border lists up to the larger index before
            // moving.
            MoveWithinList(model.SeriesColors, fromIndex, toIndex);
            MoveWithinList(model.SeriesBorders, fromIndex, toIndex);

            if (model.CellColors != null)
            {
                // Gantt cell colours keep the row in Cat, so Cat is remapped for Gantt and Series
                // for other charts.
                if (model.Type == BriritoChartType.Gantt)
                    foreach (var cell in model.CellColors) cell.Cat = RemapIndex(cell.Cat, fromIndex, toIndex);
                else
                    foreach (var cell in model.CellColors) cell.Series = RemapIndex(cell.Series, fromIndex, toIndex);
            }
            if (model.WaterfallTotals != null)
                foreach (var marker in model.WaterfallTotals) marker.Series = RemapIndex(marker.Series, fromIndex, toIndex);
            // RemapIndex is one-to-one, so Distinct changes nothing unless the list already held
            // repeats.
            if (model.ConnectorSeriesIndices != null)
                model.ConnectorSeriesIndices = model.ConnectorSeriesIndices
                    .Select(index => RemapIndex(index, fromIndex, toIndex)).Distinct().ToList();

            // Negative (unset) fields pass through unchanged.
            RemapSeriesAnnotations(model.CagrArrows, fromIndex, toIndex);
            RemapSeriesAnnotations(model.TotalGrowthArrows, fromIndex, toIndex);
            RemapSeriesAnnotations(model.LevelDifferences, fromIndex, toIndex);
            LevelDifferenceRules.SyncLegacy(model);
            MoveRowAnnotations(model.GanttMilestones, fromIndex, toIndex);
            MoveRowAnnotations(model.GanttBrackets, fromIndex, toIndex);
            MoveRowAnnotations(model.GanttBars, fromIndex, toIndex);
            return true;
        }

        /// <summary>
        /// Moves a category and remaps every category position with RemapIndex. CanMoveCategory
        /// rejects Gantt charts, so CellColors.Cat here always stands for a category.
        /// </summary>
        public static bool MoveCategory(ChartModel model, int fromIndex, int toIndex)
        {
            if (!CanMoveCategory(model, fromIndex, toIndex)) return false;
            MoveWithinList(model.Categories, fromIndex, toIndex);
            SegmentLabelPositionRules.MoveCategory(model, fromIndex, toIndex);
            LabelStyleOverrideRules.MoveCategory(model, fromIndex, toIndex);
            HiddenLabelRules.MoveCategory(model, fromIndex, toIndex);
            // Series with a null value list are skipped by MoveWithinList. Short lists are padded
            // first.
            foreach (var series in model.Series ?? new List<SeriesModel>())
                MoveWithinList(series?.Values, fromIndex, toIndex);
            MoveWithinList(model.MekkoWidths, fromIndex, toIndex);
            MoveWithinList(model.CategoryBorders, fromIndex, toIndex);

            if (model.CellColors != null)
                foreach (var cell in model.CellColors) cell.Cat = RemapIndex(cell.Cat, fromIndex, toIndex);
            if (model.WaterfallTotals != null)
                foreach (var marker in model.WaterfallTotals) marker.Cat = RemapIndex(marker.Cat, fromIndex, toIndex);

            // Pairs whose ends match after the remap are dropped here. Because the remap is
            // one-to-one, ends match afterwards only if they matched before, including both being
            // negative.
            MoveCategoryAnnotations(model.CagrArrows, fromIndex, toIndex);
            MoveCategoryAnnotations(model.TotalGrowthArrows, fromIndex, toIndex);
            // Level differences are remapped but never pruned.
            foreach (var arrow in model.LevelDifferences ?? new List<LevelDifferenceArrow>())
            {
                arrow.FromCat = RemapOptionalIndex(arrow.FromCat, fromIndex, toIndex);
                arrow.ToCat = RemapOptionalIndex(arrow.ToCat, fromIndex, toIndex);
            }

            if (model.TotalDifference != null)
            {
                model.TotalDifference.FromCat = RemapOptionalIndex(model.TotalDifference.FromCat, fromIndex, toIndex);
                model.TotalDifference.ToCat = RemapOptionalIndex(model.TotalDifference.ToCat, fromIndex, toIndex);
                // Equal ends leave nothing to measure, so the total difference is cleared.
                if (model.TotalDifference.FromCat == model.TotalDifference.ToCat)
                    model.TotalDifference = null;
            }
            model.DiffFrom = RemapOptionalIndex(model.DiffFrom, fromIndex, toIndex);
            model.DiffTo = RemapOptionalIndex(model.DiffTo, fromIndex, toIndex);
            // Same reset as in DeleteCategory: equal legacy ends become -1.
            if (model.DiffFrom == model.DiffTo)
            {
                model.DiffFrom = -1;
                model.DiffTo = -1;
            }
            return true;
        }

        public static bool CanMoveSeries(ChartModel model, int fromIndex, int toIndex)
        {
            // A move needs at least two series, and circular chart types don't allow series to be
            // reordered.
            if (model?.Series == null || model.Series.Count < 2) return false;
            if (ChartFeatureRules.IsCircular(model.Type)) return false;
            return IsReorder(fromIndex, toIndex, model.Series.Count);
        }

        public static bool CanMoveCategory(ChartModel model, int fromIndex, int toIndex)
        {
            // Checks in order: enough categories, a type whose categories can be reordered, valid
            // and different indices, and the waterfall boundary rule.
            if (model?.Categories == null || model.Categories.Count < 2) return false;
            if (!HasReorderableCategories(model.Type)) return false;
            if (!IsReorder(fromIndex, toIndex, model.Categories.Count)) return false;
            return !WouldDisplaceWaterfallBoundary(model, fromIndex, toIndex);
        }

        /// <summary>
        /// Point-based charts and Gantt charts are excluded from category reordering.
        /// </summary>
        public static bool HasReorderableCategories(BriritoChartType type) =>
            !ChartFeatureRules.IsPointBased(type) && type != BriritoChartType.Gantt;

        /// <summary>
        /// True when the move would shift a waterfall total that sits on the chart's end. That end
        /// is the last category for WaterfallUp and the first for WaterfallDown. For example, a
        /// WaterfallUp chart with five categories and a total marker on 4 rejects both 4→1 and 2→4,
        /// but allows 1→3.
        /// </summary>
        public static bool WouldDisplaceWaterfallBoundary(ChartModel model, int fromIndex, int toIndex)
        {
            if (model?.Categories == null || model.WaterfallTotals == null) return false;
            int boundary;
            if (model.Type == BriritoChartType.WaterfallUp) boundary = model.Categories.Count - 1;
            else if (model.Type == BriritoChartType.WaterfallDown) boundary = 0;
            else return false;
            // With no total marker on the boundary, any move is allowed.
            if (!model.WaterfallTotals.Any(marker => marker.Cat == boundary)) return false;
            return fromIndex == boundary || toIndex == boundary;
        }

        /// <summary>
        /// Gives an element's new position after the element at `from` moves to `to`. The moved
        /// element lands on `to`, and the elements it passes shift one place toward `from`. For
        /// 1→3: 1 becomes 3, 2 becomes 1, 3 becomes 2, and 0 and 4 stay. For 3→1: 3 becomes 1, 1
        /// becomes 2, 2 becomes 3.
        /// </summary>
        public static int RemapIndex(int index, int from, int to)
        {
            if (index == from) return to;
            if (from < to) return index > from && index <= to ? index - 1 : index;
            if (from > to) return index >= to && index < from ? index + 1 : index;
            // When from equals to, nothing moves.
            return index;
        }

        /// <summary>
        /// The fewest categories DeleteCategory leaves: 2 for scatter and Gantt, 3 for bubble, and
        /// 1 for every other type.
        /// </summary>
        public static int MinimumCategories(BriritoChartType type)
        {
            switch (type)
            {
                case BriritoChartType.Scatter:
                case BriritoChartType.Gantt:
                    return 2;
                case BriritoChartType.Bubble:
                    return 3;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// These typed wrappers pass a Row getter and setter, so a single generic helper each
        /// handles delete, move and insert for milestones, brackets and bars.
        /// </summary>
        private static void DeleteRowAnnotations(List<GanttMilestone> items, int deleted) =>
            DeleteRowAnnotations(items, deleted, item => item.Row, (item, row) => item.Row = row);
        private static void DeleteRowAnnotations(List<GanttBracket> items, int deleted) =>
            DeleteRowAnnotations(items, deleted, item => item.Row, (item, row) => item.Row = row);
        private static void DeleteRowAnnotations(List<GanttBar> items, int deleted) =>
            DeleteRowAnnotations(items, deleted, item => item.Row, (item, row) => item.Row = row);
        private static void MoveRowAnnotations(List<GanttMilestone> items, int from, int to) =>
            MoveRowAnnotations(items, from, to, item => item.Row, (item, row) => item.Row = row);
        private static void MoveRowAnnotations(List<GanttBracket> items, int from, int to) =>
            MoveRowAnnotations(items, from, to, item => item.Row, (item, row) => item.Row = row);
        private static void MoveRowAnnotations(List<GanttBar> items, int from, int to) =>
            MoveRowAnnotations(items, from, to, item => item.Row, (item, row) => item.Row = row);
        private static void InsertRowAnnotations(List<GanttMilestone> items, int inserted) =>
            InsertRowAnnotations(items, inserted, item => item.Row, (item, row) => item.Row = row);
        private static void InsertRowAnnotations(List<GanttBracket> items, int inserted) =>
            InsertRowAnnotations(items, inserted, item => item.Row, (item, row) => item.Row = row);
        private static void InsertRowAnnotations(List<GanttBar> items, int inserted) =>
            InsertRowAnnotations(items, inserted, item => item.Row, (item, row) => item.Row = row);

        /// <summary>
        /// Shifts rows at or after the inserted position down by one. The new row itself carries no
        /// annotations.
        /// </summary>
        private static void InsertRowAnnotations<T>(
            List<T> items, int inserted, Func<T, int> getRow, Action<T, int> setRow)
        {
            if (items == null) return;
            foreach (var item in items)
            {
                int row = getRow(item);
                if (row >= inserted) setRow(item, row + 1);
            }
        }

        /// <summary>
        /// Shifts a position for an insertion. A negative (unset) index is always below the
        /// inserted position, so it stays.
        /// </summary>
        private static int ShiftOptionalIndex(int index, int inserted) =>
            index < inserted ? index : index + 1;

        /// <summary>
        /// Opens a default slot at `index`. A null or empty list stays as it is, so stores that
        /// were never filled aren't created. A shorter list is padded with defaults first: a count
        /// of 1 with an insert at 3 pads to 3 entries and ends with 4.
        /// </summary>
        private static void InsertIntoList<T>(List<T> values, int index)
        {
            if (values == null || values.Count == 0 || index < 0) return;
            while (values.Count < index) values.Add(default(T));
            values.Insert(index, default(T));
        }

        /// <summary>
        /// Drops annotations on the deleted row, then moves higher rows up to close the gap.
        /// </summary>
        private static void DeleteRowAnnotations<T>(
            List<T> items, int deleted, Func<T, int> getRow, Action<T, int> setRow)
        {
            if (items == null) return;
            items.RemoveAll(item => getRow(item) == deleted);
            foreach (var item in items)
            {
                int row = getRow(item);
                if (row > deleted) setRow(item, row - 1);
            }
        }

        /// <summary>
        /// Rows are remapped with RemapIndex directly, without the negative check used for optional
        /// indices.
        /// </summary>
        private static void MoveRowAnnotations<T>(
            List<T> items, int from, int to, Func<T, int> getRow, Action<T, int> setRow)
        {
            if (items == null) return;
            foreach (var item in items)
                setRow(item, RemapIndex(getRow(item), from, to));
        }

        /// <summary>
        /// Removal comes before the shift, so an arrow can't be shifted onto the deleted index and
        /// then kept.
        /// </summary>
        private static void ReindexSeriesAnnotations<T>(List<T> arrows, int deleted)
            where T : class, IGrowthArrow
        {
            if (arrows == null) return;
            arrows.RemoveAll(arrow => arrow.SeriesIndex == deleted || arrow.FromSeries == deleted || arrow.ToSeries == deleted);
            foreach (var arrow in arrows)
            {
                if (arrow.SeriesIndex > deleted) arrow.SeriesIndex--;
                if (arrow.FromSeries > deleted) arrow.FromSeries--;
                if (arrow.ToSeries > deleted) arrow.ToSeries--;
            }
        }

        private static void ShiftSeriesAnnotations<T>(List<T> arrows, int inserted)
            where T : class, IGrowthArrow
        {
            if (arrows == null) return;
            foreach (var arrow in arrows)
            {
                arrow.SeriesIndex = ShiftOptionalIndex(arrow.SeriesIndex, inserted);
                arrow.FromSeries = ShiftOptionalIndex(arrow.FromSeries, inserted);
                arrow.ToSeries = ShiftOptionalIndex(arrow.ToSeries, inserted);
            }
        }

        private static void RemapSeriesAnnotations<T>(List<T> arrows, int fromIndex, int toIndex)
            where T : class, IGrowthArrow
        {
            if (arrows == null) return;
            foreach (var arrow in arrows)
            {
                arrow.SeriesIndex = RemapOptionalIndex(arrow.SeriesIndex, fromIndex, toIndex);
                arrow.FromSeries = RemapOptionalIndex(arrow.FromSeries, fromIndex, toIndex);
                arrow.ToSeries = RemapOptionalIndex(arrow.ToSeries, fromIndex, toIndex);
            }
        }

        /// <summary>
        /// Drops arrows with an end on the deleted category, then decrements the ends above it. The
        /// same list is returned so callers can assign the result back.
        /// </summary>
        private static List<T> ReindexCategoryAnnotations<T>(List<T> arrows, int deleted)
            where T : class, IGrowthArrow
        {
            if (arrows == null) return null;
            arrows.RemoveAll(arrow => arrow.FromCat == deleted || arrow.ToCat == deleted);
            foreach (var arrow in arrows)
            {
                if (arrow.FromCat > deleted) arrow.FromCat--;
                if (arrow.ToCat > deleted) arrow.ToCat--;
            }
            return arrows;
        }

        /// <summary>
        /// Both overloads report false for a null arrow, so a missing arrow is never cleared.
        /// </summary>
        private static bool TouchesCategory(LevelDifferenceArrow arrow, int category) =>
            arrow != null && (arrow.FromCat == category || arrow.ToCat == category);

        private static bool TouchesCategory(TotalDifferenceArrow arrow, int category) =>
            arrow != null && (arrow.FromCat == category || arrow.ToCat == category);

        /// <summary>
        /// Ends below the deleted category, and negative ends, are left unchanged.
        /// </summary>
        private static void ReindexCategories(LevelDifferenceArrow arrow, int deleted)
        {
            if (arrow == null) return;
            if (arrow.FromCat > deleted) arrow.FromCat--;
            if (arrow.ToCat > deleted) arrow.ToCat--;
        }

        private static void ReindexCategories(TotalDifferenceArrow arrow, int deleted)
        {
            if (arrow == null) return;
            if (arrow.FromCat > deleted) arrow.FromCat--;
            if (arrow.ToCat > deleted) arrow.ToCat--;
        }

        /// <summary>
        /// For a deletion at 2: -1 stays -1, 1 stays 1, 2 becomes -1, and 5 becomes 4.
        /// </summary>
        private static int ReindexLegacyCategory(int value, int deleted) =>
            value < 0 || value < deleted ? value : value == deleted ? -1 : value - 1;

        /// <summary>
        /// Both indices must lie within count and differ; a move onto the same index is not a
        /// reorder.
        /// </summary>
        private static bool IsReorder(int fromIndex, int toIndex, int count) =>
            fromIndex >= 0 && fromIndex < count && toIndex >= 0 && toIndex < count && fromIndex != toIndex;

        /// <summary>
        /// Negative values mean "unset" and are returned unchanged instead of being remapped.
        /// </summary>
        private static int RemapOptionalIndex(int index, int from, int to) =>
            index < 0 ? index : RemapIndex(index, from, to);

        /// <summary>
        /// Remaps both ends of each arrow, then removes any arrow whose ends have come to match.
        /// </summary>
        private static void MoveCategoryAnnotations<T>(List<T> arrows, int from, int to)
            where T : class, IGrowthArrow
        {
            if (arrows == null) return;
            foreach (var arrow in arrows)
            {
                arrow.FromCat = RemapOptionalIndex(arrow.FromCat, from, to);
                arrow.ToCat = RemapOptionalIndex(arrow.ToCat, from, to);
            }
            arrows.RemoveAll(arrow => arrow.FromCat == arrow.ToCat);
        }

        /// <summary>
        /// Pads the list with defaults until both indices exist, then moves the item. For a
        /// two-entry list moved 0→3, the list is padded to 4, entry 0 is removed and the item is
        /// inserted at 3. Null or empty lists stay as they are.
        /// </summary>
        private static void MoveWithinList<T>(List<T> values, int from, int to)
        {
            if (values == null || values.Count == 0 || from < 0 || to < 0) return;
            while (values.Count <= Math.Max(from, to)) values.Add(default(T));
            T item = values[from];
            values.RemoveAt(from);
            values.Insert(to, item);
        }

        /// <summary>
        /// Per-item stores may be shorter than the main list or null; such calls do nothing instead
        /// of throwing.
        /// </summary>
        private static void RemoveAtIfPresent<T>(List<T> values, int index)
        {
            if (values != null && index >= 0 && index < values.Count)
                values.RemoveAt(index);
        }
    }
}
