using System;

namespace Bririto.Addin.Model
{
    public static class DatasheetInsertionTarget
    {
        // Row/Series Insert adds below a selected series row while keeping categories aligned.
        public static int SeriesRow(int selectedRow, int selectedColumn, int currentRowCount)
        {
            // Outside a series name cell, or past the last row, the new series goes at the end.
            return selectedColumn == 0 && selectedRow > 0 && selectedRow < currentRowCount
                ? selectedRow
                : currentRowCount;
        }

        // A waterfall's mandatory boundary total keeps its place: on WaterfallUp the insert
        // stays before the last category, on WaterfallDown it stays after the first.
        public static int CategoryColumn(
            BriritoChartType type,
            int selectedRow,
            int selectedColumn,
            int currentColumnCount,
            bool hasMandatoryBoundaryTotal)
        {
            int target = selectedRow == 0 && selectedColumn > 0 && selectedColumn < currentColumnCount
                ? selectedColumn
                : currentColumnCount;

            if (hasMandatoryBoundaryTotal && type == BriritoChartType.WaterfallUp)
            {
                // Keeps the target at or before the last column, and never below 1.
                target = Math.Min(target, Math.Max(1, currentColumnCount - 1));
            }
            else if (hasMandatoryBoundaryTotal && type == BriritoChartType.WaterfallDown)
            {
                // Column 1 holds the opening total on WaterfallDown, so inserts go at column 2 or
                // later.
                target = Math.Max(2, target);
            }
            return target;
        }
    }
}
