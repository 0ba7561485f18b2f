namespace Bririto.Addin.Rendering
{
    // The Gantt chart's text columns, in the order they are laid out.
    public enum GanttTextColumn
    {
        Activity,
        Responsible,
        Remark
    }
}
