using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Bririto.Addin.Model
{
    // Paste arrives as plain text - Copy in Excel puts tab/CR-LF text on the clipboard.
    // This splits it into a rectangular block, sized to what the datasheet can hold; the
    // control decides what the block does to the chart.
    public sealed class ClipboardBlock
    {
        /// <summary>
        /// Always Rows by Columns; short source lines are padded with empty strings.
        /// </summary>
        private readonly string[][] _cells;

        // sourceRows and sourceColumns are the size the text had before the cap - see
        // TruncationNote.
        internal ClipboardBlock(string[][] cells, int rows, int columns, int sourceRows, int sourceColumns)
        {
            _cells = cells;
            Rows = rows;
            Columns = columns;
            SourceRows = sourceRows;
            SourceColumns = sourceColumns;
        }

        public int Rows { get; private set; }
        public int Columns { get; private set; }
        public int SourceRows { get; private set; }
        public int SourceColumns { get; private set; }
        public bool IsEmpty { get { return Rows == 0 || Columns == 0; } }
        public bool IsSingleCell { get { return Rows == 1 && Columns == 1; } }
        public bool WasTruncated { get { return SourceRows > Rows || SourceColumns > Columns; } }

        public string Cell(int row, int column)
        {
            // Out-of-range reads return empty rather than throwing, matching the padding.
            if (row < 0 || row >= Rows || column < 0 || column >= Columns)
            {
                return string.Empty;
            }
            return _cells[row][column];
        }

        // null when nothing was cut, otherwise a sentence to append to the paste notice.
        public string TruncationNote()
        {
            if (!WasTruncated)
            {
                return null;
            }

            var parts = new List<string>();
            if (SourceRows > Rows)
            {
                parts.Add(Count(Rows) + " of " + Count(SourceRows) + " rows");
            }
            if (SourceColumns > Columns)
            {
                parts.Add(Count(Columns) + " of " + Count(SourceColumns) + " columns");
            }
            // Example: a 600 by 10 paste gives "...only the first 500 of 600 rows were used."
            return " The paste is capped at " + Count(DatasheetClipboard.MaxRows) + " rows and " +
                   Count(DatasheetClipboard.MaxColumns) + " columns, so only the first " +
                   string.Join(" and the first ", parts.ToArray()) + " were used.";
        }

        private static string Count(int value)
        {
            return value.ToString(CultureInfo.CurrentCulture);
        }

        public static readonly ClipboardBlock Empty = new ClipboardBlock(new string[0][], 0, 0, 0, 0);
    }

    public static class DatasheetClipboard
    {
        // The datasheet's hard ceiling. A paste larger than this is truncated rather
        // than growing the sheet without bound.
        public const int MaxRows = 500;
        public const int MaxColumns = 500;

        // Excel and most grid controls terminate lines with CR, LF or CRLF. A trailing
        // terminator is not an empty row: Copy in Excel always adds one.
        public static ClipboardBlock Parse(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return ClipboardBlock.Empty;
            }

            // CRLF is folded first so it does not turn into two breaks. TrimEnd drops every
            // trailing blank line, not just one.
            string normalized = text.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n');
            if (normalized.Length == 0)
            {
                return ClipboardBlock.Empty;
            }

            string[] lines = normalized.Split('\n');
            var raw = new string[lines.Length][];
            // The block is as wide as its longest line.
            int widest = 0;
            for (int row = 0; row < lines.Length; row++)
            {
                raw[row] = lines[row].Split('\t');
                if (raw[row].Length > widest)
                {
                    widest = raw[row].Length;
                }
            }

            int rows = Math.Min(lines.Length, MaxRows);
            int columns = Math.Min(widest, MaxColumns);
            var cells = new string[rows][];
            for (int r = 0; r < rows; r++)
            {
                cells[r] = new string[columns];
                for (int c = 0; c < columns; c++)
                {
                    // Rows past MaxRows are never copied; SourceRows keeps their count for the
                    // note.
                    cells[r][c] = c < raw[r].Length ? raw[r][c] : string.Empty;
                }
            }

            return new ClipboardBlock(cells, rows, columns, lines.Length, widest);
        }

        // Tab-delimited with CR LF between rows - the form Excel reads back, and the
        // inverse of what Parse accepts, so copy/paste works in both directions between
        // the datasheet and a spreadsheet.
        public static string ToTabSeparated(IEnumerable<IEnumerable<string>> rows)
        {
            if (rows == null)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            bool firstRow = true;
            foreach (IEnumerable<string> row in rows)
            {
                if (!firstRow)
                {
                    // No terminator follows the last row; Parse would drop one anyway.
                    builder.Append("\r\n");
                }
                firstRow = false;

                // A null row is written as an empty line.
                if (row != null)
                {
                    bool firstCell = true;
                    foreach (string cell in row)
                    {
                        if (!firstCell)
                        {
                            builder.Append('\t');
                        }
                        firstCell = false;
                        builder.Append(cell ?? string.Empty);
                    }
                }
            }
            return builder.ToString();
        }
    }
}
