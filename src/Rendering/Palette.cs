/*
 * Holds fixed hex colour strings for chart parts and a cycling list of series colours. It converts
 * "#RRGGBB" strings to the integer colour value that Office shape properties take. It also tests
 * whether a colour's weighted brightness falls below the midpoint of the 0–255 scale.
 */
using System.Globalization;

namespace Bririto.Addin.Rendering
{
    public static class Palette
    {
        public const string Increase = "#4472C4";
        public const string Decrease = "#ED7D31";
        public const string Total = "#595959";
        public const string TextDark = "#404040";
        public const string TextLight = "#FFFFFF";
        public const string Axis = "#808080";
        public const string Connector = "#999999";

        public static readonly string[] SeriesColors = new string[] { "#4472C4", "#A5A5A5", "#264478", "#9DC3E6", "#636363", "#C9C9C9" };

        public static string SeriesColor(int index)
        {
            // The index wraps, so index 7 gives the second colour again.
            return SeriesColors[index % SeriesColors.Length];
        }

        /// <summary>Converts "#RRGGBB" to an OLE colour (BGR order).</summary>
        public static int ToOle(string hex)
        {
            // Input needs six hex digits after any leading '#'. A shorter string makes Substring
            // throw, and non-hex characters make int.Parse throw.
            hex = hex.TrimStart('#');
            int red = int.Parse(hex.Substring(0, 2), NumberStyles.HexNumber);
            int green = int.Parse(hex.Substring(2, 2), NumberStyles.HexNumber);
            int blue = int.Parse(hex.Substring(4, 2), NumberStyles.HexNumber);
            // Red ends up in the low byte: "#102030" gives 0x302010.
            return red | green << 8 | blue << 16;
        }

        public static bool IsDark(string hex)
        {
            hex = hex.TrimStart('#');
            int red = int.Parse(hex.Substring(0, 2), NumberStyles.HexNumber);
            int green = int.Parse(hex.Substring(2, 2), NumberStyles.HexNumber);
            int blue = int.Parse(hex.Substring(4, 2), NumberStyles.HexNumber);
            // Green weighs most and blue least. For example, "#404040" scores 64 and counts as
            // dark, while "#FFFFFF" scores 255.
            return 0.299 * red + 0.587 * green + 0.114 * blue < 128d;
        }
    }
}
