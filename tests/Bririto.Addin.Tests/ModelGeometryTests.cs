/*
 * Checks the geometry helpers behind the shape alignment, sizing and level-difference tools, using
 * plain rectangles on a 960 by 540 slide. With one shape, position and size operations measure
 * against the slide; with several, the last rectangle is the reference and comes back unchanged
 * while the others move or resize toward it. The level-difference cases cover how slots across a
 * chart are counted, named, placed and clamped, and where a caption sits beside an arrow. Wrong
 * selections throw InvalidOperationException with a message meant for the user, while mismatched
 * or missing arrays throw ArgumentException or ArgumentNullException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bririto.Addin.Model;
using Xunit;

namespace Bririto.Addin.Tests
{
    public class ModelGeometryTests
    {
        /// <summary>
        /// The slide extent that the single-shape cases measure against.
        /// </summary>
        private const double SlideWidth = 960;
        private const double SlideHeight = 540;

        /// <summary>
        /// ShapeRect arguments read as left, top, width and height, so Small spans 0 to 10 on both
        /// axes.
        /// </summary>
        private static readonly ShapeRect Small = new ShapeRect(0, 0, 10, 10);
        /// <summary>
        /// Middle spans 50 to 70 on both axes.
        /// </summary>
        private static readonly ShapeRect Middle = new ShapeRect(50, 50, 20, 20);
        /// <summary>
        /// Master spans 100 to 140 and is passed last in the multi-shape cases, which makes it the
        /// reference.
        /// </summary>
        private static readonly ShapeRect Master = new ShapeRect(100, 100, 40, 40);

        /// <summary>
        /// A 100 by 50 rect at (10,20): AlignRight puts its left at 960-100=860, DockDown its top
        /// at 540-50=490, AlignCenter its left at (960-100)/2=430 and AlignMiddle its top at
        /// (540-50)/2=245; the other coordinate stays put.
        /// </summary>
        [Theory]
        [InlineData(ShapePositionOperation.AlignLeft, 0, 20)]
        [InlineData(ShapePositionOperation.AlignRight, 860, 20)]
        [InlineData(ShapePositionOperation.AlignTop, 10, 0)]
        [InlineData(ShapePositionOperation.DockDown, 10, 490)]
        [InlineData(ShapePositionOperation.AlignCenter, 430, 20)]
        [InlineData(ShapePositionOperation.AlignMiddle, 10, 245)]
        public void PositionTargets_OneShape_UsesTheSlide(ShapePositionOperation operation, double left, double top)
        {
            var result = ShapeGeometry.PositionTargets(new[] { new ShapeRect(10, 20, 100, 50) }, operation, SlideWidth, SlideHeight);

            // Size is checked too, since position operations must not resize.
            Assert.Equal((left, top, 100.0, 50.0), (result[0].Left, result[0].Top, result[0].Width, result[0].Height));
        }

        /// <summary>
        /// Against Master: AlignRight puts Small at 140-10=130 and Middle at 140-20=120, and
        /// AlignCenter centres both on 120, giving 115 and 110. Docking chains: DockRight sets
        /// Small at 100-10=90 and then Middle against Small at 90-20=70, while DockLeft and DockUp
        /// stack from Master's far edge, 140 and then 140+10=150.
        /// </summary>
        [Theory]
        [InlineData(ShapePositionOperation.AlignLeft, 100, 0, 100, 50)]
        [InlineData(ShapePositionOperation.AlignRight, 130, 0, 120, 50)]
        [InlineData(ShapePositionOperation.AlignBottom, 0, 130, 50, 120)]
        [InlineData(ShapePositionOperation.AlignCenter, 115, 0, 110, 50)]
        [InlineData(ShapePositionOperation.DockRight, 90, 0, 70, 50)]
        [InlineData(ShapePositionOperation.DockLeft, 140, 0, 150, 50)]
        [InlineData(ShapePositionOperation.DockUp, 0, 140, 50, 150)]
        public void PositionTargets_SeveralShapes_FollowTheLastShape(ShapePositionOperation operation,
            double smallLeft, double smallTop, double middleLeft, double middleTop)
        {
            var result = ShapeGeometry.PositionTargets(new[] { Small, Middle, Master }, operation, SlideWidth, SlideHeight);

            Assert.Equal((smallLeft, smallTop), (result[0].Left, result[0].Top));
            Assert.Equal((middleLeft, middleTop), (result[1].Left, result[1].Top));
            // The reference comes back equal to its input.
            Assert.Equal(Master, result[2]);
        }

        [Fact]
        public void PositionTargets_Swap_ExchangesCentres()
        {
            // Small's centre (5,5) and Master's centre (120,120) trade places: Small's left
            // becomes 120-5=115 and Master's 5-20=-15, so a result may leave the slide.
            var result = ShapeGeometry.PositionTargets(new[] { Small, Master }, ShapePositionOperation.Swap, SlideWidth, SlideHeight);

            Assert.Equal((115.0, 115.0), (result[0].Left, result[0].Top));
            Assert.Equal((-15.0, -15.0), (result[1].Left, result[1].Top));
        }

        [Fact]
        public void PositionTargets_DistributeHorizontal_EqualGapsInLeftOrder()
        {
            // Sorted by left the shapes are 0 (width 40), 100 (width 60) and 250 (width 50); the
            // span 0 to 300 less 150 of width leaves two gaps of 75, so the middle shape moves to
            // 40+75=115.
            var source = new[] { new ShapeRect(250, 0, 50, 10), new ShapeRect(0, 5, 40, 10), new ShapeRect(100, 9, 60, 10) };

            var result = ShapeGeometry.PositionTargets(source, ShapePositionOperation.DistributeHorizontal, SlideWidth, SlideHeight);

            // Results keep the input order and the outer shapes stay put; tops are untouched.
            Assert.Equal(new double[] { 250, 0, 115 }, result.Select(rect => rect.Left));
            Assert.Equal(new double[] { 0, 5, 9 }, result.Select(rect => rect.Top));
        }

        [Theory]
        [InlineData(ShapePositionOperation.Swap, 1, "Swap requires exactly two selected shapes.")]
        [InlineData(ShapePositionOperation.DistributeVertical, 2, "Distribution requires at least three selected shapes.")]
        [InlineData(ShapePositionOperation.AlignLeft, 0, "Please select at least one shape.")]
        public void PositionTargets_WrongSelectionCount_Throws(ShapePositionOperation operation, int count, string message)
        {
            var source = Enumerable.Repeat(Small, count).ToArray();

            var error = Assert.Throws<InvalidOperationException>(() => ShapeGeometry.PositionTargets(source, operation, SlideWidth, SlideHeight));
            Assert.Equal(message, error.Message);
            // A null list for SizeTargets throws InvalidOperationException as well, not
            // ArgumentNullException.
            Assert.Throws<InvalidOperationException>(() => ShapeGeometry.SizeTargets(null, ShapeSizeOperation.MatchWidth, SlideWidth, SlideHeight));
        }

        /// <summary>
        /// Small against Master: Match copies the width, or both sides, 40; Stretch carries Small's
        /// far edge to Master's far edge, 140; Fill carries it only to Master's near edge, 100;
        /// Small's left and top stay at 0.
        /// </summary>
        [Theory]
        [InlineData(ShapeSizeOperation.MatchWidth, 0, 0, 40, 10)]
        [InlineData(ShapeSizeOperation.MatchBoth, 0, 0, 40, 40)]
        [InlineData(ShapeSizeOperation.StretchRight, 0, 0, 140, 10)]
        [InlineData(ShapeSizeOperation.StretchDown, 0, 0, 10, 140)]
        [InlineData(ShapeSizeOperation.FillRight, 0, 0, 100, 10)]
        [InlineData(ShapeSizeOperation.FillDown, 0, 0, 10, 100)]
        public void SizeTargets_SeveralShapes_ReachTheLastShape(ShapeSizeOperation operation, double left, double top, double width, double height)
        {
            var result = ShapeGeometry.SizeTargets(new[] { Small, Master }, operation, SlideWidth, SlideHeight);

            Assert.Equal(new ShapeRect(left, top, width, height), result[0]);
            Assert.Equal(Master, result[1]);
        }

        /// <summary>
        /// With one rect (10,20,100,50) the slide is the reference: MatchWidth takes the full 960
        /// and moves the left to 0, MatchBoth fills the slide, FillLeft grows to the left slide
        /// edge so the width becomes 10+100=110, and FillDown grows to the bottom, 540-20=520.
        /// </summary>
        [Theory]
        [InlineData(ShapeSizeOperation.MatchWidth, 0, 20, 960, 50)]
        [InlineData(ShapeSizeOperation.MatchBoth, 0, 0, 960, 540)]
        [InlineData(ShapeSizeOperation.FillLeft, 0, 20, 110, 50)]
        [InlineData(ShapeSizeOperation.FillDown, 10, 20, 100, 520)]
        public void SizeTargets_OneShape_UsesTheSlide(ShapeSizeOperation operation, double left, double top, double width, double height)
        {
            var result = ShapeGeometry.SizeTargets(new[] { new ShapeRect(10, 20, 100, 50) }, operation, SlideWidth, SlideHeight);

            Assert.Equal(new ShapeRect(left, top, width, height), result[0]);
        }

        /// <summary>
        /// Small lies left of and above Master, so growing it leftwards toward Master is refused.
        /// </summary>
        [Theory]
        [InlineData(ShapeSizeOperation.StretchLeft)]
        [InlineData(ShapeSizeOperation.FillLeft)]
        public void SizeTargets_ShapeOnTheWrongSide_Throws(ShapeSizeOperation operation)
        {
            var error = Assert.Throws<InvalidOperationException>(
                () => ShapeGeometry.SizeTargets(new[] { Small, Master }, operation, SlideWidth, SlideHeight));
            Assert.Equal("The selected shape is on the wrong side of the reference.", error.Message);
        }

        [Fact]
        public void Resize_ScalesAboutTheCentre()
        {
            // 50% of 100 by 50 is 50 by 25, and keeping the centre at (50,25) puts the corner at
            // (25,12.5).
            Assert.Equal(new ShapeRect(25, 12.5, 50, 25), ShapeGeometry.Resize(new ShapeRect(0, 0, 100, 50), 50));
        }

        /// <summary>
        /// Zero, NaN and positive infinity are all refused.
        /// </summary>
        [Theory]
        [InlineData(0)]
        [InlineData(double.NaN)]
        [InlineData(double.PositiveInfinity)]
        public void Resize_NonPositivePercentage_Throws(double percentage)
        {
            Assert.Throws<InvalidOperationException>(() => ShapeGeometry.Resize(new ShapeRect(0, 0, 100, 50), percentage));
        }

        /// <summary>
        /// A glyph width of 50 gives a reserve of 57, while 30 and NaN both give 52, so 52 works as
        /// a floor.
        /// </summary>
        [Theory]
        [InlineData(50, 57)]
        [InlineData(30, 52)]
        [InlineData(double.NaN, 52)]
        public void LevelDifference_CaptionReserve_HasAFloor(double glyphWidth, double reserve)
        {
            Assert.Equal(reserve, LevelDifferenceLayout.CaptionReserve(glyphWidth));
        }

        /// <summary>
        /// The default clustered column model draws one bar per series, 2, stacked types a single
        /// bar, and a null model counts as one bar.
        /// </summary>
        [Theory]
        [InlineData(BriritoChartType.ClusteredColumn, 2)]
        [InlineData(BriritoChartType.StackedColumn, 1)]
        public void LevelDifference_BarsPerCategory_StackedTypesDrawOneBar(BriritoChartType type, int bars)
        {
            Assert.Equal(bars, LevelDifferenceLayout.BarsPerCategory(ChartModel.CreateDefault(type)));
            Assert.Equal(1, LevelDifferenceLayout.BarsPerCategory(null));
        }

        [Theory]
        [InlineData(-1, 9)]
        [InlineData(10, 9)]
        [InlineData(4, 4)]
        public void LevelDifference_ResolveSlot_FallsBackToTheRightEdge(int stored, int resolved)
        {
            // 3 categories of 2 bars give 10 slots: one outside each end, 6 bars and 2 seams
            // between categories. Stored slots outside 0 to 9 fall back to 9, the right edge, and
            // with no slots the result is 0.
            Assert.Equal(10, LevelDifferenceLayout.SlotCount(3, 2));
            Assert.Equal(resolved, LevelDifferenceLayout.ResolveSlot(stored, 10));
            Assert.Equal(0, LevelDifferenceLayout.ResolveSlot(stored, 0));
        }

        /// <summary>
        /// Slot 0 is outer left, 1 and 2 are category 0's bars, 3 is the seam after it, 4 to 5, 6,
        /// 7 to 8 follow, and 9 is outer right; a seam reports the category to its left, and -1
        /// marks a category or bar that does not apply.
        /// </summary>
        [Theory]
        [InlineData(0, LevelDifferenceSlotKind.OuterLeft, -1, -1)]
        [InlineData(1, LevelDifferenceSlotKind.Bar, 0, 0)]
        [InlineData(6, LevelDifferenceSlotKind.BetweenCategories, 1, -1)]
        [InlineData(9, LevelDifferenceSlotKind.OuterRight, -1, -1)]
        public void LevelDifference_TryDescribe_NamesEachSlot(int slot, LevelDifferenceSlotKind kind, int category, int bar)
        {
            Assert.True(LevelDifferenceLayout.TryDescribe(slot, 3, 2, out var actualKind, out int actualCategory, out int actualBar));
            Assert.Equal((kind, category, bar), (actualKind, actualCategory, actualBar));
        }

        /// <summary>
        /// A negative slot, one past the end and a chart with no categories all return false.
        /// </summary>
        [Theory]
        [InlineData(-1, 3)]
        [InlineData(10, 3)]
        [InlineData(0, 0)]
        public void LevelDifference_TryDescribe_SlotOffTheChart_False(int slot, int categories)
        {
            Assert.False(LevelDifferenceLayout.TryDescribe(slot, categories, 2, out _, out _, out _));
        }

        /// <summary>
        /// The default clustered column model's first categories are 2025 and 2026; a bar slot
        /// joins category and series name with a dash set off by two spaces each side, and an
        /// unknown slot reads "Off the chart".
        /// </summary>
        [Theory]
        [InlineData(0, "Left of the chart")]
        [InlineData(2, "2025  -  Series 2")]
        [InlineData(3, "Between 2025 and 2026")]
        [InlineData(99, "Off the chart")]
        public void LevelDifference_SlotName_ReadsTheChart(int slot, string name)
        {
            Assert.Equal(name, LevelDifferenceLayout.SlotName(ChartModel.CreateDefault(BriritoChartType.ClusteredColumn), slot));
        }

        [Fact]
        public void LevelDifference_OuterStop_ClearanceAndReserve()
        {
            // Compared to 12 places because 2.5/1.05 is not exact in binary; the expected reserve
            // is 100 times the 0.025 fraction over 1.05. A third argument of 0.2 gives no
            // clearance and a first argument of 0 gives no reserve.
            Assert.Equal(0.025, LevelDifferenceLayout.OuterStopClearanceFraction(4, 2, 0.8), 12);
            Assert.Equal(2.5 / 1.05, LevelDifferenceLayout.OuterStopReserve(100, 4, 2, 0.8), 12);
            Assert.Equal(0, LevelDifferenceLayout.OuterStopClearanceFraction(4, 2, 0.2));
            Assert.Equal(0, LevelDifferenceLayout.OuterStopReserve(0, 4, 2, 0.8));
        }

        /// <summary>
        /// From the expected values, the arrow sits at 100 on its cross axis and runs between 10
        /// and 50, with a 40 by 20 label and a gap of 3. Right of a vertical arrow is
        /// 100+40/2+3=123 at midpoint 30, above it is 10-20/2-3=-3, and left of a horizontal one is
        /// 10-20-3=-13.
        /// </summary>
        [Theory]
        [InlineData(LevelDifferenceLabelSide.Up, LevelDifferenceOrientation.Vertical, 100, -3)]
        [InlineData(LevelDifferenceLabelSide.Right, LevelDifferenceOrientation.Vertical, 123, 30)]
        [InlineData(LevelDifferenceLabelSide.Left, LevelDifferenceOrientation.Vertical, 77, 30)]
        [InlineData(LevelDifferenceLabelSide.Down, LevelDifferenceOrientation.Horizontal, 30, 113)]
        [InlineData(LevelDifferenceLabelSide.Left, LevelDifferenceOrientation.Horizontal, -13, 100)]
        public void LevelDifference_LabelCentre_StepsOffTheArrow(LevelDifferenceLabelSide side,
            LevelDifferenceOrientation orientation, double x, double y)
        {
            LevelDifferenceLayout.LabelCentre(side, orientation, 100, 50, 10, 40, 20, 3, out double centreX, out double centreY);

            Assert.Equal((x, y), (centreX, centreY));
        }

        [Fact]
        public void LevelDifference_SlotPositions_EdgesBarsAndSeams()
        {
            // Two categories spanning 0 to 40 and 100 to 140, with bars at 10, 30, 110 and 130:
            // the seam sits at 70, midway between 40 and 100, and the outer slots at -10 and 150
            // lie beyond the category edges.
            var positions = LevelDifferenceLayout.SlotPositions(
                new double[] { 0, 100 }, new double[] { 40, 140 },
                new IReadOnlyList<double>[] { new double[] { 10, 30 }, new double[] { 110, 130 } }, 20);

            Assert.Equal(new double[] { -10, 10, 30, 70, 110, 130, 150 }, positions);
            // Start and end arrays of different lengths throw ArgumentException, and a null array
            // throws ArgumentNullException.
            Assert.Throws<ArgumentException>(() => LevelDifferenceLayout.SlotPositions(
                new double[] { 0 }, new double[] { 40, 140 }, new IReadOnlyList<double>[] { new double[] { 10 } }, 20));
            Assert.Throws<ArgumentNullException>(() => LevelDifferenceLayout.SlotPositions(
                null, new double[0], new IReadOnlyList<double>[0], 20));
        }
    }
}
