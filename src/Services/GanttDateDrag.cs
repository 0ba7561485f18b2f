using System;
using System.Collections.Generic;
using Bririto.Addin.Model;
using Bririto.Addin.Rendering;

namespace Bririto.Addin.Services
{
    // Binds a Gantt date-field drag (timescale range edge, single point, span edge or whole span)
    // to the chart model. A binding holds the grabbed date, the opposite date, the grab point in
    // units, the point scale and the target, and a commit resolves and writes the new date(s).
    public static class GanttDateDrag
    {
        // Binds a drag of a Gantt date field. Returns false when the chart is not a Gantt chart,
        // the feature does not name a draggable date, or the date lies outside the timeline.
        public static bool TryBind(ChartModel model, string feature, GanttDragTarget target,
                                   GanttTimeline timeline, double pointsPerUnit, out Binding binding)
        {
            binding = null;
            if (model == null || timeline == null || pointsPerUnit <= 0) return false;
            if (model.Type != BriritoChartType.Gantt) return false;
            if (string.IsNullOrEmpty(feature)) return false;

            // A scale with no options still resolves a week start, so week-based formats and
            // snapping behave the same on an unconfigured chart.
            DayOfWeek weekStart =
                GanttTimeline.ResolveWeekStart((model.GanttScale ?? new GanttScaleOptions()).WeekStartsOn);

            // Timescale date drag: RangeStart / RangeEnd, snapped to the tier of the grabbed band.
            if (target == GanttDragTarget.RangeStart || target == GanttDragTarget.RangeEnd)
            {
                GanttScaleTier tier;
                if (!ChartInteractionPolicy.TryParseGanttScaleFeature(feature, out tier)) return false;
                bool isRangeStart = target == GanttDragTarget.RangeStart;
                // EndExclusive is one past the last visible day, so the range-end handle grabs the
                // last day itself; at the calendar's minimum the add fails and the end date is
                // kept unchanged.
                DateTime rangeEndDate = SafeAddDays(timeline.EndExclusive, -1);
                binding = new Binding
                {
                    DateFormat = "d MMM yyyy",
                    WeekStart = weekStart,
                    Context = new GanttDragContext
                    {
                        Timeline = timeline,
                        Target = target,
                        PointsPerUnit = pointsPerUnit,
                        GrabUnits = isRangeStart ? 0 : timeline.VisibleDayCount,
                        OriginalDate = isRangeStart ? timeline.Start : rangeEndDate,
                        Opposite = isRangeStart ? rangeEndDate : timeline.Start,
                        SnapTier = tier,
                        WeekStart = weekStart
                    }
                };
                return true;
            }

            // Single-date milestone drag: the milestone's own date is both the grabbed and the
            // opposite date.
            if (target == GanttDragTarget.Point)
            {
                double d;
                string df;
                int? row;
                if (!TryReadPoint(model, feature, out d, out df, out row)) return false;
                // Only the calendar day is kept, so a stored time of day never shifts the grab
                // point or makes an unmoved commit look like a change.
                DateTime date = GanttDateFormats.FromOa(d).Date;
                double u;
                // A milestone whose date falls outside the visible timeline has no grab point and
                // cannot be bound.
                if (!GanttDragMath.TryHandleUnits(timeline, date, out u)) return false;
                binding = new Binding
                {
                    DateFormat = df,
                    WeekStart = weekStart,
                    Row = row,
                    Context = new GanttDragContext
                    {
                        Timeline = timeline,
                        Target = target,
                        PointsPerUnit = pointsPerUnit,
                        GrabUnits = u,
                        OriginalDate = date,
                        Opposite = date
                    }
                };
                return true;
            }

            double a0, b0;
            string format;
            if (!TryReadSpan(model, feature, out a0, out b0, out format)) return false;
            if (target == GanttDragTarget.SpanMove)
            {
                // Order the persisted endpoints, grab from the earlier one and remember the row.
                DateTime earlier = GanttDateFormats.FromOa(a0).Date, later = GanttDateFormats.FromOa(b0).Date;
                // Stored endpoints may be reversed; sorting them makes the grab and the kept
                // duration independent of which end was saved first.
                if (later < earlier) { DateTime sw = earlier; earlier = later; later = sw; }
                double grab;
                if (!GanttDragMath.TryHandleUnits(timeline, earlier, out grab)) return false;
                binding = new Binding
                {
                    DateFormat = format,
                    WeekStart = weekStart,
                    Row = TryReadRow(model, feature, out int pickedRow) ? (int?)pickedRow : null,
                    Context = new GanttDragContext
                    {
                        Timeline = timeline,
                        Target = target,
                        PointsPerUnit = pointsPerUnit,
                        GrabUnits = grab,
                        OriginalDate = earlier,
                        Opposite = later
                    }
                };
                return true;
            }
            // Any target that reaches this point is treated as one span edge; SpanStart takes the
            // first stored value and every other target takes the second.
            bool isStart = target == GanttDragTarget.SpanStart;
            // The opposite end is taken as stored, not sorted, so on a reversed span the grabbed
            // edge can be the later date.
            DateTime picked = GanttDateFormats.FromOa(isStart ? a0 : b0).Date;
            DateTime other = GanttDateFormats.FromOa(isStart ? b0 : a0).Date;
            double du;
            if (!GanttDragMath.TryHandleUnits(timeline, picked, out du)) return false;
            binding = new Binding
            {
                DateFormat = format,
                WeekStart = weekStart,
                Row = TryReadRow(model, feature, out int r) ? (int?)r : null,
                Context = new GanttDragContext
                {
                    Timeline = timeline,
                    Target = target,
                    PointsPerUnit = pointsPerUnit,
                    GrabUnits = du,
                    OriginalDate = picked,
                    Opposite = other
                }
            };
            return true;
        }

        // Row a bar/bracket/milestone occupies, for row-drag seeding and commit.
        public static bool TryReadRow(ChartModel model, string feature, out int row)
        {
            row = 0;
            if (model == null || string.IsNullOrEmpty(feature)) return false;
            int i;
            if (ChartInteractionPolicy.TryParseGanttBarFeature(feature, out i))
            {
                GanttBar b = At(model.GanttBars, i);
                if (b == null) return false;
                row = b.Row;
                return true;
            }
            if (ChartInteractionPolicy.TryParseGanttBracketFeature(feature, out i))
            {
                GanttBracket b = At(model.GanttBrackets, i);
                if (b == null) return false;
                row = b.Row;
                return true;
            }
            if (ChartInteractionPolicy.TryParseGanttMilestoneFeature(feature, out i))
            {
                GanttMilestone m = At(model.GanttMilestones, i);
                if (m == null) return false;
                row = m.Row;
                return true;
            }
            return false;
        }

        // Persists a row index onto a bar, bracket or milestone.
        public static bool TryWriteRow(ChartModel model, string feature, int row)
        {
            if (model == null || model.Type != BriritoChartType.Gantt) return false;
            if (string.IsNullOrEmpty(feature) || row < 0) return false;
            int i;
            if (ChartInteractionPolicy.TryParseGanttBarFeature(feature, out i))
            {
                GanttBar b = At(model.GanttBars, i);
                if (b == null) return false;
                b.Row = row;
                return true;
            }
            if (ChartInteractionPolicy.TryParseGanttBracketFeature(feature, out i))
            {
                GanttBracket b = At(model.GanttBrackets, i);
                if (b == null) return false;
                b.Row = row;
                return true;
            }
            if (ChartInteractionPolicy.TryParseGanttMilestoneFeature(feature, out i))
            {
                GanttMilestone m = At(model.GanttMilestones, i);
                if (m == null) return false;
                m.Row = row;
                return true;
            }
            return false;
        }

        // Persists both ends of a span in one model edit.
        public static bool TryWriteSpan(ChartModel model, string feature, DateTime start, DateTime end)
        {
            if (model == null || model.Type != BriritoChartType.Gantt) return false;
            if (string.IsNullOrEmpty(feature)) return false;
            double oy, oz;
            try
            {
                // Both conversions run before any record is touched, so an out-of-range date
                // leaves the model unchanged instead of half-written.
                oy = start.Date.ToOADate();
                oz = end.Date.ToOADate();
            }
            catch (OverflowException) { return false; }

            int i;
            if (ChartInteractionPolicy.TryParseGanttBarFeature(feature, out i))
            {
                GanttBar b = At(model.GanttBars, i);
                if (b == null) return false;
                b.Start = oy;
                b.End = oz;
                return true;
            }
            if (ChartInteractionPolicy.TryParseGanttBracketFeature(feature, out i))
            {
                GanttBracket b = At(model.GanttBrackets, i);
                if (b == null) return false;
                b.Start = oy;
                b.End = oz;
                return true;
            }
            if (ChartInteractionPolicy.TryParseGanttShadeFeature(feature, out i))
            {
                GanttShade s = At(model.GanttShades, i);
                if (s == null) return false;
                s.Start = oy;
                s.End = oz;
                return true;
            }
            // Row spans are only written when the row holds at least two values; otherwise false
            // is returned and nothing changes.
            if (ChartInteractionPolicy.TryParseGanttRowFeature(feature, out i))
                return TryWriteRowDates(model, i, oy, oz);
            return false;
        }

        // Persists one date for the given target: a timescale range edge, a milestone point or one
        // edge of a span. False for a non-Gantt chart or a feature without a matching record.
        public static bool TryWrite(ChartModel model, string feature, GanttDragTarget target, DateTime date)
        {
            if (model == null || model.Type != BriritoChartType.Gantt) return false;
            if (string.IsNullOrEmpty(feature)) return false;
            double oa;
            // Converting before the switch means no target writes anything when the date cannot be
            // turned into an OA value.
            try { oa = date.Date.ToOADate(); }
            catch (OverflowException) { return false; }
            switch (target)
            {
                case GanttDragTarget.RangeStart:
                case GanttDragTarget.RangeEnd:
                {
                    if (!IsTimescaleFeature(feature)) return false;
                    // Dragging a range edge on a chart with no scale options creates them, so the
                    // first drag persists instead of failing.
                    if (model.GanttScale == null) model.GanttScale = new GanttScaleOptions();
                    if (target == GanttDragTarget.RangeStart) model.GanttScale.RangeStart = oa;
                    else model.GanttScale.RangeEnd = oa;
                    return true;
                }
                case GanttDragTarget.Point:
                    // A milestone's one committed point is its Date.
                    int mi;
                    if (ChartInteractionPolicy.TryParseGanttMilestoneFeature(feature, out mi))
                    {
                        GanttMilestone m = At(model.GanttMilestones, mi);
                        if (m == null) return false;
                        m.Date = oa;
                        return true;
                    }
                    // A milestone row's point is written as its start value.
                    int ri;
                    // For a row point column 1 is written, and column 2 too when it holds a value,
                    // so the milestone's two equal dates move together.
                    if (ChartInteractionPolicy.TryParseGanttRowFeature(feature, out ri))
                    {
                        List<double?> rv = RowValues(model, ri);
                        return TryWriteRowDates(model, ri, oa,
                            rv != null && rv.Count > 1 && rv[1].HasValue ? (double?)oa : null);
                    }
                    return false;
                case GanttDragTarget.SpanMove:
                    // Whole-span move uses TryWriteSpan only; single-endpoint write is invalid.
                    return false;
            }
            // Only the span-edge targets fall through to here; noEnd leaves the other edge of a
            // row unchanged.
            double? noEnd = null;
            bool isStart = target == GanttDragTarget.SpanStart;
            int i, ri2;
            if (ChartInteractionPolicy.TryParseGanttBarFeature(feature, out i))
            {
                GanttBar b = At(model.GanttBars, i);
                if (b == null) return false;
                if (isStart) b.Start = oa; else b.End = oa;
                return true;
            }
            if (ChartInteractionPolicy.TryParseGanttBracketFeature(feature, out i))
            {
                GanttBracket b = At(model.GanttBrackets, i);
                if (b == null) return false;
                if (isStart) b.Start = oa; else b.End = oa;
                return true;
            }
            if (ChartInteractionPolicy.TryParseGanttShadeFeature(feature, out i))
            {
                GanttShade s = At(model.GanttShades, i);
                if (s == null) return false;
                if (isStart) s.Start = oa; else s.End = oa;
                return true;
            }
            if (ChartInteractionPolicy.TryParseGanttRowFeature(feature, out ri2))
            {
                // A row's span is read in date order, so on a row stored in reverse the start
                // edge is column 2.
                List<double?> rv = RowValues(model, ri2);
                bool first = isStart != (rv != null && rv.Count > 1 && rv[1] < rv[0]);
                return TryWriteRowDates(model, ri2,
                    first ? (double?)oa : noEnd, first ? noEnd : (double?)oa);
            }
            return false;
        }

        // Commits the resolved date to the model. Returns false when nothing moved or the feature
        // no longer resolves to a record of the grabbed field.
        public static bool TryCommit(ChartModel model, string feature, Binding binding,
                                     double deltaPoints, out DateTime committed)
        {
            committed = default(DateTime);
            if (model == null || binding?.Context == null) return false;
            if (binding.Context.Target == GanttDragTarget.SpanMove)
            {
                // Whole-span move keeps the span's duration.
                DateTime ns, ne;
                GanttDragMath.ResolveSpan(binding.Context, deltaPoints, out ns, out ne);
                // Returns false when the resolved start equals the grabbed date, so a drag that
                // snaps back to its origin writes nothing.
                if (ns == binding.Context.OriginalDate) return false;
                if (!TryWriteSpan(model, feature, ns, ne)) return false;
                committed = ns;
                return true;
            }
            DateTime d = GanttDragMath.Resolve(binding.Context, deltaPoints);
            // Returns false when the resolved date equals the original date, so no model edit
            // follows a zero or snapped-away drag.
            if (d == binding.Context.OriginalDate) return false;
            if (!TryWrite(model, feature, binding.Context.Target, d)) return false;
            committed = d;
            return true;
        }

        // Commits a row drop: the row after the drag is resolved from the slot order.
        public static bool TryCommitRow(ChartModel model, string feature, Binding binding,
                                        IList<int> rowsInSlotOrder, double slotHeightPoints,
                                        double deltaPoints, out int committedRow)
        {
            committedRow = 0;
            // A binding with no row, as from a timescale edge, has nothing to move between rows.
            if (model == null || binding == null || !binding.Row.HasValue) return false;
            committedRow = GanttRowDrag.RowAfterDrag(rowsInSlotOrder, binding.Row.Value,
                deltaPoints, slotHeightPoints);
            // Returns false when the drop lands in the same row, so the model is not touched.
            if (committedRow == binding.Row.Value) return false;
            return TryWriteRow(model, feature, committedRow);
        }

        // TryBind + TryCommit as one operation.
        public static bool TryApplyDrag(ChartModel model, string feature, GanttDragTarget target,
                                        GanttTimeline timeline, double pointsPerUnit, double deltaPoints,
                                        out DateTime committed)
        {
            committed = default(DateTime);
            Binding binding;
            // A failed bind returns false and leaves committed at its default value.
            if (!TryBind(model, feature, target, timeline, pointsPerUnit, out binding)) return false;
            return TryCommit(model, feature, binding, deltaPoints, out committed);
        }

        // Live readout text for the grab's current position, in the field's own format. A SpanMove
        // readout names the whole moved span.
        public static string ReadoutText(Binding binding, double deltaPoints)
        {
            // Returns empty text when there is no binding, so a readout can be drawn even while no
            // drag is bound.
            if (binding?.Context == null) return string.Empty;
            if (binding.Context.Target == GanttDragTarget.SpanMove)
            {
                DateTime s, e;
                GanttDragMath.ResolveSpan(binding.Context, deltaPoints, out s, out e);
                return GanttDateFormats.Range(s, e, binding.DateFormat, binding.WeekStart);
            }
            return GanttDateFormats.Format(GanttDragMath.Resolve(binding.Context, deltaPoints),
                                           binding.DateFormat, binding.WeekStart);
        }

        // True when this feature names a timescale band (range-edge drag).
        public static bool IsTimescaleFeature(string feature)
        {
            GanttScaleTier ignored;
            return ChartInteractionPolicy.TryParseGanttScaleFeature(feature, out ignored);
        }

        // Persisted span of a Gantt record, read from the model.
        public static bool TryReadSpanDates(ChartModel model, string feature,
                                            out double start, out double end, out string dateFormat)
        {
            start = 0; end = 0; dateFormat = null;
            if (model == null || model.Type != BriritoChartType.Gantt) return false;
            return TryReadSpan(model, feature, out start, out end, out dateFormat);
        }

        // Committed span of a Gantt record: bar, bracket, shade or a two-column row. A mismatch
        // leaves the outputs defaulted.
        private static bool TryReadSpan(ChartModel model, string feature,
                                        out double start, out double end, out string dateFormat)
        {
            start = 0; end = 0; dateFormat = null;
            int i;
            if (ChartInteractionPolicy.TryParseGanttBarFeature(feature, out i))
            {
                GanttBar b = At(model.GanttBars, i);
                if (b == null) return false;
                // Bars carry no format of their own and always read in day-month-year form.
                start = b.Start; end = b.End; dateFormat = "d MMM yyyy";
                return true;
            }
            if (ChartInteractionPolicy.TryParseGanttBracketFeature(feature, out i))
            {
                GanttBracket b = At(model.GanttBrackets, i);
                if (b == null) return false;
                start = b.Start; end = b.End; dateFormat = b.DateFormat;
                return true;
            }
            if (ChartInteractionPolicy.TryParseGanttShadeFeature(feature, out i))
            {
                GanttShade s = At(model.GanttShades, i);
                if (s == null) return false;
                start = s.Start; end = s.End; dateFormat = s.DateFormat;
                return true;
            }
            // Rows are tried last, so a feature that names a bar, bracket or shade never falls
            // back to row values.
            if (TryRowDates(model, feature, out start, out end))
            {
                dateFormat = "d MMM yyyy";
                return true;
            }
            return false;
        }

        // The date span a two-column row holds: column 1 the start, column 2 the end, both present.
        // A row whose two dates are (nearly) equal is a milestone, not a span.
        private static bool TryRowDates(ChartModel model, string feature, out double start, out double end)
        {
            start = 0; end = 0;
            int r;
            if (!ChartInteractionPolicy.TryParseGanttRowFeature(feature, out r)) return false;
            List<double?> values = RowValues(model, r);
            if (values == null) return false;
            // Both columns must hold values; a row with a missing start or end is not a span.
            if (values.Count < 2 || !values[0].HasValue || !values[1].HasValue) return false;
            start = values[0].Value;
            end = values[1].Value;
            // Stored values may be reversed; they are ordered so the length test below measures
            // the absolute gap.
            if (end < start) { double t = start; start = end; end = t; }
            // A gap under half a day counts as zero, so a row with 10.0 and 10.3 is read as a
            // milestone, not a span.
            return end - start >= 0.5; // zero length is the milestone form
        }

        // The point a single-milestone drag moves, plus the format its readout draws in.
        public static bool TryReadPointDate(ChartModel model, string feature, out double oaDate, out string dateFormat)
        {
            oaDate = 0; dateFormat = null;
            if (model == null || model.Type != BriritoChartType.Gantt) return false;
            int? unused;
            return TryReadPoint(model, feature, out oaDate, out dateFormat, out unused);
        }

        // The point a drag of this milestone moves, plus its format: a milestone's date, or a
        // milestone row's first value.
        private static bool TryReadPoint(ChartModel model, string feature, out double oaDate, out string dateFormat, out int? row)
        {
            oaDate = 0; dateFormat = null; row = null;
            int i;
            if (ChartInteractionPolicy.TryParseGanttMilestoneFeature(feature, out i))
            {
                GanttMilestone m = At(model.GanttMilestones, i);
                if (m == null) return false;
                oaDate = m.Date; dateFormat = m.DateFormat;
                row = m.Row;
                return true;
            }
            int r;
            if (!ChartInteractionPolicy.TryParseGanttRowFeature(feature, out r)) return false;
            List<double?> values = RowValues(model, r);
            if (values == null || values.Count == 0 || !values[0].HasValue) return false;
            // This is the same half-day rule TryRowDates uses, so each row is read as either a
            // span or a point and never as both.
            if (values.Count > 1 && values[1].HasValue &&
                Math.Abs(values[1].Value - values[0].Value) >= 0.5) return false; // a span
            oaDate = values[0].Value;
            dateFormat = "d MMM yyyy";
            return true;
        }

        // Row values by index; null when the model, the series collection or the index says no.
        private static List<double?> RowValues(ChartModel model, int rowIndex)
        {
            if (model?.Series == null) return null;
            if (rowIndex < 0 || rowIndex >= model.Series.Count) return null;
            return model.Series[rowIndex]?.Values;
        }

        // Writes the start and/or end of a row. Returns false when there is no such row or it has
        // fewer than two values, without changing the model.
        private static bool TryWriteRowDates(ChartModel model, int rowIndex, double? start, double? end)
        {
            List<double?> values = RowValues(model, rowIndex);
            // Both columns must already exist even when only one is written, so the model is never
            // grown or partly set.
            if (values == null || values.Count < 2) return false;
            if (start.HasValue) values[0] = start.Value;
            if (end.HasValue) values[1] = end.Value;
            return true;
        }

        private static T At<T>(List<T> list, int index) where T : class
        {
            // Returns null for a null list or an out-of-range index, so callers report false
            // instead of throwing.
            return (list != null && index >= 0 && index < list.Count) ? list[index] : null;
        }

        // AddDays that returns the input date instead of throwing when the result is out of range.
        private static DateTime SafeAddDays(DateTime d, int days)
        {
            // A result past the calendar limits returns the input date unchanged.
            try { return d.AddDays(days); } catch (ArgumentOutOfRangeException) { return d; }
        }

        // What a TryBind yields and a commit consumes. DateFormat and WeekStart let the readout
        // draw every move in the field's own format; Row is the row for row drags.
        public sealed class Binding
        {
            public GanttDragContext Context { get; set; }
            public string DateFormat { get; set; }
            public DayOfWeek WeekStart { get; set; }
            public int? Row { get; set; }
        }
    }
}
