namespace Bririto.Addin.Rendering
{
    // The directions a label may move to get clear of others; None leaves it where it was asked.
    // Both comes first, so a label that sets no axis searches every direction.
    public enum LabelSearchAxis
    {
        Both,
        None,
        Vertical,
        Horizontal
    }
}
