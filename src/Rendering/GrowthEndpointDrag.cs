/*
 * Supports dragging either end of a growth arrow onto a chart point. Handles and snap points are
 * told apart by role strings, and each anchor's string carries its category and series so it can
 * be parsed back. On release, TryNearest finds the closest anchor within the snap radius.
 * TryCommit hands that anchor to GrowthEndpoints.TrySetEnd, and ReadoutText describes the same
 * anchor while the drag is in progress, so both agree on the snap target. Everything here is
 * static and keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Bririto.Addin.Model;

namespace Bririto.Addin.Rendering
{
    /// <summary>
    /// A snap target: its category and series indices, plus its position in the same coordinate
    /// space as the drag point and radius.
    /// </summary>
    public struct GrowthAnchor
    {
        public GrowthAnchor(int category, int series, double x, double y)
        {
            Category = category;
            Series = series;
            X = x;
            Y = y;
        }

        public int Category { get; }
        public int Series { get; }
        public double X { get; }
        public double Y { get; }
    }

    /// <summary>Shared endpoint-adjustment contract for growth arrows. Pure
    /// geometry/state.</summary>
    public static class GrowthEndpointDrag
    {
        public const string StartHandleRole = "growth-end-start";
        public const string EndHandleRole = "growth-end-end";
        public const string AnchorRolePrefix = "growth-anchor:";
        public const double SnapRadiusPx = 34;

        public static string HandleRole(GrowthArrowEnd end)
        {
            // Any value other than Start maps to the end handle.
            return end != GrowthArrowEnd.Start ? EndHandleRole : StartHandleRole;
        }

        public static bool TryParseHandleRole(string role, out GrowthArrowEnd end)
        {
            // A failed parse still leaves end as Start, so callers must check the return value.
            end = GrowthArrowEnd.Start;
            if (string.Equals(role, StartHandleRole, StringComparison.Ordinal)) return true;
            if (string.Equals(role, EndHandleRole, StringComparison.Ordinal))
            {
                end = GrowthArrowEnd.End;
                return true;
            }
            return false;
        }

        public static string AnchorRole(int category, int series)
        {
            // Invariant formatting makes the text round-trip through TryParseAnchorRole; for
            // example, category 3 and series 1 give "growth-anchor:3:1".
            return AnchorRolePrefix + category.ToString(CultureInfo.InvariantCulture)
                + ":" + series.ToString(CultureInfo.InvariantCulture);
        }

        public static bool TryParseAnchorRole(string role, out int category, out int series)
        {
            category = -1;
            series = -1;
            if (string.IsNullOrEmpty(role) || !role.StartsWith(AnchorRolePrefix, StringComparison.Ordinal))
                return false;
            // The text must have exactly two colon-separated parts; category must be at least 0,
            // while series may be -1.
            string[] parts = role.Substring(AnchorRolePrefix.Length).Split(':');
            return parts.Length == 2
                && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out category)
                && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out series)
                && category >= 0
                && series >= -1;
        }

        public static bool TryNearest(IReadOnlyList<GrowthAnchor> anchors, double x, double y,
            double radiusPx, out GrowthAnchor nearest)
        {
            nearest = default(GrowthAnchor);
            if (anchors == null || anchors.Count == 0) return false;
            // A negative radius is treated as 0, which matches only an anchor exactly under the
            // point.
            double radius = Math.Max(radiusPx, 0);
            double bestDistance = radius * radius;
            bool found = false;
            for (int i = 0; i < anchors.Count; i++)
            {
                GrowthAnchor candidate = anchors[i];
                double dx = candidate.X - x, dy = candidate.Y - y;
                double distance = dx * dx + dy * dy;
                // Squared distances avoid a square root. Before any match, a distance equal to the
                // radius squared still counts; after a match, ties keep the earlier anchor. With
                // radius 34 the limit is 1156, so an offset of (30, 20), which gives 1300, is
                // rejected.
                if (distance > bestDistance || (found && distance >= bestDistance)) continue;
                bestDistance = distance;
                nearest = candidate;
                found = true;
            }
            return found;
        }

        /// <summary>Put one endpoint on the nearest point. Release farther than radius moves
        /// nothing.</summary>
        public static bool TryCommit(IGrowthArrow arrow, GrowthArrowEnd end,
            IReadOnlyList<GrowthAnchor> anchors, double x, double y,
            double radiusPx, int categoryCount, int seriesCount,
            bool allowSameCategory = false)
        {
            if (arrow == null) return false;
            GrowthAnchor nearest;
            // With no anchor in range the arrow is left unchanged; the count and same-category
            // checks are left to TrySetEnd.
            if (!TryNearest(anchors, x, y, radiusPx, out nearest)) return false;
            return GrowthEndpoints.TrySetEnd(arrow, end, nearest.Category, nearest.Series,
                categoryCount, seriesCount, allowSameCategory);
        }

        public static string ReadoutText(ChartModel model, IReadOnlyList<GrowthAnchor> anchors,
            double x, double y, double radiusPx)
        {
            GrowthAnchor nearest;
            if (!TryNearest(anchors, x, y, radiusPx, out nearest))
                return "Release away from a point to keep it here";
            // Without a model, or with an index out of range, the category falls back to a 1-based
            // "Category n".
            string category = model != null && nearest.Category >= 0
                && nearest.Category < (model.Categories?.Count ?? 0)
                ? model.Categories[nearest.Category]
                : "Category " + (nearest.Category + 1);
            // A series index out of range, including -1, reads as "Total"; a blank series name
            // leaves only the category.
            string series = model != null && nearest.Series >= 0 && nearest.Series < (model.Series?.Count ?? 0)
                ? model.Series[nearest.Series]?.Name
                : "Total";
            return string.IsNullOrWhiteSpace(series) ? category : category + "  -  " + series;
        }
    }
}
