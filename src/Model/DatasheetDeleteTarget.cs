using System;

namespace Bririto.Addin.Model
{
    // What a datasheet selection means to delete: a category (a header cell in the first
    // row), a series (a name cell in the first column), or nothing.
    public readonly struct DatasheetDeleteTarget
    {
        public DatasheetDeleteKind Kind { get; }

        // The data index - series or category - of the selected header; -1 when no cell
        // names one.
        public int Index { get; }

        private DatasheetDeleteTarget(DatasheetDeleteKind kind, int index)
        {
            Kind = kind;
            Index = index;
        }

        public static DatasheetDeleteTarget Resolve(int row, int column)
        {
            if (row == 0 && column > 0)
            {
                // A header cell in column c names category c-1; the top-left corner names nothing.
                return new DatasheetDeleteTarget(DatasheetDeleteKind.Category, column - 1);
            }

            if (column == 0 && row > 0)
            {
                return new DatasheetDeleteTarget(DatasheetDeleteKind.Series, row - 1);
            }

            return new DatasheetDeleteTarget(DatasheetDeleteKind.None, -1);
        }
    }
}
