/*
 * Unit tests for the chart model's label rules, in three groups: hidden-label records keyed by
 * feature strings such as "vlabel:2:0", the pending label-family resets, and writing an edited
 * label's number back into the chart data. Each test builds a ChartModel, usually from
 * CreateDefault for one chart type, calls the static rules and asserts the model's fields
 * afterwards. The write-back tests go through two helpers: Edit demands that the text parses to an
 * edit, and Accepted demands a plan with an empty message. A failure there points at the input
 * rather than at a later assertion. The refusals are listed as data and checked by one theory
 * against the message constants.
 */
using System.Collections.Generic;
using System.Linq;
using Bririto.Addin.Model;
using Xunit;

namespace Bririto.Addin.Tests
{
    public class ModelLabelTests
    {
        /// <summary>
        /// The second part is the category. The series is -1 when the string has no third part, as
        /// in "catlabel:3" or "totallabel:4", while "totallabel:4:1" keeps series 1.
        /// </summary>
        [Theory]
        [InlineData("vlabel:2:0", ChartLabelFamily.SegmentLabels, 2, 0)]
        [InlineData("catlabel:3", ChartLabelFamily.CategoryLabels, 3, -1)]
        [InlineData("totallabel:4", ChartLabelFamily.TotalLabels, 4, -1)]
        [InlineData("totallabel:4:1", ChartLabelFamily.TotalLabels, 4, 1)]
        public void HiddenLabel_TryParseFeature_ReadsFamilyAndCell(string feature, ChartLabelFamily family, int cat, int series)
        {
            Assert.True(HiddenLabelRules.TryParseFeature(feature, out var actualFamily, out int actualCat, out int actualSeries));
            // Comparing tuples checks all three outputs in one assertion and shows all of them
            // when it fails.
            Assert.Equal((family, cat, series), (actualFamily, actualCat, actualSeries));
        }

        /// <summary>
        /// Cases: null, blank, a value label without its series, negative indexes, a non-numeric
        /// index, too many parts, and "legend", which is not a family the parser accepts.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData(" ")]
        [InlineData("vlabel:2")]
        [InlineData("vlabel:-1:0")]
        [InlineData("catlabel:-1")]
        [InlineData("catlabel:x")]
        [InlineData("totallabel:1:2:3")]
        [InlineData("legend:1")]
        public void HiddenLabel_TryParseFeature_RefusesMalformed(string feature)
        {
            Assert.False(HiddenLabelRules.TryParseFeature(feature, out _, out _, out _));
            // Hide must refuse the same strings, so a malformed feature never enters a model's
            // hidden list.
            Assert.False(HiddenLabelRules.Hide(new ChartModel(), feature));
        }

        [Fact]
        public void HiddenLabel_Hide_IsIdempotentAndExact()
        {
            var model = new ChartModel();

            Assert.True(HiddenLabelRules.Hide(model, "totallabel:2"));
            // Hiding by family and indexes names the same cell as "totallabel:2", so it returns
            // false and adds no duplicate; a category of -1 is refused.
            Assert.False(HiddenLabelRules.Hide(model, ChartLabelFamily.TotalLabels, 2, -1));
            Assert.False(HiddenLabelRules.Hide(model, ChartLabelFamily.TotalLabels, -1, 0));

            Assert.True(HiddenLabelRules.IsHidden(model.HiddenLabels, "totallabel:2"));
            // Matching is exact: a record without a series does not hide the same cell with series
            // 0, nor the same indexes in another family.
            Assert.False(HiddenLabelRules.IsHidden(model.HiddenLabels, "totallabel:2:0"));
            Assert.False(HiddenLabelRules.IsHidden(model.HiddenLabels, ChartLabelFamily.CategoryLabels, 2, -1));
        }

        [Fact]
        public void HiddenLabel_ClearFamily_KeepsOtherFamiliesAndPrunesToNull()
        {
            var model = new ChartModel();
            HiddenLabelRules.Hide(model, "catlabel:1");
            HiddenLabelRules.Hide(model, "vlabel:1:0");

            HiddenLabelRules.ClearFamily(model, ChartLabelFamily.CategoryLabels);
            // Clearing the category family leaves only the value-label record.
            Assert.Equal(ChartLabelFamily.SegmentLabels, Assert.Single(model.HiddenLabels).Family);

            HiddenLabelRules.ClearFamily(model, ChartLabelFamily.SegmentLabels);
            // Once the last record is cleared, HiddenLabels becomes null rather than an empty
            // list.
            Assert.Null(model.HiddenLabels);
        }

        [Fact]
        public void HiddenLabel_FollowsCategoryAndSeriesDeletes()
        {
            var model = new ChartModel();
            HiddenLabelRules.Hide(model, "vlabel:1:0");
            HiddenLabelRules.Hide(model, "vlabel:3:2");
            HiddenLabelRules.Hide(model, "catlabel:3");

            // Trace: deleting category 1 drops "vlabel:1:0" and moves both category-3 records to
            // category 2. Deleting series 0 then moves the value label from series 2 to series 1.
            // The category label keeps series -1, giving (2, 1) and (2, -1).
            HiddenLabelRules.DeleteCategory(model, 1);
            HiddenLabelRules.DeleteSeries(model, 0);

            Assert.Equal(new[] { (2, 1), (2, -1) }, model.HiddenLabels.Select(hidden => (hidden.Cat, hidden.Series)));
        }

        [Fact]
        public void LabelFamilyReset_ResetsShownPendingFamiliesAndKeepsHiddenOnesAsRequested()
        {
            var model = ChartModel.CreateDefault(BriritoChartType.ClusteredColumn);
            model.CategoryLabelResetPending = true;
            model.YAxisResetPending = true;
            model.CatLabels = new TextStyle { Bold = true };
            model.CategoryLabelStyles = new List<LabelStyleOverride> { new LabelStyleOverride { Cat = 1, Size = 9 } };
            HiddenLabelRules.Hide(model, "catlabel:1");
            HiddenLabelRules.Hide(model, "totallabel:0");

            // True means a pending family was reset. The category family was pending and is shown,
            // so its style, its per-category overrides and its hidden record all go, and its flag
            // clears.
            Assert.True(LabelFamilyReset.ApplyPendingResets(model));

            Assert.Null(model.CatLabels);
            Assert.Null(model.CategoryLabelStyles);
            Assert.False(model.CategoryLabelResetPending);
            // The total-label record stays because that family was never marked pending.
            Assert.Equal(ChartLabelFamily.TotalLabels, Assert.Single(model.HiddenLabels).Family);
            // Value labels, the Y axis and gridlines are off on a new clustered column chart: only
            // the requested one waits to be shown.
            Assert.True(model.YAxisResetPending);
            // Flags that were never set stay false; resetting one family raises no others.
            Assert.False(model.SegmentLabelResetPending || model.GridlineResetPending);
            Assert.False(model.TotalLabelResetPending || model.LegendResetPending);

            // Shown and styled later, a family nobody asked to reset keeps its styling.
            model.ShowValueLabels = true;
            model.VLabels = new TextStyle { Bold = true };
            // False because no flag is pending: showing and styling value labels does not by
            // itself request a reset, so VLabels keeps Bold.
            Assert.False(LabelFamilyReset.ApplyPendingResets(model));
            Assert.True(model.VLabels.Bold);
        }

        [Fact]
        public void LabelFamilyReset_NothingPending_ChangesNothing()
        {
            var model = ChartModel.CreateDefault(BriritoChartType.Line);
            model.ShowYAxis = true;
            model.ShowGridlines = true;

            // A line chart with the Y axis and gridlines shown but no flag set is left as it is. A
            // null model also gives false rather than an exception.
            Assert.False(LabelFamilyReset.ApplyPendingResets(model));
            Assert.False(LabelFamilyReset.ApplyPendingResets(null));
        }

        [Fact]
        public void LabelFamilyReset_Legend_ReturnsToTheTypesDefault()
        {
            var model = ChartModel.CreateDefault(BriritoChartType.StackedColumn);
            model.LegendPos = "B";
            model.LegendBoxWidthPct = 20;
            model.LegendLabels = new TextStyle();

            // The stacked column legend returns to position "TR", the vertical box width and no
            // label style, and it stays shown.
            LabelFamilyReset.ResetToDefaults(model, ChartLabelFamily.Legend);

            Assert.Equal(("TR", ChartModel.VerticalLegendBoxWidthPct), (model.LegendPos, model.LegendBoxWidthPct));
            Assert.Null(model.LegendLabels);
            Assert.True(model.ShowLegend);
        }

        /// <summary>
        /// Parses the text and fails the test unless it yields an edit.
        /// </summary>
        private static LabelTextEdit Edit(string text)
        {
            Assert.True(EditedLabelText.Parse(text).TryGetEdit(out var edit));
            return edit;
        }

        private static LabelWriteBackPlan Accepted(LabelWriteBackResult result)
        {
            // The message is passed to Assert.True, so a refused plan shows its reason in the
            // failure output.
            Assert.True(result.TryGetPlan(out var plan), result.Message);
            Assert.Equal("", result.Message);
            return plan;
        }

        [Fact]
        public void LabelWriteBack_SegmentLabel_WritesTheCellAndItsDecimals()
        {
            var model = ChartModel.CreateDefault(BriritoChartType.ClusteredColumn);

            // Editing category 1 of series 0 to "7.25" gives one cell. Apply writes 7.25 into
            // Series[0].Values[1], and VLabels gets 2 decimals from the two typed digits and no
            // prefix or suffix.
            var plan = Accepted(LabelValueWriteBack.ForSegmentLabel(model, 1, 0, Edit("7.25")));

            Assert.Equal((1, 0, 7.25), (Assert.Single(plan.Cells).Cat, plan.Cells[0].Series, plan.Cells[0].Value));
            Assert.True(plan.Apply());
            Assert.Equal(7.25, model.Series[0].Values[1]);
            Assert.Equal((null, null, 2), (model.VLabels.Prefix, model.VLabels.Suffix, model.VLabels.Decimals));
        }

        [Fact]
        public void LabelWriteBack_SegmentLabel_UndoesTheExponentAndKeepsTypedAffixes()
        {
            var model = ChartModel.CreateDefault(BriritoChartType.Line);
            model.VLabels = new TextStyle { Exponent = 3 };

            // With Exponent 3, "$2.5 k" becomes 2.5 × 10³ = 2500. The "$" and the "k" are kept as
            // prefix and suffix, and "2.5" gives 1 decimal.
            var plan = Accepted(LabelValueWriteBack.ForSegmentLabel(model, 0, 1, Edit("$2.5 k")));

            Assert.Equal(2500, Assert.Single(plan.Cells).Value);
            Assert.Equal(("$", "k", 1), (plan.Prefix, plan.Suffix, plan.Decimals));
        }

        [Fact]
        public void LabelWriteBack_StackTotal_ScalesEverySegment()
        {
            var model = ChartModel.CreateDefault(BriritoChartType.StackedColumn);

            // After Apply, the first category's segments read 30, 10 and 8, which sum to the typed
            // total of 48.
            var plan = Accepted(LabelValueWriteBack.ForStackTotalLabel(model, 0, Edit("48")));

            Assert.True(plan.Apply());
            // TotalLabels stays null, as the comment below says.
            Assert.Equal(new double?[] { 30, 10, 8 }, model.Series.Select(series => series.Values[0]));
            // Nothing about the styling changed, so no total label style was made.
            Assert.Null(model.TotalLabels);
        }

        /// <summary>
        /// Each row holds a chart type, a function that may alter the default model before
        /// proposing an edit, and the message expected. The rows cover a pie, an index past the
        /// data, a waterfall's running total, a bar total on a stacked chart, percent views, mixed
        /// signs, a zero total, an empty cell and a null edit.
        /// </summary>
        public static IEnumerable<object[]> RefusedEdits()
        {
            yield return Refusal(BriritoChartType.Pie, chart => LabelValueWriteBack.ForSegmentLabel(chart, 0, 0, Edit("5")), LabelValueWriteBack.UnsupportedChartMessage);
            yield return Refusal(BriritoChartType.Bar, chart => LabelValueWriteBack.ForSegmentLabel(chart, 3, 0, Edit("5")), LabelValueWriteBack.NoSuchLabelMessage);
            yield return Refusal(BriritoChartType.WaterfallUp, chart => LabelValueWriteBack.ForStackTotalLabel(chart, 4, Edit("5")), LabelValueWriteBack.WaterfallRunningTotalMessage);
            yield return Refusal(BriritoChartType.StackedColumn, chart => LabelValueWriteBack.ForBarTotalLabel(chart, 0, 0, Edit("5")), LabelValueWriteBack.NoSuchLabelMessage);
            yield return Refusal(BriritoChartType.StackedColumn, chart => { chart.ShowAsPercent = true; return LabelValueWriteBack.ForSegmentLabel(chart, 0, 0, Edit("5")); }, LabelValueWriteBack.PercentShareMessage);
            yield return Refusal(BriritoChartType.StackedColumn, chart => { chart.ShowAsPercent = true; return LabelValueWriteBack.ForStackTotalLabel(chart, 0, Edit("5")); }, LabelValueWriteBack.PercentTotalMessage);
            yield return Refusal(BriritoChartType.StackedColumn, chart => { chart.Series[1].Values[0] = -20; return LabelValueWriteBack.ForStackTotalLabel(chart, 0, Edit("5")); }, LabelValueWriteBack.MixedSignTotalMessage);
            yield return Refusal(BriritoChartType.StackedBar, chart => { chart.Series.ForEach(series => series.Values[0] = 0); return LabelValueWriteBack.ForStackTotalLabel(chart, 0, Edit("5")); }, LabelValueWriteBack.ZeroTotalMessage);
            yield return Refusal(BriritoChartType.ClusteredColumn, chart => { chart.Series[0].Values[0] = null; return LabelValueWriteBack.ForBarTotalLabel(chart, 0, 0, Edit("5")); }, LabelValueWriteBack.NoSuchLabelMessage);
            yield return Refusal(BriritoChartType.ClusteredColumn, chart => LabelValueWriteBack.ForSegmentLabel(chart, 0, 0, null), LabelValueWriteBack.NoSuchLabelMessage);
        }

        private static object[] Refusal(BriritoChartType type, System.Func<ChartModel, LabelWriteBackResult> propose, string message)
        {
            // MemberData needs each row as an object array in the theory's parameter order.
            return new object[] { type, propose, message };
        }

        [Theory]
        [MemberData(nameof(RefusedEdits))]
        public void LabelWriteBack_RefusesWithTheReason(BriritoChartType type, System.Func<ChartModel, LabelWriteBackResult> propose, string message)
        {
            // The model is built inside the theory, so each row's changes apply only to its own
            // fresh model.
            var model = ChartModel.CreateDefault(type);
            var result = propose(model);

            Assert.False(result.IsAccepted);
            Assert.Equal(message, result.Message);
        }

        [Fact]
        public void LabelWriteBack_Apply_RefusesACellThatNoLongerExists()
        {
            var model = ChartModel.CreateDefault(BriritoChartType.ClusteredColumn);
            var plan = Accepted(LabelValueWriteBack.ForSegmentLabel(model, 2, 0, Edit("9.5")));
            // Removing the planned cell after planning makes the plan stale.
            model.Series[0].Values.RemoveAt(2);

            // Apply then returns false, and VLabels stays null, so a failed apply leaves the label
            // style untouched.
            Assert.False(plan.Apply());
            Assert.Null(model.VLabels);
        }

        /// <summary>
        /// The edited text must hold exactly one number. "" and "Sales" have none, while "Q3 sales
        /// 120" has the digit in Q3 as well as 120.
        /// </summary>
        [Theory]
        [InlineData("", EditedLabelText.NoNumberMessage)]
        [InlineData("Sales", EditedLabelText.NoNumberMessage)]
        [InlineData("Q3 sales 120", EditedLabelText.TwoNumbersMessage)]
        public void EditedLabelText_RefusesTextWithoutOneNumber(string text, string message)
        {
            var result = EditedLabelText.Parse(text);
            Assert.False(result.IsAccepted);
            Assert.Equal(message, result.Message);
        }
    }
}
