/*
 * Converts hex colour text to an integer with red in the lowest byte and holds the fixed palette
 * as hex strings. A blank value, or one that is not exactly six hex digits after trimming and
 * dropping leading '#', throws FormatException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Bririto.Addin.Model
{
    public static class FormattingPaletteRules
    {
        public static int ToOfficeRgb(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
            {
                throw new FormatException("A colour is required.");
            }
            string value = hex.Trim().TrimStart('#');
            int rgb;
            if (value.Length != 6 ||
                !int.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb))
            {
                throw new FormatException("Use a six-digit hexadecimal colour.");
            }

            int red = (rgb >> 16) & 0xff;
            int green = (rgb >> 8) & 0xff;
            int blue = rgb & 0xff;
            // The bytes are swapped into blue-green-red order, so "#FF8000" parses to 0xFF8000 and
            // returns 0x0080FF.
            return red | (green << 8) | (blue << 16);
        }

        /// <summary>
        /// The entries are hex strings in the form ToOfficeRgb accepts.
        /// </summary>
        public static IReadOnlyList<string> Colors { get; } = new[]
        {
            "#000000", "#4D4D4D", "#646464", "#808080", "#A0A0A0", "#BFBFBF", "#D9D9D9", "#FFFFFF",
            "#A97805", "#F7B20E", "#FCE1A1", "#FDEBC0", "#FFF5E0",
            "#163121", "#204A31", "#0B6B3A", "#2E8B57", "#00A651", "#65BB89", "#98D2B0", "#B7E4C7", "#CCE8D8",
            "#002B5C", "#004158", "#0057B8", "#007FAC", "#2F75B5", "#00B0F0", "#97E4FF", "#BDD7EE", "#C9F1FF",
            "#7F0000", "#63231A", "#953527", "#C00000", "#E74C3C", "#DF8F84", "#EAB4AD", "#FFB3AD", "#F4DAD6"
        };
    }
}
