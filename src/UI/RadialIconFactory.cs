/*
 * Draws small vector icons as WPF Canvas elements, each laid out on a fixed 24-by-24 grid and then
 * scaled to the requested size. Create picks a drawing by string key and builds it from private
 * helpers, each of which appends one or more lines, rectangles, polygons, ellipses or arc paths to
 * the canvas's Children. Children paint in the order they are added, so later shapes cover earlier
 * ones; several icons rely on this to lay white details over coloured shapes. The colours come
 * from static brushes that are parsed once and shared by every icon built here.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Bririto.Addin.UI
{
    internal static class RadialIconFactory
    {
        /// <summary>
        /// Each brush is parsed once from its hex string and the same instance is reused by every
        /// shape that uses that colour.
        /// </summary>
        private static readonly Brush Blue = (Brush)new BrushConverter().ConvertFromString("#264478");
        private static readonly Brush MidBlue = (Brush)new BrushConverter().ConvertFromString("#4472C4");
        private static readonly Brush Grey = (Brush)new BrushConverter().ConvertFromString("#A5A5A5");
        private static readonly Brush DarkGrey = (Brush)new BrushConverter().ConvertFromString("#636363");
        private static readonly Brush SheetGreen = (Brush)new BrushConverter().ConvertFromString("#1E7145");
        private static readonly Brush SheetGreenLight = (Brush)new BrushConverter().ConvertFromString("#2FA36B");
        private static readonly Brush DangerRed = (Brush)new BrushConverter().ConvertFromString("#C00000");

        public static UIElement Create(string key, double size)
        {
            // All coordinates below are in 24-unit space. The scale is a render transform, so it
            // changes only how the canvas is drawn, not its 24-by-24 layout size. For example,
            // size 16 gives a factor of 0.667 about the centre (origin 0.5, 0.5), so the drawing
            // shrinks to 16 units while still taking 24 in layout.
            var canvas = new Canvas
            {
                Width = 24,
                Height = 24,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransform = new ScaleTransform(size / 24, size / 24),
                RenderTransformOrigin = new Point(0.5, 0.5)
            };

            // Keys must match exactly, including case; any other key, null included, falls through
            // to the default line.
            switch (key)
            {
                case "segment-labels":
                    Box(canvas, 2, 4, 15, 4, MidBlue); Box(canvas, 2, 10, 19, 4, Grey); Box(canvas, 2, 16, 12, 4, Blue);
                    // The white boxes come after the bars so they sit on top of them as label
                    // patches.
                    Box(canvas, 8, 4.5, 6, 3, Brushes.White); Box(canvas, 9, 10.5, 6, 3, Brushes.White);
                    break;
                case "totals":
                    Box(canvas, 3, 10, 5, 10, Grey); Box(canvas, 10, 6, 5, 14, MidBlue); Box(canvas, 17, 3, 4, 17, Blue);
                    Stroke(canvas, 2, 2, 22, 2, Blue, 1.5);
                    break;
                case "category-labels":
                    Box(canvas, 3, 5, 4, 10, Grey); Box(canvas, 10, 3, 4, 12, MidBlue); Box(canvas, 17, 7, 4, 8, Grey);
                    Stroke(canvas, 2, 19, 22, 19, Blue, 1.4); Stroke(canvas, 4, 22, 9, 22, DarkGrey, 1); Stroke(canvas, 14, 22, 20, 22, DarkGrey, 1);
                    break;
                case "legend":
                    Box(canvas, 3, 4, 5, 5, MidBlue); Box(canvas, 3, 11, 5, 5, Grey); Box(canvas, 3, 18, 5, 4, Blue);
                    Stroke(canvas, 11, 6.5, 22, 6.5, DarkGrey, 1.5); Stroke(canvas, 11, 13.5, 20, 13.5, DarkGrey, 1.5); Stroke(canvas, 11, 20, 22, 20, DarkGrey, 1.5);
                    break;
                case "gridlines":
                    // The loop runs for y = 5, 12 and 19, and each value also serves as x for a
                    // vertical line, so it forms a 3-by-3 grid of thin lines.
                    for (double y = 5; y <= 19; y += 7)
                    {
                        Stroke(canvas, 3, y, 22, y, Grey, 0.8);
                        Stroke(canvas, y, 3, y, 22, Grey, 0.8);
                    }
                    // The two axes are added after the gridlines so they are drawn over them.
                    Stroke(canvas, 3, 22, 22, 22, Blue, 1.5); Stroke(canvas, 3, 3, 3, 22, Blue, 1.5);
                    break;
                case "edit-data":
                    Box(canvas, 1.5, 2.5, 21, 19, SheetGreen);
                    Box(canvas, 3, 4, 18, 4, SheetGreenLight);
                    for (int row = 0; row < 3; row++)
                        for (int column = 0; column < 3; column++)
                            Box(canvas, 3 + (column * 6.2), 9 + (row * 4.1), 5.4, 3.3, Brushes.White);
                    break;
                case "y-axis":
                    Stroke(canvas, 5, 2, 5, 22, Blue, 1.8); Stroke(canvas, 5, 20, 22, 20, Grey, 1.2);
                    Stroke(canvas, 2, 6, 8, 6, DarkGrey, 1.2); Stroke(canvas, 2, 12, 8, 12, DarkGrey, 1.2);
                    break;
                case "axis-break":
                    Stroke(canvas, 3, 8, 21, 8, MidBlue, 1.8); Stroke(canvas, 3, 16, 21, 16, MidBlue, 1.8);
                    Stroke(canvas, 7.5, 19, 13, 5, Blue, 2); Stroke(canvas, 11.5, 19, 17, 5, Blue, 2);
                    break;
                case "value-line":
                    // The final true argument applies the 2-on, 2-off dash pattern from Stroke.
                    Stroke(canvas, 2.3, 12, 16.4, 12, Blue, 1.6, true);
                    // The triangle's tip touches the end of the dashed line at x 16, and its base
                    // stands at x 21.6.
                    Triangle(canvas, 16, 12, 21.6, 8.4, 21.6, 15.6, Blue);
                    break;
                case "cagr":
                    Box(canvas, 2, 15, 5, 6, Grey); Box(canvas, 10, 11, 5, 10, MidBlue); Box(canvas, 18, 7.5, 4, 13.5, Blue);
                    Stroke(canvas, 4, 10, 20, 2.5, Blue, 1.6); Stroke(canvas, 15, 2.5, 20, 2.5, Blue, 1.6); Stroke(canvas, 20, 2.5, 20, 6, Blue, 1.6);
                    break;
                case "total-growth":
                    Box(canvas, 2.5, 15, 7, 6.5, Grey); Box(canvas, 14.5, 9.5, 7, 12, Grey);
                    Stroke(canvas, 6, 15, 6, 4, Blue, 2); Stroke(canvas, 6, 4, 18, 4, Blue, 2); Stroke(canvas, 18, 4, 18, 7, Blue, 2);
                    // pointsUp is false, so the tip is at y 9.5, the top edge of the right box,
                    // and the base is 3.2 above at y 6.3.
                    SlimArrowHead(canvas, 18, 9.5, false);
                    break;
                case "level-difference":
                    Box(canvas, 2.5, 15.5, 6, 6, Grey); Box(canvas, 15.5, 3.5, 6, 18, Grey);
                    Stroke(canvas, 9.6, 3.5, 16.3, 3.5, Blue, 1.3); Stroke(canvas, 7.7, 15.5, 14.4, 15.5, Blue, 1.3); Stroke(canvas, 12, 4.5, 12, 14.5, Blue, 2);
                    // The upper head has its tip on the top guide at 3.5 and its base at 6.7. The
                    // lower head has its tip on the bottom guide at 15.5 and its base at 12.3. The
                    // shaft between them runs from 4.5 to 14.5.
                    SlimArrowHead(canvas, 12, 3.5, true); SlimArrowHead(canvas, 12, 15.5, false);
                    break;
                case "restore-text":
                    Stroke(canvas, 5, 5.5, 19, 5.5, Blue, 2.4); Stroke(canvas, 12, 5.5, 12, 19, Blue, 2.4);
                    break;
                case "connector":
                    Box(canvas, 2, 5, 7, 6, MidBlue); Box(canvas, 15, 13, 7, 6, Grey); Stroke(canvas, 9, 8, 15, 16, Blue, 1.5);
                    break;
                case "total-difference":
                    Box(canvas, 2, 9, 7, 12, Grey); Box(canvas, 15, 4, 7, 17, MidBlue);
                    // The tips sit at y 4 and 21, and their bases are 4 units inward at 8 and 17,
                    // overlapping the shaft ends.
                    Stroke(canvas, 12, 5, 12, 20, Blue, 1.5); ArrowHead(canvas, 12, 4, true); ArrowHead(canvas, 12, 21, false);
                    Stroke(canvas, 8, 4, 16, 4, Blue, 1); Stroke(canvas, 8, 21, 16, 21, Blue, 1);
                    break;
                case "delete-chart":
                    Stroke(canvas, 5.5, 5.5, 18.5, 18.5, DangerRed, 2.6); Stroke(canvas, 18.5, 5.5, 5.5, 18.5, DangerRed, 2.6);
                    break;
                case "gantt-activity-column":
                    Page(canvas);
                    Stroke(canvas, 11.9, 5, 7.7, 15.4, Blue, 2.2);
                    Stroke(canvas, 11.9, 5, 16.1, 15.4, Blue, 2.2);
                    Stroke(canvas, 9.2, 12, 14.6, 12, Blue, 2.2);
                    break;
                case "gantt-responsible-column":
                    Page(canvas);
                    LetterR(canvas);
                    break;
                case "gantt-remark-column":
                    Page(canvas);
                    LetterR(canvas);
                    // The white circle of radius 4 goes down first and the blue one of radius 3.3
                    // is drawn over it, leaving a 0.7-unit white ring. The tail triangle is added
                    // before the blue circle so it appears to grow from under it. The two white
                    // lines come last so they show on the blue.
                    Circle(canvas, 19.2, 19.8, 4, Brushes.White);
                    Triangle(canvas, 16.4, 21.6, 14.6, 23.6, 18.8, 22.6, MidBlue);
                    Circle(canvas, 19.2, 19.8, 3.3, MidBlue);
                    Stroke(canvas, 17.2, 18.7, 21.2, 18.7, Brushes.White, 1);
                    Stroke(canvas, 17.2, 21, 20.4, 21, Brushes.White, 1);
                    break;
                case "gantt-calendar":
                    // The fill is transparent, so only the rounded outline is drawn.
                    RoundFrame(canvas, 3.4, 2.6, 17.2, 18.8, 3.2, Blue, 2.2);
                    Stroke(canvas, 4.7, 7.8, 19.3, 7.8, Blue, 2.2);
                    for (int row = 0; row < 3; row++)
                        for (int column = 0; column < 3; column++)
                            Box(canvas, 5.9 + (column * 4.7), 10.3 + (row * 3.3), 2.8, 2.1, Blue);
                    break;
                case "gantt-new-bar":
                    // The plot grid is drawn first in each of these icons so the added item covers
                    // its lines.
                    GanttPlot(canvas);
                    Box(canvas, 4.2, 10.2, 15.6, 5.8, Blue);
                    break;
                case "gantt-new-milestone":
                    GanttPlot(canvas);
                    // A half-width of 5.8 and half-height of 6.6 about (12, 13) span x 6.2 to 17.8
                    // and y 6.4 to 19.6.
                    Diamond(canvas, 12, 13, 5.8, 6.6, Blue);
                    break;
                case "gantt-new-bracket":
                    GanttPlot(canvas);
                    Box(canvas, 4, 12.1, 16, 1.3, Blue);
                    Box(canvas, 4, 9.4, 1.3, 2.7, Blue);
                    Box(canvas, 18.7, 9.4, 1.3, 2.7, Blue);
                    Triangle(canvas, 10.2, 14, 13.8, 14, 12, 17, Blue);
                    break;
                case "gantt-new-shade":
                    GanttPlot(canvas);
                    Box(canvas, 8.4, 5.4, 7.2, 15.2, MidBlue);
                    break;
                case "gantt-fit-scale":
                    Box(canvas, 2.6, 4, 1.6, 16, Blue); Box(canvas, 19.8, 4, 1.6, 16, Blue); Box(canvas, 4.2, 11.2, 15.6, 1.6, Blue);
                    Triangle(canvas, 4.2, 12, 8.6, 8.5, 8.6, 15.5, Blue);
                    Triangle(canvas, 19.8, 12, 15.4, 8.5, 15.4, 15.5, Blue);
                    break;
                case "gantt-add-row":
                    for (int row = 0; row < 3; row++)
                        Box(canvas, 2.5, 3.2 + (row * 4.7), 19, 2.8, Grey);
                    // These two boxes cross into a plus sign centred at (17.6, 19): the horizontal
                    // bar spans 14.1 to 21.1 and the vertical bar spans 15.5 to 22.5.
                    Box(canvas, 14.1, 17.8, 7, 2.4, Blue);
                    Box(canvas, 16.4, 15.5, 2.4, 7, Blue);
                    break;
                case "gantt-add-separator":
                    Box(canvas, 2.2, 5.9, 13.6, 1.6, Grey);
                    Box(canvas, 2.2, 11.5, 13.6, 2.4, Blue);
                    Box(canvas, 2.2, 17.9, 13.6, 1.6, Grey);
                    // These two boxes cross into a plus sign centred at (19.8, 12.7), to the right
                    // of the highlighted middle bar.
                    Box(canvas, 16.8, 11.6, 6, 2.2, Blue);
                    Box(canvas, 18.7, 9.7, 2.2, 6, Blue);
                    break;
                default:
                    // This is the fallback for unrecognised keys: a plain horizontal line.
                    Stroke(canvas, 4, 12, 20, 12, Blue, 2);
                    break;
            }

            return canvas;
        }

        /// <summary>
        /// The round caps reach half the weight past each endpoint, so a line looks that much
        /// longer than its coordinates. When dash is false the line is solid.
        /// </summary>
        private static void Stroke(Canvas canvas, double x1, double y1, double x2, double y2, Brush brush, double weight, bool dash = false)
        {
            var line = new Line
            {
                X1 = x1, Y1 = y1, X2 = x2, Y2 = y2,
                Stroke = brush, StrokeThickness = weight,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
            };

            if (dash) line.StrokeDashArray = new DoubleCollection { 2, 2 };
            canvas.Children.Add(line);
        }

        /// <summary>
        /// x and y set the top-left corner through Canvas attached properties. An outline 0.8 thick
        /// appears only when a stroke brush is passed; otherwise the thickness is 0.
        /// </summary>
        private static void Box(Canvas canvas, double x, double y, double width, double height, Brush fill, Brush stroke = null)
        {
            var rect = new Rectangle { Width = width, Height = height, Fill = fill, Stroke = stroke, StrokeThickness = stroke == null ? 0 : 0.8 };
            Canvas.SetLeft(rect, x);
            Canvas.SetTop(rect, y);
            canvas.Children.Add(rect);
        }

        /// <summary>
        /// This is the outline-only counterpart of Box, with rounded corners of the given radius
        /// and a transparent interior.
        /// </summary>
        private static void RoundFrame(Canvas canvas, double x, double y, double width, double height, double radius, Brush stroke, double weight)
        {
            var rect = new Rectangle
            {
                Width = width,
                Height = height,
                RadiusX = radius,
                RadiusY = radius,
                Fill = Brushes.Transparent,
                Stroke = stroke,
                StrokeThickness = weight
            };
            Canvas.SetLeft(rect, x);
            Canvas.SetTop(rect, y);
            canvas.Children.Add(rect);
        }

        /// <summary>
        /// Draws a fixed white page, 15 by 20 at (4.5, 2), with two grey text lines near its foot.
        /// Callers draw their glyph afterwards so it lies on the page.
        /// </summary>
        private static void Page(Canvas canvas)
        {
            var rect = new Rectangle
            {
                Width = 15,
                Height = 20,
                Fill = Brushes.White,
                Stroke = Grey,
                StrokeThickness = 1.4
            };
            Canvas.SetLeft(rect, 4.5);
            Canvas.SetTop(rect, 2);
            canvas.Children.Add(rect);
            Stroke(canvas, 7.3, 18.2, 16.7, 18.2, Grey, 1.4);
            Stroke(canvas, 7.3, 20.4, 13.7, 20.4, Grey, 1.4);
        }

        /// <summary>
        /// Draws the shared backdrop for the new-item icons: top and bottom rules at y 5.4 and
        /// 20.6, and three vertical lines at x 7.3, 12 and 16.7.
        /// </summary>
        private static void GanttPlot(Canvas canvas)
        {
            Stroke(canvas, 2.6, 5.4, 21.4, 5.4, Grey, 0.8);
            Stroke(canvas, 2.6, 20.6, 21.4, 20.6, Grey, 0.8);
            for (int index = 0; index < 3; index++)
            {
                double x = 7.3 + (index * 4.7);
                Stroke(canvas, x, 5.4, x, 20.6, Grey, 0.7);
            }
        }

        /// <summary>
        /// The points are added in top, right, bottom, left order around the centre, forming a
        /// filled rhombus.
        /// </summary>
        private static void Diamond(Canvas canvas, double centreX, double centreY, double halfWidth, double halfHeight, Brush fill)
        {
            canvas.Children.Add(new Polygon
            {
                Fill = fill,
                Points = new PointCollection
                {
                    new Point(centreX, centreY - halfHeight),
                    new Point(centreX + halfWidth, centreY),
                    new Point(centreX, centreY + halfHeight),
                    new Point(centreX - halfWidth, centreY)
                }
            });
        }

        /// <summary>
        /// Builds a capital R from a stem at x 8.7, top and middle bars ending at x 12.3, an arc
        /// joining those bar ends as the bowl, and a diagonal leg.
        /// </summary>
        private static void LetterR(Canvas canvas)
        {
            Stroke(canvas, 8.7, 5.0, 8.7, 15.4, Blue, 2.2);
            Stroke(canvas, 8.7, 5.0, 12.3, 5.0, Blue, 2.2);
            Stroke(canvas, 8.7, 10.6, 12.3, 10.6, Blue, 2.2);
            Arc(canvas, 12.3, 5.0, 12.3, 10.6, 2.8, Blue, 2.2);
            Stroke(canvas, 11.4, 10.6, 15.1, 15.4, Blue, 2.2);
        }

        /// <summary>
        /// The points in LetterR are 5.6 apart and the radius is 2.8, exactly half that distance,
        /// so the segment is a semicircle. A clockwise sweep from the top point to the bottom point
        /// makes it bulge to the right in screen coordinates.
        /// </summary>
        private static void Arc(Canvas canvas, double x1, double y1, double x2, double y2, double radius, Brush brush, double weight)
        {
            var figure = new PathFigure { StartPoint = new Point(x1, y1) };
            figure.Segments.Add(new ArcSegment
            {
                Point = new Point(x2, y2),
                Size = new Size(radius, radius),
                SweepDirection = SweepDirection.Clockwise
            });
            var geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            canvas.Children.Add(new System.Windows.Shapes.Path
            {
                Stroke = brush,
                StrokeThickness = weight,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Data = geometry
            });
        }

        /// <summary>
        /// The centre and radius are converted to a bounding box. For example, centre (19.2, 19.8)
        /// with radius 4 gives left 15.2, top 15.8 and size 8.
        /// </summary>
        private static void Circle(Canvas canvas, double centreX, double centreY, double radius, Brush fill)
        {
            var ellipse = new Ellipse { Width = radius * 2, Height = radius * 2, Fill = fill };
            Canvas.SetLeft(ellipse, centreX - radius);
            Canvas.SetTop(ellipse, centreY - radius);
            canvas.Children.Add(ellipse);
        }

        private static void Triangle(Canvas canvas, double x1, double y1, double x2, double y2, double x3, double y3, Brush fill)
        {
            var shape = new Polygon { Fill = fill, Points = new PointCollection { new Point(x1, y1), new Point(x2, y2), new Point(x3, y3) } };
            canvas.Children.Add(shape);
        }

        /// <summary>
        /// The tip is at (x, y) and the base is 6 wide and 4 away on the side opposite the way it
        /// points.
        /// </summary>
        private static void ArrowHead(Canvas canvas, double x, double y, bool pointsUp)
        {
            canvas.Children.Add(new Polygon { Fill = Blue, Points = pointsUp ? new PointCollection { new Point(x - 3, y + 4), new Point(x + 3, y + 4), new Point(x, y) } : new PointCollection { new Point(x - 3, y - 4), new Point(x + 3, y - 4), new Point(x, y) } });
        }

        /// <summary>
        /// This is a narrower head than ArrowHead: the base is 4.8 wide and only 3.2 from the tip.
        /// </summary>
        private static void SlimArrowHead(Canvas canvas, double x, double y, bool pointsUp)
        {
            double baseY = pointsUp ? y + 3.2 : y - 3.2;
            canvas.Children.Add(new Polygon
            {
                Fill = Blue,
                Points = new PointCollection
                {
                    new Point(x - 2.4, baseY),
                    new Point(x + 2.4, baseY),
                    new Point(x, y)
                }
            });
        }
    }
}
