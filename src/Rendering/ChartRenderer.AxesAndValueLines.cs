/*
 * Builds the lower-level pieces a chart is drawn from: Gantt shade spans, brackets and milestone
 * glyphs, axis lines with tick labels, gridlines, value-line rules and their labels, legend
 * sizing, axis-break markers and framed or invisible rectangles. Each drawing helper adds shapes
 * to the slide held by the Ctx and passes them through c.Track with a feature string such as
 * "yaxis", "gridline" or "value-line:N". Value lines follow a fixed path: ValueLineItems picks the
 * list, ValueLineOuterPads sizes the room outside the plot, and the rule and label passes both
 * repeat the same ValueLineLayout placement so each label sits where its rule leaves space.
 * MakeTransform and the two ValueLineAxisMap builders both floor the break scale at 0.02, so drawn
 * geometry and the value recovered from a tagged rule use the same compression.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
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
        /// Turns the model's shades into spans in timeline units, skipping null entries and any
        /// shade the timeline cannot map. The feature suffix is the index in the source list, not
        /// in the result, so if entry 1 is skipped, entry 2 is still tagged "gantt-shade:2".
        /// </summary>
        private static List<GanttShadeSpan> GanttShadeSpans(ChartModel m, GanttTimeline tl, DayOfWeek weekStart)
        {
            List<GanttShadeSpan> spans = new List<GanttShadeSpan>();
            List<GanttShade> list = m.GanttShades;
            // A missing shade list gives an empty list rather than null, so callers can iterate
            // without checking.
            if (list == null) return spans;
            for (int i = 0; i < list.Count; i++)
            {
                GanttShade sh = list[i];
                if (sh == null) continue;
                double su, eu;
                // TrySpanUnitsFromOa returning false drops the shade entirely, with no caption and
                // no placeholder span.
                if (!tl.TrySpanUnitsFromOa(sh.Start, sh.End, out su, out eu)) continue;
                // Colours go through GanttSafeColor, so malformed hex falls back to light grey
                // fill and black text. A non-positive TextSize falls back to the shared annotation
                // size.
                spans.Add(new GanttShadeSpan
                {
                    StartUnits = su,
                    EndUnits = eu,
                    StartOa = sh.Start,
                    EndOa = sh.End,
                    Color = GanttSafeColor(sh.Color, "#E8E8E8"),
                    Caption = GanttDateFormats.SpanTextOa(sh.TextMode, sh.Start, sh.End, sh.DateFormat, weekStart),
                    TextSize = sh.TextSize > 0f ? sh.TextSize : GanttAnnotationTextSize,
                    TextColor = GanttSafeColor(sh.TextColor, "#000000"),
                    Feature = "gantt-shade:" + i.ToString()
                });
            }
            return spans;
        }
        /// <summary>
        /// Draws a horizontal bracket with two end ticks that rise GanttBracketTickH above lineY,
        /// since slide y grows downward. The optional caption sits centred just below the line.
        /// </summary>
        private static void GanttSpanBracket(Ctx c, float x1, float x2, float lineY, string lineColor, string caption, float capSize, string capColor, string feat)
        {
            // Normalises the ends so x1 is the left end whichever order the caller passed.
            if (x2 < x1){ float t=x1;x1=x2;x2=t; }
            Line(c, x1, lineY, x2, lineY, lineColor, GrowthLeaderWeight, feat);
            Line(c, x1, lineY - GanttBracketTickH, x1, lineY, lineColor, GrowthLeaderWeight, feat);
            Line(c, x2, lineY - GanttBracketTickH, x2, lineY, lineColor, GrowthLeaderWeight, feat);
            if (string.IsNullOrEmpty(caption)) return;
            // Caption box height is 1.45 times the size, rounded up. For example, size 9 gives
            // 13.05, rounded up to 14.
            float chH=(float)Math.Ceiling(capSize*1.45f);
            // Width is the EstW estimate with a 24pt floor, so short captions still get a usable
            // box. For example, "Q1" at size 9 estimates 2*9*0.55+8 = 17.9, which is raised to 24.
            float chW=Math.Max(EstW(caption,capSize),24f);
            Text(c, caption, (x1+x2)/2f-chW/2f, lineY+1f, chW, chH, capSize, capColor, false, PpParagraphAlignment.ppAlignCenter, feat);
        }
        /// <summary>
        /// Draws a filled, outline-free, shadow-free glyph centred on (cx, cy) in a size-by-size
        /// box. Any shape other than Circle or Diamond becomes an isosceles triangle.
        /// </summary>
        private static void GanttMilestoneGlyph(Ctx c, GanttMilestoneShape shape, float cx, float cy, float size, string hex, string feat)
        {
            MsoAutoShapeType auto;
            switch (shape) { case GanttMilestoneShape.Circle: auto = MsoAutoShapeType.msoShapeOval; break; case GanttMilestoneShape.Diamond: auto = MsoAutoShapeType.msoShapeDiamond; break; default: auto = MsoAutoShapeType.msoShapeIsoscelesTriangle; break; }
            Microsoft.Office.Interop.PowerPoint.Shape g = c.Slide.Shapes.AddShape(auto, cx - size/2f, cy - size/2f, size, size);
            g.Fill.Solid(); g.Fill.ForeColor.RGB = Palette.ToOle(hex);
            g.Line.Visible = MsoTriState.msoFalse; g.Shadow.Visible = MsoTriState.msoFalse;
            c.Track(g, feat);
        }
        /// <summary>
        /// Accepts exactly six hex digits after trimming whitespace and any leading '#' characters,
        /// and returns them with a single '#'. The digits keep their case. For example, " abc123 "
        /// becomes "#abc123", while "#FFF" or "12345G" return the fallback.
        /// </summary>
        private static string GanttSafeColor(string hex, string fallback)
        {
            if (string.IsNullOrWhiteSpace(hex)) return fallback;
            string s = hex.Trim().TrimStart('#');
            if (s.Length != 6) return fallback;
            foreach (char ch in s){ if (!Uri.IsHexDigit(ch)) return fallback; }
            return "#" + s;
        }
        /// <summary>
        /// Separator ink is always black. Only the weight and dash name vary by tier: Years 1.5
        /// solid, Quarters 1 solid, Months GrowthLeaderWeight solid, Weeks 0.5 "Square Dot", and
        /// any other tier 0.25 "Round Dot".
        /// </summary>
        public static void GanttSeparatorStyle(GanttScaleTier tier, out string hex, out float weight, out string dash)
        {
            hex = "#000000";
            switch (tier) { case GanttScaleTier.Years: weight = 1.5f; dash = "Solid"; break; case GanttScaleTier.Quarters: weight = 1f; dash = "Solid"; break; case GanttScaleTier.Months: weight = GrowthLeaderWeight; dash = "Solid"; break; case GanttScaleTier.Weeks: weight = 0.5f; dash = "Square Dot"; break; default: weight = 0.25f; dash = "Round Dot"; break; }
        }
        /// <summary>
        /// Thin pass-throughs to AxisTickGeometry, so tick spacing is computed in one place for
        /// every chart type.
        /// </summary>
        private static List<double> AxisTicks(AxisStyle ax, double nMin, double nMax, Func<double, double> tv)
            => AxisTickGeometry.Ticks(ax, nMin, nMax, tv);
        private static double NiceStep(double rough)
            => AxisTickGeometry.NiceStep(rough);
        /// <summary>
        /// Clamps the position into [lo, hi] only when the axis is pinned. Otherwise the position
        /// is returned unchanged, even if it is outside the range.
        /// </summary>
        private static float PinnedClamp(AxisStyle ax, float position, float lo, float hi)
            => AxisTickGeometry.IsPinned(ax) ? Clamp(position, lo, hi) : position;
        /// <summary>
        /// Estimates the y-axis gutter width. It is 0 when the axis is off and 6 when only numbers
        /// are hidden. Otherwise it is the longest formatted label's character count times
        /// 8.5*0.55, plus 12.
        /// </summary>
        private static float AxisGutterWidth(ChartModel m, AxisStyle ax, List<double> tickVals, string axSuf)
        {
            if (!m.ShowYAxis) return 0f;
            if (ax.HideNumbers) return 6f;
            // The formatting uses the current culture, and the width uses a fixed 8.5 size rather
            // than the axis text size. For example, a tick of 1000 with 0 decimals and suffix "%"
            // formats as "1,000%" under en-US: 6*4.675+12 = 40.05. An empty or null tick list
            // counts as one character, giving 16.675.
            return ((tickVals == null || tickVals.Count == 0) ? 1 : tickVals.Max(t => (t.ToString("N" + ax.Decimals) + axSuf).Length)) * 8.5f * 0.55f + 12f;
        }
        /// <summary>
        /// Draws the grey axis line at plotL, then an optional 3pt tick and a right-aligned label
        /// in the gutter for each tick. Text size falls back from the axis, to the context's global
        /// size, to 8.5.
        /// </summary>
        private static void DrawYAxisLeft(Ctx c, AxisStyle ax, List<double> tickVals, string axSuf, float left, float gutterW, float plotL, float plotT, float plotB, Func<double, float> Y)
        {
            float tsize = ax.TextSize > 0f ? ax.TextSize : (c.GlobalTextSize > 0f ? c.GlobalTextSize : 8.5f);
            string tcol = string.IsNullOrEmpty(ax.TextColor) ? "#808080" : ax.TextColor;
            Line(c, plotL, plotT, plotL, plotB, "#808080", 1f, "yaxis");
            foreach (double tv in tickVals)
            {
                // Ticks mapping more than 1pt outside the plot are skipped. The 1pt slack keeps
                // ticks at the exact ends despite float rounding.
                float py = Y(tv); if (py < plotT - 1 || py > plotB + 1) continue;
                if (ax.Ticks) Line(c, plotL - 3, py, plotL, py, "#808080", 1f, "yaxis");
                if (!ax.HideNumbers)
                    Text(c, tv.ToString("N" + ax.Decimals) + axSuf, left, py - 6, gutterW - 6, (float)Math.Ceiling(tsize * 1.35f),
                         tsize, tcol, ax.TextBold, PpParagraphAlignment.ppAlignRight, "yaxis");
            }
        }
        /// <summary>
        /// Mirrors DrawYAxisLeft for a bottom axis: the line runs along plotB, ticks hang 3pt down,
        /// and labels sit at labelTop.
        /// </summary>
        private static void DrawXAxisBottom(Ctx c, AxisStyle ax, List<double> tickVals, string axSuf, float plotL, float plotR, float plotB, float labelTop, Func<double, float> X)
        {
            float tsize = ax.TextSize > 0f ? ax.TextSize : (c.GlobalTextSize > 0f ? c.GlobalTextSize : 8.5f);
            string tcol = string.IsNullOrEmpty(ax.TextColor) ? "#808080" : ax.TextColor;
            Line(c, plotL, plotB, plotR, plotB, "#808080", 1f, "xaxis");
            foreach (double tv in tickVals)
            {
                float px = X(tv); if (px < plotL - 1 || px > plotR + 1) continue;
                if (ax.Ticks) Line(c, px, plotB, px, plotB + 3, "#808080", 1f, "xaxis");
                if (!ax.HideNumbers)
                    Text(c, tv.ToString("N" + ax.Decimals) + axSuf, px - 30, labelTop, 60, (float)Math.Ceiling(tsize * 1.35f),
                         tsize, tcol, ax.TextBold, PpParagraphAlignment.ppAlignCenter, "xaxis");
            }
        }
        /// <summary>
        /// A series index outside the series list, such as -1, selects the per-category total. A
        /// valid index reads that series, where a missing value counts as 0.
        /// </summary>
        private static double SeriesVal(ChartModel m, double[] totals, int seriesIndex, int cat)
        {
            if (seriesIndex < 0 || seriesIndex >= m.Series.Count) return totals[cat];
            return Val(m.Series[seriesIndex], cat);
        }
        /// <summary>
        /// Returns an empty list when the chart type does not support value lines. A non-empty rich
        /// annotation list is returned as the model's own instance, not a copy. Otherwise plain
        /// values become annotations with default styling.
        /// </summary>
        private static List<ValueLineAnnotation> ValueLineItems(ChartModel model)
        {
            if (!ChartFeatureRules.SupportsValueLines(model))
                return new List<ValueLineAnnotation>();
            if (model.ValueLineAnnotations != null && model.ValueLineAnnotations.Count > 0)
                return model.ValueLineAnnotations;
            if (model.ValueLines == null)
                return new List<ValueLineAnnotation>();
            return model.ValueLines.Select(value => new ValueLineAnnotation { Value = value }).ToList();
        }
        /// <summary>
        /// Uses the invariant culture so feature strings stay identical whatever the user's locale.
        /// </summary>
        private static string ValueLineFeature(int index)
            => "value-line:" + index.ToString(CultureInfo.InvariantCulture);
        private static string ValueLineLabelFeature(int index)
            => "value-line-label:" + index.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// The line colour defaults to black. The label colour defaults to the line colour, so an
        /// unstyled label matches its rule.
        /// </summary>
        private static string ValueLineColor(ValueLineAnnotation valueLine)
            => string.IsNullOrEmpty(valueLine.LineColor) ? "#000000" : valueLine.LineColor;
        private static string ValueLineLabelColor(ValueLineAnnotation valueLine)
            => string.IsNullOrEmpty(valueLine.LabelColor) ? ValueLineColor(valueLine) : valueLine.LabelColor;
        /// <summary>
        /// A non-positive weight gives 1pt. Any other weight is clamped to 0.5–6, so 0.2 becomes
        /// 0.5 and 10 becomes 6.
        /// </summary>
        private static float ValueLineWeight(ValueLineAnnotation valueLine)
            => valueLine.LineWeight > 0f ? (float)Math.Min(Math.Max(valueLine.LineWeight, 0.5), 6.0) : 1f;
        /// <summary>
        /// The size falls back from the label's own size, to the model's global size, to 9. The
        /// model may be null here.
        /// </summary>
        private static float ValueLineLabelSize(ChartModel m, ValueLineAnnotation valueLine)
            => valueLine.LabelSize > 0f ? valueLine.LabelSize : ((m != null && m.GlobalTextSize > 0f) ? m.GlobalTextSize : 9f);
        /// <summary>
        /// The label height is 1.35 times the size, rounded up, with a 12pt floor. For example,
        /// size 9 gives 12.15, rounded up to 13, and size 6 gives 12.
        /// </summary>
        private static float ValueLineLabelHeight(float size)
            => (float)Math.Max(12.0, Math.Ceiling(size * 1.35f));
        /// <summary>
        /// Horizontal room a label needs: 0 when hidden, otherwise the TextW estimate plus 2. For
        /// example, "Target" at size 9 gives 6*9*0.55+2 = 31.7.
        /// </summary>
        private static float ValueLineLabelExtent(ChartModel m, ValueLineAnnotation valueLine)
            => valueLine.HideLabel ? 0f : TextW(ValueLineText(m, valueLine), ValueLineLabelSize(m, valueLine)) + 2f;
        /// <summary>
        /// True when any value line has an arrowhead, since only arrowhead rules place their labels
        /// outside the plot.
        /// </summary>
        private static bool ValueLinesWantOuterClearance(IReadOnlyList<ValueLineAnnotation> valueLines)
        {
            for (int i = 0; i < valueLines.Count; i++)
                if (valueLines[i].Arrowhead) return true;
            return false;
        }
        /// <summary>Room needed beyond a DEGREE plot end so that end's outside-anchored value-line labels
        /// fit without truncation -- the room the DEFAULT plot insets never reserve. Degree-wide (shared by
        /// the column lows and the bar highs), but only meaningful for horizontal lines with arrowheads: a
        /// vertical line's label sits above the frame and never widens the gutter.</summary>
        private static float ValueLineOuterPad(ChartModel m, IReadOnlyList<ValueLineAnnotation> valueLines, bool lowEnd, float chartWidth)
        {
            // Takes the widest label on the requested end, counting only shown labels on arrowhead
            // lines, plus a 3pt gap. For example, a single 31.7 extent on the low end gives 34.7,
            // which a 100pt-wide chart then caps at 25.
            float pad = 0f;
            for (int i = 0; i < valueLines.Count; i++)
            {
                ValueLineAnnotation valueLine = valueLines[i];
                if (valueLine.Arrowhead && !valueLine.HideLabel && valueLine.LabelOnLeft == lowEnd)
                    pad = Math.Max(pad, ValueLineLabelExtent(m, valueLine) + 3f);
            }
            // Cap absolutely as a belt-and-braces guard; the relative layout guarantee in
            // ValueLineOuterPads keeps the degree's room intact regardless.
            return Math.Min(pad, chartWidth * 0.25f);
        }
        /// <summary>Both outer pads for a degree's horizontal value lines. Each end aligns to the
        /// defaults' degree-shared gutter/right inset by widening the plot, so a tight chart could
        /// absorb the desired pad entirely by trimming its own default sides, leaving the label just
        /// as narrow as before. Whenever the desired pads would exceed half of
        /// the degree's available room, both pads are scaled down proportionally: that keeps at
        /// least a quarter of the degree between the two plot ends at every width, however narrow
        /// and whether or not the chart has a left gutter. Scaling, rather than clamping each pad
        /// individually, also stops the plot drifting off centre (clamping only the low pad of a
        /// symmetric pair would shift it by half the removed amount).</summary>
        private static void ValueLineOuterPads(ChartModel m, IReadOnlyList<ValueLineAnnotation> valueLines,
                                               float chartWidth, float room, out float lowPad, out float highPad)
        {
            // Both pads are measured independently first, then scaled together below.
            lowPad = ValueLineOuterPad(m, valueLines, true, chartWidth);
            highPad = ValueLineOuterPad(m, valueLines, false, chartWidth);
            float total = lowPad + highPad;
            // Pads are never negative, so a zero total means there is nothing to reserve. A
            // non-positive room forces both pads to zero, even if labels wanted space.
            if (total <= 0f || room <= 0f)
            {
                if (room <= 0f) { lowPad = 0f; highPad = 0f; }
                return;
            }
            // Worked example: with room 100, low 40 and high 20, the total of 60 exceeds the cap
            // of 50. The factor is 50/60 ≈ 0.833, giving about 33.3 and 16.7 and keeping the
            // original 2:1 ratio.
            float cap = room * 0.5f;
            if (total <= cap) return;
            float f = cap / total;
            lowPad *= f;
            highPad *= f;
        }
        /// <summary>
        /// "Low end" means the start of the span handed to ValueLineLayout: the left edge for
        /// horizontal rules and plotT for vertical ones. The flag is inverted for vertical rules,
        /// so LabelOnLeft=false places the label at the top.
        /// </summary>
        private static bool ValueLineLabelAtLowEnd(ValueLineAnnotation valueLine, bool ruleIsVertical)
            => ruleIsVertical ? !valueLine.LabelOnLeft : valueLine.LabelOnLeft;
        /// <summary>
        /// Draws one horizontal rule per value line, skipping values that map more than 2pt outside
        /// the plot. Plain rules span exactly the plot width. Each drawn rule is tagged with the
        /// shared axis map.
        /// </summary>
        private static void ValueLinesAcrossPlot(Ctx c, ChartModel m, IReadOnlyList<ValueLineAnnotation> valueLines, Func<double, float> y,
                                                 ValueLineAxisMap map, float plotL, float plotW, float plotT, float plotB, float clearance)
        {
            for (int index = 0; index < valueLines.Count; index++)
            {
                ValueLineAnnotation valueLine = valueLines[index];
                float py = y(valueLine.Value);
                if (py < plotT - 2 || py > plotB + 2) continue;
                string feature = ValueLineFeature(index);
                Microsoft.Office.Interop.PowerPoint.Shape rule;
                if (!valueLine.Arrowhead)
                    rule = DashLine(c, plotL, py, plotL + plotW, py, ValueLineColor(valueLine), ValueLineWeight(valueLine), feature, valueLine.DashStyle);
                else
                {
                    // Arrowhead rules are laid out over a span widened by the clearance on each
                    // side. PlaceOutside shortens the rule to leave the label's extent at the
                    // chosen end. ValueLineLabelsAcrossPlot repeats this exact call, passing
                    // LabelOnLeft directly, which equals ValueLineLabelAtLowEnd(valueLine, false),
                    // so rule and label stay aligned.
                    ValueLinePlacement p = ValueLineLayout.PlaceOutside(plotL - clearance, plotW + 2f * clearance,
                        ValueLineLabelExtent(m, valueLine), ValueLineLabelAtLowEnd(valueLine, false));
                    rule = DashArrow(c, (float)p.RuleFrom, py, (float)p.RuleTo, py, ValueLineColor(valueLine), ValueLineWeight(valueLine), feature, valueLine.DashStyle);
                }
                TagValueLineRule(rule, map);
            }
        }
        /// <summary>
        /// Vertical counterpart of ValueLinesAcrossPlot: rules run from plotT to plotB at the
        /// mapped x, using the same 2pt visibility window.
        /// </summary>
        private static void ValueLinesDownPlot(Ctx c, ChartModel m, IReadOnlyList<ValueLineAnnotation> valueLines, Func<double, float> x,
                                               ValueLineAxisMap map, float plotL, float plotW, float plotT, float plotB)
        {
            for (int index = 0; index < valueLines.Count; index++)
            {
                ValueLineAnnotation valueLine = valueLines[index];
                float px = x(valueLine.Value);
                if (px < plotL - 2 || px > plotL + plotW + 2) continue;
                string feature = ValueLineFeature(index);
                Microsoft.Office.Interop.PowerPoint.Shape rule;
                if (!valueLine.Arrowhead)
                    rule = DashLine(c, px, plotT, px, plotB, ValueLineColor(valueLine), ValueLineWeight(valueLine), feature, valueLine.DashStyle);
                else
                {
                    // Arrowhead rules use Place within the plot height rather than PlaceOutside,
                    // reserving the label's height at the chosen end instead of a horizontal
                    // extent.
                    ValueLinePlacement p = ValueLineLayout.Place(plotT, plotB - plotT, ValueLineLabelHeight(ValueLineLabelSize(m, valueLine)), ValueLineLabelAtLowEnd(valueLine, true));
                    rule = DashArrow(c, px, (float)p.RuleFrom, px, (float)p.RuleTo, ValueLineColor(valueLine), ValueLineWeight(valueLine), feature, valueLine.DashStyle);
                }
                TagValueLineRule(rule, map);
            }
        }
        /// <summary>Stamps a rendered value-line rule with its role and axis position so the interaction
        /// resolver can recognise it and recover the value under one of its endpoints.</summary>
        private static void TagValueLineRule(Microsoft.Office.Interop.PowerPoint.Shape rule, ValueLineAxisMap map)
        {
            // A null rule is ignored. Any exception from Tags is swallowed so a tagging failure
            // cannot abort the render. The axis tag is written only when a map is supplied.
            if (rule == null) return;
            try
            {
                rule.Tags.Add(InteractionRoleTagKey, ValueLineRuleRole);
                if (map != null) rule.Tags.Add(ValueLineAxisTagKey, map.Format());
            }
            catch { }
        }
        /// <summary>
        /// Draws labels in a separate pass from the rules. It uses the same visibility window and
        /// skips hidden labels, so each drawn label belongs to a drawn rule with the same index.
        /// </summary>
        private static void ValueLineLabelsAcrossPlot(Ctx c, ChartModel m, IReadOnlyList<ValueLineAnnotation> valueLines, Func<double, float> y,
                                                      float plotL, float plotW, float plotT, float plotB, float clearance)
        {
            for (int index = 0; index < valueLines.Count; index++)
            {
                ValueLineAnnotation valueLine = valueLines[index];
                if (valueLine.HideLabel) continue;
                float py = y(valueLine.Value);
                if (py < plotT - 2 || py > plotB + 2) continue;
                string text = ValueLineText(m, valueLine);
                float size = ValueLineLabelSize(m, valueLine);
                float labelLeft, labelWidth, top, height;
                PpParagraphAlignment align;
                if (valueLine.Arrowhead)
                {
                    // The placement inputs match the rule pass, so the label box fills exactly the
                    // gap the rule left. It is right-aligned on the left side and left-aligned on
                    // the right, so the text sits next to the rule's end.
                    ValueLinePlacement p = ValueLineLayout.PlaceOutside(plotL - clearance, plotW + 2f * clearance, ValueLineLabelExtent(m, valueLine), valueLine.LabelOnLeft);
                    labelLeft = (float)p.LabelStart;
                    labelWidth = (float)p.LabelExtent;
                    height = ValueLineLabelHeight(size);
                    // The box is centred vertically on the rule.
                    top = py - height / 2f;
                    align = valueLine.LabelOnLeft ? PpParagraphAlignment.ppAlignRight : PpParagraphAlignment.ppAlignLeft;
                }
                else
                {
                    // Plain rules take their span from the plot edge. A 12pt box whose top is
                    // 13.5pt above the line leaves its bottom 1.5pt above the rule.
                    LabelSpan s = ValueLineLabelSpanAtPlotEdge(m, valueLine, plotL, plotW);
                    labelLeft = (float)s.Left;
                    labelWidth = (float)s.Width;
                    top = py - 13.5f;
                    height = 12f;
                    align = PpParagraphAlignment.ppAlignRight;
                }
                Microsoft.Office.Interop.PowerPoint.Shape labelShape = Text(c, text, labelLeft, top, labelWidth, height, size, ValueLineLabelColor(valueLine), valueLine.LabelBold, align, ValueLineLabelFeature(index));
                // Registers the label as editable text tied to its value-line index, so an edit
                // maps back to the matching annotation.
                Editable(labelShape, ChartTextTarget.ValueLineLabel, index, text, null);
            }
        }
        /// <summary>
        /// Vertical counterpart of ValueLineLabelsAcrossPlot. Arrowhead labels are centred on the
        /// rule inside the gap Place leaves. Plain labels use the caller's fixed width and offset
        /// at the plot top.
        /// </summary>
        private static void ValueLineLabelsDownPlot(Ctx c, ChartModel m, IReadOnlyList<ValueLineAnnotation> valueLines, Func<double, float> x,
                                                    bool reversed, float plotL, float plotW, float plotT, float plotB, float legacyWidth, float legacyOffset)
        {
            for (int index = 0; index < valueLines.Count; index++)
            {
                ValueLineAnnotation valueLine = valueLines[index];
                if (valueLine.HideLabel) continue;
                float px = x(valueLine.Value);
                if (px < plotL - 2 || px > plotL + plotW + 2) continue;
                string text = ValueLineText(m, valueLine);
                float size = ValueLineLabelSize(m, valueLine);
                float labelLeft, labelWidth, top, height;
                PpParagraphAlignment align;
                if (valueLine.Arrowhead)
                {
                    height = ValueLineLabelHeight(size);
                    // The height is computed once to feed Place, then replaced by the placement's
                    // LabelExtent so the box matches the reserved gap.
                    ValueLinePlacement p = ValueLineLayout.Place(plotT, plotB - plotT, height, ValueLineLabelAtLowEnd(valueLine, true));
                    top = (float)p.LabelStart;
                    height = (float)p.LabelExtent;
                    labelWidth = ValueLineLabelExtent(m, valueLine);
                    labelLeft = px - labelWidth / 2f;
                    align = PpParagraphAlignment.ppAlignCenter;
                }
                else
                {
                    // When reversed, the box ends legacyOffset left of the line and is
                    // right-aligned. Otherwise it starts 2pt right of the line and is
                    // left-aligned.
                    labelLeft = reversed ? (px - legacyOffset) : (px + 2);
                    labelWidth = legacyWidth;
                    top = plotT;
                    height = 12f;
                    align = reversed ? PpParagraphAlignment.ppAlignRight : PpParagraphAlignment.ppAlignLeft;
                }
                Microsoft.Office.Interop.PowerPoint.Shape labelShape = Text(c, text, labelLeft, top, labelWidth, height, size, ValueLineLabelColor(valueLine), valueLine.LabelBold, align, ValueLineLabelFeature(index));
                Editable(labelShape, ChartTextTarget.ValueLineLabel, index, text, null);
            }
        }
        /// <summary>
        /// Builds the map for a vertical value axis spanning plotT to plotB. The break point and
        /// scale are passed only when a break is active, with the scale floored at 0.02 just as
        /// MakeTransform floors it.
        /// </summary>
        private static ValueLineAxisMap ColumnValueLineMap(double axisMin, double axisRange, float plotT, float plotB,
                                                           bool reversed, ChartModel m, bool hasBreak)
            => new ValueLineAxisMap(axisMin, axisRange, plotT, plotB - plotT,
                                    reversed, true,
                                    hasBreak ? m.AxisBreakAt : 0,
                                    hasBreak ? Math.Max(m.AxisBreakScale, 0.02) : 0);
        /// <summary>
        /// Horizontal counterpart for bars. The plot span runs along x, and the reversed flag is
        /// negated here, whereas the column map passes it through unchanged.
        /// </summary>
        private static ValueLineAxisMap BarValueLineMap(double axisMin, double axisRange, float plotL, float plotW,
                                                        bool reversed, ChartModel m, bool hasBreak)
            => new ValueLineAxisMap(axisMin, axisRange, plotL, plotW,
                                    !reversed, false,
                                    hasBreak ? m.AxisBreakAt : 0,
                                    hasBreak ? Math.Max(m.AxisBreakScale, 0.02) : 0);
        private static string PctFormat(int dec)
            => GrowthMath.PercentFormat(dec);
        /// <summary>
        /// The break applies only when the feature is active and the raw maximum exceeds the break
        /// point by more than 10%. Values at or below the break pass through unchanged, and values
        /// above it are compressed by the scale.
        /// </summary>
        private static Func<double, double> MakeTransform(ChartModel m, double rawMax, out bool hasBreak)
        {
            // For example, with AxisBreakAt 100, rawMax 500 activates the break, but rawMax 105
            // does not, and the identity transform is returned.
            hasBreak = ChartFeatureRules.AxisBreakIsActive(m) && rawMax > m.AxisBreakAt * 1.1;
            if (!hasBreak) return v => v;
            double breakAt = m.AxisBreakAt, s = Math.Max(m.AxisBreakScale, 0.02);
            // With scale 0.1, a value of 300 becomes 100+200*0.1 = 120 and 80 stays 80. The 0.02
            // floor keeps values above the break strictly increasing.
            return v => v <= breakAt ? v : breakAt + (v - breakAt) * s;
        }
        /// <summary>
        /// A missing category name falls back to a 1-based placeholder, so index 2 with only two
        /// names gives "Cat 3".
        /// </summary>
        private static string Cat(ChartModel m, int i) => i < m.Categories.Count ? m.Categories[i] : "Cat " + (i + 1);
        private static double Val(SeriesModel s, int i) => RawVal(s, i) ?? 0;
        /// <summary>
        /// An index past the end of the values list gives null, which Val then turns into 0.
        /// </summary>
        private static double? RawVal(SeriesModel s, int i) => i < s.Values.Count ? s.Values[i] : (double?)null;
        /// <summary>
        /// EstW is TextW plus an 8pt margin. For example, 10 characters at size 9 give 49.5+8 =
        /// 57.5.
        /// </summary>
        private static float EstW(string s, float size) => (s?.Length ?? 0) * size * 0.55f + 8;
        /// <summary>Conservative pre-layout estimate of rendered text width.</summary>
        public static float TextW(string s, float size) => (s?.Length ?? 0) * size * 0.55f;
        /// <summary>
        /// Draws one styled gridline per tick that maps within 1pt of the plot's vertical range.
        /// Null ticks draw nothing.
        /// </summary>
        private static void DrawHorizontalGridlines(Ctx c, ChartModel model, IEnumerable<double> ticks,
                                                    float left, float right, float top, float bottom, Func<double, float> y)
        {
            if (ticks == null) return;
            foreach (double tick in ticks)
            {
                float py = y(tick);
                if (py < top - 1 || py > bottom + 1) continue;
                StyledGridline(c, model, left, py, right, py);
            }
        }
        /// <summary>
        /// Vertical counterpart, keeping ticks whose x maps within 1pt of the plot's horizontal
        /// range.
        /// </summary>
        private static void DrawVerticalGridlines(Ctx c, ChartModel model, IEnumerable<double> ticks,
                                                  float top, float bottom, float left, float right, Func<double, float> x)
        {
            if (ticks == null) return;
            foreach (double tick in ticks)
            {
                float px = x(tick);
                if (px < left - 1 || px > right + 1) continue;
                StyledGridline(c, model, px, top, px, bottom);
            }
        }
        /// <summary>Draws one gridline carrying its ChartModel.Gridlines styling into the same
        /// element, so DataEditExecutor re-renders it in place rather than appending a new one.</summary>
        private static void StyledGridline(Ctx c, ChartModel model, float x1, float y1, float x2, float y2)
        {
            // A null model or style uses a fresh default. A blank colour, non-positive weight or
            // blank dash then falls back to black, 0.75pt and "Solid".
            GridlineStyle style = model?.Gridlines ?? new GridlineStyle();
            DashLine(c, x1, y1, x2, y2,
                     string.IsNullOrWhiteSpace(style.Color) ? "#000000" : style.Color,
                     style.LineWeight > 0f ? style.LineWeight : 0.75f,
                     "gridline",
                     string.IsNullOrWhiteSpace(style.DashStyle) ? "Solid" : style.DashStyle);
        }
        /// <summary>
        /// If lo exceeds hi, the result is always lo.
        /// </summary>
        private static float Clamp(float v, float lo, float hi) => Math.Max(lo, Math.Min(hi, v));
        /// <summary>
        /// The size falls back from the legend label style, to the model's global size, to 9.
        /// </summary>
        private static float LegendTextSize(ChartModel m)
        {
            TextStyle style = m.LegendLabels;
            return (style != null && style.Size > 0) ? style.Size : ((m.GlobalTextSize > 0) ? m.GlobalTextSize : 9f);
        }
        private static List<string> SeriesLegendNames(ChartModel m)
        {
            List<string> names = new List<string>();
            for (int i = 0; i < m.Series.Count; i++) names.Add(m.Series[i].Name);
            return names;
        }
        private static List<string> CategoryLegendNames(ChartModel m, int count)
        {
            List<string> names = new List<string>();
            for (int i = 0; i < count; i++) names.Add(Cat(m, i));
            return names;
        }
        /// <summary>
        /// A null or empty name list still reserves one row's height. Otherwise the names' fitted
        /// widths decide how many rows the block needs at this width.
        /// </summary>
        private static float LegendHeight(ChartModel m, IReadOnlyList<string> names, float availableWidth)
        {
            float size = LegendTextSize(m);
            if (names == null || names.Count == 0) return (float)LegendLayout.RowHeight(size);
            return (float)LegendLayout.BlockHeight(LegendLayout.FittedWidths(names, size, availableWidth), size, availableWidth);
        }
        private static float SeriesLegendHeight(ChartModel m, float availableWidth)
            => LegendHeight(m, SeriesLegendNames(m), availableWidth);
        /// <summary>
        /// Paints two parallel white slanted strokes 3.5pt apart across a bar, overhanging each
        /// side by 2pt, to show an axis break. No feature tag is passed.
        /// </summary>
        private static void BreakMarkerV(Ctx c, float x, float barW, float y)
        {
            Line(c, x - 2, y + 3, x + barW + 2, y - 1, "#FFFFFF", 2.4f, null);
            Line(c, x - 2, y + 6.5f, x + barW + 2, y + 2.5f, "#FFFFFF", 2.4f, null);
        }
        /// <summary>
        /// Horizontal-bar version: the strokes slant across the bar's height, 3.5pt apart, with 2pt
        /// overhang above and below.
        /// </summary>
        private static void BreakMarkerH(Ctx c, float x, float y, float barH)
        {
            Line(c, x - 1, y - 2, x + 3, y + barH + 2, "#FFFFFF", 2.4f, null);
            Line(c, x + 2.5f, y - 2, x + 6.5f, y + barH + 2, "#FFFFFF", 2.4f, null);
        }
        private static Microsoft.Office.Interop.PowerPoint.Shape Rect(Ctx c, float l, float t, float w, float h, string hex,
                                          bool whiteBorder = false, string feat = null, SeriesBorder border = null)
        {
            // Width and height are floored at 0.5, so zero or negative sizes still produce a
            // shape.
            Microsoft.Office.Interop.PowerPoint.Shape s = c.Slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, l, t, Math.Max(w, 0.5f), Math.Max(h, 0.5f));
            s.Fill.Solid(); s.Fill.ForeColor.RGB = Palette.ToOle(hex);
            // The optional white border is 0.75pt. Without it the outline is hidden, and the
            // element border below may still replace either state.
            if (whiteBorder) { s.Line.Visible = MsoTriState.msoTrue; s.Line.ForeColor.RGB = Palette.ToOle("#FFFFFF"); s.Line.Weight = 0.75f; }
            else s.Line.Visible = MsoTriState.msoFalse;
            // SeriesBorder owns the shape line afterwards when this element is explicitly styled.
            ApplyElementBorder(s, border);
            s.Shadow.Visible = MsoTriState.msoFalse;
            return c.Track(s, feat);
        }
        /// <summary>Re-strokes a shape from a SeriesBorder, overriding whatever whiteBorder/line state
        /// the owning Rect()/Pie/customized-Donut call left it in. No-op when the border is absent
        /// (fill-only element) or unstyled (SeriesBorder.IsSet == false), preserving the null-default
        /// and engine-default rules of ChartModel.SeriesBorders/GanttSeriesBorders.</summary>
        private static void ApplyElementBorder(Microsoft.Office.Interop.PowerPoint.Shape shape, SeriesBorder border)
        {
            // Nothing changes unless a border is present and IsSet. A set border then shows the
            // line with its colour, a non-positive weight falls back to 0.75, and a blank dash
            // falls back to "Solid".
            if (shape == null || border == null || !border.IsSet) return;
            shape.Line.Visible = MsoTriState.msoTrue;
            shape.Line.ForeColor.RGB = Palette.ToOle(border.Color);
            shape.Line.Weight = border.Weight > 0 ? (float)border.Weight : 0.75f;
            ApplyDashStyle(shape, string.IsNullOrWhiteSpace(border.Dash) ? "Solid" : border.Dash);
        }
        /// <summary>
        /// Uses the model's outline colour when it is non-blank, and the default ink otherwise,
        /// including when the model is null.
        /// </summary>
        public static string ChartOutlineInk(ChartModel model)
            => !string.IsNullOrWhiteSpace(model?.ChartOutlineColor)
                ? model.ChartOutlineColor
                : DefaultChartOutlineInk;
        /// <summary>Open frame, fairly heavy. Unfilled so the plot stays legible against busy slides.</summary>
        private static Microsoft.Office.Interop.PowerPoint.Shape OutlineRect(Ctx c, float left, float top, float width, float height, string ink)
        {
            // Sizes are floored at 0.5 like Rect. A blank ink passed in falls back to the default
            // again, so callers may skip ChartOutlineInk.
            Microsoft.Office.Interop.PowerPoint.Shape f = c.Slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle,
                left, top, Math.Max(width, 0.5f), Math.Max(height, 0.5f));
            f.Fill.Visible = MsoTriState.msoFalse;
            f.Line.Visible = MsoTriState.msoTrue;
            f.Line.ForeColor.RGB = Palette.ToOle(string.IsNullOrWhiteSpace(ink) ? DefaultChartOutlineInk : ink);
            f.Line.Weight = 0.8f;
            f.Shadow.Visible = MsoTriState.msoFalse;
            return c.Track(f, "chartoutline");
        }
        /// <summary>Invisible full-slide hit target carrying structured interaction identity as a tag
        /// (no outline, no fill). InteractionResolver resolves any click here through to the owning
        /// slot's chart payload and runs its interaction.onClick.emit logic.</summary>
        private static Microsoft.Office.Interop.PowerPoint.Shape InteractionSurface(Ctx c, float left, float top, float width, float height)
        {
            // The surface uses a solid white fill at full transparency rather than a hidden fill,
            // with no outline or shadow. Its role tag is what InteractionResolver matches.
            Microsoft.Office.Interop.PowerPoint.Shape s = c.Slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle,
                left, top, Math.Max(width, 0.5f), Math.Max(height, 0.5f));
            s.Fill.Solid();
            s.Fill.ForeColor.RGB = Palette.ToOle("#FFFFFF");
            s.Fill.Transparency = 1f;
            s.Line.Visible = MsoTriState.msoFalse;
            s.Shadow.Visible = MsoTriState.msoFalse;
            s.Tags.Add(InteractionRoleTagKey, InteractionSurfaceRole);
            // No shape name, matching the Editable() convention: a deterministic name drifts between
            // preview (Kind-prefixed) and live (generic SimPPT_...) on the same element.
            return c.Track(s, null);
        }
    }
}
