/*
 * Converts pointer movement on a Gantt chart into new dates for dragged handles. A handle's role
 * string maps to a GanttDragTarget. Resolve takes a GanttDragContext and a point offset, and
 * either steps whole periods or moves to the nearest timeline boundary. Clamp then keeps the
 * result on the right side of the opposite end and inside MinDate..MaxDate. ResolveSpan moves a
 * whole span while keeping its length, and date arithmetic that would leave DateTime's range is
 * clamped rather than allowed to throw.
 */
using System;
using Bririto.Addin.Model;

namespace Bririto.Addin.Rendering
{
    public static class GanttDragMath
    {
        public const int MinSpanDays = 1;

        public const string SpanStartRole = "gantt-span-start";

        public const string SpanEndRole = "gantt-span-end";

        public const string PointRole = "gantt-point";

        public const string RangeStartRole = "gantt-range-start";

        public const string RangeEndRole = "gantt-range-end";

        public const string SpanMoveRole = "gantt-span-move";

        /// <summary>
        /// Points of pointer travel per period step, so a period-step drag moves one period per 30
        /// points, however wide the period is drawn.
        /// </summary>
        public const double PeriodStepPoints = 30.0;

        public static readonly DateTime MinDate = new DateTime(100, 1, 1);

        public static readonly DateTime MaxDate = new DateTime(9999, 12, 31);

        /// <summary>
        /// Matches role names case-insensitively; an unknown, null or empty role returns false with
        /// target left at SpanStart.
        /// </summary>
        public static bool TryParseRole(string role, out GanttDragTarget target)
        {
            target = GanttDragTarget.SpanStart;
            if (string.IsNullOrEmpty(role))
            {
                return false;
            }
            if (string.Equals(role, "gantt-span-start", StringComparison.OrdinalIgnoreCase))
            {
                target = GanttDragTarget.SpanStart;
                return true;
            }
            if (string.Equals(role, "gantt-span-end", StringComparison.OrdinalIgnoreCase))
            {
                target = GanttDragTarget.SpanEnd;
                return true;
            }
            if (string.Equals(role, "gantt-point", StringComparison.OrdinalIgnoreCase))
            {
                target = GanttDragTarget.Point;
                return true;
            }
            if (string.Equals(role, "gantt-range-start", StringComparison.OrdinalIgnoreCase))
            {
                target = GanttDragTarget.RangeStart;
                return true;
            }
            if (string.Equals(role, "gantt-range-end", StringComparison.OrdinalIgnoreCase))
            {
                target = GanttDragTarget.RangeEnd;
                return true;
            }
            if (string.Equals(role, "gantt-span-move", StringComparison.OrdinalIgnoreCase))
            {
                target = GanttDragTarget.SpanMove;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Inverse of TryParseRole; SpanStart and any value not listed map to the span-start role.
        /// </summary>
        public static string RoleFor(GanttDragTarget target)
        {
            switch (target)
            {
                case GanttDragTarget.SpanEnd:
                    return "gantt-span-end";
                case GanttDragTarget.Point:
                    return "gantt-point";
                case GanttDragTarget.RangeStart:
                    return "gantt-range-start";
                case GanttDragTarget.RangeEnd:
                    return "gantt-range-end";
                case GanttDragTarget.SpanMove:
                    return "gantt-span-move";
                default:
                    return "gantt-span-start";
            }
        }

        /// <summary>
        /// Converts a pointer offset into timeline units from the grab position: grab 10, delta 45
        /// points and 15 points per unit give 13. A non-positive scale or a non-finite offset
        /// leaves the grab position unchanged.
        /// </summary>
        public static double UnitsAfterDrag(double grabUnits, double deltaPoints, double pointsPerUnit)
        {
            if (pointsPerUnit <= 0.0 || double.IsNaN(deltaPoints) || double.IsInfinity(deltaPoints))
            {
                return grabUnits;
            }
            return grabUnits + deltaPoints / pointsPerUnit;
        }

        /// <summary>
        /// Rounds to the nearest whole boundary with halves away from zero, so 2.5 gives 3 and -2.5
        /// gives -3. Values beyond the int range are clamped first so the cast cannot overflow, and
        /// NaN gives 0.
        /// </summary>
        public static int SnapBoundary(double units)
        {
            if (double.IsNaN(units))
            {
                return 0;
            }
            if (units <= -int.MaxValue)
            {
                return -int.MaxValue;
            }
            if (units >= int.MaxValue - 1)
            {
                return int.MaxValue - 1;
            }
            return (int)Math.Round(units, MidpointRounding.AwayFromZero);
        }

        public static DateTime BoundaryDateFor(GanttTimeline timeline, GanttDragTarget target, int boundary)
        {
            if (timeline == null)
            {
                throw new ArgumentNullException("timeline");
            }
            // A RangeEnd handle reads the boundary one before the snapped one, so snapping it to
            // boundary 8 asks the timeline for BoundaryDate(7).
            return timeline.BoundaryDate((target == GanttDragTarget.RangeEnd) ? (boundary - 1) : boundary);
        }

        public static DateTime Resolve(GanttDragContext context, double deltaPoints)
        {
            if (context?.Timeline == null)
            {
                throw new ArgumentNullException("context");
            }
            // Range handles snapped to a tier other than Days move by counted periods, not by
            // timeline units.
            if (IsPeriodStepDrag(context))
            {
                int steps = PeriodSteps(deltaPoints);
                if (steps == 0)
                {
                    // Less than half a step of travel returns the original date as is, without
                    // clamping.
                    return context.OriginalDate;
                }
                return Clamp(context.Target, StepPeriods(context, steps), context.Opposite);
            }
            int boundary = SnapBoundary(UnitsAfterDrag(context.GrabUnits, deltaPoints, context.PointsPerUnit));
            // Comparing snapped boundaries rather than raw units means a move that does not reach
            // another boundary keeps the original date. With grab 10.3 units and 20 points per
            // unit, a 3-point move gives 10.45, which still snaps to 10. A 5-point move gives
            // 10.55 and snaps to 11.
            if (boundary == SnapBoundary(context.GrabUnits))
            {
                return context.OriginalDate;
            }
            return Clamp(context.Target, BoundaryDateFor(context.Timeline, context.Target, boundary), context.Opposite);
        }

        /// <summary>
        /// Moves a span as a whole: Resolve gives the new start, and the end keeps the distance
        /// between OriginalDate and Opposite. If MaxDate shortens the end, the start is pulled back
        /// from the end so the length holds. For ends 10 days apart resolved to start 25 Dec 9999,
        /// the end clamps to 31 Dec 9999 and the start becomes 21 Dec 9999.
        /// </summary>
        public static void ResolveSpan(GanttDragContext context, double deltaPoints, out DateTime start, out DateTime end)
        {
            if (context?.Timeline == null)
            {
                throw new ArgumentNullException("context");
            }
            DateTime earlier = context.OriginalDate.Date;
            DateTime later = context.Opposite.Date;
            // Ordering keeps the length non-negative, whichever end OriginalDate is.
            if (later < earlier)
            {
                DateTime swap = earlier;
                earlier = later;
                later = swap;
            }
            double lengthDays = (later - earlier).TotalDays;
            start = Resolve(context, deltaPoints);
            end = AddDaysClamped(start, lengthDays);
            if ((end - start).TotalDays != lengthDays)
            {
                start = AddDaysClamped(end, -lengthDays);
            }
        }

        /// <summary>
        /// True only for RangeStart or RangeEnd handles whose context has a snap tier other than
        /// Days.
        /// </summary>
        public static bool IsPeriodStepDrag(GanttDragContext context)
        {
            if (context == null || !context.SnapTier.HasValue)
            {
                return false;
            }
            if (context.SnapTier.Value == GanttScaleTier.Days)
            {
                return false;
            }
            if (context.Target != GanttDragTarget.RangeStart)
            {
                return context.Target == GanttDragTarget.RangeEnd;
            }
            return true;
        }

        /// <summary>
        /// Rounds the offset to whole steps of PeriodStepPoints with halves away from zero: 44
        /// points is 1 step, 45 is 2 and -45 is -2. Non-finite input gives 0, and huge offsets
        /// clamp to the int range.
        /// </summary>
        public static int PeriodSteps(double deltaPoints)
        {
            if (double.IsNaN(deltaPoints) || double.IsInfinity(deltaPoints))
            {
                return 0;
            }
            double steps = deltaPoints / PeriodStepPoints;
            if (steps >= int.MaxValue)
            {
                return int.MaxValue;
            }
            if (steps <= int.MinValue)
            {
                return int.MinValue;
            }
            return (int)Math.Round(steps, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Moves OriginalDate by whole periods of the snap tier, landing a RangeStart on a period's
        /// first day and a RangeEnd on a period's last day. Without a snap tier it returns
        /// OriginalDate, or MinDate for a null context.
        /// </summary>
        public static DateTime StepPeriods(GanttDragContext context, int steps)
        {
            if (!context?.SnapTier.HasValue ?? true)
            {
                return context?.OriginalDate ?? MinDate;
            }
            GanttScaleTier tier = context.SnapTier.Value;
            DateTime date = context.OriginalDate.Date;
            try
            {
                DateTime floor = GanttTimeline.FloorToPeriod(date, tier, context.WeekStart);
                DateTime stepped;
                if (context.Target == GanttDragTarget.RangeStart)
                {
                    // When the start lies inside a period, step -1 lands on that period's own
                    // first day rather than one period earlier. From a period's first day, or when
                    // moving forward, the step count is used as is.
                    int offset = (floor >= date || steps >= 0) ? 0 : 1;
                    stepped = GanttTimeline.AddPeriod(floor, tier, steps + offset);
                }
                else
                {
                    // Mirror rule for the end: when the date is before its period's last day, step
                    // 1 lands on that last day. The end for n periods is the day before the start
                    // of period n+1, counted from the floor.
                    int offset = (GanttTimeline.AddPeriod(floor, tier, 1).AddDays(-1.0) > date && steps > 0) ? (-1) : 0;
                    stepped = GanttTimeline.AddPeriod(floor, tier, steps + offset + 1).AddDays(-1.0);
                }
                return Bound(stepped);
            }
            catch (ArgumentOutOfRangeException)
            {
                // Period arithmetic past DateTime's range ends at MinDate or MaxDate, chosen by
                // the step direction.
                return (steps < 0) ? MinDate : MaxDate;
            }
        }

        /// <summary>
        /// Snaps any date to its period: a RangeStart to the period's first day and a RangeEnd to
        /// its last day. Other targets, the Days tier, no tier, or period arithmetic that leaves
        /// DateTime's range all return the candidate unchanged.
        /// </summary>
        public static DateTime SnapToTier(GanttDragContext context, DateTime candidate)
        {
            if (!context?.SnapTier.HasValue ?? true)
            {
                return candidate;
            }
            GanttScaleTier tier = context.SnapTier.Value;
            if (tier == GanttScaleTier.Days)
            {
                return candidate;
            }
            if (context.Target != GanttDragTarget.RangeStart && context.Target != GanttDragTarget.RangeEnd)
            {
                return candidate;
            }
            try
            {
                DateTime floor = GanttTimeline.FloorToPeriod(candidate, tier, context.WeekStart);
                if (context.Target == GanttDragTarget.RangeStart)
                {
                    return Bound(floor);
                }
                return Bound(GanttTimeline.AddPeriod(floor, tier, 1).AddDays(-1.0));
            }
            catch (ArgumentOutOfRangeException)
            {
                return candidate;
            }
        }

        /// <summary>
        /// Drops the time of day from both dates first. Span handles keep at least one day between
        /// start and end, while range handles may meet the opposite end and may lie at most 36524
        /// days from it. Every result lies within MinDate..MaxDate.
        /// </summary>
        public static DateTime Clamp(GanttDragTarget target, DateTime candidate, DateTime opposite)
        {
            candidate = candidate.Date;
            opposite = opposite.Date;
            switch (target)
            {
                case GanttDragTarget.SpanStart:
                    {
                        // A span start can be no later than the day before the end: candidate 10
                        // March against end 5 March yields 4 March.
                        DateTime latest = AddDaysClamped(opposite, -1.0);
                        if (candidate > latest)
                        {
                            return latest;
                        }
                        return Bound(candidate);
                    }
                case GanttDragTarget.SpanEnd:
                    {
                        DateTime earliest = AddDaysClamped(opposite, 1.0);
                        if (candidate < earliest)
                        {
                            return earliest;
                        }
                        return Bound(candidate);
                    }
                case GanttDragTarget.RangeStart:
                    {
                        // A range start may equal the end, giving a one-day range, but may not
                        // pass it.
                        DateTime earliest = AddDaysClamped(opposite, -36524.0);
                        if (candidate > opposite)
                        {
                            candidate = opposite;
                        }
                        if (candidate < earliest)
                        {
                            candidate = earliest;
                        }
                        return Bound(candidate);
                    }
                case GanttDragTarget.RangeEnd:
                    {
                        DateTime latest = AddDaysClamped(opposite, 36524.0);
                        if (candidate < opposite)
                        {
                            candidate = opposite;
                        }
                        if (candidate > latest)
                        {
                            candidate = latest;
                        }
                        return Bound(candidate);
                    }
                default:
                    return Bound(candidate);
            }
        }

        private static DateTime Bound(DateTime d)
        {
            if (d < MinDate)
            {
                return MinDate;
            }
            if (d > MaxDate)
            {
                return MaxDate;
            }
            return d;
        }

        /// <summary>
        /// AddDays throws ArgumentOutOfRangeException past DateTime's limits, and the direction of
        /// the move picks which limit is returned.
        /// </summary>
        private static DateTime AddDaysClamped(DateTime d, double days)
        {
            try
            {
                return Bound(d.AddDays(days));
            }
            catch (ArgumentOutOfRangeException)
            {
                return (days < 0.0) ? MinDate : MaxDate;
            }
        }

        /// <summary>
        /// Gives the timeline units for a handle's date. It reports false for a null timeline or a
        /// date outside Start..EndExclusive, and EndExclusive itself counts as inside.
        /// </summary>
        public static bool TryHandleUnits(GanttTimeline timeline, DateTime date, out double units)
        {
            units = 0.0;
            if (timeline == null)
            {
                return false;
            }
            date = date.Date;
            if (date < timeline.Start || date > timeline.EndExclusive)
            {
                return false;
            }
            units = timeline.Units(date);
            return true;
        }

        public static bool TryHandleUnitsFromOa(GanttTimeline timeline, double oaDate, out double units)
        {
            // FromOa clamps the number, or replaces NaN, before the range check.
            return TryHandleUnits(timeline, GanttDateFormats.FromOa(oaDate), out units);
        }
    }
}
