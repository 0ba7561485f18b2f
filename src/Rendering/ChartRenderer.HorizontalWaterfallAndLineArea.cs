/*
 * Draws two chart types onto a PowerPoint slide through the drawing context: a horizontal
 * waterfall, and line, area and stacked-area charts chosen by a mode number. Each method reserves
 * room for the legend, labels and axis, and derives a value range from the data. It throws if the
 * remaining plot is smaller than the default bar thickness. A local function ties every value to
 * the computed range and plot edges. Bars or freeform shapes are drawn first. Value and total
 * labels are collected into a list and laid out together by DrawSmartLabels once the shapes exist.
 */
using Bririto.Addin.Model;
using Bririto.Addin.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;

namespace Bririto.Addin.Rendering
{
    public static partial class ChartRenderer
    {
        /// <summary>
        /// Each row comes from WaterfallLayout.Build and is drawn as a bar spanning From to To. The
        /// down flag is passed both to that build and to SegmentMovement, so the row layout and the
        /// stacked segments follow the same convention.
        /// </summary>
        static void DrawWaterfallHorizontal(Ctx c, ChartModel m, float left, float top, float w, float h, bool down)
        {
            var st = new Styles(m); int n = m.Series.Count, cats = m.Categories.Count;
            // The legend needs at least one series and ShowLegend. An empty position falls back to
            // "TL". Any position starting with "B" puts the legend below the plot; every other
            // position puts it above.
            bool top_legend = n > 0 && m.ShowLegend; string lp = string.IsNullOrEmpty(m.LegendPos) ? "TL" : m.LegendPos;
            bool bottom_legend = top_legend && lp.StartsWith("B"); float legend_h = SeriesLegendHeight(m, w);
            // Only the edge that holds the legend is reserved, at the legend height plus a 2pt
            // gap.
            float top_reserve = top_legend && !bottom_legend ? legend_h + 2f : 0f;
            float bottom_legend_reserve = bottom_legend ? legend_h + 2f : 0f;
            var rows = WaterfallLayout.Build(m, down); int count = rows.Count;
            // The category column is as wide as the largest CatSize over the rows, clamped to
            // 28..130. DefaultIfEmpty keeps Max from throwing when there are no rows. Without
            // category labels the column is a 4pt strip.
            float catW = m.ShowCategoryLabels ? Clamp(rows.Select(r => CatSize(m, st, r.CategoryIndex)).DefaultIfEmpty(0).Max(), 28, 130) : 4;
            float right_pad = m.ShowValueLabels || m.ShowTotals ? 40f : 6f;
            // Both extremes start at 0, so zero is always inside the range. For example, rows
            // spanning 40..100 give rawMin 0 and rawMax 100.
            double rawMin = 0, rawMax = 0; foreach (var r in rows) { rawMax = Math.Max(rawMax, Math.Max(r.From, r.To)); rawMin = Math.Min(rawMin, Math.Min(r.From, r.To)); }
            var ax = m.YAxis ?? new AxisStyle(); AxisTickGeometry.Range(ax, rawMin, rawMax, out double minV, out double maxV); double range = maxV - minV;
            // Ticks are null unless the axis or the gridlines are shown. The tick loop further
            // down runs only under ShowYAxis, so it never sees null.
            var ticks = m.ShowYAxis || m.ShowGridlines ? AxisTicks(ax, minV, maxV, v => v) : null; string suf = Styles.Suffix(ax.Suffix, m.NumberFormat);
            // The axis band is 0 without an axis, 6 for tick marks only when numbers are hidden,
            // and 15 with numbers.
            float axisLabelH = !m.ShowYAxis ? 0 : ax.HideNumbers ? 6 : 15;
            bool reversed = ValueAxisOrientation.IsReversed(m); bool anyRuleValid = false;
            // One valid level-difference rule is enough to reserve caption room here and to draw
            // the annotations after the loop.
            foreach (var rule in LevelDifferenceRules.All(m)) { if (ChartFeatureRules.Valid(rule, m)) { anyRuleValid = true; break; } }
            float arrow_reserve = anyRuleValid ? LevelDifferenceCaptionRoom(c) : 0f;
            float plotL = (float)ValueAxisOrientation.BarPlotLeft(left, catW, right_pad + arrow_reserve, reversed);
            float plotW = w - catW - right_pad - arrow_reserve;
            float areaTop = top + top_reserve + 4; float areaBottom = top + h - 4 - bottom_legend_reserve - axisLabelH;
            // With annotations, both ends of the track are inset by OuterStopReserve. That reserve
            // depends on the area height, the row count and the bar width fraction.
            float out_reserve = anyRuleValid ? (float)LevelDifferenceLayout.OuterStopReserve(areaBottom - areaTop, count, 1, WidthPct(m, .62f)) : 0f;
            float topTrack = areaTop + out_reserve; float botTrack = areaBottom - out_reserve; float totalH = botTrack - topTrack;
            // A negative height or width from over-large reserves also fails this check.
            if (totalH < GanttBarDefaultThickness || plotW < GanttBarDefaultThickness) throw new InvalidOperationException("Chart area too small");
            float zeroX = ValueX(0); if (m.ShowGridlines) DrawVerticalGridlines(c, m, ticks, topTrack, botTrack, plotL, plotL + plotW, ValueX);
            var valueLines = ValueLineItems(m);
            // Rows share the track equally, and each bar takes the WidthPct fraction of its row,
            // centred. For example, totalH 200 with 4 rows gives rowH 50, barH 31 and a 9.5pt
            // offset above each bar.
            float rowH = totalH / count; float barH = rowH * WidthPct(m, .62f);
            var smartLabels = new List<SmartLabel>();
            // Bar tops, bottoms and end-value X positions are kept per row so that the
            // level-difference geometry can be built after the loop.
            var rowTop = new float[count]; var rowBottom = new float[count]; var totalXValues = new float[count];
            for (int i = 0; i < count; i++)
            {
                var row = rows[i]; float y = topTrack + i * rowH + (rowH - barH) / 2;
                // The larger value maps to maxValueX and the smaller to minValueX. Which of the two
                // lies further left depends on the axis direction, so smallV and largeV take their
                // min and max.
                float maxValueX = ValueX(Math.Max(row.From, row.To)), minValueX = ValueX(Math.Min(row.From, row.To));
                // occupiedEndX is the bar edge in the axis's increasing direction, which is where
                // the total label is placed outside the bar.
                float smallV = Math.Min(maxValueX, minValueX), largeV = Math.Max(maxValueX, minValueX); float occupiedEndX = reversed ? smallV : largeV;
                rowTop[i] = y; rowBottom[i] = y + barH; totalXValues[i] = ValueX(row.To);
                // A non-total row with several series is split into one segment per series. Each
                // segment starts where the previous one ended. Missing values and values within
                // 1e-12 of zero are skipped and do not advance the start. Widths are floored at
                // GrowthLeaderWeight so a tiny segment stays visible.
                if (n > 1 && row.CategoryIndex >= 0 && !row.IsCalculatedTotal) { double segStart = row.From; for (int s = 0; s < n; s++) { var rv = RawVal(m.Series[s], row.CategoryIndex); if (!rv.HasValue || Math.Abs(rv.Value) < 1e-12) continue; double movement = WaterfallLayout.SegmentMovement(rv.Value, down, m.WaterfallTotals?.Count > 0); float va = ValueX(Math.Max(segStart, segStart + movement)), vb = ValueX(Math.Min(segStart, segStart + movement)); float sl = Math.Min(va, vb), sr = Math.Max(va, vb); string cc = CellColorFor(m, row.CategoryIndex, s); Rect(c, sl, y, Math.Max(sr - sl, GrowthLeaderWeight), barH, cc, true, "cell:" + row.CategoryIndex + ":" + s, SeriesBorderFor(m, s)); if (m.ShowValueLabels) PlaceValueLabel("waterfall-h:" + i + ":" + s, row.CategoryIndex, s, st.FmtV(rv.Value), sl, y, sr - sl, cc, 1); segStart += movement; } }
                else
                {
                    // Single-bar rows are coloured by kind: rises and falls get their own palette
                    // colours, and anything else gets the total colour.
                    string color = row.Kind == WaterfallSegmentKind.Rise ? Palette.Increase : row.Kind == WaterfallSegmentKind.Fall ? Palette.Decrease : Palette.Total;
                    // A row with a negative category index maps to index cats, one past the last
                    // category. That index is used for the colour override lookup and for the
                    // shape tag.
                    int targetCat = row.CategoryIndex < 0 ? cats : row.CategoryIndex;
                    // Calculated totals use their own series index, clamped to at least 0. All
                    // other single bars use series 0.
                    int targetSeries = row.IsCalculatedTotal ? Math.Max(row.SeriesIndex, 0) : 0;
                    string fill = OverrideOr(m, targetCat, targetSeries, color);
                    Rect(c, smallV, y, Math.Max(largeV - smallV, GrowthLeaderWeight), barH, fill, false, "cell:" + (row.CategoryIndex < 0 ? cats : row.CategoryIndex) + ":" + targetSeries, SeriesBorderFor(m, targetSeries));
                    if (m.ShowValueLabels)
                    {
                        var labelValues = WaterfallLabelRules.SegmentValues(m, row);
                        // The label shows the first value from WaterfallLabelRules. If there is
                        // none, it falls back to the row's movement; for example, From 100 and To
                        // 70 gives -30.
                        double sourceSegmentValue = labelValues.Count > 0 ? labelValues[0].Value : row.To - row.From;
                        PlaceValueLabel("waterfall-h:" + i + ":" + targetSeries, row.CategoryIndex, targetSeries, st.FmtV(sourceSegmentValue), smallV, y, largeV - smallV, fill, row.IsCalculatedTotal ? 3 : 1);
                    }
                }
                if (m.ShowTotals)
                {
                    // Series -1 selects category-level total styling rather than a series cell.
                    int targetCategory = row.CategoryIndex; float totSize = TotSize(m, st, targetCategory, -1); float totalLabelH = LabelFrameHeight(totSize);
                    string totalText = st.FmtT(WaterfallLabelRules.TotalValue(m, row)); string totalFeature = TotalLabelFeature(targetCategory, -1);
                    // The 60pt-wide total frame sits just beyond the bar's far end. Its text is
                    // aligned toward the bar, to the right when the axis is reversed. The frame is
                    // registered as editable with its text.
                    MarkLabelValueEditable(c, Text(c, totalText, (float)ValueAxisOrientation.OutsideLabelLeft(occupiedEndX, 60, reversed), y + barH / 2 - totalLabelH / 2, 60, totalLabelH, totSize, TotColor(m, st, targetCategory, -1), TotBold(m, st, targetCategory, -1), reversed ? PpParagraphAlignment.ppAlignRight : PpParagraphAlignment.ppAlignLeft, totalFeature), totalFeature, totalText);
                }
                // The category label is centred on the row slot, not on the bar, inside the
                // category column. Its alignment pushes the text toward the plot.
                if (m.ShowCategoryLabels) Editable(Text(c, row.Category, (float)ValueAxisOrientation.CategoryLabelLeft(left, plotL, plotW, reversed), topTrack + i * rowH + rowH / 2 - st.CatH / 2, catW - 4, st.CatH, CatSize(m, st, row.CategoryIndex), CatColor(m, st, row.CategoryIndex), CatBold(m, st, row.CategoryIndex), reversed ? PpParagraphAlignment.ppAlignLeft : PpParagraphAlignment.ppAlignRight, CategoryLabelFeature(row.CategoryIndex)), ChartTextTarget.Category, row.CategoryIndex, row.Category, null);
                // A connector runs at the row's end value from the bottom of this bar to the top
                // of the next one. The last row has no successor, so it gets no connector.
                if (i < count - 1)
                {
                    float endValueX = ValueX(row.To);
                    Line(c, endValueX, y + barH, endValueX, topTrack + (i + 1) * rowH + (rowH - barH) / 2, "#999999", GrowthLeaderWeight);
                }
            }
            // Labels are laid out only after every bar exists. Their bounds extend across the
            // right pad on whichever side the values grow toward.
            DrawSmartLabels(c, smartLabels, reversed ? plotL - right_pad : plotL, top + top_reserve, reversed ? plotL + plotW : plotL + plotW + right_pad, botTrack);
            // The zero line is drawn after the bars so it stays visible over them.
            Line(c, zeroX, topTrack, zeroX, botTrack, "#808080", 1f);
            if (m.ShowYAxis)
            {
                Line(c, plotL, botTrack, plotL + plotW, botTrack, "#808080", 1f, "yaxis");
                // Ticks more than 1pt outside the plot are skipped. Each label is 80pt wide and
                // centred on its tick.
                foreach (double tv in ticks) { float tx = ValueX(tv); if (tx < plotL - 1 || tx > plotL + plotW + 1) continue; if (ax.Ticks) Line(c, tx, botTrack, tx, botTrack + 3, "#808080", 1f, "yaxis"); Text(c, tv.ToString("N" + ax.Decimals) + suf, tx - 40, botTrack + 3, 80, 12, GanttAnnotationTextSize, "#808080", false, PpParagraphAlignment.ppAlignCenter, "yaxis"); }
            }
            if (anyRuleValid)
            {
                // The geometry receives each row's bar top, bottom, end X and slot centre,
                // measured on the same track as the bars.
                var geometry = new LevelDifferencePlotGeometry(LevelDifferenceOrientation.Horizontal, count, 0, 1, barH);
                for (int i = 0; i < count; i++) geometry.SetCategory(i, rowTop[i], rowBottom[i], totalXValues[i], topTrack + i * rowH + rowH / 2);
                DrawAnnotationAnchorMarkers(c, geometry);
                DrawLevelDifferences(c, m, LevelDifferenceRules.All(m), geometry, true, topTrack, totalH, left, top, w, h);
            }
            // Value lines use the same ValueX mapping, and a value-line map built from the same
            // range, edges and orientation.
            ValueLinesDownPlot(c, m, valueLines, ValueX, BarValueLineMap(minV, range, plotL, plotW, reversed, m, false), plotL, plotW, topTrack, botTrack);
            ValueLineLabelsDownPlot(c, m, valueLines, ValueX, reversed, plotL, plotW, topTrack, botTrack, 50f, 52f);

            // A value maps onto the same minV/range scale, plot edges and orientation as the
            // axis, the gridlines and the value-line map.
            float ValueX(double value)
                => (float)ValueAxisOrientation.BarX(value, minV, range, plotL, plotW, reversed);

            // A segment's value label, placed on the bar the way the bar chart places its own.
            void PlaceValueLabel(string id, int category, int series, string text,
                float start, float y, float length, string fill, int priority)
            {
                float size = SegSize(m, st, category, series);
                smartLabels.Add(HorizontalSegmentLabel(m, category, series, id, text,
                    start, y, length, barH, Clamp(EstW(text, size), 28, 58), LabelFrameHeight(size), size,
                    SegmentLabelInk(m, st, category, series, fill), SegmentLabelOutsideInk(m, st, category, series),
                    SegBold(m, st, category, series), priority));
            }
        }

        /// <summary>
        /// Mode 2 is a stacked area and mode 1 a plain area. Any other mode draws lines.
        /// </summary>
        static void DrawLineArea(Ctx c, ChartModel m, float left, float top, float w, float h, int mode)
        {
            int cats = m.Categories.Count, n = m.Series.Count; var st = new Styles(m);
            // Percent scaling applies only to stacked areas. It is validated before any sums are
            // taken.
            bool percent = mode == 2 && m.ShowAsPercent;
            if (percent) PercentStacking.Validate(m);
            // Unlike the waterfall, the legend here needs more than one series.
            bool top_legend = n > 1 && m.ShowLegend; string lp = string.IsNullOrEmpty(m.LegendPos) ? "TL" : m.LegendPos;
            bool bottom_legend = top_legend && lp.StartsWith("B"); float legend_h = SeriesLegendHeight(m, w);
            float top_reserve = top_legend && !bottom_legend ? legend_h + 2f : 0f;
            float bottom_legend_reserve = bottom_legend ? legend_h + 2f : 0f;
            // Headroom above the plot fits the taller of a value label and a total label plus 3pt
            // when either is shown, and 6pt otherwise.
            float topOut = (m.ShowValueLabels || (mode == 2 && m.ShowTotals)) ? Math.Max(st.LabH, st.TotalH) + 3 : 6;
            float catRoom = m.ShowCategoryLabels ? st.CatH + 3 : 4;
            double rawMin = 0, rawMax = 0;
            for (int j = 0; j < cats; j++)
            {
                if (mode == 2)
                {
                    // Stack heights sum percentages in percent mode. Otherwise they sum values
                    // with negatives clamped to 0, so 30, -10 and 20 give 50. rawMin therefore
                    // stays 0 for stacks.
                    double sum = 0; for (int s = 0; s < n; s++) sum += percent ? PercentStacking.Percentage(m, s, j) : Math.Max(Val(m.Series[s], j), 0);
                    rawMax = Math.Max(rawMax, sum);
                }
                else foreach (var s in m.Series)
                { double v = Val(s, j); rawMax = Math.Max(rawMax, v); rawMin = Math.Min(rawMin, v); }
            }
            var ax = m.YAxis ?? new AxisStyle(); double minV, maxV;
            // The percent axis is fixed at 0..100, ignoring the axis style's range.
            if (percent) { minV = 0; maxV = 100; }
            else AxisTickGeometry.Range(ax, rawMin, rawMax, out minV, out maxV);
            double range = maxV - minV;
            // The gutter width is computed from the tick labels and suffix, and the suffix is "%"
            // in percent mode.
            var ticks = m.ShowYAxis || m.ShowGridlines ? AxisTicks(ax, minV, maxV, v => v) : null; string suf = percent ? "%" : Styles.Suffix(ax.Suffix, m.NumberFormat); float axisLabelW = AxisGutterWidth(m, ax, ticks, suf);
            var valueLines = ValueLineItems(m); float suffixPad = ValueLineSuffixPad(m, valueLines, w);
            float plotL = left + axisLabelW; float plotW = w - axisLabelW - suffixPad;
            float plotTop = top + top_reserve + topOut, plotBottom = top + h - catRoom - bottom_legend_reserve;
            float plotH = plotBottom - plotTop;
            if (plotH < GanttBarDefaultThickness || plotW < GanttBarDefaultThickness) throw new InvalidOperationException("Chart area too small");
            // Areas close down to this zero baseline, and the axis line is drawn along it.
            float y0 = ValueY(0);
            // Max(cats, 1) keeps the slot width finite when there are no categories.
            float slotW = plotW / Math.Max(cats, 1); var smallLabels = new List<SmartLabel>();
            if (m.ShowGridlines) DrawHorizontalGridlines(c, m, ticks, plotL, plotL + plotW, plotTop, plotBottom, ValueY);
            // Area shapes need at least two categories. With fewer, both area modes fall through
            // to the line branch, which then draws only value labels.
            if (mode == 2 && cats >= 2)
            {
                var layout = StackedAreaLayout.Build(m, percent); var upper = new double[n, cats];
                for (int j = 0; j < cats; j++) for (int s = 0; s < n; s++) upper[s, j] = layout[j].Upper[s];
                // Each area is filled from its upper edge down to the baseline, not down to the
                // series beneath it. Drawing from the last series to the first leaves earlier
                // series on top, covering that overlap.
                for (int s = n - 1; s >= 0; s--)
                {
                    var b = c.Slide.Shapes.BuildFreeform(MsoEditingType.msoEditingAuto, CategoryX(0), ValueY(upper[s, 0]));
                    for (int j = 1; j < cats; j++) b.AddNodes(MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingAuto, CategoryX(j), ValueY(upper[s, j]), 0, 0, 0, 0);
                    // These nodes close the polygon: down to the baseline at the last category,
                    // across to the first, then back up to the start point.
                    b.AddNodes(MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingAuto, CategoryX(cats - 1), y0, 0, 0, 0, 0); b.AddNodes(MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingAuto, CategoryX(0), y0, 0, 0, 0, 0); b.AddNodes(MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingAuto, CategoryX(0), ValueY(upper[s, 0]), 0, 0, 0, 0);
                    var sh = b.ConvertToShape(); sh.Fill.Solid(); sh.Fill.ForeColor.RGB = Palette.ToOle(SColor(m, s)); sh.Line.Visible = MsoTriState.msoFalse; sh.Shadow.Visible = MsoTriState.msoFalse; c.Track(sh, "legendswatch:" + s);
                }
                if (m.ShowValueLabels) for (int j = 0; j < cats; j++) for (int s = 0; s < n; s++)
                    {
                        double segment = layout[j].Segments[s]; float value = ValueY(upper[s, j]), lower = ValueY(layout[j].Lower[s]);
                        // The frame is the estimated text width plus 4, kept at least 28 and at
                        // most the larger of text width plus 6 and 58.
                        string txt = FmtStackLabel(m, st, segment, RawVal(m.Series[s], j), percent); float size = SegSize(m, st, j, s); float tw = Clamp(EstW(txt, size) + 4, 28, Math.Max(EstW(txt, size) + 6, 58));
                        float allowed = Math.Max(slotW * .72f, GrowthLeaderWeight); float tx = CategoryX(j) - allowed / 2; float halfTw = tw / 2;
                        // At the ends, the 72%-of-slot frame is pushed inward by half the text
                        // width. For example, allowed 40, tw 30 and a first X of 100 give tx =
                        // max(80, 95) = 95.
                        if (j == 0) tx = Math.Max(tx, CategoryX(0) + halfTw - allowed / 2); else if (j == cats - 1) tx = Math.Min(tx, CategoryX(cats - 1) - halfTw - allowed / 2);
                        string seriesColor = SColor(m, s);
                        // Priority adds 1 for a segment of 10 or more and 1 for the last category.
                        smallLabels.Add(VerticalSegmentLabel(m, j, s, "stack-area:" + j + ":" + s, txt, tx, value, allowed, Math.Max(lower - value, GrowthLeaderWeight), tw, LabelFrameHeight(size), size, SegmentLabelInk(m, st, j, s, seriesColor), SegmentLabelOutsideInk(m, st, j, s), SegBold(m, st, j, s), (segment >= 10 ? 1 : 0) + (j == cats - 1 ? 1 : 0)));
                    }
                if (m.ShowTotals && n > 0) for (int j = 0; j < cats; j++)
                    {
                        // In percent mode, any positive total reads "100%" and anything else reads
                        // "0%".
                        double total = layout[j].Total; string txt = percent && total > 0 ? "100%" : percent ? "0%" : st.FmtT(total);
                        float totalSize = TotSize(m, st, j, -1);
                        float totalH = LabelFrameHeight(totalSize);
                        float tw = Clamp(EstW(txt, totalSize), 32, 62);
                        // The total sits 1pt above the top of its stack and is anchored there.
                        smallLabels.Add(new SmartLabel { Id = "stack-area-total:" + j, Text = txt, AnchorX = CategoryX(j), AnchorY = ValueY(total), DesiredX = CategoryX(j) - tw / 2, DesiredY = ValueY(total) - totalH - 1, Width = tw, Height = totalH, Size = totalSize, Color = TotColor(m, st, j, -1), Bold = TotBold(m, st, j, -1), Feature = TotalLabelFeature(j, -1), Priority = TotalLabelPriority });
                    }
            }
            else if (mode == 1 && cats >= 2)
            {
                for (int s = n - 1; s >= 0; s--)
                {
                    var b = c.Slide.Shapes.BuildFreeform(MsoEditingType.msoEditingAuto, CategoryX(0), ValueY(Val(m.Series[s], 0)));
                    for (int j = 1; j < cats; j++) b.AddNodes(MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingAuto, CategoryX(j), ValueY(Val(m.Series[s], j)), 0, 0, 0, 0);
                    b.AddNodes(MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingAuto, CategoryX(cats - 1), y0, 0, 0, 0, 0); b.AddNodes(MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingAuto, CategoryX(0), y0, 0, 0, 0, 0); b.AddNodes(MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingAuto, CategoryX(0), ValueY(Val(m.Series[s], 0)), 0, 0, 0, 0);
                    // With several series, 25% transparency lets overlapping areas show through
                    // one another.
                    var sh = b.ConvertToShape(); sh.Fill.Solid(); sh.Fill.ForeColor.RGB = Palette.ToOle(SColor(m, s)); if (n > 1) sh.Fill.Transparency = .25f; sh.Line.Visible = MsoTriState.msoFalse; sh.Shadow.Visible = MsoTriState.msoFalse; c.Track(sh, "legendswatch:" + s);
                }
                // Plain areas get value labels only with a single series.
                if (m.ShowValueLabels && n == 1) for (int j = 0; j < cats; j++) { float y = ValueY(Val(m.Series[0], j)); float size = SegSize(m, st, j, 0); float labelH = LabelFrameHeight(size); smallLabels.Add(new SmartLabel { Id = "area:0:" + j, Text = st.FmtV(Val(m.Series[0], j)), AnchorX = CategoryX(j), AnchorY = y, DesiredX = CategoryX(j) - 30, DesiredY = y - labelH - 2, Width = 60, Height = labelH, Size = size, Color = SegColorOr(m, j, 0, st.VColor), Bold = SegBoldOver(m, j, 0, false), Feature = SegmentLabelPositionRules.Feature(j, 0), Priority = j == cats - 1 ? 2 : 0 }); }
            }
            else
            {
                for (int s = 0; s < n; s++)
                {
                    if (cats >= 2)
                    {
                        var b = c.Slide.Shapes.BuildFreeform(MsoEditingType.msoEditingAuto, CategoryX(0), ValueY(Val(m.Series[s], 0)));
                        for (int j = 1; j < cats; j++) b.AddNodes(MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingAuto, CategoryX(j), ValueY(Val(m.Series[s], j)), 0, 0, 0, 0);
                        // Line shapes are left open and unfilled, so only their 2.25pt outline in
                        // the series colour shows.
                        var sh = b.ConvertToShape(); sh.Fill.Visible = MsoTriState.msoFalse; sh.Line.ForeColor.RGB = Palette.ToOle(SColor(m, s));
                        sh.Line.Weight = 2.25f; ApplyDashStyle(sh,
                            string.IsNullOrWhiteSpace(m.Series[s].LineDashStyle) ? "Solid" : m.Series[s].LineDashStyle);
                        sh.Shadow.Visible = MsoTriState.msoFalse; c.Track(sh, "legendswatch:" + s);
                    }
                    if (m.ShowValueLabels) for (int j = 0; j < cats; j++) { float y = ValueY(Val(m.Series[s], j)); float size = SegSize(m, st, j, s); float labelH = LabelFrameHeight(size); smallLabels.Add(new SmartLabel { Id = "line:" + s + ":" + j, Text = st.FmtV(Val(m.Series[s], j)), AnchorX = CategoryX(j), AnchorY = y, DesiredX = CategoryX(j) - 30, DesiredY = y - labelH - 2, Width = 60, Height = labelH, Size = size, Color = SegColorOr(m, j, s, st.VColor), Bold = SegBoldOver(m, j, s, false), Feature = SegmentLabelPositionRules.Feature(j, s), Priority = j == cats - 1 ? 2 : 0 }); }
                }
            }
            if (m.ShowCategoryLabels)
                for (int j = 0; j < cats; j++) Editable(Text(c, m.Categories[j], plotL + j * slotW, plotBottom + 2, slotW, st.CatH, CatSize(m, st, j), CatColor(m, st, j), CatBold(m, st, j), PpParagraphAlignment.ppAlignCenter, CategoryLabelFeature(j)), ChartTextTarget.Category, j, m.Categories[j], null);

            Line(c, plotL, y0, plotL + plotW, y0, "#808080", 1f);
            // The left axis uses the same ticks, suffix and ValueY mapping as the gridlines.
            if (m.ShowYAxis) DrawYAxisLeft(c, ax, ticks, suf, left, axisLabelW, plotL, plotTop, plotBottom, ValueY);
            ValueLinesAcrossPlot(c, m, valueLines, ValueY, ColumnValueLineMap(minV, range, plotTop, plotBottom, false, m, false), plotL, plotW, plotTop, plotBottom, 0f);
            ValueLineLabelsAcrossPlot(c, m, valueLines, ValueY, plotL, plotW, plotTop, plotBottom, 0f);
            // Labels are laid out last, bounded by the plot plus the suffix pad on the right.
            DrawSmartLabels(c, smallLabels, plotL, top + top_reserve, plotL + plotW + suffixPad, plotBottom);

            // A value maps onto the same minV/range scale and plot edges as the axis; this plot
            // is never reversed.
            float ValueY(double value)
                => (float)ValueAxisOrientation.ColumnY(value, minV, range, plotTop, plotBottom, false);

            // Points sit at the centre of their category slot, under the category label.
            float CategoryX(int category) => plotL + slotW * (category + 0.5f);
        }
    }
}
