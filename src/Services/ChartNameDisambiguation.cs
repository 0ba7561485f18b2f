/*
 * Detects and resolves clashing chart names. One check reports whether an earlier ordinal already
 * carries a name, and the other picks a free name by adding a counter suffix.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bririto.Addin.Services
{
    public static class ChartNameDisambiguation
    {
        /// <summary>
        /// Returns true when any matching ordinal is lower than the current one, so the first
        /// holder keeps the name. Null or empty input gives false.
        /// </summary>
        public static bool IsLaterDuplicate(int currentOrdinal, IEnumerable<int> matchingOrdinals)
        {
            if (matchingOrdinals == null) return false;
            foreach (int ordinal in matchingOrdinals)
                if (ordinal < currentOrdinal) return true;
            return false;
        }

        public static string MakeUnique(string requestedName, IEnumerable<string> existingNames)
        {
            string baseName = string.IsNullOrWhiteSpace(requestedName) ? "BriritoChart" : requestedName.Trim();
            var existing = new HashSet<string>(existingNames ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            if (!existing.Contains(baseName)) return baseName;

            // Names compare case-insensitively, so with Sales and SALES_2 taken, Sales yields
            // Sales_3.
            for (int i = 2; i < int.MaxValue; i++)
            {
                string candidate = baseName + "_" + i;
                if (!existing.Contains(candidate)) return candidate;
            }
            throw new InvalidOperationException("A unique Bririto chart name could not be allocated.");
        }
    }
}
