using System;
using System.Collections.Generic;

namespace Bririto.Addin.Model
{
    // Everything a typed change to one value label has to land: the
    // datasheet values its number is stored through, and the text the
    // label family shows from now on.
    public sealed class LabelWriteBackPlan
    {
        private readonly ChartModel _model;
        private readonly List<LabelCellWrite> _cells;

        // The decimals value that leaves the count to the chart.
        internal const int InheritedDecimals = -1;

        // Built only through LabelValueWriteBack, which has checked
        // that every cell is really on the chart.
        internal LabelWriteBackPlan(ChartModel model,
                                    ChartLabelFamily family,
                                    List<LabelCellWrite> cells,
                                    string prefix, string suffix,
                                    int decimals)
        {
            _model = model;
            _cells = cells;
            Family = family;
            Prefix = prefix;
            Suffix = suffix;
            Decimals = decimals;
        }

        // Which label proposed this, and so which of the shared labels'
        // text the change belongs to.
        public ChartLabelFamily Family { get; }

        // The datasheet values to write.
        public IReadOnlyList<LabelCellWrite> Cells => _cells;

        // What the label reads after the change, as typed: the affix
        // exactly as it read before when that was left alone, and
        // null where the chart's number format goes on to add the
        // unit.
        public string Prefix { get; }
        public string Suffix { get; }

        // How many decimals the labels show once this lands. -1 takes
        // the chart's own count.
        public int Decimals { get; }

        // Writes the plan into the model. The model keeps one shared
        // text styling per label family, so the affixes and decimals
        // go to that styling. Returns whether anything changed.
        //   the datasheet values are written even when the styling
        //   already matched
        public bool Apply()
        {
            // All cells are checked in a pass of their own before any is written, so one cell
            // outside the chart refuses the whole plan with nothing changed. Checking inside the
            // write loop could leave a plan half applied.
            foreach (var cell in _cells)
            {
                // Every cell is checked against the chart's bounds
                // before anything is written.
                if (!HasCell(_model, cell.Cat, cell.Series))
                    return false;
            }

            bool values = false;
            foreach (var cell in _cells)
            {
                var current = _model.Series[cell.Series].Values[cell.Cat];
                // A blank cell always counts as a change, even when the plan writes the number the
                // label already showed.
                if (!current.HasValue || current.Value != cell.Value)
                {
                    _model.Series[cell.Series].Values[cell.Cat] =
                        cell.Value;
                    values = true;
                }
            }

            // Every family other than TotalLabels is stored through VLabels.
            var family = Family == ChartLabelFamily.TotalLabels
                ? _model.TotalLabels
                : _model.VLabels;
            // A family with no styling yet reads as no affixes and inherited decimals. A plan that
            // asks for just that creates no styling and reports only whether a value changed.
            if (Same(family?.Prefix, Prefix)
                && Same(family?.Suffix, Suffix)
                && (family?.Decimals ?? InheritedDecimals) == Decimals)
                    return values;

            // The styling is made only when something about it differs, so a value-only edit
            // leaves a chart without label styling as it was.
            family = EnsureFamilyStyle();
            family.Prefix = Prefix;
            family.Suffix = Suffix;
            family.Decimals = Decimals;
            // Returns true even when every datasheet value was already equal, because the styling
            // changed.
            return true;
        }

        // The shared text style the change is written through, made
        // when the chart has none yet for this family.
        private TextStyle EnsureFamilyStyle()
        {
            if (Family == ChartLabelFamily.TotalLabels)
                return Services.ChartInteractionPolicy
                    .EnsureTotalLabelStyle(_model);
            // The new style is stored on the model, so later passes find it.
            return _model.VLabels ?? (_model.VLabels = new TextStyle());
        }

        // The datasheet always holds one row per category; a series may
        // stop earlier.
        internal static bool HasCell(
            ChartModel model, int cat, int series)
        {
            // A null series entry or a null value list reads as no cell, not as an error.
            return series >= 0 && series < model.Series.Count
                && model.Series[series]?.Values != null
                && cat >= 0 && cat < model.Series[series].Values.Count;
        }

        // A missing affix and an empty one read alike.
        internal static bool Same(string a, string b)
        {
            // The comparison is ordinal, so a change of case or a differently composed character
            // counts as a change.
            return string.Equals(a ?? string.Empty,
                                 b ?? string.Empty,
                                 StringComparison.Ordinal);
        }
    }

    // The verdict on a typed change: the plan to apply, or the words
    // for why the label cannot take one.
    public sealed class LabelWriteBackResult
    {
        private readonly LabelWriteBackPlan _plan;

        private LabelWriteBackResult(LabelWriteBackPlan plan,
                                     string message)
        {
            _plan = plan;
            Message = message;
        }

        internal static LabelWriteBackResult Accepted(
            LabelWriteBackPlan plan)
        {
            // An accepted result carries an empty message, never null.
            return new LabelWriteBackResult(plan, "");
        }

        // The refused shape: no plan, only the reason.
        internal static LabelWriteBackResult Refused(string message)
        {
            return new LabelWriteBackResult(null, message);
        }

        /// <summary>
        /// Acceptance rests only on whether a plan is held.
        /// </summary>
        public bool IsAccepted => _plan != null;

        // Why it was refused; empty once accepted.
        public string Message { get; }

        public bool TryGetPlan(out LabelWriteBackPlan plan)
        {
            plan = _plan;
            return _plan != null;
        }
    }

    // Decides whether a typed label value is an edit of the chart and,
    // if it is, what it edits. A segment label shows what its own cell
    // holds, and a total label is the value the bar ends at. A total
    // that sums segments is written back by scaling every segment by
    // the same factor; a waterfall's running total and labels with no
    // datasheet value are refused.
    public static class LabelValueWriteBack
    {
        public const string NoSuchLabelMessage =
            "That label does not stand for a value on this chart";

        public const string UnsupportedChartMessage =
            "Labels on this chart type can only be changed in the datasheet";

        public const string PercentTotalMessage =
            "A 100% chart's total is always 100%, please edit its " +
            "segments instead";

        public const string PercentShareMessage =
            "This label shows a share of its category, please switch " +
            "the labels to Actual number to edit it";

        public const string ZeroTotalMessage =
            "A total of zero cannot be shared across its segments, " +
            "please edit them instead";

        public const string WaterfallRunningTotalMessage =
            "This column's total is a running level the chart works " +
            "out, please edit the columns it adds up instead";

        public const string MixedSignTotalMessage =
            "A total mixing positive and negative segments cannot be " +
            "shared across them, please edit them instead";

        public const string UnreadableValueMessage =
            "That number is too large for this chart, please fix " +
            "before updating";

        public const int MaxDecimals = 15;

        // A total of this size or smaller is refused along with an
        // exact zero: the factor it would scale the segments by is not
        // something the chart can be trusted to hold.
        private const double ZeroTotal = 1e-12;

        public static bool SupportsSegmentLabelEdit(BriritoChartType type)
        {
            switch (type)
            {
                case BriritoChartType.ClusteredColumn:
                case BriritoChartType.Bar:
                case BriritoChartType.StackedColumn:
                case BriritoChartType.StackedBar:
                case BriritoChartType.StackedArea:
                case BriritoChartType.Line:
                case BriritoChartType.Area:
                    return true;
                default:
                    return false;
            }
        }

        public static bool SupportsTotalLabelEdit(BriritoChartType type)
        {
            return TotalIsOneBar(type) || TotalIsCategorySum(type);
        }

        // Column and bar: the label is the value its one bar ends at.
        public static bool TotalIsOneBar(BriritoChartType type)
        {
            return type == BriritoChartType.ClusteredColumn
                || type == BriritoChartType.Bar;
        }

        // Where the label is the sum of the segments stacked to
        // reach it.
        public static bool TotalIsCategorySum(BriritoChartType type)
        {
            switch (type)
            {
                case BriritoChartType.StackedColumn:
                case BriritoChartType.StackedBar:
                case BriritoChartType.StackedArea:
                case BriritoChartType.WaterfallUp:
                case BriritoChartType.WaterfallDown:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsWaterfallRunningTotal(
            ChartModel model, int cat)
        {
            if (model == null || cat < 0)
                return false;
            if (model.Type != BriritoChartType.WaterfallUp
                && model.Type != BriritoChartType.WaterfallDown)
                return false;

            foreach (var item in WaterfallLayout.Build(
                model, model.Type == BriritoChartType.WaterfallDown))
            {
                if (item.CategoryIndex == cat)
                    return item.IsCalculatedTotal;
            }
            return false;
        }

        // What a shown value reads as once the label's exponent is
        // undone.
        public static double StoredValue(double displayed, int exponent)
        {
            // For example, with a normalized exponent of 3 a shown 2.5 reads as 2500.
            int e = NumberLabelFormat.NormalizeExponent(exponent);
            if (e == 0)
                return displayed;
            // A large exponent can overflow to infinity here; TryStore refuses that instead of
            // writing it.
            return displayed * Math.Pow(10, e);
        }

        public static LabelWriteBackResult ForSegmentLabel(
            ChartModel model, int cat, int series, LabelTextEdit edit)
        {
            if (!Usable(model, edit))
                return LabelWriteBackResult.Refused(NoSuchLabelMessage);
            if (!SupportsSegmentLabelEdit(model.Type))
                return LabelWriteBackResult.Refused(
                    UnsupportedChartMessage);
            if (!HasValue(model, cat, series))
                return LabelWriteBackResult.Refused(NoSuchLabelMessage);
            // On a 100% stack a segment label is editable only when the label mode normalizes to
            // "value". Any other mode shows a share, not the cell.
            if (IsPercentStacked(model)
                && !string.Equals(
                    PercentLabelModes.Normalize(
                        model.PercentLabelMode),
                    "value",
                    StringComparison.Ordinal))
            {
                return LabelWriteBackResult.Refused(PercentShareMessage);
            }

            var style = model.VLabels;
            // The segment labels' exponent decides how the typed number is scaled back.
            if (!TryStore(edit, style, out var stored))
                return LabelWriteBackResult.Refused(
                    UnreadableValueMessage);

            return Plan(model, ChartLabelFamily.SegmentLabels, style,
                edit, new List<LabelCellWrite>
                {
                    new LabelCellWrite(cat, series, stored)
                });
        }

        public static LabelWriteBackResult ForBarTotalLabel(
            ChartModel model, int cat, int series, LabelTextEdit edit)
        {
            if (!Usable(model, edit))
                return LabelWriteBackResult.Refused(NoSuchLabelMessage);
            if (!SupportsTotalLabelEdit(model.Type))
                return LabelWriteBackResult.Refused(
                    UnsupportedChartMessage);
            // Stacked and waterfall types pass SupportsTotalLabelEdit but are refused here. Their
            // totals go through ForStackTotalLabel.
            if (!TotalIsOneBar(model.Type) || !HasValue(
                model, cat, series))
            {
                return LabelWriteBackResult.Refused(NoSuchLabelMessage);
            }

            var style = model.TotalLabels;
            if (!TryStore(edit, style, out var stored))
                return LabelWriteBackResult.Refused(
                    UnreadableValueMessage);

            return Plan(model, ChartLabelFamily.TotalLabels, style,
                edit, new List<LabelCellWrite>
                {
                    new LabelCellWrite(cat, series, stored)
                });
        }

        public static LabelWriteBackResult ForStackTotalLabel(
            ChartModel model, int cat, LabelTextEdit edit)
        {
            if (!Usable(model, edit))
                return LabelWriteBackResult.Refused(NoSuchLabelMessage);
            if (!SupportsTotalLabelEdit(model.Type))
                return LabelWriteBackResult.Refused(
                    UnsupportedChartMessage);
            // Only the category bounds are checked here. A category whose cells are all blank goes
            // on to the zero-total refusal.
            if (!TotalIsCategorySum(model.Type) || cat < 0
                || cat >= model.Categories.Count)
            {
                return LabelWriteBackResult.Refused(NoSuchLabelMessage);
            }
            // Before the zero-total refusal: a 100% stack's total is
            // always 100%, so its total label has nothing to change.
            if (IsPercentStacked(model))
                return LabelWriteBackResult.Refused(PercentTotalMessage);
            if (IsWaterfallRunningTotal(model, cat))
                return LabelWriteBackResult.Refused(
                    WaterfallRunningTotalMessage);

            var style = model.TotalLabels;
            if (!TryStore(edit, style, out var storedTotal))
                return LabelWriteBackResult.Refused(
                    UnreadableValueMessage);

            // Blank cells are skipped in both loops, so they stay blank after the rescale.
            double oldTotal = 0;
            bool anyPositive = false;
            bool anyNegative = false;
            for (int s = 0; s < model.Series.Count; s++)
            {
                if (!HasValue(model, cat, s))
                    continue;
                // A stored NaN or infinity makes the total meaningless, so the label is treated as
                // standing for no value.
                double v = model.Series[s].Values[cat].Value;
                if (double.IsNaN(v) || double.IsInfinity(v))
                    return LabelWriteBackResult.Refused(
                        NoSuchLabelMessage);
                if (v > 0)
                    anyPositive = true;
                if (v < 0)
                    anyNegative = true;
                oldTotal += v;
            }
            // A total whose segments take both signs cannot be reached
            // by one rescale of every segment.
            if (anyPositive && anyNegative)
            {
                return LabelWriteBackResult.Refused(
                    MixedSignTotalMessage);
            }
            // Segments of 30 and 70 give a total of 100. Typing 150 gives a factor of 1.5, which
            // writes 45 and 105. Segments that are all zero give a zero total and are refused
            // here, since no factor can reach a new total from them.
            if (Math.Abs(oldTotal) <= ZeroTotal)
                return LabelWriteBackResult.Refused(ZeroTotalMessage);

            // A typed total of the opposite sign gives a negative factor and flips every segment's
            // sign.
            double factor = storedTotal / oldTotal;
            var cells = new List<LabelCellWrite>();
            for (int s = 0; s < model.Series.Count; s++)
            {
                if (!HasValue(model, cat, s))
                    continue;
                double v = model.Series[s].Values[cat].Value * factor;
                // The product can overflow even when both factors are finite, and then the whole
                // edit is refused.
                if (double.IsNaN(v) || double.IsInfinity(v))
                    return LabelWriteBackResult.Refused(
                        UnreadableValueMessage);
                cells.Add(new LabelCellWrite(cat, s, v));
            }

            return Plan(model, ChartLabelFamily.TotalLabels, style,
                edit, cells);
        }

        // A chart shown as 100% of a type that stacks to percentages.
        private static bool IsPercentStacked(ChartModel model)
        {
            return model.ShowAsPercent
                && PercentStacking.Supports(model.Type);
        }

        private static bool Usable(ChartModel model, LabelTextEdit edit)
        {
            return model != null && edit != null
                && model.Series != null && model.Categories != null;
        }

        // A blank or missing cell is a blank bar: there is no number
        // behind its label to be changed.
        private static bool HasValue(
            ChartModel model, int cat, int series)
        {
            // A negative category is left to HasCell's own bounds check.
            return cat < model.Categories.Count
                && LabelWriteBackPlan.HasCell(model, cat, series)
                && model.Series[series].Values[cat].HasValue;
        }

        private static bool TryStore(
            LabelTextEdit edit, TextStyle style, out double stored)
        {
            // With no styling the exponent is 0, so the typed number is stored as shown.
            stored = StoredValue(edit.Value, style?.Exponent ?? 0);
            if (double.IsNaN(stored) || double.IsInfinity(stored))
            {
                // Callers get 0, not the unusable number, when the store fails.
                stored = 0;
                return false;
            }
            return true;
        }

        // The typed text as the plan wants it written: an affix left
        // exactly as it was shown keeps what was stored, and a typed
        // one is stored trimmed of surrounding blanks.
        private static LabelWriteBackResult Plan(
            ChartModel model, ChartLabelFamily family,
            TextStyle style, LabelTextEdit edit,
            List<LabelCellWrite> cells)
        {
            return LabelWriteBackResult.Accepted(new LabelWriteBackPlan(
                model, family, cells,
                TypedPrefix(style, edit.Prefix),
                TypedSuffix(style, model.NumberFormat, edit.Suffix),
                TypedDecimals(style, model.Decimals,
                              edit.Decimals)));
        }

        // A prefix box left blank writes no prefix; being shown the
        // prefix that is already written, the edit keeps the stored
        // one rather than a copy of what it reads as.
        private static string TypedPrefix(TextStyle style, string typed)
        {
            // A prefix typed exactly as the label renders it keeps the stored prefix, including
            // null, so a rendered form is never written back over the stored one.
            if (string.Equals(typed,
                              NumberLabelFormat.PrefixText(
                                  style?.Prefix),
                              StringComparison.Ordinal))
            {
                return style?.Prefix;
            }
            return string.IsNullOrWhiteSpace(typed)
                ? null
                : typed.Trim();
        }

        private static string TypedSuffix(
            TextStyle style, ChartNumberFormat format, string typed)
        {
            if (string.Equals(typed,
                              NumberLabelFormat.UnitSuffix(
                                  style?.Suffix, format),
                              StringComparison.Ordinal))
            {
                return style?.Suffix;
            }
            // Text equal to the unit the number format adds on its own is stored as no suffix, so
            // the format keeps adding the unit rather than showing it twice.
            if (string.Equals(typed,
                              NumberLabelFormat.UnitSuffix(null, format),
                              StringComparison.Ordinal))
            {
                return null;
            }
            return string.IsNullOrWhiteSpace(typed)
                ? null
                : typed.Trim();
        }

        private static int TypedDecimals(
            TextStyle style, int chartDecimals, int typed)
        {
            // With nothing written (-1) and 2 chart decimals, typing 2 or fewer keeps -1, typing 3
            // stores 3, and typing 20 stores 15. Typing fewer decimals than are shown never lowers
            // the count.
            int written = style?.Decimals
                ?? LabelWriteBackPlan.InheritedDecimals;
            int shown = written >= 0 ? written : chartDecimals;
            if (typed <= shown)
                return written;
            return typed <= MaxDecimals ? typed : MaxDecimals;
        }
    }
}
