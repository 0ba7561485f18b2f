/*
 * Works out colour and size for scatter markers. Group labels are collected into an ordered list
 * of distinct names, and a label's position in that list picks its series colour. Marker radius
 * grows with the square root of a point's size value relative to the largest flagged value, so
 * marker area follows the value.
 */
using System;
using System.Collections.Generic;

namespace Bririto.Addin.Rendering
{
    public static class ScatterPointLayout
    {
        public static List<string> GroupNames(IEnumerable<string> groups)
        {
            List<string> names = new List<string>();
            foreach (string group in groups)
            {
                // Nulls and empty strings are skipped, and names keep the order of their first
                // occurrence.
                if (!string.IsNullOrEmpty(group) && !names.Contains(group))
                {
                    names.Add(group);
                }
            }
            return names;
        }

        public static string GroupColor(string group, IReadOnlyList<string> groupNames)
        {
            if (!string.IsNullOrEmpty(group) && groupNames != null)
            {
                for (int i = 0; i < groupNames.Count; i++)
                {
                    if (groupNames[i] == group)
                    {
                        // Colour follows the group's position, so the seventh distinct group
                        // reuses the first colour.
                        return Palette.SeriesColor(i);
                    }
                }
            }
            // An unknown, empty or null group, or a null list, falls back to the first series
            // colour.
            return Palette.SeriesColor(0);
        }

        public static double MaxRadius(IEnumerable<(bool, double)> points)
        {
            // Starting just above zero keeps MarkerRadius from dividing by zero when no flagged
            // point has a positive value. Only points whose first item is true are counted.
            double max = 1e-09;
            foreach ((bool, double) point in points)
            {
                if (point.Item1)
                {
                    max = Math.Max(max, point.Item2);
                }
            }
            return max;
        }

        public static float MarkerRadius(bool useSize, double r, double maxR)
        {
            // Without size scaling every marker gets the same fixed radius.
            if (!useSize)
            {
                return 4.5f;
            }
            // A point with r equal to maxR gives radius 32; a point at a quarter of maxR gives 6 +
            // 26 × 0.5 = 19.
            return 6f + 26f * (float)Math.Sqrt(r / maxR);
        }
    }
}
