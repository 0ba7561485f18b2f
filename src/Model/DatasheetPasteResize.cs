using System;

namespace Bririto.Addin.Model
{
    // How a pasted block resizes the table - pure arithmetic, no confirmation. The
    // control reads this and asks before applying a shrink when NeedsConfirmation is set.
    public sealed class DatasheetPasteResize
    {
        internal DatasheetPasteResize(
            int currentSeries,
            int currentCategories,
            int requestedSeries,
            int requestedCategories,
            int targetSeries,
            int targetCategories,
            bool categoriesAreFixed)
        {
            CurrentSeries = currentSeries;
            CurrentCategories = currentCategories;
            RequestedSeries = requestedSeries;
            RequestedCategories = requestedCategories;
            TargetSeries = targetSeries;
            TargetCategories = targetCategories;
            CategoriesAreFixed = categoriesAreFixed;
        }

        public int CurrentSeries { get; private set; }
        public int CurrentCategories { get; private set; }
        public int RequestedSeries { get; private set; }
        public int RequestedCategories { get; private set; }
        public int TargetSeries { get; private set; }
        public int TargetCategories { get; private set; }

        // Set when the chart's categories cannot be reordered, so a paste resizes only
        // the series.
        public bool CategoriesAreFixed { get; private set; }

        public bool SeriesClamped { get { return TargetSeries != RequestedSeries; } }
        public bool CategoriesClamped { get { return TargetCategories != RequestedCategories; } }

        public int SeriesToDelete { get { return Math.Max(CurrentSeries - TargetSeries, 0); } }
        public int SeriesToAdd { get { return Math.Max(TargetSeries - CurrentSeries, 0); } }
        public int CategoriesToDelete { get { return Math.Max(CurrentCategories - TargetCategories, 0); } }
        public int CategoriesToAdd { get { return Math.Max(TargetCategories - CurrentCategories, 0); } }

        public bool Shrinks { get { return SeriesToDelete > 0 || CategoriesToDelete > 0; } }

        // The share of the current cells that survives the resize, counted over both axes
        // together; 1 for an empty table.
        public double RetainedFraction
        {
            get
            {
                // Done in double so large counts cannot overflow an int product.
                double before = (double)CurrentSeries * CurrentCategories;
                if (before <= 0)
                {
                    return 1;
                }
                // Example: 4 series by 10 categories cut to 2 by 10 keeps 20 of 40 cells, 0.5.
                double after = (double)Math.Min(CurrentSeries, TargetSeries) *
                               Math.Min(CurrentCategories, TargetCategories);
                return after / before;
            }
        }

        // Whether applying this paste discards enough of the table to ask first. A grow,
        // or a shrink that keeps most of the table, reads false.
        public bool NeedsConfirmation
        {
            // Example: keeping 0.5 is below 0.75 and asks first, while 8 of 10 categories keeps
            // 0.8 and does not.
            get { return Shrinks && RetainedFraction < DatasheetPasteRules.ConfirmBelowRetainedFraction; }
        }
    }
}
