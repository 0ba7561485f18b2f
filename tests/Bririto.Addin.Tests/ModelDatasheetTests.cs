/*
 * Pins down the pure datasheet rules behind the chart editor: which cells must hold numbers, how
 * cell text becomes a number, how clipboard text becomes a padded block of cells and back, what a
 * paste does to the table's size, and where inserts and deletes land. Every case calls a static
 * helper and compares its result, so no spreadsheet or slide is involved. xUnit builds a new
 * instance of the class for each test case and disposes it afterwards, so the constructor and
 * Dispose bracket every single case with the culture swap.
 */
using System;
using System.Globalization;
using System.Linq;
using Bririto.Addin.Model;
using Xunit;

namespace Bririto.Addin.Tests
{
    // The datasheet reads numbers in the current culture first, so these run under the invariant one.
    public class ModelDatasheetTests : IDisposable
    {
        /// <summary>
        /// Captured at construction, before the swap below, so Dispose can put back whatever
        /// culture the test runner had.
        /// </summary>
        private readonly CultureInfo _culture = CultureInfo.CurrentCulture;

        public ModelDatasheetTests()
        {
            // Under the invariant culture "," groups digits and "." marks decimals, which the
            // "1,234.5" parse case below depends on.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        }

        public void Dispose()
        {
            // Runs after each case whether its assertions passed or not, so a failure cannot leak
            // the invariant culture into later tests.
            CultureInfo.CurrentCulture = _culture;
        }

        /// <summary>
        /// Row 0 and column 0 are header cells and are never numeric-only; Gantt expects no
        /// numeric-only cell at (1,1); for scatter, column 3 is expected to be exempt as the padded
        /// " group " column while column 2 stays numeric.
        /// </summary>
        [Theory]
        [InlineData(BriritoChartType.ClusteredColumn, 0, 1, false)]
        [InlineData(BriritoChartType.ClusteredColumn, 1, 1, true)]
        [InlineData(BriritoChartType.Gantt, 1, 1, false)]
        [InlineData(BriritoChartType.Scatter, 2, 3, false)]
        [InlineData(BriritoChartType.Scatter, 2, 2, true)]
        public void CellRules_IsNumericOnly_SkipsHeadersGanttAndScatterGroup(BriritoChartType type, int row, int column, bool numeric)
        {
            Assert.Equal(numeric, DatasheetCellRules.IsNumericOnly(type, new[] { "X", "Y", " group " }, row, column));
        }

        /// <summary>
        /// A bracketed figure with a spaced digit group passes, a trailing lower-case "e" fails,
        /// "12E" passes when the total marker is allowed, letters fail, and null counts as allowed,
        /// so an empty cell is acceptable.
        /// </summary>
        [Theory]
        [InlineData("(1 234)", false, true)]
        [InlineData("12e", false, false)]
        [InlineData("12E", true, true)]
        [InlineData("abc", true, false)]
        [InlineData(null, false, true)]
        public void CellRules_IsAllowedNumericText(string text, bool allowTotalMarker, bool allowed)
        {
            Assert.Equal(allowed, DatasheetCellRules.IsAllowedNumericText(text, allowTotalMarker));
        }

        /// <summary>
        /// Only the two waterfall types let a cell carry the total marker checked above; a stacked
        /// column does not.
        /// </summary>
        [Theory]
        [InlineData(BriritoChartType.WaterfallUp, true)]
        [InlineData(BriritoChartType.WaterfallDown, true)]
        [InlineData(BriritoChartType.StackedColumn, false)]
        public void CellRules_OnlyWaterfallsMarkTotals(BriritoChartType type, bool allowed)
        {
            Assert.Equal(allowed, DatasheetCellRules.AllowsTotalMarker(type));
        }

        /// <summary>
        /// Grouping commas, surrounding spaces and a percent sign on either side are ignored, and
        /// the value is kept at face value: " 45% " gives 45, not 0.45.
        /// </summary>
        [Theory]
        [InlineData("1,234.5", 1234.5)]
        [InlineData(" 45% ", 45.0)]
        [InlineData("%12", 12.0)]
        public void Number_Parse_ReadsNumbersAtFaceValue(string text, double value)
        {
            Assert.Equal(value, DatasheetNumber.Parse(text));
        }

        /// <summary>
        /// Null, a lone percent sign and letters all give null rather than zero, so a blank cell
        /// stays distinct from a typed 0.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("%")]
        [InlineData("abc")]
        public void Number_Parse_BlankOrUnreadable_IsNull(string text)
        {
            Assert.Null(DatasheetNumber.Parse(text));
        }

        [Fact]
        public void Clipboard_Parse_PadsShortRowsAndDropsTheTrailingBreak()
        {
            // Two lines ending in CRLF: the final break does not open a third row, and the widest
            // line, with 3 cells, sets the column count.
            var block = DatasheetClipboard.Parse("Name\tQ1\tQ2\r\nA\t5\r\n");

            Assert.Equal((2, 3, false), (block.Rows, block.Columns, block.WasTruncated));
            // Row 1 held only "A" and "5", so column 2 is padded with an empty string; a cell far
            // out of range, such as (9,9), also reads as empty instead of throwing.
            Assert.Equal(("5", "", ""), (block.Cell(1, 1), block.Cell(1, 2), block.Cell(9, 9)));
            // Nothing was cut, so there is no note to show.
            Assert.Null(block.TruncationNote());
        }

        /// <summary>
        /// Null and text made only of line breaks both count as nothing to paste.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("\r\n\r\n")]
        public void Clipboard_Parse_NothingToPaste_IsEmpty(string text)
        {
            Assert.True(DatasheetClipboard.Parse(text).IsEmpty);
        }

        [Fact]
        public void Clipboard_Parse_CapsRowsAndSaysSo()
        {
            // 501 one-cell lines, one more than the 500-row cap.
            var block = DatasheetClipboard.Parse(string.Join("\n", Enumerable.Repeat("1", 501)));

            // Rows is what was kept, SourceRows what arrived, and the difference sets the
            // truncation flag.
            Assert.Equal((500, 501, true), (block.Rows, block.SourceRows, block.WasTruncated));
            // The note begins with a space and names the cap on both axes and the kept and
            // received row counts.
            Assert.Equal(" The paste is capped at 500 rows and 500 columns, so only the first 500 of 501 rows were used.",
                block.TruncationNote());
        }

        [Fact]
        public void Clipboard_ToTabSeparated_WritesWhatParseReads()
        {
            // A null cell becomes an empty field and a null row an empty line; rows are joined by
            // CRLF with no trailing break.
            string text = DatasheetClipboard.ToTabSeparated(new[] { new[] { "a", null }, null, new[] { "c" } });

            Assert.Equal("a\t\r\n\r\nc", text);
            // The empty middle line survives the round trip, so the three written rows parse back
            // as three.
            Assert.Equal(3, DatasheetClipboard.Parse(text).Rows);
            // A null table writes an empty string.
            Assert.Equal("", DatasheetClipboard.ToTabSeparated(null));
        }

        /// <summary>
        /// Empty text pastes nothing; a one-cell block goes into the anchor cell wherever it is; a
        /// larger block anchored away from the corner pastes in place, and anchored at (0,0) it
        /// replaces the whole table.
        /// </summary>
        [Theory]
        [InlineData("", 0, 0, DatasheetPasteMode.Nothing)]
        [InlineData("7", 3, 2, DatasheetPasteMode.SingleCell)]
        [InlineData("1\t2", 1, 1, DatasheetPasteMode.Anchored)]
        [InlineData("1\t2", 0, 0, DatasheetPasteMode.ReplaceTable)]
        public void PasteRules_Mode_FromBlockAndAnchor(string text, int row, int column, DatasheetPasteMode mode)
        {
            Assert.Equal(mode, DatasheetPasteRules.Mode(DatasheetClipboard.Parse(text), row, column));
            // A null block gives Nothing for each anchor tried.
            Assert.Equal(DatasheetPasteMode.Nothing, DatasheetPasteRules.Mode(null, row, column));
        }

        [Fact]
        public void PasteResize_LargeShrink_NeedsConfirmation()
        {
            // Arguments read as chart type, current series and categories, then block rows and
            // columns: 3 rows give 2 series after the header row and 11 columns give 10
            // categories. Going from 4 series to 2 deletes 2, the expected retained fraction is
            // 0.5, and that is enough to ask before pasting.
            var resize = DatasheetPasteRules.Resize(BriritoChartType.ClusteredColumn, 4, 10, 3, 11);

            Assert.Equal((2, 10, 2, 0), (resize.TargetSeries, resize.TargetCategories, resize.SeriesToDelete, resize.CategoriesToAdd));
            Assert.Equal(0.5, resize.RetainedFraction);
            Assert.True(resize.NeedsConfirmation);
        }

        [Fact]
        public void PasteResize_Grow_AsksNothing()
        {
            // A 4 by 5 block over 2 series and 3 categories needs 3 series and 4 categories, so
            // one of each is added and nothing shrinks.
            var resize = DatasheetPasteRules.Resize(BriritoChartType.Line, 2, 3, 4, 5);

            Assert.Equal((1, 1, false, false), (resize.SeriesToAdd, resize.CategoriesToAdd, resize.Shrinks, resize.NeedsConfirmation));
            // Negative current sizes do not produce a fraction above 1 or below 0; nothing
            // existing is lost, so the fraction is 1.
            Assert.Equal(1, DatasheetPasteRules.Resize(BriritoChartType.Line, -2, -5, 4, 5).RetainedFraction);
        }

        [Theory]
        [InlineData(BriritoChartType.Pie, 8, 1, 7, 7, false)]
        [InlineData(BriritoChartType.Gantt, 8, 3, 7, 2, true)]
        [InlineData(BriritoChartType.Bubble, 2, 3, 3, 2, true)]
        public void PasteResize_ClampsToWhatTheTypeKeeps(BriritoChartType type, int blockColumns, int targetSeries,
            int requestedCategories, int targetCategories, bool fixedCategories)
        {
            // One fewer than the block's columns is requested as categories; the type then clamps:
            // a pie keeps a single series, Gantt and bubble cap or fix the category count at 2.
            var resize = DatasheetPasteRules.Resize(type, 1, 2, 4, blockColumns);

            Assert.Equal((3, targetSeries, requestedCategories, targetCategories, fixedCategories),
                (resize.RequestedSeries, resize.TargetSeries, resize.RequestedCategories, resize.TargetCategories, resize.CategoriesAreFixed));
        }

        /// <summary>
        /// Row 0 and column 0 are header cells: a series header row such as 2 inserts at that row,
        /// while a data cell, the corner or a row past the end appends at row 5.
        /// </summary>
        [Theory]
        [InlineData(2, 0, 5, 2)]
        [InlineData(2, 1, 5, 5)]
        [InlineData(0, 0, 5, 5)]
        [InlineData(7, 0, 5, 5)]
        public void InsertionTarget_SeriesRow_BelowASelectedSeriesOrAtTheEnd(int row, int column, int rows, int target)
        {
            Assert.Equal(target, DatasheetInsertionTarget.SeriesRow(row, column, rows));
        }

        /// <summary>
        /// For clustered columns a category header at column 2 inserts there and any other cell
        /// appends at 5; with a boundary total present, the waterfall append lands at 4, before the
        /// closing total column, and a waterfall insert at column 1 moves to 2 so it stays after
        /// the opening total.
        /// </summary>
        [Theory]
        [InlineData(BriritoChartType.ClusteredColumn, 0, 2, true, 2)]
        [InlineData(BriritoChartType.ClusteredColumn, 1, 2, true, 5)]
        [InlineData(BriritoChartType.WaterfallUp, 0, 0, true, 4)]
        [InlineData(BriritoChartType.WaterfallUp, 0, 0, false, 5)]
        [InlineData(BriritoChartType.WaterfallDown, 0, 1, true, 2)]
        public void InsertionTarget_CategoryColumn_KeepsWaterfallBoundaryTotals(BriritoChartType type, int row, int column,
            bool boundaryTotal, int target)
        {
            Assert.Equal(target, DatasheetInsertionTarget.CategoryColumn(type, row, column, 5, boundaryTotal));
        }

        /// <summary>
        /// A header cell in row 0 at column 3 deletes category 2 and one in column 0 at row 4
        /// deletes series 3, each one lower because of the header; the corner deletes nothing and
        /// reports index -1.
        /// </summary>
        [Theory]
        [InlineData(0, 3, DatasheetDeleteKind.Category, 2)]
        [InlineData(4, 0, DatasheetDeleteKind.Series, 3)]
        [InlineData(0, 0, DatasheetDeleteKind.None, -1)]
        public void DeleteTarget_HeaderCellsNameWhatGoes(int row, int column, DatasheetDeleteKind kind, int index)
        {
            var target = DatasheetDeleteTarget.Resolve(row, column);
            Assert.Equal((kind, index), (target.Kind, target.Index));
        }
    }
}
