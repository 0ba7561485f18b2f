using System.Globalization;
using System.Text;

namespace Bririto.Addin.Model
{
    // Result of splitting an edited data-label text. Prefix and Suffix are kept verbatim and
    // Value is reformatted with Decimals places on the way back out.
    public sealed class LabelTextEdit
    {
        internal LabelTextEdit(string prefix, double value, string suffix, int decimals)
        {
            Prefix = prefix;
            Value = value;
            Suffix = suffix;
            Decimals = decimals;
        }

        public string Prefix { get; }
        public double Value { get; }
        public string Suffix { get; }
        public int Decimals { get; }
    }

    public sealed class EditedLabelTextResult
    {
        private readonly LabelTextEdit _edit;

        private EditedLabelTextResult(LabelTextEdit edit, string message)
        {
            _edit = edit;
            Message = message;
        }

        internal static EditedLabelTextResult Accepted(LabelTextEdit edit)
        {
            // Accepted means Message is empty.
            return new EditedLabelTextResult(edit, "");
        }

        internal static EditedLabelTextResult Rejected(string message)
        {
            return new EditedLabelTextResult(null, message);
        }

        public bool IsAccepted { get { return _edit != null; } }

        // Empty when the text was accepted; otherwise a complete sentence for the message strip.
        public string Message { get; }

        public bool TryGetEdit(out LabelTextEdit edit)
        {
            edit = _edit;
            return _edit != null;
        }
    }

    // The "Edit text" path of the data-label popup: a full sentence such as "Profit is
    // $123,000" is split into number and words so the number can be replaced.
    //
    // The text may hold exactly one number - a second one is refused rather than guessed at.
    public static class EditedLabelText
    {
        public const string TwoNumbersMessage = "There are 2 numbers in the text, please fix before updating";
        public const string NoNumberMessage = "There is no number in the text, please fix before updating";
        public const string UnreadableNumberMessage = "The number in the text cannot be read, please fix before updating";

        /// <summary>
        /// Fixed marks regardless of culture, so "1.234,5" reads as 1.234 followed by ",5" in the
        /// suffix.
        /// </summary>
        private const char GroupSeparator = ',';
        private const char DecimalSeparator = '.';
        private const char MinusSign = '-';

        public static EditedLabelTextResult Parse(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return EditedLabelTextResult.Rejected(NoNumberMessage);
            }

            var groups = 0;
            var first = -1;
            var last = -1;
            var decimals = 0;
            var index = 0;

            while (index < text.Length)
            {
                if (!IsDigit(text[index]))
                {
                    index++;
                    continue;
                }

                // Digits left after a scanned run start a second group, so "Q3 sales 120" is
                // refused.
                groups++;
                if (groups > 1)
                {
                    return EditedLabelTextResult.Rejected(TwoNumbersMessage);
                }

                var begin = index;
                // The scan ends past the run, so a separator inside "123,000" does not start a
                // second group.
                var end = ScanNumber(text, index, out decimals);

                // A minus right before the digits makes the number negative.
                if (begin > 0 && text[begin - 1] == MinusSign)
                {
                    // Only a minus directly before the digits counts; "- 5" stays positive with "-
                    // " in the prefix.
                    begin--;
                }

                first = begin;
                last = end;
                index = end;
            }

            if (groups == 0)
            {
                return EditedLabelTextResult.Rejected(NoNumberMessage);
            }

            double value;
            if (!TryReadNumber(text.Substring(first, last - first), out value))
            {
                return EditedLabelTextResult.Rejected(UnreadableNumberMessage);
            }

            // Example: "Profit is $123,000" gives prefix "Profit is $", value 123000, empty suffix
            // and 0 decimals.
            return EditedLabelTextResult.Accepted(new LabelTextEdit(
                text.Substring(0, first),
                value,
                text.Substring(last),
                decimals));
        }

        // Scans digits, single isolated group separators and one fractional part and returns
        // the index just past the run. Any other character ends the run.
        private static int ScanNumber(string text, int first, out int decimals)
        {
            decimals = 0;
            var inFraction = false;
            var i = first;

            while (i < text.Length)
            {
                var c = text[i];

                if (IsDigit(c))
                {
                    if (inFraction)
                    {
                        decimals++;
                    }
                    i++;
                    continue;
                }

                // A separator counts only when a digit follows, so a sentence-ending "." or ","
                // stays in the suffix. Only the first point begins the fraction; a second one ends
                // the run.
                var isFractionPoint = c == DecimalSeparator && !inFraction;
                var isGroupPoint = c == GroupSeparator && !inFraction;
                var hasDigitAfter = i + 1 < text.Length && IsDigit(text[i + 1]);

                if ((isFractionPoint || isGroupPoint) && hasDigitAfter)
                {
                    if (isFractionPoint)
                    {
                        inFraction = true;
                    }
                    i++;
                    continue;
                }

                break;
            }

            return i;
        }

        // Only ASCII digits count; Char.IsDigit would also admit other scripts and
        // full-width digits.
        private static bool IsDigit(char c)
        {
            return c >= '0' && c <= '9';
        }

        private static bool TryReadNumber(string run, out double value)
        {
            var builder = new StringBuilder(run.Length);
            for (var i = 0; i < run.Length; i++)
            {
                // Group separators are dropped, never checked for spacing, so "1,23,4" reads 1234.
                if (run[i] != GroupSeparator)
                {
                    builder.Append(run[i]);
                }
            }

            // Only a sign and a point are allowed; other characters never reach here because the
            // run holds just digits, separators and a minus.
            var ok = double.TryParse(
                builder.ToString(),
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out value);

            // NaN and infinity are refused as well.
            if (ok && (double.IsNaN(value) || double.IsInfinity(value)))
            {
                ok = false;
            }
            if (!ok)
            {
                value = 0d;
            }

            return ok;
        }
    }
}
