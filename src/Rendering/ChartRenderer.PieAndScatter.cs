/*
 * Draws pie, donut, scatter and bubble charts as native PowerPoint shapes and text frames on the
 * slide held by Ctx. DrawPie turns the first series into wedges that start at the top and run
 * around the centre, each followed by its value and category labels; a donut is the same pie with
 * a white oval drawn last over the centre. DrawScatter makes one point per series, fixes axis
 * ranges and a plot rectangle in a ScatterPlot, then draws gridlines, axes, axis titles, markers
 * and name labels in that order. Data shapes are passed to c.Track with a "cell:index:0" key, and
 * labels are registered through Editable.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Bririto.Addin.Model;
using Bririto.Addin.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace Bririto.Addin.Rendering
{
    /// Native editable rendering: styled native shapes per data segment plus native
    /// text for values, category and series labels.
    public static partial class ChartRenderer
    {
        private static void DrawPie(Ctx c, ChartModel m, float left, float top, float w, float h,
            bool donut)
        {
            var sty = new Styles(m);
            var s = m.Series[0];
            // The slice count is the shorter of categories and values, but at least 1, so vals[0]
            // always exists for the all-zero fallback below; for example 5 categories and 3 values
            // give 3 slices.
            int n = Math.Max(Math.Min(m.Categories.Count, s.Values.Count), 1);
            var vals = new List<double>();
            double sum = 0;
            for (int si = 0; si < n; si++)
            {
                // Negative values are clamped to zero, so they get no wedge and no labels.
                double v = Math.Max(Val(s, si), 0);
                vals.Add(v);
                sum += v;
            }
            // When every value is zero, the first slice is forced to 1 so it draws as a full
            // circle and the divisions by sum below never divide by zero.
            if (sum <= 0) { vals[0] = 1; sum = 1; }

            bool outside = m.PieLabelsOutside;
            // Labels outside the rim, or category labels, need 46 pt between the rim and the chart
            // edge; otherwise only a 10 pt margin is kept.
            float catSpace = (m.ShowCategoryLabels || outside) ? 46f : 10f;
            float legendH = m.ShowLegend ? LegendHeight(m, CategoryLegendNames(m, n), w) + 4 : 0;
            float dataTop = top + legendH;
            float dataH = h - legendH;
            // With w = 300, dataH = 200 and 46 pt label space, r = 100 - 46 = 54; anything under
            // 15 pt aborts the whole chart.
            float r = Math.Min(w, dataH) / 2f - catSpace;
            if (r < 15) throw new InvalidOperationException("Chart area too small");
            float centreX = left + w / 2f;
            float centreY = dataTop + dataH / 2f;

            // ang is the running total of the values of earlier slices, so each wedge starts where
            // the previous one ended.
            double ang = 0;
            for (int si = 0; si < n; si++)
            {
                // Zero slices add nothing to ang, so skipping them leaves later angles unchanged.
                if (vals[si] <= 0) continue;
                // Angles are in degrees with -90 at the top; values 1 and 3 (sum 4) give the first
                // wedge -90 to 0 and the second 0 to 270.
                double a1 = -90 + ang / sum * 360;
                double a2 = -90 + (ang + vals[si]) / sum * 360;
                ang += vals[si];

                var pie = c.Slide.Shapes.AddShape(MsoAutoShapeType.msoShapePie,
                    centreX - r, centreY - r, 2 * r, 2 * r);
                // A failure to set the wedge angles is ignored, and the pie shape stays as it was
                // created.
                try { pie.Adjustments[1] = (float)a1; pie.Adjustments[2] = (float)a2; }
                catch { }
                // A per-cell fill override for cell (si, 0) wins over the palette colour chosen by
                // slice index.
                string fill = OverrideOr(m, si, 0, Bririto.Addin.Rendering.Palette.SeriesColor(si));
                pie.Fill.Solid();
                pie.Fill.ForeColor.RGB = Bririto.Addin.Rendering.Palette.ToOle(fill);
                pie.Line.Visible = MsoTriState.msoTrue;
                // The 1 pt white outline separates adjacent wedges; ApplyElementBorder runs after
                // it with the category's own border setting.
                pie.Line.ForeColor.RGB = Bririto.Addin.Rendering.Palette.ToOle("#FFFFFF");
                pie.Line.Weight = 1f;
                ApplyElementBorder(pie, CategoryBorderFor(m, si));
                pie.Shadow.Visible = MsoTriState.msoFalse;
                // The key ties the wedge to cell si of series 0.
                c.Track(pie, "cell:" + si + ":0");

                // mid is the wedge's middle angle in radians; its cosine and sine give the
                // direction for both labels, with slide y growing downward.
                double mid = (a1 + a2) / 2.0 * Math.PI / 180.0;
                // Value labels are only drawn for slices of at least 6% of the total, so a 5 out
                // of 100 slice stays unlabelled.
                if (m.ShowValueLabels && vals[si] / sum >= 0.06)
                {
                    double pct = vals[si] / sum * 100.0;
                    // The percentage is formatted with the style's value decimals, and
                    // PercentLabelModes decides how percent and formatted value are combined.
                    string tv = Bririto.Addin.Model.PercentLabelModes.Format(m.PercentLabelMode, pct.ToString("N" + sty.VDec), sty.FmtV(vals[si]));
                    float vsz = SegSize(m, sty, si, 0);
                    float boxH = LabelFrameHeight(vsz);
                    bool vb = SegBoldOver(m, si, 0, sty.VBold);
                    // The frame width is the estimated text width plus 6 pt padding, but never
                    // below 30 pt.
                    float width = Math.Max(EstW(tv, vsz) + 6f, 30f);
                    if (outside)
                    {
                        // Outside labels sit 8 pt beyond the rim; on the right half (cos >= 0) the
                        // frame starts at that point, on the left half it ends there, with the
                        // text aligned toward the pie.
                        float lr = r + 8f;
                        float lx0 = centreX + (float)(Math.Cos(mid) * lr);
                        float ly0 = centreY + (float)(Math.Sin(mid) * lr);
                        bool right = Math.Cos(mid) >= 0;
                        // When a category label is also shown, the value label goes just below the
                        // anchor point, and the category label is raised above it further down.
                        float vy0 = m.ShowCategoryLabels ? ly0 + 1f : ly0 - boxH / 2f;
                        Text(c, tv, right ? lx0 : lx0 - width, vy0,
                            width, boxH, vsz,
                            SegColorOr(m, si, 0, sty.VColorCustom ? sty.VColor : "#404040"),
                            vb,
                            right ? PpParagraphAlignment.ppAlignLeft : PpParagraphAlignment.ppAlignRight,
                            Model.SegmentLabelPositionRules.Feature(si, 0));
                    }
                    else
                    {
                        // Inside labels sit at 62% of the radius on a pie; on a donut they sit at
                        // 76%, inside the ring between the hole edge at 45% and the rim.
                        float lr = donut ? r * 0.76f : r * 0.62f;
                        float tx = centreX + (float)(Math.Cos(mid) * lr);
                        float ty = centreY + (float)(Math.Sin(mid) * lr);
                        // Without a custom value colour, text turns white on dark fills and dark
                        // grey on light ones.
                        string tc = SegColorOr(m, si, 0, sty.VColorCustom ? sty.VColor
                            : (Palette.IsDark(fill) ? "#FFFFFF" : "#404040"));
                        Text(c, tv, tx - width / 2, ty - boxH / 2, width, boxH, vsz, tc,
                            vb, PpParagraphAlignment.ppAlignCenter, Model.SegmentLabelPositionRules.Feature(si, 0));
                    }
                }
                if (m.ShowCategoryLabels)
                {
                    // With outside value labels present, the category label uses the same 8 pt
                    // offset and is shifted up by half a label height plus 1 pt, so the two stack
                    // at one point.
                    bool hasVal = outside && m.ShowValueLabels;
                    float clr = r + (hasVal ? 8f : 6f);
                    float lx = centreX + (float)(Math.Cos(mid) * clr);
                    float ly = centreY + (float)(Math.Sin(mid) * clr);
                    if (hasVal) ly -= sty.LabH / 2f + 1f;
                    bool right = Math.Cos(mid) >= 0;
                    // The frame is 92 pt wide; on the left half it runs from lx - 94 to lx - 2,
                    // mirroring the 2 pt gap on the right half.
                    var lbl = Text(c, Cat(m, si),
                        right ? lx + 2 : lx - 94, ly - sty.CatH / 2f, 92, sty.CatH,
                        CatSize(m, sty, si), CatColor(m, sty, si), CatBold(m, sty, si),
                        right ? PpParagraphAlignment.ppAlignLeft : PpParagraphAlignment.ppAlignRight,
                        CategoryLabelFeature(si));
                    Editable(lbl, ChartTextTarget.Category, si, Cat(m, si));
                }
            }

            // The hole is drawn after all wedges so it covers their centres: a white oval of
            // diameter 0.9 r, centred, tracked without a feature key.
            if (donut)
            {
                var hole = c.Slide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval,
                    centreX - r * 0.45f, centreY - r * 0.45f, r * 0.9f, r * 0.9f);
                hole.Fill.Solid();
                hole.Fill.ForeColor.RGB = Bririto.Addin.Rendering.Palette.ToOle("#FFFFFF");
                hole.Line.Visible = MsoTriState.msoFalse;
                hole.Shadow.Visible = MsoTriState.msoFalse;
                c.Track(hole);
            }
        }

        // ---------- Scatter / Bubble ----------
        private static void DrawScatter(Ctx c, ChartModel m, float left, float top,
            float w, float h, bool bubble)
        {
            // ch carries the axis ranges and plot rectangle that ValueX and ValueY read; they stay
            // unset until the layout below fills them.
            var ch = new ScatterPlot();
            var sty = new Styles(m);
            // Each series supplies X, Y and (for the size) an optional third value;
            // Group drives the legend. Series with fewer than two values are skipped.
            var pts = new List<(string Name, double X, double Y, double Sz, bool Bubble, string Group, string Marker, int InputIndex)>();
            for (int i = 0; i < m.Series.Count; i++)
            {
                var s = m.Series[i];
                // Only the first three values of a series are read: X, Y and a size that defaults
                // to 1 when absent and is clamped to zero or more.
                if (s.Values.Count > 0 && s.Values.Count > 1)
                    pts.Add((s.Name, Val(s, 0), Val(s, 1),
                        Math.Max(RawVal(s, 2) ?? 1, 0), bubble, s.Group,
                        string.IsNullOrWhiteSpace(s.MarkerType) ? "Circle" : s.MarkerType,
                        i));
            }
            // With no usable series, a placeholder point at (1, 1) keeps the Min and Max calls
            // below from running on an empty list; its InputIndex of -1 makes later steps fall
            // back to the point's list index.
            if (pts.Count == 0) pts.Add(("P1", 1, 1, 1, false, null, "Circle", -1));

            var groups = ScatterPointLayout.GroupNames(
                pts.Select(p => p.Group));
            // A legend is only laid out when the points carry at least one group name.
            bool hasLegend = m.ShowLegend && groups.Count > 0;
            // Without a position the legend goes top-left; any position starting with "B" puts it
            // below the plot, anything else above.
            string lp = string.IsNullOrEmpty(m.LegendPos) ? "TL" : m.LegendPos;
            bool bLeg = hasLegend && lp.StartsWith("B");
            float legendH = hasLegend ? LegendHeight(m, groups, w) + 2 : 0;
            float lTop = hasLegend && !bLeg ? legendH : 0;
            float lBot = bLeg ? legendH : 0;
            ch.axX = m.XAxis ?? new AxisStyle();
            ch.axY = m.YAxis ?? new AxisStyle();
            // The X and Y ranges come from the data extremes together with the axis style, and the
            // tick lists are built from those ranges.
            AxisTickGeometry.Range(ch.axX, pts.Min(p => p.X), pts.Max(p => p.X),
                out ch.nxMin, out ch.nxMax);
            AxisTickGeometry.Range(ch.axY, pts.Min(p => p.Y), pts.Max(p => p.Y),
                out ch.nyMin, out ch.nyMax);
            var xticks = AxisTicks(ch.axX, ch.nxMin, ch.nxMax, v => v);
            var yticks = AxisTicks(ch.axY, ch.nyMin, ch.nyMax, v => v);
            bool drawYT = m.ShowYAxis && !string.IsNullOrEmpty(ch.axY.Title);
            bool drawXT = m.ShowXAxis && !string.IsNullOrEmpty(ch.axX.Title);
            float titleYH = drawYT ? 13f : 0f;
            float titleXH = drawXT ? 13f : 0f;
            // Left gutter: 34 pt for Y tick numbers, 6 pt when numbers are hidden, 8 pt when the Y
            // axis is off.
            float lblL = m.ShowYAxis ? (ch.axY.HideNumbers ? 6 : 34f) : 8;
            // Bottom gutter: with X tick numbers and an X title this is 15 + 13 = 28 pt, plus any
            // legend below.
            float lblB = (m.ShowXAxis ? (ch.axX.HideNumbers ? 6 : 15) : 4) + titleXH;
            ch.plotL = left + lblL;
            ch.plotW = w - lblL - 8;
            // The plot starts 10 pt below the top, after a top legend and the Y title band.
            ch.plotT = top + 10 + lTop + titleYH;
            ch.plotB = top + h - lblB - lBot;
            ch.plotH = ch.plotB - ch.plotT;
            // The plot must be at least 10 pt high and wide, or the chart is refused.
            if (ch.plotH < 10 || ch.plotW < 10)
                throw new InvalidOperationException("Chart area too small");
            if (m.ShowGridlines)
            {
                foreach (double gx in xticks)
                {
                    // ValueX and ValueY map data values to slide X and Y inside the plot bounds set
                    // above, so they must run after the bounds are computed.
                    float px = ch.ValueX(gx);
                    StyledGridline(c, m, px, ch.plotT, px, ch.plotB);
                }
                foreach (double gy in yticks)
                {
                    float py2 = ch.ValueY(gy);
                    StyledGridline(c, m, ch.plotL, py2, ch.plotL + ch.plotW, py2);
                }
            }
            if (m.ShowYAxis) DrawYAxisLeft(c, ch.axY, yticks,
                Styles.Suffix(ch.axY.Suffix, m.NumberFormat), left, lblL, ch.plotL, ch.plotT, ch.plotB, ch.ValueY);
            if (m.ShowXAxis) DrawXAxisBottom(c, ch.axX, xticks,
                Styles.Suffix(ch.axX.Suffix, m.NumberFormat), ch.plotL, ch.plotL + ch.plotW, ch.plotB, ch.plotB + 3, ch.ValueX);
            if (drawYT)
            {
                // Font size falls back from the axis setting to the chart-wide size to 8.5 pt.
                float fs = ch.axY.TextSize > 0 ? ch.axY.TextSize : m.GlobalTextSize > 0 ? m.GlobalTextSize : 8.5f;
                string tc = string.IsNullOrEmpty(ch.axY.TextColor) ? "#808080" : ch.axY.TextColor;
                // The Y title is a left-aligned line in its 13 pt band just above the plot, not a
                // rotated label beside the axis.
                var ylb = Text(c, ch.axY.Title, left, top + 10 + lTop, w - 8, titleYH - 1, fs, tc, ch.axY.TextBold, PpParagraphAlignment.ppAlignLeft, "yaxis");
                Editable(ylb, ChartTextTarget.YAxisTitle, 0, ch.axY.Title);
            }
            if (drawXT)
            {
                float fs2 = ch.axX.TextSize > 0 ? ch.axX.TextSize : m.GlobalTextSize > 0 ? m.GlobalTextSize : 8.5f;
                string tc2 = string.IsNullOrEmpty(ch.axX.TextColor) ? "#808080" : ch.axX.TextColor;
                // numPx estimates the height of the X tick-number row as 1.35 times the font size
                // rounded up; 8.5 pt gives 12, so the title starts at plotB + 16.
                float numPx = (float)Math.Ceiling((ch.axX.TextSize > 0 ? ch.axX.TextSize : c.GlobalTextSize > 0 ? c.GlobalTextSize : 8.5f) * 1.35f);
                var xlb = Text(c, ch.axX.Title, ch.plotL, ch.plotB + 3 + numPx + 1, ch.plotW, titleXH - 1, fs2, tc2, ch.axX.TextBold, PpParagraphAlignment.ppAlignCenter, "xaxis");
                Editable(xlb, ChartTextTarget.XAxisTitle, 0, ch.axX.Title);
            }
            // Marker size scaled against the largest point.
            double bubbleMax = ScatterPointLayout.MaxRadius(pts.Select(p => (p.Bubble, p.Sz)));
            for (int pi = 0; pi < pts.Count; pi++)
            {
                var p = pts[pi];
                float cx = ch.ValueX(p.X);
                float cy = ch.ValueY(p.Y);
                float pr = ScatterPointLayout.MarkerRadius(p.Bubble, p.Sz, bubbleMax);
                // Overrides and tracking keys use the series' original index, so skipped series do
                // not shift later points onto the wrong settings.
                int di = p.InputIndex >= 0 ? p.InputIndex : pi;
                string color = OverrideOr(m, di, 0, ScatterPointLayout.GroupColor(p.Group, groups));
                // The bubble flag doubles as the transparency switch, so bubble markers are drawn
                // 20% transparent.
                DrawMarker(c, p.Marker, cx, cy, pr, color, "cell:" + di + ":0", bubble);
                if (m.ShowValueLabels)
                {
                    var vsz = SegSize(m, sty, di, 0);
                    // Frames stay 13 pt high unless this label's font is larger than the style's
                    // default value size.
                    float boxH = vsz > sty.VSize ? LabelFrameHeight(vsz) : 13f;
                    string pos = Model.SegmentLabelPositionRules.Get(m, di, 0);
                    // Vertical positions center the 70 pt wide frame on the point.
                    float lx;
                    float ly;
                    PpParagraphAlignment vAlign = PpParagraphAlignment.ppAlignLeft;
                    switch (pos)
                    {
                        case "Left":
                            // "Left" ends the 70 pt frame 2 pt before the marker edge: cx = 100
                            // and pr = 5 give lx = 23, so the frame ends at 93.
                            lx = cx - (pr + 2f) - 70f;
                            ly = cy - boxH / 2f;
                            vAlign = PpParagraphAlignment.ppAlignRight;
                            break;
                        case "Up":
                            lx = cx - 35f;
                            // "Up" puts the frame's bottom 2 pt above the marker top; "Down" puts
                            // its top 2 pt below the marker bottom.
                            ly = cy - pr - 2f - boxH;
                            vAlign = PpParagraphAlignment.ppAlignCenter;
                            break;
                        case "Down":
                            lx = cx - 35f;
                            ly = cy + pr + 2f;
                            vAlign = PpParagraphAlignment.ppAlignCenter;
                            break;
                        // "Top" centres the label on the point itself, over the marker.
                        case "Top":
                            lx = cx - 35f;
                            ly = cy - boxH / 2f;
                            vAlign = PpParagraphAlignment.ppAlignCenter;
                            break;
                        default:
                            // Any other position, including none, places the label 2 pt to the
                            // right of the marker.
                            lx = cx + (pr + 2f);
                            ly = cy - boxH / 2f;
                            vAlign = PpParagraphAlignment.ppAlignLeft;
                            break;
                    }
                    var lbl = Text(c, p.Name,
                        lx, ly, 70, boxH, vsz,
                        SegColorOr(m, di, 0, sty.VColor), SegBoldOver(m, di, 0, false),
                        vAlign, Model.SegmentLabelPositionRules.Feature(di, 0));
                    // The label is the series name, registered for editing with the input index,
                    // which is -1 for the placeholder point.
                    Editable(lbl, ChartTextTarget.SeriesName, p.InputIndex, p.Name);
                }
            }
        }
        /// <summary>
        /// Selects a marker look by its display name: "No Marker" draws nothing, stroke markers are
        /// built from Line calls, and pr is the half-size of the marker box.
        /// </summary>
        private static void DrawMarker(Ctx c, string type, float cx, float cy, float pr, string color, string feat, bool bubbleTransparency)
        {
            // Anything unrecognised draws a circle.
            switch (type)
            {
                case "No Marker": break;
                case "Triangle":
                    DrawFilledMarkerShape(c, MsoAutoShapeType.msoShapeIsoscelesTriangle, cx, cy, pr, color, feat, bubbleTransparency); break;
                case "Diamond":
                    DrawFilledMarkerShape(c, MsoAutoShapeType.msoShapeDiamond, cx, cy, pr, color, feat, bubbleTransparency); break;
                case "Square":
                    DrawFilledMarkerShape(c, MsoAutoShapeType.msoShapeRectangle, cx, cy, pr, color, feat, bubbleTransparency); break;
                case "Hollow Circle":
                    DrawHollowMarkerShape(c, MsoAutoShapeType.msoShapeOval, cx, cy, pr, color, feat); break;
                case "Hollow Triangle":
                    DrawHollowMarkerShape(c, MsoAutoShapeType.msoShapeIsoscelesTriangle, cx, cy, pr, color, feat); break;
                case "Hollow Diamond":
                    DrawHollowMarkerShape(c, MsoAutoShapeType.msoShapeDiamond, cx, cy, pr, color, feat); break;
                case "Hollow Square":
                    DrawHollowMarkerShape(c, MsoAutoShapeType.msoShapeRectangle, cx, cy, pr, color, feat); break;
                case "Asterisk":
                    Line(c, cx, cy - pr, cx, cy + pr, color, 1.4f, feat);
                    // The three asterisk strokes are 60 degrees apart; 0.87 and 0.5 are the cosine
                    // and sine of 30 degrees.
                    Line(c, cx - pr * 0.87f, cy - pr * 0.5f, cx + pr * 0.87f, cy + pr * 0.5f, color, 1.4f, feat);
                    Line(c, cx - pr * 0.87f, cy + pr * 0.5f, cx + pr * 0.87f, cy - pr * 0.5f, color, 1.4f, feat);
                    break;
                case "X":
                    Line(c, cx - pr, cy - pr, cx + pr, cy + pr, color, 1.6f, feat);
                    Line(c, cx - pr, cy + pr, cx + pr, cy - pr, color, 1.6f, feat);
                    break;
                case "Plus":
                    Line(c, cx - pr, cy, cx + pr, cy, color, 1.6f, feat);
                    Line(c, cx, cy - pr, cx, cy + pr, color, 1.6f, feat);
                    break;
                case "Long Bar":
                    Line(c, cx - pr, cy, cx + pr, cy, color, 2.2f, feat);
                    break;
                case "Short Bar":
                    // The short bar spans 55% of the long bar's width.
                    Line(c, cx - pr * 0.55f, cy, cx + pr * 0.55f, cy, color, 2.2f, feat);
                    break;
                default:
                    DrawFilledMarkerShape(c, MsoAutoShapeType.msoShapeOval, cx, cy, pr, color, feat, bubbleTransparency); break;
            }
        }
        /// <summary>
        /// Adds a square-boxed shape of side 2 pr centred on the point, solid-filled with a 0.75 pt
        /// white outline, and returns it as tracked.
        /// </summary>
        private static Shape DrawFilledMarkerShape(Ctx c, MsoAutoShapeType type, float cx, float cy, float pr, string color, string feat, bool bubbleTransparency)
        {
            var sp = c.Slide.Shapes.AddShape(type,
                cx - pr, cy - pr, pr * 2, pr * 2);
            sp.Fill.Solid();
            sp.Fill.ForeColor.RGB = Bririto.Addin.Rendering.Palette.ToOle(color);
            if (bubbleTransparency)
            {
                sp.Fill.Transparency = 0.2f;
            }
            sp.Line.Visible = MsoTriState.msoTrue;
            sp.Line.ForeColor.RGB = Bririto.Addin.Rendering.Palette.ToOle("#FFFFFF");
            sp.Line.Weight = 0.75f;
            sp.Shadow.Visible = MsoTriState.msoFalse;
            return c.Track(sp, feat);
        }
        /// <summary>
        /// Hollow markers have no fill and a 1.5 pt outline in the point colour, so the
        /// transparency switch does not apply to them.
        /// </summary>
        private static Shape DrawHollowMarkerShape(Ctx c, MsoAutoShapeType type, float cx, float cy, float pr, string color, string feat)
        {
            var sp = c.Slide.Shapes.AddShape(type,
                cx - pr, cy - pr, pr * 2, pr * 2);
            sp.Fill.Visible = MsoTriState.msoFalse;
            sp.Line.Visible = MsoTriState.msoTrue;
            sp.Line.ForeColor.RGB = Bririto.Addin.Rendering.Palette.ToOle(color);
            sp.Line.Weight = 1.5f;
            sp.Shadow.Visible = MsoTriState.msoFalse;
            return c.Track(sp, feat);
        }

        /// <summary>
        /// Per-drawing plot state of DrawScatter: both axes, their ranges and the plot rectangle.
        /// ValueX and ValueY map data values to slide X and Y on those ranges; a scatter plot is
        /// never reversed.
        /// </summary>
        sealed class ScatterPlot
        {
            public AxisStyle axX;
            public AxisStyle axY;
            /// <summary>
            /// The axis ranges are written by AxisTickGeometry.Range and may extend past the data
            /// extremes.
            /// </summary>
            public double nxMin;
            public double nxMax;
            public double nyMin;
            public double nyMax;
            /// <summary>
            /// Plot rectangle in slide points; plotB is the bottom edge, and plotH is plotB minus
            /// plotT.
            /// </summary>
            public float plotL;
            public float plotW;
            public float plotT;
            public float plotB;
            public float plotH;

            /// <summary>
            /// The X span is passed as nxMax - nxMin together with the plot's left edge and width.
            /// </summary>
            public float ValueX(double x)
                => (float)ValueAxisOrientation.BarX(x, nxMin, nxMax - nxMin, plotL, plotW, false);

            /// <summary>
            /// Y maps between plotT and plotB with the same unreversed setting as X.
            /// </summary>
            public float ValueY(double y)
                => (float)ValueAxisOrientation.ColumnY(y, nyMin, nyMax - nyMin, plotT, plotB, false);
        }
    }
}
