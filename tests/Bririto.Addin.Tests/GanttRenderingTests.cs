/*
 * Tests the Gantt rules directly, with no drawing involved. Dates become day units on a
 * GanttTimeline, which can hide or shade weekends, splits itself into period tiers and refuses
 * very long ranges. GanttPlot reads dated activities from the series and builds a timeline around
 * them. GanttDragMath and GanttRowDrag turn point deltas into snapped, clamped dates and row
 * slots. The range summary and the text column helpers are checked by their outputs. Most timeline
 * tests share a two-week range that begins on a Monday.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Bririto.Addin.Model;
using Bririto.Addin.Rendering;
using Xunit;

namespace Bririto.Addin.Tests
{
    // The Gantt rules the Gantt drawing and its drags rest on: the date-to-unit timeline, the
    // activity rows, date and row drags, the range summary, the text columns.
    public class GanttRenderingTests
    {
        /// <summary>
        /// 1 January 2024 is a Monday, so the two-week range holds two whole Monday-started weeks,
        /// with weekends at units 5–7 and 12–14 when shown.
        /// </summary>
        private static readonly DateTime Monday = new DateTime(2024, 1, 1);

        /// <summary>
        /// WeekStartsOn 1 starts weeks on Monday; the end date counts as a shown day, giving 14
        /// calendar days.
        /// </summary>
        private static GanttTimeline TwoWeeks(GanttWeekendMode mode)
            => GanttTimeline.Build(new GanttScaleOptions { WeekendMode = mode, WeekStartsOn = 1 },
                Monday, Monday.AddDays(13));

        private static DateTime Day(string date) => DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture);

        [Fact]
        public void InsertedGantt_PlacesItsDatedRowsOnAThreeMonthTimeline()
        {
            ChartModel model = ChartModel.CreateDefault(BriritoChartType.Gantt);

            // The default model dates only rows 0 and 3; its timeline starts on a month's first
            // day and runs exactly three months, split into months over weeks.
            List<GanttPlot.Activity> activities = GanttPlot.Activities(model);
            GanttTimeline timeline = GanttPlot.BuildTimeline(model, activities);

            Assert.Equal(new[] { 0, 3 }, activities.Select(a => a.Row));
            Assert.Equal(1, timeline.Start.Day);
            Assert.Equal(timeline.Start.AddMonths(3), timeline.EndExclusive);
            Assert.Equal(new[] { GanttScaleTier.Months, GanttScaleTier.Weeks }, timeline.Tiers);
            Assert.Equal(3, timeline.Periods(GanttScaleTier.Months).Count(p => !p.IsPartial));
            // The first activity runs from unit 0 to 20, so it starts on the timeline's first day;
            // the launch point sits 85 days in.
            Assert.True(timeline.TrySpanUnitsFromOa(activities[0].Start, activities[0].End.Value, out double from, out double to));
            Assert.Equal((0d, 20d), (from, to));
            Assert.True(timeline.TryPointUnitsFromOa(activities[1].Start, out double launch));
            Assert.Equal(85, launch);
        }

        [Fact]
        public void HiddenWeekends_CollapseToTheirBoundary()
        {
            // With weekends hidden, 14 calendar days become 10 units. Wednesday noon is 2.5;
            // Saturday noon and the next Monday both map to 5, and unit 5 reads back as that
            // Monday. A span lying wholly on a weekend is refused, week separators fall at 0, 5
            // and 10, and no bands are drawn.
            GanttTimeline timeline = TwoWeeks(GanttWeekendMode.Hidden);

            Assert.Equal((14, 10), (timeline.CalendarDayCount, timeline.VisibleDayCount));
            Assert.Equal(2.5, timeline.Units(Monday.AddDays(2.5)));
            Assert.Equal(5, timeline.Units(Day("2024-01-06").AddHours(12)));
            Assert.Equal(5, timeline.Units(Day("2024-01-08")));
            Assert.Equal(Day("2024-01-08"), timeline.DateAt(5));
            Assert.False(timeline.TrySpanUnits(Day("2024-01-06"), Day("2024-01-07"), out _, out _));
            Assert.Equal(new[] { 0d, 5, 10 }, timeline.SeparatorUnits(GanttScaleTier.Weeks));
            Assert.Empty(timeline.WeekendBands());
        }

        [Fact]
        public void PlainWeekends_AreShadedBandsAndClippedPeriodsArePartial()
        {
            // Shaded weekends keep all 14 units and report each weekend as a band, from 5 to 7 and
            // from 12 to 14. The single January period is clipped to the two weeks, so it counts
            // as partial, and week captions name each week's first day.
            GanttTimeline timeline = TwoWeeks(GanttWeekendMode.Shaded);

            Assert.Equal(new[] { (5d, 7d), (12d, 14d) }, timeline.WeekendBands().Select(b => (b.Key, b.Value)));
            GanttPeriod month = timeline.Periods(GanttScaleTier.Months).Single();
            Assert.Equal((true, 0d, 14d), (month.IsPartial, month.StartUnits, month.EndUnits));
            Assert.Equal(new[] { "01.", "08." }, timeline.Periods(GanttScaleTier.Weeks).Select(p => p.Caption));
        }

        [Fact]
        public void Timeline_FallsBackForAllWeekendAndInvertedRangesAndRefusesACenturyPlus()
        {
            // Hiding weekends on a range that is all weekend falls back to Plain with both days
            // visible. A stored range that runs backwards collapses to one day at its stored
            // start. A span of more than a century throws.
            GanttTimeline weekend = GanttTimeline.Build(new GanttScaleOptions { WeekendMode = GanttWeekendMode.Hidden },
                Day("2024-01-06"), Day("2024-01-07"));
            GanttTimeline inverted = GanttTimeline.Build(new GanttScaleOptions
            {
                RangeStart = Day("2024-01-10").ToOADate(),
                RangeEnd = Day("2024-01-05").ToOADate()
            }, Monday, Monday);

            Assert.Equal((GanttWeekendMode.Plain, 2), (weekend.WeekendMode, weekend.VisibleDayCount));
            Assert.Equal((Day("2024-01-10"), 1), (inverted.Start, inverted.VisibleDayCount));
            Assert.Throws<InvalidOperationException>(() =>
                GanttTimeline.Build(new GanttScaleOptions(), Day("1900-01-01"), Day("2010-01-01")));
        }

        /// <summary>
        /// 21 days give weeks over days and 22 give months over weeks; 366 give quarters over
        /// months; 1830 give years over quarters and 1831 give years alone.
        /// </summary>
        [Theory]
        [InlineData(21, new[] { GanttScaleTier.Weeks, GanttScaleTier.Days })]
        [InlineData(22, new[] { GanttScaleTier.Months, GanttScaleTier.Weeks })]
        [InlineData(366, new[] { GanttScaleTier.Quarters, GanttScaleTier.Months })]
        [InlineData(1830, new[] { GanttScaleTier.Years, GanttScaleTier.Quarters })]
        [InlineData(1831, new[] { GanttScaleTier.Years })]
        public void AutomaticTiers_FollowTheVisibleSpan(int days, GanttScaleTier[] tiers)
        {
            Assert.Equal(tiers, GanttTimeline.AutomaticTiers(days));
        }

        [Fact]
        public void Activities_SkipUndatedRowsAndOrderSwappedDates()
        {
            var model = new ChartModel { Type = BriritoChartType.Gantt };
            // Row 0 is stored as 45300 then 45290 and must come back ordered; row 1 lacks a start
            // and is skipped; row 2 has only a start, so its End is null; row 3 has no values at
            // all.
            model.Series.Add(new SeriesModel { Values = { 45300, 45290 } });
            model.Series.Add(new SeriesModel { Values = { null, 45295 } });
            model.Series.Add(new SeriesModel { Values = { 45310 } });
            model.Series.Add(new SeriesModel { Values = null });

            List<GanttPlot.Activity> activities = GanttPlot.Activities(model);

            Assert.Equal(new[] { (0, 45290d, (double?)45300), (2, 45310, null) },
                activities.Select(a => (a.Row, a.Start, a.End)));
            // The activities span 45290 to 45310, 21 days counting both ends; with no activities
            // there is nothing to build from, so the call throws.
            Assert.Equal(21, GanttPlot.BuildTimeline(model, activities).CalendarDayCount);
            Assert.Throws<InvalidOperationException>(() => GanttPlot.BuildTimeline(model, new List<GanttPlot.Activity>()));
        }

        [Fact]
        public void RangeDrags_StepWholePeriodsAndShowTheEndAsItsLastDay()
        {
            GanttTimeline timeline = TwoWeeks(GanttWeekendMode.Plain);
            var start = new GanttDragContext
            {
                Timeline = timeline, Target = GanttDragTarget.RangeStart, SnapTier = GanttScaleTier.Months,
                OriginalDate = Day("2024-01-15"), Opposite = Day("2024-12-31"), WeekStart = DayOfWeek.Monday
            };
            var end = new GanttDragContext
            {
                Timeline = timeline, Target = GanttDragTarget.RangeEnd, SnapTier = GanttScaleTier.Months,
                OriginalDate = Day("2024-01-15"), Opposite = Monday, WeekStart = DayOfWeek.Monday
            };

            // A range end at unit 14 shows as 14 January, the last visible day, not the exclusive
            // 15th. A months start on 15 January steps back to 1 January or forward to 1 February,
            // and an end steps forward to 31 January. 45 points, one and a half 30-point steps,
            // make two steps and reach 1 March.
            Assert.Equal(Day("2024-01-14"), GanttDragMath.BoundaryDateFor(timeline, GanttDragTarget.RangeEnd, 14));
            Assert.Equal((Day("2024-01-01"), Day("2024-02-01")), (GanttDragMath.StepPeriods(start, -1), GanttDragMath.StepPeriods(start, 1)));
            Assert.Equal(Day("2024-01-31"), GanttDragMath.StepPeriods(end, 1));
            Assert.Equal(Day("2024-03-01"), GanttDragMath.Resolve(start, 45));
        }

        [Theory]
        [InlineData(-15, -1)]
        [InlineData(double.NaN, 0)]
        public void PeriodSteps_RoundEachThirtyPointsAwayFromZero(double deltaPoints, int steps)
        {
            // Each 30 points is one period step, and half a step rounds away from zero, so -15
            // gives -1; NaN gives no step.
            Assert.Equal(steps, GanttDragMath.PeriodSteps(deltaPoints));
        }

        [Theory]
        [InlineData(GanttDragTarget.SpanStart, "2024-01-20", "2024-01-10", "2024-01-09")]
        [InlineData(GanttDragTarget.SpanEnd, "2024-01-02", "2024-01-10", "2024-01-11")]
        [InlineData(GanttDragTarget.RangeStart, "2024-02-01", "2024-01-10", "2024-01-10")]
        [InlineData(GanttDragTarget.RangeEnd, "2200-01-01", "2024-01-01", "2124-01-01")]
        [InlineData(GanttDragTarget.Point, "0050-01-01", "2024-01-01", "0100-01-01")]
        public void Clamp_KeepsSpansOneDayApartRangesWithinACenturyAndDatesInBounds(
            GanttDragTarget target, string candidate, string opposite, string expected)
        {
            // A span start stays at least a day before its end and a span end at least a day after
            // its start; a range start past its opposite is pulled back to it; a range end stays
            // within a hundred years of its start; and any date is held at year 100 or later.
            Assert.Equal(Day(expected), GanttDragMath.Clamp(target, Day(candidate), Day(opposite)));
        }

        [Fact]
        public void Handles_RoundTripTheirRolesAndSitUpToTheClosingEdge()
        {
            foreach (GanttDragTarget target in Enum.GetValues(typeof(GanttDragTarget)))
            {
                // Upper-casing each role before parsing shows that parsing ignores case and that
                // every target maps to its own role.
                Assert.True(GanttDragMath.TryParseRole(GanttDragMath.RoleFor(target).ToUpperInvariant(), out GanttDragTarget parsed));
                Assert.Equal(target, parsed);
            }
            Assert.False(GanttDragMath.TryParseRole("gantt-other", out _));

            GanttTimeline timeline = TwoWeeks(GanttWeekendMode.Plain);
            // A handle may sit on the closing edge, 15 January at unit 14, but not a day later and
            // not before the start.
            Assert.True(GanttDragMath.TryHandleUnits(timeline, Day("2024-01-15"), out double closing));
            Assert.Equal(14, closing);
            Assert.False(GanttDragMath.TryHandleUnits(timeline, Day("2024-01-16"), out _));
            Assert.False(GanttDragMath.TryHandleUnits(timeline, Day("2023-12-31"), out _));
        }

        /// <summary>
        /// From slot 1 on 10-point slots, 14 points lands in slot 2, 25 points in slot 3, and -15
        /// points stops at slot 0; a zero slot height leaves slot 2 in place, and zero slots give
        /// 0.
        /// </summary>
        [Theory]
        [InlineData(1, 14, 10, 4, 2)]
        [InlineData(1, 25, 10, 4, 3)]
        [InlineData(1, -15, 10, 4, 0)]
        [InlineData(2, 5, 0, 4, 2)]
        [InlineData(0, 5, 10, 0, 0)]
        public void RowDrag_MovesWholeSlotsWithinTheRows(int grab, double delta, double slotHeight, int slots, int expected)
        {
            Assert.Equal(expected, GanttRowDrag.SlotAfterDrag(grab, delta, slotHeight, slots));
        }

        [Fact]
        public void RowDrag_MapsSlotsBackToRowsThroughTheTaggedOrder()
        {
            // Rows round-trip through their text form in the tagged order. Row 2 sits in slot 1,
            // and dragged -12 points on 10-point slots it lands in slot 0, which holds row 4. Row
            // 9 is not in the list and comes back unchanged. Text with a non-number parses to an
            // empty list, and a null list formats as empty.
            List<int> rows = GanttRowDrag.ParseRows(GanttRowDrag.FormatRows(new[] { 4, 2, 7 }));

            Assert.Equal(new[] { 4, 2, 7 }, rows);
            Assert.Equal(4, GanttRowDrag.RowAfterDrag(rows, 2, -12, 10));
            Assert.Equal(9, GanttRowDrag.RowAfterDrag(rows, 9, 30, 10));
            Assert.Empty(GanttRowDrag.ParseRows("4,x"));
            Assert.Equal(string.Empty, GanttRowDrag.FormatRows(null));
        }

        [Theory]
        [InlineData(10, "1 week 3 days")]
        [InlineData(7, "1 week")]
        [InlineData(1, "1 day")]
        [InlineData(-3, "0 days")]
        public void RangeSummary_SpellsDurationsInWeeksAndDays(int days, string text)
        {
            // Days split into whole weeks and leftover days, singular for one; a negative count
            // reads as 0 days.
            Assert.Equal(text, GanttRangeSummary.Duration(days));
        }

        [Fact]
        public void RangeSummary_DescribesRangesAndWhatFallsOutsideThem()
        {
            DateTime first = Day("2024-03-01"), tenth = Day("2024-03-10");

            // InclusiveDays counts both ends in either order, so 3 back to 1 March is 3. Describe
            // writes dd/MM/yyyy and shows a missing start as fit to data. The note is null inside
            // the range, says partly outside when an item crosses the start, and says outside when
            // the item lies past the end.
            Assert.Equal(3, GanttRangeSummary.InclusiveDays(Day("2024-03-03"), first));
            Assert.Equal("01/03/2024 to 10/03/2024, 1 week 3 days", GanttRangeSummary.Describe(first, tenth));
            Assert.Equal("(fit to data) to 10/03/2024", GanttRangeSummary.Describe(null, tenth));
            Assert.Null(GanttRangeSummary.OutsideRangeNote(Day("2024-03-02"), Day("2024-03-04"), first, tenth));
            Assert.StartsWith("Partly outside the chart's timeline (01/03/2024 to 10/03/2024)",
                GanttRangeSummary.OutsideRangeNote(Day("2024-02-20"), Day("2024-03-04"), first, tenth));
            Assert.StartsWith("Outside the chart's timeline",
                GanttRangeSummary.OutsideRangeNote(Day("2024-04-01"), Day("2024-03-11"), first, tenth));
        }

        [Fact]
        public void TextColumns_ShrinkTowardTheirFloorToKeepSixtyPointsOfPlot()
        {
            GanttColumnLayout crowded = GanttColumnLayout.Build(0, 300, 150, 150, 40);
            GanttColumnLayout roomy = GanttColumnLayout.Build(10, 500, 20, null, null);

            // The crowded layout's expected positions are each requested width less a share of 100
            // points, in proportions 132 and 22 of 286, so the columns shrink in proportion while
            // the plot keeps exactly 60 points. The roomy layout, built with nulls for its last
            // two arguments, shows no Responsible column.
            Assert.Equal(60f, crowded.PlotWidth, 3);
            Assert.Equal(150f - 100f * 132f / 286f, crowded.PlotLeft, 3);
            Assert.Equal(300f - (40f - 100f * 22f / 286f), crowded.RemarkLeft, 3);
            Assert.Equal((50f, 460f, false), (roomy.PlotLeft, roomy.PlotWidth, roomy.IsVisible(GanttTextColumn.Responsible)));
            Assert.Equal((10f, 510f), (roomy.RowBandLeft, roomy.RowBandRight));
        }

        [Fact]
        public void TextColumns_MatchHeadersAndWriteNormalisedCells()
        {
            var row = new SeriesModel { Name = "Build", Responsible = "Ann" };

            // Header matching trims and ignores case, and a header such as Activity is refused.
            // DatasheetHeaders keeps existing headers as typed and adds Remark. Apply stores blank
            // text as null, joins line breaks with a space, and refuses a blank activity name,
            // which leaves Build in place.
            Assert.True(GanttCellText.TryMatchHeader(" remark ", out GanttTextColumn column));
            Assert.Equal(GanttTextColumn.Remark, column);
            Assert.False(GanttCellText.TryMatchHeader("Activity", out _));
            Assert.Equal(new[] { "Start", " RESPONSIBLE ", "Remark" }, GanttCellText.DatasheetHeaders(new[] { "Start", " RESPONSIBLE " }));
            Assert.True(GanttCellText.Apply(row, GanttTextColumn.Responsible, "  \r\n"));
            Assert.Null(row.Responsible);
            Assert.False(GanttCellText.Apply(row, GanttTextColumn.Activity, " "));
            Assert.True(GanttCellText.Apply(row, GanttTextColumn.Remark, "two\nlines"));
            Assert.Equal(("Build", "two lines"), (row.Name, row.Remark));
        }
    }
}
