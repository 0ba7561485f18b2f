/*
 * Converts a System.Drawing image into an OLE picture object by borrowing a protected static
 * helper of the WinForms ActiveX host class.
 */
using System.Windows.Forms;

namespace Bririto.Addin.UI
{
    // Exposes AxHost's protected GetIPictureDispFromPicture.
    internal class PictureConverter : AxHost
    {
        private PictureConverter() : base("63109182-966B-4E3C-A8B2-8BC4A88D221C") { }

        public static object ToPictureDisp(System.Drawing.Image image)
        {
            return GetIPictureDispFromPicture(image);
        }
    }
}
