/*
 * Pins down the string protocol that names clickable chart parts. Rendering tags a hit target with
 * a feature such as "cagr:0" or "gantt-row:4", and ChartInteractionPolicy turns that text into a
 * route, a hit priority, a parsed index or tier, a popup placement and edits on a ChartModel. The
 * parser tests also fix the fallback values each out parameter holds on failure. The deletion,
 * restore and new-annotation tests build a column chart with one of each annotation through
 * AnnotatedColumnChart and read the results back through Counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Bririto.Addin.Model;
using Bririto.Addin.Rendering;
using Bririto.Addin.Services;
using Xunit;

namespace Bririto.Addin.Tests
{
    // The feature-name rules that route a click or a right-click on a chart to its panel or menu.
    public class InteractionPolicyTests
    {
        /// <summary>
        /// A longer prefix has to win over a shorter one, so "cagr-label:0" reaches CagrLabel
        /// rather than Cagr. A family that needs an index, such as "legendswatch" without one or
        /// "level-difference:x", goes to ExplicitUnavailable rather than falling back to the whole
        /// chart. A null feature means the chart as a whole. "level-difference-lines" routes the
        /// same with or without an index, and "gantt-today" shares the scale panel.
        /// </summary>
        [Theory]
        [InlineData(null, FeatureRoute.ChartWide)]
        [InlineData("chartoutline", FeatureRoute.ChartWide)]
        [InlineData("vlabel:1:0", FeatureRoute.SegmentLabels)]
        [InlineData("totallabel", FeatureRoute.TotalLabels)]
        [InlineData("catlabel:2", FeatureRoute.CategoryLabels)]
        [InlineData("legend", FeatureRoute.Legend)]
        [InlineData("legendswatch:1", FeatureRoute.LegendSwatch)]
        [InlineData("legendswatch", FeatureRoute.ExplicitUnavailable)]
        [InlineData("yaxis", FeatureRoute.YAxis)]
        [InlineData("xaxis", FeatureRoute.XAxis)]
        [InlineData("cagr-label:0", FeatureRoute.CagrLabel)]
        [InlineData("cagr:0", FeatureRoute.Cagr)]
        [InlineData("total-growth-label:1", FeatureRoute.TotalGrowthLabel)]
        [InlineData("total-growth:1", FeatureRoute.TotalGrowth)]
        [InlineData("connector:0", FeatureRoute.SeriesConnector)]
        [InlineData("value-line-label:2", FeatureRoute.ValueLineLabel)]
        [InlineData("value-line:2", FeatureRoute.ValueLine)]
        [InlineData("level-difference-lines", FeatureRoute.LevelDifferenceLines)]
        [InlineData("level-difference-lines:3", FeatureRoute.LevelDifferenceLines)]
        [InlineData("level-difference-label:3", FeatureRoute.LevelDifferenceLabel)]
        [InlineData("level-difference:3", FeatureRoute.LevelDifference)]
        [InlineData("level-difference:x", FeatureRoute.ExplicitUnavailable)]
        [InlineData("gridline", FeatureRoute.Gridlines)]
        [InlineData("cell:0:1", FeatureRoute.DataElement)]
        [InlineData("gantt-scale:months", FeatureRoute.GanttScale)]
        [InlineData("gantt-today", FeatureRoute.GanttScale)]
        [InlineData("gantt-weekend", FeatureRoute.GanttWeekend)]
        [InlineData("gantt-row:4", FeatureRoute.GanttRow)]
        [InlineData("gantt-milestone:0", FeatureRoute.GanttMilestone)]
        [InlineData("gantt-bracket:0", FeatureRoute.GanttBracket)]
        [InlineData("gantt-shade:0", FeatureRoute.GanttShade)]
        [InlineData("gantt-bar:0", FeatureRoute.GanttBar)]
        [InlineData("gantt-separator:1", FeatureRoute.GanttSeparator)]
        [InlineData("gantt-activity:header", FeatureRoute.GanttActivityColumn)]
        [InlineData("gantt-responsible:2", FeatureRoute.GanttResponsibleColumn)]
        [InlineData("gantt-remark:2", FeatureRoute.GanttRemarkColumn)]
        public void Route_SendsEachFeatureFamilyToItsPanel(string feature, FeatureRoute expected)
        {
            Assert.Equal(expected, ChartInteractionPolicy.Route(feature));
        }

        /// <summary>
        /// Spaces around the number are accepted (" 5 " parses as 5). A negative value is rejected,
        /// and so is 2147483648, one past int.MaxValue, which must not wrap. A look-alike prefix
        /// such as "gantt-rows" is rejected too.
        /// </summary>
        [Theory]
        [InlineData("gantt-row: 5 ", true, 5)]
        [InlineData("gantt-row:-1", false, -1)]
        [InlineData("gantt-row:2147483648", false, -1)]
        [InlineData("gantt-rows:1", false, -1)]
        [InlineData(null, false, -1)]
        public void IndexedFeature_AcceptsOnlyNonNegativeIntegers(string feature, bool ok, int index)
        {
            Assert.Equal(ok, ChartInteractionPolicy.TryParseGanttRowFeature(feature, out int parsed));
            // On any failure the out index is -1, never a partly parsed value.
            Assert.Equal(index, parsed);
        }

        /// <summary>
        /// An unknown tier word and a missing ":token" both fail and leave Months in the out value,
        /// so a caller must check the bool rather than trust the tier.
        /// </summary>
        [Theory]
        [InlineData("gantt-scale:fortnights", false, GanttScaleTier.Months)]
        [InlineData("gantt-scale", false, GanttScaleTier.Months)]
        public void ScaleFeature_ParsesTierTokens(string feature, bool ok, GanttScaleTier tier)
        {
            Assert.Equal(ok, ChartInteractionPolicy.TryParseGanttScaleFeature(feature, out GanttScaleTier parsed));
            Assert.Equal(tier, parsed);
        }

        [Fact]
        public void ScaleFeature_EveryTierRoundTrips()
        {
            // Every enum member must have a feature text that parses back to itself, so a new tier
            // added without a token fails here.
            foreach (GanttScaleTier tier in Enum.GetValues(typeof(GanttScaleTier)))
            {
                string feature = ChartInteractionPolicy.GanttScaleFeature(tier);
                Assert.True(ChartInteractionPolicy.TryParseGanttScaleFeature(feature, out GanttScaleTier parsed), feature);
                Assert.Equal(tier, parsed);
            }
            // Fixes the text form: the prefix and a lower-case plural tier name.
            Assert.Equal("gantt-scale:quarters", ChartInteractionPolicy.GanttScaleFeature(GanttScaleTier.Quarters));
        }

        /// <summary>
        /// The word "header" is a valid row and parses as row -1. Unlike gantt-row, a leading space
        /// before it is rejected. Failure leaves Activity and -1.
        /// </summary>
        [Theory]
        [InlineData("gantt-remark:header", true, GanttTextColumn.Remark, -1)]
        [InlineData("gantt-responsible:4", true, GanttTextColumn.Responsible, 4)]
        [InlineData("gantt-activity:0", true, GanttTextColumn.Activity, 0)]
        [InlineData("gantt-activity: header", false, GanttTextColumn.Activity, -1)]
        public void TextColumnTarget_ParsesCellsAndHeaders(string feature, bool ok, GanttTextColumn column, int row)
        {
            Assert.Equal(ok, ChartInteractionPolicy.TryParseGanttTextColumnTarget(feature, out var parsedColumn, out int parsedRow));
            Assert.Equal(column, parsedColumn);
            Assert.Equal(row, parsedRow);
        }

        /// <summary>
        /// Only the four element families parse. A row feature fails and leaves Milestone with -1.
        /// </summary>
        [Theory]
        [InlineData("gantt-milestone:2", true, GanttElementKind.Milestone, 2)]
        [InlineData("gantt-bracket:0", true, GanttElementKind.Bracket, 0)]
        [InlineData("gantt-shade:3", true, GanttElementKind.Shade, 3)]
        [InlineData("gantt-bar:1", true, GanttElementKind.Bar, 1)]
        [InlineData("gantt-row:1", false, GanttElementKind.Milestone, -1)]
        public void ElementFeature_NamesKindAndIndex(string feature, bool ok, GanttElementKind kind, int index)
        {
            Assert.Equal(ok, ChartInteractionPolicy.TryParseGanttElementFeature(feature, out var parsedKind, out int parsedIndex));
            Assert.Equal(kind, parsedKind);
            Assert.Equal(index, parsedIndex);
        }

        /// <summary>
        /// The bare "level-difference-lines" counts as index 0. Caption features and the single
        /// "level-difference:n" form are not lines, so they fail with Cagr and -1.
        /// </summary>
        [Theory]
        [InlineData("level-difference-lines", true, GrowthArrowKind.LevelDifference, 0)]
        [InlineData("cagr:2", true, GrowthArrowKind.Cagr, 2)]
        [InlineData("total-growth:1", true, GrowthArrowKind.TotalGrowth, 1)]
        [InlineData("cagr-label:2", false, GrowthArrowKind.Cagr, -1)]
        [InlineData("level-difference:1", false, GrowthArrowKind.Cagr, -1)]
        public void GrowthLineFeature_NamesArrowKind(string feature, bool ok, GrowthArrowKind kind, int index)
        {
            Assert.Equal(ok, ChartInteractionPolicy.TryParseGrowthLineFeature(feature, out var parsedKind, out int parsedIndex));
            Assert.Equal(kind, parsedKind);
            Assert.Equal(index, parsedIndex);
        }

        /// <summary>
        /// A caption maps to the line it belongs to, and a line maps to itself. The bare
        /// "level-difference" falls back to "level-difference-lines:0". Value-line captions have no
        /// growth line, so they give null.
        /// </summary>
        [Theory]
        [InlineData("cagr-label:3", "cagr:3")]
        [InlineData("total-growth-label:1", "total-growth:1")]
        [InlineData("total-growth:4", "total-growth:4")]
        [InlineData("level-difference-label:2", "level-difference-lines:2")]
        [InlineData("level-difference", "level-difference-lines:0")]
        [InlineData("value-line-label:1", null)]
        public void GrowthLineFeatureFor_MapsLabelsToTheirLine(string feature, string expected)
        {
            Assert.Equal(expected, ChartInteractionPolicy.GrowthLineFeatureFor(feature));
        }

        /// <summary>
        /// When targets overlap, value lines, their captions and Gantt shades rank as elements and
        /// separators rank as rows. The legend and an empty feature get the lowest, chart-wide
        /// rank.
        /// </summary>
        [Theory]
        [InlineData("value-line-label:0", ChartInteractionPolicy.ElementHitPriority)]
        [InlineData("value-line:0", ChartInteractionPolicy.ElementHitPriority)]
        [InlineData("gantt-shade:1", ChartInteractionPolicy.ElementHitPriority)]
        [InlineData("gantt-separator:1", ChartInteractionPolicy.RowHitPriority)]
        [InlineData("legend", ChartInteractionPolicy.ChartHitPriority)]
        [InlineData("", ChartInteractionPolicy.ChartHitPriority)]
        public void HitPriority_RanksOverlappingTargets(string feature, int expected)
        {
            Assert.Equal(expected, ChartInteractionPolicy.HitPriority(feature));
        }

        /// <summary>
        /// With no anchor, or with a tiny one (0.5 by 0.5), the popup follows the cursor. A 10 by
        /// 10 shade does too. A 900 by 20 scale band does not, and neither does a 220 by 220 value
        /// label, while a 300 by 20 value label does.
        /// </summary>
        [Theory]
        [InlineData("vlabel:0:0", false, 0, 0, 0, 0, true)]
        [InlineData("vlabel:0:0", true, 0, 0, 0.5, 0.5, true)]
        [InlineData("gantt-shade:0", true, 0, 0, 10, 10, true)]
        [InlineData("gantt-scale:months", true, 0, 0, 900, 20, false)]
        [InlineData("vlabel:0:0", true, 0, 0, 300, 20, true)]
        [InlineData("vlabel:0:0", true, 0, 0, 220, 220, false)]
        public void PreferCursorPlacement_FollowsAnchorSizeAndFeature(
            string feature, bool hasAnchor, double left, double top, double right, double bottom, bool expected)
        {
            // The bounds constructor takes left, top, right, bottom. A null anchor is the
            // no-anchor case.
            ChartScreenBounds? anchor = hasAnchor ? new ChartScreenBounds(left, top, right, bottom) : (ChartScreenBounds?)null;
            Assert.Equal(expected, ChartInteractionPolicy.PreferCursorPlacement(feature, anchor));
        }

        /// <summary>
        /// A 200 by 16 legend gives a band of 4. Negative sizes still give 6, and a zero width
        /// gives 0.
        /// </summary>
        [Theory]
        [InlineData(200, 16, 4)]
        [InlineData(-200, -100, 6)]
        [InlineData(0, 50, 0)]
        public void LegendFrameBand_ShrinksForSmallLegends(double width, double height, double expected)
        {
            // Compared to 9 decimal places, because the band is a double.
            Assert.Equal(expected, ChartInteractionPolicy.LegendFrameBand(width, height), 9);
        }

        /// <summary>
        /// A point in the middle of the legend, or just past its right edge (201 against 200), is
        /// not a frame hit. Swapped edges (left 200, right 0) still count x = 3 as on the border. A
        /// box shrunk to the single point 10,10 counts that point as a hit.
        /// </summary>
        [Theory]
        [InlineData(100, 50, 0, 0, 200, 100, false)]
        [InlineData(201, 50, 0, 0, 200, 100, false)]
        [InlineData(3, 50, 200, 100, 0, 0, true)]
        [InlineData(10, 10, 10, 10, 10, 10, true)]
        public void IsWithinLegendFrame_HitsOnlyTheBorderBand(
            double x, double y, double left, double top, double right, double bottom, bool expected)
        {
            Assert.Equal(expected, ChartInteractionPolicy.IsWithinLegendFrame(x, y, left, top, right, bottom));
        }

        /// <summary>
        /// The two dates come back ordered with their time of day dropped, so 10 March 15:00 and 5
        /// March give 5 March to 10 March. Point mode collapses both to the earlier date.
        /// 2000-01-01 to 2099-12-31 is allowed, but one day more is TooLong. 9999-12-31 is
        /// accepted, and year 50 is flagged as outside the storable range.
        /// </summary>
        [Theory]
        [InlineData("2024-03-10T15:00:00", "2024-03-05", false, GanttSpanIssue.None, "2024-03-05", "2024-03-10")]
        [InlineData("2024-03-10", "2024-03-05", true, GanttSpanIssue.None, "2024-03-05", "2024-03-05")]
        [InlineData("2000-01-01", "2099-12-31", false, GanttSpanIssue.None, "2000-01-01", "2099-12-31")]
        [InlineData("2000-01-01", "2100-01-01", false, GanttSpanIssue.TooLong, "2000-01-01", "2100-01-01")]
        [InlineData("9999-12-31", "9999-12-31", false, GanttSpanIssue.None, "9999-12-31", "9999-12-31")]
        [InlineData("0050-06-01", "2000-01-01", false, GanttSpanIssue.OutOfStorableRange, "0050-06-01", "2000-01-01")]
        public void ValidateGanttSpan_OrdersAndLimitsEnteredDates(
            string start, string end, bool pointMode, GanttSpanIssue expected, string resolvedStart, string resolvedEnd)
        {
            GanttSpanIssue issue = ChartInteractionPolicy.ValidateGanttSpan(Date(start), Date(end), pointMode,
                out DateTime s, out DateTime e, out double startOa, out double endOa);

            // Even when an issue is reported, the ordered dates are still returned.
            Assert.Equal(expected, issue);
            Assert.Equal(Date(resolvedStart), s);
            Assert.Equal(Date(resolvedEnd), e);
            // The OA date outputs are checked only for a valid span. Only a valid span describes
            // as null; every issue has a message.
            if (expected == GanttSpanIssue.None)
            {
                Assert.Equal(s.ToOADate(), startOa);
                Assert.Equal(e.ToOADate(), endOa);
                Assert.Null(ChartInteractionPolicy.DescribeGanttSpanIssue(issue));
            }
            else
            {
                Assert.NotNull(ChartInteractionPolicy.DescribeGanttSpanIssue(issue));
            }
        }

        /// <summary>
        /// Spans are stored with start before end whichever order they are given. A milestone keeps
        /// only the earlier date: 40 then 30 stores 30. The setter fails for an index past the
        /// list, for a kind whose list the model lacks, and for -1. The element lookup fails once
        /// the chart is no longer a Gantt, even though the bracket is still in the model.
        /// </summary>
        [Fact]
        public void GanttElementSpan_IsStoredInOrderAndMilestonesKeepTheEarlierDate()
        {
            ChartModel model = new ChartModel
            {
                Type = BriritoChartType.Gantt,
                GanttBrackets = new List<GanttBracket> { new GanttBracket { Start = 1, End = 2 } },
                GanttMilestones = new List<GanttMilestone> { new GanttMilestone { Date = 5 } },
            };

            Assert.True(ChartInteractionPolicy.SetGanttElementSpan(model, GanttElementKind.Bracket, 0, 20, 10));
            Assert.True(ChartInteractionPolicy.TryGetGanttElementSpan(model, GanttElementKind.Bracket, 0, out double start, out double end));
            Assert.Equal((10d, 20d), (start, end));

            Assert.True(ChartInteractionPolicy.SetGanttElementSpan(model, GanttElementKind.Milestone, 0, 40, 30));
            Assert.True(ChartInteractionPolicy.TryGetGanttElementSpan(model, GanttElementKind.Milestone, 0, out start, out end));
            Assert.Equal((30d, 30d), (start, end));

            Assert.False(ChartInteractionPolicy.SetGanttElementSpan(model, GanttElementKind.Bracket, 1, 1, 2));
            Assert.False(ChartInteractionPolicy.SetGanttElementSpan(model, GanttElementKind.Shade, 0, 1, 2));
            Assert.False(ChartInteractionPolicy.HasGanttElement(model, GanttElementKind.Bracket, -1));
            model.Type = BriritoChartType.Line;
            Assert.False(ChartInteractionPolicy.HasGanttElement(model, GanttElementKind.Bracket, 0));
        }

        // The right-click "Delete Time Frame" item: the clicked tier, else the finest visible one;
        // automatic scales are switched off either way.
        [Theory]
        [InlineData(false, false, null, true, false, true)]
        [InlineData(false, false, GanttScaleTier.Months, true, true, false)]
        [InlineData(false, false, GanttScaleTier.Years, false, true, true)]
        [InlineData(true, false, GanttScaleTier.Years, true, true, true)]
        [InlineData(false, true, null, false, false, false)]
        [InlineData(true, true, null, true, false, false)]
        public void RemoveScaleTier_DropsClickedOrFinestTier(
            bool automatic, bool hideAll, GanttScaleTier? clicked, bool changed, bool weeksAfter, bool monthsAfter)
        {
            // The default options show weeks and months but not years.
            var scale = new GanttScaleOptions { AutomaticScales = automatic };
            if (hideAll)
            {
                scale.ShowMonths = false;
                scale.ShowWeeks = false;
            }

            // Clicking Years, which is hidden, changes nothing unless automatic scales were on.
            // Switching those off alone counts as a change. With nothing visible and no click, the
            // result is false unless automatic was on.
            Assert.Equal(changed, ChartInteractionPolicy.RemoveScaleTier(scale, clicked));
            Assert.False(scale.AutomaticScales);
            Assert.Equal(weeksAfter, scale.ShowWeeks);
            Assert.Equal(monthsAfter, scale.ShowMonths);
            Assert.False(scale.ShowYears);
        }

        /// <summary>
        /// "yaxis" is deletable but "xaxis" is not. A value label needs both indices, so "vlabel:0"
        /// does not get the element menu.
        /// </summary>
        [Theory]
        [InlineData("vlabel:1:0", true)]
        [InlineData("cagr-label:0", true)]
        [InlineData("total-growth:0", true)]
        [InlineData("value-line-label:0", true)]
        [InlineData("level-difference", true)]
        [InlineData("gridline", true)]
        [InlineData("yaxis", true)]
        [InlineData("xaxis", false)]
        [InlineData("vlabel:0", false)]
        public void IsDeletableElementFeature_ChoosesTheElementMenu(string feature, bool expected)
        {
            Assert.Equal(expected, ChartInteractionPolicy.IsDeletableElementFeature(feature));
        }

        // Delete hides a caption; the line it belongs to then offers "Add the text box back".
        [Theory]
        [InlineData("cagr-label:0", "cagr:0")]
        [InlineData("total-growth-label:0", "total-growth:0")]
        [InlineData("value-line-label:0", "value-line:0")]
        [InlineData("value-line-label:0", "value-line-label:0")]
        [InlineData("level-difference-label:0", "level-difference-lines:0")]
        [InlineData("level-difference-label:0", "level-difference:0")]
        public void DeleteCaption_ThenRestoreFromItsLine(string deleted, string restoredFrom)
        {
            // Before anything is hidden there is nothing to restore, so the restore item stays
            // off.
            ChartModel model = AnnotatedColumnChart();
            Assert.False(ChartInteractionPolicy.CanRestoreElement(model, restoredFrom));

            // A second delete of an already hidden caption reports no change.
            Assert.True(ChartInteractionPolicy.DeleteElement(model, deleted));
            Assert.False(ChartInteractionPolicy.DeleteElement(model, deleted));
            Assert.True(ChartInteractionPolicy.CanRestoreElement(model, restoredFrom));

            Assert.True(ChartInteractionPolicy.RestoreElement(model, restoredFrom));
            // Restoring is one-shot as well. Afterwards every list still holds one item, so hiding
            // a caption never removes its line.
            Assert.False(ChartInteractionPolicy.RestoreElement(model, restoredFrom));
            Assert.Equal((1, 1, 1, 1), Counts(model));
        }

        /// <summary>
        /// An index past the end of its list, such as "cagr:1" or "value-line:7", removes nothing
        /// and returns false. The bare "level-difference" removes the level-difference arrow.
        /// </summary>
        [Theory]
        [InlineData("cagr:0", 0, 1, 1, 1)]
        [InlineData("total-growth:0", 1, 0, 1, 1)]
        [InlineData("value-line:0", 1, 1, 0, 1)]
        [InlineData("level-difference-lines:0", 1, 1, 1, 0)]
        [InlineData("level-difference", 1, 1, 1, 0)]
        [InlineData("cagr:1", 1, 1, 1, 1)]
        [InlineData("value-line:7", 1, 1, 1, 1)]
        public void DeleteLine_RemovesTheElement(string feature, int cagr, int totalGrowth, int valueLines, int differences)
        {
            ChartModel model = AnnotatedColumnChart();
            // A delete is expected to succeed exactly when one of the four counts drops below 1.
            bool removed = (cagr, totalGrowth, valueLines, differences) != (1, 1, 1, 1);

            Assert.Equal(removed, ChartInteractionPolicy.DeleteElement(model, feature));
            Assert.Equal((cagr, totalGrowth, valueLines, differences), Counts(model));
            // The ValueLines list mirrors the annotations. It stays { 5 } unless the only value
            // line went, and then it becomes null.
            Assert.Equal(valueLines == 0 ? null : new List<double> { 5 }, model.ValueLines);
        }

        [Fact]
        public void DeleteSwitchesAndLabels_HideOnceThenReportNoChange()
        {
            ChartModel model = AnnotatedColumnChart();
            model.ShowGridlines = true;
            model.ShowYAxis = true;

            // Each feature hides once; the second call finds it already off and returns false.
            foreach (string feature in new[] { "gridline", "yaxis", "vlabel:1:0" })
            {
                Assert.True(ChartInteractionPolicy.DeleteElement(model, feature), feature);
                Assert.False(ChartInteractionPolicy.DeleteElement(model, feature), feature);
            }

            Assert.False(model.ShowGridlines);
            Assert.False(model.ShowYAxis);
            Assert.True(HiddenLabelRules.IsHidden(model.HiddenLabels, ChartLabelFamily.SegmentLabels, 1, 0));
            // A null model and a feature with no delete action, such as the legend, both return
            // false.
            Assert.False(ChartInteractionPolicy.DeleteElement(null, "gridline"));
            Assert.False(ChartInteractionPolicy.DeleteElement(model, "legend"));
        }

        /// <summary>
        /// The arrow runs from category 0 to the last category index. A clustered column chart uses
        /// series 0 while a line chart gives -1.
        /// </summary>
        [Theory]
        [InlineData(BriritoChartType.ClusteredColumn, 0, 2)]
        [InlineData(BriritoChartType.Line, -1, 3)]
        public void NewCagrArrow_SpansAllCategories(BriritoChartType type, int series, int toCat)
        {
            CagrArrow arrow = ChartInteractionPolicy.NewCagrArrow(ChartModel.CreateDefault(type));
            Assert.Equal((series, 0, toCat), (arrow.SeriesIndex, arrow.FromCat, arrow.ToCat));
        }

        [Fact]
        public void NewTotalGrowthArrow_NeedsASeriesAndAtLeastTwoCategories()
        {
            TotalGrowthArrow arrow = ChartInteractionPolicy.NewTotalGrowthArrow(ChartModel.CreateDefault(BriritoChartType.StackedBar));
            Assert.Equal((0, 0, 3), (arrow.SeriesIndex, arrow.FromCat, arrow.ToCat));

            // With one category and no series the arrow gets series -1 and ToCat 1, past the only
            // category.
            var empty = new ChartModel { Type = BriritoChartType.Line, Categories = new List<string> { "Only" } };
            arrow = ChartInteractionPolicy.NewTotalGrowthArrow(empty);
            Assert.Equal((-1, 0, 1), (arrow.SeriesIndex, arrow.FromCat, arrow.ToCat));
        }

        [Theory]
        [InlineData(BriritoChartType.ClusteredColumn, 4)]   // 26 / 6 = 4.33
        [InlineData(BriritoChartType.WaterfallUp, 5)]       // 21 / 4 = 5.25, the total's null skipped
        public void NewValueLine_StartsAtTheRoundedDataAverage(BriritoChartType type, double expected)
        {
            // The line always starts with an arrowhead.
            ValueLineAnnotation line = ChartInteractionPolicy.NewValueLine(ChartModel.CreateDefault(type));
            Assert.Equal(expected, line.Value);
            Assert.True(line.Arrowhead);
        }

        [Theory]
        [InlineData(BriritoChartType.ClusteredColumn, 0, 9)]  // 3 categories x (2 bars + 1) + 1 = 10 slots
        [InlineData(BriritoChartType.ClusteredColumn, 2, 7)]
        [InlineData(BriritoChartType.ClusteredColumn, 12, 0)]
        [InlineData(BriritoChartType.StackedColumn, 0, 6)]    // one bar per category: 7 slots
        public void NewLevelDifferenceArrow_TakesTheNextFreeSlot(BriritoChartType type, int existing, int slot)
        {
            ChartModel model = ChartModel.CreateDefault(type);
            for (int i = 0; i < existing; i++)
            {
                LevelDifferenceRules.Ensure(model).Add(new LevelDifferenceArrow());
            }

            LevelDifferenceArrow arrow = ChartInteractionPolicy.NewLevelDifferenceArrow(model);
            // The new arrow always joins categories 0 and 1 of series 0. Its slot counts down from
            // the top free slot: 10 slots with 2 arrows gives 10 - 1 - 2 = 7, and 12 arrows floor
            // at 0.
            Assert.Equal((0, 0, 1, slot), (arrow.SeriesIndex, arrow.FromCat, arrow.ToCat, arrow.ArrowSlot));

            // With no categories there is no slot, which gives -1.
            model.Categories.Clear();
            Assert.Equal(-1, ChartInteractionPolicy.NewLevelDifferenceArrow(model).ArrowSlot);
        }

        /// <summary>
        /// Has one of each annotation, built by the same New* methods under test. SyncLegacyList
        /// mirrors the value line into ValueLines. Ensure supplies the level-difference list the
        /// arrow is added to.
        /// </summary>
        private static ChartModel AnnotatedColumnChart()
        {
            ChartModel model = ChartModel.CreateDefault(BriritoChartType.ClusteredColumn);
            model.CagrArrows = new List<CagrArrow> { ChartInteractionPolicy.NewCagrArrow(model) };
            model.TotalGrowthArrows = new List<TotalGrowthArrow> { ChartInteractionPolicy.NewTotalGrowthArrow(model) };
            model.ValueLineAnnotations = new List<ValueLineAnnotation> { new ValueLineAnnotation { Value = 5 } };
            ValueLineLevel.SyncLegacyList(model);
            LevelDifferenceRules.Ensure(model).Add(ChartInteractionPolicy.NewLevelDifferenceArrow(model));
            return model;
        }

        /// <summary>
        /// The order matches the tuples in the delete tests: CAGR, total growth, value lines, level
        /// differences.
        /// </summary>
        private static (int, int, int, int) Counts(ChartModel model)
        {
            return (model.CagrArrows.Count, model.TotalGrowthArrows.Count,
                model.ValueLineAnnotations.Count, model.LevelDifferences.Count);
        }

        private static DateTime Date(string text)
        {
            // Uses the invariant culture so the ISO strings in the test data parse the same on any
            // machine.
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.None);
        }
    }
}
