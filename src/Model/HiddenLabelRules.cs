/*
 * Keeps a chart's list of hidden labels, each keyed by family, category and series, apart from the
 * family show flags. Feature strings from the worksheet are parsed into those keys, which IsHidden
 * matches exactly and Hide adds without duplicates, creating the list on first use. The insert,
 * delete and move methods shift the stored keys so that each hide stays on the same label.
 * Clearing a family or deleting a category or series prunes an emptied list back to null, so a
 * chart with no hides carries null rather than an empty list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Bririto.Addin.Model
{
    /// <summary>
    /// Per-instance "don't show this one" list. A hidden label is kept apart
    /// from the family's show flag, so the flag and the per-label switch stay
    /// independent.
    /// </summary>
    public static class HiddenLabelRules
    {
        /// <summary>
        /// Each prefix is matched ordinally at the start of the string; segment strings are parsed
        /// as a whole by SegmentLabelPositionRules.
        /// </summary>
        private const string SegmentPrefix = "vlabel:";
        private const string CategoryPrefix = "catlabel:";
        private const string TotalPrefix = "totallabel:";

        /// <summary>
        /// Parse the worksheet's per-instance feature string into family +
        /// coordinates.
        /// </summary>
        public static bool TryParseFeature(string feature, out ChartLabelFamily family, out int cat, out int series)
        {
            // The outs are set before any return, so a failed parse leaves SegmentLabels with -1
            // for both coordinates.
            family = ChartLabelFamily.SegmentLabels;
            cat = -1;
            series = -1;
            if (string.IsNullOrWhiteSpace(feature)) return false;
            if (feature.StartsWith(SegmentPrefix, StringComparison.Ordinal))
            {
                if (!SegmentLabelPositionRules.TryParseFeature(feature, out cat, out series))
                    return false;
                family = ChartLabelFamily.SegmentLabels;
                return true;
            }
            if (feature.StartsWith(CategoryPrefix, StringComparison.Ordinal))
            {
                if (!TryParseIndex(feature.Substring(CategoryPrefix.Length), out cat)) return false;
                family = ChartLabelFamily.CategoryLabels;
                // Category labels have no series, so -1 stands for "none" and is what IsHidden
                // must match.
                series = -1;
                return true;
            }
            if (!feature.StartsWith(TotalPrefix, StringComparison.Ordinal)) return false;
            // "totallabel:3" gives category 3 with series left at -1, "totallabel:3:1" gives
            // series 1, and three or more parts fail.
            var parts = feature.Substring(TotalPrefix.Length).Split(':');
            if (parts.Length < 1 || parts.Length > 2) return false;
            if (!TryParseIndex(parts[0], out cat)) return false;
            if (parts.Length == 2 && !TryParseIndex(parts[1], out series)) return false;
            family = ChartLabelFamily.TotalLabels;
            return true;
        }

        /// <summary>
        /// Parsed invariantly and non-negative only, so "-1" fails and the -1 sentinel can only
        /// come from the defaults above.
        /// </summary>
        private static bool TryParseIndex(string text, out int value)
            => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
               && value >= 0;

        /// <summary>True when the exact family + coordinates are present.</summary>
        public static bool IsHidden(IEnumerable<HiddenLabel> hidden, ChartLabelFamily family, int cat, int series)
        {
            if (hidden == null) return false;
            foreach (var item in hidden)
            {
                // The match is exact, so a totals hide stored with series -1 does not cover a
                // per-series total at the same category, nor the reverse.
                if (item != null && item.Family == family && item.Cat == cat && item.Series == series)
                    return true;
            }
            return false;
        }

        public static bool IsHidden(IEnumerable<HiddenLabel> hidden, string feature)
            => hidden != null
               && TryParseFeature(feature, out var family, out int cat, out int series)
               && IsHidden(hidden, family, cat, series);

        /// <summary>Idempotent. Returns true only when the label is newly hidden.</summary>
        public static bool Hide(ChartModel model, ChartLabelFamily family, int cat, int series)
        {
            // Only the category is checked; a series of -1 is accepted because category and
            // family-wide total hides use it.
            if (model == null || cat < 0) return false;
            if (IsHidden(model.HiddenLabels, family, cat, series)) return false;
            if (model.HiddenLabels == null)
                model.HiddenLabels = new List<HiddenLabel>();
            model.HiddenLabels.Add(new HiddenLabel { Family = family, Cat = cat, Series = series });
            return true;
        }

        public static bool Hide(ChartModel model, string feature)
            => TryParseFeature(feature, out var family, out int cat, out int series)
               && Hide(model, family, cat, series);

        /// <summary>Undo every hide in one family. Another family's hides survive.</summary>
        public static void ClearFamily(ChartModel model, ChartLabelFamily family)
        {
            if (model?.HiddenLabels == null) return;
            // Null entries are dropped here as well, so the list holds no nulls after a clear.
            model.HiddenLabels.RemoveAll(item => item == null || item.Family == family);
            Prune(model);
        }

        /// <summary>Drop hides on the deleted column and remap every hide against the shift.</summary>
        public static void DeleteCategory(ChartModel model, int deleted)
        {
            if (model?.HiddenLabels == null) return;
            // With hides at categories 1, 2 and 4, deleting 2 keeps 1, drops 2 and turns 4 into 3;
            // nulls are removed first, so the loop needs no null check.
            model.HiddenLabels.RemoveAll(item => item == null || item.Cat == deleted);
            foreach (var item in model.HiddenLabels)
                if (item.Cat > deleted) item.Cat--;
            Prune(model);
        }

        public static void InsertCategory(ChartModel model, int inserted)
        {
            if (model?.HiddenLabels == null) return;
            // Inserting at 2 moves a hide at 2 to 3; nothing is removed here, so there is nothing
            // to prune.
            foreach (var item in model.HiddenLabels)
                if (item != null && item.Cat >= inserted) item.Cat++;
        }

        /// <summary>Moved column keeps its hide; everything between re-sorts.</summary>
        public static void MoveCategory(ChartModel model, int from, int to)
        {
            if (model?.HiddenLabels == null) return;
            // The same ChartDataMutation.RemapIndex remap that LabelStyleOverrideRules uses, so
            // hides and style overrides follow a moved column alike.
            foreach (var item in model.HiddenLabels)
                if (item != null) item.Cat = ChartDataMutation.RemapIndex(item.Cat, from, to);
        }

        public static void DeleteSeries(ChartModel model, int deleted)
        {
            if (model?.HiddenLabels == null) return;
            // An entry with series -1 neither equals a non-negative deleted index nor exceeds it,
            // so category hides survive a series deletion.
            model.HiddenLabels.RemoveAll(item => item == null || item.Series == deleted);
            foreach (var item in model.HiddenLabels)
                if (item.Series > deleted) item.Series--;
            Prune(model);
        }

        public static void InsertSeries(ChartModel model, int inserted)
        {
            if (model?.HiddenLabels == null) return;
            // For an insert at 0 or later, series -1 is never shifted.
            foreach (var item in model.HiddenLabels)
                if (item != null && item.Series >= inserted) item.Series++;
        }

        public static void MoveSeries(ChartModel model, int from, int to)
        {
            if (model?.HiddenLabels == null) return;
            // The series >= 0 guard keeps the -1 sentinel out of the remap.
            foreach (var item in model.HiddenLabels)
                if (item != null && item.Series >= 0) item.Series = ChartDataMutation.RemapIndex(item.Series, from, to);
        }

        /// <summary>An empty list goes back to null.</summary>
        private static void Prune(ChartModel model)
        {
            if (model?.HiddenLabels != null && model.HiddenLabels.Count == 0)
                model.HiddenLabels = null;
        }
    }
}
