namespace Bririto.Addin.UI
{
    // Arrows mark the ends of a Gantt band; a circle marks a span's ends or a single date.
    internal enum GanttHandleGlyph
    {
        Arrow,
        Circle
    }

    // The part of a level difference being dragged: the arrow itself or its label.
    internal enum LevelDifferenceGhost
    {
        Arrow,
        Label
    }
}
