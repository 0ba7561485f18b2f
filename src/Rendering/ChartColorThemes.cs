/*
 * Holds a fixed catalog of named five-color palettes and turns a theme id plus a series index into
 * a color string. ChartColorTheme bundles an id, a display name and an ordered color list.
 * ChartColorThemes keeps a static list of themes, looks themes up by id without regard to case,
 * and cycles through a theme's colors by series index. When no theme matches, or the match has no
 * colors, the color comes from Palette.SeriesColor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bririto.Addin.Rendering
{
    /// <summary>
    /// All properties are get-only, so a theme cannot be changed through them after construction.
    /// </summary>
    public sealed class ChartColorTheme
    {
        public string Id { get; }
        public string Name { get; }
        public IReadOnlyList<string> Colors { get; }

        public ChartColorTheme(string id, string name, params string[] colors)
        {
            Id = id;
            Name = name;
            // The params array is kept as it is, so a caller that passes an existing array and
            // later edits it also changes this theme's colors.
            Colors = colors;
        }
    }

    public static class ChartColorThemes
    {
        /// <summary>
        /// Find returns the first case-insensitive id match, so an entry whose id repeats an
        /// earlier one could never be found. Each entry here has exactly five colors.
        /// </summary>
        private static readonly IReadOnlyList<ChartColorTheme> AllThemes = new List<ChartColorTheme>
        {
            new ChartColorTheme("bririto-blue", "Bririto Blue", "#4472C4", "#A5A5A5", "#264478", "#9DC3E6", "#636363"),
            new ChartColorTheme("navy-sky", "Navy & Sky", "#203864", "#5B9BD5", "#9DC3E6", "#DDEBF7", "#7F8FA6"),
            new ChartColorTheme("red-slate", "Red & Slate", "#C00000", "#7F7F7F", "#F4B183", "#A5A5A5", "#7030A0"),
            new ChartColorTheme("forest", "Forest", "#548235", "#70AD47", "#A9D18E", "#385723", "#C6E0B4"),
            new ChartColorTheme("teal", "Teal", "#008C95", "#5B9BD5", "#76B7B2", "#B4C7E7", "#2F5597"),
            new ChartColorTheme("pastel", "Soft Pastel", "#9DC3E6", "#F4B183", "#A9D18E", "#D5A6BD", "#FFE699"),
            new ChartColorTheme("warm", "Warm", "#ED7D31", "#C55A11", "#FFC000", "#F4B183", "#A5A5A5"),
            new ChartColorTheme("executive", "Executive", "#1F4E78", "#70AD47", "#A5A5A5", "#5B9BD5", "#264478"),
            new ChartColorTheme("mono", "Monochrome", "#1F1F1F", "#4D4D4D", "#7F7F7F", "#B3B3B3", "#D9D9D9"),
            new ChartColorTheme("high-contrast", "High Contrast", "#000000", "#0057B8", "#D62828", "#FFB000", "#007F4E"),
            new ChartColorTheme("okabe-ito", "Colorblind Safe", "#0072B2", "#E69F00", "#009E73", "#CC79A7", "#56B4E9"),
            new ChartColorTheme("earth", "Muted Earth", "#7F5539", "#B08968", "#A3B18A", "#6B705C", "#DDBEA9"),
            new ChartColorTheme("plum", "Corporate Purple", "#4B2E83", "#7A5FA6", "#9B8BC4", "#C3B6DF", "#5C6B8A"),
            new ChartColorTheme("blue-ramp", "Blue Ramp", "#0B3D6B", "#1B5E9E", "#3D86C6", "#7FB3DE", "#C3DCF0"),
            new ChartColorTheme("diverging", "Warm to Cool", "#D6604D", "#F4A582", "#BFBFBF", "#92C5DE", "#2166AC"),
            new ChartColorTheme("ocean", "Ocean", "#023E58", "#0E7C7B", "#17BEBB", "#7FD1C1", "#2E5266"),
            new ChartColorTheme("berry", "Berry", "#5B0E2D", "#9E2A5A", "#C75B7F", "#E1A6B8", "#7D5A75"),
            new ChartColorTheme("sunset", "Sunset", "#7A1F3D", "#C1443C", "#E97C3C", "#F2B441", "#F6D9A0"),
            new ChartColorTheme("slate-amber", "Slate & Amber", "#2F3E4E", "#55697E", "#A9B4C0", "#E0A526", "#C77E1B")
        };

        public static IReadOnlyList<ChartColorTheme> All => AllThemes;

        public static ChartColorTheme Find(string id)
        {
            // No theme id here is null, so a null or unknown id matches nothing and the result is
            // null.
            return AllThemes.FirstOrDefault(theme => string.Equals(theme.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Callers can pass any series count, because the index wraps around the theme's colors
        /// instead of going out of range.
        /// </summary>
        public static string Color(string id, int seriesIndex)
        {
            var theme = Find(id);
            if (theme == null || theme.Colors.Count == 0)
            {
                return Palette.SeriesColor(seriesIndex);
            }
            // For example, series 7 in a five-color theme gives 7 % 5 = 2, the third color, and
            // series -7 also gives 2 because of Math.Abs.
            var index = Math.Abs(seriesIndex) % theme.Colors.Count;
            return theme.Colors[index];
        }
    }
}
