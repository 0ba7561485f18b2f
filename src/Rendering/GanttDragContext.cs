/*
 * Holds what GanttDragMath needs to turn a pointer offset into a new date for one dragged handle:
 * timeline, grab position, scale, original and opposite dates, and snapping options.
 */
using System;
using Bririto.Addin.Model;

namespace Bririto.Addin.Rendering
{
    public sealed class GanttDragContext
    {
        public GanttTimeline Timeline { get; set; }

        public GanttDragTarget Target { get; set; }

        public double GrabUnits { get; set; }

        public double PointsPerUnit { get; set; }

        public DateTime OriginalDate { get; set; }

        public DateTime Opposite { get; set; }

        public GanttScaleTier? SnapTier { get; set; }

        public DayOfWeek WeekStart { get; set; }
    }
}
