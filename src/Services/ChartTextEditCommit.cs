using System;

namespace Bririto.Addin.Services
{
    /// <summary>
    /// The gate on the commit harvest — a pure decision, so it is unit-testable apart from COM.
    /// </summary>
    public static class ChartTextEditCommit
    {
        /// <summary>Whether the commit harvest should run now. It runs when nothing is armed, or
        /// when the caret has left the armed label. While the caret is still in the armed label it
        /// runs only if that edit was not committed yet and the caret's text carries a commit
        /// key.</summary>
        public static bool ShouldHarvest(string armedEditTag, string caretEditTag, string caretText,
            bool alreadyCommitted)
        {
            // With nothing armed, there is no in-progress edit to protect, so the harvest always
            // runs.
            if (string.IsNullOrEmpty(armedEditTag))
            {
                return true;
            }
            if (!string.Equals(armedEditTag, caretEditTag, StringComparison.Ordinal))
            {
                return true;
            }
            // Once this label is committed, further commit keys in the same label do not trigger
            // another harvest until the caret leaves it.
            if (alreadyCommitted)
            {
                return false;
            }
            return CarriesCommitKey(caretText);
        }

        /// <summary>Whether the text holds a terminator (<c>\r</c> <c>\n</c> VT <c>\t</c>).</summary>
        public static bool CarriesCommitKey(string rawText)
        {
            if (string.IsNullOrEmpty(rawText))
            {
                return false;
            }
            foreach (char ch in rawText)
            {
                // '\v' is included alongside CR, LF and tab; any one of them anywhere in the text
                // counts, not only at its end.
                if (ch == '\r' || ch == '\n' || ch == '\v' || ch == '\t')
                {
                    return true;
                }
            }
            return false;
        }
    }
}
