using System;
using System.Text;

namespace Bririto.Addin.Services
{
    /// <summary>
    /// Pure normalisation and validation of Paddle license keys for display in the add-in.
    /// No COM, Office, or network — safe for unit tests.
    ///
    /// Paddle License Keys are 16 alphanumeric characters, displayed in four groups of four
    /// separated by dashes. Example: "7K9M-Q2WX-8RHF-T6NP". Some keys carry an optional site
    /// prefix ("BRIRITO...") which we strip before validating.
    /// </summary>
    internal static class LicenseKeyFormat
    {
        /// <summary>Placeholder for the credential field — matches Paddle key shape, not a sale.</summary>
        internal const string Example = "7K9M-Q2WX-8RHF-T6NP";

        /// <summary>
        /// The alphabet has no I, O, 0 or 1, so keys holding those characters are rejected rather
        /// than mapped to look-alikes.
        /// </summary>
        private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        private const string OptionalPrefix = "BRIRITO";

        internal static bool TryNormalize(string input, out string canonical, out string formatted)
        {
            canonical = null;
            formatted = null;
            if (string.IsNullOrWhiteSpace(input)) return false;

            // Upper, trim, drop the optional prefix, then skip dashes and whitespace and reject
            // any other character outside the alphabet. Exactly 16 characters must remain.
            string text = input.Trim().ToUpperInvariant();
            // The prefix is stripped only once and only at the start, after trimming and
            // upper-casing, so a lower-case "bririto" prefix is also removed.
            if (text.StartsWith(OptionalPrefix, StringComparison.Ordinal))
                text = text.Substring(OptionalPrefix.Length);

            var sb = new StringBuilder(16);
            foreach (char c in text)
            {
                if (c == '-' || char.IsWhiteSpace(c)) continue;
                // Any character other than a dash, whitespace or an alphabet member rejects the
                // whole key.
                if (Alphabet.IndexOf(c) < 0) return false;
                sb.Append(c);
            }

            // For example, "7k9m q2wx-8rhf t6np" normalises to "7K9MQ2WX8RHFT6NP", 16 characters,
            // and is formatted as "7K9M-Q2WX-8RHF-T6NP".
            if (sb.Length != 16) return false;

            canonical = sb.ToString();
            formatted = FormatCanonical(canonical);
            return true;
        }

        private static string FormatCanonical(string canonical)
        {
            // Paddle License Key format: XXXX-XXXX-XXXX-XXXX (16 alphanumeric, 4-char groups).
            return string.Join("-", new[]
            {
                canonical.Substring(0, 4),
                canonical.Substring(4, 4),
                canonical.Substring(8, 4),
                canonical.Substring(12, 4),
            });
        }
    }
}
