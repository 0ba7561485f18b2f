/*
 * Computes new rectangles for selected shapes without changing any document: position operations
 * (align, dock, distribute, swap), size operations (match, stretch, fill) and percentage resizing.
 * Callers pass the selection as a list of ShapeRect. Apart from Resize, every method returns a
 * list of the same length and order, holding each entry's target rectangle. In a multi-shape
 * selection the last entry is the reference and comes back unchanged; with one shape the slide,
 * spanning (0, 0, slideWidth, slideHeight), serves as the reference instead. Rejections are thrown
 * as InvalidOperationException with a user-facing message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bririto.Addin.Model {
    public static class ShapeGeometry {
        /// <summary>
        /// Validate rejects any width or height at or below this value, so sizing cannot produce a
        /// collapsed or inverted shape.
        /// </summary>
        private const double MinimumDimension = 0.01;

        /// <summary>
        /// Returns target rectangles for a position operation, where output index i always belongs
        /// to input index i. Only Swap and the two distribute operations have their own
        /// selection-count rules, and these are checked before the general path.
        /// </summary>
        public static IReadOnlyList<ShapeRect> PositionTargets(
            IReadOnlyList<ShapeRect> source,
            ShapePositionOperation operation,
            double slideWidth,
            double slideHeight) {
            RequireShapes(source);
            // Swap is handled first, so a selection of any other size fails here instead of
            // falling into the align logic.
            if (operation == ShapePositionOperation.Swap) {
                if (source.Count != 2) {
                    throw new InvalidOperationException("Swap requires exactly two selected shapes.");
                }
                return Swap(source[0], source[1]);
            }
            // Distribution uses neither the reference shape nor the slide size; it spreads the
            // whole selection between its outermost members.
            if (operation == ShapePositionOperation.DistributeHorizontal) {
                return Distribute(source, true);
            }
            if (operation == ShapePositionOperation.DistributeVertical) {
                return Distribute(source, false);
            }
            // Working on a copy means operations with no matching case, and the reference shape,
            // come back unchanged.
            ShapeRect[] result = source.ToArray();
            // With one shape the slide edges are the reference, so each align operation and its
            // matching dock operation give the same result. Example: AlignRight with slideWidth
            // 960 and width 100 gives left 860.
            if (source.Count == 1) {
                ShapeRect value = source[0];
                switch (operation) {
                    case ShapePositionOperation.AlignLeft:
                    case ShapePositionOperation.DockLeft:
                        result[0] = value.At(0, value.Top);
                        break;
                    case ShapePositionOperation.AlignRight:
                    case ShapePositionOperation.DockRight:
                        result[0] = value.At(slideWidth - value.Width, value.Top);
                        break;
                    case ShapePositionOperation.AlignTop:
                    case ShapePositionOperation.DockUp:
                        result[0] = value.At(value.Left, 0);
                        break;
                    case ShapePositionOperation.AlignBottom:
                    case ShapePositionOperation.DockDown:
                        result[0] = value.At(value.Left, slideHeight - value.Height);
                        break;
                    case ShapePositionOperation.AlignCenter:
                        result[0] = value.At((slideWidth - value.Width) / 2, value.Top);
                        break;
                    case ShapePositionOperation.AlignMiddle:
                        result[0] = value.At(value.Left, (slideHeight - value.Height) / 2);
                        break;
                }
                return result;
            }
            // The last selected shape is the reference, and its slot in result is never rewritten.
            int masterIndex = source.Count - 1;
            ShapeRect master = source[masterIndex];
            // Docking places the shapes one after another against the reference instead of
            // stacking them on the same edge, so it needs its own running boundary.
            if (operation == ShapePositionOperation.DockLeft ||
                operation == ShapePositionOperation.DockRight ||
                operation == ShapePositionOperation.DockUp ||
                operation == ShapePositionOperation.DockDown) {
                return SequentialDock(source, masterIndex, operation);
            }
            // Each non-reference shape keeps its size and its coordinate on the other axis; only
            // the aligned axis changes. AlignCenter example: reference CenterX 400 and width 100
            // give left 350.
            for (int index = 0; index < source.Count; index++) {
                if (index == masterIndex) {
                    continue;
                }
                ShapeRect value = source[index];
                switch (operation) {
                    case ShapePositionOperation.AlignLeft:
                        result[index] = value.At(master.Left, value.Top);
                        break;
                    case ShapePositionOperation.AlignRight:
                        result[index] = value.At(master.Right - value.Width, value.Top);
                        break;
                    case ShapePositionOperation.AlignTop:
                        result[index] = value.At(value.Left, master.Top);
                        break;
                    case ShapePositionOperation.AlignBottom:
                        result[index] = value.At(value.Left, master.Bottom - value.Height);
                        break;
                    case ShapePositionOperation.AlignCenter:
                        result[index] = value.At(master.CenterX - value.Width / 2, value.Top);
                        break;
                    case ShapePositionOperation.AlignMiddle:
                        result[index] = value.At(value.Left, master.CenterY - value.Height / 2);
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns target rectangles for a size operation. With one shape the reference is the
        /// whole slide and masterIndex is -1, so that shape is still processed; otherwise the last
        /// shape is the reference and is skipped. Every computed rectangle goes through Validate,
        /// so one bad shape aborts the whole operation.
        /// </summary>
        public static IReadOnlyList<ShapeRect> SizeTargets(
            IReadOnlyList<ShapeRect> source,
            ShapeSizeOperation operation,
            double slideWidth,
            double slideHeight) {
            RequireShapes(source);
            ShapeRect[] result = source.ToArray();
            ShapeRect master = source.Count == 1
                ? new ShapeRect(0, 0, slideWidth, slideHeight)
                : source[source.Count - 1];
            int masterIndex = source.Count == 1 ? -1 : source.Count - 1;
            for (int index = 0; index < source.Count; index++) {
                if (index == masterIndex) {
                    continue;
                }
                ShapeRect value = source[index];
                ShapeRect target;
                switch (operation) {
                    // Match operations keep the shape's top-left corner in the multi-shape case.
                    // With one shape the shape also snaps to the slide's left or top edge, so
                    // MatchWidth spans the full slide width.
                    case ShapeSizeOperation.MatchWidth:
                        target = source.Count == 1
                            ? new ShapeRect(0, value.Top, slideWidth, value.Height)
                            : new ShapeRect(value.Left, value.Top, master.Width, value.Height);
                        break;
                    case ShapeSizeOperation.MatchHeight:
                        target = source.Count == 1
                            ? new ShapeRect(value.Left, 0, value.Width, slideHeight)
                            : new ShapeRect(value.Left, value.Top, value.Width, master.Height);
                        break;
                    case ShapeSizeOperation.MatchBoth:
                        target = source.Count == 1
                            ? master
                            : new ShapeRect(value.Left, value.Top, master.Width, master.Height);
                        break;
                    // Stretch moves one edge onto the reference's same edge and keeps the other
                    // three. With one shape that edge belongs to the slide, so StretchLeft sets
                    // left to 0.
                    case ShapeSizeOperation.StretchLeft:
                        target = FromEdges(master.Left, value.Top, value.Right, value.Bottom);
                        break;
                    case ShapeSizeOperation.StretchRight:
                        target = FromEdges(value.Left, value.Top, master.Right, value.Bottom);
                        break;
                    case ShapeSizeOperation.StretchUp:
                        target = FromEdges(value.Left, master.Top, value.Right, value.Bottom);
                        break;
                    case ShapeSizeOperation.StretchDown:
                        target = FromEdges(value.Left, value.Top, value.Right, master.Bottom);
                        break;
                    // Fill grows a shape up to the facing edge of the reference, so the shape must
                    // lie on the opposite side. Example: FillLeft on a shape whose right is 500,
                    // against a reference whose right is 200, gives left 200 and width 300. A
                    // shape lying left of the reference would get a negative width, and Validate
                    // would throw.
                    case ShapeSizeOperation.FillLeft:
                        target = source.Count == 1
                            ? FromEdges(0, value.Top, value.Right, value.Bottom)
                            : FromEdges(master.Right, value.Top, value.Right, value.Bottom);
                        break;
                    case ShapeSizeOperation.FillRight:
                        target = source.Count == 1
                            ? FromEdges(value.Left, value.Top, slideWidth, value.Bottom)
                            : FromEdges(value.Left, value.Top, master.Left, value.Bottom);
                        break;
                    case ShapeSizeOperation.FillUp:
                        target = source.Count == 1
                            ? FromEdges(value.Left, 0, value.Right, value.Bottom)
                            : FromEdges(value.Left, master.Bottom, value.Right, value.Bottom);
                        break;
                    case ShapeSizeOperation.FillDown:
                        target = source.Count == 1
                            ? FromEdges(value.Left, value.Top, value.Right, slideHeight)
                            : FromEdges(value.Left, value.Top, value.Right, master.Top);
                        break;
                    // Unlike unknown position operations, which are returned unchanged, unknown
                    // size operations are rejected.
                    default:
                        throw new ArgumentOutOfRangeException(nameof(operation));
                }
                Validate(target);
                result[index] = target;
            }
            return result;
        }

        /// <summary>
        /// Scales a shape about its centre, so the centre stays in place. Example: 50 on a 200×100
        /// rectangle centred at (300, 200) gives 100×50 at left 250, top 175. Zero, negative, NaN
        /// and infinite percentages are refused, and results that are too small fail Validate.
        /// </summary>
        public static ShapeRect Resize(ShapeRect source, double percentage) {
            if (percentage <= 0 || double.IsNaN(percentage) || double.IsInfinity(percentage)) {
                throw new InvalidOperationException("Resize percentage must be a positive number.");
            }
            double factor = percentage / 100.0;
            double width = source.Width * factor;
            double height = source.Height * factor;
            ShapeRect result = new ShapeRect(
                source.CenterX - width / 2,
                source.CenterY - height / 2,
                width,
                height);
            Validate(result);
            return result;
        }

        /// <summary>
        /// Lays shapes side by side in selection order, starting at an edge of the reference. For
        /// DockLeft and DockUp the boundary starts at the reference's right or bottom edge and
        /// grows. For DockRight and DockDown it starts at the left or top edge and shrinks.
        /// Example, DockLeft with reference right 300 and widths 50 and 80: the shapes land at 300
        /// and 350.
        /// </summary>
        private static IReadOnlyList<ShapeRect> SequentialDock(
            IReadOnlyList<ShapeRect> source,
            int masterIndex,
            ShapePositionOperation operation) {
            ShapeRect[] result = source.ToArray();
            ShapeRect master = source[masterIndex];
            double boundary = operation == ShapePositionOperation.DockRight ? master.Left
                : operation == ShapePositionOperation.DockDown ? master.Top
                : operation == ShapePositionOperation.DockLeft ? master.Right
                : master.Bottom;
            for (int index = 0; index < source.Count; index++) {
                if (index == masterIndex) {
                    continue;
                }
                ShapeRect value = source[index];
                switch (operation) {
                    // Right and down docking subtract the size before placing a shape, so each one
                    // ends where the previous one began; left and up docking place the shape first
                    // and then advance.
                    case ShapePositionOperation.DockRight:
                        boundary -= value.Width;
                        result[index] = value.At(boundary, value.Top);
                        break;
                    case ShapePositionOperation.DockLeft:
                        result[index] = value.At(boundary, value.Top);
                        boundary += value.Width;
                        break;
                    case ShapePositionOperation.DockDown:
                        boundary -= value.Height;
                        result[index] = value.At(value.Left, boundary);
                        break;
                    case ShapePositionOperation.DockUp:
                        result[index] = value.At(value.Left, boundary);
                        boundary += value.Height;
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Spreads shapes along one axis so the gaps between neighbours are equal, taking them in
        /// order of left (or top) edge. The first sorted shape keeps its position, and the span
        /// ends at the last sorted shape's right (or bottom) edge. Example: lefts 0, 100 and 300
        /// with widths 50, 50 and 100 give span 400, sizes 200 and gap 100, so the new lefts are 0,
        /// 150 and 300.
        /// </summary>
        private static IReadOnlyList<ShapeRect> Distribute(
            IReadOnlyList<ShapeRect> source,
            bool horizontal) {
            if (source.Count < 3) {
                throw new InvalidOperationException("Distribution requires at least three selected shapes.");
            }
            ShapeRect[] result = source.ToArray();
            // Sorting indices instead of rectangles lets each result be written back to the
            // shape's original slot.
            int[] order = Enumerable.Range(0, source.Count)
                .OrderBy(i => horizontal ? source[i].Left : source[i].Top)
                .ToArray();
            ShapeRect first = source[order[0]];
            ShapeRect last = source[order[order.Length - 1]];
            double start = horizontal ? first.Left : first.Top;
            double end = horizontal ? last.Right : last.Bottom;
            double total = end - start;
            double sizes = source.Sum(r => horizontal ? r.Width : r.Height);
            // When the sizes exceed the span the gap is negative, and neighbouring shapes then
            // overlap by equal amounts.
            double gap = (total - sizes) / (source.Count - 1);
            double current = horizontal ? first.Left : first.Top;
            foreach (int index in order) {
                ShapeRect value = source[index];
                result[index] = horizontal
                    ? value.At(current, value.Top)
                    : value.At(value.Left, current);
                current += horizontal ? value.Width : value.Height;
                current += gap;
            }
            return result;
        }

        /// <summary>
        /// Exchanges the two shapes' centres while each keeps its own size. Example: a is 100×50
        /// centred at (100, 100) and b is centred at (300, 50), so a moves to left 250, top 25.
        /// </summary>
        private static IReadOnlyList<ShapeRect> Swap(ShapeRect a, ShapeRect b) {
            return new[] {
                a.At(b.CenterX - a.Width / 2, b.CenterY - a.Height / 2),
                b.At(a.CenterX - b.Width / 2, a.CenterY - b.Height / 2)
            };
        }

        /// <summary>
        /// Width and height can come out zero or negative here; callers pass the result to Validate
        /// to catch that.
        /// </summary>
        private static ShapeRect FromEdges(double left, double top, double right, double bottom) {
            return new ShapeRect(left, top, right - left, bottom - top);
        }

        /// <summary>
        /// A null selection and an empty one get the same user-facing message.
        /// </summary>
        private static void RequireShapes(IReadOnlyList<ShapeRect> source) {
            if (source == null || source.Count == 0) {
                throw new InvalidOperationException("Please select at least one shape.");
            }
        }

        /// <summary>
        /// Throws when width or height is at or below MinimumDimension, or is not finite. An
        /// inverted pair of edges produces a negative size, which explains the wording about the
        /// reference side.
        /// </summary>
        private static void Validate(ShapeRect value) {
            if (value.Width <= MinimumDimension || value.Height <= MinimumDimension ||
                double.IsNaN(value.Width) || double.IsNaN(value.Height) ||
                double.IsInfinity(value.Width) || double.IsInfinity(value.Height)) {
                throw new InvalidOperationException("The selected shape is on the wrong side of the reference.");
            }
        }
    }
}
