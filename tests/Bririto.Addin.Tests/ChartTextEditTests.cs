/*
 * Checks in-place label editing. ChartTextEdit builds and parses the tag placed on each editable
 * label, decides which rendered value labels can be edited, and writes typed text back into a
 * ChartModel. Apply takes the typed shape text, the text as last rendered, and the computed tail.
 * It strips the tail, compares with what was rendered, and changes the model only on a real edit,
 * returning a warning message where one applies. ChartTextEditCommit decides when typed text
 * should be harvested.
 */
using System.Collections.Generic;
using Bririto.Addin.Model;
using Bririto.Addin.Services;
using Xunit;

namespace Bririto.Addin.Tests
{
    // In-place label editing: the tag on each editable label, and the write-back of what was typed.
    public class ChartTextEditTests
    {
        [Fact]
        public void CategoryEdit_WritesTheTypedNameWithoutTheComputedTail()
        {
            // The default clustered-column model has categories 2025, 2026 and 2027, and two
            // series named Series 1 and Series 2 with values 4,5,7 and 2,3,5.
            ChartModel model = ChartModel.CreateDefault(BriritoChartType.ClusteredColumn);
            string tag = ChartTextEdit.Tag(ChartTextTarget.Category, 1);
            Assert.True(ChartTextEdit.TryParseTag(tag, out ChartTextTarget target, out int index));

            // The typed "FY 2026 +25%" loses the computed tail "+25%" and is trimmed, leaving "FY
            // 2026" for category 1.
            Assert.True(ChartTextEdit.Apply(model, target, index, "FY 2026 +25%", "2026 +25%", "+25%"));

            Assert.Equal(new List<string> { "2025", "FY 2026", "2027" }, model.Categories);
        }

        /// <summary>
        /// Only a segment label value keeps the series in its tag. Total and category tags drop the
        /// series argument.
        /// </summary>
        [Theory]
        [InlineData(ChartTextTarget.SegmentLabelValue, 3, 1, "text-vlabel:3:1")]
        [InlineData(ChartTextTarget.TotalLabelValue, 4, -1, "text-total:4")]
        [InlineData(ChartTextTarget.Category, 3, 1, "text-cat:3")]
        public void Tag_CarriesASeriesOnlyForLabelValues(ChartTextTarget target, int cat, int series, string expected)
        {
            Assert.Equal(expected, ChartTextEdit.Tag(target, cat, series));
        }

        [Fact]
        public void Tag_EveryTargetRoundTrips()
        {
            foreach (ChartTextTarget target in ChartTextEdit.Targets)
            {
                // Tag called without a series must parse back with series -1 for every target.
                Assert.True(ChartTextEdit.TryParseTag(ChartTextEdit.Tag(target, 7), out ChartTextTarget parsed, out int index, out int series));
                Assert.Equal((target, 7, -1), (parsed, index, series));
            }
        }

        /// <summary>
        /// Spaces around a number are accepted. An extra part, a non-number, a negative index, an
        /// empty series, an upper-case prefix and a null tag are rejected. On failure the outputs
        /// are reset to Category, -1 and -1.
        /// </summary>
        [Theory]
        [InlineData("text-vlabel:3:1", true, ChartTextTarget.SegmentLabelValue, 3, 1)]
        [InlineData("text-total: 4 ", true, ChartTextTarget.TotalLabelValue, 4, -1)]
        [InlineData("text-cat:3:1", false, ChartTextTarget.Category, -1, -1)]
        [InlineData("text-cat:x", false, ChartTextTarget.Category, -1, -1)]
        [InlineData("text-cat:-1", false, ChartTextTarget.Category, -1, -1)]
        [InlineData("text-vlabel:3:", false, ChartTextTarget.Category, -1, -1)]
        [InlineData("TEXT-CAT:1", false, ChartTextTarget.Category, -1, -1)]
        [InlineData(null, false, ChartTextTarget.Category, -1, -1)]
        public void TryParseTag_AcceptsOnlyWellFormedTags(string tag, bool ok, ChartTextTarget target, int index, int series)
        {
            Assert.Equal(ok, ChartTextEdit.TryParseTag(tag, out ChartTextTarget t, out int i, out int s));
            Assert.Equal((target, index, series), (t, i, s));
        }

        /// <summary>
        /// On clustered columns, a total label needs a category and a series. On stacked columns,
        /// it takes the category alone. Pie value labels, category labels and a one-part line
        /// vlabel are refused, with the outputs reset to SegmentLabelValue, -1 and -1.
        /// </summary>
        [Theory]
        [InlineData(BriritoChartType.ClusteredColumn, "vlabel:1:0", true, ChartTextTarget.SegmentLabelValue, 1, 0)]
        [InlineData(BriritoChartType.ClusteredColumn, "totallabel:1:0", true, ChartTextTarget.TotalLabelValue, 1, 0)]
        [InlineData(BriritoChartType.ClusteredColumn, "totallabel:1", false, ChartTextTarget.SegmentLabelValue, -1, -1)]
        [InlineData(BriritoChartType.StackedColumn, "totallabel:2", true, ChartTextTarget.TotalLabelValue, 2, -1)]
        [InlineData(BriritoChartType.StackedColumn, "totallabel:2:0", false, ChartTextTarget.SegmentLabelValue, -1, -1)]
        [InlineData(BriritoChartType.Pie, "vlabel:0:0", false, ChartTextTarget.SegmentLabelValue, -1, -1)]
        [InlineData(BriritoChartType.ClusteredColumn, "catlabel:1", false, ChartTextTarget.SegmentLabelValue, -1, -1)]
        [InlineData(BriritoChartType.Line, "vlabel:0", false, ChartTextTarget.SegmentLabelValue, -1, -1)]
        public void TryLabelValueTag_SeatsOneEditableValue(
            BriritoChartType type, string feature, bool ok, ChartTextTarget target, int cat, int series)
        {
            Assert.Equal(ok, ChartTextEdit.TryLabelValueTag(type, feature, out ChartTextTarget t, out int c, out int s));
            Assert.Equal((target, cat, series), (t, c, s));
        }

        /// <summary>
        /// Only the last occurrence of the tail is removed, and the result is trimmed at its ends:
        /// "A +10% typed" keeps its double space. An empty tail only trims, including the CR and
        /// LF. Text without the tail is refused and returns null.
        /// </summary>
        [Theory]
        [InlineData("North +10% region +10%", "+10%", true, "North +10% region")]
        [InlineData("A +10% typed", "+10%", true, "A  typed")]
        [InlineData(" Sales\r\n", "", true, "Sales")]
        [InlineData("Sales", "+10%", false, null)]
        public void TryTypedName_StripsTheLastComputedTail(string shapeText, string tail, bool ok, string name)
        {
            Assert.Equal(ok, ChartTextEdit.TryTypedName(shapeText, tail, out string typed));
            Assert.Equal(name, typed);
        }

        /// <summary>
        /// Row one strips "+4%" and leaves nothing, so category 0 resets to "Cat 1". A typed text
        /// equal to the rendered one, a missing tail, or an index outside 0 to 2 changes nothing. A
        /// blank series name is refused.
        /// </summary>
        [Theory]
        [InlineData(ChartTextTarget.Category, 0, "  +4%", "2025 +4%", "+4%", true, "Cat 1|2026|2027")]
        [InlineData(ChartTextTarget.Category, 0, "2025 ", "2025", null, false, "2025|2026|2027")]
        [InlineData(ChartTextTarget.Category, 0, "Totally new", "2025 +4%", "+4%", false, "2025|2026|2027")]
        [InlineData(ChartTextTarget.Category, 3, "New", "Old", null, false, "2025|2026|2027")]
        [InlineData(ChartTextTarget.Category, -1, "New", "Old", null, false, "2025|2026|2027")]
        [InlineData(ChartTextTarget.SeriesName, 1, "Costs", "Series 2", null, true, "Series 1|Costs")]
        [InlineData(ChartTextTarget.SeriesName, 1, " ", "Series 2", null, false, "Series 1|Series 2")]
        public void CellEdit_RenamesCategoryOrSeries(ChartTextTarget target, int index, string shapeText, string rendered,
            string tail, bool changed, string names)
        {
            ChartModel model = ChartModel.CreateDefault(BriritoChartType.ClusteredColumn);

            Assert.Equal(changed, ChartTextEdit.Apply(model, target, index, shapeText, rendered, tail));

            // Series names are compared for SeriesName edits and categories otherwise, joined with
            // "|".
            var actual = target == ChartTextTarget.SeriesName
                ? model.Series.ConvertAll(s => s.Name)
                : model.Categories;
            Assert.Equal(names, string.Join("|", actual));
        }

        [Theory]
        [InlineData(ChartTextTarget.YAxisTitle, "Revenue (m)", true, "Revenue (m)", null)]
        [InlineData(ChartTextTarget.XAxisTitle, " Year ", true, null, "Year")]
        [InlineData(ChartTextTarget.CagrLabel, " +5% p.a. ", true, "+5% p.a.", null)]
        [InlineData(ChartTextTarget.CagrLabel, "\r\n", false, null, null)]
        [InlineData(ChartTextTarget.TotalGrowthLabel, "Up 40%", true, null, "Up 40%")]
        public void TitleAndCaptionEdits_TakeTheWholeText(ChartTextTarget target, string shapeText, bool changed,
            string first, string second)
        {
            // A Scatter default has axis objects, unlike the clustered column in
            // AxisTitleEdit_OnAChartWithoutAxisStyle_ChangesNothing. One arrow of each kind gives
            // the captions a target at index 0.
            ChartModel model = ChartModel.CreateDefault(BriritoChartType.Scatter);
            model.CagrArrows = new List<CagrArrow> { new CagrArrow() };
            model.TotalGrowthArrows = new List<TotalGrowthArrow> { new TotalGrowthArrow() };

            // Titles and captions take the whole trimmed text with an empty tail. A text of only
            // CR and LF is refused.
            Assert.Equal(changed, ChartTextEdit.Apply(model, target, 0, shapeText, "+4%", ""));

            bool axis = target == ChartTextTarget.YAxisTitle || target == ChartTextTarget.XAxisTitle;
            Assert.Equal(first, axis ? model.YAxis.Title : model.CagrArrows[0].CaptionOverride);
            Assert.Equal(second, axis ? model.XAxis.Title : model.TotalGrowthArrows[0].CaptionOverride);
            if (!axis)
            {
                // Each list holds one arrow, so index 1 is refused.
                Assert.False(ChartTextEdit.Apply(model, target, 1, "Other", "+4%", ""));
            }
        }

        [Fact]
        public void AxisTitleEdit_OnAChartWithoutAxisStyle_ChangesNothing()
        {
            ChartModel model = ChartModel.CreateDefault(BriritoChartType.ClusteredColumn);
            Assert.Null(model.YAxis);
            Assert.False(ChartTextEdit.Apply(model, ChartTextTarget.YAxisTitle, 0, "Revenue", "", ""));
        }

        /// <summary>
        /// "Target 12.5 units" yields value 12.5, 1 decimal, prefix "Target " with its trailing
        /// space, and suffix "units". A bare "10" keeps 0 decimals and no prefix or suffix.
        /// "Level\n10" changes nothing, and text with no number is refused with NoNumberMessage.
        /// </summary>
        [Theory]
        [InlineData("Target 12.5 units", true, "", 12.5, 1, "Target ", "units")]
        [InlineData("10", true, "", 10, 0, null, null)]
        [InlineData("Level\n10", false, "", 10, -1, null, null)]
        [InlineData("Target", false, EditedLabelText.NoNumberMessage, 10, -1, null, null)]
        public void ValueLineLabelEdit_ParsesTheTypedFigure(string shapeText, bool changed, string warning,
            double value, int decimals, string prefix, string suffix)
        {
            ChartModel model = ChartModel.CreateDefault(BriritoChartType.ClusteredColumn);
            model.ValueLineAnnotations = new List<ValueLineAnnotation> { new ValueLineAnnotation { Value = 10 } };

            Assert.Equal(changed, ChartTextEdit.Apply(model, ChartTextTarget.ValueLineLabel, 0, shapeText, "Level 10", null, out string message));

            ValueLineAnnotation line = model.ValueLineAnnotations[0];
            Assert.Equal(warning, message);
            Assert.Equal((value, decimals, prefix, suffix), (line.Value, line.LabelDecimals, line.Prefix, line.Suffix));
            // ValueLines is filled with the new value only when the edit applies; otherwise it
            // stays null.
            Assert.Equal(changed ? new List<double> { value } : null, model.ValueLines);
        }

        /// <summary>
        /// The clustered default holds 4,5,7 and 2,3,5, so segment (1,0) becomes 9 and total (2,1)
        /// becomes 6, with the "$" accepted. The stacked default has three categories, so category
        /// 3 has no label. "abc" gets NoNumberMessage.
        /// </summary>
        [Theory]
        [InlineData(BriritoChartType.ClusteredColumn, ChartTextTarget.SegmentLabelValue, 1, 0, "9", true, "", "4|9|7;2|3|5")]
        [InlineData(BriritoChartType.ClusteredColumn, ChartTextTarget.TotalLabelValue, 2, 1, "$6", true, "", "4|5|7;2|3|6")]
        [InlineData(BriritoChartType.StackedColumn, ChartTextTarget.TotalLabelValue, 3, -1, "48", false, LabelValueWriteBack.NoSuchLabelMessage, "15|22|35;5|4|7;4|5|4")]
        [InlineData(BriritoChartType.ClusteredColumn, ChartTextTarget.SegmentLabelValue, 0, 0, "abc", false, EditedLabelText.NoNumberMessage, "4|5|7;2|3|5")]
        public void LabelValueEdit_WritesTheDatasheet(BriritoChartType type, ChartTextTarget target, int cat, int series,
            string shapeText, bool changed, string warning, string values)
        {
            ChartModel model = ChartModel.CreateDefault(type);

            Assert.Equal(changed, ChartTextEdit.Apply(model, target, cat, series, shapeText, "0", null, out string message));

            Assert.Equal(warning, message);
            Assert.Equal(values, string.Join(";", model.Series.ConvertAll(s => string.Join("|", s.Values))));
        }

        /// <summary>
        /// Harvest when no label is armed, or when the caret has moved to another label, even after
        /// a commit. In the armed label, harvest only once the text holds a CR, vertical tab or tab
        /// and no commit has happened yet.
        /// </summary>
        [Theory]
        [InlineData(null, "text-cat:1", "", false, true)]
        [InlineData("text-cat:1", "text-cat:2", "", true, true)]
        [InlineData("text-cat:1", "text-cat:1", "Sales", false, false)]
        [InlineData("text-cat:1", "text-cat:1", "Sales\r", false, true)]
        [InlineData("text-cat:1", "text-cat:1", "Sa\vles", false, true)]
        [InlineData("text-cat:1", "text-cat:1", "\tSales", false, true)]
        [InlineData("text-cat:1", "text-cat:1", "Sales\r", true, false)]
        public void ShouldHarvest_WaitsForACommitKeyInTheArmedLabel(string armed, string caret, string text,
            bool committed, bool expected)
        {
            Assert.Equal(expected, ChartTextEditCommit.ShouldHarvest(armed, caret, text, committed));
        }
    }
}
