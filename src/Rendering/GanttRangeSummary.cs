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
        /// Counts both ends and ignores time of day; reversed dates are swapped, e.g. 1 to 3 March
        /// gives 3.
        /// </summary>
        public static int InclusiveDays(DateTime start, DateTime endInclusive)
        {
            DateTime date = start.Date;
            DateTime date2 = endInclusive.Date;
            if (date2 < date)
            {
                DateTime dateTime = date;
                date = date2;
                date2 = dateTime;
            }
            double num = (date2 - date).TotalDays + 1.0;
            if (num > 2.147483647E+09)
            {
                return int.MaxValue;
            }
            return (int)num;
        }

        /// <summary>
        /// Splits into weeks and days, e.g. 10 gives "1 week 3 days"; zero or negative gives "0
        /// days".
        /// </summary>
        public static string Duration(int days)
        {
            if (days <= 0)
            {
                return Plural(0, "day");
            }
            int num = days / 7;
            int num2 = days % 7;
            if (num == 0)
            {
                return Plural(num2, "day");
            }
            if (num2 == 0)
            {
                return Plural(num, "week");
            }
            return Plural(num, "week") + " " + Plural(num2, "day");
        }

        public static string FormatDate(DateTime date)
        {
            return date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        }

        public static string Describe(DateTime? start, DateTime? endInclusive)
        {
            string text = start.HasValue ? FormatDate(start.Value) : "(fit to data)";
            string text2 = endInclusive.HasValue ? FormatDate(endInclusive.Value) : "(fit to data)";
            string text3 = text + " to " + text2;
            if (start.HasValue && endInclusive.HasValue)
            {
                text3 = text3 + ", " + Duration(InclusiveDays(start.Value, endInclusive.Value));
            }
            return text3;
        }

        public static string DescribePoint(DateTime date)
        {
            return FormatDate(date);
        }

        /// <summary>
        /// Compares whole days after ordering both pairs; null means the item lies fully inside the
        /// timeline.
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
            DateTime dateTime = a;
            a = b;
            b = dateTime;
        }

        private static string Plural(int count, string noun)
        {
            return count.ToString(CultureInfo.InvariantCulture) + " " + noun + ((count == 1) ? "" : "s");
        }
    }
}
