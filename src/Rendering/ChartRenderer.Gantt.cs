using System;
using System.Collections.Generic;
using Bririto.Addin.Model;
using Bririto.Addin.Services;
using Office = Microsoft.Office.Core;
using Ppt = Microsoft.Office.Interop.PowerPoint;

namespace Bririto.Addin.Rendering
{
    public static partial class ChartRenderer
    {
        private static void DrawGantt(Ctx c, ChartModel m, float left, float top, float w, float h)
        {
            Styles styles = new Styles(m);

            // Without at least one dated activity there is nothing to anchor the timeline
            // to, and the default-day-one fallback would paint an uninformative empty grid.
            List<GanttPlot.Activity> acts = GanttPlot.Activities(m);
            if (acts.Count == 0)
                throw new InvalidOperationException("Enter activities with start dates in the datasheet.");

            // A missing scale configuration falls back to a default instance, so the scale reads
            // below need no null checks.
            GanttScaleOptions scale = m.GanttScale ?? new GanttScaleOptions();
            GanttTimeline timeline = GanttPlot.BuildTimeline(m, acts);
            DayOfWeek weekStart = GanttTimeline.ResolveWeekStart(scale.WeekStartsOn);
            float uniformSize = ChartInteractionPolicy.ScaleTextSize(scale);
            bool uniformBold = ChartInteractionPolicy.ScaleTextBold(scale);
            string uniformColor = ChartInteractionPolicy.ScaleTextColor(scale);
            // A tier is 1.55 times the scale text size, rounded up, and never shorter than a
            // growth handle. With 10pt text that is ceil(15.5) = 16pt, as long as GrowthHandleSize
            // is not larger.
            float tierH = Math.Max(GrowthHandleSize, (float)Math.Ceiling(uniformSize * 1.55f));
            int tiers = Math.Max(timeline.Tiers.Count, 1);

            DateTime today = DateTime.Today;
            // The today line needs both the option and today's date lying inside the timeline.
            // Otherwise no band is reserved and no line is drawn.
            bool todayOnPlot = scale.ShowTodayLine && timeline.Contains(today);
            // Room under the plot for the today caption, reserved only when the line is actually
            // shown. With 10pt text this is ceil(14.5)+7 = 22pt.
            float todayBand = todayOnPlot ? (float)Math.Ceiling(uniformSize * 1.45f) + 7f : 0f;

            // Shading spans live only as an overlay below the plot, projecting their
            // own date band. No shading means no overlay band and an unchanged layout.
            List<GanttShadeSpan> spans = GanttShadeSpans(m, timeline, weekStart);
            float overlayTextSize = GanttAnnotationTextSize;
            foreach (GanttShadeSpan sp in spans)
                if (sp.TextSize > overlayTextSize) overlayTextSize = sp.TextSize;
            // The overlay band is sized for the largest caption among all spans, so every span's
            // text fits in one shared row. The tick height and 5pt padding sit on top of that.
            float overlayBand = spans.Count > 0
                ? (float)Math.Ceiling(overlayTextSize * 1.45f) + GanttBracketTickH + 5f
                : 0f;
            float bandBottom = todayBand + overlayBand;

            // Resolve every column's font once; a column without an override inherits the
            // plot's uniform style.
            Dictionary<GanttTextColumn, GanttColumnStyle> colStyles = new Dictionary<GanttTextColumn, GanttColumnStyle>();
            foreach (GanttTextColumn column in GanttTextColumns)
                colStyles[column] = GanttColumnStyle.Resolve(GanttColumnTextStyle(m, column), styles);

            // Column widths follow the text in each column, and the plot starts where
            // they end.
            GanttColumnLayout columns = GanttColumnLayout.Build(
                left,
                w,
                GanttTextWidth(GanttTextColumn.Activity),
                GanttTextWidth(GanttTextColumn.Responsible),
                GanttTextWidth(GanttTextColumn.Remark));

            // Tiers stack with a 7pt gap between neighbours and none after the last. Two 16pt
            // tiers take 16+16+7 = 39pt above the grid.
            float grid = tiers * tierH + (tiers - 1) * GanttTierGap;
            float plotLeft = columns.PlotLeft;
            float plotWidth = columns.PlotWidth;
            float gridTop = top + grid;
            // The grid bottom leaves a 4pt margin, plus whatever the today band and overlay band
            // reserve beneath it.
            float gridBottom = top + h - 4f - bandBottom;
            float gridH = gridBottom - gridTop;
            // These size checks throw before any shape is added, so a chart that is too small
            // draws nothing.
            if (gridH < GanttBarDefaultThickness || plotWidth < 60) throw new InvalidOperationException("Chart area too small");

            float bandLeft = columns.RowBandLeft;
            float bandRightEdge = columns.RowBandRight;
            float bandWidth = columns.RowBandWidth;

            // Day count is forced to at least one, so the visible range is never treated as zero
            // days wide.
            double units = Math.Max(timeline.VisibleDayCount, 1);

            // Every drag handle is collected during layout and emitted last, so it
            // stacks above every rule, bar, band and label shape drawn after it.
            List<GanttHandleRequest> dragHandles = new List<GanttHandleRequest>();

            string rowTag = GanttRowDrag.FormatRows(acts.ConvertAll(a => a.Row));
            float slotHeightPts = 0f;

            foreach (GanttShadeSpan span in spans)
            {
                float x1 = UnitsX(span.StartUnits);
                float x2 = UnitsX(span.EndUnits);
                // The same date band in every plot row, so the overlay reads as part of
                // the grid rather than as a stray rectangle between rows.
                Rect(c, x1, gridTop, Math.Max(x2 - x1, 1.5f), gridH, span.Color, false,
                     span.Feature, null);
            }

            // Weekends and tier separators are painted before the bars, so a bar drawn
            // over a weekend stays fully legible.
            if (scale.WeekendMode == GanttWeekendMode.Shaded)
            {
                // A null or empty shade colour falls back to a light grey.
                string weekend = string.IsNullOrEmpty(scale.WeekendShadeColor)
                    ? "#EFEFEF" : scale.WeekendShadeColor;
                foreach (KeyValuePair<double, double> band in timeline.WeekendBands())
                {
                    float x1 = UnitsX(band.Key);
                    float x2 = UnitsX(band.Value);
                    // Weekend bands narrower than 0.4pt are skipped, since at that width they
                    // would only add empty shapes.
                    if (x2 - x1 < 0.4f) continue;
                    Rect(c, x1, gridTop, x2 - x1, gridH, weekend, false, "gantt-weekend", null);
                }
            }

            // Coarser tiers draw first, so finer separators cross over them.
            string sHex;
            float sWeight;
            string sDash;
            IList<GanttScaleTier> separatorTiers = timeline.SeparatorTiers;
            // Separator tiers are walked from last to first. A later tier is painted over an
            // earlier one, so the order of SeparatorTiers sets which rules end up on top.
            for (int s = separatorTiers.Count - 1; s >= 0; s--)
            {
                GanttScaleTier tier = separatorTiers[s];
                IList<double> lines = timeline.SeparatorUnits(tier);
                // A tier with more separator lines than MaxGanttColumns is skipped entirely rather
                // than thinned out, so an over-dense scale leaves no partial grid behind.
                if (lines.Count > MaxGanttColumns) continue;

                GanttSeparatorStyle(tier, out sHex, out sWeight, out sDash);
                foreach (double unit in lines)
                    SeparatorLine(UnitsX(unit), gridTop, gridBottom);
            }

            for (int tier = 0; tier < timeline.Tiers.Count; tier++)
            {
                GanttScaleTier tierKey = timeline.Tiers[tier];
                IList<GanttPeriod> periods = timeline.Periods(tierKey);
                float bandTop = TierTop(tier);
                bool bottomTier = tier == timeline.Tiers.Count - 1;

                // The rule between stacked scales is only meaningful while another scale
                // sits below it.
                if (!bottomTier)
                {
                    // The rule sits one tick height below the tier's text band.
                    float ruleY = bandTop + tierH + GanttBracketTickH;
                    Line(c, plotLeft, ruleY, plotLeft + plotWidth, ruleY, "#000000", 0.5f, null);
                }

                // This check comes after the inter-tier rule is drawn, so a tier with too many
                // periods still gets its rule and hit band; only its captions are dropped.
                if (periods.Count > MaxGanttColumns) continue;

                // A remnant sliver draws no caption of its own.
                foreach (GanttPeriod p in periods)
                {
                    if (!GanttDrawsCaption(p)) continue;
                    float x1 = UnitsX(p.StartUnits);
                    float x2 = UnitsX(p.EndUnits);
                    bool dayTier = tierKey == GanttScaleTier.Days;
                    // Day captions are centred with no padding; coarser periods are left-aligned
                    // with a 2pt inset.
                    float pad = dayTier ? 0f : GanttTierCaptionInset;
                    Text(c, p.Caption, x1 + pad, bandTop + 1, Math.Max(x2 - x1 - pad, 1f), tierH - 2f,
                        uniformSize, uniformColor, uniformBold,
                        dayTier ? Ppt.PpParagraphAlignment.ppAlignCenter : Ppt.PpParagraphAlignment.ppAlignLeft,
                        null);
                }

                // Every tier except the bottom one widens its hit band by the 7pt gap to the next
                // tier, so there is no dead strip between stacked scales.
                HitBand(c, plotLeft, bandTop, plotWidth, bottomTier ? tierH : tierH + GanttTierGap,
                    GanttScaleFeat(tierKey));
            }

            Line(c, bandLeft, gridTop, bandRightEdge, gridTop, "#000000", 1f, null);

            foreach (GanttTextColumn column in GanttTextColumns)
            {
                if (!columns.IsVisible(column)) continue;
                float x = columns.Left(column);
                float width = columns.Width(column);
                GanttColumnStyle style = colStyles[column];
                float headerH = (float)Math.Ceiling(style.Size * 1.45f);
                Text(c, GanttCellText.Header(column), x + 3, gridTop - headerH - 1,
                    Math.Max(width - 6f, 4f), headerH, style.Size, style.Color, true,
                    GanttColumnAlignment(column),
                    ChartInteractionPolicy.GanttTextColumnHeaderFeature(column));
                // The Activity column's separator is drawn on its right edge and the other
                // columns' separators on their left edge.
                float separatorX = column == GanttTextColumn.Activity ? x + width : x;
                Line(c, separatorX, gridTop, separatorX, gridBottom, "#000000",
                    GrowthLeaderWeight, null);
            }

            // acts is non-empty here because of the earlier throw, so the division is defined.
            // Every row gets an equal slot; for example, 300pt of grid and 6 activities give 50pt
            // slots.
            float slotHeight = gridH / acts.Count;
            slotHeightPts = slotHeight;

            // Horizontal activity-row separators below each row flagged for one.
            GridlineStyle ganttSeps = m.GanttRowSeparators ?? new GridlineStyle();
            string sepColor = GanttSafeColor(ganttSeps.Color, "#000000");
            float sepWeight = ganttSeps.LineWeight > 0 ? ganttSeps.LineWeight : GrowthLeaderWeight;
            string sepDash = string.IsNullOrWhiteSpace(ganttSeps.DashStyle) ? "Solid" : ganttSeps.DashStyle;
            for (int k = 0; k < acts.Count; k++)
            {
                // The separator flag is read from the series at the activity's data row, not from
                // the slot index k.
                if (!m.Series[acts[k].Row].SeparatorBelow) continue;
                // The separator runs along the bottom edge of slot k.
                float yLine = gridTop + (k + 1) * slotHeight;
                DashLine(c, bandLeft, yLine, bandRightEdge, yLine, sepColor, sepWeight,
                    "gantt-separator:" + acts[k].Row, sepDash);
            }

            // Bars take a share of the slot height set by WidthPct, with 0.5 as the fallback
            // passed in.
            float barH = slotHeight * WidthPct(m, 0.5f);
            Dictionary<int, int> drawn = new Dictionary<int, int>();

            for (int k = 0; k < acts.Count; k++)
            {
                GanttPlot.Activity a = acts[k];
                // Maps each drawn row to its slot index. Bars, brackets and milestones are later
                // placed through this map, and anything whose row is missing from it is skipped.
                drawn[a.Row] = k;
                float yc = gridTop + k * slotHeight + slotHeight / 2;

                // Hit area spans the row's label columns plus the chart area.
                HitBand(c, bandLeft, gridTop + k * slotHeight, bandWidth, slotHeight, GanttRowFeat(a.Row));

                foreach (GanttTextColumn column in GanttTextColumns)
                {
                    if (!columns.IsVisible(column)) continue;

                    GanttColumnStyle style = colStyles[column];
                    float headerH = (float)Math.Ceiling(style.Size * 1.45f);
                    string cellText = GanttCellText.Current(m.Series[a.Row], column);
                    string cellColor = GanttSafeColor(
                        ChartInteractionPolicy.ResolveTextColumnColor(
                            m.Series[a.Row], column, GanttColumnTextStyle(m, column)?.Color, styles.CColor),
                        style.Color);
                    GanttTextCell(c, cellText,
                        columns.Left(column) + 3, yc - headerH / 2,
                        Math.Max(columns.Width(column) - 6f, 4f), headerH,
                        style, cellColor, GanttColumnAlignment(column),
                        GanttTextColumnFeat(column, a.Row));
                }

                // A row with no end, or an end less than half a day from its start, counts as a
                // point in time. That 0.5 tolerance absorbs fractional OA dates that land on the
                // same day.
                if (!a.End.HasValue || Math.Abs(a.End.Value - a.Start) < 0.5)
                {
                    // A milestone is a diamond rather than a full-height bar; it stays
                    // draggable in y and in x.
                    double markerUnit;
                    if (timeline.TryPointUnitsFromOa(a.Start, out markerUnit))
                    {
                        float markerX = UnitsX(markerUnit);
                        // The diamond is capped at 12pt however tall the bar is.
                        float d = Math.Min(barH, 12f);
                        Ppt.Shape s = c.Slide.Shapes.AddShape(Office.MsoAutoShapeType.msoShapeDiamond,
                            markerX - d / 2, yc - d / 2, d, d);
                        s.Fill.Solid();
                        s.Fill.ForeColor.RGB = Palette.ToOle(OverrideOr(m, a.Row, 0, "#264478"));
                        s.Line.Visible = Office.MsoTriState.msoFalse;
                        s.Shadow.Visible = Office.MsoTriState.msoFalse;
                        c.Track(s, GanttRowFeat(a.Row));
                        AddHandle(markerUnit, yc - d / 2, d, OverrideOr(m, a.Row, 0, "#264478"),
                            GanttRowFeat(a.Row), GanttDragTarget.Point, false,
                            Math.Max(d + 5f, GrowthHandleSize), false);
                        if (m.ShowValueLabels)
                            Text(c, DateTime.FromOADate(a.Start).ToString("dd MMM"),
                                markerX + d / 2 + 2, yc - 6.5f, 60,
                                GrowthHandleSize,
                                GanttAnnotationTextSize, "#000000", false,
                                Ppt.PpParagraphAlignment.ppAlignLeft, "vlabel");
                    }
                    // A date outside the timeline has no position, so its marker and handles
                    // are omitted.
                }
                else
                {
                    double spanStartUnit, spanEndUnit;
                    if (timeline.TrySpanUnitsFromOa(a.Start, a.End.Value,
                                                    out spanStartUnit, out spanEndUnit))
                    {
                        float x1 = UnitsX(spanStartUnit);
                        float x2 = UnitsX(spanEndUnit);
                        // A bar is never narrower than 1.5pt, so a one-day span at a coarse scale
                        // stays visible.
                        float barW = Math.Max(x2 - x1, 1.5f);
                        string color = OverrideOr(m, a.Row, 0, "#4472C4");
                        Rect(c, x1, yc - barH / 2, barW, barH, color, false, GanttRowFeat(a.Row), null);
                        AddSpanBodyHandle(spanStartUnit, spanEndUnit, yc - barH / 2, barH,
                            GanttRowFeat(a.Row), false);
                        double startHandlePos;
                        if (GanttDragMath.TryHandleUnitsFromOa(timeline, a.Start, out startHandlePos))
                            AddHandle(startHandlePos, yc - barH / 2, barH, color, GanttRowFeat(a.Row),
                                GanttDragTarget.SpanStart, false, GanttHandleHitW, false);
                        double endHandlePos;
                        if (GanttDragMath.TryHandleUnitsFromOa(timeline, a.End.Value, out endHandlePos))
                            AddHandle(endHandlePos, yc - barH / 2, barH, color, GanttRowFeat(a.Row),
                                GanttDragTarget.SpanEnd, false, GanttHandleHitW, false);
                        // The end-date label appears only when the end date falls inside the
                        // timeline, even if part of the bar is visible.
                        if (m.ShowValueLabels && timeline.Contains(DateTime.FromOADate(a.End.Value).Date))
                            Text(c, DateTime.FromOADate(a.End.Value).ToString("dd MMM"),
                                x2 + 3, yc - 6.5f, 60,
                                GrowthHandleSize,
                                GanttAnnotationTextSize, "#000000", false,
                                Ppt.PpParagraphAlignment.ppAlignLeft, "vlabel");
                    }
                }
            }

            // Extra bars share their row's slot and the timeline's date projection; a bar
            // whose row or dates fall outside the plot is omitted.
            if (m.GanttBars != null)
            {
                for (int b = 0; b < m.GanttBars.Count; b++)
                {
                    GanttBar bar = m.GanttBars[b];
                    int bandIndex;
                    double barStartUnit, barEndUnit;
                    if (bar == null || !drawn.TryGetValue(bar.Row, out bandIndex)
                        || !timeline.TrySpanUnitsFromOa(bar.Start, bar.End, out barStartUnit, out barEndUnit))
                        continue;

                    string feature = "gantt-bar:" + b;
                    // An extra bar without its own colour takes the row's override colour, or the
                    // default blue if there is none.
                    string hex = GanttSafeColor(bar.Color, OverrideOr(m, bar.Row, 0, "#4472C4"));
                    float center = gridTop + bandIndex * slotHeight + slotHeight / 2;
                    float t = GanttExtraBarThickness(bar.Thickness, barH, slotHeight);
                    float barTop = center - t / 2;
                    float x1 = UnitsX(barStartUnit);
                    float x2 = UnitsX(barEndUnit);
                    float extraBarW = Math.Max(x2 - x1, 1.5f);

                    Ppt.Shape rect = c.Slide.Shapes.AddShape(Office.MsoAutoShapeType.msoShapeRectangle,
                        x1, barTop, extraBarW, t);
                    rect.Fill.Solid();
                    rect.Fill.ForeColor.RGB = Palette.ToOle(hex);

                    // Any dash style other than "Solid" makes the bar hollow, and a null style
                    // counts as Solid. Comparison ignores case and surrounding spaces.
                    bool hollow = !string.Equals((bar.DashStyle ?? "Solid").Trim(),
                        "Solid", StringComparison.OrdinalIgnoreCase);
                    if (hollow)
                    {
                        // A hollow bar keeps its fill shape but makes it fully transparent, so
                        // only the dashed outline shows.
                        rect.Fill.Transparency = 1f;
                        rect.Line.Visible = Office.MsoTriState.msoTrue;
                        rect.Line.ForeColor.RGB = Palette.ToOle(hex);
                        rect.Line.Weight = 1f;
                        ApplyDashStyle(rect, bar.DashStyle);
                    }
                    else
                        rect.Line.Visible = Office.MsoTriState.msoFalse;

                    rect.Shadow.Visible = Office.MsoTriState.msoFalse;
                    c.Track(rect, feature);
                    AddSpanBodyHandle(barStartUnit, barEndUnit, barTop, t, feature, true);

                    double startHandlePos;
                    if (GanttDragMath.TryHandleUnitsFromOa(timeline, bar.Start, out startHandlePos))
                        AddHandle(startHandlePos, barTop, t, hex, feature,
                            GanttDragTarget.SpanStart, true, GanttHandleHitW, false);
                    double endHandlePos;
                    if (GanttDragMath.TryHandleUnitsFromOa(timeline, bar.End, out endHandlePos))
                        AddHandle(endHandlePos, barTop, t, hex, feature,
                            GanttDragTarget.SpanEnd, true, GanttHandleHitW, false);

                    float extraTextSize = bar.TextSize > 0 ? bar.TextSize : GanttAnnotationTextSize;
                    float extraLabelH = (float)Math.Ceiling(extraTextSize * 1.45f);
                    string extraTextColor = GanttSafeColor(bar.TextColor, "#000000");
                    if (bar.ShowText && !string.IsNullOrEmpty(bar.Text))
                    {
                        // Label width is the estimated text width, but at least 24pt, so short
                        // texts still get a usable box.
                        float tw = Math.Max(EstW(bar.Text, extraTextSize), 24);
                        // The label is placed under the row bar's height (barH), not under this
                        // extra bar's own thickness.
                        Text(c, bar.Text, (x1 + x2) / 2 - tw / 2, center + barH / 2 + 2, tw, extraLabelH,
                            extraTextSize, extraTextColor, false,
                            Ppt.PpParagraphAlignment.ppAlignCenter, feature);
                    }

                    if (bar.ShowDates)
                    {
                        // The date mode is reduced to a range or an end date before formatting.
                        string datesText = GanttDateFormats.SpanTextOa(
                            GanttBarDateMode(bar.DateTextMode), bar.Start, bar.End, null, weekStart);
                        if (!string.IsNullOrEmpty(datesText))
                        {
                            float tw = Math.Max(EstW(datesText, extraTextSize), 24);
                            Text(c, datesText, x2 + 3, center - extraLabelH / 2, tw, extraLabelH,
                                extraTextSize, extraTextColor, false,
                                Ppt.PpParagraphAlignment.ppAlignLeft, feature);
                        }
                    }
                }
            }

            // Brackets sit under their row's bar with their date text, kept inside the row.
            if (m.GanttBrackets != null)
            {
                for (int b = 0; b < m.GanttBrackets.Count; b++)
                {
                    GanttBracket bracket = m.GanttBrackets[b];
                    int bandIndex;
                    double brTextStartUnit, brTextEndUnit;
                    if (bracket == null || !drawn.TryGetValue(bracket.Row, out bandIndex)
                        || !timeline.TrySpanUnitsFromOa(bracket.Start, bracket.End,
                                                        out brTextStartUnit, out brTextEndUnit))
                        continue;

                    float textSize = bracket.TextSize > 0 ? bracket.TextSize : GanttAnnotationTextSize;
                    float annotLabelH = (float)Math.Ceiling(textSize * 1.45f);
                    float center = gridTop + bandIndex * slotHeight + slotHeight / 2;
                    float rowBottom = gridTop + (bandIndex + 1) * slotHeight;
                    float barBottom = center + barH / 2;
                    float wanted = barBottom + 4;
                    // Clamped so the label always fits inside its own row: a full-height row
                    // keeps the design offset, a cramped one never spills into the next.
                    float bracketTop = Math.Min(wanted, rowBottom - annotLabelH - 1f);
                    bracketTop = Math.Max(bracketTop, barBottom + 1f);

                    string feature = "gantt-bracket:" + b;
                    string bracketHex = GanttSafeColor(bracket.LineColor, "#000000");
                    GanttSpanBracket(c, UnitsX(brTextStartUnit), UnitsX(brTextEndUnit),
                        bracketTop, bracketHex,
                        GanttDateFormats.SpanTextOa(bracket.TextMode, bracket.Start, bracket.End,
                                                    bracket.DateFormat, weekStart),
                        textSize, GanttSafeColor(bracket.TextColor, "#000000"), feature);
                    AddSpanBodyHandle(brTextStartUnit, brTextEndUnit, bracketTop - GanttBracketTickH,
                        GanttBracketTickH, feature, true);

                    // A tick whose date is off the axis is omitted on the same rule as any
                    // span end.
                    double startHandlePos, endHandlePos;
                    if (GanttDragMath.TryHandleUnitsFromOa(timeline, bracket.Start, out startHandlePos))
                        AddHandle(startHandlePos, bracketTop - GanttBracketTickH,
                            GanttBracketTickH, bracketHex, feature, GanttDragTarget.SpanStart, true, GanttHandleHitW, false);
                    if (GanttDragMath.TryHandleUnitsFromOa(timeline, bracket.End, out endHandlePos))
                        AddHandle(endHandlePos, bracketTop - GanttBracketTickH,
                            GanttBracketTickH, bracketHex, feature, GanttDragTarget.SpanEnd, true, GanttHandleHitW, false);
                }
            }

            if (spans.Count > 0)
            {
                // The overlay brackets sit below the today band, so the today caption and span
                // captions do not overlap.
                float overlayBracketTop = gridBottom + todayBand + GanttBracketTickH + 2;
                foreach (GanttShadeSpan sp in spans)
                {
                    float sx1 = UnitsX(sp.StartUnits);
                    float sx2 = UnitsX(sp.EndUnits);
                    GanttSpanBracket(c, sx1, sx2, overlayBracketTop, "#000000", sp.Caption,
                        sp.TextSize, sp.TextColor, sp.Feature);
                    AddSpanBodyHandle(sp.StartUnits, sp.EndUnits, overlayBracketTop - GanttBracketTickH,
                        GanttBracketTickH, sp.Feature, false);

                    // The overlay ticks drag the ends of the shaded span.
                    double shadeHandlePos;
                    if (GanttDragMath.TryHandleUnitsFromOa(timeline, sp.StartOa, out shadeHandlePos))
                        AddHandle(shadeHandlePos, overlayBracketTop - GanttBracketTickH,
                            GanttBracketTickH, "#000000", sp.Feature, GanttDragTarget.SpanStart, true, GanttHandleHitW, false);
                    if (GanttDragMath.TryHandleUnitsFromOa(timeline, sp.EndOa, out shadeHandlePos))
                        AddHandle(shadeHandlePos, overlayBracketTop - GanttBracketTickH,
                            GanttBracketTickH, "#000000", sp.Feature, GanttDragTarget.SpanEnd, true, GanttHandleHitW, false);
                }
            }

            // Milestones: a marker glyph in their row, an optional dotted vertical line
            // through the plot, and an optional caption under a short leader.
            if (m.GanttMilestones != null)
                for (int k = 0; k < m.GanttMilestones.Count; k++)
                {
                    GanttMilestone milestone = m.GanttMilestones[k];
                    int markerRowIndex;
                    double markerUnit;
                    if (milestone == null || !drawn.TryGetValue(milestone.Row, out markerRowIndex)
                        || !timeline.TryPointUnitsFromOa(milestone.Date, out markerUnit)) continue;

                    string feature = "gantt-milestone:" + k;
                    string hex = GanttSafeColor(milestone.Color, "#C00000");
                    float x = UnitsX(markerUnit);
                    float yc = gridTop + markerRowIndex * slotHeight + slotHeight / 2;
                    if (milestone.ShowLine)
                        DashLine(c, x, gridTop, x, gridBottom, hex, GrowthLeaderWeight, feature, "Square Dot");

                    // A milestone whose caption is shown but has no text of its own falls back to
                    // its formatted date.
                    string text = milestone.ShowText
                        ? (string.IsNullOrEmpty(milestone.Text)
                            ? GanttDateFormats.FormatOa(milestone.Date, milestone.DateFormat, weekStart) : milestone.Text)
                        : null;
                    float msTextSize = milestone.TextSize > 0 ? milestone.TextSize : GanttAnnotationTextSize;
                    float msLabelH = (float)Math.Ceiling(msTextSize * 1.45f);
                    // The upper bound uses Math.Max with 5, so it never drops below the lower
                    // bound. Without that, a slot under 7pt would hand Clamp a range whose maximum
                    // is smaller than its minimum.
                    float d = Clamp(Math.Min(barH, 12f), 5, Math.Max(slotHeight - 2, 5));
                    // With a caption, the glyph is raised by half the label height, so glyph and
                    // caption together sit around the row centre. Without a caption the glyph is
                    // centred on the row itself.
                    float markerTop = text == null ? yc : yc - msLabelH / 2;
                    GanttMilestoneGlyph(c, milestone.Shape, x, markerTop, d, hex, feature);
                    AddHandle(markerUnit, markerTop - d / 2, d, hex, feature,
                        GanttDragTarget.Point, false,
                        Math.Max(d + 5f, GrowthHandleSize), true);

                    if (text == null) continue;
                    // The leader tick is at least the minimum handle height wide, so a small glyph
                    // still gets a visible tick.
                    float tick = Math.Max(d + 3, GanttHandleMinH);
                    float captionTop = markerTop + d / 2 + 1.5f;
                    Line(c, x - tick / 2, captionTop, x + tick / 2, captionTop, hex,
                        GrowthLeaderWeight, feature);
                    float tw = Math.Max(EstW(text, msTextSize), 24);
                    Text(c, text, x - tw / 2, captionTop + 1, tw, msLabelH, msTextSize,
                        GanttSafeColor(milestone.TextColor, "#000000"), false,
                        Ppt.PpParagraphAlignment.ppAlignCenter, feature);
                }

            // Today's date line in red, with a marker and a caption centered under it
            // below the plot.
            if (todayOnPlot)
            {
                // Today's position comes from DateX rather than the unit projection used for
                // activities.
                float tx = DateX(today);
                DashLine(c, tx, gridTop, tx, gridBottom, "#C00000", 1f, "gantt-today", "Dash");
                Ppt.Shape marker = c.Slide.Shapes.AddShape(Office.MsoAutoShapeType.msoShapeIsoscelesTriangle,
                    tx - GanttBracketTickH, gridBottom, 7f, 5f);
                marker.Fill.Solid();
                marker.Fill.ForeColor.RGB = Palette.ToOle("#C00000");
                marker.Line.Visible = Office.MsoTriState.msoFalse;
                marker.Shadow.Visible = Office.MsoTriState.msoFalse;
                c.Track(marker, "gantt-today");
                float labelH = (float)Math.Ceiling(uniformSize * 1.45f);
                // The today caption sits in a 70pt box centred on the line.
                Text(c, today.ToString("d"), tx - 35, gridBottom + 5.5f, 70,
                    labelH, uniformSize, "#C00000", false,
                    Ppt.PpParagraphAlignment.ppAlignCenter, "gantt-today");
            }

            // Each scale tier gets range handles at both ends of the plot.
            for (int tier2 = 0; tier2 < timeline.Tiers.Count; tier2++)
            {
                string scaleFeature = GanttScaleFeat(timeline.Tiers[tier2]);
                float bandTop = TierTop(tier2);
                // Range handles take the tier height less one point, but never less than 6pt.
                float bandH = Math.Max(tierH - 1, 6);
                // Range handles sit at unit 0 and at VisibleDayCount, the two ends of the visible
                // range.
                AddHandle(0, bandTop, bandH, uniformColor, scaleFeature,
                    GanttDragTarget.RangeStart, false, GanttRangeHandleHitW, false);
                AddHandle(timeline.VisibleDayCount, bandTop, bandH, uniformColor, scaleFeature,
                    GanttDragTarget.RangeEnd, false, GanttRangeHandleHitW, false);
            }

            // Emitted last among everything, so no rule, bar, band or label drawn above
            // can paint over a handle.
            foreach (GanttHandleRequest request in dragHandles)
                GanttDragHandle(c, request, plotLeft, plotWidth);

            // A hidden column has no width; a shown one is as wide as its widest text (header
            // or any activity's cell) at the column's font, plus the cell padding on both sides.
            float? GanttTextWidth(GanttTextColumn column)
            {
                if (!ChartInteractionPolicy.IsTextColumnVisible(m, column)) return null;
                float size = colStyles[column].Size;
                float widest = EstW(GanttCellText.Header(column), size);
                foreach (GanttPlot.Activity a in acts)
                    widest = Math.Max(widest, EstW(GanttCellText.Current(m.Series[a.Row], column), size));
                return widest + 2f * GanttColumnLayout.CellPadding;
            }

            // Axis units run linearly across the plot: 0 at its left edge, the visible day count
            // at its right edge, the same points-per-unit the drag handlers derive from the tags.
            float UnitsX(double axisUnits) => plotLeft + (float)(axisUnits / units * plotWidth);

            float DateX(DateTime date) => UnitsX(timeline.Units(date));

            // One structural separator in the style GanttSeparatorStyle gave its tier.
            void SeparatorLine(float x, float lineTop, float lineBottom)
                => DashLine(c, x, lineTop, x, lineBottom, sHex, sWeight, null, sDash);

            // Tier bands stack down from the chart top, one tier height plus the tier gap apart.
            float TierTop(int tier) => top + tier * (tierH + GanttTierGap);

            // An edge or point handle at an axis unit. Only handles whose item can change rows
            // (milestones) carry the slot height and the slot-ordered row list.
            void AddHandle(double handleUnits, float handleTop, float handleHeight, string color,
                string handleFeature, GanttDragTarget target, bool drawCap, float hitWidth, bool rowDrag)
                => dragHandles.Add(new GanttHandleRequest
                {
                    X = UnitsX(handleUnits),
                    Top = handleTop,
                    Height = handleHeight,
                    Color = color,
                    Feature = handleFeature,
                    Target = target,
                    DrawCap = drawCap,
                    HitWidth = hitWidth,
                    IsBody = false,
                    SlotHeight = rowDrag ? slotHeightPts : 0f,
                    Rows = rowDrag ? rowTag : null
                });

            // The whole-span move handle: as wide as the span and centred on it, with the row
            // data when the spanned item (an extra bar or a bracket) can change rows.
            void AddSpanBodyHandle(double startUnits, double endUnits, float bodyTop, float bodyHeight,
                string bodyFeature, bool rowDrag)
            {
                float bodyLeft = UnitsX(startUnits), bodyRight = UnitsX(endUnits);
                dragHandles.Add(new GanttHandleRequest
                {
                    X = (bodyLeft + bodyRight) / 2f,
                    Top = bodyTop,
                    Height = bodyHeight,
                    Feature = bodyFeature,
                    Target = GanttDragTarget.SpanMove,
                    DrawCap = false,
                    HitWidth = bodyRight - bodyLeft,
                    IsBody = true,
                    SlotHeight = rowDrag ? slotHeightPts : 0f,
                    Rows = rowDrag ? rowTag : null
                });
            }
        }

        /// <summary>
        /// A drag handle: an optional thin cap in the handle's color over a transparent
        /// backing shape that carries the interaction tags, including the plot geometry
        /// a move handler needs to map slide x back to values.
        /// </summary>
        private static void GanttDragHandle(Ctx c, GanttHandleRequest h, float plotLeft, float plotWidth)
        {
            if (h.DrawCap)
            {
                Ppt.Shape cap = c.Slide.Shapes.AddShape(Office.MsoAutoShapeType.msoShapeRectangle,
                    h.X - 1f, h.Top, GanttHandleCapW, Math.Max(h.Height, 2f));
                cap.Fill.Solid();
                cap.Fill.ForeColor.RGB = Palette.ToOle(GanttSafeColor(h.Color, "#000000"));
                cap.Line.Visible = Office.MsoTriState.msoFalse;
                cap.Shadow.Visible = Office.MsoTriState.msoFalse;
                c.Track(cap, h.Feature);
            }

            // A body handle keeps its own width, at least 1.5pt. An end or point handle is at
            // least 9pt wide but no wider than a third of the plot, unless that third is under
            // 9pt. For a 90pt plot that caps it at 30pt, so a wide request cannot cover most of a
            // narrow plot.
            float backingW = h.IsBody ? Math.Max(h.HitWidth, 1.5f) : Math.Min(Math.Max(h.HitWidth, GanttHandleHitW), Math.Max(plotWidth / 3f, GanttHandleHitW));
            float backingH = Math.Max(h.Height, GanttHandleMinH);

            Ppt.Shape backing = c.Slide.Shapes.AddShape(Office.MsoAutoShapeType.msoShapeRectangle,
                h.X - backingW / 2, h.Top + (h.Height - backingH) / 2, backingW, backingH);
            backing.Fill.Solid();
            backing.Fill.ForeColor.RGB = Palette.ToOle("#FFFFFF");
            backing.Fill.Transparency = 1f;
            backing.Line.Visible = Office.MsoTriState.msoFalse;
            backing.Shadow.Visible = Office.MsoTriState.msoFalse;
            backing.Tags.Add(InteractionRoleTagKey, GanttDragMath.RoleFor(h.Target));
            backing.Tags.Add(PlotLeftTagKey, TagNumber(plotLeft));
            backing.Tags.Add(PlotWidthTagKey, TagNumber(plotWidth));
            // Slot height and row list are written only when both are set, so a handle either
            // carries both tags or neither.
            if (h.SlotHeight > 0 && !string.IsNullOrEmpty(h.Rows))
            {
                backing.Tags.Add(GanttSlotHeightTagKey, TagNumber(h.SlotHeight));
                backing.Tags.Add(GanttRowsTagKey, h.Rows);
            }
            c.Track(backing, h.Feature);
        }

        private static string TagNumber(float value)
        {
            // The "R" round-trip format with the invariant culture writes plot geometry the same
            // way under any regional setting. A reader parsing these tags with the invariant
            // culture gets the exact float back, whatever decimal separator the user's locale
            // uses.
            return value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Whether a scale period draws its caption: remnant slivers draw none,
        /// every full period draws its own.
        /// </summary>
        public static bool GanttDrawsCaption(GanttPeriod period)
        {
            // A null period draws no caption.
            return period != null && !period.IsPartial;
        }

        // Column feature strings mirror the disposition keys ChartInteractionPolicy
        // defines.
        private static string GanttTextColumnFeat(GanttTextColumn column, int rowIndex)
        {
            return ChartInteractionPolicy.GanttTextColumnFeature(column, rowIndex);
        }

        /// <summary>
        /// Activity text is right-aligned; responsibility and remark text are centered.
        /// A fixed rule, not a configurable option.
        /// </summary>
        private static Ppt.PpParagraphAlignment GanttColumnAlignment(GanttTextColumn column)
        {
            // The alignment rule is fixed: only the Activity column is right-aligned.
            return column == GanttTextColumn.Activity
                ? Ppt.PpParagraphAlignment.ppAlignRight
                : Ppt.PpParagraphAlignment.ppAlignCenter;
        }

        /// <summary>
        /// The document node holding a column's plot-level font overrides.
        /// </summary>
        private static TextStyle GanttColumnTextStyle(ChartModel m, GanttTextColumn column)
        {
            switch (column)
            {
                case GanttTextColumn.Responsible: return m.GanttResponsibleLabels;
                case GanttTextColumn.Remark: return m.GanttRemarkLabels;
                // Any column other than Responsible or Remark reads the activity label style.
                default: return m.GanttActivityLabels;
            }
        }

        /// <summary>
        /// Draws a text column cell with its resolved column font, color, alignment and
        /// feature. The shape is given a fully transparent fill and no outline.
        /// </summary>
        private static void GanttTextCell(Ctx c, string text, float l, float t, float w, float h,
            GanttColumnStyle style, string color, Ppt.PpParagraphAlignment align, string feat)
        {
            // Empty cell text is replaced by a single space before drawing. Every visible cell
            // still produces a shape that carries its column feature.
            string drawn = string.IsNullOrEmpty(text) ? " " : text;
            Ppt.Shape shape = Text(c, drawn, l, t, w, h, style.Size, color, style.Bold, align, feat);
            // The fill is made fully transparent white, so the cell shows no visible background.
            try
            {
                shape.Fill.Solid();
                shape.Fill.ForeColor.RGB = Palette.ToOle("#FFFFFF");
                shape.Fill.Transparency = 1f;
                shape.Line.Visible = Office.MsoTriState.msoFalse;
            }
            catch
            {
                // The fill formatting is best effort; the text itself is already drawn.
            }
        }

        /// <summary>Feature string of a scale-band group, one per tier.</summary>
        private static string GanttScaleFeat(GanttScaleTier tier)
        {
            // The tier name is lower-cased with the invariant culture, so the feature string does
            // not depend on the user's locale.
            return "gantt-scale:" + tier.ToString().ToLowerInvariant();
        }

        /// <summary>Feature string of an activity row (bar, milestone and its label cells).</summary>
        private static string GanttRowFeat(int rowIndex)
        {
            return "gantt-row:" + rowIndex;
        }

        /// <summary>
        /// Height of an extra spanning bar: its own thickness, or else a fraction of the
        /// row bar height, kept between a small minimum and the slot height.
        /// </summary>
        public static float GanttExtraBarThickness(float thickness, float rowBarHeight, float slotHeight)
        {
            const float shortBarHeight = 2f;
            float natural = thickness > 0 ? thickness
                : rowBarHeight * GanttExtraBarHeightPct;
            // The upper bound is at least shortBarHeight, which keeps Clamp's range valid for
            // slots under 2pt. In that case the bar is 2pt tall and taller than its slot.
            return Clamp(natural, shortBarHeight, Math.Max(slotHeight, shortBarHeight));
        }

        /// <summary>
        /// A bar shows either its date range or, for any other mode, its end date.
        /// </summary>
        public static GanttSpanTextMode GanttBarDateMode(GanttSpanTextMode mode)
        {
            // Every mode except DateRange is shown as the end date.
            return mode == GanttSpanTextMode.DateRange ? GanttSpanTextMode.DateRange : GanttSpanTextMode.EndDate;
        }

    }
}
