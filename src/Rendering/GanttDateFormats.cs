/*
 * Turns dates and OLE Automation date numbers into display text for Gantt labels. The format
 * language is .NET custom date formatting plus runs of 'w' that print a week number. Every public
 * formatter goes through Format, which tries the requested format, then Default, then the current
 * culture's short date, so a bad format falls back instead of throwing. Expand rewrites a format
 * before DateTime.ToString sees it, and WeekOfYear supplies the number for 'w' runs. The Oa
 * variants first pass their numbers through FromOa, which clamps them into the range
 * DateTime.FromOADate accepts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using Bririto.Addin.Model;

namespace Bririto.Addin.Rendering
{
    public static class GanttDateFormats
    {
        public const string Default = "d MMM yyyy";

        public const string RangeSeparator = " - ";

        public const string WeekWord = "week";

        public const DayOfWeek DefaultWeekStart = DayOfWeek.Saturday;

        /// <summary>
        /// The formats offered for choice; the last two use the week token, which only Expand
        /// understands.
        /// </summary>
        private static readonly ReadOnlyCollection<string> AllFormats = new ReadOnlyCollection<string>(new string[8]
        {
            "d.M.yy",
            "dd.MM.yyyy",
            "dd. MMM yyyy",
            "M/d/yy",
            "MM/dd/yyyy",
            "d MMM yyyy",
            "ddd, www",
            "ddd, wwww"
        });

        private const double MinOa = -657434.0;

        private const double MaxOa = 2958465.0;

        /// <summary>
        /// Fixed date that Example uses for previews and FromOa returns for NaN input.
        /// </summary>
        public static readonly DateTime SampleDate = new DateTime(2026, 1, 31);

        /// <summary>
        /// A read-only view: Add, Remove or item assignment through this IList throw
        /// NotSupportedException.
        /// </summary>
        public static IList<string> All => AllFormats;

        public static int WeekOfYear(DateTime date, DayOfWeek weekStartsOn)
        {
            // A value outside Sunday..Saturday, such as a cast from a stored integer, falls back
            // to Saturday.
            DayOfWeek weekStart = ((int)weekStartsOn >= 0 && (int)weekStartsOn <= 6) ? weekStartsOn : DefaultWeekStart;
            // The FirstDay rule makes week 1 the week holding 1 January, however few of its days
            // fall in January. For 31 Jan 2026 with weeks starting Saturday the result is 6: 1
            // January is a Thursday, and the Saturdays 3, 10, 17, 24 and 31 January each begin a
            // new week.
            return CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(date, CalendarWeekRule.FirstDay, weekStart);
        }

        public static string Format(DateTime date, string format, DayOfWeek weekStartsOn = DayOfWeek.Saturday)
        {
            // A null, empty or blank format means Default.
            string chosenFormat = string.IsNullOrWhiteSpace(format) ? Default : format;
            string rendered = TryRender(date, chosenFormat, weekStartsOn);
            if (rendered != null)
            {
                return rendered;
            }
            // The requested format failed to render, so Default is tried before the culture
            // pattern.
            rendered = TryRender(date, Default, weekStartsOn);
            if (rendered != null)
            {
                return rendered;
            }
            // Last resort: the current culture's short date pattern.
            return date.ToString("d", CultureInfo.CurrentCulture);
        }

        public static string FormatOa(double oaDate, string format, DayOfWeek weekStartsOn = DayOfWeek.Saturday)
        {
            return Format(FromOa(oaDate), format, weekStartsOn);
        }

        public static string Range(DateTime start, DateTime end, string format, DayOfWeek weekStartsOn = DayOfWeek.Saturday)
        {
            // Both ends use the same format and week start, joined by " - ".
            return Format(start, format, weekStartsOn) + RangeSeparator + Format(end, format, weekStartsOn);
        }

        public static string RangeOa(double startOa, double endOa, string format, DayOfWeek weekStartsOn = DayOfWeek.Saturday)
        {
            return Range(FromOa(startOa), FromOa(endOa), format, weekStartsOn);
        }

        public static string SpanText(GanttSpanTextMode mode, DateTime start, DateTime end, string format, DayOfWeek weekStartsOn = DayOfWeek.Saturday)
        {
            switch (mode)
            {
                case GanttSpanTextMode.DateRange:
                    return Range(start, end, format, weekStartsOn);
                case GanttSpanTextMode.StartDate:
                    return Format(start, format, weekStartsOn);
                case GanttSpanTextMode.EndDate:
                    return Format(end, format, weekStartsOn);
                default:
                    // Modes other than the three handled yield null, so callers must cope with
                    // having no span text.
                    return null;
            }
        }

        public static string SpanTextOa(GanttSpanTextMode mode, double startOa, double endOa, string format, DayOfWeek weekStartsOn = DayOfWeek.Saturday)
        {
            return SpanText(mode, FromOa(startOa), FromOa(endOa), format, weekStartsOn);
        }

        public static string Example(string format, DayOfWeek weekStartsOn = DayOfWeek.Saturday)
        {
            return Format(SampleDate, format, weekStartsOn);
        }

        public static DateTime FromOa(double oaDate)
        {
            // NaN fails every comparison below and would slip through the clamps, so it is mapped
            // to SampleDate first.
            if (double.IsNaN(oaDate))
            {
                return SampleDate.Date;
            }
            // Clamping keeps the value inside what DateTime.FromOADate accepts, since it throws
            // outside that range; infinities are clamped as well.
            if (oaDate < MinOa)
            {
                oaDate = MinOa;
            }
            if (oaDate > MaxOa)
            {
                oaDate = MaxOa;
            }
            return DateTime.FromOADate(oaDate);
        }

        private static string TryRender(DateTime date, string format, DayOfWeek weekStartsOn)
        {
            try
            {
                // The culture supplies month and day names. A pattern that ToString rejects raises
                // one of the exceptions caught below, and the null result sends Format on to its
                // next fallback.
                return date.ToString(Expand(format, date, weekStartsOn), CultureInfo.CurrentCulture);
            }
            catch (FormatException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Rewrites a format so DateTime.ToString can take it. Each run of 'w' becomes a quoted
        /// literal holding the week number, and quoted text and backslash escapes pass through
        /// untouched. Letters pass as specifiers, and every other character is backslash-escaped so
        /// it prints as itself. For 31 Jan 2026 with weeks from Saturday, "ddd, wwww" becomes
        /// "ddd\,\ 'week 06'", and "M/d/yy" becomes "M\/d\/yy", so the slash prints as '/' rather
        /// than as the culture's date separator.
        /// </summary>
        internal static string Expand(string format, DateTime date, DayOfWeek weekStartsOn)
        {
            if (string.IsNullOrEmpty(format))
            {
                return format;
            }
            StringBuilder builder = new StringBuilder(format.Length + 12);
            int i = 0;
            while (i < format.Length)
            {
                char c = format[i];
                if (c == 'w')
                {
                    // The run length chooses the form: one to three 'w' give the plain number, and
                    // four or more give two digits.
                    int run = 1;
                    while (i + run < format.Length && format[i + run] == 'w')
                    {
                        run++;
                    }
                    int week = WeekOfYear(date, weekStartsOn);
                    builder.Append('\'').Append(WeekWord).Append(' ')
                        .Append((run >= 4) ? week.ToString("00", CultureInfo.InvariantCulture) : week.ToString(CultureInfo.InvariantCulture))
                        .Append('\'');
                    i += run;
                }
                else if (c == '\'' || c == '"')
                {
                    // A quoted section is copied verbatim with its quotes, so a 'w' inside it is
                    // not expanded. An unclosed quote copies everything to the end with no closing
                    // quote, which ToString rejects, so Format falls back.
                    builder.Append(c);
                    int pos = i + 1;
                    while (pos < format.Length && format[pos] != c)
                    {
                        builder.Append(format[pos++]);
                    }
                    if (pos < format.Length)
                    {
                        builder.Append(format[pos]);
                    }
                    i = pos + 1;
                }
                else if (c == '\\')
                {
                    // The escaped character is copied as-is, even when it is 'w'.
                    builder.Append(c);
                    if (i + 1 < format.Length)
                    {
                        builder.Append(format[i + 1]);
                    }
                    i += 2;
                }
                else
                {
                    if (char.IsLetter(c))
                    {
                        builder.Append(c);
                    }
                    else
                    {
                        // Digits, punctuation and spaces get a backslash, so ':' and '/' print
                        // literally instead of as culture separators.
                        builder.Append('\\').Append(c);
                    }
                    i++;
                }
            }
            return builder.ToString();
        }
    }
}
