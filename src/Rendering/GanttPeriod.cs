/*
 * Describes one period of a Gantt time scale tier: its dates, its position in timeline units and
 * its caption. Only this assembly can set the values, and WidthUnits is derived from the two unit
 * positions.
 */
using System;
using Bririto.Addin.Model;

namespace Bririto.Addin.Rendering
{
    public sealed class GanttPeriod
    {
        public GanttScaleTier Tier { get; internal set; }

        public DateTime Start { get; internal set; }

        public DateTime EndExclusive { get; internal set; }

        public DateTime FirstVisibleDay { get; internal set; }

        public double StartUnits { get; internal set; }

        public double EndUnits { get; internal set; }

        public string Caption { get; internal set; }

        public bool IsPartial { get; internal set; }

        public double WidthUnits => EndUnits - StartUnits;
    }
}
