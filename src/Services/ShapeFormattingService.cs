/*
 * Applies fill, border or text colour from a hex value to the current PowerPoint selection. Fill
 * and border work on the selected shapes and descend into groups, while text colour resolves
 * whether the target is a text run, child shapes inside a group, or whole shapes, and refuses any
 * selection containing a Bririto chart. Each command counts what it changed, opens one undo entry
 * before making changes, and reports when nothing supported the operation.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Bririto.Addin.Model;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
using ShapeRange = Microsoft.Office.Interop.PowerPoint.ShapeRange;

namespace Bririto.Addin.Services
{
    internal sealed class ShapeFormattingService
    {
        private readonly Application _app;

        public ShapeFormattingService(Application app) { _app = app; }

        /// <summary>
        /// Text colour takes a separate route because its target may be a text run or child shapes
        /// rather than the selected shapes.
        /// </summary>
        public void Apply(ShapeFormattingOperation operation, string hex = null)
        {
            if (operation == ShapeFormattingOperation.Text)
            {
                ApplyTextColour(hex);
                return;
            }

            ShapeSelectionContext selection;
            string error;
            if (!ShapeSelectionContext.TryCreate(_app, out selection, out error, 1, null)) { Show(error); return; }

            try
            {
                // A null or empty hex yields 0, which Office reads as black; parsing runs before
                // the undo entry, so an invalid hex fails without creating one.
                int rgb = string.IsNullOrEmpty(hex) ? 0 : FormattingPaletteRules.ToOfficeRgb(hex);
                _app.StartNewUndoEntry();
                int changed = 0;
                foreach (Shape shape in selection.Shapes)
                    changed += ApplyRecursive(shape, operation, rgb);
                if (changed == 0)
                    Show("The selected shapes do not support that formatting.");
            }
            catch (Exception exception)
            {
                Log.Error("ShapeFormattingService." + operation, exception);
                Show("Bririto could not format the selected shapes.");
            }
        }

        /// <summary>
        /// Returns how many leaf shapes accepted the change, summing over group members, so a group
        /// of two rectangles counts 2. A shape whose Type cannot be read is treated as a single
        /// shape.
        /// </summary>
        private static int ApplyRecursive(Shape shape, ShapeFormattingOperation operation, int rgb)
        {
            try
            {
                if (shape.Type == MsoShapeType.msoGroup)
                {
                    int total = 0;
                    foreach (Shape child in shape.GroupItems)
                        total += ApplyRecursive(child, operation, rgb);
                    return total;
                }
            }
            catch { }

            switch (operation)
            {
                case ShapeFormattingOperation.Fill:
                    try
                    {
                        // The fill is made visible first so the colour also shows on shapes that
                        // had no fill.
                        shape.Fill.Visible = MsoTriState.msoTrue;
                        shape.Fill.ForeColor.RGB = rgb;
                        return 1;
                    }
                    catch { return 0; }
                case ShapeFormattingOperation.NoFill:
                    try { shape.Fill.Visible = MsoTriState.msoFalse; return 1; } catch { return 0; }
                case ShapeFormattingOperation.Border:
                    try
                    {
                        // Likewise the outline is made visible before its colour is set.
                        shape.Line.Visible = MsoTriState.msoTrue;
                        shape.Line.ForeColor.RGB = rgb;
                        return 1;
                    }
                    catch { return 0; }
                case ShapeFormattingOperation.NoBorder:
                    try { shape.Line.Visible = MsoTriState.msoFalse; return 1; } catch { return 0; }
                default:
                    return 0;
            }
        }

        /// <summary>
        /// The target comes from TextFormattingTargetRules.Resolve: TextRun colours the highlighted
        /// characters of the one selected shape, ChildShapes uses the shapes picked inside a group,
        /// and anything else uses the whole selected shapes.
        /// </summary>
        private void ApplyTextColour(string hex)
        {
            Selection selection;
            string error;
            if (!ShapeSelectionContext.TryGetSelection(_app, out selection, out error)) { Show(error); return; }

            try
            {
                int rgb = string.IsNullOrEmpty(hex) ? 0 : FormattingPaletteRules.ToOfficeRgb(hex);
                TextFormattingTarget target = TextFormattingTargetRules.Resolve(ReadFacts(selection));
                if (target == TextFormattingTarget.Unsupported)
                {
                    Show("Please select one or more ordinary PowerPoint shapes.");
                    return;
                }

                var shapes = new List<Shape>();
                int changed;
                if (target == TextFormattingTarget.TextRun)
                {
                    Shape selectedText = ChartManager.SelectedShape(selection);
                    if (selectedText != null)
                        shapes.Add(selectedText);
                }
                else
                {
                    Collect(
                        target == TextFormattingTarget.ChildShapes
                            ? selection.ChildShapeRange
                            : selection.ShapeRange,
                        shapes);
                }

                // Any Bririto chart in the selection cancels the whole command before anything is
                // changed.
                foreach (Shape shape in shapes)
                {
                    if (ShapeSelectionContext.IsBriritoChartOrChild(shape))
                    {
                        Show("This command is not available for Bririto charts. Use the chart-specific controls instead.");
                        return;
                    }
                }

                // The undo entry starts only after the chart check, so a cancelled command leaves
                // no entry.
                _app.StartNewUndoEntry();
                changed = 0;
                if (target == TextFormattingTarget.TextRun)
                    changed = ApplyTextRun(
                        shapes.Count == 1 ? shapes[0] : null,
                        selection.TextRange,
                        rgb)
                        ? 1
                        : 0;
                else
                    foreach (Shape shape in shapes)
                        changed += ApplyTextRecursive(shape, rgb);
                if (changed == 0)
                    Show("The selected shapes do not support that formatting.");
            }
            catch (Exception exception)
            {
                Log.Error("ShapeFormattingService." + ShapeFormattingOperation.Text, exception);
                Show("Bririto could not format the selected shapes.");
            }
        }

        /// <summary>
        /// Each selection property is read in its own try so one failing COM read leaves its count
        /// at 0 instead of aborting; text length is read only for text selections.
        /// </summary>
        private static TextSelectionFacts ReadFacts(Selection selection)
        {
            bool isTextSelection = false;
            try
            {
                isTextSelection = selection.Type == PpSelectionType.ppSelectionText;
            }
            catch { }

            int textLength = 0;
            if (isTextSelection)
            {
                try { textLength = selection.TextRange.Length; }
                catch { }
            }

            int childCount = 0;
            try
            {
                if (selection.HasChildShapeRange)
                    childCount = selection.ChildShapeRange.Count;
            }
            catch { }

            int shapeCount = 0;
            try { shapeCount = selection.ShapeRange.Count; }
            catch { }

            return new TextSelectionFacts(textLength, childCount, shapeCount);
        }

        /// <summary>
        /// A null range adds nothing; COM ranges are indexed from 1.
        /// </summary>
        private static void Collect(ShapeRange range, List<Shape> into)
        {
            int count = range != null ? range.Count : 0;
            for (int index = 1; index <= count; index++)
                into.Add(range[index]);
        }

        /// <summary>
        /// Groups sum their members and tables count each cell whose text was coloured, so a 2 by 3
        /// table with text in every cell counts 6; a failing cell is skipped. Any other shape
        /// counts 1 when ApplyText succeeds.
        /// </summary>
        private static int ApplyTextRecursive(Shape shape, int rgb)
        {
            try
            {
                if (shape.Type == MsoShapeType.msoGroup)
                {
                    int total = 0;
                    foreach (Shape child in shape.GroupItems)
                        total += ApplyTextRecursive(child, rgb);
                    return total;
                }
            }
            catch { }

            try
            {
                if (shape.HasTable == MsoTriState.msoTrue)
                {
                    Table table = shape.Table;
                    int total = 0;
                    for (int row = 1; row <= table.Rows.Count; row++)
                        for (int column = 1; column <= table.Columns.Count; column++)
                        {
                            try { total += ApplyText(table.Cell(row, column).Shape, rgb) ? 1 : 0; }
                            catch { }
                        }
                    return total;
                }
            }
            catch { }

            return ApplyText(shape, rgb) ? 1 : 0;
        }

        /// <summary>
        /// Colours through both the legacy TextFrame and TextFrame2, reporting success if either
        /// worked; the TextFrame2 fill is made visible before its colour is set.
        /// </summary>
        private static bool ApplyText(Shape shape, int rgb)
        {
            bool changed = false;
            try
            {
                if (shape.HasTextFrame == MsoTriState.msoTrue
                    && shape.TextFrame.HasText == MsoTriState.msoTrue)
                {
                    shape.TextFrame.TextRange.Font.Color.RGB = rgb;
                    changed = true;
                }
            }
            catch { }

            try
            {
                if (shape.TextFrame2.HasText == MsoTriState.msoTrue)
                {
                    shape.TextFrame2.TextRange.Font.Fill.Visible = MsoTriState.msoTrue;
                    shape.TextFrame2.TextRange.Font.Fill.ForeColor.RGB = rgb;
                    changed = true;
                }
            }
            catch { }

            return changed;
        }

        /// <summary>
        /// An unreadable range or one of zero length, such as a bare cursor, returns false.
        /// </summary>
        private static bool ApplyTextRun(Shape owner, TextRange range, int rgb)
        {
            int start;
            int length;
            try
            {
                start = range.Start;
                length = range.Length;
            }
            catch
            {
                return false;
            }

            if (length <= 0)
                return false;

            bool changed = false;
            try
            {
                range.Font.Color.RGB = rgb;
                changed = true;
            }
            catch { }

            try
            {
                // The TextFrame2 pass runs only when both text models report the same length, so
                // the same start and length address the same characters in each; for example,
                // start 5 and length 3 colour the same three characters in both.
                if (owner != null
                    && owner.TextFrame2.TextRange.Length == owner.TextFrame.TextRange.Length)
                {
                    TextRange2 range2 = owner.TextFrame2.TextRange[start, length];
                    range2.Font.Fill.Visible = MsoTriState.msoTrue;
                    range2.Font.Fill.ForeColor.RGB = rgb;
                    changed = true;
                }
            }
            catch { }

            return changed;
        }

        /// <summary>
        /// Blocks until the user presses OK.
        /// </summary>
        private static void Show(string message)
        {
            System.Windows.MessageBox.Show(message, "Bririto", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
        }
    }
}
