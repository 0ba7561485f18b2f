using System;
using System.Collections.Generic;
using System.Linq;
using Bririto.Addin.Model;

namespace Bririto.Addin.Rendering
{
    /// <summary>
    /// Reads Gantt activities from the datasheet: each series is one row, value 0 the start and
    /// value 1 the optional end, both OA dates.
    /// </summary>
    public static class GanttPlot
    {
        public struct Activity
        {
            public int Row;

            public string Name;

            public double Start;

            public double? End;
        }

        public static List<Activity> Activities(ChartModel m)
        {
            List<Activity> list = new List<Activity>();
            if (m?.Series == null)
            {
                return list;
            }
            for (int i = 0; i < m.Series.Count; i++)
            {
                SeriesModel seriesModel = m.Series[i];
                if (seriesModel?.Values == null)
                {
                    continue;
                }
                double? num = ((seriesModel.Values.Count > 0) ? seriesModel.Values[0] : null);
                double? num2 = ((seriesModel.Values.Count > 1) ? seriesModel.Values[1] : null);
                // Rows without a start are skipped, but Row keeps the series index so gaps stay
                // aligned with the datasheet.
                if (num.HasValue)
                {
                    // Swapped start and end are reordered so Start is never after End.
                    if (num2.HasValue && num2 < num)
                    {
                        double? num3 = num;
                        num = num2;
                        num2 = num3;
                    }
                    list.Add(new Activity
                    {
                        Row = i,
                        Name = seriesModel.Name,
                        Start = num.Value,
                        End = num2
                    });
                }
            }
            return list;
        }

        public static GanttTimeline BuildTimeline(ChartModel m, IList<Activity> activities)
        {
            if (activities == null || activities.Count == 0)
            {
                throw new InvalidOperationException("Enter activities with start dates in the datasheet.");
            }
            double start = activities.Min((Activity a) => a.Start);
            // Activities with no end count as points at their start when sizing the timeline.
            double endOa = activities.Max((Activity a) => a.End ?? a.Start);
            return GanttTimeline.Build(m?.GanttScale ?? new GanttScaleOptions(), GanttDateFormats.FromOa(start), GanttDateFormats.FromOa(endOa));
        }

        /// <summary>
        /// Returns false on a non-Gantt chart, no activities, or any build failure, instead of
        /// throwing.
        /// </summary>
        public static bool TryBuildTimeline(ChartModel m, out GanttTimeline timeline)
        {
            timeline = null;
            if (m == null || m.Type != BriritoChartType.Gantt)
            {
                return false;
            }
            try
            {
                List<Activity> list = Activities(m);
                if (list.Count == 0)
                {
                    return false;
                }
                timeline = BuildTimeline(m, list);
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
