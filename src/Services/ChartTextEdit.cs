using System;
using System.Globalization;
using System.Linq;
using Bririto.Addin.Model;
using Bririto.Addin.Rendering;

namespace Bririto.Addin.Services
{
    /// <summary>
    /// Maps an in-place text edit on a chart's label back to the chart model.
    ///
    /// <para>Each editable label shape is tagged with its kind and the index of the category /
    /// series it belongs to: <c>text-cat:12</c> is category 12's cell, <c>text-series:3</c> is
    /// series 3's name. Label-value tags carry <c>{category}:{series}</c> instead of a bare
    /// index, because their edit resolves to a single data value.</para>
    ///
    /// <para>All of it is pure string-in / string-out or model plumbing, so it is unit-testable
    /// without PowerPoint.</para>
    /// </summary>
    public static class ChartTextEdit
    {
        /// <summary>
        /// Tag prefixes. The grammar is <c>{prefix}{index}</c> — text-cat:N, text-series:M,
        /// text-cagr:K, text-growth:K, text-yaxis:N, text-xaxis:N, text-value-line:K — with one
        /// addition: a <c>text-vlabel:</c> / <c>text-total:</c> tag may carry <c>{category}:{series}
        /// </c> rather than a bare index.
        /// </summary>
        public const string CategoryPrefix = "text-cat:";
        public const string SeriesNamePrefix = "text-series:";
        public const string CagrLabelPrefix = "text-cagr:";
        public const string TotalGrowthLabelPrefix = "text-growth:";
        public const string YAxisTitlePrefix = "text-yaxis:";
        public const string XAxisTitlePrefix = "text-xaxis:";
        public const string ValueLineLabelPrefix = "text-value-line:";
        public const string SegmentLabelValuePrefix = "text-vlabel:";
        public const string TotalLabelValuePrefix = "text-total:";

        public const string CagrDefaultLabel = "CAGR";
        public const string TotalGrowthDefaultLabel = "Total Growth";
        public const string CagrAutomaticCaption = "p.a.";
        public const string TotalGrowthAutomaticCaption = "";

        /// <summary>Label tags that must carry a resolved series field; every other target is cell
        /// bound.</summary>
        public static bool CarriesSeries(ChartTextTarget target)
        {
            return target == ChartTextTarget.SegmentLabelValue
                || target == ChartTextTarget.TotalLabelValue;
        }

        public static string Prefix(ChartTextTarget target)
        {
            switch (target)
            {
                case ChartTextTarget.SeriesName: return SeriesNamePrefix;
                case ChartTextTarget.CagrLabel: return CagrLabelPrefix;
                case ChartTextTarget.TotalGrowthLabel: return TotalGrowthLabelPrefix;
                case ChartTextTarget.YAxisTitle: return YAxisTitlePrefix;
                case ChartTextTarget.XAxisTitle: return XAxisTitlePrefix;
                case ChartTextTarget.ValueLineLabel: return ValueLineLabelPrefix;
                case ChartTextTarget.SegmentLabelValue: return SegmentLabelValuePrefix;
                case ChartTextTarget.TotalLabelValue: return TotalLabelValuePrefix;
                // Category is the fallback, so any target without its own case maps to
                // "text-cat:".
                default: return CategoryPrefix;
            }
        }

        /// <summary>The exposed targets — one definition, so a new exposure cannot be missed.</summary>
        public static readonly ChartTextTarget[] Targets =
            (ChartTextTarget[])Enum.GetValues(typeof(ChartTextTarget));

        /// <summary>The tag for the (<paramref name="target"/>, <paramref name="index"/>) category
        /// or series label.</summary>
        public static string Tag(ChartTextTarget target, int index)
        {
            return Prefix(target) + index.ToString(CultureInfo.InvariantCulture);
        }

        public static string Tag(ChartTextTarget target, int cat, int series)
        {
            // A negative series, or a target that carries none, falls back to the bare form, e.g.
            // (TotalLabelValue, 4, -1) gives "text-total:4".
            if (CarriesSeries(target) && series >= 0)
            {
                return Prefix(target) + cat.ToString(CultureInfo.InvariantCulture)
                    + ":" + series.ToString(CultureInfo.InvariantCulture);
            }
            return Tag(target, cat);
        }

        /// <summary>Parses a tag back into its (target, index). False for any text that is not one
        /// of ours.</summary>
        public static bool TryParseTag(string tag, out ChartTextTarget target, out int index)
        {
            return TryParseTag(tag, out target, out index, out int ignored);
        }

        /// <summary>
        /// Parses both the bare <c>text-*:{n}</c> form and the label-value
        /// <c>text-vlabel:{c}:{s}</c> form; for the bare form <paramref name="series"/> is -1. A
        /// second part is accepted only for targets that carry a series.
        /// </summary>
        public static bool TryParseTag(string tag, out ChartTextTarget target, out int index, out int series)
        {
            target = ChartTextTarget.Category;
            index = -1;
            series = -1;
            if (string.IsNullOrEmpty(tag))
            {
                return false;
            }
            // Prefixes are tried in enum order with ordinal StartsWith; none of them is a prefix
            // of another, so at most one matches. A malformed remainder breaks out rather than
            // trying further targets.
            foreach (ChartTextTarget t in Targets)
            {
                string prefix = Prefix(t);
                if (!tag.StartsWith(prefix, StringComparison.Ordinal))
                {
                    continue;
                }
                string rest = tag.Substring(prefix.Length);
                int colon = rest.IndexOf(':');
                if (colon < 0)
                {
                    if (!TryTagIndex(rest, out index))
                    {
                        // A bare remainder that is not a non-negative integer (e.g. "text-cat:x"
                        // or "text-cat:-1") rejects the whole tag.
                        break;
                    }
                    target = t;
                    return true;
                }
                // A second part is refused for cell-bound targets, so "text-cat:3:1" fails, while
                // "text-vlabel:3:1" gives index 3, series 1.
                if (!CarriesSeries(t)
                    || !TryTagIndex(rest.Substring(0, colon), out index)
                    || !TryTagIndex(rest.Substring(colon + 1), out series))
                {
                    break;
                }
                target = t;
                return true;
            }
            // The outs are reset because a failed branch may have already written index or series
            // before breaking.
            target = ChartTextTarget.Category;
            index = -1;
            series = -1;
            return false;
        }

        private static bool TryTagIndex(string text, out int index)
        {
            index = -1;
            // Leading and trailing whitespace is tolerated and null reads as empty; negative
            // values are rejected so -1 stays free to mean "no series".
            if (!int.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int parsed) || parsed < 0)
            {
                return false;
            }
            index = parsed;
            return true;
        }

        /// <summary>
        /// Recognises a label feature and decides whether it seats exactly one editable value.
        /// <i>False</i> means the feature is not a label feature <i>or</i> the chart type does not
        /// support editing it — either way the host leaves it alone.
        /// </summary>
        public static bool TryLabelValueTag(BriritoChartType type, string feature,
            out ChartTextTarget target, out int cat, out int series)
        {
            target = ChartTextTarget.SegmentLabelValue;
            cat = -1;
            series = -1;
            if (!HiddenLabelRules.TryParseFeature(feature, out ChartLabelFamily family,
                out int c, out int s) || c < 0)
            {
                return false;
            }
            if (family == ChartLabelFamily.SegmentLabels)
            {
                // A segment label without a series cannot name a single value, so it is refused.
                if (!LabelValueWriteBack.SupportsSegmentLabelEdit(type) || s < 0)
                {
                    return false;
                }
                target = ChartTextTarget.SegmentLabelValue;
            }
            else if (family == ChartLabelFamily.TotalLabels)
            {
                if (!LabelValueWriteBack.SupportsTotalLabelEdit(type))
                {
                    return false;
                }
                // The model's own test, not a re-derivation: a series-bound total only fits a
                // chart type whose total is one bar.
                if ((s >= 0) != LabelValueWriteBack.TotalIsOneBar(type))
                {
                    return false;
                }
                target = ChartTextTarget.TotalLabelValue;
            }
            else
            {
                return false;
            }
            cat = c;
            series = s;
            return true;
        }

        /// <summary>Normalizes raw label text.</summary>
        public static string Normalize(string raw)
        {
            return GanttCellText.Normalize(raw);
        }

        /// <summary>
        /// True if the shape's text differs from the rendered text — i.e. the user typed
        /// something. Compared after normalization.
        /// </summary>
        public static bool IsEdited(string shapeText, string renderedText)
        {
            return !string.Equals(Normalize(shapeText), Normalize(renderedText), StringComparison.Ordinal);
        }

        /// <summary>
        /// Recovers the typed name from a cell's shape text by removing our computed tail,
        /// searched from the END of the text, then trims the result.
        ///
        /// <para>An empty tail means the whole text is the name. Returns false when the shape no
        /// longer carries our tail at all, so nothing is saved that cannot be told apart from the
        /// computed suffix.</para>
        /// </summary>
        public static bool TryTypedName(string shapeText, string computedTail, out string name)
        {
            name = null;
            string shape = Normalize(shapeText);
            string tail = Normalize(computedTail);
            // An empty tail needs no search, so the name is the whole normalized text, not
            // trimmed.
            if (tail.Length == 0)
            {
                name = shape;
                return true;
            }
            // LastIndexOf, not IndexOf: the tail is at the end of the shape, and an earlier
            // occurrence may sit inside the name itself.
            int start = shape.LastIndexOf(tail, StringComparison.Ordinal);
            if (start < 0)
            {
                return false;
            }
            // Text after the tail is kept, so anything typed past the tail is joined back onto the
            // name before the trim.
            string raw = shape.Substring(0, start) + shape.Substring(start + tail.Length);
            name = raw.Trim();
            return true;
        }

        /// <summary>
        /// Applies a completed edit to the model. Returns false when nothing changed
        /// (so the caller can skip the save dirty-stamp).
        ///
        /// <para>For the growth captions and the value-line label the shape text is taken whole.
        /// For the data-label values it is parsed as a figure and written back. For everything
        /// else the computed tail is stripped off the end of the shape text to recover the
        /// <i>typed name</i>, which becomes the authoritative label.</para>
        /// </summary>
        public static bool Apply(ChartModel model, ChartTextTarget target, int index,
            string shapeText, string renderedText, string computedTail = null)
        {
            return Apply(model, target, index, shapeText, renderedText, computedTail, out _);
        }

        /// <summary>
        /// As above; a text that cannot be read as an edit is reported through
        /// <paramref name="warning"/>. The empty string is the all-clear.
        /// </summary>
        public static bool Apply(ChartModel model, ChartTextTarget target, int index,
            string shapeText, string renderedText, string computedTail, out string warning)
        {
            return Apply(model, target, index, -1, shapeText, renderedText, computedTail, out warning);
        }

        /// <summary>
        /// <paramref name="series"/> travels beside the category index for the label-value targets and
        /// is ignored by every other one: only a label-value edit must know <i>which</i> series to
        /// rewrite.
        /// </summary>
        public static bool Apply(ChartModel model, ChartTextTarget target, int index, int series,
            string shapeText, string renderedText, string computedTail, out string warning)
        {
            warning = "";
            // A negative index is refused before anything else, so later steps only check the
            // upper bound.
            if (model == null || index < 0)
            {
                return false;
            }
            // Decide whether anything was typed by comparing the two WHOLE labels.
            if (!IsEdited(shapeText, renderedText))
            {
                return false;
            }
            if (target == ChartTextTarget.CagrLabel || target == ChartTextTarget.TotalGrowthLabel)
            {
                return ApplyGrowthCaption(model, target, index, shapeText);
            }
            if (target == ChartTextTarget.ValueLineLabel)
            {
                return ApplyValueLineLabel(model, index, shapeText, out warning);
            }
            if (target == ChartTextTarget.SegmentLabelValue
                || target == ChartTextTarget.TotalLabelValue)
            {
                return ApplyLabelValue(model, target, index, series, shapeText, out warning);
            }
            // Cell targets must carry our tail; without it we cannot tell the typed name from the
            // computed suffix, so nothing is saved.
            if (!TryTypedName(shapeText, computedTail, out string typed))
            {
                return false;
            }
            switch (target)
            {
                case ChartTextTarget.Category:
                    return ChartDataMutation.RenameCategory(model, index, typed);
                case ChartTextTarget.SeriesName:
                    return ChartDataMutation.RenameSeries(model, index, typed);
                case ChartTextTarget.YAxisTitle:
                    return ApplyAxisTitle(model.YAxis, typed);
                // XAxisTitle and any other target not handled above both land on the X axis.
                default:
                    return ApplyAxisTitle(model.XAxis, typed);
            }
        }

        /// <summary>
        /// A growth caption edit. The whole trimmed text becomes the arrow's caption override;
        /// emptied text clears the override.
        /// </summary>
        private static bool ApplyGrowthCaption(ChartModel model, ChartTextTarget target, int index,
            string shapeText)
        {
            string shape = Normalize(shapeText);
            string typed = shape.Trim();
            // Empty typed text (the cell emptied) clears the override.
            string resolved = typed.Length == 0 ? null : typed;
            if (target == ChartTextTarget.CagrLabel)
            {
                if (model.CagrArrows == null || index >= model.CagrArrows.Count)
                {
                    return false;
                }
                CagrArrow a = model.CagrArrows[index];
                if (Same(a.CaptionOverride, resolved))
                {
                    return false;
                }
                a.CaptionOverride = resolved;
                return true;
            }
            if (model.TotalGrowthArrows == null || index >= model.TotalGrowthArrows.Count)
            {
                return false;
            }
            TotalGrowthArrow tg = model.TotalGrowthArrows[index];
            if (Same(tg.CaptionOverride, resolved))
            {
                return false;
            }
            tg.CaptionOverride = resolved;
            return true;
        }

        /// <summary>
        /// A value-reference label edit. The text is parsed as a labelled figure; the line takes
        /// its value, decimals, prefix and suffix. A text that does not parse is reported through
        /// <paramref name="warning"/> and nothing is written.
        /// </summary>
        private static bool ApplyValueLineLabel(ChartModel model, int index, string shapeText,
            out string warning)
        {
            warning = "";
            var lines = model.ValueLineAnnotations;
            if (lines == null || index >= lines.Count)
            {
                return false;
            }
            var result = EditedLabelText.Parse(Normalize(shapeText));
            if (!result.TryGetEdit(out var edit))
            {
                warning = result.Message;
                return false;
            }
            var line = lines[index];
            ChartNumberFormat format = model.NumberFormat;
            // An empty typed prefix is stored as null, matching the null-means-none convention
            // compared by Same.
            string typedPrefix = edit.Prefix.Length == 0 ? null : edit.Prefix;
            string typedSuffix = TypedValueLineSuffix(line, format, edit.Suffix);
            int typedDecimals = edit.Decimals;
            // Values are compared exactly; an edit that only repeats the current value, decimals
            // and affixes returns false, so no dirty stamp is set.
            if (line.Value == edit.Value && line.LabelDecimals == typedDecimals
                && Same(line.Prefix, typedPrefix) && Same(line.Suffix, typedSuffix))
            {
                return false;
            }
            line.Value = edit.Value;
            line.LabelDecimals = typedDecimals;
            line.Prefix = typedPrefix;
            line.Suffix = typedSuffix;
            // Runs only after the line actually changed, so the legacy list is never resynced for
            // a no-op.
            ValueLineLevel.SyncLegacyList(model);
            return true;
        }

        /// <summary>
        /// The level a value-reference label edit types: true only when the text was edited and
        /// parses as a figure, whose value is returned in <paramref name="level"/>.
        /// </summary>
        public static bool TryTypedValueLineLevel(string shapeText, string renderedText, out double level)
        {
            level = 0d;
            if (!IsEdited(shapeText, renderedText))
            {
                return false;
            }
            if (!EditedLabelText.Parse(Normalize(shapeText)).TryGetEdit(out var edit))
            {
                return false;
            }
            level = edit.Value;
            return true;
        }

        /// <summary>
        /// Applies a completed <see cref="ChartTextTarget.SegmentLabelValue"/> /
        /// <see cref="ChartTextTarget.TotalLabelValue"/> edit through <see cref="LabelValueWriteBack"/>.
        /// A refused plan is reported through the out-parameter and nothing is written.
        /// </summary>
        private static bool ApplyLabelValue(ChartModel model, ChartTextTarget target, int cat,
            int series, string shapeText, out string warning)
        {
            warning = "";
            var parsed = EditedLabelText.Parse(Normalize(shapeText));
            if (!parsed.TryGetEdit(out var edit))
            {
                warning = parsed.Message;
                return false;
            }
            LabelWriteBackResult result;
            if (target == ChartTextTarget.SegmentLabelValue)
            {
                result = LabelValueWriteBack.ForSegmentLabel(model, cat, series, edit);
            }
            else if (series >= 0)
            {
                result = LabelValueWriteBack.ForBarTotalLabel(model, cat, series, edit);
            }
            else
            {
                result = LabelValueWriteBack.ForStackTotalLabel(model, cat, edit);
            }
            if (!result.TryGetPlan(out var plan))
            {
                warning = result.Message;
                return false;
            }
            // The plan decides the final return value, so a plan that changes nothing still
            // reports false.
            return plan.Apply();
        }

        /// <summary>The value-line suffix a typed caption implies: the line's own suffix when the
        /// typed one matches its rendered unit, none when it matches the default unit, otherwise
        /// the trimmed typed text (none when blank).</summary>
        private static string TypedValueLineSuffix(ValueLineAnnotation line, ChartNumberFormat format,
            string typed)
        {
            // Typing back the unit exactly as it is shown keeps the line's stored suffix rather
            // than baking the rendered text into it.
            if (string.Equals(typed, NumberLabelFormat.UnitSuffix(line.Suffix, format),
                    StringComparison.Ordinal))
            {
                return line.Suffix;
            }
            if (string.Equals(typed, NumberLabelFormat.UnitSuffix(null, format),
                    StringComparison.Ordinal))
            {
                return null;
            }
            return string.IsNullOrWhiteSpace(typed) ? null : typed.Trim();
        }

        /// <summary>Null-safe ordinal equality for caption overrides.</summary>
        private static bool Same(string a, string b)
        {
            // Null and empty count as equal here, so a null override and an empty one never
            // register as a change.
            return string.Equals(a ?? string.Empty, b ?? string.Empty, StringComparison.Ordinal);
        }

        private static bool ApplyAxisTitle(AxisStyle axis, string typed)
        {
            if (axis == null)
            {
                return false;
            }
            string trimmed = (typed ?? string.Empty).Trim();
            string resolved = trimmed.Length == 0 ? null : trimmed;
            // The title follows the same rule as captions: blank is stored as null and null equals
            // empty.
            if (string.Equals(axis.Title ?? string.Empty, resolved ?? string.Empty, StringComparison.Ordinal))
            {
                return false;
            }
            axis.Title = resolved;
            return true;
        }
    }
}
