namespace Bririto.Addin.Rendering
{
    // The directions a label may move to get clear of others; None leaves it where it was asked.
    public enum LabelSearchAxis
    {
        None,
        Vertical,
        Horizontal,
        Both
    }
}
