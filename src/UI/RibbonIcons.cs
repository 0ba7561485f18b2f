/*
 * Produces the 96×96 chart-type icons for the ribbon, either from a supplied image or by drawing
 * simple shapes. Get converts the bitmap with PictureConverter and caches the result per chart
 * type, so each type is drawn and converted once. GetImage draws a fresh Bitmap on every call.
 * CreateBitmap scales the canvas before choosing a Draw method by chart-type string. Every Draw
 * method therefore works in icon units with y growing downward, and most column-style icons share
 * a baseline at y = 28.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Bririto.Addin.UI
{
    /// <summary>
    /// Chart-type icons in line-art style.
    /// </summary>
    internal static class RibbonIcons
    {
        /// <summary>
        /// Keyed by chart-type string and filled only by Get, so repeated requests for one type
        /// reuse the same converted object.
        /// </summary>
        private static readonly Dictionary<string, object> Cache = new Dictionary<string, object>();

        private static readonly Color Blue = IconPalette.Blue;
        private static readonly Color LightBlue = IconPalette.LightBlue;
        private static readonly Color Dark = IconPalette.DarkBlue;
        private static readonly Color AxisGray = IconPalette.AxisGray;
        private static readonly Color EvaluationGreen = ColorTranslator.FromHtml("#22C55E");
        private static readonly Color TrafficRed = IconPalette.TrafficRed;
        private static readonly Color TrafficYellow = IconPalette.TrafficYellow;
        private static readonly Color TrafficGreen = IconPalette.TrafficGreen;
        private static readonly Color TrafficHousing = IconPalette.TrafficHousing;
        private static readonly Color TrackGray = IconPalette.TrackGray;
        /// <summary>
        /// Near-black fill placed behind the percent-bar and thermometer shapes to form their
        /// border.
        /// </summary>
        private static readonly Color IconOutline = Color.FromArgb(38, 38, 38);

        /// <summary>
        /// Border thickness in icon units; the outline shapes below are the inner shapes grown by
        /// this much on each side, e.g. track x 2 minus 1.3 gives the outline's x of about 0.7.
        /// </summary>
        private const float IconBorderWidth = 1.3f;

        /// <summary>
        /// A null chartType throws from the dictionary lookup; an unknown name gets cached as a
        /// blank transparent icon, because the switch in CreateBitmap has no default case.
        /// </summary>
        public static object Get(string chartType)
        {
            object cached;
            if (Cache.TryGetValue(chartType, out cached))
                return cached;

            var bmp = CreateBitmap(chartType);
            var pictureDisp = PictureConverter.ToPictureDisp(bmp);
            Cache[chartType] = pictureDisp;
            return pictureDisp;
        }

        /// <summary>
        /// Not cached: each call returns a new Bitmap that the caller owns and should dispose.
        /// </summary>
        public static Image GetImage(string chartType)
        {
            return CreateBitmap(chartType);
        }

        private static Bitmap CreateBitmap(string chartType)
        {
            // A supplied image takes priority over drawing; it is copied into a new Bitmap because
            // the using block disposes the original, and using accepts a null result.
            using (var supplied = SuppliedIconProvider.GetImageOrNull(chartType))
                if (supplied != null)
                    return new Bitmap(supplied);

            var bmp = new Bitmap(96, 96, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                // Cleared to transparent so unknown chart types and the gaps between shapes show
                // whatever lies behind the icon.
                g.Clear(Color.Transparent);
                // The 3× scale that follows also scales pen widths, so a 1-unit axis pen draws
                // about 3 pixels wide and a 2.2-unit line about 6.6.
                IconPalette.ApplyHighQuality(g);
                g.ScaleTransform(3f, 3f); // draw at icon units (32x32)

                switch (chartType)
                {
                    case "ClusteredColumn":
                        DrawClusteredColumn(g);
                        break;
                    case "StackedColumn":
                        DrawStackedColumn(g);
                        break;
                    case "Bar":
                        DrawBar(g);
                        break;
                    case "StackedBar":
                        DrawStackedBar(g);
                        break;
                    case "StackedBarPercent":
                        DrawStackedBarPercent(g);
                        break;
                    case "WaterfallUp":
                        DrawWaterfallUp(g);
                        break;
                    case "WaterfallDown":
                        DrawWaterfallDown(g);
                        break;
                    case "Line":
                        DrawLine(g);
                        break;
                    case "StackedArea":
                        DrawStackedArea(g);
                        break;
                    case "Pie":
                        DrawPieIcon(g);
                        break;
                    case "Donut":
                        DrawDonutIcon(g);
                        break;
                    case "Scatter":
                        DrawScatterIcon(g);
                        break;
                    case "Bubble":
                        DrawBubbleIcon(g);
                        break;
                    case "Gantt":
                        DrawGanttIcon(g);
                        break;
                    case "Combination":
                        DrawCombinationIcon(g);
                        break;
                    case "Mekko":
                        DrawMekkoIcon(g);
                        break;
                    case "HarveyBall":
                        DrawHarveyBallIcon(g);
                        break;
                    case "TrafficLight":
                        DrawTrafficLightIcon(g);
                        break;
                    case "Evaluation":
                        DrawEvaluationIcon(g);
                        break;
                    case "PercentBar":
                        DrawPercentBarIcon(g);
                        break;
                    case "Thermometer":
                        DrawThermometerIcon(g);
                        break;
                }
            }
            return bmp;
        }

        /// <summary>
        /// Shared x-axis at y = 28; the column icons size their bars so the bottoms land exactly on
        /// it.
        /// </summary>
        private static void Baseline(Graphics g)
        {
            using (var pen = new Pen(AxisGray, 1f))
                g.DrawLine(pen, 1, 28, 31, 28);
        }

        private static void FillRect(Graphics g, Color c, int x, int y, int w, int h)
        {
            using (var b = new SolidBrush(c))
                g.FillRectangle(b, x, y, w, h);
        }

        private static void DrawClusteredColumn(Graphics g)
        {
            FillRect(g, Blue, 3, 12, 5, 16);
            FillRect(g, LightBlue, 8, 18, 5, 10);
            FillRect(g, Blue, 18, 6, 5, 22);
            FillRect(g, LightBlue, 23, 13, 5, 15);
            Baseline(g);
        }

        /// <summary>
        /// Segments stack without gaps: 17 + 11 = 28 ends on the baseline, 11 + 6 = 17 meets the
        /// blue segment, and 7 + 4 = 11 meets the light one.
        /// </summary>
        private static void DrawStackedColumn(Graphics g)
        {
            FillRect(g, Blue, 5, 17, 8, 11);
            FillRect(g, LightBlue, 5, 11, 8, 6);
            FillRect(g, Dark, 5, 7, 8, 4);
            FillRect(g, Blue, 19, 13, 8, 15);
            FillRect(g, LightBlue, 19, 7, 8, 6);
            FillRect(g, Dark, 19, 3, 8, 4);
            Baseline(g);
        }

        /// <summary>
        /// Bars grow to the right from the vertical axis at x = 4, each starting one unit to its
        /// right.
        /// </summary>
        private static void DrawBar(Graphics g)
        {
            using (var pen = new Pen(AxisGray, 1f))
                g.DrawLine(pen, 4, 2, 4, 30);
            FillRect(g, Blue, 5, 4, 22, 5);
            FillRect(g, LightBlue, 5, 13, 14, 5);
            FillRect(g, Blue, 5, 22, 18, 5);
        }

        /// <summary>
        /// Each row's segments abut along x, e.g. the first row runs 5–18, 18–25 and 25–29, and the
        /// rows end at different x to show unequal totals.
        /// </summary>
        private static void DrawStackedBar(Graphics g)
        {
            using (var pen = new Pen(AxisGray, 1f))
                g.DrawLine(pen, 4, 2, 4, 30);
            FillRect(g, Blue, 5, 4, 13, 5);
            FillRect(g, LightBlue, 18, 4, 7, 5);
            FillRect(g, Dark, 25, 4, 4, 5);
            FillRect(g, Blue, 5, 13, 9, 5);
            FillRect(g, LightBlue, 14, 13, 6, 5);
            FillRect(g, Dark, 20, 13, 3, 5);
            FillRect(g, Blue, 5, 22, 15, 5);
            FillRect(g, LightBlue, 20, 22, 8, 5);
            FillRect(g, Dark, 28, 22, 3, 5);
        }

        /// <summary>
        /// Unlike StackedBar, every row ends at x = 30 (25 + 5), so all three rows show the same
        /// full width.
        /// </summary>
        private static void DrawStackedBarPercent(Graphics g)
        {
            using (var pen = new Pen(AxisGray, 1f))
                g.DrawLine(pen, 4, 2, 4, 30);
            FillRect(g, Blue, 5, 4, 13, 5);
            FillRect(g, LightBlue, 18, 4, 7, 5);
            FillRect(g, Dark, 25, 4, 5, 5);
            FillRect(g, Blue, 5, 13, 9, 5);
            FillRect(g, LightBlue, 14, 13, 11, 5);
            FillRect(g, Dark, 25, 13, 5, 5);
            FillRect(g, Blue, 5, 22, 15, 5);
            FillRect(g, LightBlue, 20, 22, 5, 5);
            FillRect(g, Dark, 25, 22, 5, 5);
        }

        /// <summary>
        /// Connectors run from one bar's right edge to the next bar's left edge at the level where
        /// the step ends, e.g. the first bar's top at y = 16 joins x 7 to 9; the dark last bar
        /// spans 8 to 28.
        /// </summary>
        private static void DrawWaterfallUp(Graphics g)
        {
            FillRect(g, Blue, 2, 16, 5, 12);
            FillRect(g, Blue, 9, 10, 5, 6);
            FillRect(g, LightBlue, 16, 10, 5, 4);
            FillRect(g, Dark, 25, 8, 5, 20);
            using (var dash = new Pen(AxisGray, 1f))
            {
                g.DrawLine(dash, 7, 16, 9, 16);
                g.DrawLine(dash, 14, 10, 16, 10);
                g.DrawLine(dash, 21, 14, 25, 14);
            }
            Baseline(g);
        }

        private static void DrawLine(Graphics g)
        {
            using (var pen = new Pen(Blue, 2.2f))
                g.DrawLines(pen, new[] {
                    new Point(2, 24), new Point(10, 14), new Point(18, 19), new Point(29, 5)
                });
            using (var pen = new Pen(LightBlue, 2.2f))
                g.DrawLines(pen, new[] {
                    new Point(2, 28), new Point(10, 23), new Point(18, 26), new Point(29, 16)
                });
        }

        /// <summary>
        /// Drawn back to front: each later polygon lies lower and overdraws the bottom of the
        /// previous one, leaving bands of the earlier colours, and all three close along y = 28.
        /// </summary>
        private static void DrawStackedArea(Graphics g)
        {
            using (var back = new SolidBrush(Dark))
                g.FillPolygon(back, new[] {
                    new Point(2, 28), new Point(2, 12), new Point(12, 4), new Point(22, 9), new Point(29, 3), new Point(29, 28)
                });
            using (var mid = new SolidBrush(LightBlue))
                g.FillPolygon(mid, new[] {
                    new Point(2, 28), new Point(2, 18), new Point(12, 11), new Point(22, 16), new Point(29, 10), new Point(29, 28)
                });
            using (var fr = new SolidBrush(Blue))
                g.FillPolygon(fr, new[] {
                    new Point(2, 28), new Point(2, 24), new Point(12, 18), new Point(22, 23), new Point(29, 18), new Point(29, 28)
                });
        }

        /// <summary>
        /// GDI+ measures angles clockwise from 3 o'clock: the full blue disc is overdrawn by a
        /// light slice from −90 (12 o'clock) sweeping 120° to 30, then a dark slice from 30
        /// sweeping 60° to 90 (6 o'clock).
        /// </summary>
        private static void DrawPieIcon(Graphics g)
        {
            using (var b = new SolidBrush(Blue))
                g.FillPie(b, 3, 3, 26, 26, 0, 360);
            using (var l = new SolidBrush(LightBlue))
                g.FillPie(l, 3, 3, 26, 26, -90, 120);
            using (var d = new SolidBrush(Dark))
                g.FillPie(d, 3, 3, 26, 26, 30, 60);
        }

        /// <summary>
        /// The hole is filled white, not cleared, so it shows as a white disc rather than
        /// transparency on a non-white background.
        /// </summary>
        private static void DrawDonutIcon(Graphics g)
        {
            DrawPieIcon(g);
            using (var hole = new SolidBrush(Color.White))
                g.FillEllipse(hole, 10, 10, 12, 12);
        }

        /// <summary>
        /// Axes are drawn first so the points overlay them; each point is a 5-unit circle placed by
        /// its top-left corner.
        /// </summary>
        private static void DrawScatterIcon(Graphics g)
        {
            using (var pen = new Pen(AxisGray, 1f))
            {
                g.DrawLine(pen, 4, 2, 4, 28);
                g.DrawLine(pen, 4, 28, 30, 28);
            }
            using (var b = new SolidBrush(Blue))
            {
                g.FillEllipse(b, 8, 18, 5, 5);
                g.FillEllipse(b, 13, 10, 5, 5);
                g.FillEllipse(b, 19, 15, 5, 5);
                g.FillEllipse(b, 24, 5, 5, 5);
            }
        }

        private static void DrawBubbleIcon(Graphics g)
        {
            using (var pen = new Pen(AxisGray, 1f))
            {
                g.DrawLine(pen, 4, 2, 4, 28);
                g.DrawLine(pen, 4, 28, 30, 28);
            }
            using (var b = new SolidBrush(Blue))
                g.FillEllipse(b, 7, 15, 9, 9);
            using (var l = new SolidBrush(LightBlue))
                g.FillEllipse(l, 17, 5, 12, 12);
            using (var d = new SolidBrush(Dark))
                g.FillEllipse(d, 20, 20, 6, 6);
        }

        /// <summary>
        /// The diamond milestone is centred at (29, 25), and its right point touches x = 32, the
        /// canvas edge.
        /// </summary>
        private static void DrawGanttIcon(Graphics g)
        {
            using (var pen = new Pen(AxisGray, 1f))
                g.DrawLine(pen, 2, 5, 30, 5);
            FillRect(g, Blue, 3, 8, 12, 5);
            FillRect(g, Blue, 9, 15, 14, 5);
            FillRect(g, Blue, 17, 22, 10, 5);
            using (var d = new SolidBrush(Dark))
                g.FillPolygon(d, new[] { new Point(29, 22), new Point(32, 25), new Point(29, 28), new Point(26, 25) });
        }

        /// <summary>
        /// The baseline is drawn before the polyline, so the dark line sits over both the columns
        /// and the axis.
        /// </summary>
        private static void DrawCombinationIcon(Graphics g)
        {
            FillRect(g, Blue, 4, 14, 6, 14);
            FillRect(g, LightBlue, 14, 9, 6, 19);
            FillRect(g, Blue, 24, 17, 6, 11);
            Baseline(g);
            using (var pen = new Pen(Dark, 2.2f))
                g.DrawLines(pen, new[] {
                    new Point(4, 19), new Point(12, 7), new Point(21, 13), new Point(29, 4)
                });
        }

        /// <summary>
        /// Columns 8, 14 and 6 units wide sit side by side from x = 2 to 30, and each stack's
        /// segments meet without gaps, e.g. 17 + 11 = 28, 9 + 8 = 17 and 4 + 5 = 9 in the first
        /// column.
        /// </summary>
        private static void DrawMekkoIcon(Graphics g)
        {
            FillRect(g, Blue, 2, 17, 8, 11);
            FillRect(g, LightBlue, 2, 9, 8, 8);
            FillRect(g, Dark, 2, 4, 8, 5);
            FillRect(g, Blue, 10, 13, 14, 15);
            FillRect(g, LightBlue, 10, 6, 14, 7);
            FillRect(g, Blue, 24, 20, 6, 8);
            FillRect(g, LightBlue, 24, 11, 6, 9);
            FillRect(g, Dark, 24, 5, 6, 6);
            Baseline(g);
        }

        /// <summary>
        /// Mirror of WaterfallUp: the dark total bar comes first and each falling step starts where
        /// the previous one ended, e.g. the light bar spanning 6 to 14 is followed by one starting
        /// at 14.
        /// </summary>
        private static void DrawWaterfallDown(Graphics g)
        {
            FillRect(g, Dark, 2, 6, 5, 22);
            FillRect(g, LightBlue, 9, 6, 5, 8);
            FillRect(g, LightBlue, 16, 14, 5, 7);
            FillRect(g, Blue, 25, 21, 5, 7);
            using (var dash = new Pen(AxisGray, 1f))
            {
                g.DrawLine(dash, 7, 6, 9, 6);
                g.DrawLine(dash, 14, 14, 16, 14);
                g.DrawLine(dash, 21, 21, 25, 21);
            }
            Baseline(g);
        }

        /// <summary>
        /// White base, then a blue quarter from 12 o'clock sweeping 90° clockwise, then the ring
        /// last so its 2-unit edge covers the seams of both fills.
        /// </summary>
        private static void DrawHarveyBallIcon(Graphics g)
        {
            using (var white = new SolidBrush(Color.White))
                g.FillEllipse(white, 2, 2, 28, 28);
            using (var blue = new SolidBrush(Blue))
                g.FillPie(blue, 2, 2, 28, 28, -90, 90);
            using (var ring = new Pen(Blue, 2f))
                g.DrawEllipse(ring, 2, 2, 28, 28);
        }

        /// <summary>
        /// FillRounded turns the 14 × 32 housing into a pill with radius 7, and the three 10-unit
        /// lights stack at y = 1, 11 and 21 without overlapping.
        /// </summary>
        private static void DrawTrafficLightIcon(Graphics g)
        {
            using (var body = new SolidBrush(TrafficHousing))
                FillRounded(g, body, 9, 0, 14, 32);
            using (var red = new SolidBrush(TrafficRed))
                g.FillEllipse(red, 11, 1, 10, 10);
            using (var yellow = new SolidBrush(TrafficYellow))
                g.FillEllipse(yellow, 11, 11, 10, 10);
            using (var green = new SolidBrush(TrafficGreen))
                g.FillEllipse(green, 11, 21, 10, 10);
        }

        /// <summary>
        /// Two stars centred at x = 8 and 24: the first is filled green, the second in the
        /// empty-track grey, and both get the same outline.
        /// </summary>
        private static void DrawEvaluationIcon(Graphics g)
        {
            float[] xs = new[] { 8f, 24f };
            for (int i = 0; i < xs.Length; i++)
            {
                var points = StarPoints(xs[i], 16, 7, 3);
                Color fill = i == 0 ? EvaluationGreen : TrackGray;
                using (var b = new SolidBrush(fill))
                    g.FillPolygon(b, points);
                using (var pen = new Pen(AxisGray, 1.5f))
                    g.DrawPolygon(pen, points);
            }
        }

        /// <summary>
        /// Returns ten vertices alternating between outerR and innerR, stepping 36° from straight
        /// up (−90°, since y grows downward); for StarPoints(8, 16, 7, 3) the first point is (8, 9)
        /// and the second lies 3 units out at −54°, about (9.76, 13.57).
        /// </summary>
        private static PointF[] StarPoints(float cx, float cy, float outerR, float innerR)
        {
            var points = new PointF[10];
            for (int i = 0; i < 10; i++)
            {
                double angle = -Math.PI / 2 + i * Math.PI / 5;
                float r = (i % 2 == 0) ? outerR : innerR;
                points[i] = new PointF(cx + (float)(r * Math.Cos(angle)), cy + (float)(r * Math.Sin(angle)));
            }
            return points;
        }

        /// <summary>
        /// The outline is the 2, 9, 28 × 14 track grown by 1.3 per side (about 0.7, 7.7, 30.6 ×
        /// 16.6); the blue fill covers the left 17 of the track's 28 units.
        /// </summary>
        private static void DrawPercentBarIcon(Graphics g)
        {
            using (var outline = new SolidBrush(IconOutline))
                FillRounded(g, outline, 0.70000005f, 7.7f, 30.6f, 16.6f);
            using (var track = new SolidBrush(TrackGray))
                FillRounded(g, track, 2, 9, 28, 14);
            using (var fill = new SolidBrush(Blue))
                FillRounded(g, fill, 2, 9, 17, 14);
        }

        /// <summary>
        /// The outlines are the track shapes grown by 1.3 per side: stem 12, 2, 8 × 18 becomes
        /// 10.7, 0.7, 10.6 × 20.6 and bulb 8, 16, 16 becomes 6.7, 14.7, 18.6. The blue level fills
        /// the stem from y = 11 down and a 12-unit bulb inside the 16-unit track.
        /// </summary>
        private static void DrawThermometerIcon(Graphics g)
        {
            using (var outline = new SolidBrush(IconOutline))
            {
                FillRounded(g, outline, 10.7f, 0.70000005f, 10.6f, 20.6f);
                g.FillEllipse(outline, 6.7f, 14.7f, 18.6f, 18.6f);
            }
            using (var track = new SolidBrush(TrackGray))
            {
                FillRounded(g, track, 12, 2, 8, 18);
                g.FillEllipse(track, 8, 16, 16, 16);
            }
            using (var blue = new SolidBrush(Blue))
            {
                FillRounded(g, blue, 12, 11, 8, 9);
                g.FillEllipse(blue, 10, 18, 12, 12);
            }
        }

        /// <summary>
        /// The radius is half the shorter side, so the short ends become full semicircles; a 28 ×
        /// 14 track gets r = 7, and a square input gives a circle. Arcs are added clockwise from
        /// the top-left corner, and CloseFigure joins them so the straight edges form between
        /// consecutive arcs.
        /// </summary>
        private static void FillRounded(Graphics g, Brush brush, float x, float y, float w, float h)
        {
            float r = Math.Min(w, h) / 2f;
            using (var path = new GraphicsPath())
            {
                path.AddArc(x, y, r * 2, r * 2, 180, 90);
                path.AddArc(x + w - r * 2, y, r * 2, r * 2, 270, 90);
                path.AddArc(x + w - r * 2, y + h - r * 2, r * 2, r * 2, 0, 90);
                path.AddArc(x, y + h - r * 2, r * 2, r * 2, 90, 90);
                path.CloseFigure();
                g.FillPath(brush, path);
            }
        }
    }
}
