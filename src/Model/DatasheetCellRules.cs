using System;
using System.Collections.Generic;
using System.Globalization;

namespace Bririto.Addin.Model
{
    // Which datasheet cells hold numbers only, and which characters may be typed or
    // pasted into such a cell.
    public static class DatasheetCellRules
    {
        // Marks a waterfall total in a data cell.
        public const string TotalMarker = "e";

        /// <summary>
        /// Only waterfall charts may mark a data cell as a total.
        /// </summary>
        public static bool AllowsTotalMarker(BriritoChartType type)
        {
            return type == BriritoChartType.WaterfallUp || type == BriritoChartType.WaterfallDown;
        }

        // Header cells, Gantt cells and a Scatter chart's Group column are not numeric;
        // every other data cell is.
        public static bool IsNumericOnly(BriritoChartType type, IList<string> headers, int row, int column)
        {
            // Row 0 holds category names and column 0 holds series names, so neither is numeric.
            if (row <= 0 || column <= 0)
            {
                return false;
            }

            if (type == BriritoChartType.Gantt)
            {
                return false;
            }

            if (type == BriritoChartType.Scatter && IsHeader(headers, column, "Group"))
            {
                return false;
            }

            return true;
        }

        private static bool IsHeader(IList<string> headers, int column, string name)
        {
            // Data column 1 matches headers[0]. Whitespace and letter case are ignored when the
            // name is compared.
            int index = column - 1;
            if (headers == null || index < 0 || index >= headers.Count)
            {
                return false;
            }

            return string.Equals((headers[index] ?? string.Empty).Trim(), name, StringComparison.OrdinalIgnoreCase);
        }

        // The characters a numeric cell may hold: digits and the marks of a number,
        // both the common forms and the ones the current culture uses. The total marker
        // is accepted only when the caller allows it.
        public static bool IsAllowedNumericChar(char ch, bool allowTotalMarker)
        {
            if (char.IsDigit(ch))
            {
                return true;
            }

            // Both cases are accepted although TotalMarker is lowercase.
            if (allowTotalMarker && (ch == 'e' || ch == 'E'))
            {
                return true;
            }

            // Space and parentheses pass so that grouped values and bracketed negatives such as
            // "(1 234)" may be typed.
            switch (ch)
            {
                case ' ':
                case '%':
                case '(':
                case ')':
                case '+':
                case ',':
                case '-':
                case '.':
                    return true;
            }

            // The separators and signs the current culture uses.
            NumberFormatInfo numbers = CultureInfo.CurrentCulture.NumberFormat;
            return Contains(numbers.NumberDecimalSeparator, ch) ||
                   Contains(numbers.NumberGroupSeparator, ch) ||
                   Contains(numbers.NegativeSign, ch) ||
                   Contains(numbers.PositiveSign, ch) ||
                   Contains(numbers.PercentSymbol, ch);
        }

        private static bool Contains(string text, char ch)
        {
            return !string.IsNullOrEmpty(text) && text.IndexOf(ch) >= 0;
        }

        // Whether pasted text is acceptable in a numeric cell. Empty is acceptable -
        // pasting blank over a value is a way to clear it.
        public static bool IsAllowedNumericText(string text, bool allowTotalMarker)
        {
            // Null is treated like empty.
            if (string.IsNullOrEmpty(text))
            {
                return true;
            }

            string value = text;
            for (int index = 0; index < value.Length; index++)
            {
                if (!IsAllowedNumericChar(value[index], allowTotalMarker))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
