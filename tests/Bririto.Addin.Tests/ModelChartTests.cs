/*
 * Checks ChartModel and the helpers that edit or derive from it. The checks cover default charts
 * per type and their JSON round trip, migration of legacy fields on load, series and category
 * edits that must renumber every store keyed by index, percent stacking, waterfall bar layout and
 * the sidebar command tags. The expected numbers come from the data that CreateDefault builds, so
 * changing a default chart changes many of these tests. Each test builds its own model, so no
 * state is shared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bririto.Addin.Model;
using Xunit;

namespace Bririto.Addin.Tests
{
    public class ModelChartTests
    {
        // The ribbon's chart tags, parsed the way BriritoCommandRuntime.InsertChart parses them.
        [Theory]
        [InlineData("ClusteredColumn", 3, 2, false)]
        [InlineData("WaterfallUp", 5, 1, true)]
        [InlineData("Combination", 4, 3, true)]
        public void CreateDefault_ForEachRibbonTag_SurvivesJsonRoundTrip(string tag, int categories, int series, bool valueLabels)
        {
            // Parsing ignores case, like the ribbon tags.
            Assert.True(Enum.TryParse(tag, true, out BriritoChartType type));
            var model = ChartModel.CreateDefault(type);
            // Value labels start on only for the waterfall and combination defaults. Every default
            // uses text size 14.
            Assert.Equal((categories, series, valueLabels, 14f),
                (model.Categories.Count, model.Series.Count, model.ShowValueLabels, model.GlobalTextSize));

            var loaded = ChartModel.FromJson(model.ToJson());
            Assert.Equal(type, loaded.Type);
            Assert.Equal(model.Categories, loaded.Categories);
            Assert.Equal(model.Series.SelectMany(series => series.Values), loaded.Series.SelectMany(series => series.Values));
            Assert.Equal(model.Series.Select(series => series.ValueAxis), loaded.Series.Select(series => series.ValueAxis));
            Assert.Equal((model.ShowValueLabels, model.ShowLegend, model.LegendPos, 14f),
                (loaded.ShowValueLabels, loaded.ShowLegend, loaded.LegendPos, loaded.GlobalTextSize));
            // WaterfallTotals may be null for non-waterfall types, hence the null-conditional on
            // both sides.
            Assert.Equal(model.WaterfallTotals?.Select(marker => marker.Cat), loaded.WaterfallTotals?.Select(marker => marker.Cat));
        }

        /// <summary>
        /// Bad input gives null rather than an exception, so a caller must null-check the result.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("not json")]
        public void FromJson_EmptyOrMalformed_ReturnsNull(string json)
        {
            Assert.Null(ChartModel.FromJson(json));
        }

        [Fact]
        public void FromJson_MigratesLegacyCagrFlagAndDifferencePair()
        {
            // Five categories give the migrated CAGR arrow the range 0 to 4.
            var legacy = new ChartModel
            {
                Categories = new List<string> { "A", "B", "C", "D", "E" },
                ShowCagr = true,
                DiffFrom = 1,
                DiffTo = 3,
                ValueLines = new List<double> { 7.5 }
            };

            var model = ChartModel.FromJson(legacy.ToJson());

            // The old flag becomes one arrow over all series (-1) with 1 decimal, and the flag is
            // cleared so it does not migrate twice. The old pair becomes a TotalDifference from 1
            // to 3 and resets to -1. The old value list becomes one annotation.
            var cagr = Assert.Single(model.CagrArrows);
            Assert.Equal((-1, 0, 4, 1), (cagr.SeriesIndex, cagr.FromCat, cagr.ToCat, cagr.Decimals));
            Assert.False(model.ShowCagr);
            Assert.Equal((1, 3), (model.TotalDifference.FromCat, model.TotalDifference.ToCat));
            Assert.Equal((-1, -1), (model.DiffFrom, model.DiffTo));
            Assert.Equal(7.5, Assert.Single(model.ValueLineAnnotations).Value);
        }

        [Fact]
        public void FromJson_ScatterWithoutAxes_GetsBothAxesSwitchedOn()
        {
            // A scatter saved with no axis settings loads with both axes on and both axis objects
            // present.
            var model = ChartModel.FromJson(new ChartModel { Type = BriritoChartType.Scatter }.ToJson());

            Assert.True(model.ShowXAxis && model.ShowYAxis);
            Assert.NotNull(model.XAxis);
            Assert.NotNull(model.YAxis);
        }

        [Fact]
        public void DeleteSeries_RemapsEveryPerSeriesStore()
        {
            // The stacked default has three series, so deleting index 1 leaves "Series 1" and
            // "Series 3".
            var model = ChartModel.CreateDefault(BriritoChartType.StackedColumn);
            model.CellColors = new List<CellColor> { new CellColor { Cat = 0, Series = 1 }, new CellColor { Cat = 1, Series = 2 } };
            model.WaterfallTotals = new List<WaterfallTotalMarker> { new WaterfallTotalMarker { Cat = 2, Series = 1 } };
            model.ConnectorSeriesIndices = new List<int> { 1 };
            model.ShowSeriesConnectors = true;
            model.CagrArrows = new List<CagrArrow> { new CagrArrow { SeriesIndex = 1 }, new CagrArrow { SeriesIndex = 2 } };

            // Deleting series 1: its cell colour goes, and the colour on series 2 becomes series
            // 1. The waterfall marker on series 1 moves to 0 rather than being dropped. With the
            // only connector series gone, connectors switch off. The CAGR arrow on series 1 goes,
            // and the one on series 2 is renumbered to 1.
            Assert.True(ChartDataMutation.DeleteSeries(model, 1));

            Assert.Equal(new[] { "Series 1", "Series 3" }, model.Series.Select(series => series.Name));
            Assert.Equal((1, 1), (Assert.Single(model.CellColors).Cat, model.CellColors[0].Series));
            Assert.Equal(0, model.WaterfallTotals[0].Series);
            Assert.False(model.ShowSeriesConnectors);
            Assert.Equal(1, Assert.Single(model.CagrArrows).SeriesIndex);
        }

        [Fact]
        public void DeleteSeries_InGantt_ShiftsCellColoursByRow()
        {
            var model = ChartModel.CreateDefault(BriritoChartType.Gantt);
            model.CellColors.Add(new CellColor { Cat = 2, Series = 0 });

            // In a Gantt the colour's Cat is what shifts down, from 2 to 1, when series 0 is
            // removed.
            Assert.True(ChartDataMutation.DeleteSeries(model, 0));

            Assert.Equal(1, Assert.Single(model.CellColors).Cat);
        }

        /// <summary>
        /// The default has two series, so -1 and 2 are both out of range and nothing is removed.
        /// </summary>
        [Theory]
        [InlineData(-1)]
        [InlineData(2)]
        public void DeleteSeries_OutOfRange_Refused(int index)
        {
            var model = ChartModel.CreateDefault(BriritoChartType.ClusteredColumn);
            Assert.False(ChartDataMutation.DeleteSeries(model, index));
            Assert.Equal(2, model.Series.Count);
        }

        [Fact]
        public void DeleteSeries_LastSeries_Refused()
        {
            // The pie default has one series, and a chart may not lose its last series.
            var model = ChartModel.CreateDefault(BriritoChartType.Pie);
            Assert.False(ChartDataMutation.DeleteSeries(model, 0));
            Assert.Single(model.Series);
        }

        [Fact]
        public void InsertSeries_AddsBlankNamedSeriesAndShiftsArrows()
        {
            var model = ChartModel.CreateDefault(BriritoChartType.ClusteredColumn);
            model.TotalGrowthArrows = new List<TotalGrowthArrow> { new TotalGrowthArrow { SeriesIndex = 1, FromSeries = -2, ToSeries = 0 } };

            // Inserting at 1 pushes SeriesIndex 1 to 2. FromSeries -2 and ToSeries 0 are left
            // alone, since only indices at or after 1 shift.
            Assert.True(ChartDataMutation.InsertSeries(model, 1));

            Assert.Equal("Series 2", model.Series[1].Name);
            // The new series is named by its position and holds one null per category.
            Assert.Equal(new double?[] { null, null, null }, model.Series[1].Values);
            var arrow = model.TotalGrowthArrows[0];
            Assert.Equal((2, -2, 0), (arrow.SeriesIndex, arrow.FromSeries, arrow.ToSeries));
            // With three series, 5 is past the end and the insert is refused.
            Assert.False(ChartDataMutation.InsertSeries(model, 5));
        }

        [Fact]
        public void DeleteCategory_DropsValuesMarkersAndTouchingArrows()
        {
            var model = ChartModel.CreateDefault(BriritoChartType.WaterfallUp);
            model.CagrArrows = new List<CagrArrow> { new CagrArrow { FromCat = 0, ToCat = 2 }, new CagrArrow { FromCat = 1, ToCat = 4 } };
            model.TotalDifference = new TotalDifferenceArrow { FromCat = 2, ToCat = 3 };

            // The waterfall values are 12, 5, -3, 7 and a closing null. Deleting category 2 drops
            // -3, and the total marker moves from 4 to 3. The arrow 0 to 2 touched the deleted
            // category and goes, while 1 to 4 becomes 1 to 3. The total difference touched
            // category 2 and becomes null.
            Assert.True(ChartDataMutation.DeleteCategory(model, 2));

            Assert.Equal(new double?[] { 12, 5, 7, null }, model.Series[0].Values);
            Assert.Equal(3, Assert.Single(model.WaterfallTotals).Cat);
            Assert.Equal((1, 3), (Assert.Single(model.CagrArrows).FromCat, model.CagrArrows[0].ToCat));
            Assert.Null(model.TotalDifference);
        }

        [Theory]
        [InlineData(BriritoChartType.Bubble, 3, false)]
        [InlineData(BriritoChartType.Gantt, 2, false)]
        [InlineData(BriritoChartType.Line, 2, true)]
        public void DeleteCategory_KeepsTheTypesMinimum(BriritoChartType type, int categories, bool deleted)
        {
            // Bubble refuses at 3 categories and Gantt at 2, while Line still allows a delete at
            // 2.
            var model = ChartModel.CreateDefault(type);
            model.Categories = model.Categories.Take(categories).ToList();
            Assert.Equal(deleted, ChartDataMutation.DeleteCategory(model, 0));
        }

        /// <summary>
        /// For a move from 1 to 3, the moved item becomes 3 and items 2 and 3 slide down to 1 and
        /// 2, while 4 is untouched. For a move from 3 to 1, item 1 slides up to 2.
        /// </summary>
        [Theory]
        [InlineData(1, 1, 3, 3)]
        [InlineData(2, 1, 3, 1)]
        [InlineData(3, 1, 3, 2)]
        [InlineData(4, 1, 3, 4)]
        [InlineData(1, 3, 1, 2)]
        public void RemapIndex_FollowsTheMove(int index, int from, int to, int expected)
        {
            Assert.Equal(expected, ChartDataMutation.RemapIndex(index, from, to));
        }

        [Fact]
        public void MoveCategory_MovesValuesButNotAWaterfallsClosingTotal()
        {
            var waterfall = ChartModel.CreateDefault(BriritoChartType.WaterfallUp);
            // The closing total at index 4 may not move. Moving category 0 to 2 turns 12, 5, -3
            // into 5, -3, 12.
            Assert.False(ChartDataMutation.MoveCategory(waterfall, 4, 1));
            Assert.True(ChartDataMutation.MoveCategory(waterfall, 0, 2));
            Assert.Equal(new double?[] { 5, -3, 12, 7, null }, waterfall.Series[0].Values);
            Assert.Equal(new[] { "Volume", "Price", "Base", "Cost", "Total" }, waterfall.Categories);

            // Scatter categories cannot be moved, and pie series cannot be reordered even when a
            // pie has more than one.
            Assert.False(ChartDataMutation.MoveCategory(ChartModel.CreateDefault(BriritoChartType.Scatter), 0, 1));
            var pie = ChartModel.CreateDefault(BriritoChartType.Pie);
            pie.Series.Add(new SeriesModel { Name = "More" });
            Assert.False(ChartDataMutation.MoveSeries(pie, 0, 1));
        }

        /// <summary>
        /// Blank input falls back to the positional default ("Series 2" for index 1). A trimmed
        /// name equal to the current one reports no change.
        /// </summary>
        [Theory]
        [InlineData("  ", "Series 2", true)]
        [InlineData(" Old ", "Old", false)]
        [InlineData(" Revenue ", "Revenue", true)]
        public void RenameSeries_TrimsAndFallsBackToDefault(string typed, string stored, bool changed)
        {
            var model = ChartModel.CreateDefault(BriritoChartType.ClusteredColumn);
            model.Series[1].Name = "Old";
            Assert.Equal(changed, ChartDataMutation.RenameSeries(model, 1, typed));
            Assert.Equal(stored, model.Series[1].Name);
        }

        [Theory]
        [InlineData(BriritoChartType.StackedColumn, true)]
        [InlineData(BriritoChartType.ClusteredColumn, false)]
        public void PercentStacking_SupportsOnlyStackedTypes(BriritoChartType type, bool supported)
        {
            // Keeping percent stacking on a type change needs both the flag to be on and the
            // target type to support it.
            Assert.Equal(supported, PercentStacking.Supports(type));
            Assert.Equal(supported, PercentStacking.KeepWhenChangingType(true, type));
            Assert.False(PercentStacking.KeepWhenChangingType(false, type));
        }

        [Fact]
        public void PercentStacking_SharesOfTheCategoryTotal()
        {
            // Category 0 holds 15, 5 and 4, so the total is 24 and series 0 is 15 / 24 = 62.5 %.
            // An out-of-range series gives 0, while an out-of-range category throws.
            var model = ChartModel.CreateDefault(BriritoChartType.StackedColumn);
            Assert.Equal(24, PercentStacking.CategoryTotal(model, 0));
            Assert.Equal(62.5, PercentStacking.Percentage(model, 0, 0));
            Assert.Equal(0, PercentStacking.Percentage(model, 0, 9));
            Assert.Throws<ArgumentOutOfRangeException>(() => PercentStacking.Percentage(model, 3, 0));
        }

        [Fact]
        public void PercentStacking_Validate_BlanksCategoriesWithNegativeTotals()
        {
            var model = ChartModel.CreateDefault(BriritoChartType.StackedColumn);
            // Setting -30 makes the category total negative, so the category is blanked in every
            // series, not only the edited one.
            model.Series[0].Values[1] = -30;

            PercentStacking.Validate(model);

            Assert.Equal(new double?[] { 15, null, 35 }, model.Series[0].Values);
            Assert.Equal(new double?[] { 5, null, 7 }, model.Series[1].Values);
        }

        [Fact]
        public void PercentStacking_Validate_RefusesUnsupportedOrEmptyCharts()
        {
            // A null model, a non-stacked type and a chart with no categories or no series all
            // throw instead of returning.
            Assert.Throws<ArgumentNullException>(() => PercentStacking.Validate(null));
            Assert.Throws<InvalidOperationException>(() => PercentStacking.Validate(ChartModel.CreateDefault(BriritoChartType.Line)));
            var noCategories = ChartModel.CreateDefault(BriritoChartType.StackedBar);
            noCategories.Categories.Clear();
            Assert.Throws<InvalidOperationException>(() => PercentStacking.Validate(noCategories));
            var noSeries = ChartModel.CreateDefault(BriritoChartType.StackedBar);
            noSeries.Series.Clear();
            Assert.Throws<InvalidOperationException>(() => PercentStacking.Validate(noSeries));
        }

        [Fact]
        public void WaterfallLayout_BuildUp_RunsToTheMarkedTotal()
        {
            // The bars run 0 to 12, 12 to 17, 17 to 14, 14 to 21, then a total bar from 0 to 21.
            // Kind 1 marks the falling step and kind 2 the total.
            var items = WaterfallLayout.Build(ChartModel.CreateDefault(BriritoChartType.WaterfallUp), false);

            Assert.Equal(new[] { 0, 0, 1, 0, 2 }, items.Select(item => item.Kind));
            Assert.Equal(new double[] { 0, 12, 17, 14, 0 }, items.Select(item => item.From));
            Assert.Equal(new double[] { 12, 17, 14, 21, 21 }, items.Select(item => item.To));
        }

        [Fact]
        public void WaterfallLayout_BuildDown_WalksBackFromTheOpeningTotal()
        {
            // The opening total of 27 comes first, and the bars then step down to 0.
            var items = WaterfallLayout.Build(ChartModel.CreateDefault(BriritoChartType.WaterfallDown), true);

            Assert.Equal(new[] { 2, 0, 0, 0 }, items.Select(item => item.Kind));
            Assert.Equal(new double[] { 27, 15, 6, 0 }, items.Select(item => item.To));
        }

        [Theory]
        [InlineData(false, "Total", 13.0, 0)]
        [InlineData(true, "Σ", 13.0, 2)]
        public void WaterfallLayout_WithoutMarkers_AddsAClosingTotal(bool buildDown, string caption, double total, int firstKind)
        {
            var model = new ChartModel { Categories = new List<string> { "A", "B", "C" } };
            model.Series.Add(new SeriesModel { Values = new List<double?> { 10, -2, 5 } });

            // With no markers a closing total is appended. It has no source category (-1), kind 2
            // and the value 10 - 2 + 5 = 13, captioned "Total" building up or "Σ" building down.
            // Building down also makes the first bar a total.
            var items = WaterfallLayout.Build(model, buildDown);

            var closing = items.Last();
            Assert.Equal((caption, -1, 2, total), (closing.Category, closing.CategoryIndex, closing.Kind, closing.To));
            Assert.Equal(new[] { firstKind, 1, 0, 2 }, items.Select(item => item.Kind));
            Assert.Throws<ArgumentNullException>(() => WaterfallLayout.Build(null, buildDown));
        }

        [Theory]
        [InlineData(true, true, -4)]
        [InlineData(true, false, 4)]
        public void WaterfallLayout_SegmentMovement_FlipsOnlyBuildDownMarkers(bool buildDown, bool markerMode, double expected)
        {
            // Only marker mode in a build-down waterfall negates the movement: 4 becomes -4.
            Assert.Equal(expected, WaterfallLayout.SegmentMovement(4, buildDown, markerMode));
        }

        [Fact]
        public void SidebarCommandTags_ParseBackAsTheRuntimeParsesThem()
        {
            // Each count excludes one tag that is matched by name rather than parsed as an enum.
            AssertTagsParse<ShapePositionOperation>(SidebarCommandCatalog.Position, 13, "Duplicate");
            AssertTagsParse<ShapeSizeOperation>(SidebarCommandCatalog.Size, 11, "Resize");
            AssertTagsParse<BriritoChartType>(SidebarCommandCatalog.Charts, 15);
            AssertTagsParse<SmartElementType>(SidebarCommandCatalog.SmartElements, 5);
        }

        private static void AssertTagsParse<T>(IReadOnlyList<SidebarCommand> commands, int parsed, string byName = null)
            where T : struct
        {
            // Every tag must also equal its icon key.
            var tags = commands.Select(command => command.Tag).Where(tag => tag != byName).ToList();
            Assert.Equal(parsed, tags.Count);
            Assert.Equal(commands.Select(command => command.Tag), commands.Select(command => command.IconKey));
            foreach (string tag in tags)
            {
                Assert.True(Enum.TryParse(tag, true, out T value), tag);
                // Parsing ignores case, but ToString must give back the exact tag, so tags must
                // match the enum names' casing.
                Assert.Equal(tag, value.ToString());
            }
        }
    }
}
