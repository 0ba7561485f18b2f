/*
 * Draws a bar or column chart as PowerPoint shapes in three modes: clustered, stacked, or stacked
 * as percentages. DrawColumns first drops growth annotations that are unusable and reserves space
 * for the legend, annotation lanes and a right-hand caption column. It then derives the value
 * extents, the axis transform and range, and the plot rectangle. Next it draws every bar,
 * recording per-category and per-bar geometry in arrays. That recorded geometry feeds the series
 * connectors, the annotation obstacles and anchors, the growth and difference arrows and the value
 * lines. Value and total labels are only collected while bars are drawn, and DrawSmartLabels
 * places them all in one final call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MsoTri = Microsoft.Office.Core.MsoTriState;
using MsoColor = Microsoft.Office.Core.MsoThemeColorIndex;
using MsoDash = Microsoft.Office.Core.MsoLineDashStyle;
using PP = Microsoft.Office.Interop.PowerPoint;
using Bririto.Addin.Model;
using Bririto.Addin.Services;

namespace Bririto.Addin.Rendering
{
    // Renders ChartModel as native PowerPoint shapes (bar & column). All colors are
    // explicit, so the file looks right without any theme dependency.
    public static partial class ChartRenderer
    {
        /// <summary>
        /// Lays the chart out inside the box at left/top with size w by h; stacked chooses stacked
        /// segments over side-by-side clusters. Throws InvalidOperationException when the plot area
        /// left after all reserves is thinner than GanttBarDefaultThickness in either direction.
        /// </summary>
        private static void DrawColumns(Ctx c, ChartModel m, float left, float top, float w, float h, bool stacked)
        {
            int nCat = m.Categories.Count, nS = m.Series.Count;
            var st = new Styles(m);

            // Percentage charts ignore any stored CAGR/growth data rather than
            // letting it silently become wrong after totals change.
            bool showAsPercent = stacked && m.ShowAsPercent;
            // Percentages are checked once here, before PercentStacking.Percentage is read for
            // extents and segments.
            if (showAsPercent) PercentStacking.Validate(m);
            var arrowsSource = showAsPercent
                ? new List<CagrArrow>()
                : (m.CagrArrows ?? new List<CagrArrow>());
            // Nulls and arrows whose FromCat or ToCat fall outside 0..nCat-1 are dropped, so the
            // category arrays indexed later stay in range. Positions in this filtered list can
            // differ from positions in the model's list, which is why shape ids later come from
            // AnnotationIndex rather than the loop counter.
            var arrows = arrowsSource
                .Where(a => a != null && a.FromCat >= 0 && a.FromCat < nCat
                            && a.ToCat >= 0 && a.ToCat < nCat).ToList();
            var totalSource = showAsPercent
                ? new List<TotalGrowthArrow>()
                : (m.TotalGrowthArrows ?? new List<TotalGrowthArrow>());
            var totalArrows = totalSource
                .Where(a => a != null && a.FromCat >= 0 && a.FromCat < nCat
                            && a.ToCat >= 0 && a.ToCat < nCat).ToList();

            // A legend is drawn only for more than one series. With no LegendPos it defaults to
            // "TL"; any position starting with "B" puts it below the plot, and every other
            // position puts it above.
            bool hasLegend = nS > 1 && m.ShowLegend;
            string lp = string.IsNullOrEmpty(m.LegendPos) ? "TL" : m.LegendPos;
            bool outsideBottom = hasLegend && lp.StartsWith("B");
            var levelDifferences = showAsPercent
                ? new LevelDifferenceArrow[0]
                : LevelDifferenceRules.All(m);
            bool hasLevelDifference = false;
            // The loop stops at the first valid level difference; one valid entry is enough to
            // reserve caption room.
            for (int i = 0; i < levelDifferences.Count && !hasLevelDifference; i++)
                hasLevelDifference = ChartFeatureRules.Valid(levelDifferences[i], m);
            bool hasTotalDifference = !showAsPercent
                && ChartFeatureRules.Valid(m.TotalDifference, m);
            float lh = SeriesLegendHeight(m, w);
            // Only one of the two legend reserves is non-zero, and each is the legend height plus
            // 2 points.
            float legendTopH = hasLegend && !outsideBottom ? lh + 2f : 0f;
            float legendBotH = outsideBottom ? lh + 2f : 0f;

            // Reserve a lane per growth annotation, tall enough for its ellipse.
            int extraCount = arrows.Count + totalArrows.Count;
            float extraMaxH = 0f;
            foreach (var arrow in arrows)
                extraMaxH = Math.Max(extraMaxH,
                    GrowthEllipseHeight(c, GrowthCaptionSize(c, arrow.TextSize)));
            foreach (var arrow in totalArrows)
                extraMaxH = Math.Max(extraMaxH,
                    GrowthEllipseHeight(c, GrowthCaptionSize(c, arrow.TextSize)));
            float extraLaneH = Math.Max(GrowthLanePitch, extraMaxH + 2f);
            float extraH = extraCount > 0 ? extraCount * extraLaneH + 8f + 4f : 0f;
            var valueLines = ValueLineItems(m);
            float valueLinePad = ValueLineSuffixPad(m, valueLines, w);
            float deltaClear = hasLevelDifference ? LevelDifferenceCaptionRoom(c) : 0f;
            // The right-hand column holds the delta caption room, 52 points for the
            // total-difference arrow and caption, and the value-line suffix pad.
            float arrowColW = deltaClear + (hasTotalDifference ? 52f : 0f) + valueLinePad;

            // Room outside the bar ends for labels or totals, and below the plot for category
            // labels; the small constants keep a margin when those are off.
            float totPad = (m.ShowValueLabels || m.ShowTotals)
                ? Math.Max(st.LabH, st.TotalH) + 3f : 6f;
            float catPad = m.ShowCategoryLabels ? st.CatH + 3f : 4f;

            // catSum always holds raw totals, even in percent mode, because the total-difference
            // caption later compares these sums. mn and mx start at 0, so zero is always inside
            // the value range.
            double[] catSum = new double[nCat];
            double mn = 0, mx = 0;
            for (int ci = 0; ci < nCat; ci++)
            {
                double pos = 0, neg = 0;
                for (int si = 0; si < nS; si++)
                {
                    double v = Val(m.Series[si], ci);
                    catSum[ci] += v;
                    double scaled = showAsPercent
                        ? PercentStacking.Percentage(m, si, ci) : v;
                    // Clustered charts track single values; stacked charts sum positives and
                    // negatives apart per category. With values 5, -2 and 3, clustered gives mx 5
                    // and mn -2, while stacked gives mx 8 and mn -2.
                    if (!stacked) { mx = Math.Max(mx, scaled); mn = Math.Min(mn, scaled); }
                    else { if (scaled >= 0) pos += scaled; else neg += scaled; }
                }
                if (stacked) { mx = Math.Max(mx, pos); mn = Math.Min(mn, neg); }
            }

            Func<double, double> tv;
            bool broke;
            // Percent mode maps values unchanged and never breaks the axis; otherwise
            // MakeTransform builds the transform from the maximum and reports through broke
            // whether an axis break applies.
            if (showAsPercent)
            {
                tv = value => value;
                broke = false;
            }
            else
            {
                tv = MakeTransform(m, mx, out broke);
            }
            var ax = m.YAxis ?? new AxisStyle();
            double nMin, nMax;
            // Percent mode pins the axis to 0..100; otherwise the transformed extremes are widened
            // into axis bounds by AxisTickGeometry.Range.
            if (showAsPercent) { nMin = 0; nMax = 100; }
            else AxisTickGeometry.Range(ax, tv(mn), tv(mx), out nMin, out nMax);
            double range = nMax - nMin;
            // Ticks are built only when the axis or gridlines show; otherwise sTicks stays null,
            // and the drawing calls that use it run only under those same flags.
            List<double> sTicks = (m.ShowYAxis || m.ShowGridlines)
                ? AxisTicks(ax, nMin, nMax, tv) : null;
            string yAxisUnit = showAsPercent ? "%" : Styles.Suffix(ax.Suffix, m.NumberFormat);
            float axW = AxisGutterWidth(m, ax, sTicks, yAxisUnit);
            bool reverse = ValueAxisOrientation.IsReversed(m);
            float leftReserve;
            float rightReserve;
            // Value-line pads are measured against the width left after the axis gutter and the
            // right column, then subtracted from the plot on each side.
            ValueLineOuterPads(m, valueLines, w,
                w - axW - arrowColW, out leftReserve, out rightReserve);
            float plotL = left + axW + leftReserve;
            float plotW = w - axW - arrowColW - leftReserve - rightReserve;
            // The end pad uses the same bar-width defaults as the drawing loop (0.72 clustered,
            // GanttExtraBarHeightPct stacked), so the reserve matches the bars actually drawn.
            bool needsOuterClearance = hasLevelDifference
                || ValueLinesWantOuterClearance(valueLines);
            float plotEndPad = needsOuterClearance
                ? (float)LevelDifferenceLayout.OuterStopReserve(plotW, nCat,
                    LevelDifferenceLayout.BarsPerCategory(m),
                    WidthPct(m, stacked ? GanttExtraBarHeightPct : 0.72f))
                : 0f;
            // The pad insets both ends of the plot, so the width loses twice the pad.
            plotL += plotEndPad;
            plotW -= 2f * plotEndPad;
            // Top and bottom depend on orientation: reversed charts swap which side holds the
            // annotation lanes and the label padding.
            float plotT = (float)ValueAxisOrientation.ColumnPlotTop(
                top, legendTopH, extraH, totPad, catPad, reverse);
            float plotB = (float)ValueAxisOrientation.ColumnPlotBottom(
                top, h, legendBotH, extraH, totPad, catPad, reverse);
            float plotH = plotB - plotT;
            if (plotH < GanttBarDefaultThickness || plotW < GanttBarDefaultThickness)
                throw new InvalidOperationException("Chart area too small");

            // The y of value zero. Bars, the baseline and every anchor of an undrawn bar start
            // here; ValueToY reads nMin, range, plotT and plotB, all set by this point.
            float baseY = ValueToY(0);

            if (m.ShowGridlines) DrawHorizontalGridlines(c, m, sTicks, plotL, plotL + plotW, plotT, plotB, ValueToY);
            // Built from the same nMin, range, plot edges and orientation as ValueToY, so value
            // lines match the bars.
            var columnValueLineMap = ColumnValueLineMap(
                nMin, range, plotT, plotB, reverse, m, broke);

            // Every category gets an equal slot; bars are centred in their slot by the width
            // percentage.
            float slotW = plotW / nCat;
            // Geometry recorded per category and per bar while drawing. Connectors, obstacles,
            // plotGeometry and the local anchor functions read it afterwards.
            var labels = new List<SmartLabel>();
            var catTop = new float[nCat];
            var barTop = new float[nCat, nS];
            var barMidX = new float[nCat, nS];
            var barDrawn = new bool[nCat, nS];
            var topY = new float[nCat, nS];
            var catLeft = new float[nCat];
            var catRight = new float[nCat];
            var cellLeft = new float[nCat, nS];
            var cellRight = new float[nCat, nS];
            var cellMidX = new float[nCat, nS];
            // Overwritten for each category with the same value, since slot width and width
            // percentage do not change between categories.
            float separator = 0f;
            // Anchors of bars that are never drawn (null values) stay on the baseline.
            for (int ci = 0; ci < nCat; ci++)
            {
                catTop[ci] = baseY;
                for (int si = 0; si < nS; si++) { barTop[ci, si] = baseY; topY[ci, si] = baseY; }
            }

            for (int ci = 0; ci < nCat; ci++)
            {
                if (!stacked)
                {
                    // If WidthPct gives 0.72 on a 100-point slot, the cluster is 72 wide with 14
                    // on each side, and with three series each bar is 24 wide.
                    float barW = slotW * WidthPct(m, 0.72f);
                    float clusterBarW = barW / nS;
                    catLeft[ci] = plotL + ci * slotW + (slotW - barW) / 2;
                    catRight[ci] = catLeft[ci] + barW;
                    separator = clusterBarW;
                    // Cell spans are set for every series, null values included, so level
                    // differences can still locate a missing bar.
                    for (int si = 0; si < nS; si++)
                    {
                        LabelSpan span = ClusteredColumnLayout.ClusterBar(
                            plotL, slotW, barW, nS, ci, si);
                        cellLeft[ci, si] = (float)span.Left;
                        cellRight[ci, si] = (float)(span.Left + span.Width);
                        cellMidX[ci, si] = (float)(span.Left + span.Width / 2.0);
                    }
                    // Total label values come from the raw, nullable per-series values of this
                    // category and are indexed by series below; a null entry falls back to the
                    // bar's own value.
                    var totalLabels = ClusteredColumnLayout.TotalLabelValues(
                        m.Series.Select(series => RawVal(series, ci)).ToList(), false);
                    for (int si = 0; si < nS; si++)
                    {
                        double? raw = RawVal(m.Series[si], ci);
                        // A null value draws nothing: barDrawn stays false and barTop stays on the
                        // baseline.
                        if (raw == null) continue;
                        double v = raw.Value;
                        LabelSpan spn = ClusteredColumnLayout.ClusterBar(
                            plotL, slotW, barW, nS, ci, si);
                        float bx = (float)spn.Left;
                        // One end is at zero and the other at the value, so min and max give a
                        // positive height for either sign or orientation. For v = -5 on a normal
                        // axis, cTop is the baseline and cBot is the y of -5.
                        float cy = ValueToY(Math.Max(v, 0));
                        float cy0 = ValueToY(Math.Min(v, 0));
                        float cTop = Math.Min(cy, cy0), cBot = Math.Max(cy, cy0);
                        // The bar's outer end is its upper edge normally and its lower edge when
                        // reversed; this end anchors totals and annotations.
                        float barEnd = reverse ? cBot : cTop;
                        float bw = (float)spn.Width;
                        // A minimum thickness keeps zero values visible as a sliver.
                        float bh = Math.Max(cBot - cTop, GrowthLeaderWeight);
                        string leftColor = CellColorFor(m, ci, si);
                        Rect(c, bx, cTop, bw, bh, leftColor, whiteBorder: false,
                            feat: "cell:" + ci + ":" + si, border: SeriesBorderFor(m, si));
                        LayoutPoint barCenter = ClusteredColumnLayout.BarTopCenter(
                            bx, cTop, bw);
                        barMidX[ci, si] = (float)barCenter.X;
                        // catTop keeps the outermost bar end of the category: the smallest y
                        // normally, the largest when reversed.
                        catTop[ci] = reverse ? Math.Max(catTop[ci], barEnd)
                            : Math.Min(catTop[ci], barEnd);
                        barTop[ci, si] = barEnd;
                        barDrawn[ci, si] = true;
                        // A break marker sits on each bar that passes the break value, nudged off
                        // the break y by 1.5 points when reversed and 4 otherwise.
                        if (broke && v > m.AxisBreakAt)
                            BreakMarkerV(c, bx, clusterBarW, ValueToY(m.AxisBreakAt) + (reverse ? -1.5f : -4f));
                        if (m.ShowValueLabels)
                        {
                            string t = st.FmtV(v);
                            string col = SegmentLabelInk(m, st, ci, si, leftColor);
                            float clusterFontSize = SegSize(m, st, ci, si);
                            float clusterW = SegmentLabelWidth(t, clusterFontSize);
                            labels.Add(VerticalSegmentLabel(m, ci, si, "column:" + ci + ":" + si,
                                t, bx, cTop, bw, bh, clusterW,
                                LabelFrameHeight(clusterFontSize), clusterFontSize, col,
                                SegmentLabelOutsideInk(m, st, ci, si),
                                SegBold(m, st, ci, si), 1, null));
                        }
                        // Each clustered bar gets its own pinned total just outside its outer end.
                        if (m.ShowTotals)
                        {
                            float totalFontSize = TotSize(m, st, ci, si);
                            float totalH = LabelFrameHeight(totalFontSize);
                            SmartLabel lb = PinnedLabel("column-total:" + ci + ":" + si,
                                st.FmtT(totalLabels[si].GetValueOrDefault(v)),
                                bx, (float)ValueAxisOrientation.OutsideLabelTop(
                                    barEnd, totalH, reverse), bw,
                                totalH, totalFontSize,
                                TotColor(m, st, ci, si),
                                TotBold(m, st, ci, si), "totallabel");
                            lb.Feature = TotalLabelFeature(ci, si);
                            labels.Add(lb);
                        }
                    }
                }
                else
                {
                    // Stacked charts draw one full-width bar per category, and every series shares
                    // that span.
                    float barW = slotW * WidthPct(m, GanttExtraBarHeightPct);
                    float cx = plotL + ci * slotW + (slotW - barW) / 2;
                    catLeft[ci] = cx; catRight[ci] = cx + barW;
                    separator = barW;
                    for (int si = 0; si < nS; si++)
                    {
                        cellLeft[ci, si] = cx; cellRight[ci, si] = cx + barW;
                        cellMidX[ci, si] = cx + barW / 2;
                    }
                    // Positive and negative segments stack apart from the baseline. Values 4, -3
                    // and 2 give segments 0→4, 0→-3 and 4→6, ending with pos 6 and neg -3. In
                    // percent mode v is the series' percentage rather than the raw value.
                    double pos = 0, neg = 0;
                    for (int si = 0; si < nS; si++)
                    {
                        double? raw = RawVal(m.Series[si], ci);
                        if (raw == null) continue;
                        double v = showAsPercent
                            ? PercentStacking.Percentage(m, si, ci) : raw.Value;
                        double fromV, toV;
                        if (v >= 0) { fromV = pos; pos += v; toV = pos; }
                        else { fromV = neg; neg += v; toV = neg; }
                        float toY = ValueToY(toV), fromY = ValueToY(fromV);
                        float cy = Math.Min(fromY, toY);
                        float bh = Math.Max(Math.Max(fromY, toY) - cy, GrowthLeaderWeight);
                        string col = CellColorFor(m, ci, si);
                        Rect(c, cx, cy, barW, bh, col, whiteBorder: true,
                            feat: "cell:" + ci + ":" + si, border: SeriesBorderFor(m, si));
                        // topY keeps each segment's far end for the series connectors drawn after
                        // the loop.
                        barTop[ci, si] = toY;
                        barDrawn[ci, si] = true;
                        barMidX[ci, si] = cx + barW / 2;
                        topY[ci, si] = toY;
                        if (m.ShowValueLabels)
                        {
                            // Unlike the clustered branch, t here holds the ink color and t2 holds
                            // the label text.
                            string t = SegmentLabelInk(m, st, ci, si, col), t2 = FmtStackLabel(m, st, v, raw, showAsPercent);
                            float stackedFontSize = SegSize(m, st, ci, si);
                            // The frame is EstW + 4, at least 28 and at most the larger of EstW +
                            // 6 and 58. EstW 20 gives 28; EstW 60 gives 64.
                            float wStack = Clamp(EstW(t2, stackedFontSize) + 4f, 28f, Math.Max(EstW(t2, stackedFontSize) + 6f, 58f));
                            labels.Add(VerticalSegmentLabel(m, ci, si,
                                "stack-column:" + ci + ":" + si, t2, cx, cy, barW, bh,
                                wStack, LabelFrameHeight(stackedFontSize), stackedFontSize,
                                t, SegmentLabelOutsideInk(m, st, ci, si),
                                SegBold(m, st, ci, si), v >= 10 ? 1 : 0, null));
                        }
                    }
                    // Only the positive stack sets the category's outer end; an all-negative
                    // category stays on the baseline.
                    catTop[ci] = ValueToY(pos);
                    if (broke && pos > m.AxisBreakAt)
                        BreakMarkerV(c, cx, barW, ValueToY(m.AxisBreakAt) + (reverse ? -1.5f : -4f));
                    if (m.ShowTotals)
                    {
                        // The total is the net of both stacks (4, -3 and 2 give 3); percent mode
                        // always shows "100%".
                        string totText = showAsPercent ? "100%" : st.FmtT(pos + neg);
                        float stackTotalFont = TotSize(m, st, ci, -1);
                        float stackTotalH = LabelFrameHeight(stackTotalFont);
                        string stackTotalColor = TotColor(m, st, ci, -1);
                        bool stackTotalBold = TotBold(m, st, ci, -1);
                        if (showAsPercent)
                        {
                            // In percent mode the total is a free SmartLabel anchored at the stack
                            // top, 32 to 58 points wide, rather than a pinned label.
                            float wStack = Clamp(EstW(totText, stackTotalFont), 32f, 58f);
                            labels.Add(new SmartLabel
                            {
                                Id = "stack-column-total:" + ci,
                                Text = totText,
                                AnchorX = cx + barW / 2f,
                                AnchorY = ValueToY(pos),
                                DesiredX = cx + barW / 2f - wStack / 2f,
                                DesiredY = (float)ValueAxisOrientation.OutsideLabelTop(
                                    ValueToY(pos), stackTotalH, reverse),
                                Width = wStack,
                                Height = stackTotalH,
                                Size = stackTotalFont,
                                Color = stackTotalColor,
                                Bold = stackTotalBold,
                                Feature = TotalLabelFeature(ci, -1),
                                Priority = TotalLabelPriority
                            });
                        }
                        else
                        {
                            // The pinned total is at least as wide as the bar and centred on it.
                            float wTot = Math.Max(EstW(totText, stackTotalFont), barW);
                            var lb = PinnedLabel("stack-column-total:" + ci, totText,
                                cx + barW / 2 - wTot / 2,
                                (float)ValueAxisOrientation.OutsideLabelTop(
                                    ValueToY(pos), stackTotalH, reverse), wTot,
                                stackTotalH, stackTotalFont,
                                stackTotalColor,
                                stackTotalBold, "totallabel");
                            lb.Feature = TotalLabelFeature(ci, -1);
                            labels.Add(lb);
                        }
                    }
                }
                // The category label is centred across the whole slot and registered as editable
                // text for its category index.
                if (m.ShowCategoryLabels) Editable(Text(c, m.Categories[ci], plotL + ci * slotW, (float)ValueAxisOrientation.CategoryLabelTop(plotT, plotB, st.CatH, reverse), slotW, st.CatH,
                        CatSize(m, st, ci), CatColor(m, st, ci), CatBold(m, st, ci),
                        PP.PpParagraphAlignment.ppAlignCenter,
                        CategoryLabelFeature(ci)),
                        ChartTextTarget.Category, ci, m.Categories[ci]);
            }

            // Stacked: optional connectors between the segments of each marked series.
            if (stacked && ChartFeatureRules.SeriesConnectorsAreActive(m))
                for (int si = 0; si < nS; si++)
                    if (ChartFeatureRules.ShouldRenderSeriesConnector(m, si))
                        for (int ci = 0; ci < nCat - 1; ci++)
                            ConnectorLine(c, catRight[ci], topY[ci, si], catLeft[ci + 1], topY[ci + 1, si], m, si);

            // The zero baseline runs across the full plot after the bars are drawn.
            Line(c, plotL, baseY, plotL + plotW, baseY, "#808080", 1f);

            // Left value scale in the reserved gutter.
            if (m.ShowYAxis)
                DrawYAxisLeft(c, ax, sTicks, yAxisUnit, left, axW, plotL, plotT, plotB, ValueToY);

            // Each category adds two obstacle points, at its left and right bar edges, at the
            // outer end plus room for a total label when totals show. ObstacleShift keeps arrows
            // clear of these.
            var cagrObstacleX = new List<double>(nCat * 2);
            var cagrObstacleEdge = new List<double>(nCat * 2);
            for (int ci = 0; ci < nCat; ci++)
            {
                double outsideEnd = ClusteredColumnLayout.AnnotationAnchorEnd(
                    catTop[ci], m.ShowTotals, st.TotalH, reverse);
                cagrObstacleX.Add(catLeft[ci]);
                cagrObstacleEdge.Add(outsideEnd);
                cagrObstacleX.Add(catRight[ci]);
                cagrObstacleEdge.Add(outsideEnd);
            }

            // Category-level anchors use series -1, and each bar reports whether it was drawn.
            // Level differences and anchor markers read this geometry.
            var plotGeometry = new LevelDifferencePlotGeometry(
                LevelDifferenceOrientation.Vertical, nCat, nS,
                LevelDifferenceLayout.BarsPerCategory(m), separator);
            for (int ci = 0; ci < nCat; ci++)
            {
                plotGeometry.SetCategory(ci, catLeft[ci], catRight[ci], AnchorBase(ci, -1), AnchorX(ci, -1));
                for (int si = 0; si < nS; si++)
                    plotGeometry.SetBar(ci, si, cellMidX[ci, si], AnchorBase(ci, si), AnchorX(ci, si),
                        barDrawn[ci, si]);
            }
            // Anchor markers appear only when at least one annotation exists.
            if (arrows.Count > 0 || totalArrows.Count > 0 || hasLevelDifference)
                DrawAnnotationAnchorMarkers(c, plotGeometry);

            for (int ai = 0; ai < arrows.Count; ai++)
            {
                var cagr = arrows[ai];
                string caption;
                // An arrow whose caption number cannot be computed is skipped entirely, shapes
                // included.
                if (!GrowthMath.TryCaptionNumber(m, cagr, cagr.ValueMode, cagr.Decimals,
                    out caption)) continue;
                int cagrIndex = AnnotationIndex(m.CagrArrows, cagr);
                string shapeId = "cagr:" + cagrIndex;
                string labelId = "cagr-label:" + cagrIndex;
                // The anchor series for each end comes from the arrow's settings; a negative
                // result anchors at category level through AnchorX and AnchorY.
                int fromSeries = GrowthEndpoints.AnchorSeries(
                    cagr.FromSeries, cagr.SeriesIndex, nS, stacked);
                int toSeries = GrowthEndpoints.AnchorSeries(
                    cagr.ToSeries, cagr.SeriesIndex, nS, stacked);
                float fromX = AnchorX(cagr.FromCat, fromSeries);
                float toX = AnchorX(cagr.ToCat, toSeries);
                float fromY1 = AnchorY(cagr.FromCat, fromSeries);
                float toY1 = AnchorY(cagr.ToCat, toSeries);
                // The lane is picked by arrow index, moved by GrowthLineAutoY to suit the anchors,
                // then set by the arrow's own height percentage or level inside the plot.
                float preferred = (float)ValueAxisOrientation.AnnotationLaneY(
                    top, h, legendTopH, legendBotH, ai, reverse);
                float y = GrowthLineAutoY(fromY1, toY1, preferred, ai, reverse, extraLaneH);
                float arrowY = (float)ClusteredColumnLayout.AnnotationLineY(
                    plotT, plotH, y, cagr.LineHeightPct, cagr.LineHeightLevel,
                    preferred, reverse);
                double visualStartX;
                double visualEndX;
                // x1 and x2 fill the y slots of Line and Arrow below: they are the heights of the
                // arrow's start and end.
                ClusteredColumnLayout.GrowthDiagonalEnds(
                    fromY1, toY1, arrowY, reverse, out visualStartX, out visualEndX);
                float x1 = (float)visualStartX, x2 = (float)visualEndX;
                float capH = GrowthCaptionSize(c, cagr.TextSize);
                float ellipseH = GrowthEllipseHeight(c, capH);
                // Clearance grows by one lane per arrow index, so later arrows keep further from
                // the bars. The shift moves both ends and arrowY together.
                float adjustY = ObstacleShift(fromX, x1, toX, x2, arrowY, ellipseH,
                    8f + ai * extraLaneH);
                x1 += adjustY;
                x2 += adjustY;
                arrowY += adjustY;
                string lineCol = string.IsNullOrEmpty(cagr.LineColor) ? "#000000" : cagr.LineColor;
                string arrowCol = string.IsNullOrEmpty(cagr.ArrowColor) ? lineCol : cagr.ArrowColor;
                // Weight is clamped to 0.5..4 and defaults to 1 when unset or non-positive; 6
                // becomes 4 and 0.2 becomes 0.5.
                float arrowW = cagr.LineWeight > 0f
                    ? Math.Min(Math.Max(cagr.LineWeight, .5f), 4f) : 1f;
                // Thin solid leaders drop from each arrow end to its anchor; only the diagonal
                // arrow takes the dash style.
                TagGrowthPart(Line(c, fromX, x1, fromX, fromY1, lineCol, .75f, shapeId),
                    GrowthLeaderRole);
                TagGrowthPart(Line(c, toX, x2, toX, toY1, lineCol, .75f, shapeId),
                    GrowthLeaderRole);
                TagGrowthLine(ApplyDashStyle(Arrow(c, fromX, x1, toX, x2, arrowCol, arrowW, shapeId),
                    cagr.LineDashStyle ?? "Solid"), plotT, plotH, arrowY, x2 - x1);
                GrowthEndHandle(c, fromX, x1, shapeId, GrowthArrowEnd.Start);
                GrowthEndHandle(c, toX, x2, shapeId, GrowthArrowEnd.End);
                if (!cagr.HideLabel)
                {
                float lblH = capH;
                string lblCol = string.IsNullOrEmpty(cagr.TextColor) ? "#000000" : cagr.TextColor;
                string suffix = GrowthMath.IsPerPeriod(cagr.ValueMode) ? "p.a." : string.Empty;
                string label = GrowthAnnotationText(cagr.CaptionOverride, caption, cagr.Label, suffix);
                // The label ellipse is centred on the arrow's midpoint. Its border falls back to
                // the line color, and per-period modes add "p.a.".
                Editable(GrowthEllipse(c, (fromX + toX) / 2, (x1 + x2) / 2, label,
                    lblH, lblCol, cagr.TextBold, string.IsNullOrEmpty(cagr.LabelBorderColor) ? lineCol : cagr.LabelBorderColor, labelId, cagr.LabelFill, cagr.LabelBorderWeight),
                        ChartTextTarget.CagrLabel, cagrIndex, label);
                }
            }

            for (int ti = 0; ti < totalArrows.Count; ti++)
            {
                var total = totalArrows[ti];
                string caption;
                if (!GrowthMath.TryCaptionNumber(m, total, total.ValueMode, total.Decimals,
                    out caption)) continue;
                int totalIndex = AnnotationIndex(m.TotalGrowthArrows, total);
                string shapeId = "total-growth:" + totalIndex;
                string labelId = "total-growth-label:" + totalIndex;
                // Total growth arrows are brackets: a leader up from the start anchor, a flat line
                // at the lane, and an arrow down to the end anchor.
                int fromSeries = GrowthEndpoints.AnchorSeries(
                    total.FromSeries, total.SeriesIndex, nS, stacked);
                int toSeries = GrowthEndpoints.AnchorSeries(
                    total.ToSeries, total.SeriesIndex, nS, stacked);
                float fromX = AnchorX(total.FromCat, fromSeries);
                float toX = AnchorX(total.ToCat, toSeries);
                float fromY1 = AnchorY(total.FromCat, fromSeries);
                float toY1 = AnchorY(total.ToCat, toSeries);
                // Lane indexes continue after the CAGR arrows, so the two kinds never share a
                // lane.
                float baseLaneY = (float)ValueAxisOrientation.AnnotationLaneY(
                    top, h, legendTopH, legendBotH, arrows.Count + ti, reverse);
                float laneY = GrowthLineAutoY(fromY1, toY1, baseLaneY,
                    arrows.Count + ti, reverse, extraLaneH);
                float y = (float)ClusteredColumnLayout.AnnotationLineY(
                    plotT, plotH, laneY, total.LineHeightPct, total.LineHeightLevel,
                    baseLaneY, reverse);
                float capH = GrowthCaptionSize(c, total.TextSize);
                // The line is flat, so the obstacle check passes y as both end heights.
                y += ObstacleShift(fromX, y, toX, y, y, GrowthEllipseHeight(c, capH),
                    8f + (arrows.Count + ti) * extraLaneH);
                string lineCol = string.IsNullOrEmpty(total.LineColor) ? "#000000" : total.LineColor;
                string arrowCol = string.IsNullOrEmpty(total.ArrowColor) ? lineCol : total.ArrowColor;
                float arrowW = total.LineWeight > 0f ? Math.Min(Math.Max(total.LineWeight, .5f), 4f) : 1f;
                string dash = total.LineDashStyle ?? "Solid";
                // Unlike CAGR leaders, all three bracket parts use the arrow weight and dash
                // style.
                TagGrowthPart(ApplyDashStyle(
                    Line(c, fromX, y, fromX, fromY1, lineCol, arrowW, shapeId), dash),
                    GrowthLeaderRole);
                TagGrowthLine(ApplyDashStyle(
                    Line(c, fromX, y, toX, y, lineCol, arrowW, shapeId), dash),
                    plotT, plotH, y, 0f);
                TagGrowthPart(ApplyDashStyle(
                    Arrow(c, toX, y, toX, toY1, arrowCol, arrowW, shapeId), dash),
                    GrowthLeaderRole);
                GrowthEndHandle(c, fromX, fromY1, shapeId, GrowthArrowEnd.Start);
                GrowthEndHandle(c, toX, toY1, shapeId, GrowthArrowEnd.End);
                if (!total.HideLabel)
                {
                float lblH = capH;
                string lblCol = string.IsNullOrEmpty(total.TextColor) ? "#000000" : total.TextColor;
                string label = GrowthAnnotationText(total.CaptionOverride, caption,
                    total.Label, GrowthMath.IsPerPeriod(total.ValueMode) ? "p.a." : string.Empty);
                Editable(GrowthEllipse(c, (fromX + toX) / 2, y, label,
                            lblH, lblCol, total.TextBold,
                            string.IsNullOrEmpty(total.LabelBorderColor) ? lineCol : total.LabelBorderColor,
                            labelId, total.LabelFill, total.LabelBorderWeight),
                        ChartTextTarget.TotalGrowthLabel, totalIndex, label);
                }
            }

            // The total-difference arrow moves past the delta caption room only when level
            // differences take that room.
            float arrowColLeftOfCaptions = hasLevelDifference ? deltaClear : 0f;

            DrawLevelDifferences(c, m, levelDifferences, plotGeometry, stacked, plotL, plotW, left, top, w, h);

            // Total difference (right side): dimensioning arrow + %-change text
            if (hasTotalDifference)
            {
                TotalDifferenceArrow t = m.TotalDifference;
                int i1 = t.FromCat, i2 = t.ToCat;
                float topFrom = catTop[i1], topTo = catTop[i2];
                float arrowX = plotL + plotW + valueLinePad + 14f
                    + arrowColLeftOfCaptions;
                // Each category's leader starts 78% across its slot at the category's outer end
                // and runs to just past the arrow.
                Line(c, plotL + i1* slotW + slotW* 0.78f, topFrom, arrowX + 4, topFrom, "#000000", .75f);
                Line(c, plotL + i2* slotW + slotW* 0.78f, topTo, arrowX + 4, topTo, "#000000", .75f);
                // The double arrow is drawn only when the ends are more than 6 points apart, and
                // is inset 2 points at each end.
                if (Math.Abs(topFrom - topTo) > 6)
                    DoubleArrow(c, arrowX, Math.Min(topFrom, topTo) + 2, arrowX, Math.Max(topFrom, topTo) - 2, "#203864", 1.15f);
                // When the first sum is non-zero the caption is a relative change (sums 200 to 250
                // give 0.25 in the percent format); otherwise it is the absolute difference.
                string pct = Math.Abs(catSum[i1])>1e-9
                    ? ((catSum[i2]/catSum[i1]-1).ToString(PctFormat(t.Decimals)))
                    : st.FmtV(catSum[i2]-catSum[i1]);
                Text(c, pct, arrowX + 3, (topFrom + topTo) / 2 - 6.5f, 35, GrowthHandleSize, 9, "#203864",
                            true, PP.PpParagraphAlignment.ppAlignLeft, "total-difference");
            }

            // Value lines and their labels come after the bars and annotations and use the same
            // end pad as the plot.
            ValueLinesAcrossPlot(c, m, valueLines, ValueToY, columnValueLineMap,
                plotL, plotW, plotT, plotB, plotEndPad);
            ValueLineLabelsAcrossPlot(c, m, valueLines, ValueToY,
                plotL, plotW, plotT, plotB, plotEndPad);
            // Labels are placed last, within a box from the chart's left edge across the right
            // column. Vertically the box runs from the plot top (reversed) or below the top
            // legend, down to above the bottom legend (reversed) or the plot bottom.
            DrawSmartLabels(c, labels, left, reverse ? plotT : top + legendTopH,
                plotL + plotW + arrowColW, reverse ? (top + h - legendBotH) : plotB);

            // A value maps through the same transform, nMin/range scale, plot edges and
            // orientation as the axis, the gridlines and the value-line map above.
            float ValueToY(double value)
                => (float)ValueAxisOrientation.ColumnY(tv(value), nMin, range, plotT, plotB, reverse);

            // The value end an annotation stands on: the category's outer end for series -1,
            // otherwise that bar's own end (the baseline when the bar was not drawn).
            float AnchorBase(int category, int series)
                => series < 0 ? catTop[category] : barTop[category, series];

            // Series -1 anchors at the middle of the category's bars, a series at its own bar.
            float AnchorX(int category, int series)
                => series < 0 ? (catLeft[category] + catRight[category]) / 2f : cellMidX[category, series];

            // Growth arrows stand on the anchor, moved past the total label where one sits there.
            float AnchorY(int category, int series)
                => (float)ClusteredColumnLayout.AnnotationAnchorEnd(AnchorBase(category, series),
                    ClusteredColumnLayout.AnnotationAnchorClearsTotalLabel(m.ShowTotals, stacked, series),
                    st.TotalH, reverse);

            // The move toward the lane side that keeps an arrow the lane's clearance away from
            // every obstacle its span reaches, as GrowthMath.GrowthShaftLift measures it on the
            // arrow at that x. The move stops where the label ellipse, half an ellipse past the
            // arrow's outermost point lineY, would leave the chart area beside the legend.
            float ObstacleShift(float fromX, float fromY, float toX, float toY,
                float lineY, float ellipseH, float clearance)
            {
                float shift = (float)GrowthMath.GrowthShaftLift(fromX, fromY, toX, toY,
                    cagrObstacleX, cagrObstacleEdge, clearance, reverse);
                // The shift is kept on the lane side and stopped at the limit. Normally, with top
                // 0, legendTopH 20, ellipseH 16 and lineY 60, the limit is -32: a shift of -50
                // becomes -32 and a shift of +5 becomes 0. When reversed, the shift is held to the
                // range 0..limit.
                float limit = reverse
                    ? top + h - legendBotH - ellipseH / 2f - lineY
                    : top + legendTopH + ellipseH / 2f - lineY;
                return reverse ? Math.Max(0f, Math.Min(shift, limit)) : Math.Min(0f, Math.Max(shift, limit));
            }
        }

    }
}
