using System.Collections.Generic;

namespace Bririto.Addin.Model
{
    /// <summary>
    /// Restore factory defaults for data-label family in Chart Properties: a
    /// family's content and style carriers rewind to the chart type's own
    /// defaults. Pending until OK, like a labels-shown checkbox.
    /// </summary>
    public static class LabelFamilyReset
    {
        /// <summary>
        /// This array's order is the order the "Apply to" list shows and the order the save pass
        /// walks.
        /// </summary>
        private static readonly ChartLabelFamily[] Families =
        {
            ChartLabelFamily.SegmentLabels,
            ChartLabelFamily.CategoryLabels,
            ChartLabelFamily.TotalLabels,
            ChartLabelFamily.Legend,
            ChartLabelFamily.YAxis,
            ChartLabelFamily.Gridlines
        };

        /// <summary>Families shown in Label Appearance's "Apply to".</summary>
        public static IReadOnlyList<ChartLabelFamily> All => Families;

        /// <summary>Whether the family is currently showing in the model.</summary>
        public static bool IsShown(ChartModel model, ChartLabelFamily family)
        {
            if (model == null) return false;
            switch (family)
            {
                // Each family maps to exactly one show flag, and an unknown family reads as
                // hidden.
                case ChartLabelFamily.SegmentLabels: return model.ShowValueLabels;
                case ChartLabelFamily.CategoryLabels: return model.ShowCategoryLabels;
                case ChartLabelFamily.TotalLabels: return model.ShowTotals;
                case ChartLabelFamily.Legend: return model.ShowLegend;
                case ChartLabelFamily.YAxis: return model.ShowYAxis;
                case ChartLabelFamily.Gridlines: return model.ShowGridlines;
                default: return false;
            }
        }

        /// <summary>Whether a prior session left this family pending reset.</summary>
        public static bool IsResetPending(ChartModel model, ChartLabelFamily family)
        {
            if (model == null) return false;
            switch (family)
            {
                // Unknown families never report a pending reset.
                case ChartLabelFamily.SegmentLabels: return model.SegmentLabelResetPending;
                case ChartLabelFamily.CategoryLabels: return model.CategoryLabelResetPending;
                case ChartLabelFamily.TotalLabels: return model.TotalLabelResetPending;
                case ChartLabelFamily.Legend: return model.LegendResetPending;
                case ChartLabelFamily.YAxis: return model.YAxisResetPending;
                case ChartLabelFamily.Gridlines: return model.GridlineResetPending;
                default: return false;
            }
        }

        private static void SetResetPending(ChartModel model, ChartLabelFamily family, bool pending)
        {
            if (model == null) return;
            switch (family)
            {
                // An unknown family is silently ignored, which matches IsResetPending reporting
                // false for it.
                case ChartLabelFamily.SegmentLabels: model.SegmentLabelResetPending = pending; break;
                case ChartLabelFamily.CategoryLabels: model.CategoryLabelResetPending = pending; break;
                case ChartLabelFamily.TotalLabels: model.TotalLabelResetPending = pending; break;
                case ChartLabelFamily.Legend: model.LegendResetPending = pending; break;
                case ChartLabelFamily.YAxis: model.YAxisResetPending = pending; break;
                case ChartLabelFamily.Gridlines: model.GridlineResetPending = pending; break;
            }
        }

        /// <summary>Rewind one family's content and styling to type defaults.</summary>
        public static void ResetToDefaults(ChartModel model, ChartLabelFamily family)
        {
            if (model == null) return;
            switch (family)
            {
                // This clears every carrier the segment family writes, so no per-mark leftover
                // survives the reset.
                case ChartLabelFamily.SegmentLabels:
                    // Every shape the family writes: baked strings, the per-mark and
                    // per-series styles, and the where/% settings, back to auto.
                    model.VLabels = null;
                    model.SegmentLabelStyles = null;
                    model.SegmentLabelSeriesStyles = null;
                    model.SegmentLabelPositions = null;
                    model.SegmentLabelPosition = null;
                    model.PercentLabelMode = null;
                    // Pie labels go back inside, because false is the unset state for this flag.
                    model.PieLabelsOutside = false;
                    break;
                case ChartLabelFamily.CategoryLabels:
                    model.CatLabels = null;
                    model.CategoryLabelStyles = null;
                    break;
                case ChartLabelFamily.Legend:
                    ResetLegend(model);
                    break;
                case ChartLabelFamily.YAxis:
                    ResetYAxis(model);
                    break;
                case ChartLabelFamily.Gridlines:
                    ResetGridlines(model);
                    break;
                // The default branch handles TotalLabels, so any family not named above rewinds
                // the totals.
                default:
                    model.TotalLabels = null;
                    model.TotalLabelStyles = null;
                    break;
            }
        }

        // The axis and the gridlines take the chart type's own default.
        private static void ResetYAxis(ChartModel model)
        {
            // A failed seed leaves the axis null.
            model.YAxis = Seed(model)?.YAxis;
        }

        private static void ResetGridlines(ChartModel model)
        {
            // Gridlines fall back to a fresh style rather than null.
            model.Gridlines = Seed(model)?.Gridlines ?? new GridlineStyle();
        }

        private static ChartModel Seed(ChartModel model)
        {
            // Creating a default may throw for some chart types, and a failed seed must not abort
            // the save, so it becomes null and each caller falls back.
            try { return ChartModel.CreateDefault(model.Type); }
            catch { return null; }
        }

        // Labels, position and box rewind to the chart type's own default.
        // ShowLegend stays this family's one flag, so turning the legend off
        // is unchanged.
        private static void ResetLegend(ChartModel model)
        {
            var seed = Seed(model);
            model.LegendLabels = seed?.LegendLabels;
            model.LegendPos = seed?.LegendPos;
            // The width falls back to 0 when there is no seed, since it is not nullable.
            model.LegendBoxWidthPct = seed?.LegendBoxWidthPct ?? 0;
            model.LegendBox = seed?.LegendBox;
        }

        /// <summary>
        /// Save path: full reset for families that are pending and shown at OK.
        /// A hidden family keeps its pending state. Returns true if anything reset.
        /// </summary>
        public static bool ApplyPendingResets(ChartModel model)
        {
            if (model == null) return false;
            bool changed = false;
            foreach (var family in Families)
            {
                // A hidden family cannot be reset visibly at OK, so a requested reset stays
                // pending and runs on the first save at which the family is shown.
                if (!IsShown(model, family)) continue;
                if (!IsResetPending(model, family)) continue;
                ResetToDefaults(model, family);
                // A reset also drops that family's per-label hides, so a restored family shows
                // every label again.
                HiddenLabelRules.ClearFamily(model, family);
                // Pending is cleared only after the reset, so a family resets once per request.
                SetResetPending(model, family, false);
                changed = true;
            }
            return changed;
        }
    }
}
