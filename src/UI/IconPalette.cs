using System.Drawing;
using System.Drawing.Drawing2D;

namespace Bririto.Addin.UI
{
    /// <summary>
    /// Colours shared by the GDI+ ribbon icons, taken from the hex values the charts and smart
    /// elements draw with, so an icon looks like what it inserts.
    /// </summary>
    internal static class IconPalette
    {
        /// <summary>First series colour (Rendering.Palette.Increase).</summary>
        public static readonly Color Blue = ColorTranslator.FromHtml("#4472C4");

        /// <summary>Light series colour (Rendering.Palette.SeriesColors[3]).</summary>
        public static readonly Color LightBlue = ColorTranslator.FromHtml("#9DC3E6");

        /// <summary>Dark series colour (Rendering.Palette.SeriesColors[2]).</summary>
        public static readonly Color DarkBlue = ColorTranslator.FromHtml("#264478");

        /// <summary>Axis lines (Rendering.Palette.Axis).</summary>
        public static readonly Color AxisGray = ColorTranslator.FromHtml("#808080");

        /// <summary>Neutral grey of the series palette (Rendering.Palette.SeriesColors[1]).</summary>
        public static readonly Color Gray = ColorTranslator.FromHtml("#A5A5A5");

        // The traffic light's lamps, housing and the percent bar / thermometer track, as
        // SmartElementRenderer and SmartElementModel draw them.
        public static readonly Color TrafficRed = ColorTranslator.FromHtml("#FF3B30");
        public static readonly Color TrafficYellow = ColorTranslator.FromHtml("#FFC000");
        public static readonly Color TrafficGreen = ColorTranslator.FromHtml("#22C55E");
        public static readonly Color TrafficHousing = ColorTranslator.FromHtml("#3B3B3B");
        public static readonly Color TrackGray = ColorTranslator.FromHtml("#E3E6EA");

        /// <summary>
        /// Anti-aliased drawing, the same settings SuppliedIconProvider uses when it scales a
        /// supplied icon.
        /// </summary>
        public static void ApplyHighQuality(Graphics g)
        {
            g.CompositingMode = CompositingMode.SourceOver;
            g.CompositingQuality = CompositingQuality.HighQuality;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.SmoothingMode = SmoothingMode.HighQuality;
        }
    }
}
