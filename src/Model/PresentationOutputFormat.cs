namespace Bririto.Addin.Model
{
    // The numbers are the positions in the save dialog's format list.
    public enum PresentationOutputFormat
    {
        Pptx,
        Ppt,
        Pdf
    }
}
