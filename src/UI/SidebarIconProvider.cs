/*
 * Supplies ribbon icon images for the sidebar by forwarding a key to the chart or the utility icon
 * source.
 */
using System.Collections.Concurrent;
using System.Windows.Media;
using DrawingComposite = System.Drawing.Drawing2D.CompositingMode;
using SystemDrawingBitmap = System.Drawing.Bitmap;
using DrawingColor = System.Drawing.Color;
using DrawingGraphics = System.Drawing.Graphics;
using DrawingImage = System.Drawing.Image;
using DrawingImageAttr = System.Drawing.Imaging.ImageAttributes;
using ImagingMatrix = System.Drawing.Imaging.ColorMatrix;
using DrawingRect = System.Drawing.Rectangle;
using DrawingSize = System.Drawing.Size;
using Bririto.Addin.Services;

namespace Bririto.Addin.UI
{
    internal static class SidebarIconProvider
    {
        /// <summary>
        /// Each getter passes the key through unchanged, so lookup and any missing-key handling
        /// happen in the called method.
        /// </summary>
        public static System.Drawing.Image GetChart(string key) => RibbonIcons.GetImage(key);
        public static System.Drawing.Image GetUtility(string key) => UtilityRibbonIcons.GetImage(key);
    }
}
