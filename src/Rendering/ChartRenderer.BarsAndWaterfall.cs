/*
 * Draws horizontal bar charts (clustered or stacked, optionally stacked as percentages) and
 * vertical waterfall charts onto a slide through the shared `Ctx`. Both methods follow the same
 * sequence. They reserve legend and gutter space, find the data's value extent and turn it into a
 * tick range with `AxisTickGeometry.Range`, then fix the plot box and draw shapes, labels,
 * connectors, the axis, level-difference arrows and value lines. A `Styles` instance carries the
 * transform, axis style, `nMin`, `range`, reversal flag and plot bounds. These must all be set
 * before `ValueX` or `ValueY` is used. Value labels are gathered into lists during drawing and
 * placed together at the end by `DrawSmartLabels`, while category labels, axis text and waterfall
 * totals are drawn immediately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Bririto.Addin.Model;
using Bririto.Addin.Services;

namespace Bririto.Addin.Rendering
{
    public static partial class ChartRenderer
    {
        /// <summary>
        /// Categories run down the plot as equal-height rows and values run horizontally from the
        /// zero line. When `stacked` is false, the series of a category sit side by side inside the
        /// row. When it is true, they form a single bar per row.
        /// </summary>
        private static void DrawBars(Ctx c, ChartModel m, float left, float top, float w, float h, bool stacked)
        {
            var st = new Styles(m); int n = m.Categories.Count; int sN = m.Series.Count;
            // Percent stacking is only possible on a stacked chart, and the model is validated
            // before any `PercentStacking.Percentage` call below.
            bool percentStack = stacked && m.ShowAsPercent;
            if (percentStack)
                Bririto.Addin.Model.PercentStacking.Validate(m);

            // A legend needs more than one series. Positions starting with "B" reserve room below
            // the plot, and every other position, including the "TL" default for a null or empty
            // value, reserves room above it.
            bool legendShown = sN > 1 && m.ShowLegend;
            string legendPos = string.IsNullOrEmpty(m.LegendPos) ? "TL" : m.LegendPos;
            bool legendBottom = legendShown && legendPos.StartsWith("B");
            float legH = SeriesLegendHeight(m, w);
            float legTopShift = legendShown && !legendBottom ? legH + 2f : 0f;
            float legBotShift = legendBottom ? legH + 2f : 0f;

            // The category gutter fits the widest label but is clamped to 28..130. For example, a
            // widest label measuring 150 gets 130. With category labels off it shrinks to 4.
            float catW = m.ShowCategoryLabels ? Clamp(m.Categories.Max(l => st.CategoryLabelWidth(l)), 28, 130) : 4;
            // The value gutter is 52 when percent totals are shown, 40 for other labels or totals,
            // and 6 when nothing is printed beside the bars.
            float valW = m.ShowValueLabels || m.ShowTotals ? (percentStack && m.ShowTotals ? 52 : 40) : 6;
            // Percent-stacked charts get an empty arrow list, so `renderArrows` stays false for
            // them.
            var arrows = percentStack
                ? (IReadOnlyList<LevelDifferenceArrow>)Array.Empty<LevelDifferenceArrow>()
                : LevelDifferenceRules.All(m);
            // Arrows are drawn if at least one rule passes `ChartFeatureRules.Valid`. The loop
            // stops at the first valid one.
            bool renderArrows = false;
            for (int arrowIx = 0; arrowIx < arrows.Count && !renderArrows; arrowIx++)
                renderArrows = ChartFeatureRules.Valid(arrows[arrowIx], m);

            // `lo` and `hi` start at 0, so the range always includes zero. Stacked rows sum
            // positives and negatives separately. For example, values 5, -2 and 3 give pos 8 and
            // neg -2, so `hi` ≥ 8 and `lo` ≤ -2. Clustered rows use individual values instead.
            double lo = 0, hi = 0;
            for (int j = 0; j < n; j++)
            {
                double pos = 0, neg = 0;
                for (int i = 0; i < sN; i++)
                {
                    double v = percentStack ? PercentStacking.Percentage(m, i, j) : Val(m.Series[i], j);
                    if (stacked) { if (v >= 0) pos += v; else neg += v; }
                    else { hi = Math.Max(hi, v); lo = Math.Min(lo, v); }
                }
                if (stacked) { hi = Math.Max(hi, pos); lo = Math.Min(lo, neg); }
            }
            // Percent charts map values through the identity and never break the axis. Otherwise
            // `MakeTransform` derives the mapping from `hi` and reports whether an axis break
            // applies.
            bool broken;
            if (percentStack)
            {
                st.tv = value => value;
                broken = false;
            }
            else
            {
                st.tv = MakeTransform(m, hi, out broken);
            }
            st.ax = m.YAxis ?? new AxisStyle();
            if (percentStack)
            {
                // The percent axis is fixed at 0..100 whatever the data. Otherwise the tick range
                // is computed on transformed values and may round `hi` outward.
                st.nMin = 0;
                hi = 100;
            }
            else
            {
                AxisTickGeometry.Range(st.ax, st.tv(lo), st.tv(hi), out st.nMin, out hi);
            }
            // `ValueX` depends on `nMin`, `range`, `plotL`, `plotW`, `tv` and `reversed`, so all
            // of them must be assigned before its first call below.
            st.range = hi - st.nMin;
            // `ticks` stays null when neither axis nor gridlines are shown. It is only enumerated
            // inside the `ShowYAxis` branch and passed to gridlines under `ShowGridlines`.
            var ticks = m.ShowYAxis || m.ShowGridlines ? AxisTicks(st.ax, st.nMin, hi, st.tv) : null;
            string suffix = percentStack ? "%" : Styles.Suffix(st.ax.Suffix, m.NumberFormat);
            // This is the space below the plot for axis numbers: 0 without an axis, 6 for tick
            // marks only, and 15 with numbers.
            float yLabInk = !m.ShowYAxis ? 0 : st.ax.HideNumbers ? 6 : 15;
            st.reversed = ValueAxisOrientation.IsReversed(m);
            float axisCaptionSide = renderArrows ? LevelDifferenceCaptionRoom(c) : 0f;

            // The value gutter is widened by the arrow caption room. `BarPlotLeft` decides which
            // side the gutters fall on when the axis is reversed.
            st.plotL = (float)ValueAxisOrientation.BarPlotLeft(left, catW, valW + axisCaptionSide, st.reversed);
            st.plotW = w - catW - valW - axisCaptionSide;
            float plT = top + legTopShift + 4f;
            float plB = top + h - 4 - legBotShift - yLabInk;
            // When arrows are drawn, the same reserve is cut from both the top and bottom of the
            // plot. The bar thickness fraction given to the reserve depends on whether bars are
            // stacked.
            float outerStop = renderArrows
                ? (float)LevelDifferenceLayout.OuterStopReserve(
                    plB - plT, n, LevelDifferenceLayout.BarsPerCategory(m), WidthPct(m, stacked ? GanttExtraBarHeightPct : 0.72f))
                : 0f;
            plT += outerStop;
            plB -= outerStop;
            float plH = plB - plT;
            // The layout is refused once the plot is thinner than one default bar in either
            // direction.
            if (plH < GanttBarDefaultThickness || st.plotW < GanttBarDefaultThickness) throw new InvalidOperationException("Chart area too small");

            // This is the x of value zero. Every bar grows from it, and the per-cell arrays start
            // there.
            float axisX = st.ValueX(0);
            if (m.ShowGridlines) DrawVerticalGridlines(c, m, ticks, plT, plB, st.plotL, st.plotL + st.plotW, st.ValueX);
            var vLines = ValueLineItems(m);
            var vMap = BarValueLineMap(st.nMin, st.range, st.plotL, st.plotW, st.reversed, m, broken);

            // Each category gets an equal slice of the plot height.
            float rowH = plH / n;
            var labels = new List<SmartLabel>();
            // These arrays hold per-row and per-cell geometry used after drawing by the series
            // connectors and the level-difference geometry. `barLeft` and `barRight` store each
            // row's bar top and bottom y, and `barTop` stores the outermost value x.
            float[,] outerEnd = new float[n, sN];
            float[] barLeft = new float[n], barRight = new float[n], barTop = new float[n];
            float[,] valEnd = new float[n, sN];
            float[,] barSegCx = new float[n, sN];
            float[,] segGtY = new float[n, sN];
            bool[,] segRendered = new bool[n, sN];
            float barThickness = 0f;
            // Starting every end at `axisX` means a null cell, which is skipped below, reports the
            // zero line and stays unrendered.
            for (int j = 0; j < n; j++)
            {
                barTop[j] = axisX;
                for (int i = 0; i < sN; i++) { valEnd[j, i] = axisX; outerEnd[j, i] = axisX; }
            }
            for (int j = 0; j < n; j++)
            {
                if (!stacked)
                {
                    // The cluster takes `WidthPct` of the row (0.72 by default) and splits it
                    // evenly. For example, `rowH` 40 gives 28.8, which with 3 series is 9.6 per
                    // bar.
                    var bh = rowH * WidthPct(m, 0.72f); var bw = bh / sN;
                    float rowTop = plT + j * rowH + (rowH - bh) / 2f;
                    barLeft[j] = rowTop;
                    barRight[j] = rowTop + bh;
                    barThickness = bw;
                    for (int i = 0; i < sN; i++)
                    {
                        // With several series each bar gives up `GrowthLeaderWeight` as a gap to
                        // its neighbour, but it is never thinner than that weight. The centre
                        // stored here uses this reduced thickness.
                        float seg = System.Math.Max(bw - (sN > 1 ? GrowthLeaderWeight : 0f), GrowthLeaderWeight);
                        barSegCx[j, i] = rowTop + i * bw + seg / 2f;
                    }
                    // The total label values for the whole category are computed once from the raw
                    // values and indexed by series. A null entry falls back to the bar's own
                    // value.
                    var rawValues = ClusteredColumnLayout.TotalLabelValues(m.Series.Select(s => RawVal(s, j)).ToList(), false);
                    for (int i = 0; i < sN; i++)
                    {
                        double? raw = RawVal(m.Series[i], j);
                        // Missing values draw nothing and leave the cell at its zero-line
                        // defaults.
                        if (!raw.HasValue) continue;
                        double v = raw.Value;
                        float gTop = rowTop + i * bw;
                        // The zero and value ends are ordered, so negative bars extend the other
                        // way. The width never drops below `GrowthLeaderWeight`, so a zero value
                        // still shows a sliver.
                        float a = st.ValueX(Math.Min(v, 0));
                        float b = st.ValueX(Math.Max(v, 0));
                        float barLeftCandidate = Math.Min(a, b);
                        float barWidth = Math.Max(Math.Max(a, b) - barLeftCandidate, GrowthLeaderWeight);
                        float bts = Math.Max(bw - (sN > 1 ? GrowthLeaderWeight : 0f), GrowthLeaderWeight);
                        string fill = CellColorFor(m, j, i);
                        Rect(c, barLeftCandidate, gTop, barWidth, bts, fill, false, $"cell:{j}:{i}", SeriesBorderFor(m, i));
                        valEnd[j, i] = st.ValueX(v);
                        // The outermost end is the smallest x on a reversed axis and the largest
                        // otherwise.
                        barTop[j] = st.reversed ? Math.Min(barTop[j], valEnd[j, i]) : Math.Max(barTop[j], valEnd[j, i]);
                        segGtY[j, i] = gTop + bts / 2f;
                        segRendered[j, i] = true;
                        // A break marker is drawn only on bars that pass the break value, and its
                        // offset flips with the axis direction.
                        if (broken && v > m.AxisBreakAt)
                            BreakMarkerH(c, st.ValueX(m.AxisBreakAt) + (st.reversed ? -7.5f : 2f), gTop, bw);
                        if (m.ShowValueLabels)
                        {
                            string txt = st.FmtV(v);
                            float valueFont = SegSize(m, st, j, i);
                            // The label width is estimated from the text and then clamped to
                            // 28..58.
                            float valueWidth = Clamp(EstW(txt, valueFont), 28, 58);
                            string valueInk = SegmentLabelInk(m, st, j, i, fill);
                            labels.Add(HorizontalSegmentLabel(m, j, i, $"bar:{j}:{i}", txt,
                                barLeftCandidate, gTop, barWidth, bts, valueWidth, LabelFrameHeight(valueFont), valueFont, valueInk, SegmentLabelOutsideInk(m, st, j, i), SegBold(m, st, j, i), 1));
                        }
                        if (m.ShowTotals)
                        {
                            // The total sits just outside the bar end, at least 24 wide. Its text
                            // is aligned away from the bar: right when the axis is reversed, left
                            // otherwise.
                            float totW = Math.Max(valW - 6, 24);
                            var totalAlign = st.reversed ? PpParagraphAlignment.ppAlignRight : PpParagraphAlignment.ppAlignLeft;
                            float totSize = TotSize(m, st, j, i);
                            float totalHeight = LabelFrameHeight(totSize);
                            var pinned = PinnedLabel($"bar-total:{j}:{i}", st.FmtT(rawValues[i] ?? v),
                                (float)ValueAxisOrientation.OutsideLabelLeft(st.ValueX(v), totW, st.reversed), gTop + (bts - totalHeight) / 2, totW, totalHeight,
                                totSize, TotColor(m, st, j, i), TotBold(m, st, j, i), "totallabel");
                            pinned.Alignment = totalAlign;
                            pinned.Feature = TotalLabelFeature(j, i);
                            labels.Add(pinned);
                        }
                    }
                }
                else
                {
                    // A stacked bar uses the Gantt bar-height fraction of the row, and every
                    // segment shares its centre line.
                    float barH = rowH * WidthPct(m, GanttExtraBarHeightPct);
                    float barY = plT + j * rowH + (rowH - barH) / 2f;
                    barLeft[j] = barY;
                    barRight[j] = barY + barH;
                    barThickness = barH;
                    for (int i = 0; i < sN; i++) { barSegCx[j, i] = barY + barH / 2; segGtY[j, i] = barY + barH / 2; }
                    // stack in data order regardless of reversal; only each bar end
                    // maps through the mirrored axis, so transitions stay seamless.
                    double tPos = 0, tNeg = 0, tUnit = 0;
                    // `tUnit` sums raw values for the total, while `v` may be a percentage.
                    // Positive and negative values grow separate running ends. For example, 4, -1
                    // and 3 give the segments [0,4], [0,-1] and [4,7].
                    for (int i = 0; i < sN; i++)
                    {
                        double? raw = RawVal(m.Series[i], j);
                        if (!raw.HasValue) continue;
                        tUnit += raw.Value;
                        double v = percentStack ? PercentStacking.Percentage(m, i, j) : raw.Value;
                        double a, b;
                        if (v >= 0)
                        {
                            a = tPos;
                            tPos += v;
                            b = tPos;
                        }
                        else
                        {
                            a = tNeg;
                            tNeg += v;
                            b = tNeg;
                        }
                        float inner = st.ValueX(a);
                        float outer = st.ValueX(b);
                        float gBot = Math.Min(inner, outer);
                        float gTop = Math.Max(inner, outer);
                        string fill = CellColorFor(m, j, i);
                        // The segment is drawn from its smaller x, so it works on both axis
                        // directions.
                        Rect(c, gBot, barY, Math.Max(gTop - gBot, GrowthLeaderWeight), barH, fill, true, $"cell:{j}:{i}", SeriesBorderFor(m, i));
                        outerEnd[j, i] = outer;
                        valEnd[j, i] = outer;
                        segRendered[j, i] = true;
                        if (m.ShowValueLabels)
                        {
                            string valueInk = SegmentLabelInk(m, st, j, i, fill);
                            string valueText = FmtStackLabel(m, st, v, raw, percentStack);
                            float valueFont = SegSize(m, st, j, i);
                            // The label width is the estimate plus 4, clamped to at least 28. The
                            // upper limit is never below the estimate plus 6, so long text keeps
                            // its full estimated width.
                            float valueWidth = Clamp(EstW(valueText, valueFont) + 4, 28, Math.Max(EstW(valueText, valueFont) + 6, 58));
                            labels.Add(HorizontalSegmentLabel(m, j, i, $"stack-bar:{j}:{i}", valueText,
                                gBot, barY, Math.Max(gTop - gBot, GrowthLeaderWeight), barH, valueWidth, LabelFrameHeight(valueFont), valueFont, valueInk, SegmentLabelOutsideInk(m, st, j, i), SegBold(m, st, j, i),
                                v >= 10 ? 1 : 0));
                        }
                    }
                    // The bar's outer end is taken from the positive stack only.
                    barTop[j] = st.ValueX(tPos);
                    if (broken && tPos > m.AxisBreakAt) BreakMarkerH(c, st.ValueX(m.AxisBreakAt) + (st.reversed ? -7.5f : 2f), barY, barH);
                    if (m.ShowTotals)
                    {
                        // A percent stack always reads "100%". Otherwise the total is the raw sum
                        // including negatives, for example 4 - 1 + 3 = 6.
                        string label = percentStack ? "100%" : st.FmtT(tUnit);
                        var totalAlign = st.reversed ? PpParagraphAlignment.ppAlignRight : PpParagraphAlignment.ppAlignLeft;
                        float totalSize = TotSize(m, st, j, -1);
                        float totalHeight = LabelFrameHeight(totalSize);
                        string totalInk = TotColor(m, st, j, -1);
                        bool totalBold = TotBold(m, st, j, -1);
                        // A percent total is built as a `SmartLabel` with an anchor, a desired
                        // position and `TotalLabelPriority`. An absolute total goes through
                        // `PinnedLabel` instead.
                        if (percentStack)
                        {
                            labels.Add(new SmartLabel
                            {
                                Id = $"stack-bar-total:{j}",
                                Text = label,
                                AnchorX = st.ValueX(tPos),
                                AnchorY = barY + barH / 2,
                                DesiredX = (float)ValueAxisOrientation.OutsideLabelLeft(st.ValueX(tPos), Math.Max(valW - 8, 24), st.reversed),
                                DesiredY = barY + barH / 2 - st.LabH / 2,
                                Width = Math.Max(valW - 8, 24),
                                Height = totalHeight,
                                Size = totalSize,
                                Color = totalInk,
                                Bold = totalBold,
                                Feature = TotalLabelFeature(j, -1),
                                Priority = TotalLabelPriority,
                                Alignment = totalAlign
                            });
                        }
                        else
                        {
                        // The pinned total is as wide as its estimated text, at least 24, and is
                        // placed outside the positive end.
                        float totalWidth = Math.Max(EstW(label, totalSize), 24);
                        var pinned = PinnedLabel($"stack-bar-total:{j}", label,
                            (float)ValueAxisOrientation.OutsideLabelLeft(st.ValueX(tPos), totalWidth, st.reversed), barY + barH / 2 - totalHeight / 2,
                            totalWidth, totalHeight, totalSize, totalInk, totalBold, "totallabel");
                        pinned.Alignment = totalAlign;
                        pinned.Feature = TotalLabelFeature(j, -1);
                        labels.Add(pinned);
                        }
                    }
                }
                // The category label is centred on its row. Its alignment flips with reversal so
                // the text sits against the plot side.
                if (m.ShowCategoryLabels)
                    Editable(Text(c, m.Categories[j], (float)ValueAxisOrientation.CategoryLabelLeft(left, st.plotL, st.plotW, st.reversed), plT + j * rowH + rowH / 2 - st.CatH / 2, catW - 4, st.CatH,
                        CatSize(m, st, j), CatColor(m, st, j), CatBold(m, st, j),
                        st.reversed ? PpParagraphAlignment.ppAlignLeft : PpParagraphAlignment.ppAlignRight,
                        CategoryLabelFeature(j)), ChartTextTarget.Category, j, m.Categories[j]);
            }
            // one connector per adjacent pair per series: the outer end of
            // series s in row j joins the same end in row j+1.
            if (stacked && Bririto.Addin.Model.ChartFeatureRules.SeriesConnectorsAreActive(m))
            {
                // For each series allowed by `ShouldRenderSeriesConnector`, the bottom edge of row
                // j is joined to the top edge of row j+1 at that series' outer end. Rows with a
                // skipped value use the zero line.
                for (int s = 0; s < sN; s++)
                {
                    if (!Bririto.Addin.Model.ChartFeatureRules.ShouldRenderSeriesConnector(m, s)) continue;
                    for (int j = 0; j < n - 1; j++)
                        ConnectorLine(c, outerEnd[j, s], barRight[j], outerEnd[j + 1, s], barLeft[j + 1], m, s);
                }
            }
            // The zero line runs the full plot height at `axisX`.
            Line(c, axisX, plT, axisX, plB, "#808080");
            if (m.ShowYAxis)
            {
                Line(c, st.plotL, plB, st.plotL + st.plotW, plB, "#808080", 1f, "yaxis");
                // Ticks mapping more than 1pt outside the plot are skipped. Each label is 80 wide,
                // centred on its tick, and formatted with the axis decimals plus the suffix.
                foreach (var t in ticks) {
                float tx = st.ValueX(t);
                if (tx < st.plotL - 1 || tx > st.plotL + st.plotW + 1) continue;
                if (st.ax.Ticks)
                    Line(c, tx, plB, tx, plB + 3, "#808080", 1f, "yaxis");
                Text(c, t.ToString("N" + st.ax.Decimals) + suffix, tx - 40, plB + 3, 80, 12, GanttAnnotationTextSize, "#808080", false, PpParagraphAlignment.ppAlignCenter, "yaxis");
            }
            }
            // The plot geometry describes the drawn bars to the level-difference code:
            // per-category extents and outer end, and per-cell centre, end, segment y and rendered
            // flag. It is filled even when no arrows are drawn.
            Bririto.Addin.Model.LevelDifferencePlotGeometry plotGeometry =
                new Bririto.Addin.Model.LevelDifferencePlotGeometry(
                    Bririto.Addin.Model.LevelDifferenceOrientation.Horizontal,
                    n,
                    sN,
                    Bririto.Addin.Model.LevelDifferenceLayout.BarsPerCategory(m),
                    barThickness);
            for (int j = 0; j < n; j++)
            {
                plotGeometry.SetCategory(j, barLeft[j], barRight[j], barTop[j], plT + j * rowH + rowH / 2);
                for (int i = 0; i < sN; i++)
                    plotGeometry.SetBar(j, i, barSegCx[j, i], valEnd[j, i], segGtY[j, i], segRendered[j, i]);
            }
            // Anchor markers are drawn before the arrows that use the same geometry.
            if (renderArrows)
            {
                DrawAnnotationAnchorMarkers(c, plotGeometry);
                DrawLevelDifferences(c, m, arrows, plotGeometry, stacked, plT, plH, left, top, w, h);
            }
            ValueLinesDownPlot(c, m, vLines, st.ValueX, vMap, st.plotL, st.plotW, plT, plB);
            ValueLineLabelsDownPlot(c, m, vLines, st.ValueX, st.reversed, st.plotL, st.plotW, plT, plB, 45f, 47f);
            // The label area extends by `valW` on the side beyond the bar ends: to the left of the
            // plot when reversed, to the right otherwise.
            DrawSmartLabels(c, labels, st.reversed ? st.plotL - valW : st.plotL, top + legTopShift,
                st.reversed ? st.plotL + st.plotW : st.plotL + st.plotW + valW, plB);
        }

        // Waterfall: each column sits on the running total of the columns before
        // it (floating bars), drawn in order left to right including the closing
        // total column.
        private static void DrawWaterfall(Ctx c, ChartModel m, float left, float top, float w, float h, bool down)
        {
            // Unlike bars, the legend is allowed with a single series.
            var st = new Styles(m); int sN = m.Series.Count; int cN = m.Categories.Count;
            bool legendShown = sN > 0 && m.ShowLegend;
            string legendPos = string.IsNullOrEmpty(m.LegendPos) ? "TL" : m.LegendPos;
            bool legendBottom = legendShown && legendPos.StartsWith("B");
            float legH = SeriesLegendHeight(m, w);
            float legTopShift = legendShown && !legendBottom ? legH + 2f : 0f;
            float legBotShift = legendBottom ? legH + 2f : 0f;
            // The layout yields one item per drawn column, each with `From`/`To` levels, a kind
            // and indexes. Calculated totals carry a negative `CategoryIndex`, so `cols` can
            // exceed `cN`.
            var items = Bririto.Addin.Model.WaterfallLayout.Build(m, down);
            int cols = items.Count;
            // The value band reserves the larger of the value-label and total-label heights (6
            // when neither is shown). The category band is 4 when labels are off.
            float valH = Math.Max(m.ShowValueLabels ? st.LabH + 3 : 6f, m.ShowTotals ? st.TotalH + 3 : 6f), catH = m.ShowCategoryLabels ? st.CatH + 3 : 4f;
            // The extent covers every `From` and `To` and always includes zero.
            double endLo = 0, hiBound = 0;
            foreach (var it in items)
            {
                hiBound = Math.Max(hiBound, Math.Max(it.From, it.To));
                endLo = Math.Min(endLo, Math.Min(it.From, it.To));
            }
            st.ax = m.YAxis ?? new AxisStyle();
            // Waterfall values use the identity mapping and no axis break.
            AxisTickGeometry.Range(st.ax, endLo, hiBound, out st.nMin, out hiBound);
            st.range = hiBound - st.nMin;
            var ticks = m.ShowYAxis || m.ShowGridlines ? AxisTicks(st.ax, st.nMin, hiBound, v => v) : null;
            string suffix = Styles.Suffix(st.ax.Suffix, m.NumberFormat);
            float yAxisW = AxisGutterWidth(m, st.ax, ticks, suffix);
            st.reversed = ValueAxisOrientation.IsReversed(m);
            var arrows = Bririto.Addin.Model.LevelDifferenceRules.All(m);
            bool renderArrows = false;
            for (int arrowIx = 0; arrowIx < arrows.Count && !renderArrows; arrowIx++)
                renderArrows = Bririto.Addin.Model.ChartFeatureRules.Valid(arrows[arrowIx], m);
            var vLines = ValueLineItems(m);
            float yAnnSuffix = ValueLineSuffixPad(m, vLines, w);
            float yAnnCaptionSide = renderArrows ? LevelDifferenceCaptionRoom(c) : 0f;
            // The value-line pads are sized against the width left after the axis gutter, suffix
            // pad and caption room.
            ValueLineOuterPads(m, vLines, w, w - yAxisW - yAnnSuffix - yAnnCaptionSide, out float extL, out float extR);
            float plotW = w - yAxisW - yAnnSuffix - yAnnCaptionSide - extL - extR;
            // An outer reserve is cut from both sides of the plot width, pushing `plotL` right by
            // the same amount.
            float outerStop = renderArrows || ValueLinesWantOuterClearance(vLines)
                ? (float)Bririto.Addin.Model.LevelDifferenceLayout.OuterStopReserve(plotW, cols, 1, WidthPct(m, 0.62f))
                : 0f;
            float plotL = left + yAxisW + extL + outerStop;
            plotW -= 2f * outerStop;
            // Reversal swaps which edge gets the value band and which gets the category band.
            st.plotT = (float)ValueAxisOrientation.ColumnPlotTop(top, legTopShift, 0, valH, catH, st.reversed);
            st.plotB = (float)ValueAxisOrientation.ColumnPlotBottom(top, h, legBotShift, 0, valH, catH, st.reversed);
            if (st.plotB - st.plotT < GanttBarDefaultThickness || plotW < GanttBarDefaultThickness) throw new InvalidOperationException("Chart area too small");
            float axisY = st.ValueY(0);
            if (m.ShowGridlines) DrawHorizontalGridlines(c, m, ticks, plotL, plotL + plotW, st.plotT, st.plotB, st.ValueY);
            // Each column gets an equal slot `bw`, and the bar takes `WidthPct` of it (0.62 by
            // default).
            float bw = plotW / cols; st.barW = bw * WidthPct(m, 0.62f);
            st.smartLabels = new List<SmartLabel>();
            float[] catLeft = new float[cols], catRight = new float[cols], catTop = new float[cols];
            for (int ci = 0; ci < cols; ci++)
            {
            var item = items[ci];
            // The bar is centred in its slot.
            float x = plotL + ci * bw + (bw - st.barW) / 2;
            float a = st.ValueY(Math.Max(item.From, item.To));
            float b = st.ValueY(Math.Min(item.From, item.To));
            float gBot = Math.Min(a, b), gTop = Math.Max(a, b);
            // `barEdge` is the outer end used to place the total label: the upper edge (smaller y)
            // normally, and the lower edge when reversed.
            float barEdge = st.reversed ? gTop : gBot;   // outer end
            // The category extents and the y of `To` feed the vertical level-difference geometry.
            catLeft[ci] = x; catRight[ci] = x + st.barW; catTop[ci] = st.ValueY(item.To);
            if (sN > 1 && item.CategoryIndex >= 0 && !item.IsCalculatedTotal)
            {
                // grouped multi-series sub-column: every non-zero series segment in
                // series order, chained segment-to-segment inside the category column
                double runFrom = item.From;
                // For example, `From` 10 with movements +3 and -1 draws [10,13] and then [13,12].
                // The movement comes from `SegmentMovement`, using `down` and whether explicit
                // totals exist.
                for (int i = 0; i < sN; i++)
                {
                    double? segRaw = RawVal(m.Series[i], item.CategoryIndex);
                    // Null and near-zero (below 1e-12) values draw no segment and do not move the
                    // running level.
                    if (!segRaw.HasValue || Math.Abs(segRaw.Value) < 1e-12) continue;
                    double segment = Bririto.Addin.Model.WaterfallLayout.SegmentMovement(
                        segRaw.Value, down, m.WaterfallTotals != null && m.WaterfallTotals.Count > 0);
                    float sa = st.ValueY(Math.Max(runFrom, runFrom + segment));
                    float sb = st.ValueY(Math.Min(runFrom, runFrom + segment));
                    float sBot = Math.Min(sa, sb), sTop = Math.Max(sa, sb);
                    string sf = CellColorFor(m, item.CategoryIndex, i);
                    Rect(c, x, sBot, st.barW, Math.Max(sTop - sBot, GrowthLeaderWeight), sf, true, $"cell:{item.CategoryIndex}:{i}", SeriesBorderFor(m, i));
                    if (m.ShowValueLabels)
                    {
                        st.LabelCluster(
                            "waterfall:" + ci + ":" + i,
                            item.CategoryIndex, i, st.FmtV(segRaw.Value), x, sBot, sTop - sBot, sf, 1);
                    }
                    runFrom += segment;
                }
            }
            else
            {
                // The default colour comes from the kind: `Rise` maps to `Increase`, `Fall` to
                // `Decrease`, and anything else to `Total`. A calculated total uses column index
                // `cN`, past the last category, so per-cell overrides can address it separately.
                // Its series index is never below 0.
                string defaultFill = item.Kind == Bririto.Addin.Model.WaterfallSegmentKind.Rise ? Palette.Increase
                    : item.Kind == Bririto.Addin.Model.WaterfallSegmentKind.Fall ? Palette.Decrease : Palette.Total;
                int columnIndex = item.CategoryIndex < 0 ? cN : item.CategoryIndex;
                int fillSeries = item.IsCalculatedTotal ? Math.Max(item.SeriesIndex, 0) : 0;
                string fill = OverrideOr(m, columnIndex, fillSeries, defaultFill);
                Rect(c, x, gBot, st.barW, Math.Max(gTop - gBot, GrowthLeaderWeight), fill, false, $"cell:{(item.CategoryIndex < 0 ? cN : item.CategoryIndex)}:{fillSeries}", SeriesBorderFor(m, fillSeries));
                if (m.ShowValueLabels)
                {
                    var labels = Bririto.Addin.Model.WaterfallLabelRules.SegmentValues(m, item);
                    // The label shows the first rule value if any, otherwise the column's movement
                    // `To - From`. Calculated totals pass 3 where other columns pass 1.
                    double displayValue = labels.Count > 0 ? labels[0].Value : item.To - item.From;
                    st.LabelCluster(
                        "waterfall:" + ci + ":" + fillSeries,
                        item.CategoryIndex, fillSeries, st.FmtV(displayValue), x, gBot, gTop - gBot, fill,
                        item.IsCalculatedTotal ? 3 : 1);
                }
            }
            // The total text is centred and extends 25 beyond each side of the bar, sitting
            // outside `barEdge`. The category index passed is negative for calculated totals.
            if (m.ShowTotals)
            {
                int totalCategory = item.CategoryIndex;
                float totalSize = TotSize(m, st, totalCategory, -1);
                float totalHeight = LabelFrameHeight(totalSize);
                string totalText = st.FmtT(Bririto.Addin.Model.WaterfallLabelRules.TotalValue(m, item));
                string totalFeature = TotalLabelFeature(totalCategory, -1);
                MarkLabelValueEditable(c, Text(c, totalText, x - 25, (float)ValueAxisOrientation.OutsideLabelTop(barEdge, totalHeight, st.reversed), st.barW + 50, totalHeight,
                    totalSize, TotColor(m, st, totalCategory, -1), TotBold(m, st, totalCategory, -1),
                    PpParagraphAlignment.ppAlignCenter, totalFeature), totalFeature, totalText);
            }
            // The category label spans the whole slot.
            if (m.ShowCategoryLabels)
                Editable(Text(c, item.Category, plotL + ci * bw, (float)ValueAxisOrientation.CategoryLabelTop(st.plotT, st.plotB, st.CatH, st.reversed), bw, st.CatH,
                    CatSize(m, st, item.CategoryIndex), CatColor(m, st, item.CategoryIndex), CatBold(m, st, item.CategoryIndex),
                    PpParagraphAlignment.ppAlignCenter, CategoryLabelFeature(item.CategoryIndex)), ChartTextTarget.Category, item.CategoryIndex, item.Category);
            // connector at this column's To, across the gap
            if (ci < cols - 1)
            {
                // The grey connector runs at the `To` level from this bar's right edge to the next
                // bar's left edge.
                float te = st.ValueY(item.To);
                Line(c, x + st.barW, te, plotL + (ci + 1) * bw + (bw - st.barW) / 2, te, "#999999", GrowthLeaderWeight);
            }
            }
            // Collected value labels are placed within the area from the chart's left edge to the
            // plot's right edge.
            DrawSmartLabels(c, st.smartLabels, left, st.plotT, plotL + plotW, st.plotB);
            Line(c, plotL, axisY, plotL + plotW, axisY, "#808080");
            if (m.ShowYAxis) DrawYAxisLeft(c, st.ax, ticks, suffix, left, yAxisW, plotL, st.plotT, st.plotB, st.ValueY);

            if (renderArrows)
            {
                // The geometry is vertical with no per-series bars and one bar per category. Only
                // category extents are set.
                var wfGeo = new Bririto.Addin.Model.LevelDifferencePlotGeometry(
                    Bririto.Addin.Model.LevelDifferenceOrientation.Vertical,
                    cols,
                    0,
                    1,
                    st.barW);
                for (int j = 0; j < cols; j++)
                    wfGeo.SetCategory(j, catLeft[j], catRight[j], catTop[j], plotL + j * bw + bw / 2f);
                DrawAnnotationAnchorMarkers(c, wfGeo);
                DrawLevelDifferences(c, m, arrows, wfGeo, true, plotL, plotW, left, top, w, h);
            }
            // Value lines map through the column map without an axis break and honour the same
            // outer reserve.
            ValueLinesAcrossPlot(c, m, vLines, st.ValueY, ColumnValueLineMap(st.nMin, st.range, st.plotT, st.plotB, st.reversed, m, false), plotL, plotW, st.plotT, st.plotB, outerStop);
            ValueLineLabelsAcrossPlot(c, m, vLines, st.ValueY, plotL, plotW, st.plotT, st.plotB, outerStop);
        }

    }
}
