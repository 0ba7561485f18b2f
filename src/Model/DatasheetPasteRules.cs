using System;

namespace Bririto.Addin.Model
{
    public static class DatasheetPasteRules
    {
        // Below this fraction of the table surviving, a paste asks before it shrinks.
        public const double ConfirmBelowRetainedFraction = 0.75;

        public static DatasheetPasteMode Mode(ClipboardBlock block, int anchorRow, int anchorColumn)
        {
            if (block == null || block.IsEmpty)
            {
                return DatasheetPasteMode.Nothing;
            }
            if (block.IsSingleCell)
            {
                return DatasheetPasteMode.SingleCell;
            }
            // Anchored at the top-left corner, a block larger than one cell replaces the whole
            // table.
            if (anchorRow != 0 || anchorColumn != 0)
            {
                return DatasheetPasteMode.Anchored;
            }
            return DatasheetPasteMode.ReplaceTable;
        }

        // How the block resizes the table. The block's first row and column hold the
        // category and series names, so the rest is its data: at least one series, and at
        // least the chart type's minimum categories. Circular charts keep one series, and
        // a chart whose categories cannot be reordered keeps its category count.
        public static DatasheetPasteResize Resize(
            BriritoChartType type,
            int currentSeries,
            int currentCategories,
            int blockRows,
            int blockColumns)
        {
            // Negative counts are read as an empty table.
            currentSeries = Math.Max(currentSeries, 0);
            currentCategories = Math.Max(currentCategories, 0);

            // Example: a 5 by 8 block asks for 4 series and 7 categories, raised to the type's
            // minimum.
            int requestedSeries = Math.Max(blockRows - 1, 1);
            int requestedCategories = Math.Max(blockColumns - 1, ChartDataMutation.MinimumCategories(type));

            int targetSeries = ChartFeatureRules.IsCircular(type) ? 1 : requestedSeries;
            bool fixedCategories = !ChartDataMutation.HasReorderableCategories(type);
            // With fixed categories the current count is kept, at least 1, so CategoriesClamped
            // can be set even when the paste matches.
            int targetCategories = fixedCategories ? Math.Max(currentCategories, 1) : requestedCategories;

            return new DatasheetPasteResize(
                currentSeries,
                currentCategories,
                requestedSeries,
                requestedCategories,
                targetSeries,
                targetCategories,
                fixedCategories);
        }
    }
}
