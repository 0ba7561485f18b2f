/*
 * Checks the static drag helpers for growth-arrow endpoints and level-difference arrows. Each role
 * string is built by one helper and read back by its parser, and the tests assert that the pair
 * round-trips and that malformed roles are rejected. Nearest-target lookups are traced with small
 * coordinates so the winning index can be worked out by hand. The commit methods must write a drop
 * into a LevelDifferenceArrow only when it changes something.
 */
using System.Collections.Generic;
using Bririto.Addin.Model;
using Bririto.Addin.Rendering;
using Xunit;

namespace Bririto.Addin.Tests
{
    // The drag rules of growth-arrow endpoints and level-difference arrows: the roles the
    // renderer writes on its markers, the snap to the nearest target, and the commit.
    public class AnnotationDragTests
    {
        /// <summary>
        /// Anchors are built as (category, series, x, y). Anchors 0 and 2 share the point (10,10),
        /// which tests which one wins a tie. Anchor 2 uses series -1, read as the total.
        /// </summary>
        private static readonly GrowthAnchor[] Anchors =
        {
            new GrowthAnchor(0, 0, 10, 10), new GrowthAnchor(1, 0, 20, 10), new GrowthAnchor(2, -1, 10, 10)
        };

        /// <summary>
        /// Parsing needs the growth-anchor prefix, a category of 0 or more, and a series of -1 or
        /// more. A missing series or a lower value is rejected.
        /// </summary>
        [Theory]
        [InlineData("growth-anchor:3:4", true, 3, 4)]
        [InlineData("growth-anchor:2:-1", true, 2, -1)]
        [InlineData("growth-anchor:-1:0", false, -1, 0)]
        [InlineData("growth-anchor:1:-2", false, 1, -2)]
        [InlineData("growth-anchor:1", false, 1, -1)]
        [InlineData("anchor:1:0", false, -1, -1)]
        public void GrowthAnchorRole_ParsesOnlyACategoryAndASeriesOrTotal(string role, bool parses, int category, int series)
        {
            // The out values are compared only when parsing succeeds; after a failure they are not
            // asserted.
            Assert.Equal(parses, GrowthEndpointDrag.TryParseAnchorRole(role, out int parsedCategory, out int parsedSeries));
            if (parses) Assert.Equal((category, series), (parsedCategory, parsedSeries));
        }

        [Fact]
        public void GrowthHandleRoles_RoundTripBothEnds()
        {
            // HandleRole and TryParseHandleRole must agree on both arrow ends.
            foreach (GrowthArrowEnd end in new[] { GrowthArrowEnd.Start, GrowthArrowEnd.End })
            {
                Assert.True(GrowthEndpointDrag.TryParseHandleRole(GrowthEndpointDrag.HandleRole(end), out GrowthArrowEnd parsed));
                Assert.Equal(end, parsed);
            }
            // AnchorRole writes the category and then the series, so -1 for the total appears
            // literally in the role.
            Assert.Equal("growth-anchor:2:-1", GrowthEndpointDrag.AnchorRole(2, -1));
        }

        /// <summary>
        /// With radius 5, the point (15,10) lies exactly 5 from anchor 0 and 5 from anchor 1: the
        /// radius is inclusive and the earlier anchor wins the tie. At (16,10) the distances are 6
        /// and 4, so anchor 1 wins. A negative radius matches nothing, even 1 unit away.
        /// </summary>
        [Theory]
        [InlineData(10, 10, 5, true, 0)]
        [InlineData(15, 10, 5, true, 0)]
        [InlineData(16, 10, 5, true, 1)]
        [InlineData(100, 100, 5, false, -1)]
        [InlineData(11, 10, -3, false, -1)]
        public void GrowthSnap_TakesTheEarliestNearestAnchorWithinTheRadius(double x, double y, double radius, bool found, int category)
        {
            Assert.Equal(found, GrowthEndpointDrag.TryNearest(Anchors, x, y, radius, out GrowthAnchor nearest));
            if (found) Assert.Equal(category, nearest.Category);
        }

        [Fact]
        public void GrowthReadout_NamesTheCategoryAndSeriesOrTotal()
        {
            // Three categories and one series, so anchor 1 reads category "2026", series 0 reads
            // "Sales", and anchor 2 reads category "2027".
            var model = new ChartModel { Categories = { "2025", "2026", "2027" } };
            model.Series.Add(new SeriesModel { Name = "Sales" });

            Assert.Equal("2026  -  Sales", GrowthEndpointDrag.ReadoutText(model, Anchors, 20, 10, 2));
            // (90,90) is beyond radius 2 of every anchor, so the readout becomes the keep-it-here
            // prompt instead of a name.
            Assert.Equal("Release away from a point to keep it here", GrowthEndpointDrag.ReadoutText(model, Anchors, 90, 90, 2));
            // Series -1 is shown as "Total" instead of a series name.
            Assert.Equal("2027  -  Total", GrowthEndpointDrag.ReadoutText(model, new[] { Anchors[2] }, 10, 10, 2));
        }

        [Fact]
        public void LevelDifferenceRoles_RoundTripEverySideAndSlot()
        {
            // Every side in LevelDifferenceLayout.Sides must survive LabelSideRole and parsing,
            // together with the arrow index.
            foreach (LevelDifferenceLabelSide side in LevelDifferenceLayout.Sides)
            {
                Assert.True(LevelDifferenceDrag.TryParseLabelSideRole(LevelDifferenceDrag.LabelSideRole(3, side), out int arrow, out LevelDifferenceLabelSide parsed));
                Assert.Equal((3, side), (arrow, parsed));
            }
            Assert.True(LevelDifferenceDrag.TryParseSlotRole(LevelDifferenceDrag.SlotRole(2), out int slot));
            Assert.Equal(2, slot);
            // Rejected here: a negative slot, side value 4, a negative arrow index, and a label
            // role with no side.
            Assert.False(LevelDifferenceDrag.TryParseSlotRole("leveldiff-slot:-2", out _));
            Assert.False(LevelDifferenceDrag.TryParseLabelSideRole("leveldiff-label:3:4", out _, out _));
            Assert.False(LevelDifferenceDrag.TryParseLabelSideRole("leveldiff-label:-1:0", out _, out _));
            Assert.False(LevelDifferenceDrag.TryParseLabelSideRole("leveldiff-label:1", out _, out _));
        }

        [Theory]
        [InlineData(true, 0)]
        [InlineData(false, 1)]
        public void LevelDifferenceSnap_MeasuresOnlyAlongTheTrackWhenAsked(bool trackOnly, int index)
        {
            // Targets are (index, x, y). The drop point (45,1000) is 45 from target 0 and 55 from
            // target 1 along x, so a track-only measure picks 0. By full distance it is about 1001
            // from target 0 and about 992 from target 1, so target 1 wins.
            var targets = new[] { new LevelDifferenceTarget(0, 0, 0), new LevelDifferenceTarget(1, 100, 10) };

            Assert.True(LevelDifferenceDrag.TryNearest(targets, 45, 1000, trackOnly, out LevelDifferenceTarget nearest));
            Assert.Equal(index, nearest.Index);
        }

        [Fact]
        public void LevelDifferenceSlotDrop_ResetsTheLineOffsetAndRefusesUnknownSlots()
        {
            // Targets sit at x 10 and 50. The arrow starts in slot 0 with a 40 percent line
            // offset.
            var targets = new List<LevelDifferenceTarget> { new LevelDifferenceTarget(0, 10, 0), new LevelDifferenceTarget(1, 50, 0) };
            var arrow = new LevelDifferenceArrow { ArrowSlot = 0, LinePositionPct = 40 };

            // Dropping at x 12 lands on slot 0, the slot the arrow already holds. The commit still
            // counts as a change because it resets LinePositionPct from 40 to 0.
            Assert.True(LevelDifferenceDrag.TryCommitSlot(arrow, targets, 12, 0, 2));
            Assert.Equal((0, 0f), (arrow.ArrowSlot, arrow.LinePositionPct));
            // Repeating the same drop changes nothing, so it reports false.
            Assert.False(LevelDifferenceDrag.TryCommitSlot(arrow, targets, 12, 0, 2));
            // With a last argument of 1, slot 1 is refused. The same drop succeeds with 2 just
            // below.
            Assert.False(LevelDifferenceDrag.TryCommitSlot(arrow, targets, 49, 0, 1));
            Assert.True(LevelDifferenceDrag.TryCommitSlot(arrow, targets, 49, 0, 2));
            Assert.Equal(1, arrow.ArrowSlot);
        }

        [Fact]
        public void LevelDifferenceLabelDrop_ChangesOnlyToAnotherKnownSide()
        {
            // The arrow starts on the Right side. The third target uses index 5, which matches no
            // known side.
            var arrow = new LevelDifferenceArrow { LabelSide = LevelDifferenceLabelSide.Right };
            var targets = new List<LevelDifferenceTarget>
            {
                new LevelDifferenceTarget((int)LevelDifferenceLabelSide.Right, 100, 50),
                new LevelDifferenceTarget((int)LevelDifferenceLabelSide.Up, 50, 0),
                new LevelDifferenceTarget(5, 0, 50)
            };

            // (98,50) is nearest the Right target, which is the current side, so nothing is
            // committed.
            Assert.False(LevelDifferenceDrag.TryCommitLabelSide(arrow, targets, 98, 50));
            // (52,3) is nearest the Up target, so the side changes to Up.
            Assert.True(LevelDifferenceDrag.TryCommitLabelSide(arrow, targets, 52, 3));
            Assert.Equal(LevelDifferenceLabelSide.Up, arrow.LabelSide);
            // (1,50) is nearest the index-5 target; it is not a side, so the commit fails and Up
            // is kept.
            Assert.False(LevelDifferenceDrag.TryCommitLabelSide(arrow, targets, 1, 50));
            Assert.Equal(LevelDifferenceLabelSide.Up, arrow.LabelSide);
        }
    }
}
