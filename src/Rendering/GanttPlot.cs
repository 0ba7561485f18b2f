/*
 * Reads Gantt activities from a chart model and builds the timeline that spans them. Activities
 * turns each series into a row with a start and an optional end. BuildTimeline takes the earliest
 * start and the latest end, converts them with FromOa and hands them to GanttTimeline.Build.
 * TryBuildTimeline wraps both for callers that want false instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bririto.Addin.Model;

namespace Bririto.Addin.Rendering
{
    public static class GanttPlot
    {
        /// <summary>
        /// Row is the series index in the model; Start and End are the numbers that FromOa later
        /// converts, and End is null for a single-date activity.
        /// </summary>
        public struct Activity
        {
            public int Row;

            public string Name;

            public double Start;

            public double? End;
        }

        public static List<Activity> Activities(ChartModel m)
        {
            List<Activity> activities = new List<Activity>();
            if (m?.Series == null)
            {
                return activities;
            }
            for (int i = 0; i < m.Series.Count; i++)
            {
                SeriesModel series = m.Series[i];
                if (series?.Values == null)
                {
                    continue;
                }
                // The first value is the start and the second the end; series without a start
                // value are skipped, so Row can jump.
                double? start = ((series.Values.Count > 0) ? series.Values[0] : null);
                double? end = ((series.Values.Count > 1) ? series.Values[1] : null);
                if (start.HasValue)
                {
                    // A reversed pair is swapped so Start is never after End.
                    if (end.HasValue && end < start)
                    {
                        double? swap = start;
                        start = end;
                        end = swap;
                    }
                    activities.Add(new Activity
                    {
                        Row = i,
                        Name = series.Name,
                        Start = start.Value,
                        End = end
                    });
                }
            }
            return activities;
        }

        public static GanttTimeline BuildTimeline(ChartModel m, IList<Activity> activities)
        {
            if (activities == null || activities.Count == 0)
            {
                throw new InvalidOperationException("Enter activities with start dates in the datasheet.");
            }
            double start = activities.Min((Activity a) => a.Start);
            // Activities without an end count at their start, so a set of single-date activities
            // still yields a range.
            double endOa = activities.Max((Activity a) => a.End ?? a.Start);
            // A model without scale options falls back to default GanttScaleOptions.
            return GanttTimeline.Build(m?.GanttScale ?? new GanttScaleOptions(), GanttDateFormats.FromOa(start), GanttDateFormats.FromOa(endOa));
        }

        public static bool TryBuildTimeline(ChartModel m, out GanttTimeline timeline)
        {
            timeline = null;
            // A chart that is not a Gantt chart never gets a timeline.
            if (m == null || m.Type != BriritoChartType.Gantt)
            {
                return false;
            }
            try
            {
                List<Activity> activities = Activities(m);
                if (activities.Count == 0)
                {
                    return false;
                }
                timeline = BuildTimeline(m, activities);
                return timeline != null;
            }
            catch
            {
                timeline = null;
                return false;
            }
        }
    }
}
