using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Bririto.Addin.Model;

namespace Bririto.Addin.Rendering
{
    /// <summary>The date<->unit mapping of a Gantt plot area. Built from an
    /// immutable GanttScaleOptions snapshot and the data extents - never from
    /// UI state - so the plot and the bar/milestone/lookup routes share one
    /// timeline snapshot.
    ///
    /// Axis units are VISIBLE day index + time-of-day fraction, 0 at the start
    /// of the first visible day and VisibleDayCount at the end of the last.
    /// Hidden weekend days collapse to their boundary. In every other mode all
    /// days are kept, so units equal calendar days.</summary>
    public sealed class GanttTimeline
    {
        /// <summary>The widest span a timeline may cover, and the farthest
        /// BoundaryDate extends past either edge.</summary>
        public const int MaxSpanDays = 36525; // a century

        /// <summary>
        /// A bar whose visible part is narrower than this many axis units is dropped by
        /// TrySpanUnits; 0.05 units is about 72 minutes of a visible day.
        /// </summary>
        internal const double MinVisibleSpanUnits = 0.05;

        /// <summary>
        /// One entry per calendar day from Start to EndExclusive; false only for a weekend day in
        /// Hidden mode.
        /// </summary>
        private readonly bool[] _visible;            // by day offset from Start
        /// <summary>
        /// Has CalendarDayCount + 1 entries so the last one gives the total and Units can index any
        /// day without a bounds check. Example: Fri, Sat, Sun, Mon hidden gives 0, 1, 1, 1, 2.
        /// </summary>
        private readonly int[] _visibleBefore;       // visible days before offset i
        private readonly HashSet<DayOfWeek> _weekend;
        private readonly DayOfWeek _weekStart;
        private readonly string _monthFormat;

        private GanttTimeline(DateTime start, DateTime endExclusive, HashSet<DayOfWeek> weekend,
            GanttWeekendMode mode, DayOfWeek weekStart, string monthFormat,
            IList<GanttScaleTier> tiers, IList<GanttScaleTier> separatorTiers)
        {
            Start = start;
            EndExclusive = endExclusive;
            WeekendMode = mode;
            Tiers = tiers;
            SeparatorTiers = separatorTiers;
            _weekend = weekend;
            _weekStart = weekStart;
            _monthFormat = monthFormat;

            // The whole-day count is exact because Build always passes midnight dates for start
            // and end.
            int n = (int)(endExclusive - start).TotalDays;
            _visible = new bool[n];
            _visibleBefore = new int[n + 1];

            int visible = 0;
            for (int i = 0; i < n; i++)
            {
                // This is recorded before the day is counted, so entry i holds the days strictly
                // before day i.
                _visibleBefore[i] = visible;
                bool isWeekend = mode == GanttWeekendMode.Hidden && weekend.Contains(start.AddDays(i).DayOfWeek);
                _visible[i] = !isWeekend;
                if (!isWeekend) visible++;
            }
            // The closing entry holds the total, so _visibleBefore[n] always equals
            // VisibleDayCount.
            _visibleBefore[n] = visible;
            VisibleDayCount = visible;
            CalendarDayCount = n;
        }

        /// <summary>The first day of the timeline (inclusive), midnight.</summary>
        public DateTime Start { get; }

        /// <summary>One past the last day (exclusive), midnight.</summary>
        public DateTime EndExclusive { get; }

        /// <summary>How many calendar days the timeline spans.</summary>
        public int CalendarDayCount { get; }

        /// <summary>How many days are laid out on the axis - equal to
        /// CalendarDayCount unless weekends are hidden.</summary>
        public int VisibleDayCount { get; }

        /// <summary>The weekend mode this timeline was built with.</summary>
        public GanttWeekendMode WeekendMode { get; }

        /// <summary>The content tiers, coarsest first.</summary>
        public IList<GanttScaleTier> Tiers { get; }

        /// <summary>The structural separator tiers, coarsest first.</summary>
        public IList<GanttScaleTier> SeparatorTiers { get; }

        /// <summary>Builds a timeline. Explicit range endpoints win; anything left
        /// unset comes from the data extents, which are swapped when reversed.
        /// A range whose end is not after its start shrinks to a single day. A span
        /// longer than MaxSpanDays throws. If hiding weekends would leave no
        /// visible day the timeline falls back to Plain.</summary>
        public static GanttTimeline Build(GanttScaleOptions options, DateTime dataMin, DateTime dataMax)
        {
            GanttScaleOptions o = options ?? new GanttScaleOptions();
            var weekend = ResolveWeekendDays(o.WeekendDays);
            DayOfWeek weekStart = ResolveWeekStart(o.WeekStartsOn);

            // Extents passed in reverse order are swapped rather than rejected, so callers may
            // pass min and max in either order.
            if (dataMax < dataMin) { var swap = dataMin; dataMin = dataMax; dataMax = swap; }
            dataMin = dataMin.Date;
            dataMax = dataMax.Date;

            DateTime start = o.RangeStart.HasValue ? FromOa(o.RangeStart.Value) : dataMin;
            // RangeEnd names the last included day, so one day is added to make the exclusive
            // edge.
            DateTime end = o.RangeEnd.HasValue ? FromOa(o.RangeEnd.Value).AddDays(1) : dataMax.AddDays(1);
            // An inverted or empty explicit range becomes one day, so the day arrays are never
            // zero-length.
            if (end <= start) end = start.AddDays(1);

            GanttWeekendMode mode = o.WeekendMode;
            // Tiers are chosen from the visible count under the requested mode, before any
            // fallback to Plain below. An all-weekend Hidden range therefore picks its automatic
            // stack from zero days.
            IList<GanttScaleTier> tiers = ResolveTiers(o, CountVisible(start, end, weekend, mode));

            // This check comes after end has been fixed up, so the limit applies to the span
            // actually laid out.
            if ((end - start).TotalDays > MaxSpanDays)
                throw new InvalidOperationException(
                    "The Gantt timeline covers more than 100 years - check the start and end dates in the datasheet.");

            // A range made only of weekend days would have no width when hidden, so it is shown
            // with every day instead.
            if (mode == GanttWeekendMode.Hidden && CountVisible(start, end, weekend, mode) == 0)
                mode = GanttWeekendMode.Plain;

            return new GanttTimeline(start, end, weekend, mode, weekStart,
                string.IsNullOrWhiteSpace(o.MonthFormat) ? "MMM" : o.MonthFormat,
                tiers, ResolveSeparatorTiers(o, tiers));
        }

        private static DateTime FromOa(double oa) { return DateTime.FromOADate(oa).Date; }

        /// <summary>
        /// This gives the same count the constructor produces, but without allocating the arrays;
        /// Build needs it before the timeline exists.
        /// </summary>
        private static int CountVisible(DateTime start, DateTime end, ICollection<DayOfWeek> weekend, GanttWeekendMode mode)
        {
            int n = (int)(end - start).TotalDays;
            if (mode != GanttWeekendMode.Hidden) return n;
            int c = 0;
            for (int i = 0; i < n; i++) if (!weekend.Contains(start.AddDays(i).DayOfWeek)) c++;
            return c;
        }

        /// <summary>The weekend days of the mask. An empty or all-invalid array falls back to
        /// Saturday+Sunday rather than hiding every day.</summary>
        public static HashSet<DayOfWeek> ResolveWeekendDays(IEnumerable<int> weekendDays)
        {
            var set = new HashSet<DayOfWeek>();
            if (weekendDays != null)
                foreach (int d in weekendDays)
                    if (d >= 0 && d <= (int)DayOfWeek.Saturday) set.Add((DayOfWeek)d);
            // An empty mask would hide nothing, so an empty or all-invalid input becomes Saturday
            // and Sunday instead.
            if (set.Count == 0) { set.Add(DayOfWeek.Saturday); set.Add(DayOfWeek.Sunday); }
            return set;
        }

        /// <summary>0 Sunday through 6 Saturday; anything else is Monday.</summary>
        public static DayOfWeek ResolveWeekStart(int weekStartsOn)
        {
            return weekStartsOn >= 0 && weekStartsOn <= 6 ? (DayOfWeek)weekStartsOn : DayOfWeek.Monday;
        }

        /// <summary>The automatic content stack for a span of this many visible days.
        /// Coarsest first.</summary>
        public static IList<GanttScaleTier> AutomaticTiers(int visibleDays)
        {
            // Thresholds are in visible days: about three weeks, a quarter, a year and five years.
            // Above 1830 days only years are shown.
            if (visibleDays <= 21) return new[] { GanttScaleTier.Weeks, GanttScaleTier.Days };
            if (visibleDays <= 92) return new[] { GanttScaleTier.Months, GanttScaleTier.Weeks };
            if (visibleDays <= 366) return new[] { GanttScaleTier.Quarters, GanttScaleTier.Months };
            if (visibleDays <= 1830) return new[] { GanttScaleTier.Years, GanttScaleTier.Quarters };
            return new[] { GanttScaleTier.Years };
        }

        /// <summary>The content tiers a snapshot yields. Manual flags are read only when
        /// AutomaticScales is false; automatic selection derives the stack from the
        /// visible span alone. Order: Years, Quarters, Months, Weeks, Days coarsest first;
        /// empty falls back to Months.</summary>
        public static IList<GanttScaleTier> ResolveTiers(GanttScaleOptions options, int visibleDays)
        {
            GanttScaleOptions o = options ?? new GanttScaleOptions();
            if (o.AutomaticScales) return AutomaticTiers(visibleDays);

            var tiers = new List<GanttScaleTier>();
            if (o.ShowYears) tiers.Add(GanttScaleTier.Years);
            if (o.ShowQuarters) tiers.Add(GanttScaleTier.Quarters);
            if (o.ShowMonths) tiers.Add(GanttScaleTier.Months);
            if (o.ShowWeeks) tiers.Add(GanttScaleTier.Weeks);
            if (o.ShowDays) tiers.Add(GanttScaleTier.Days);
            if (tiers.Count == 0) tiers.Add(GanttScaleTier.Months); // never an empty header
            return tiers;
        }

        /// <summary>The structural separator tiers a snapshot yields. With
        /// AutomaticScales the separators are exactly the resolved content tiers;
        /// otherwise the separator flags are read independently. Order Years, Quarters,
        /// Months, Weeks, Days coarsest first; may be empty.</summary>
        public static IList<GanttScaleTier> ResolveSeparatorTiers(GanttScaleOptions options, IList<GanttScaleTier> tiers)
        {
            GanttScaleOptions o = options ?? new GanttScaleOptions();
            // In automatic mode the separator list is the same list instance as the content tiers.
            if (o.AutomaticScales) return tiers ?? new List<GanttScaleTier>();

            var tiers2 = new List<GanttScaleTier>();
            if (o.YearSeparators) tiers2.Add(GanttScaleTier.Years);
            if (o.QuarterSeparators) tiers2.Add(GanttScaleTier.Quarters);
            if (o.MonthSeparators) tiers2.Add(GanttScaleTier.Months);
            if (o.WeekSeparators) tiers2.Add(GanttScaleTier.Weeks);
            if (o.DaySeparators) tiers2.Add(GanttScaleTier.Days);
            return tiers2;
        }

        // ---- period arithmetic (week start by WeekStartsOn) --------------

        /// <summary>The week start on or before the given date for the given week start.</summary>
        public static DateTime WeekStart(DateTime d, DayOfWeek weekStartsOn)
        {
            // The + 7 keeps the difference non-negative before the modulo. Example: a Sunday (0)
            // with a Monday week start (1) gives 6 days back.
            int diff = ((int)d.DayOfWeek - (int)weekStartsOn + 7) % 7;
            return d.Date.AddDays(-diff);
        }

        /// <summary>The start of the period of the given tier that contains a date.</summary>
        public static DateTime FloorToPeriod(DateTime d, GanttScaleTier tier, DayOfWeek weekStartsOn)
        {
            d = d.Date;
            switch (tier)
            {
                case GanttScaleTier.Years: return new DateTime(d.Year, 1, 1);
                // Example: August (8) gives (7 / 3) * 3 + 1 = 7, so the quarter starts on 1 July.
                case GanttScaleTier.Quarters: return new DateTime(d.Year, ((d.Month - 1) / 3) * 3 + 1, 1);
                case GanttScaleTier.Months: return new DateTime(d.Year, d.Month, 1);
                case GanttScaleTier.Weeks: return WeekStart(d, weekStartsOn);
                default: return d;
            }
        }

        /// <summary>A period start advanced by a tier count, not its length (Months
        /// are not 30 days).</summary>
        public static DateTime AddPeriod(DateTime periodStart, GanttScaleTier tier, int count)
        {
            switch (tier)
            {
                case GanttScaleTier.Years: return periodStart.AddYears(count);
                case GanttScaleTier.Quarters: return periodStart.AddMonths(3 * count);
                case GanttScaleTier.Months: return periodStart.AddMonths(count);
                case GanttScaleTier.Weeks: return periodStart.AddDays(7 * count);
                default: return periodStart.AddDays(count);
            }
        }

        /// <summary>The caption for a tier period: month/quarter/year name, the day
        /// of month over a pure day strip, and one dd. per WEEK. Pass periodStart for
        /// a week caption; without it the caption uses the first visible day's date.</summary>
        public static string Caption(GanttScaleTier tier, DateTime firstVisibleDay, string monthFormat,
            DateTime? periodStart = null)
        {
            switch (tier)
            {
                case GanttScaleTier.Years: return firstVisibleDay.Year.ToString(CultureInfo.InvariantCulture);
                // The quarter number comes from the first visible day, not periodStart. Both fall
                // in the same quarter because periods are clipped to their own span.
                case GanttScaleTier.Quarters: return "Q" + ((firstVisibleDay.Month - 1) / 3 + 1).ToString(CultureInfo.InvariantCulture);
                // A month format that is null or blank falls back to "MMM", as Build does. The
                // date is formatted with the current culture.
                case GanttScaleTier.Months: return firstVisibleDay.ToString(string.IsNullOrWhiteSpace(monthFormat) ? "MMM" : monthFormat);
                case GanttScaleTier.Weeks:
                    // A week caption labels the week's start day. A snapped range
                    // can start mid-week, so the number comes from the PERIOD start,
                    // not the first day still on the axis.
                    DateTime labelDay = periodStart ?? firstVisibleDay;
                    return labelDay.Day.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + ".";
                default: return firstVisibleDay.Day.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>True for a visible day - calendar time off every axis in Hidden mode.</summary>
        public bool IsVisibleDay(DateTime d)
        {
            int i = (int)(d.Date - Start).TotalDays;
            return i >= 0 && i < _visible.Length && _visible[i];
        }

        /// <summary>True when the date lies inside the timeline's half-open range
        /// [Start, EndExclusive).</summary>
        public bool Contains(DateTime d)
        {
            return d >= Start && d < EndExclusive;
        }

        /// <summary>The axis unit of a date: visible days before it plus its
        /// fraction of that day. May land inside a hidden weekend - callers that
        /// must not draw there test IsVisibleDay first.</summary>
        public double Units(DateTime d)
        {
            // Dates outside the range clamp to the axis ends instead of throwing; use
            // TryPointUnits to tell them apart.
            if (d <= Start) return 0;
            if (d >= EndExclusive) return VisibleDayCount;
            int i = (int)(d.Date - Start).TotalDays;
            // The time of day is dropped on a hidden day, so every moment of a hidden weekend maps
            // to the same unit.
            if (!_visible[i]) return _visibleBefore[i]; // a weekend: collapses to its boundary
            double frac = d.TimeOfDay.TotalDays;
            return _visibleBefore[i] + frac;
        }

        public double UnitsFromOa(double oaDate) { return Units(DateTime.FromOADate(oaDate)); }

        /// <summary>A point's axis unit, or false when the point lies outside the
        /// timeline.</summary>
        public bool TryPointUnits(DateTime d, out double units)
        {
            units = 0;
            if (d < Start || d >= EndExclusive) return false;
            units = Units(d);
            return true;
        }

        public bool TryPointUnitsFromOa(double oaDate, out double units)
        {
            // This goes through GanttDateFormats.FromOa, whereas UnitsFromOa calls
            // DateTime.FromOADate directly.
            return TryPointUnits(GanttDateFormats.FromOa(oaDate), out units);
        }

        /// <summary>The axis span of a bar, or false when its visible part is
        /// thinner than MinVisibleSpanUnits (zero-duration bars excepted).</summary>
        public bool TrySpanUnits(DateTime start, DateTime end, out double startUnits, out double endUnits)
        {
            startUnits = 0; endUnits = 0;
            if (end < start) return false;
            // A bar that only partly overlaps the range is kept and clamped by Units.
            if (end < Start || start >= EndExclusive) return false;
            double a = Units(start), b = Units(end);
            // A zero-length bar (milestone) always passes. A bar that lies entirely inside a
            // hidden weekend collapses to 0 width and is rejected.
            if (end > start && b - a < MinVisibleSpanUnits) return false;
            startUnits = a;
            endUnits = b;
            return true;
        }

        public bool TrySpanUnitsFromOa(double startOa, double endOa, out double startUnits, out double endUnits)
        {
            return TrySpanUnits(GanttDateFormats.FromOa(startOa), GanttDateFormats.FromOa(endOa), out startUnits, out endUnits);
        }

        /// <summary>The date at an axis unit - the inverse of Units.</summary>
        public DateTime DateAt(double units)
        {
            if (VisibleDayCount == 0) return Start;
            // Out-of-range units clamp to the first or last visible day, with the fraction set to
            // 0.
            int t = units <= 0 ? 0 : (units >= VisibleDayCount ? VisibleDayCount - 1 : (int)Math.Floor(units));
            double frac = units <= 0 || units >= VisibleDayCount ? 0 : units - t;
            // This is a linear scan over calendar days, so DateAt costs O(CalendarDayCount) per
            // call.
            for (int i = 0; i < _visible.Length; i++)
                if (_visible[i] && _visibleBefore[i] == t) return Start.AddDays(i).AddDays(frac);
            return Start;
        }

        /// <summary>True for a day the weekend mask hides in Hidden mode.</summary>
        public bool IsHiddenDay(DateTime d)
        {
            // This tests only the day of week, not whether the date is inside the range.
            // BoundaryDate relies on that to skip hidden days beyond either edge.
            return WeekendMode == GanttWeekendMode.Hidden
                && _weekend.Contains(d.Date.DayOfWeek);
        }

        /// <summary>The calendar date of a visible-day boundary. Inside the axis it is
        /// the visible day with that index. A negative index walks backward from the day
        /// before Start, an index at or past VisibleDayCount walks forward from
        /// EndExclusive, both over visible days only; the walk is capped at
        /// MaxSpanDays.</summary>
        public DateTime BoundaryDate(int boundaryIndex)
        {
            if (VisibleDayCount == 0) return Start;
            if (boundaryIndex >= 0 && boundaryIndex < VisibleDayCount)
            {
                for (int i = 0; i < _visible.Length; i++)
                    if (_visible[i] && _visibleBefore[i] == boundaryIndex) return Start.AddDays(i);
                return Start;
            }

            bool forward = boundaryIndex >= VisibleDayCount;
            // Index VisibleDayCount maps to n = 0, which is EndExclusive itself. Index -1 maps to
            // n = 0, which is the day before Start.
            int n = forward ? boundaryIndex - VisibleDayCount : -boundaryIndex - 1;
            if (n > MaxSpanDays) n = MaxSpanDays; // a century is the widest the library will extend
            // Forward of the end is the exclusive edge EndExclusive; backward of
            // the start is the last day BEFORE it, which is one short of Start.
            DateTime d = forward ? EndExclusive : Start.AddDays(-1);
            d = SkipHidden(d, forward); // the edge itself may be a hidden day
            for (int i = 0; i < n; i++)
                d = SkipHidden(AddDaysSaturating(d, forward ? 1 : -1), forward);
            return d;
        }

        private DateTime SkipHidden(DateTime d, bool forward)
        {
            // A weekend mask can hide at most seven consecutive days; stop there.
            for (int guard = 0; guard < 7 && IsHiddenDay(d); guard++)
                d = AddDaysSaturating(d, forward ? 1 : -1);
            return d;
        }

        /// <summary>AddDays without the throw at DateTime's range ends; past either
        /// end the date is returned unmoved.</summary>
        private static DateTime AddDaysSaturating(DateTime d, int days)
        {
            // At DateTime.MinValue or MaxValue the date stays put, so the BoundaryDate walk ends
            // without an exception.
            try { return d.AddDays(days); }
            catch (ArgumentOutOfRangeException) { return d; }
        }

        /// <summary>The visible periods of one tier, clipped to the timeline.</summary>
        public IList<GanttPeriod> Periods(GanttScaleTier tier)
        {
            var list = new List<GanttPeriod>();
            if (VisibleDayCount == 0) return list;

            // The first period may begin before Start; it is clipped below, and IsPartial marks
            // it.
            DateTime p = FloorToPeriod(Start, tier, _weekStart);
            while (p < EndExclusive)
            {
                DateTime nextP = AddPeriod(p, tier, 1);
                // Stops the loop if AddPeriod fails to move forward.
                if (nextP <= p) break; // guard against a zero-length period

                DateTime clipped = p < Start ? Start : p;
                DateTime clippedEnd = nextP > EndExclusive ? EndExclusive : nextP;
                double startUnits = Units(clipped);
                double endUnits = Units(clippedEnd);

                // A week that is entirely Saturday and Sunday in Hidden mode has equal start and
                // end units, so it is skipped.
                if (endUnits > startUnits) // a period wholly inside a hidden weekend has no width
                {
                    // First visible DAY within the clipped span - the caption source
                    // for any tier.
                    DateTime firstVisible = FirstVisibleOnOrAfter(clipped, clippedEnd);
                    list.Add(new GanttPeriod
                    {
                        Tier = tier,
                        Start = clipped,
                        EndExclusive = clippedEnd,
                        FirstVisibleDay = firstVisible,
                        StartUnits = startUnits,
                        EndUnits = endUnits,
                        IsPartial = clipped != p || clippedEnd != nextP,
                        Caption = Caption(tier, firstVisible, _monthFormat, p)
                    });
                }
                p = nextP;
            }
            return list;
        }

        private DateTime FirstVisibleOnOrAfter(DateTime from, DateTime before)
        {
            for (DateTime d = from.Date; d < before; d = d.AddDays(1))
                if (IsVisibleDay(d)) return d;
            // This is reached only if no day in the span is visible, which the width test above
            // excludes.
            return from.Date;
        }

        /// <summary>The axis units of every period BOUNDARY of one tier across the
        /// whole timeline - each distinct period start, ending at the timeline's end
        /// edge (VisibleDayCount). Equal consecutive starts are listed once.</summary>
        public IList<double> SeparatorUnits(GanttScaleTier tier)
        {
            var units = new List<double>();
            foreach (GanttPeriod period in Periods(tier))
                if (units.Count == 0 || units[units.Count - 1] != period.StartUnits)
                    units.Add(period.StartUnits);
            // The closing edge is always appended, so the result is never empty.
            if (units.Count == 0 || units[units.Count - 1] != VisibleDayCount)
                units.Add(VisibleDayCount);
            return units;
        }

        /// <summary>Weekend overlay areas in axis units [from, to) - empty in Hidden mode.</summary>
        public IList<KeyValuePair<double, double>> WeekendBands()
        {
            var bands = new List<KeyValuePair<double, double>>();
            if (WeekendMode == GanttWeekendMode.Hidden) return bands;
            int runStart = -1;
            // The loop runs one step past the last day so a weekend run at the very end is closed.
            for (int i = 0; i <= _visible.Length; i++)
            {
                bool weekend = i < _visible.Length && _weekend.Contains(Start.AddDays(i).DayOfWeek);
                if (weekend && runStart < 0) runStart = i;
                else if (!weekend && runStart >= 0)
                {
                    // The unit values equal day offsets here because nothing is hidden outside
                    // Hidden mode.
                    bands.Add(new KeyValuePair<double, double>(_visibleBefore[runStart], _visibleBefore[i]));
                    runStart = -1;
                }
            }
            return bands;
        }

        /// <summary>Every visible day as a one-day period.</summary>
        public IList<GanttPeriod> VisibleDays()
        {
            return Periods(GanttScaleTier.Days);
        }

        /// <summary>Levels coarsest first, duplicates removed - building a header outermost-first lays the coarsest level at the top.</summary>
        public static IList<GanttScaleTier> SortCoarsestFirst(IEnumerable<GanttScaleTier> tiers)
        {
            // This relies on the enum's integer order running from coarsest to finest.
            return tiers.Distinct().OrderBy(t => (int)t).ToList();
        }
    }
}
