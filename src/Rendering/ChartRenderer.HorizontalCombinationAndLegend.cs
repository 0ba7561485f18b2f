/*
 * Draws a horizontal combination chart as native PowerPoint shapes, and builds, measures and draws
 * the standalone legend for charts. In the chart, categories run down the slide as slots, bar
 * series fill rows inside each slot, and line series join points at the slot centres. Primary and
 * secondary values share one horizontal plot width, each with its own niced range, and `px` picks
 * the mapping by the series' axis. The legend functions all start from `LegendEntries` and one
 * text measurer, so the size a caller plans with `LegendColumnWidth`, `LegendObjectHeight` or
 * `LegendFittedBox` matches what `RenderLegend` lays out. Glyph faces for that measurer are loaded
 * once per weight and cached in shared static fields under a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Bririto.Addin.Model;
using Bririto.Addin.Services;

namespace Bririto.Addin.Rendering
{
    /// <summary>
    /// Renders a ChartModel as native PowerPoint shapes (the “Create as native PowerPoint shapes” path).
    /// </summary>
    public static partial class ChartRenderer
    {
        static void DrawHorizontalCombination(Ctx c, ChartModel m, float left, float top, float w, float h)
        {
            var st = new Styles(m);
            int n = m.Categories.Count;
            var primary = m.YAxis ?? new AxisStyle();
            var secondary = m.SecondaryAxis ?? new AxisStyle();
            bool hasSecondary = m.Series.Any(s => s.ValueAxis == SeriesValueAxis.Secondary);
            double pMin, pMax, sMin, sMax;
            CombinationRange(m, SeriesValueAxis.Primary, out pMin, out pMax);
            CombinationRange(m, SeriesValueAxis.Secondary, out sMin, out sMax);
            // Primary ticks are also needed when only gridlines are shown. Secondary ticks are
            // built only when a secondary axis will be drawn, so both lists are non-null whenever
            // the axis calls below use them.
            var primaryTicks = m.ShowYAxis || m.ShowGridlines ? AxisTicks(primary, pMin, pMax, v => v) : null;
            var secondaryTicks = m.ShowYAxis && hasSecondary ? AxisTicks(secondary, sMin, sMax, v => v) : null;
            string primarySuffix = Styles.Suffix(primary.Suffix, m.NumberFormat), secondarySuffix = Styles.Suffix(secondary.Suffix, m.NumberFormat);
            // Room for the legend above the plot, plus a 2pt gap, is kept only when a legend is
            // shown and there is more than one series.
            float legendHeight = m.ShowLegend && m.Series.Count > 1 ? SeriesLegendHeight(m, w) + 2 : 0f;
            // The primary value axis sits below the plot, and the secondary axis, when present,
            // sits above it under the legend. Each gets a band of GanttBarThicknessMax.
            float tickSpace = m.ShowYAxis ? GanttBarThicknessMax : 0f;
            float headerSpace = m.ShowYAxis && hasSecondary ? GanttBarThicknessMax : 0f;
            // The gutter is sized for the longest category name at 4.4pt per character plus 8pt,
            // clamped to 28–130pt. A 7-character name gives 7 × 4.4 + 8 = 38.8pt, and a
            // 40-character name gives 184pt, which clamps to 130pt.
            float labelGutter = m.ShowCategoryLabels ? Clamp(m.Categories.Max(v => Approx(v, 4.4f)), 28f, 130f) : 4f;
            // 60pt on the right holds a value label of width 55 placed 3pt past the longest
            // positive bar.
            float rightGutter = m.ShowValueLabels ? 60f : 4f;
            var items = ValueLineItems(m);
            var levelDifferences = Bririto.Addin.Model.CombinationChartRules.DrawableLevelDifferences(m);
            bool hasVisibleLevelDifference = false;
            // The scan stops at the first level difference that passes validation, because one
            // visible difference is enough to reserve caption room and marker space.
            for (int differenceIndex = 0; differenceIndex < levelDifferences.Count && !hasVisibleLevelDifference; differenceIndex++)
                hasVisibleLevelDifference = Bririto.Addin.Model.ChartFeatureRules.Valid(levelDifferences[differenceIndex], m);
            float levelDifferenceCaptionRoom = hasVisibleLevelDifference ? LevelDifferenceCaptionRoom(c) : 0f;
            int barRows = Bririto.Addin.Model.CombinationChartRules.ClusteredSeriesCount(m);
            float trackFactor = WidthPct(m, 0.72f);
            // The plot width gives up the category gutter, the right label gutter and any
            // level-difference caption room, all taken from the given width `w`.
            float plotL = left + labelGutter, plotW = w - labelGutter - rightGutter - levelDifferenceCaptionRoom;
            float contentY = top + legendHeight + headerSpace, plotB = top + h - tickSpace;
            // With a visible level difference and at least one clustered bar row, a reserve is
            // taken from both the top and the bottom of the content height. The plot therefore
            // shrinks by twice this amount and stays centred.
            float topReserve = hasVisibleLevelDifference && barRows > 0
                ? (float)Bririto.Addin.Model.LevelDifferenceLayout.OuterStopReserve(
                    plotB - contentY, n, barRows, trackFactor)
                : 0f;
            float plotT = contentY + topReserve;
            float innerPlotB = plotB - topReserve;
            float plotH = innerPlotB - plotT;
            // Layout fails with an exception, rather than drawing overlapping shapes, when either
            // plot dimension is smaller than the default gantt bar thickness.
            if (plotH < GanttBarDefaultThickness || plotW < GanttBarDefaultThickness) throw new InvalidOperationException("Chart area too small");
            // Each value maps linearly across the plot width from its axis's niced minimum to its
            // maximum. With pMin 0, pMax 100, plotL 50 and plotW 200, a value of 25 maps to 50 +
            // 0.25 × 200 = 100.
            Func<double, float> mapPrimary = v => plotL + (float)((v - pMin) / (pMax - pMin)) * plotW, mapSecondary = v => plotL + (float)((v - sMin) / (sMax - sMin)) * plotW;
            Func<SeriesModel, double, float> px = (s, v) => s.ValueAxis == SeriesValueAxis.Secondary ? mapSecondary(v) : mapPrimary(v);
            var labels = new List<SmartLabel>();

            if (m.ShowGridlines) DrawVerticalGridlines(c, m, primaryTicks, plotT, innerPlotB, plotL, plotL + plotW, mapPrimary);
            // The track layout splits the plot height into one slot per category, and places each
            // slot's bar rows inside a share of the slot set by the bar width percentage (0.72 by
            // default).
            var track = new CombinationTrackLayout(plotT, plotH, n, barRows, trackFactor);
            // Bar series keep their original index into m.Series, because colours, borders and
            // shape feature ids key on that index. The row number is only their position among the
            // bar series.
            var bars = m.Series
                .Select((series, index) => new { series, index })
                .Where(item => item.series.ChartRole == SeriesChartRole.Bar).ToList();
            // Labels are centred on BarExtent, while the rectangle itself is drawn with
            // DrawnBarExtent.
            float barH = (float)track.BarExtent;
            for (int cat = 0; cat < n; cat++)
            {
                for (int row = 0; row < bars.Count; row++)
                {
                    int ser = bars[row].index; var s = bars[row].series; var raw = RawVal(s, cat);
                    if (raw.HasValue)
                    {
                        // Each bar spans from its axis's zero to the value, so negative values
                        // extend left of the baseline.
                        float baseline = px(s, 0), end = px(s, raw.Value), y = (float)track.BarStart(cat, row);
                        // The width never drops below 0.75pt, so a zero value still shows as a
                        // hairline that can be selected.
                        Rect(c, Math.Min(baseline, end), y, Math.Max(Math.Abs(baseline - end), 0.75f), (float)track.DrawnBarExtent,
                            CellColorFor(m, cat, ser), false, "cell:" + cat + ":" + ser, SeriesBorderFor(m, ser));
                        if (m.ShowValueLabels)
                        {
                            // A positive label starts 3pt past the bar end. A negative label ends
                            // 3pt before it: it starts at end − 58, is 55 wide and is
                            // right-aligned.
                            float desiredX = raw.Value >= 0 ? end + 3 : end - 58;
                            labels.Add(new SmartLabel { Id = "combo-bar:" + ser + ":" + cat, Text = CombinationValue(m, s, raw.Value),
                                AnchorX = end, AnchorY = y + barH / 2, DesiredX = desiredX, DesiredY = y + barH / 2 - st.LabH / 2, Width = 55, Height = st.LabH,
                                Size = st.VSize, Color = st.VColor, Priority = cat == n - 1 ? 1 : 0, Alignment = raw.Value >= 0 ? PpParagraphAlignment.ppAlignLeft : PpParagraphAlignment.ppAlignRight });
                        }
                    }
                }
            }
            foreach (var item in m.Series
                .Select((series, index) => new { series, index })
                .Where(item => item.series.ChartRole == SeriesChartRole.Line))
            {
                var line = item.series;
                // The connecting polyline needs at least two categories. Every category
                // contributes a node through Val, while the dots below skip categories whose
                // RawVal is empty.
                if (n >= 2)
                {
                    var fb = c.Slide.Shapes.BuildFreeform(Microsoft.Office.Core.MsoEditingType.msoEditingAuto, px(line, Val(line, 0)), (float)track.SlotCentre(0));
                    for (int cat = 1; cat < n; cat++)
                        fb.AddNodes(MsoSegmentType.msoSegmentLine, Microsoft.Office.Core.MsoEditingType.msoEditingAuto,
                            px(line, Val(line, cat)), (float)track.SlotCentre(cat), 0, 0, 0, 0);
                    var shape = fb.ConvertToShape();
                    shape.Fill.Visible = MsoTriState.msoFalse;
                    shape.Line.ForeColor.RGB = Palette.ToOle(SColor(m, item.index));
                    shape.Line.Weight = 2.25f;
                    shape.Shadow.Visible = MsoTriState.msoFalse;
                    // The line shape is tracked under the series' legend swatch feature id.
                    c.Track(shape, "legendswatch:" + item.index);
                }
                for (int cat = 0; cat < n; cat++)
                {
                    var raw = RawVal(line, cat);
                    if (!raw.HasValue) continue;
                    var x = px(line, raw.Value);
                    var y = (float)track.SlotCentre(cat);
                    // Each present point gets a 5pt dot, tracked under the same cell feature id
                    // that bars use.
                    CombinationDot(c, x, y, SColor(m, item.index), "cell:" + cat + ":" + item.index);
                    if (m.ShowValueLabels) labels.Add(new SmartLabel { Id = "combo-line:" + item.index + ":" + cat,
                        Text = CombinationValue(m, line, raw.Value), AnchorX = x, AnchorY = y, DesiredX = x + 4, DesiredY = y - st.LabH / 2,
                        Width = 55, Height = st.LabH, Size = st.VSize, Color = st.VColor, Priority = cat == n - 1 ? 2 : 0, Alignment = PpParagraphAlignment.ppAlignLeft });
                }
            }
            if (hasVisibleLevelDifference)
            {
                // The annotation geometry maps values through the axis of the first series in the
                // model.
                var plotGeometry = CombinationAnnotationGeometry.Build(
                    m, track, Model.LevelDifferenceOrientation.Horizontal, v => px(m.Series[0], v));
                DrawCombinationAnchorMarkers(c, m, plotGeometry);
                DrawLevelDifferences(c, m, levelDifferences, plotGeometry, false, plotT, plotH,
                    left, top, w, h);
            }
            // Value lines and their labels are placed with the primary axis mapping only.
            ValueLinesDownPlot(c, m, items, mapPrimary, BarValueLineMap(pMin, pMax - pMin, plotL, plotW, false, m, false), plotL, plotW, plotT, innerPlotB);
            ValueLineLabelsDownPlot(c, m, items, mapPrimary, false, plotL, plotW, plotT, innerPlotB, 45f, 47f);
            // Smart labels may spread into the right gutter, but not above the plot or below the
            // inner plot bottom.
            DrawSmartLabels(c, labels, plotL, plotT, plotL + plotW + rightGutter, innerPlotB);
            // Category names are right-aligned in the gutter with a 4pt margin, centred on their
            // slot, and registered as editable category text.
            if (m.ShowCategoryLabels) for (int cat = 0; cat < n; cat++) Editable(Text(c, m.Categories[cat], left, (float)track.SlotCentre(cat) - st.CatH / 2, labelGutter - 4, st.CatH,
                CatSize(m, st, cat), CatColor(m, st, cat), CatBold(m, st, cat), PpParagraphAlignment.ppAlignRight, CategoryLabelFeature(cat)), ChartTextTarget.Category, cat, m.Categories[cat]);
            // The zero line on the primary axis is added after the bars, so in PowerPoint's shape
            // order it sits on top of them.
            Line(c, mapPrimary(0), plotT, mapPrimary(0), innerPlotB, "#808080");
            if (m.ShowYAxis)
            {
                DrawCombinationHorizontalAxis(c, primary, primaryTicks, primarySuffix, plotL, plotW, innerPlotB, false, mapPrimary);
                // The secondary axis runs along the plot top with top set to true, which turns its
                // ticks upward and puts its labels above the line.
                if (hasSecondary) DrawCombinationHorizontalAxis(c, secondary, secondaryTicks, secondarySuffix, plotL, plotW, plotT, true, mapSecondary);
            }

            // Estimated text width at a given width per character, with EstW's 8pt of slack.
            float Approx(string text, float charWidth) => (text?.Length ?? 0) * charWidth + 8f;
        }

        /// <summary>Four-clock anchors mark rendered ends only: the left carrier where used and every drawn bar end.</summary>
        static void DrawCombinationAnchorMarkers(
            Ctx c,
            ChartModel model,
            Bririto.Addin.Model.LevelDifferencePlotGeometry geometry)
        {
            // An index of -1 stands for the left carrier. When its endpoint is on the left axis,
            // every category gets that marker in addition to one for each bar that was actually
            // drawn.
            bool leftAxis = CombinationChartRules.EndpointIsOnLeftAxis(model, -1);
            for (int category = 0; category < geometry.CategoryCount; category++)
            {
                if (leftAxis) AnchorMarkerOn(c, geometry, category, -1);
                for (int row = 0; row < geometry.RowCount; row++)
                    if (geometry.BarDrawn(category, row)) AnchorMarkerOn(c, geometry, category, row);
            }
        }

        static void CombinationRange(ChartModel model, SeriesValueAxis axis, out double niceMin, out double niceMax)
        {
            // Min and max start at 0, so zero is always inside the range. Values from 5 to 20 give
            // a raw range of 0–20 before nicing, and an axis with no series passes 0–0.
            double min = 0, max = 0;
            foreach (var series in model.Series.Where(value => value.ValueAxis == axis))
                for (int cat = 0; cat < model.Categories.Count; cat++)
                {
                    double? raw = RawVal(series, cat);
                    if (raw.HasValue) { min = Math.Min(min, raw.Value); max = Math.Max(max, raw.Value); }
                }
            // Nicing of the raw range is left to AxisTickGeometry.Range, using the axis style of
            // the requested axis.
            AxisTickGeometry.Range(CombinationAxisStyle(model, axis), min, max, out niceMin, out niceMax);
        }

        static AxisStyle CombinationAxisStyle(ChartModel model, SeriesValueAxis axis)
        {
            // An axis with no style of its own falls back to a default AxisStyle, so callers never
            // receive null.
            var style = axis == SeriesValueAxis.Secondary ? model.SecondaryAxis : model.YAxis; return style ?? new AxisStyle();
        }

        static string CombinationValue(ChartModel model, SeriesModel series, double value)
        {
            var style = series.ValueAxis == SeriesValueAxis.Secondary ? model.SecondaryAxis : model.YAxis; style = style ?? new AxisStyle();
            // The value is formatted with the current culture's "N" format, using the model's
            // decimal count, plus the suffix of the series' own axis. With 1 decimal, 1234.5
            // becomes "1,234.5" followed by the suffix in an English culture.
            return value.ToString("N" + model.Decimals) + Styles.Suffix(style.Suffix, model.NumberFormat);
        }

        /// <summary>
        /// The gutter is 6pt when numbers are hidden. Otherwise it scales the longest formatted
        /// tick (or 1 character when there are no ticks) by the annotation text size and
        /// GanttExtraBarHeightPct, then adds 12pt. A 5-character tick gives 5 × size × pct + 12.
        /// </summary>
        static float CombinationAxisGutter(List<double> ticks, AxisStyle style, string suffix) =>
            style.HideNumbers ? 6
            : (ticks == null || ticks.Count == 0 ? 1
                : ticks.Max(value => (value.ToString("N" + style.Decimals) + suffix).Length))
            * GanttAnnotationTextSize * GanttExtraBarHeightPct + 12;

        static void DrawCombinationYAxisRight(Ctx c, AxisStyle axis, List<double> ticks, string suffix, float x, float gutter,
            float plotT, float plotB, Func<double, float> y)
        {
            Line(c, x, plotT, x, plotB, "#808080", 1, "yaxis");
            foreach (double value in ticks)
            {
                float yy = y(value);
                // Ticks more than 1pt outside the plot span are skipped, which allows for rounding
                // at the ends of the niced range.
                if (yy < plotT - 1 || yy > plotB + 1) continue;
                if (axis.Ticks) Line(c, x, yy, x + 3, yy, "#808080", 1, "yaxis");
                // Labels start 6pt right of the axis and fill the rest of the gutter, but are
                // never narrower than 6pt.
                if (!axis.HideNumbers) Text(c, value.ToString("N" + axis.Decimals) + suffix, x + 6, yy - 6,
                    Math.Max(gutter - 6, 6), 12, GanttAnnotationTextSize, "#808080", false, PpParagraphAlignment.ppAlignLeft, "yaxis");
            }
        }

        static void DrawCombinationHorizontalAxis(Ctx c, AxisStyle axis, List<double> ticks, string suffix, float plotL,
            float plotW, float y, bool top, Func<double, float> x)
        {
            Line(c, plotL, y, plotL + plotW, y, "#808080", 1, "yaxis");
            foreach (double value in ticks)
            {
                float xx = x(value);
                // As on the vertical axis, ticks that map more than 1pt outside the plot width are
                // dropped.
                if (xx < plotL - 1 || xx > plotL + plotW + 1) continue;
                float tick = top ? -3 : 3;
                if (axis.Ticks) Line(c, xx, y, xx, y + tick, "#808080", 1, "yaxis");
                // Each label is an 80pt box centred on its tick. It sits 15pt above a top axis or
                // 3pt below a bottom axis.
                if (!axis.HideNumbers) Text(c, value.ToString("N" + axis.Decimals) + suffix, xx - 40, top ? y - 15 : y + 3,
                    80, 12, GanttAnnotationTextSize, "#808080", false, PpParagraphAlignment.ppAlignCenter, "yaxis");
            }
        }

        static void CombinationDot(Ctx c, float x, float y, string color, string feature)
        {
            // The oval is offset by half its 5pt size, so it is centred on the point.
            var shape = c.Slide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, x - 2.5f, y - 2.5f, 5, 5);
            shape.Fill.Solid(); shape.Fill.ForeColor.RGB = Palette.ToOle(color);
            shape.Line.Visible = MsoTriState.msoFalse; shape.Shadow.Visible = MsoTriState.msoFalse; c.Track(shape, feature);
        }

        // ─────────────── legends ───────────────
        /// <summary>
        /// One measurer shared by the renderer and every sizing/fit decision, so they can never disagree. The
        /// advance widths of the rendered face price each string exactly (an arithmetic approximation was
        /// measuring ~15% over the drawn text, so fitting and sizing both departed from layout); the estimate
        /// only remains where the face could not be loaded.
        /// </summary>
        public static Func<string, double> LegendTextMeasure(ChartModel m)
        {
            // Size and bold face are read once, so every string measured by the returned closure
            // uses the same settings.
            float size = LegendTextSize(m);
            var face = LegendGlyphFace(m?.LegendLabels != null && m.LegendLabels.Bold);
            return text =>
            {
                double exact = AdvanceEms(face, text);
                // A face width in ems is scaled by the point size plus 2pt. An empty string
                // therefore measures 2pt, and a missing face or glyph falls back to
                // LegendLayout.TextWidth.
                return exact < 0 ? LegendLayout.TextWidth(text, size) : exact * size + 2d;
            };
        }

        /// <summary>Width in ems of <paramref name="text"/> at this face, or -1 when the face is unavailable.</summary>
        static double AdvanceEms(GlyphTypeface face, string text)
        {
            // -1 means the face is unusable and tells the caller to use the estimate. A
            // zero-length string measures 0 without touching the face.
            if (face == null) return -1d;
            if (string.IsNullOrEmpty(text)) return 0d;
            double width = 0d;
            try
            {
                foreach (char ch in text)
                {
                    // One unmapped character makes the whole string fall back to the estimate,
                    // rather than mixing exact and estimated widths.
                    if (!face.CharacterToGlyphMap.TryGetValue(ch, out ushort glyph)) return -1d;
                    // GlyphTypeface.AdvanceWidths are in ems, which is why the caller multiplies
                    // the sum by the font size.
                    width += face.AdvanceWidths[glyph];
                }
            }
            catch { return -1d; }
            return width;
        }

        static GlyphTypeface LegendGlyphFace(bool bold)
        {
            // The lock guards the shared cache fields. The loaded flag is set before loading, so a
            // face that fails to load is cached as null and never retried, and measurement then
            // always uses the estimate.
            lock (LegendFaceLock)
            {
                if (bold)
                {
                    if (!_legendBoldFaceLoaded) { _legendBoldFaceLoaded = true; _legendBoldFace = LoadGlyphFace(FontWeights.Bold); }
                    return _legendBoldFace;
                }
                if (!_legendFaceLoaded) { _legendFaceLoaded = true; _legendFace = LoadGlyphFace(FontWeights.Normal); }
                return _legendFace;
            }
        }

        static GlyphTypeface LoadGlyphFace(FontWeight weight)
        {
            try
            {
                var typeface = new Typeface(new System.Windows.Media.FontFamily(FontName),
                    FontStyles.Normal, weight, FontStretches.Normal);
                // TryGetGlyphTypeface can fail for a font with no usable glyph data, and that case
                // also yields null.
                return typeface.TryGetGlyphTypeface(out var gt) ? gt : null;
            }
            catch (Exception ex) { Log.Error("LoadGlyphFace", ex); return null; }
        }

        /// <summary>The chart's own legend model — the same entry set the drawn legend renders, nothing else.</summary>
        public static List<LegendEntry> LegendEntries(ChartModel m)
        {
            var entries = new List<LegendEntry>();
            // With no series or no categories there are no entries, and every sizing method below
            // then reports nothing to draw.
            if (m?.Series == null || m.Categories == null) return entries;
            switch (m.Type)
            {
                case BriritoChartType.Gantt:
                    // Categories are the gantt rows themselves; range/marker colours need not map 1:1 onto them.
                    return entries;
                case BriritoChartType.Pie:
                case BriritoChartType.Donut:
                    {
                        var first = m.Series.Count > 0 ? m.Series[0] : null;
                        // The point count is the smaller of the category count and the first
                        // series' value count, but at least 1. Five categories with three values
                        // give 3 entries, and a first series with no values still gives 1.
                        int points = Math.Max(Math.Min(m.Categories.Count, (first?.Values?.Count ?? 0)), 1);
                        for (int i = 0; i < points; i++)
                            entries.Add(new LegendEntry { Name = Cat(m, i), Color = OverrideOr(m, i, 0, Palette.SeriesColor(i)),
                                SwatchFeature = "legendswatch:" + i, EditTarget = ChartTextTarget.Category, EditIndex = i });
                        return entries;
                    }
                case BriritoChartType.Scatter:
                case BriritoChartType.Bubble:
                    var groups = new List<string>();
                    foreach (var s in m.Series)
                        if (s?.Values != null && s.Values.Count >= 2 && s.Values[0].HasValue && s.Values[1].HasValue) groups.Add(s.Group);
                    var colors = ScatterPointLayout.GroupNames(groups);
                    // Group entries get palette colours by position and no edit target or swatch
                    // feature, so they cannot be edited from the legend.
                    for (int i = 0; i < colors.Count; i++) entries.Add(new LegendEntry { Name = colors[i], Color = Palette.SeriesColor(i), EditIndex = -1 });
                    return entries;
                default:
                    // Waterfalls show a legend from a single series; every other type needs at
                    // least two.
                    int need = m.Type == BriritoChartType.WaterfallUp || m.Type == BriritoChartType.WaterfallDown ? 1 : 2;
                    if (m.Series.Count < need) return entries;
                    for (int i = 0; i < m.Series.Count; i++)
                        entries.Add(new LegendEntry { Name = m.Series[i].Name, Color = SColor(m, i),
                            SwatchFeature = "legendswatch:" + i, EditTarget = ChartTextTarget.SeriesName, EditIndex = i });
                    return entries;
            }
        }

        /// <summary>Whether the drawn legend would have anything to show.</summary>
        public static bool HasLegendEntries(ChartModel m) => LegendEntries(m).Count > 0;

        /// <summary>
        /// The width a one-column legend self-sizes to, derived from the same widths that render it (the longest
        /// label decides the column). <c>0</c> when there is nothing to draw, so nothing is added to the shape.
        /// </summary>
        public static float LegendColumnWidth(ChartModel m)
        {
            var entries = LegendEntries(m);
            if (entries.Count == 0) return 0f;
            float size = LegendTextSize(m);
            var measure = LegendTextMeasure(m);
            double longest = 0d;
            foreach (var entry in entries) longest = Math.Max(longest, measure(entry.Name));
            // The column is the key, the key gap and the widest label plus 4pt of inset, rounded
            // up to a whole point.
            return (float)Math.Ceiling(LegendLayout.KeySize(size) + LegendLayout.KeyGap(size) + longest + 4d);
        }

        /// <summary>
        /// The height the legend block needs where its entries wrap into <paramref name="boxWidth"/> columns.
        /// Row heights and vertical centring are derived from the same rendered block, never a fixed pitch that
        /// clips at SVG scale or leaves white space at object scale.
        /// </summary>
        public static float LegendObjectHeight(ChartModel m, float boxWidth)
        {
            var entries = LegendEntries(m);
            if (entries.Count == 0) return 0f;
            float size = LegendTextSize(m);
            // 2pt of inset is taken from each side, and the available width never goes below 1pt,
            // so a zero-width box still lays out.
            double available = Math.Max(boxWidth - 4f, 1f);
            var labels = new List<string>();
            foreach (var entry in entries) labels.Add(entry.Name);
            // Labels are fitted to the width and balanced into rows, and the resulting height plus
            // the 4pt inset is returned.
            var widths = LegendLayout.FittedWidths(labels, size, available, LegendTextMeasure(m));
            return (float)(LegendLayout.BalancedHeight(widths, size, available) + 4d);
        }

        /// <summary>
        /// The box the legend text would actually occupy if shrunk to fit one column of <paramref name="boxWidth"/>:
        /// the same fit-and-balance model the renderer uses, so longer labels never shrink the type and never
        /// overflow the rendered object. False when there is nothing to draw.
        /// </summary>
        public static bool LegendFittedBox(ChartModel m, float boxWidth, out float width, out float height)
        {
            width = 0f;
            height = 0f;
            var entries = LegendEntries(m);
            if (entries.Count == 0) return false;
            float size = LegendTextSize(m);
            double available = Math.Max(boxWidth - 4f, 1f);
            var labels = new List<string>();
            foreach (var entry in entries) labels.Add(entry.Name);
            var measure = LegendTextMeasure(m);
            // Fit may shorten labels to the available width, so the fitted labels are measured
            // again before reflow.
            var fitted = LegendLayout.Fit(labels, size, available, measure);
            var widths = new List<double>();
            foreach (var label in fitted) widths.Add(measure(label));
            // The block is reflowed at the origin with top-left placement, since only its size
            // matters here.
            var block = LegendLayout.Reflow(widths, size, 0d, 0d, available, "TL");
            // No rows means nothing was placed, so the out values stay zero.
            if (block.RowCount <= 0) return false;
            width = (float)Math.Ceiling(block.Width + 4d);  // 2pt inset on each side, both in LayOut and planning
            height = (float)(block.Height + 4d);
            return width > 0 && height > 0;
        }

        public static Shape RenderLegend(Slide slide, ChartModel m, string chartName,
            float left, float top, float width, float height, string name)
        {
            var entries = LegendEntries(m);
            if (entries.Count == 0) return null;
            // The context tracks every shape created below, which is what lets the method group
            // them on success and delete them on failure.
            var c = new Ctx(slide, m.GlobalTextSize) { Type = m.Type };
            try
            {
                float size = LegendTextSize(m);
                var style = m.LegendLabels;
                // Without a style colour, legend text uses #404040.
                string ink = style != null && !string.IsNullOrEmpty(style.Color) ? style.Color : "#404040";
                bool bold = style?.Bold ?? false;

                // Layout first (fit · measure · wrap · balance · centre · width), then draw where it placed.
                // The measurer is the same one the requisition planning used, so the returned box matches.
                double innerWidth = Math.Max(width - 4f, 1f);
                var labels = new List<string>();
                foreach (var entry in entries) labels.Add(entry.Name);
                var measure = LegendTextMeasure(m);
                var fitted = LegendLayout.Fit(labels, size, innerWidth, measure);
                var widths = new List<double>();
                foreach (var label in fitted) widths.Add(measure(label));
                // This repeats the fit, measure and reflow steps of LegendFittedBox, but
                // positioned inside the 2pt inset and using the model's legend position, with "TL"
                // as the default.
                var block = LegendLayout.Reflow(widths, size, left + 2, top + 2, innerWidth,
                    string.IsNullOrEmpty(m.LegendPos) ? "TL" : m.LegendPos);
                // The drawn object grows taller than the requested height when the wrapped block
                // needs more room, and never shrinks below it.
                float objectHeight = Math.Max(height, (float)block.Height + 4);

                // Box + strict layering, so a drawn transparent white surface cannot be mistaken for data.
                LegendSurface(c, left, top, width, objectHeight);
                for (int i = 0; i < fitted.Count; i++)
                {
                    // Each fitted label is paired with the reflowed item and the entry at the same
                    // index.
                    var item = block.Items[i];
                    Rect(c, (float)item.X, (float)item.KeyY, (float)item.KeySize, (float)item.KeySize,
                        entries[i].Color, false, entries[i].SwatchFeature, null);
                    var shape = Text(c, fitted[i], (float)item.TextX, (float)item.TextY, (float)item.TextWidth,
                        (float)item.RowHeight, size, ink, bold, PpParagraphAlignment.ppAlignLeft, "legend");
                    // Only entries that carry an edit target are registered for editing.
                    if (entries[i].EditTarget.HasValue) Editable(shape, entries[i].EditTarget.Value,
                        entries[i].EditIndex, fitted[i]);    // legend series keys stay double-clickable, as inside a chart
                }

                var group = c.Group();
                // Without a given name, the group is named with a prefix and the first 8 hex
                // digits of a new GUID.
                group.Name = name ?? ("BriritoLegend_" + Guid.NewGuid().ToString("N").Substring(0, 8));
                // The owner tag records the chart name, or an empty string when none is given.
                group.Tags.Add(LegendOwnerTagKey, chartName ?? string.Empty);
                return group;
            }
            catch
            {
                // Every shape drawn so far is removed before the exception is rethrown, so a
                // failed render leaves nothing behind on the slide.
                c.DeleteAll();
                throw;
            }
        }

        static Shape LegendSurface(Ctx c, float left, float top, float width, float height)
        {
            var shape = c.Slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, left, top,
                Math.Max(width, 0.5f), Math.Max(height, 0.5f));
            shape.Fill.Solid();
            shape.Fill.ForeColor.RGB = Palette.ToOle("#FFFFFF");
            // The fill is fully transparent, so the surface only gives the legend a clickable
            // area. The role tag below marks it as the legend surface.
            shape.Fill.Transparency = 1f;
            shape.Line.Visible = MsoTriState.msoFalse;
            shape.Shadow.Visible = MsoTriState.msoFalse;
            shape.Tags.Add(InteractionRoleTagKey, LegendSurfaceRole);
            return c.Track(shape, "legend");
        }
    }
}
