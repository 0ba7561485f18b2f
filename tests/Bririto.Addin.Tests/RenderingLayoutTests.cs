/*
 * Pins the pure arithmetic behind chart and smart-element drawing by calling static layout helpers
 * and small layout objects with hand-picked inputs and asserting exact outputs. Most expected
 * values can be traced by hand from the arguments, so a changed constant in a helper shows up here
 * as a numeric mismatch. The tests share no fields and build every model inline, so they can run
 * in any order. Several tests chain helpers in the same order drawing uses them: build stacking
 * items, derive an axis range from them, then map a value to a slide coordinate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bririto.Addin.Model;
using Bririto.Addin.Rendering;
using Xunit;

namespace Bririto.Addin.Tests
{
    // The layout rules chart drawing rests on (ChartRenderer itself holds WPF types and does not
    // load here): axis ranges and ticks, value-to-slide mapping, waterfall and stacked-area
    // stacking, bar and track geometry, label placement, legends, value-line maps, colours.
    public class RenderingLayoutTests
    {
        [Fact]
        public void InsertedWaterfall_StacksToItsMarkedTotalOnANiceAxis()
        {
            // The default WaterfallUp model supplies its own categories and values.
            ChartModel model = ChartModel.CreateDefault(BriritoChartType.WaterfallUp);

            List<WaterfallLayoutItem> items = WaterfallLayout.Build(model, false);
            // The range runs from zero to the highest bar end, since items can fall as well as
            // rise. A default AxisStyle stands in when the model has no Y axis.
            AxisTickGeometry.Range(model.YAxis ?? new AxisStyle(), 0, items.Max(i => Math.Max(i.From, i.To)),
                out double axisMin, out double axisMax);

            // items[4] is the fifth item, whose total label reads 21.
            Assert.Equal(21, WaterfallLabelRules.TotalValue(model, items[4]));
            Assert.Equal((0d, 25d), (axisMin, axisMax));
            // In a plot from 10 to 110, the value 21 on a 0 to 25 axis sits 84 points above the
            // bottom, so ColumnY returns 26.
            Assert.Equal(100d * 21 / 25, 110 - ValueAxisOrientation.ColumnY(21, axisMin, axisMax - axisMin, 10, 110, false), 6);
        }

        [Fact]
        public void WaterfallUp_WithoutMarkersClosesWithATotalAndLabelsEachSeries()
        {
            var model = new ChartModel { Categories = { "A", "B", "C" } };
            model.Series.Add(new SeriesModel { Values = { 10, -4, 6 } });
            // The second series has a value only in the first category, so its later slots are
            // null.
            model.Series.Add(new SeriesModel { Values = { 2, null, null } });

            List<WaterfallLayoutItem> items = WaterfallLayout.Build(model, false);

            // The first category yields one segment per series that has a value there: 10 from
            // series 0 and 2 from series 1.
            Assert.Equal(new[] { (0, 10d), (1, 2d) },
                WaterfallLabelRules.SegmentValues(model, items[0]).Select(v => (v.SeriesIndex, v.Value)));
            // The second category's total label reports its own change of -4, not the running sum
            // 6.
            Assert.Equal(-4, WaterfallLabelRules.TotalValue(model, items[1]));
        }

        [Fact]
        public void StackedArea_ClampsNegativeAndMissingValuesToZero()
        {
            var model = new ChartModel { Categories = { "Q1" } };
            model.Series.Add(new SeriesModel { Values = { 3 } });
            model.Series.Add(new SeriesModel { Values = { -2 } });
            model.Series.Add(new SeriesModel { Values = { 5 } });
            // An empty Values list stands for a series with no value in this category.
            model.Series.Add(new SeriesModel { Values = { } });

            StackedAreaCategoryLayout layout = StackedAreaLayout.Build(model, false)[0];

            // Each series occupies Lower..Upper: 0..3, then 3..3 for the clamped -2, then 3..8,
            // then 8..8 for the missing value.
            Assert.Equal(new[] { 0d, 3, 3, 8 }, layout.Lower);
            Assert.Equal(new[] { 3d, 3, 8, 8 }, layout.Upper);
            Assert.Equal(8, layout.Total);
        }

        /// <summary>
        /// Cases: a positive range is pulled down to start at zero; 730 rounds up to 800; only the
        /// negative end of -37..12 moves outward to -40; a zero span widens to 0..1; an
        /// all-negative range is lifted to end at zero.
        /// </summary>
        [Theory]
        [InlineData(3, 8, 0, 8)]
        [InlineData(0, 730, 0, 800)]
        [InlineData(-37, 12, -40, 12)]
        [InlineData(0, 0, 0, 1)]
        [InlineData(-5, -2, -5, 0)]
        public void NiceRange_IncludesZeroAndEndsOnNiceValues(double min, double max, double niceMin, double niceMax)
        {
            AxisScale.NiceRange(min, max, out double lo, out double hi);

            Assert.Equal((niceMin, niceMax), (lo, hi));
        }

        /// <summary>
        /// With data 0..730 the unpinned range is 0..800. A Start of 900 or a Max of -1 would leave
        /// no span, so each is ignored.
        /// </summary>
        [Theory]
        [InlineData(null, null, 0, 800)]
        [InlineData(10d, null, 10, 800)]
        [InlineData(null, 500d, 0, 500)]
        [InlineData(900d, null, 0, 800)]
        [InlineData(null, -1d, 0, 800)]
        public void AxisRange_PinsStartAndMaxOnlyWhenTheyKeepASpan(double? start, double? max, double expectedMin, double expectedMax)
        {
            AxisTickGeometry.Range(new AxisStyle { Start = start, Max = max }, 0, 730, out double lo, out double hi);

            Assert.Equal((expectedMin, expectedMax), (lo, hi));
        }

        [Fact]
        public void AxisTicks_StepNicelyHonourAPinnedSequenceAndDropTransformedOutliers()
        {
            // Without settings, 0..40 steps by 10.
            Assert.Equal(new[] { 0d, 10, 20, 30, 40 }, AxisTickGeometry.Ticks(new AxisStyle(), 0, 40, v => v));
            // A pinned Start and Step give 5, 15, 25, 35.
            Assert.Equal(new[] { 5d, 15, 25, 35 }, AxisTickGeometry.Ticks(new AxisStyle { Start = 5, Step = 10 }, 0, 40, v => v));
            // A Step of 50 exceeds the 40-wide span and is ignored, falling back to the step of
            // 10.
            Assert.Equal(new[] { 0d, 10, 20, 30, 40 }, AxisTickGeometry.Ticks(new AxisStyle { Step = 50 }, 0, 40, v => v));
            // The doubling transform maps ticks 30 and 40 to 60 and 80, outside 0..40, so both are
            // dropped.
            Assert.Equal(new[] { 0d, 10, 20 }, AxisTickGeometry.Ticks(new AxisStyle(), 0, 40, v => v * 2));
        }

        /// <summary>
        /// Rough steps round up within their power of ten: 0.034 to 0.05, 7.4 to 10, 2.2 to 2.5,
        /// 1.5 to 2. Zero gives 1.
        /// </summary>
        [Theory]
        [InlineData(0.034, 0.05)]
        [InlineData(7.4, 10)]
        [InlineData(2.2, 2.5)]
        [InlineData(1.5, 2)]
        [InlineData(0, 1)]
        public void NiceStep_RoundsUpToOneTwoTwoAndAHalfFiveOrTen(double rough, double step)
        {
            Assert.Equal(step, AxisTickGeometry.NiceStep(rough), 10);
        }

        /// <summary>
        /// ColumnY takes a plot top and bottom of 10 and 210; 25 of 100 is 50 points up from 210,
        /// giving 160, or 50 down from 10 when reversed. BarX takes a left of 10 and a width of
        /// 200, giving 60, or 160 when reversed. A zero range maps to the axis start.
        /// </summary>
        [Theory]
        [InlineData(25, 0, 100, false, 160, 60)]
        [InlineData(25, 0, 100, true, 60, 160)]
        [InlineData(25, 0, 0, false, 210, 10)]
        public void ValueAxis_MapsValuesUpColumnsAndAlongBars(double value, double min, double range, bool reversed,
            double columnY, double barX)
        {
            Assert.Equal(columnY, ValueAxisOrientation.ColumnY(value, min, range, 10, 210, reversed));
            Assert.Equal(barX, ValueAxisOrientation.BarX(value, min, range, 10, 200, reversed));
        }

        /// <summary>
        /// A reversal request counts only for the bar and column family. A Line chart ignores it.
        /// </summary>
        [Theory]
        [InlineData(BriritoChartType.ClusteredColumn, true, true)]
        [InlineData(BriritoChartType.Line, true, false)]
        [InlineData(BriritoChartType.ClusteredColumn, false, false)]
        public void ValueAxis_ReversesOnlyBarAndColumnFamilies(BriritoChartType type, bool requested, bool reversed)
        {
            Assert.Equal(reversed, ValueAxisOrientation.IsReversed(new ChartModel { Type = type, ReverseValueAxis = requested }));
        }

        /// <summary>
        /// Not reversed, the top reserves legend, lanes and label room (10+30+15=55), and the
        /// bottom reserves legend and gutter (300-20-12=268). Reversed, the two reservations swap
        /// ends: 0+10+12=22 and 300-20-30-15=235.
        /// </summary>
        [Fact]
        public void ValueAxis_ReversingSwapsLaneAndCategoryReservations()
        {
            // top 0, height 300, legends 10/20, lanes 30, label room 15, category gutter 12
            Assert.Equal((55d, 268d), (ValueAxisOrientation.ColumnPlotTop(0, 10, 30, 15, 12, false),
                ValueAxisOrientation.ColumnPlotBottom(0, 300, 20, 30, 15, 12, false)));
            Assert.Equal((22d, 235d), (ValueAxisOrientation.ColumnPlotTop(0, 10, 30, 15, 12, true),
                ValueAxisOrientation.ColumnPlotBottom(0, 300, 20, 30, 15, 12, true)));
            // The annotation lane moves from near the top to near the bottom when the axis is
            // reversed.
            Assert.Equal((59d, 231d), (ValueAxisOrientation.AnnotationLaneY(0, 300, 10, 20, 2, false),
                ValueAxisOrientation.AnnotationLaneY(0, 300, 10, 20, 2, true)));
        }

        /// <summary>
        /// Category 1's 40-wide slot starts at 50; the centred 30-wide cluster starts at 55. Three
        /// series make 10-wide bars, so series 2 starts at 75 and is drawn 9.25 wide after a 0.75
        /// gap. A single bar keeps the full 30.
        /// </summary>
        [Theory]
        [InlineData(3, 1, 2, 75, 9.25)]
        [InlineData(1, 1, 0, 55, 30)]
        public void ClusterBar_SplitsTheClusterWithAnInkGap(int seriesCount, int category, int series, double left, double width)
        {
            LabelSpan bar = ClusteredColumnLayout.ClusterBar(10, 40, 30, seriesCount, category, series);

            Assert.Equal((left, width), (bar.Left, bar.Width));
        }

        /// <summary>
        /// With totals shown, the anchor moves past the 14-high label plus 0.5: to 85.5, or to
        /// 114.5 when reversed. Without totals it stays at 100.
        /// </summary>
        [Theory]
        [InlineData(true, false, 85.5)]
        [InlineData(true, true, 114.5)]
        [InlineData(false, false, 100)]
        [InlineData(false, true, 100)]
        public void AnnotationAnchor_StandsPastAVisibleTotalLabel(bool totals, bool reversed, double expected)
        {
            Assert.Equal(expected, ClusteredColumnLayout.AnnotationAnchorEnd(100, totals, 14, reversed));
        }

        /// <summary>
        /// Series -1 stands for the whole category. A stack's total label is cleared only at
        /// category level, a cluster's at each bar, and nothing is cleared when totals are off.
        /// </summary>
        [Theory]
        [InlineData(true, true, -1, true)]
        [InlineData(true, true, 0, false)]
        [InlineData(true, false, 0, true)]
        [InlineData(false, false, 0, false)]
        public void AnnotationAnchor_ClearsTotalsOfStacksAtCategoriesAndOfClustersAtBars(bool totals, bool stacked, int series, bool clears)
        {
            Assert.Equal(clears, ClusteredColumnLayout.AnnotationAnchorClearsTotalLabel(totals, stacked, series));
        }

        [Fact]
        public void GrowthLine_KeepsItsSlopeAndRisesByLevelsUpToTheLane()
        {
            // The line from 80 to 100 keeps its rise of 20 when its start is moved to 50, or to
            // 110 when reversed.
            ClusteredColumnLayout.GrowthDiagonalEnds(80, 100, 50, false, out double from, out double to);
            ClusteredColumnLayout.GrowthDiagonalEnds(80, 100, 130, true, out double fromReversed, out double toReversed);

            Assert.Equal((50d, 70d, 110d, 130d), (from, to, fromReversed, toReversed));
            // Level 2 places the line at 70.
            Assert.Equal(70, ClusteredColumnLayout.AnnotationLineY(0, 200, 150, 0, 2, 20, false));
            // Level 9 would rise further but stops at 20.
            Assert.Equal(20, ClusteredColumnLayout.AnnotationLineY(0, 200, 150, 0, 9, 20, false));
            Assert.Equal(196, ClusteredColumnLayout.AnnotationLineY(0, 200, 150, 150, 0, 20, false));
            // A difference of 150 moves the line to 168; a difference of 0 leaves it at 77.
            Assert.Equal(168, ClusteredColumnLayout.DifferenceLineX(0, 200, 77, 150, 30));
            Assert.Equal(77, ClusteredColumnLayout.DifferenceLineX(0, 200, 77, 0, 30));
        }

        [Fact]
        public void TotalLabels_SumAStackAndCopyClusters()
        {
            var values = new double?[] { 3, null, 4 };

            // A stack gets one label holding the sum of its non-null values, 3+4=7.
            Assert.Equal(new double?[] { 7 }, ClusteredColumnLayout.TotalLabelValues(values, true));
            // A cluster keeps one value per bar, including the null.
            Assert.Equal(values, ClusteredColumnLayout.TotalLabelValues(values, false));
        }

        [Fact]
        public void CombinationTrack_SharesSlotsClustersAndBarSteps()
        {
            // Three categories share 300, so each slot is 100. A cluster takes 0.6 of the slot,
            // 60, and each of two bars takes 30, drawn 29.25 after a 0.75 gap.
            var track = new CombinationTrackLayout(0, 300, 3, 2, 0.6);

            Assert.Equal((100d, 60d, 30d, 29.25), (track.SlotExtent, track.ClusterExtent, track.BarExtent, track.DrawnBarExtent));
            // Slot 1 starts at 100, so its cluster starts at 120 and bar 1 at 150, centred at
            // 150+29.25/2. Slot 2 centres at 250.
            Assert.Equal((120d, 150d, 164.625, 250d),
                (track.ClusterStart(1), track.BarStart(1, 1), track.BarCentre(1, 1), track.SlotCentre(2)));
            // Zero categories give a zero slot extent rather than dividing by zero.
            Assert.Equal(0, new CombinationTrackLayout(0, 300, 0, 2, 0.6).SlotExtent);
        }

        [Fact]
        public void CombinationAnnotations_AnchorOnlyPrimaryValuesAtClusteredPositions()
        {
            var model = new ChartModel { Type = BriritoChartType.Combination, Categories = { "Q1", "Q2" } };
            model.Series.Add(new SeriesModel { ChartRole = SeriesChartRole.Column, Values = { 10, null } });
            model.Series.Add(new SeriesModel { ChartRole = SeriesChartRole.Line, ValueAxis = SeriesValueAxis.Secondary, Values = { 5, 6 } });
            model.Series.Add(new SeriesModel { ChartRole = SeriesChartRole.Column, Values = { 30, 40 } });

            // Two primary columns share 50-wide clusters in 100-wide slots, giving 25-wide bars
            // drawn 24.25 wide. The level map turns a value v into 100-v.
            LevelDifferencePlotGeometry geometry = CombinationAnnotationGeometry.Build(model,
                new CombinationTrackLayout(0, 200, 2, 2, 0.5), LevelDifferenceOrientation.Vertical, v => 100 - v);

            // The first column bar centres at 25+12.125; its value 10 maps to level 90.
            Assert.Equal((37.125, 90d, true), (geometry.EndTrack(0, 0), geometry.EndLevel(0, 0), geometry.BarDrawn(0, 0)));
            // The secondary line series takes no bar: it anchors at the slot centre, at level 100,
            // and is not drawn as a bar.
            Assert.Equal((50d, 100d, false), (geometry.EndTrack(0, 1), geometry.EndLevel(0, 1), geometry.BarDrawn(0, 1)));
            // The third series takes the second bar position, 50+12.125, because the line series
            // holds no bar position.
            Assert.Equal((62.125, 70d), (geometry.EndTrack(0, 2), geometry.EndLevel(0, 2)));
            // Category level -1 uses the largest primary value: 30 in Q1 gives 70, and 40 in Q2
            // gives 60. The secondary values 5 and 6 are excluded.
            Assert.Equal((25d, 75d, 70d, 60d), (geometry.CategoryStart(0), geometry.CategoryEnd(0),
                geometry.EndLevel(0, -1), geometry.EndLevel(1, -1)));
            // The null Q2 value of the first column leaves that bar undrawn.
            Assert.False(geometry.BarDrawn(1, 0));
        }

        [Fact]
        public void ScatterPoints_GroupInFirstSeenOrderAndScaleBubblesByArea()
        {
            // Null and empty names are skipped, and the repeated "B" keeps its first position.
            List<string> groups = ScatterPointLayout.GroupNames(new[] { "B", null, "A", "", "B" });

            Assert.Equal(new[] { "B", "A" }, groups);
            Assert.Equal(Palette.SeriesColor(1), ScatterPointLayout.GroupColor("A", groups));
            // A name not in the list falls back to the first series colour.
            Assert.Equal(Palette.SeriesColor(0), ScatterPointLayout.GroupColor("unknown", groups));
            // Only entries flagged true count toward the maximum radius, so 99 is ignored.
            Assert.Equal(45, ScatterPointLayout.MaxRadius(new[] { (true, 30d), (false, 99d), (true, 45d) }));
            Assert.Equal(19f, ScatterPointLayout.MarkerRadius(true, 25, 100));
            // The false case gives 4.5 for the same size inputs.
            Assert.Equal(4.5f, ScatterPointLayout.MarkerRadius(false, 25, 100));
        }

        [Fact]
        public void Legend_EstimatesTruncatesAndBalancesRows()
        {
            // The estimate for ten characters at size 12 is 74.
            Assert.Equal(74, LegendLayout.TextWidth("abcdefghij", 12), 9);
            // "Revenue growth" does not fit in 40 at size 12, so it is cut to three characters
            // plus the ellipsis.
            Assert.Equal("Rev" + LegendLayout.Ellipsis, LegendLayout.Truncate("Revenue growth", 12, 40));
            Assert.Equal("Revenue", LegendLayout.Truncate("Revenue", 12, 60));
            Assert.Equal(16, LegendLayout.RowHeight(11));
            // Seven items in three rows go 3, 2, 2, with the earlier rows taking the remainder.
            Assert.Equal(new[] { 3, 2, 2 }, LegendLayout.RowSizes(7, 3));
            // Two items never make more than two rows, however many rows are asked for.
            Assert.Equal(new[] { 1, 1 }, LegendLayout.RowSizes(2, 5));
            // Alignment reads the second letter case-insensitively, and null falls back to 'L'.
            Assert.Equal(('L', 'C', 'L'), (LegendLayout.Alignment("TL"), LegendLayout.Alignment("tc"), LegendLayout.Alignment(null)));
        }

        [Fact]
        public void LabelPlacement_HigherPriorityKeepsItsSpotAndTheOtherMovesOneBand()
        {
            var low = new LabelPlacementRequest { Id = "low", DesiredX = 50, DesiredY = 50, Width = 40, Height = 10 };
            var high = new LabelPlacementRequest { Id = "high", DesiredX = 50, DesiredY = 50, Width = 40, Height = 10, Priority = 1 };

            // The arguments after the requests are the bounds: left, top, right, bottom.
            IReadOnlyList<LabelPlacementResult> results = LabelPlacementEngine.Place(new[] { low, high }, 0, 0, 200, 200);

            // Results keep request order. The low-priority label moves up by its 10 height plus 2,
            // from 50 to 38, and is marked as needing a leader line.
            Assert.Equal(("low", 50d, 38d, true, true), (results[0].Id, results[0].X, results[0].Y, results[0].Visible, results[0].NeedsLeader));
            // The high-priority label keeps its desired spot.
            Assert.Equal(("high", 50d, 50d, false), (results[1].Id, results[1].X, results[1].Y, results[1].NeedsLeader));
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(true, true)]
        public void LabelPlacement_ACrowdedFixedLabelShowsOnlyWhenKept(bool keep, bool visible)
        {
            var first = new LabelPlacementRequest { Id = "a", DesiredX = 50, DesiredY = 50, Width = 40, Height = 10, Priority = 1 };
            // SearchAxis None forbids moving, so this label overlaps the first and can only show
            // or hide.
            var crowded = new LabelPlacementRequest { Id = "b", DesiredX = 60, DesiredY = 52, Width = 40, Height = 10,
                SearchAxis = LabelSearchAxis.None, KeepWhenCrowded = keep };

            LabelPlacementResult result = LabelPlacementEngine.Place(new[] { first, crowded }, 0, 0, 200, 200)[1];

            // Either way the label reports its desired position, 60 and 52.
            Assert.Equal((visible, 60d, 52d), (result.Visible, result.X, result.Y));
        }

        [Fact]
        public void LabelPlacement_ClampsIntoBoundsAndHidesWhatItsContainmentCannotHold()
        {
            var edge = new LabelPlacementRequest { Id = "edge", DesiredX = 190, DesiredY = 5, Width = 40, Height = 10 };
            var boxed = new LabelPlacementRequest { Id = "boxed", DesiredX = 0, DesiredY = 100, Width = 40, Height = 10,
                Containment = new LabelBounds { Left = 0, Top = 100, Right = 30, Bottom = 130 } };

            IReadOnlyList<LabelPlacementResult> results = LabelPlacementEngine.Place(new[] { edge, boxed }, 0, 0, 200, 200);

            // A 40-wide label at X 190 would cross the right bound of 200, so it is pulled back to
            // 160.
            Assert.Equal((160d, 5d, true), (results[0].X, results[0].Y, results[0].Visible));
            // Its 30-wide containment cannot hold a 40-wide label, so it is hidden.
            Assert.False(results[1].Visible);
        }

        [Fact]
        public void LabelPlacement_RejectsDuplicateIdsAndEmptyBounds()
        {
            var label = new LabelPlacementRequest { Id = "x", Width = 10, Height = 10 };

            // The same request twice repeats the Id "x".
            Assert.Throws<ArgumentException>(() => LabelPlacementEngine.Place(new[] { label, label }, 0, 0, 100, 100));
            // Left equals right, so the bounds have no width.
            Assert.Throws<ArgumentException>(() => LabelPlacementEngine.Place(new[] { label }, 100, 0, 100, 100));
        }

        [Fact]
        public void SegmentLabel_IsCentredOnItsSegmentAndNeedsPositiveSizes()
        {
            // A 40 by 30 segment at (10, 20) centres at (30, 35). A 20 by 10 label centred there
            // has its top-left at (20, 30).
            SegmentLabelIntent intent = SegmentLabelPlanner.Centred(10, 20, 40, 30, 20, 10);

            Assert.Equal((30d, 35d, 20d, 30d), (intent.AnchorX, intent.AnchorY, intent.DesiredX, intent.DesiredY));
            // The segment here has zero width.
            Assert.Throws<ArgumentOutOfRangeException>(() => SegmentLabelPlanner.Centred(0, 0, 0, 10, 5, 5));
            // The label here has zero height.
            Assert.Throws<ArgumentOutOfRangeException>(() => SegmentLabelPlanner.Centred(0, 0, 10, 10, 5, 0));
        }

        [Fact]
        public void ValueLineMap_InvertsPositionsThroughTheAxisBreak()
        {
            // Above the break at 100, values are compressed by 0.1, so 600 shows as
            // 100+500*0.1=150, the axis top. The plot runs 300 down from position 10.
            var map = new ValueLineAxisMap(0, 150, 10, 300, false, true, 100, 0.1);

            Assert.Equal(10, map.PositionOf(600), 9);
            // Value 50 is a third of 150, so it sits 100 above the bottom, 310, at position 210.
            Assert.Equal(210, map.PositionOf(50), 9);
            Assert.Equal(600, map.ValueAt(10), 9);
            Assert.Equal(50, map.ValueAt(210), 9);
            // A drag past the plot edge stops at the axis end.
            Assert.Equal(600, map.ValueAt(-100), 9);
            Assert.Equal(600, map.AxisMaxValue, 9);
        }

        [Fact]
        public void ValueLineMap_TagRoundTripsAndRefusesOtherShapes()
        {
            var map = new ValueLineAxisMap(-20, 120.5, 10, 300, true, false, 0, 0);

            Assert.True(ValueLineAxisMap.TryParse(map.Format(), out ValueLineAxisMap parsed));
            Assert.Equal(map.Format(), parsed.Format());
            // This case alters only the first field of the pipe-separated text.
            Assert.False(ValueLineAxisMap.TryParse("2|0|1|0|1|1|1|0|0", out _));
            // This case has eight fields instead of nine.
            Assert.False(ValueLineAxisMap.TryParse("1|0|1|0|1|1|1|0", out _));
            // This case sets the fifth field to 0.
            Assert.False(ValueLineAxisMap.TryParse("1|0|1|0|0|1|1|0|0", out _));
            // This case puts NaN in the second field.
            Assert.False(ValueLineAxisMap.TryParse("1|NaN|1|0|1|1|1|0|0", out _));
        }

        /// <summary>
        /// Both halfway cases appear: 12.5 snaps down to 0, while 37.5 snaps up to 50. Values
        /// outside 0..100 are clamped first, and NaN gives 0.
        /// </summary>
        [Theory]
        [InlineData(12.5, 0)]
        [InlineData(37.5, 50)]
        [InlineData(-5, 0)]
        [InlineData(110, 100)]
        [InlineData(double.NaN, 0)]
        public void HarveyBall_SnapsClampedPercentagesToQuarters(double percentage, double snapped)
        {
            Assert.Equal(snapped, SmartElementLayout.HarveyBallRenderPercentage(percentage, true));
        }

        [Fact]
        public void SmartElements_LayOutLightsGlyphsAndThermometerFill()
        {
            // The 180 width splits into three 60-wide cells, with each light centred at 30, 90 and
            // 150 at half the 50 height.
            Assert.Equal(new[] { (30d, 25d, 50d), (90d, 25d, 50d), (150d, 25d, 50d) },
                SmartElementLayout.TrafficLightPositions(0, 0, 180, 50, true));
            (double left, double top, double size) = SmartElementLayout.EvaluationGlyphSlot(0, 0, 150, 30, 5, 9);
            // Rounded to six places to absorb floating-point error in the slot arithmetic.
            Assert.Equal((122.1, 2.1, 25.8), (Math.Round(left, 6), Math.Round(top, 6), Math.Round(size, 6)));
            Assert.Equal((36d, 14d), SmartElementLayout.ThermometerFillSplit(50, 36, 20));
            // A full thermometer fills the whole 20.
            Assert.Equal((36d, 20d), SmartElementLayout.ThermometerFillSplit(100, 36, 20));
            // For Vertical, the 100 by 40 size comes back as 40 by 100.
            Assert.Equal((40d, 100d), SmartElementLayout.ResolveTrafficLightBoxSize(100, 40, SmartElementOrientation.Vertical));
            // Five slots of 30 make a box 150 wide and 30 high.
            Assert.Equal((150d, 30d), SmartElementLayout.ResolveEvaluationBoxSize(30, 5));
        }

        /// <summary>
        /// ToOle reverses the colour's byte order: #4472C4 becomes 0xC47244. The leading '#' is
        /// optional, and #818181 does not count as dark.
        /// </summary>
        [Theory]
        [InlineData("#4472C4", 0xC47244, true)]
        [InlineData("A5A5A5", 0xA5A5A5, false)]
        [InlineData("#818181", 0x818181, false)]
        public void Palette_ConvertsToOleAndJudgesDarkness(string hex, int ole, bool dark)
        {
            Assert.Equal((ole, dark), (Palette.ToOle(hex), Palette.IsDark(hex)));
        }

        /// <summary>
        /// Theme names match case-insensitively, series indexes past a theme's length or below zero
        /// still get a colour, and an unknown or null theme falls back to the palette.
        /// </summary>
        [Theory]
        [InlineData("FOREST", 7, "#A9D18E")]
        [InlineData("teal", -1, "#5B9BD5")]
        [InlineData("no-such-theme", 2, "#264478")]
        [InlineData(null, 7, "#A5A5A5")]
        public void ChartColorThemes_RepeatColoursAndFallBackToThePalette(string? theme, int series, string expected)
        {
            Assert.Equal(expected, ChartColorThemes.Color(theme, series));
        }
    }
}
