namespace Bririto.Addin.Services
{
    public enum ShapeFormattingOperation
    {
        Text,
        Fill,
        NoFill,
        Border,
        NoBorder
    }

    // Where a text formatting command applies in the current selection.
    public enum TextFormattingTarget
    {
        ChildShapes,
        TextRun,
        Shapes,
        None,
        Unsupported
    }
}
