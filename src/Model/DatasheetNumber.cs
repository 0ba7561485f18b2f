using System;
using System.Globalization;

namespace Bririto.Addin.Model
{
    // A datasheet value is read in the current culture first - "1.234,5" in a German
    // locale, "1,234.5" in an English one - and in the invariant culture as a fallback.
    public static class DatasheetNumber
    {
        public static double? Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            string value = text.Trim();
            double result;

            if (TryParseNumber(value, out result))
            {
                return result;
            }

            // A value carrying a percent sign is read without it, at face value - it is
            // not divided by 100.
            string fraction = StripPercentSign(value);
            // Example: "45%" reads 45, not 0.45. A lone "%" strips to empty, which does not parse.
            if (fraction != null && TryParseNumber(fraction, out result))
            {
                return result;
            }

            return null;
        }

        private static bool TryParseNumber(string text, out double value)
        {
            // NumberStyles.Any admits currency symbols, thousands separators and parenthesised
            // negatives. The invariant culture is the fallback when the local reading fails.
            return double.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out value) ||
                   double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
        }

        // The text without a leading or trailing percent sign, trimmed, or null when there
        // is no sign. Both spellings are tried - the invariant "%" and the culture's own
        // PercentSymbol.
        private static string StripPercentSign(string text)
        {
            string stripped = StripSymbol(text, "%");
            if (stripped == null)
            {
                string culture = CultureInfo.CurrentCulture.NumberFormat.PercentSymbol;
                // Skipped when the culture symbol is "%", already tried above.
                if (!string.IsNullOrEmpty(culture) && culture != "%")
                {
                    stripped = StripSymbol(text, culture);
                }
            }
            return stripped == null ? null : stripped.Trim();
        }

        private static string StripSymbol(string text, string symbol)
        {
            // Text no longer than the symbol is either the symbol itself, giving empty, or does
            // not carry it.
            if (text.Length <= symbol.Length)
            {
                return text == symbol ? string.Empty : null;
            }
            if (text.EndsWith(symbol, StringComparison.Ordinal))
            {
                return text.Substring(0, text.Length - symbol.Length);
            }
            if (text.StartsWith(symbol, StringComparison.Ordinal))
            {
                return text.Substring(symbol.Length);
            }
            return null;
        }
    }
}
