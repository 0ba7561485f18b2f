using System.Linq;
using Bririto.Addin.Model;

namespace Bririto.Addin.Rendering
{
    /// <summary>
    /// Resolves the rendered flat color for a specific category/series, honoring
    /// any per-cell color override from <see cref="ChartModel.CellColors"/>.
    /// </summary>
    public static class ChartColorOverride
    {
        /// <summary>
        /// Returns the color string for the given category index and series index.
        /// A matching <see cref="CellColor"/> entry overrides the <paramref name="fallback"/>.
        /// </summary>
        public static string Resolve(ChartModel model, int category, int series, string fallback)
        {
            // The first matching entry wins, so later duplicates for the same cell never apply.
            if (model?.CellColors != null)
            {
                foreach (var cc in model.CellColors)
                {
                    if (cc == null) continue;
                    // An entry with an empty color is skipped, letting a later match or the
                    // fallback apply.
                    if (cc.Cat == category && cc.Series == series && !string.IsNullOrEmpty(cc.Color))
                        return cc.Color;
                }
            }
            return fallback;
        }
    }
}
