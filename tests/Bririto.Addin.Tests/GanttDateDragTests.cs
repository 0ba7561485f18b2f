/*
 * Drives GanttDateDrag against one fixed Gantt model. TryBind turns a feature string and a drag
 * target into a binding, and TryCommit and TryCommitRow turn a point delta into a date or a row
 * slot and write it into the model. TryApplyDrag takes the bind arguments plus a delta and commits
 * in a single call. Each test builds a new model and timeline, then reads the model back as text
 * through Stored, so every assertion compares both the committed value and what the model now
 * holds. The write helpers are also called directly, to show that a refused write leaves the model
 * as built.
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
    // Gantt date and row drags: binding a grabbed handle to the model and committing the drop.
    // The timeline shows 1-31 January 2024 with every day kept, so one unit is one day;
    // at 10 points per unit a 30-point drag moves three days.
    public class GanttDateDragTests
    {
        /// <summary>
        /// Every bind uses this scale; changing it changes how many days each deltaPoints value in
        /// the cases below stands for.
        /// </summary>
        private const double PointsPerUnit = 10;

        [Fact]
        public void BarEndDrag_MovesTheBarsEndDate()
        {
            ChartModel model = GanttChart();

            // The bar ends on 10 January; 30 points at 10 per unit is three days, so the end moves
            // to 13 January and the start stays on 5 January.
            Assert.True(GanttDateDrag.TryApplyDrag(model, "gantt-bar:0", GanttDragTarget.SpanEnd,
                Timeline(model), PointsPerUnit, 30, out DateTime committed));

            Assert.Equal(Day(13), committed);
            Assert.Equal((Oa(5), Oa(13)), (model.GanttBars[0].Start, model.GanttBars[0].End));
        }

        /// <summary>
        /// Span cases on the 5–10 January bar: -30 on the start gives 2 January; +100 on the start
        /// would pass the end, so it stops on 9 January, a day short; -100 on the end stops on 6
        /// January, a day after the start. The shade, 8–12 January, moved 15 points shifts to
        /// 10–14. The bracket, stored from 10 back to 3 January, moved 10 points comes back ordered
        /// as 4–11. The milestone at 18:00 on 20 January, moved -10, commits the whole day 19
        /// January.
        /// </summary>
        [Theory]
        [InlineData("gantt-bar:0", GanttDragTarget.SpanStart, -30, "2024-01-02", "2024-01-02|2024-01-10")]
        [InlineData("gantt-bar:0", GanttDragTarget.SpanStart, 100, "2024-01-09", "2024-01-09|2024-01-10")]
        [InlineData("gantt-bar:0", GanttDragTarget.SpanEnd, -100, "2024-01-06", "2024-01-05|2024-01-06")]
        [InlineData("gantt-bar:0", GanttDragTarget.SpanMove, -20, "2024-01-03", "2024-01-03|2024-01-08")]
        [InlineData("gantt-shade:0", GanttDragTarget.SpanMove, 15, "2024-01-10", "2024-01-10|2024-01-14")]
        [InlineData("gantt-bracket:0", GanttDragTarget.SpanMove, 10, "2024-01-04", "2024-01-04|2024-01-11")]
        [InlineData("gantt-milestone:0", GanttDragTarget.Point, -10, "2024-01-19", "2024-01-19")]
        [InlineData("gantt-row:1", GanttDragTarget.Point, 20, "2024-01-22", "2024-01-22|")]
        [InlineData("gantt-row:0", GanttDragTarget.SpanEnd, 10, "2024-01-11", "2024-01-05|2024-01-11")]
        [InlineData("gantt-row:2", GanttDragTarget.Point, 20, "2024-01-17", "2024-01-17|2024-01-17")]
        [InlineData("gantt-row:3", GanttDragTarget.SpanStart, 10, "2024-01-09", "2024-01-12|2024-01-09")]
        [InlineData("gantt-scale:days", GanttDragTarget.RangeEnd, 20, "2024-02-02", "2024-01-01|2024-02-02")]
        [InlineData("gantt-scale:months", GanttDragTarget.RangeEnd, 30, "2024-02-29", "2024-01-01|2024-02-29")]
        [InlineData("gantt-scale:weeks", GanttDragTarget.RangeStart, -30, "2023-12-30", "2023-12-30|2024-01-31")]
        [InlineData("gantt-scale:months", GanttDragTarget.RangeStart, 10, null, "2024-01-01|2024-01-31")]
        [InlineData("gantt-bar:0", GanttDragTarget.SpanEnd, 4, null, "2024-01-05|2024-01-10")]
        [InlineData("gantt-bar:0", GanttDragTarget.SpanMove, 0, null, "2024-01-05|2024-01-10")]
        public void DateDrag_CommitsTheSnappedClampedDate(string feature, GanttDragTarget target, double deltaPoints,
            string expectedCommit, string expectedStored)
        {
            // Row cases: row 1 has only a start, so a Point drag of 20 moves it to 22 January and
            // leaves the end empty; row 2 holds 15 January twice, and a Point drag moves both
            // columns; row 3 is stored 12 then 8, and a start drag of 10 rewrites the 8 as 9 in
            // its own column.
            ChartModel model = GanttChart();
            GanttTimeline timeline = Timeline(model);
            Assert.True(GanttDateDrag.TryBind(model, feature, target, timeline, PointsPerUnit, out var binding));

            // Scale cases: a days end drag of 20 moves 31 January to 2 February, and a months end
            // drag of 30 moves it one month, shown as 29 February, the last day. A months start
            // drag of only 10 points, a 4-point bar end drag and a zero move all commit nothing.
            bool moved = GanttDateDrag.TryCommit(model, feature, binding, deltaPoints, out DateTime committed);

            // A true result must match an expected commit; the stored dates are compared in every
            // case, so a refused drag must leave them exactly as built.
            Assert.Equal(expectedCommit != null, moved);
            if (moved)
            {
                Assert.Equal(Parse(expectedCommit), committed);
            }
            Assert.Equal(expectedStored, Stored(model, feature));
        }

        /// <summary>
        /// Refused cases: there is no bar 5; milestone 1 lies in March, outside the timeline; row 1
        /// has no end to take a start drag; row 0 has two dates, so it takes no Point drag; a bar
        /// takes no Point drag; fortnights is no scale; a separator carries no date; the empty
        /// feature names nothing.
        /// </summary>
        [Theory]
        [InlineData("gantt-bar:5", GanttDragTarget.SpanEnd)]
        [InlineData("gantt-milestone:1", GanttDragTarget.Point)]
        [InlineData("gantt-row:1", GanttDragTarget.SpanStart)]
        [InlineData("gantt-row:0", GanttDragTarget.Point)]
        [InlineData("gantt-bar:0", GanttDragTarget.Point)]
        [InlineData("gantt-scale:fortnights", GanttDragTarget.RangeStart)]
        [InlineData("gantt-separator:0", GanttDragTarget.SpanMove)]
        [InlineData("", GanttDragTarget.SpanEnd)]
        public void TryBind_RefusesFeaturesWithoutADraggableDate(string feature, GanttDragTarget target)
        {
            ChartModel model = GanttChart();
            Assert.False(GanttDateDrag.TryBind(model, feature, target, Timeline(model), PointsPerUnit, out var binding));
            // A refused bind must also leave the out binding null.
            Assert.Null(binding);
        }

        [Fact]
        public void TryBind_RefusesNonGanttChartsAndBadScales()
        {
            ChartModel model = GanttChart();
            GanttTimeline timeline = Timeline(model);

            // Zero points per unit and a missing timeline are each refused on the Gantt chart
            // itself; after the type becomes Bar, even a valid Gantt feature is refused.
            Assert.False(GanttDateDrag.TryBind(model, "gantt-bar:0", GanttDragTarget.SpanEnd, timeline, 0, out _));
            Assert.False(GanttDateDrag.TryBind(model, "gantt-bar:0", GanttDragTarget.SpanEnd, null, PointsPerUnit, out _));
            model.Type = BriritoChartType.Bar;
            Assert.False(GanttDateDrag.TryBind(model, "gantt-bar:0", GanttDragTarget.SpanEnd, timeline, PointsPerUnit, out _));
            Assert.False(GanttDateDrag.TryApplyDrag(model, "gantt-bar:0", GanttDragTarget.SpanEnd, timeline, PointsPerUnit, 30, out DateTime committed));
            // The failed apply leaves committed at its default and the bar end still on 10
            // January.
            Assert.Equal(default(DateTime), committed);
            Assert.Equal(Oa(10), model.GanttBars[0].End);
        }

        /// <summary>
        /// Slots 0–3 map to rows 0–3 at 20 points each: the bar on row 1 moved 45 points lands on
        /// row 3, moved -100 stops at row 0, and moved 5 stays on row 1 and reports no move. The
        /// milestone on row 2 moved -20 lands on row 1, and the bracket on row 0 moved 1000 stops
        /// at row 3.
        /// </summary>
        [Theory]
        [InlineData("gantt-bar:0", 45, true, 3)]
        [InlineData("gantt-bar:0", -100, true, 0)]
        [InlineData("gantt-bar:0", 5, false, 1)]
        [InlineData("gantt-milestone:0", -20, true, 1)]
        [InlineData("gantt-bracket:0", 1000, true, 3)]
        public void RowDrag_MovesTheElementToTheSlotItLandsIn(string feature, double deltaPoints, bool moved, int row)
        {
            ChartModel model = GanttChart();
            GanttTimeline timeline = Timeline(model);
            // Milestones bind with Point and the other features with SpanMove, because a row drag
            // starts from an ordinary date binding.
            Assert.True(GanttDateDrag.TryBind(model, feature, feature.StartsWith("gantt-milestone:", StringComparison.Ordinal)
                ? GanttDragTarget.Point : GanttDragTarget.SpanMove, timeline, PointsPerUnit, out var binding));

            Assert.Equal(moved, GanttDateDrag.TryCommitRow(model, feature, binding, new List<int> { 0, 1, 2, 3 }, 20,
                deltaPoints, out int committedRow));

            Assert.Equal(row, committedRow);
            // The row read back from the model must equal the reported row, including when nothing
            // moved.
            Assert.True(GanttDateDrag.TryReadRow(model, feature, out int stored));
            Assert.Equal(row, stored);
        }

        [Fact]
        public void RowDrag_OfATimescaleBinding_HasNoRowToMove()
        {
            ChartModel model = GanttChart();
            Assert.True(GanttDateDrag.TryBind(model, "gantt-scale:days", GanttDragTarget.RangeStart, Timeline(model), PointsPerUnit, out var binding));
            // A timescale binding has no Row, so TryCommitRow refuses it whatever the delta.
            Assert.Null(binding.Row);
            Assert.False(GanttDateDrag.TryCommitRow(model, "gantt-scale:days", binding, new List<int> { 0, 1 }, 20, 40, out _));
        }

        [Fact]
        public void Writes_RefuseBadInputWithoutTouchingTheModel()
        {
            ChartModel model = GanttChart();
            var beforeYear100 = new DateTime(50, 1, 1);

            // Refused here: a span or end date before year 100, SpanMove given to a plain write,
            // row 9 past the last series, a negative row, and a row on a shade. The bar must still
            // read 5–10 January on row 1 afterwards.
            Assert.False(GanttDateDrag.TryWriteSpan(model, "gantt-bar:0", beforeYear100, Day(20)));
            Assert.False(GanttDateDrag.TryWrite(model, "gantt-bar:0", GanttDragTarget.SpanEnd, beforeYear100));
            Assert.False(GanttDateDrag.TryWrite(model, "gantt-bar:0", GanttDragTarget.SpanMove, Day(20)));
            Assert.False(GanttDateDrag.TryWrite(model, "gantt-row:9", GanttDragTarget.SpanEnd, Day(20)));
            Assert.False(GanttDateDrag.TryWriteRow(model, "gantt-bar:0", -1));
            Assert.False(GanttDateDrag.TryWriteRow(model, "gantt-shade:0", 2));
            Assert.Equal("2024-01-05|2024-01-10", Stored(model, "gantt-bar:0"));
            Assert.Equal(1, model.GanttBars[0].Row);
        }

        [Fact]
        public void ReadoutText_UsesTheFieldsOwnFormat()
        {
            ChartModel model = GanttChart();
            // Both the shade and the first milestone carry dd.MM.yyyy, so their readouts use it:
            // the shade moved 15 points reads 10 to 14 January, as in the date drag case; the
            // milestone moved -20 reads 18 January; a null binding reads empty.
            Assert.True(GanttDateDrag.TryBind(model, "gantt-shade:0", GanttDragTarget.SpanMove, Timeline(model), PointsPerUnit, out var move));
            Assert.True(GanttDateDrag.TryBind(model, "gantt-milestone:0", GanttDragTarget.Point, Timeline(model), PointsPerUnit, out var point));

            Assert.Equal("10.01.2024 - 14.01.2024", GanttDateDrag.ReadoutText(move, 15));
            Assert.Equal("18.01.2024", GanttDateDrag.ReadoutText(point, -20));
            Assert.Equal(string.Empty, GanttDateDrag.ReadoutText(null, 0));
        }

        // Rows: 0 spans 5-10 Jan, 1 is a milestone row on 20 Jan, 2 a milestone row holding 15 Jan
        // in both columns, 3 a span stored in reverse, 12 back to 8 Jan.
        private static ChartModel GanttChart()
        {
            // Besides the rows, the model holds a bar on row 1 over 5–10 January, a bracket on row
            // 0 stored from 10 back to 3 January, a shade over 8–12 January, and two milestones,
            // one at 18:00 on 20 January and one on 15 March, outside the timeline.
            return new ChartModel
            {
                Type = BriritoChartType.Gantt,
                Categories = new List<string> { "Start", "End" },
                Series = new List<SeriesModel>
                {
                    new SeriesModel { Name = "Plan", Values = new List<double?> { Oa(5), Oa(10) } },
                    new SeriesModel { Name = "Launch", Values = new List<double?> { Oa(20), null } },
                    new SeriesModel { Name = "Build", Values = new List<double?> { Oa(15), Oa(15) } },
                    new SeriesModel { Name = "Test", Values = new List<double?> { Oa(12), Oa(8) } },
                },
                GanttScale = new GanttScaleOptions { RangeStart = Oa(1), RangeEnd = Oa(31) },
                GanttBars = new List<GanttBar> { new GanttBar { Row = 1, Start = Oa(5), End = Oa(10) } },
                GanttBrackets = new List<GanttBracket> { new GanttBracket { Row = 0, Start = Oa(10), End = Oa(3) } },
                GanttShades = new List<GanttShade> { new GanttShade { Start = Oa(8), End = Oa(12), DateFormat = "dd.MM.yyyy" } },
                GanttMilestones = new List<GanttMilestone>
                {
                    new GanttMilestone { Row = 2, Date = Oa(20) + 0.75, DateFormat = "dd.MM.yyyy" },
                    new GanttMilestone { Row = 0, Date = new DateTime(2024, 3, 15).ToOADate() },
                },
            };
        }

        private static GanttTimeline Timeline(ChartModel model)
        {
            // The model's scale options are passed together with 1 and 31 January, the same days
            // as the scale's stored range.
            return GanttTimeline.Build(model.GanttScale, Day(1), Day(31));
        }

        // The stored dates behind a feature, "start|end" (or the one date of a milestone).
        private static string Stored(ChartModel model, string feature)
        {
            // Scale features read the model's range, milestones their one date, and rows their two
            // value columns in stored order, so a reversed row reads reversed; any other feature
            // must be a span that TryReadSpanDates can read.
            if (feature.StartsWith("gantt-scale:", StringComparison.Ordinal))
            {
                return Text(model.GanttScale.RangeStart) + "|" + Text(model.GanttScale.RangeEnd);
            }
            if (ChartInteractionPolicy.TryParseGanttMilestoneFeature(feature, out int milestone))
            {
                return Text(model.GanttMilestones[milestone].Date);
            }
            if (ChartInteractionPolicy.TryParseGanttRowFeature(feature, out int row))
            {
                return Text(model.Series[row].Values[0]) + "|" + Text(model.Series[row].Values[1]);
            }
            Assert.True(GanttDateDrag.TryReadSpanDates(model, feature, out double start, out double end, out _));
            return Text(start) + "|" + Text(end);
        }

        private static string Text(double? oa)
        {
            // Midnight is dropped, so whole days read as plain dates while a time such as 18:00
            // stays visible; a null value gives an empty string, which is how a missing row end
            // shows after the bar.
            return oa.HasValue
                ? DateTime.FromOADate(oa.Value).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture).Replace(" 00:00", "")
                : "";
        }

        private static DateTime Day(int day) => new DateTime(2024, 1, day);

        /// <summary>
        /// The model stores dates as OLE Automation doubles, so every fixture date goes through
        /// this.
        /// </summary>
        private static double Oa(int day) => Day(day).ToOADate();

        /// <summary>
        /// Expected commits in the cases are yyyy-MM-dd text, parsed with the invariant culture.
        /// </summary>
        private static DateTime Parse(string text) => DateTime.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
