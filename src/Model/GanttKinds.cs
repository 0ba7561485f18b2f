namespace Bririto.Addin.Model
{
    public enum GanttDragTarget
    {
        SpanStart,
        SpanEnd,
        Point,
        RangeStart,
        RangeEnd,
        SpanMove
    }

    public enum GanttElementKind
    {
        Milestone,
        Bracket,
        Shade,
        Bar
    }

    // Sorting by the number runs from the coarsest tier to the finest.
    public enum GanttScaleTier
    {
        Years,
        Quarters,
        Months,
        Weeks,
        Days
    }

    public enum GanttSpanIssue
    {
        OutOfStorableRange,
        TooLong,
        None
    }
}
