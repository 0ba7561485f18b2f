/*
 * Produces the plain-text summaries for a Gantt date range. It gives the dates in day/month/year
 * form, the inclusive length in weeks and days, and a note when a range lies partly or wholly
 * outside the chart's timeline. All text uses the invariant culture, so it reads the same on every
 * machine, and the Order and Plural helpers keep ordering and wording consistent.
 */
using System;
using System.Globalization;

namespace Bririto.Addin.Rendering
{
    public static class GanttRangeSummary
    {
        public const string DateFormat = "dd/MM/yyyy";

        public const string FitToData = "(fit to data)";

        public const string Joiner = " to ";

        public const string WhollyOutsideNote = "Outside the chart's timeline ({0} to {1}) - this will not be drawn until the timeline covers it.";

        public const string PartlyOutsideNote = "Partly outside the chart's timeline ({0} to {1}) - only the part inside will be drawn.";

        /// <summary>
        /// Counts both end days after dropping the time and ordering the dates: 1 to 10 January
        /// gives 10, and a single day gives 1.
        /// </summary>
        public static int InclusiveDays(DateTime start, DateTime endInclusive)
        {
            DateTime first = start.Date;
            DateTime last = endInclusive.Date;
            if (last < first)
            {
                DateTime swap = first;
                first = last;
                last = swap;
            }
            double days = (last - first).TotalDays + 1.0;
            if (days > int.MaxValue)
            {
                return int.MaxValue;
            }
            return (int)days;
        }

        /// <summary>
        /// Splits days into whole weeks and leftover days: 17 gives "2 weeks 3 days", 14 gives "2
        /// weeks", 1 gives "1 day", and zero or negative gives "0 days".
        /// </summary>
        public static string Duration(int days)
        {
            if (days <= 0)
            {
                return Plural(0, "day");
            }
            int weeks = days / 7;
            int extraDays = days % 7;
            if (weeks == 0)
            {
                return Plural(extraDays, "day");
            }
            if (extraDays == 0)
            {
                return Plural(weeks, "week");
            }
            return Plural(weeks, "week") + " " + Plural(extraDays, "day");
        }

        public static string FormatDate(DateTime date)
        {
            // The invariant culture makes '/' print as a slash on every system, for example
            // 31/01/2026.
            return date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        }

        public static string Describe(DateTime? start, DateTime? endInclusive)
        {
            // A missing end reads "(fit to data)", and the duration is added only when both ends
            // are known.
            string startText = start.HasValue ? FormatDate(start.Value) : "(fit to data)";
            string endText = endInclusive.HasValue ? FormatDate(endInclusive.Value) : "(fit to data)";
            string summary = startText + " to " + endText;
            if (start.HasValue && endInclusive.HasValue)
            {
                summary = summary + ", " + Duration(InclusiveDays(start.Value, endInclusive.Value));
            }
            return summary;
        }

        public static string DescribePoint(DateTime date)
        {
            return FormatDate(date);
        }

        /// <summary>
        /// Returns null when the item lies within the timeline, counting both edge days as inside.
        /// It returns the partly-outside note when they only overlap, and the wholly-outside note
        /// when they share no day. Both pairs are ordered and stripped of time first, so reversed
        /// input works.
        /// </summary>
        public static string OutsideRangeNote(DateTime start, DateTime endInclusive, DateTime rangeStart, DateTime rangeEndInclusive)
        {
            Order(ref start, ref endInclusive);
            Order(ref rangeStart, ref rangeEndInclusive);
            if (endInclusive < rangeStart || start > rangeEndInclusive)
            {
                return Note("Outside the chart's timeline ({0} to {1}) - this will not be drawn until the timeline covers it.", rangeStart, rangeEndInclusive);
            }
            if (start < rangeStart || endInclusive > rangeEndInclusive)
            {
                return Note("Partly outside the chart's timeline ({0} to {1}) - only the part inside will be drawn.", rangeStart, rangeEndInclusive);
            }
            return null;
        }

        private static string Note(string form, DateTime from, DateTime to)
        {
            return string.Format(CultureInfo.InvariantCulture, form, new object[2] { FormatDate(from), FormatDate(to) });
        }

        private static void Order(ref DateTime a, ref DateTime b)
        {
            a = a.Date;
            b = b.Date;
            if (!(b < a))
            {
                return;
            }
            DateTime swap = a;
            a = b;
            b = swap;
        }

        private static string Plural(int count, string noun)
        {
            // Adds "s" for every count but 1, including 0.
            return count.ToString(CultureInfo.InvariantCulture) + " " + noun + ((count == 1) ? "" : "s");
        }
    }
}
