/*
 * Holds the saved settings of a Gantt chart: scale and weekend options, plus milestones, brackets,
 * background shades and bars placed by numeric date values and, except for shades, by row. Each
 * class is a data contract, and each has an [OnDeserializing] method that repeats its property
 * initializers. Data contract serializers create objects without running constructors or
 * initializers, so this gives members absent from stored data the same values a freshly
 * constructed object would have. GanttSpanTextMode is shared by brackets, shades and bars to
 * choose how each labels its date span.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Bririto.Addin.Model
{
    /// <summary>
    /// Data contract serializers write enum values by member name, so renaming a member here stops
    /// previously stored values from reading back.
    /// </summary>
    public enum GanttMilestoneShape
    {
        Circle,
        Triangle,
        Diamond
    }

    public enum GanttSpanTextMode
    {
        DateRange,
        StartDate,
        EndDate,
        None
    }

    public enum GanttWeekendMode
    {
        Plain,
        Shaded,
        Hidden
    }

    /// <summary>
    /// Governs the time axis: which scale levels and separators appear, how weekends are treated,
    /// and the label text style.
    /// </summary>
    [DataContract]
    public class GanttScaleOptions
    {
        public GanttScaleOptions()
        {
        }

        [DataMember] public bool ShowYears { get; set; }
        [DataMember] public bool ShowQuarters { get; set; }
        [DataMember] public bool ShowMonths { get; set; } = true;
        [DataMember] public bool ShowWeeks { get; set; } = true;
        [DataMember] public bool ShowDays { get; set; } = false;
        [DataMember] public bool YearSeparators { get; set; } = false;
        [DataMember] public bool QuarterSeparators { get; set; } = false;
        [DataMember] public bool MonthSeparators { get; set; } = true;
        [DataMember] public bool WeekSeparators { get; set; } = true;
        [DataMember] public bool DaySeparators { get; set; } = false;
        [DataMember] public bool AutomaticScales { get; set; } = false;
        [DataMember] public GanttWeekendMode WeekendMode { get; set; } = GanttWeekendMode.Plain;
        [DataMember] public string WeekendShadeColor { get; set; } = "#EFEFEF";
        /// <summary>
        /// Null is the default both for new objects and for stored data that lacks this member.
        /// </summary>
        [DataMember] public List<int> WeekendDays { get; set; } = null;
        [DataMember] public int WeekStartsOn { get; set; } = 6;
        [DataMember] public string MonthFormat { get; set; } = "MMM";
        [DataMember] public float TextSize { get; set; } = 0;
        [DataMember] public string TextColor { get; set; } = null;
        [DataMember] public bool TextBold { get; set; } = true;
        /// <summary>
        /// Both ends are nullable, and they stay null unless a value is stored or assigned.
        /// </summary>
        [DataMember] public double? RangeStart { get; set; } = null;
        [DataMember] public double? RangeEnd { get; set; } = null;

        /// <summary>
        /// This runs before any stored member is read, so each member present in the data
        /// overwrites the value set here, and each absent member keeps it. A property added to this
        /// class needs a matching line here, or it will read back as its type's zero value when
        /// missing from older data.
        /// </summary>
        [OnDeserializing]
        void SetDefaults(StreamingContext context)
        {
            this.ShowYears = false;
            this.ShowQuarters = false;
            this.ShowMonths = true;
            this.ShowWeeks = true;
            this.ShowDays = false;
            this.YearSeparators = false;
            this.QuarterSeparators = false;
            this.MonthSeparators = true;
            this.WeekSeparators = true;
            this.DaySeparators = false;
            this.AutomaticScales = false;
            this.WeekendMode = GanttWeekendMode.Plain;
            this.WeekendShadeColor = "#EFEFEF";
            this.WeekendDays = null;
            this.WeekStartsOn = 6;
            this.MonthFormat = "MMM";
            this.TextSize = 0;
            this.TextColor = null;
            this.TextBold = true;
            this.RangeStart = null;
            this.RangeEnd = null;
            // ShowTodayLine is declared below this method but is still reset here, so it defaults
            // to true on both paths.
            this.ShowTodayLine = true;
        }
        [DataMember] public bool ShowTodayLine { get; set; } = true;
    }

    /// <summary>
    /// Marks a single date on a row, with an optional text label and an optional line.
    /// </summary>
    [DataContract]
    public class GanttMilestone
    {
        public GanttMilestone()
        {
        }

        [DataMember] public int Row { get; set; }
        [DataMember] public double Date { get; set; }
        [DataMember] public GanttMilestoneShape Shape { get; set; }
        [DataMember] public string Color { get; set; } = "#C00000";
        [DataMember] public bool ShowText { get; set; } = true;
        [DataMember] public string Text { get; set; }
        [DataMember] public string DateFormat { get; set; }
        [DataMember] public float TextSize { get; set; }
        [DataMember] public string TextColor { get; set; }
        [DataMember] public bool ShowLine { get; set; }

        /// <summary>
        /// When Shape is missing from stored data, it reads back as Triangle.
        /// </summary>
        [OnDeserializing]
        void SetDefaults(StreamingContext context)
        {
            this.Row = 0;
            this.Date = 0;
            this.Shape = GanttMilestoneShape.Triangle;
            this.Color = "#C00000";
            this.ShowText = true;
            this.Text = null;
            this.DateFormat = null;
            this.TextSize = 0;
            this.TextColor = null;
            this.ShowLine = false;
        }
    }

    /// <summary>
    /// Spans Start to End on a row, and TextMode selects which of those dates is written as its
    /// label.
    /// </summary>
    [DataContract]
    public class GanttBracket
    {
        public GanttBracket()
        {
        }

        [DataMember] public int Row { get; set; }
        [DataMember] public double Start { get; set; }
        [DataMember] public double End { get; set; }
        [DataMember] public GanttSpanTextMode TextMode { get; set; } = GanttSpanTextMode.DateRange;
        [DataMember] public string DateFormat { get; set; }
        [DataMember] public float TextSize { get; set; }
        [DataMember] public string TextColor { get; set; }
        [DataMember] public string LineColor { get; set; }

        /// <summary>
        /// Each reference-type member is reset to null, so missing colours and formats stay null
        /// after reading, just as they are on a new instance.
        /// </summary>
        [OnDeserializing]
        void SetDefaults(StreamingContext context)
        {
            this.Row = 0;
            this.Start = 0;
            this.End = 0;
            this.TextMode = GanttSpanTextMode.DateRange;
            this.DateFormat = null;
            this.TextSize = 0;
            this.TextColor = null;
            this.LineColor = null;
        }
    }

    /// <summary>
    /// Colours the period from Start to End and has no Row, unlike the other span types.
    /// </summary>
    [DataContract]
    public class GanttShade
    {
        public GanttShade()
        {
        }

        [DataMember] public double Start { get; set; }
        [DataMember] public double End { get; set; }
        [DataMember] public string Color { get; set; } = "#E8E8E8";
        [DataMember] public GanttSpanTextMode TextMode { get; set; } = GanttSpanTextMode.DateRange;
        [DataMember] public string DateFormat { get; set; }
        [DataMember] public float TextSize { get; set; }
        [DataMember] public string TextColor { get; set; }

        /// <summary>
        /// Color gets the same default here as in the initializer above, so a shade that lacks it
        /// in stored data matches a new GanttShade.
        /// </summary>
        [OnDeserializing]
        void SetDefaults(StreamingContext context)
        {
            this.Start = 0;
            this.End = 0;
            this.Color = "#E8E8E8";
            this.TextMode = GanttSpanTextMode.DateRange;
            this.DateFormat = null;
            this.TextSize = 0;
            this.TextColor = null;
        }
    }

    /// <summary>
    /// A bar runs from Start to End on a row and can show a text label, date text, or both,
    /// controlled by ShowText and ShowDates.
    /// </summary>
    [DataContract]
    public class GanttBar
    {
        public GanttBar()
        {
        }

        [DataMember] public int Row { get; set; }
        [DataMember] public double Start { get; set; }
        [DataMember] public double End { get; set; }
        [DataMember] public string Color { get; set; }
        [DataMember] public string DashStyle { get; set; } = "Solid";
        [DataMember] public bool ShowText { get; set; }
        [DataMember] public string Text { get; set; }
        [DataMember] public float TextSize { get; set; }
        [DataMember] public string TextColor { get; set; }
        [DataMember] public bool ShowDates { get; set; }
        /// <summary>
        /// Defaults to EndDate, unlike the DateRange default used by brackets and shades.
        /// </summary>
        [DataMember] public GanttSpanTextMode DateTextMode { get; set; } = GanttSpanTextMode.EndDate;
        [DataMember] public float Thickness { get; set; }

        /// <summary>
        /// DashStyle and DateTextMode are the only members reset to non-zero values, matching their
        /// initializers above.
        /// </summary>
        [OnDeserializing]
        void SetDefaults(StreamingContext context)
        {
            this.Row = 0;
            this.Start = 0;
            this.End = 0;
            this.Color = null;
            this.DashStyle = "Solid";
            this.ShowText = false;
            this.Text = null;
            this.TextSize = 0;
            this.TextColor = null;
            this.ShowDates = false;
            this.DateTextMode = GanttSpanTextMode.EndDate;
            this.Thickness = 0;
        }
    }
}
