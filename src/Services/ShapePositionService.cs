/*
 * Moves, resizes and duplicates the shapes selected in the active PowerPoint window.
 * ShapeSelectionContext validates the selection type, the shape count and the absence of Bririto
 * chart parts, then snapshots each shape, its rectangle and the slide size. The services ask
 * ShapeGeometry for target rectangles, open a new undo entry and pass both lists to ShapeMutation,
 * which applies them in order and tries to restore earlier shapes if one fails. Problems are
 * reported in information message boxes, and InvalidOperationException messages are shown as they
 * stand. TextFormattingTargetRules is a pure decision over counts describing a text selection.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Office = Microsoft.Office.Core;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace Bririto.Addin.Services
{
    internal sealed class ShapePositionService
    {
        private readonly PowerPoint.Application _app;

        public ShapePositionService(PowerPoint.Application app) { _app = app; }

        public void Execute(Bririto.Addin.Model.ShapePositionOperation operation)
        {
            // Distribute operations need at least 3 shapes, Swap needs exactly 2, and every other
            // operation needs at least 1.
            int minimum = operation == Bririto.Addin.Model.ShapePositionOperation.DistributeHorizontal || operation == Bririto.Addin.Model.ShapePositionOperation.DistributeVertical ? 3 : 1;
            int? exact = operation == Bririto.Addin.Model.ShapePositionOperation.Swap ? 2 : (int?)null;
            ShapeSelectionContext context;
            string error;
            if (!ShapeSelectionContext.TryCreate(_app, out context, out error, minimum, exact)) { Show(error); return; }
            try
            {
                var targets = Bririto.Addin.Model.ShapeGeometry.PositionTargets(context.Rectangles, operation, context.SlideWidth, context.SlideHeight);
                // Targets are computed before the undo entry starts, so an exception from
                // ShapeGeometry changes nothing on the slide. Passing false means only Left and
                // Top are written, and sizes stay as they are.
                _app.StartNewUndoEntry();
                ShapeMutation.ApplyRectangles(context.Shapes, targets, false);
            }
            catch (Exception ex) { Log.Error("ShapePositionService." + operation, ex); Show(ex is InvalidOperationException ? ex.Message : "Bririto could not reposition the selected shapes."); }
        }

        public void Duplicate()
        {
            ShapeSelectionContext context;
            string error;
            if (!ShapeSelectionContext.TryCreate(_app, out context, out error)) { Show(error); return; }
            try
            {
                _app.StartNewUndoEntry();
                bool first = true;
                // The loop walks the captured list rather than the live selection, so selecting
                // copies does not disturb it. Duplicate returns a range whose single copy is item
                // 1. Each copy is placed 10 points right of and below its source. The first copy
                // replaces the selection and later ones are added to it, so the copies end up
                // selected instead of the originals.
                foreach (PowerPoint.Shape source in context.Shapes)
                {
                    PowerPoint.Shape copy = (PowerPoint.Shape)source.Duplicate()[1];
                    copy.Left = source.Left + 10f;
                    copy.Top = source.Top + 10f;
                    copy.Select(first ? Office.MsoTriState.msoTrue : Office.MsoTriState.msoFalse);
                    first = false;
                }
            }
            catch (Exception ex) { Log.Error("ShapePositionService.Duplicate", ex); Show("Bririto could not duplicate the selected shapes."); }
        }

        private static void Show(string message) { MessageBox.Show(message, "Bririto", MessageBoxButton.OK, MessageBoxImage.Information); }
    }

    /// <summary>
    /// Holds a validated selection: Shapes and Rectangles are parallel lists in selection order,
    /// and the slide size is read once from PageSetup.
    /// </summary>
    internal sealed class ShapeSelectionContext
    {
        public List<PowerPoint.Shape> Shapes { get; } = new List<PowerPoint.Shape>();
        public List<Bririto.Addin.Model.ShapeRect> Rectangles { get; } = new List<Bririto.Addin.Model.ShapeRect>();
        public double SlideWidth { get; private set; }
        public double SlideHeight { get; private set; }

        /// <summary>
        /// Only confirms that an active presentation and window exist and that the window has a
        /// selection. Any COM error is logged and returned as a user message rather than thrown.
        /// </summary>
        internal static bool TryGetSelection(PowerPoint.Application app, out PowerPoint.Selection selection, out string error)
        {
            selection = null;
            error = null;
            try
            {
                if (app == null || app.Presentations.Count == 0 || app.ActivePresentation == null || app.ActiveWindow == null) { error = "No active PowerPoint presentation is available."; return false; }
                selection = app.ActiveWindow.Selection;
                if (selection == null) { error = "Please select one or more ordinary PowerPoint shapes."; return false; }
                return true;
            }
            catch (Exception ex) { Log.Error("ShapeSelectionContext", ex); error = "Bririto could not read the current shape selection."; return false; }
        }

        public static bool TryCreate(PowerPoint.Application app, out ShapeSelectionContext context, out string error, int minimumCount = 1, int? exactCount = null)
        {
            context = null;
            PowerPoint.Selection selection;
            if (!TryGetSelection(app, out selection, out error)) return false;
            try
            {
                // Text and slide selections are rejected because only a shape selection is
                // processed further.
                if (selection.Type != PowerPoint.PpSelectionType.ppSelectionShapes) { error = "Please select one or more ordinary PowerPoint shapes."; return false; }
                PowerPoint.ShapeRange range = selection.ShapeRange;
                int count = range != null ? range.Count : 0;
                // The exact count is checked before the minimum, so Swap with 3 shapes reports
                // "exactly 2". With a minimum of 3 and only 2 shapes selected, the message is
                // "Please select at least 3 shapes."
                if (exactCount.HasValue && count != exactCount.Value) { error = "Please select exactly " + exactCount.Value + " shapes."; return false; }
                if (count < minimumCount) { error = minimumCount == 1 ? "Please select at least one shape." : "Please select at least " + minimumCount + " shapes."; return false; }
                var result = new ShapeSelectionContext { SlideWidth = app.ActivePresentation.PageSetup.SlideWidth, SlideHeight = app.ActivePresentation.PageSetup.SlideHeight };
                // ShapeRange indexing is 1-based. One chart shape, or a shape inside a chart
                // group, fails the whole selection, and no partial context is returned.
                for (int i = 1; i <= count; i++)
                {
                    PowerPoint.Shape shape = range[i];
                    if (IsBriritoChartOrChild(shape)) { error = "This command is not available for Bririto charts. Use the chart-specific controls instead."; return false; }
                    result.Shapes.Add(shape);
                    result.Rectangles.Add(new Bririto.Addin.Model.ShapeRect(shape.Left, shape.Top, shape.Width, shape.Height));
                }
                context = result;
                return true;
            }
            catch (Exception ex) { Log.Error("ShapeSelectionContext", ex); error = "Bririto could not read the current shape selection."; return false; }
        }

        /// <summary>
        /// Walks up the ParentGroup chain. A shape counts as a chart part when it or any enclosing
        /// group carries either ChartManager tag, and a failing ParentGroup read ends the walk.
        /// </summary>
        internal static bool IsBriritoChartOrChild(PowerPoint.Shape shape)
        {
            PowerPoint.Shape current = shape;
            while (current != null)
            {
                if (!string.IsNullOrEmpty(ChartManager.GetTag(current)) || !string.IsNullOrEmpty(ChartManager.GetFeatTag(current))) return true;
                try { current = current.ParentGroup; } catch { current = null; }
            }
            return false;
        }
    }

    public readonly struct TextSelectionFacts
    {
        public TextSelectionFacts(int selectedCharacters, int childShapeCount, int shapeCount)
        {
            SelectedCharacters = selectedCharacters;
            ChildShapeCount = childShapeCount;
            ShapeCount = shapeCount;
        }

        public int SelectedCharacters { get; }
        public int ChildShapeCount { get; }
        public int ShapeCount { get; }
    }

    public static class TextFormattingTargetRules
    {
        /// <summary>
        /// The rules apply in this order: more than one child shape wins over selected characters,
        /// and selected characters win over a single child shape. For example, 2 children with 5
        /// characters gives ChildShapes, 1 child with 5 characters gives TextRun, and 0 children
        /// with 0 characters and 1 shape gives Shapes.
        /// </summary>
        public static TextFormattingTarget Resolve(TextSelectionFacts facts)
        {
            if (facts.ChildShapeCount > 1) return TextFormattingTarget.ChildShapes;
            if (facts.SelectedCharacters > 0) return TextFormattingTarget.TextRun;
            if (facts.ChildShapeCount == 1) return TextFormattingTarget.ChildShapes;
            return facts.ShapeCount > 0 ? TextFormattingTarget.Shapes : TextFormattingTarget.None;
        }
    }

    internal static class ShapeMutation
    {
        /// <summary>
        /// Both lists must be the same length and pair up by index, otherwise an ArgumentException
        /// is thrown. Every original rectangle and aspect-ratio lock is captured before anything
        /// changes.
        /// </summary>
        public static void ApplyRectangles(IReadOnlyList<PowerPoint.Shape> shapes, IReadOnlyList<Bririto.Addin.Model.ShapeRect> targets, bool sizeMayChange)
        {
            if (shapes.Count != targets.Count) throw new ArgumentException("Shape/target counts differ.");
            var originals = new Bririto.Addin.Model.ShapeRect[shapes.Count];
            var lockStates = new Office.MsoTriState[shapes.Count];
            for (int i = 0; i < shapes.Count; i++) { PowerPoint.Shape shape = shapes[i]; originals[i] = new Bririto.Addin.Model.ShapeRect(shape.Left, shape.Top, shape.Width, shape.Height); lockStates[i] = shape.LockAspectRatio; }
            // changed holds the index of the shape being set when a failure occurs. Rollback
            // starts from that shape, because a half-applied SetRectangle also needs restoring.
            // For example, a failure on the third of four shapes restores indexes 2, 1 and 0 and
            // then rethrows. Rollback always restores size, and a failed restore is skipped so the
            // rest are still attempted.
            int changed = -1;
            try
            {
                for (int i = 0; i < shapes.Count; i++) { changed = i; SetRectangle(shapes[i], targets[i], sizeMayChange, lockStates[i]); }
            }
            catch
            {
                for (int i = Math.Min(changed, shapes.Count - 1); i >= 0; i--) { try { SetRectangle(shapes[i], originals[i], true, lockStates[i]); } catch { } }
                throw;
            }
        }

        /// <summary>
        /// When sizes may change, the aspect-ratio lock is cleared first so writing Width does not
        /// rescale Height, and it is then set back to the captured value. Lock errors are ignored,
        /// while size and position errors propagate to the rollback in ApplyRectangles.
        /// </summary>
        private static void SetRectangle(PowerPoint.Shape shape, Bririto.Addin.Model.ShapeRect target, bool sizeMayChange, Office.MsoTriState originalLock)
        {
            if (sizeMayChange)
            {
                try { shape.LockAspectRatio = Office.MsoTriState.msoFalse; } catch { }
                shape.Width = (float)target.Width;
                shape.Height = (float)target.Height;
            }
            shape.Left = (float)target.Left;
            shape.Top = (float)target.Top;
            if (sizeMayChange) { try { shape.LockAspectRatio = originalLock; } catch { } }
        }
    }

    internal sealed class ShapeSizeService
    {
        private readonly PowerPoint.Application _app;
        public ShapeSizeService(PowerPoint.Application app) { _app = app; }

        /// <summary>
        /// Every size operation accepts one or more shapes and passes true so that widths and
        /// heights are written.
        /// </summary>
        public void Execute(Bririto.Addin.Model.ShapeSizeOperation operation)
        {
            ShapeSelectionContext context;
            string error;
            if (!ShapeSelectionContext.TryCreate(_app, out context, out error)) { Show(error); return; }
            try
            {
                var targets = Bririto.Addin.Model.ShapeGeometry.SizeTargets(context.Rectangles, operation, context.SlideWidth, context.SlideHeight);
                _app.StartNewUndoEntry();
                ShapeMutation.ApplyRectangles(context.Shapes, targets, true);
            }
            catch (Exception ex) { Log.Error("ShapeSizeService." + operation, ex); Show(ex is InvalidOperationException ? ex.Message : "Bririto could not resize the selected shapes."); }
        }

        public void ResizePercentage(double percentage)
        {
            ShapeSelectionContext context;
            string error;
            if (!ShapeSelectionContext.TryCreate(_app, out context, out error)) { Show(error); return; }
            try
            {
                // Each shape's rectangle is resized by the same percentage; for example, 150 gives
                // a factor of 1.5. Text and line weights are scaled after the geometry is applied,
                // inside the same undo entry, so a content failure leaves the new sizes in place.
                var targets = new Bririto.Addin.Model.ShapeRect[context.Rectangles.Count];
                for (int i = 0; i < targets.Length; i++) targets[i] = Bririto.Addin.Model.ShapeGeometry.Resize(context.Rectangles[i], percentage);
                double factor = percentage / 100.0;
                _app.StartNewUndoEntry();
                ShapeMutation.ApplyRectangles(context.Shapes, targets, true);
                foreach (PowerPoint.Shape shape in context.Shapes) ScaleContent(shape, factor);
            }
            catch (Exception ex) { Log.Error("ShapeSizeService.ResizePercentage", ex); Show(ex is InvalidOperationException ? ex.Message : "Bririto could not resize the selected shapes."); }
        }

        /// <summary>
        /// Groups are handled through their children only, and the method returns after recursing.
        /// Font size is clamped to 1..4000 and line weight to 0.25..1584; for example, 12 pt at 50%
        /// becomes 6 pt, and a 1 pt line at 10% becomes 0.25. A non-positive reported font size is
        /// left alone, and each property's errors are swallowed on their own.
        /// </summary>
        private static void ScaleContent(PowerPoint.Shape shape, double factor)
        {
            try
            {
                if (shape.Type == Office.MsoShapeType.msoGroup) { foreach (PowerPoint.Shape child in shape.GroupItems) ScaleContent(child, factor); return; }
            }
            catch { }
            try { if (shape.HasTextFrame == Office.MsoTriState.msoTrue && shape.TextFrame.HasText == Office.MsoTriState.msoTrue) { float size = shape.TextFrame.TextRange.Font.Size; if (size > 0) shape.TextFrame.TextRange.Font.Size = (float)Math.Max(1, Math.Min(4000, size * factor)); } } catch { }
            try { if (shape.Line.Visible == Office.MsoTriState.msoTrue) shape.Line.Weight = (float)Math.Max(0.25, Math.Min(1584, shape.Line.Weight * factor)); } catch { }
        }

        private static void Show(string message) { MessageBox.Show(message, "Bririto", MessageBoxButton.OK, MessageBoxImage.Information); }
    }
}
