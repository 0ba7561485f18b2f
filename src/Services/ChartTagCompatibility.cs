/*
 * Reads chart model and feature tags under two alternative key names. It prefers the first key of
 * each pair and falls back to the second when the first is null or empty.
 */
using System;

namespace Bririto.Addin.Services
{
    public static class ChartTagCompatibility
    {
        public static string SelectValue(string briritoValue, string legacyValue)
        {
            // An empty primary value counts as absent, so the legacy value is returned even when
            // it is also null.
            return string.IsNullOrEmpty(briritoValue) ? legacyValue : briritoValue;
        }

        public static string ReadModelTag(Func<string, string> readTag)
        {
            return SelectValue(readTag("SIMPLLCHART"), readTag("TRUEUPCHART"));
        }

        public static string ReadFeatureTag(Func<string, string> readTag)
        {
            return SelectValue(readTag("SIMPLLFEAT"), readTag("TUFEAT"));
        }

        public static bool IsModelTagKey(string key)
        {
            return string.Equals(key, "SIMPLLCHART", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "TRUEUPCHART", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsFeatureTagKey(string key)
        {
            return string.Equals(key, "SIMPLLFEAT", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "TUFEAT", StringComparison.OrdinalIgnoreCase);
        }
    }
}
