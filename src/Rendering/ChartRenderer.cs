/*
 * Builds a chart on a PowerPoint slide out of ordinary shapes, driven by a ChartModel. Render
 * fills in a placeholder category and series when the model has none and applies pending label
 * resets. It then creates a Ctx for the slide, draws the hit surface and optional outline, and
 * hands off to one drawing routine chosen by chart type. Finally it groups every shape, names the
 * group and stores the model's JSON in a tag; if any step throws, the shapes made so far are
 * deleted first. The Effective* and cascade helpers lay per-cell and per-series style maps over
 * the chart-wide Styles, so callers outside rendering see the same label values the renderer draws
 * with. The level-difference code maps track and level coordinates to screen points through
 * LevelDifferencePlotGeometry, then draws leaders, an arrow, end handles, a label and invisible
 * drag markers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Bririto.Addin.Model;
using Bririto.Addin.Services;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace Bririto.Addin.Rendering
{
    /// <summary>
    /// Constructs a native chart from a ChartModel out of ordinary slide shapes. The finished
    /// chart is grouped, named, and its parameters embedded (SIMPLLCHART) so it can be
    /// recognised, edited and rebuilt.
    /// </summary>
    public static partial class ChartRenderer
    {
        /// <summary>
        /// Render writes the model's JSON under this key on the finished group, after placeholders
        /// and resets have been applied.
        /// </summary>
        public const string TagKey = "SIMPLLCHART";
        public const string FeatTagKey = "SIMPLLFEAT";
        /// <summary>Drag-role marker in the interaction surface's ALT text.</summary>
        public const string InteractionRoleTagKey = "SIMPLLROLE";
        public const string PlotTopTagKey = "SIMPLLPLOTTOP";
        public const string PlotHeightTagKey = "SIMPLLPLOTH";
        public const string AnnotationLineYTagKey = "SIMPLLLINEY";
        public const string LineSlopeTagKey = "SIMPLLSLOPE";
        public const string PlotLeftTagKey = "SIMPLLPLOTL";
        public const string PlotWidthTagKey = "SIMPLLPLOTW";
        public const string AnnotationLineXTagKey = "SIMPLLLINEX";
        public const string GanttSlotHeightTagKey = "SIMPLLSLOTH";
        public const string GanttRowsTagKey = "SIMPLLROWS";
        /// <summary>ALT role of the invisible plot-bounds shape.</summary>
        public const string InteractionSurfaceRole = "chart-hit-surface";
        // Edit-layer tags.
        public const string EditTagKey = "SIMPLLEDIT";
        public const string EditRenderedTagKey = "SIMPLLEDITR";
        public const string EditComputedTagKey = "SIMPLLEDITC";
        // Legacy alt-tag keys — read for charts authored before the namespace rename.
        public const string LegacyTagKey = "TRUEUPCHART";
        public const string LegacyFeatTagKey = "TUFEAT";
        private const string FontName = "Segoe UI";
        private const float SmallSize = 9f;
        public const string AnnotationInk = "#000000";
        /// <summary>
        /// Extra width added to a value line's measured text whenever that text differs in length
        /// from the bare number.
        /// </summary>
        private const float ValueLineLabelSlack = 2f;
        /// <summary>
        /// Distance the value-line label's anchor is pulled in from the right edge of the plot.
        /// </summary>
        private const float ValueLineLabelInset = 2f;
        /// <summary>
        /// Base clearance for a growth line's automatic baseline; GrowthLineAutoY adds
        /// GrowthLanePitch per lane, so lane 2 gets 8 + 2 * 18 = 44 points.
        /// </summary>
        private const float GrowthLineClearance = 8f;
        // Worst-case text for the difference ellipse's minimum width.
        private const string LevelDifferenceCaptionReference = "+000%";
        private const float GrowthLanePitch = 18f;
        // Horizontal "bar" timeline (the GANTT style):
        /// <summary>Effective hit width for a selected single-sided time edge.</summary>
        private const float GanttHandleHitW = 9f;
        /// <summary>Effective hit width for a selected whole range (both edges grabbable).</summary>
        private const float GanttRangeHandleHitW = 48f;
        private const float GanttHandleCapW = 2f;
        private const float GanttHandleMinH = 11f;
        private const int MaxGanttColumns = 400;
        private const float GanttTierGap = 7f;
        private const float GanttTierCaptionInset = 2f;
        private const float GanttAnnotationTextSize = 8.5f;
        private const float GanttBracketTickH = 3.5f;
        private const float GanttExtraBarHeightPct = 0.55f;
        // Per-item bar thickness override bounds.
        public const float GanttBarThicknessMin = 4f;
        public const float GanttBarThicknessMax = 16f;
        public const float GanttBarDefaultThickness = 10f;
        // Fixed ink for the axis-range marker + segment width edits.
        public const string GanttInk = "#000000";
        private const float AxisTickOnlyGutter = 6f; // tiny reserve when the axis line is hidden but ticks stay
        // The value-threshold line rule and the tag recording its axis.
        public const string ValueLineRuleRole = "value-line-rule";
        public const string ValueLineAxisTagKey = "SIMPLLVLAXIS";
        public const string DefaultChartOutlineInk = "#7F8FA6";
        public const string HitBandRole = "hit-band";
        // The growth annotation's connector weight.
        private const float GrowthLeaderWeight = 0.75f;
        // ALT roles of the annotation's parts.
        public const string GrowthShaftRole = "growth-horizontal";
        public const string GrowthLeaderRole = "growth-vertical";
        public const string DifferenceLeaderRole = "difference-leader";
        public const string DifferenceArrowRole = "difference-vertical";
        public const string DifferenceLabelRole = "difference-text";
        // The end handles' drawn diameter.
        private const float GrowthHandleSize = 13f;
        // Legend knobs (chart-wide font size lives in ChartModel).
        public const string LegendOwnerTagKey = "SIMPLLLEGEND";
        public const string LegendSurfaceRole = "legend-surface";
        public const float LegendPadding = 2f;
        public const float LegendTextCushion = 2f;
        /// <summary>
        /// These fields are static, so one cached legend face is shared by every render in the
        /// process; the bool flags track loading apart from whether a face is held.
        /// </summary>
        private static System.Windows.Media.GlyphTypeface _legendFace;
        private static System.Windows.Media.GlyphTypeface _legendBoldFace;
        private static bool _legendFaceLoaded, _legendBoldFaceLoaded;
        public const float SegmentLabelPadding = 2f;
        public const int TotalLabelPriority = 3;
        private const float OutsideLabelGap = 6f;

        // ─────────────────────────────── Entry ───────────────────────────────

        public static Shape Render(Microsoft.Office.Interop.PowerPoint.Slide slide, ChartModel model,
                                   float left, float top, float width, float height, string name = null)
        {
            // Placeholders guarantee every draw routine at least one category and one series
            // holding a single 0 value; they are added to the caller's model itself, so the stored
            // JSON includes them.
            if (model.Categories.Count == 0) model.Categories.Add("Cat 1");
            if (model.Series.Count == 0)
                model.Series.Add(new SeriesModel { Name = "Series 1", Values = new List<double?> { 0 } });
            // Resets run before any drawing and before serialisation, so both the drawn labels and
            // the JSON tag reflect the reset state.
            LabelFamilyReset.ApplyPendingResets(model);

            // The context carries the slide, the chart-wide text size, the hidden-label set and
            // the chart type to every drawing helper; all shapes it creates are later grouped or
            // deleted together.
            var c = new Ctx(slide, model.GlobalTextSize) { Hidden = model.HiddenLabels, Type = model.Type };
            try
            {
                // The hit surface spans the whole chart rectangle and is drawn before the outline
                // and the chart body.
                InteractionSurface(c, left, top, width, height);
                if (model.ShowChartOutline)
                    OutlineRect(c, left, top, width, height, ChartOutlineInk(model));
                // Waterfall types also branch on WaterfallHorizontal, and the flag passed is true
                // only for the Down variant; Line, Area and StackedArea share one routine with
                // modes 0, 1 and 2; Pie/Donut and Scatter/Bubble pass their second variant as
                // true. An unknown type throws, and the catch below then removes the surface and
                // outline already drawn.
                switch (model.Type)
                {
                    case BriritoChartType.ClusteredColumn:  DrawColumns(c, model, left, top, width, height, false); break;
                    case BriritoChartType.StackedColumn:    DrawColumns(c, model, left, top, width, height, true);  break;
                    case BriritoChartType.Bar:              DrawBars(c, model, left, top, width, height, false);    break;
                    case BriritoChartType.StackedBar:       DrawBars(c, model, left, top, width, height, true);     break;
                    case BriritoChartType.WaterfallUp:
                        if (model.WaterfallHorizontal) DrawWaterfallHorizontal(c, model, left, top, width, height, false);
                        else DrawWaterfall(c, model, left, top, width, height, false);
                        break;
                    case BriritoChartType.WaterfallDown:
                        if (model.WaterfallHorizontal) DrawWaterfallHorizontal(c, model, left, top, width, height, true);
                        else DrawWaterfall(c, model, left, top, width, height, true);
                        break;
                    case BriritoChartType.Line:             DrawLineArea(c, model, left, top, width, height, 0); break;
                    case BriritoChartType.Area:             DrawLineArea(c, model, left, top, width, height, 1); break;
                    case BriritoChartType.StackedArea:      DrawLineArea(c, model, left, top, width, height, 2); break;
                    case BriritoChartType.Pie:              DrawPie(c, model, left, top, width, height, false); break;
                    case BriritoChartType.Donut:            DrawPie(c, model, left, top, width, height, true);  break;
                    case BriritoChartType.Scatter:          DrawScatter(c, model, left, top, width, height, false); break;
                    case BriritoChartType.Bubble:           DrawScatter(c, model, left, top, width, height, true);  break;
                    case BriritoChartType.Gantt:            DrawGantt(c, model, left, top, width, height); break;
                    case BriritoChartType.Combination:      DrawCombination(c, model, left, top, width, height); break;
                    case BriritoChartType.Mekko:            DrawMekko(c, model, left, top, width, height); break;
                    default: throw new InvalidOperationException("Unknown chart type");
                }

                // Every shape created through the context becomes one group; without a supplied
                // name it is called "BriritoChart_" plus the first 8 of the 32 hex digits of a new
                // GUID, for example "BriritoChart_3f2a9c1d".
                var grouped = c.Group();
                grouped.Name = name ?? ("BriritoChart_" + Guid.NewGuid().ToString("N").Substring(0, 8));
                grouped.Tags.Add(TagKey, model.ToJson());
                return grouped;
            }
            catch
            {
                c.DeleteAll();   // a failed render leaves no stray shapes behind
                // A bare throw rethrows the original exception with its stack trace intact.
                throw;
            }
        }

        /// <summary>
        /// ALT role for a category's rendered label.
        /// </summary>
        public static string CategoryLabelFeature(int cat)
            => cat < 0 ? "catlabel" : "catlabel:" + cat.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// ALT role of a rendered TOTAL label: "totallabel" (whole figure),
        /// "totallabel:cat" (one category) or "totallabel:cat:series" (one cell).
        /// </summary>
        public static string TotalLabelFeature(int cat, int series)
        {
            // A negative category ignores the series and names the whole figure; otherwise cat 2
            // gives "totallabel:2" and cat 2, series 1 gives "totallabel:2:1".
            if (cat < 0) return "totallabel";
            return series < 0
                ? "totallabel:" + cat.ToString(CultureInfo.InvariantCulture)
                : "totallabel:" + cat.ToString(CultureInfo.InvariantCulture) + ":" + series.ToString(CultureInfo.InvariantCulture);
        }

        // ───────────────────── Label style overrides (per-cell) ─────────────────────
        // A cell with no override falls back to the chart-wide setting.

        private static float CatSize(ChartModel m, Styles st, int cat)
            => LabelStyleOverrideRules.Size(m?.CategoryLabelStyles, cat, -1, st.CSize);
        /// <summary>
        /// Category label styles are keyed by category alone, so each Cat* lookup passes -1 as the
        /// series and falls back to the chart-wide category setting.
        /// </summary>
        private static string CatColor(ChartModel m, Styles st, int cat)
            => LabelStyleOverrideRules.Color(m?.CategoryLabelStyles, cat, -1, st.CColor);
        private static bool CatBold(ChartModel m, Styles st, int cat)
            => LabelStyleOverrideRules.Bold(m?.CategoryLabelStyles, cat, -1, st.CBold);
        /// <summary>
        /// Total-label lookups use the full category/series key, matching the whole-category and
        /// single-cell names built by TotalLabelFeature.
        /// </summary>
        private static float TotSize(ChartModel m, Styles st, int cat, int series)
            => LabelStyleOverrideRules.Size(m?.TotalLabelStyles, cat, series, st.TSize);
        private static string TotColor(ChartModel m, Styles st, int cat, int series)
            => LabelStyleOverrideRules.Color(m?.TotalLabelStyles, cat, series, st.TColor);
        private static bool TotBold(ChartModel m, Styles st, int cat, int series)
            => LabelStyleOverrideRules.Bold(m?.TotalLabelStyles, cat, series, st.TBold);
        /// <summary>
        /// Segment-label size and bold fall back to the chart's value-label settings (VSize,
        /// VBold).
        /// </summary>
        private static float SegSize(ChartModel m, Styles st, int cat, int series)
            => LabelStyleOverrideRules.Size(m?.SegmentLabelStyles, cat, series, st.VSize);
        private static bool SegBold(ChartModel m, Styles st, int cat, int series)
            => LabelStyleOverrideRules.Bold(m?.SegmentLabelStyles, cat, series, st.VBold);

        /// <summary>A segment-label colour authored on its map, or NULL when none — the
        /// automatic (contrast) colour applies.</summary>
        private static string SegOwnColor(ChartModel m,int cat, int series)
            => LabelStyleOverrideRules.Color(m?.SegmentLabelStyles, cat, series, null);
        /// <summary>
        /// The segment-label colour from the style map wins; only when the map has none does the
        /// caller's fallback apply.
        /// </summary>
        private static string SegColorOr(ChartModel m,int cat, int series, string fallback)
            => SegOwnColor(m, cat, series) ?? fallback;
        /// <summary>
        /// Same overlay for bold, with the caller choosing the fallback instead of the chart-wide
        /// value-label bold.
        /// </summary>
        private static bool SegBoldOver(ChartModel m,int cat, int series, bool fallback)
            => LabelStyleOverrideRules.Bold(m?.SegmentLabelStyles, cat, series, fallback);
        /// <summary>
        /// The colour a cell's inside segment label is rendered in — the exact
        /// cascade SegmentLabelInk applies.
        /// </summary>
        public static string EffectiveSegmentLabelColorAt(ChartModel m, int cat, int series)
            => m == null || cat < 0 || series < 0
                ? "#404040"
                : SegmentLabelInk(m, new Styles(m), cat, series, CellColorFor(m, cat, series));

        /// <summary>
        /// The cascaded inside segment-label size: the chart's value-label size
        /// overlaid by the style map.
        /// </summary>
        public static float EffectiveSegmentLabelSize(ChartModel m, int cat, int series)
            => m == null ? GanttBarDefaultThickness : SegSize(m, new Styles(m), cat, series);

        /// <summary>The cascaded inside segment-label bold, same overlay.</summary>
        public static bool EffectiveSegmentLabelBold(ChartModel m, int cat, int series)
            => m != null && SegBold(m, new Styles(m), cat, series);

        /// <summary>The category axis-label colour (chart setting overlaid by its style map).</summary>
        public static string EffectiveCategoryLabelColor(ChartModel m, int cat)
            => m == null ? "#404040" : CatColor(m, new Styles(m), cat);

        /// <summary>The total-label colour (chart setting overlaid by its style map).</summary>
        public static string EffectiveTotalLabelColor(ChartModel m, int cat, int series)
            => m == null ? "#404040" : TotColor(m, new Styles(m), cat, series);

        /// <summary>
        /// The category axis-label size: the chart's category-label size overlaid by the
        /// style map.
        /// </summary>
        public static float EffectiveCategoryLabelSize(ChartModel m, int cat)
            => m == null ? SmallSize : CatSize(m, new Styles(m), cat);

        /// <summary>The cascaded category axis-label bold, same overlay.</summary>
        public static bool EffectiveCategoryLabelBold(ChartModel m, int cat)
            => m != null && CatBold(m, new Styles(m), cat);

        /// <summary>
        /// The cascaded total-label size: the chart's total-label size overlaid by the
        /// style map.
        /// </summary>
        public static float EffectiveTotalLabelSize(ChartModel m, int cat, int series)
            => m == null ? GanttBarDefaultThickness : TotSize(m, new Styles(m), cat, series);

        /// <summary>The cascaded total-label bold, same overlay.</summary>
        public static bool EffectiveTotalLabelBold(ChartModel m, int cat, int series)
            => m == null || TotBold(m, new Styles(m), cat, series);

        /// <summary>
        /// A non-empty entry in SeriesColors wins, and a missing, empty or out-of-range entry falls
        /// back to the theme colour at that index; with ["#FF0000", ""], series 1 takes the theme
        /// colour. m must be non-null here.
        /// </summary>
        private static string SColor(ChartModel m, int i)
            => (m.SeriesColors != null && i < m.SeriesColors.Count && !string.IsNullOrEmpty(m.SeriesColors[i]))
                ? m.SeriesColors[i]
                : ChartColorThemes.Color(m.ColorTheme, i);

        /// <summary>
        /// The outline a series carries, or null when it has none or its border is not set.
        /// </summary>
        public static SeriesBorder SeriesBorderFor(ChartModel m, int i) => EntryBorder(m?.SeriesBorders, i);

        /// <summary>The per-position counterpart — category outlines.</summary>
        public static SeriesBorder CategoryBorderFor(ChartModel m, int i) => EntryBorder(m?.CategoryBorders, i);

        /// <summary>
        /// The outline a legend marker carries for entry i: category outlines for circular
        /// charts, series outlines otherwise.
        /// </summary>
        public static SeriesBorder LegendEntryBorder(ChartModel m, int i)
            => m == null || !ChartFeatureRules.IsCircular(m.Type)
                ? SeriesBorderFor(m, i)
                : CategoryBorderFor(m, i);

        /// <summary>
        /// Null comes back for a null list, an index out of range, a null entry (the type pattern
        /// fails on null) or a border whose IsSet is false.
        /// </summary>
        private static SeriesBorder EntryBorder(List<SeriesBorder> list, int i)
            => list != null && i >= 0 && i < list.Count && list[i] is SeriesBorder b && b.IsSet ? b : null;

        /// <summary>
        /// The effective fill for a data cell: the chart's stored cell override when present,
        /// else the given fallback.
        /// </summary>
        private static string OverrideOr(ChartModel m, int cat, int series, string fallback)
            => ChartColorOverride.Resolve(m, cat, series, fallback);

        /// <summary>
        /// A cell's fill resolves in order: cell override, then explicit series colour, then theme
        /// colour.
        /// </summary>
        private static string CellColorFor(ChartModel m, int cat, int series)
            => OverrideOr(m, cat, series, SColor(m, series));

        /// <summary>
        /// Widths above 0.05 are used as given but capped at 0.98, so 1.2 becomes 0.98; a width of
        /// 0.05 or below, including unset zero, takes the caller's default.
        /// </summary>
        private static float WidthPct(ChartModel m, float def)
            => m.BarWidthPct > 0.05 ? (float)Math.Min(m.BarWidthPct, 0.98) : def;

        private static string FmtStackValue(Styles styles, double value, bool percent)
        {
            if (!percent) return styles.FmtV(value);
            // The "N" format uses the current culture's group and decimal marks; with VDec 1,
            // 42.345 becomes "42.3%".
            return value.ToString("N" + styles.VDec) + "%";
        }

        private static string FmtStackLabel(ChartModel model, Styles styles,
            double percentValue, double? rawValue, bool percent)
        {
            // Outside percent mode the first argument is the plain value and is formatted like any
            // value label.
            if (!percent) return styles.FmtV(percentValue);
            // The percent text and the raw value text are combined by the model's percent label
            // mode; a missing raw value falls back to the percentage itself.
            return PercentLabelModes.Format(
                model.PercentLabelMode,
                percentValue.ToString("N" + styles.VDec),
                styles.FmtV(rawValue ?? percentValue));
        }

        /// <summary>
        /// Inside-label colour cascade: cell override, then the series rule, then a custom
        /// chart-wide value colour, then contrast against the fill, giving white on a dark fill and
        /// dark grey otherwise.
        /// </summary>
        private static string SegmentLabelInk(ChartModel m, Styles st, int cat, int series, string fill)
        {
            string own = SegOwnColor(m, cat, series);
            if (own != null) return own;
            string ownSeries = SegmentLabelColorRules.Get(m, series);
            if (ownSeries != null) return ownSeries;
            if (st.VColorCustom) return st.VColor;
            return Palette.IsDark(fill) ? "#FFFFFF" : "#404040";
        }

        /// <summary>
        /// Outside labels do not sit on the fill, so the contrast step is dropped and the chart's
        /// value colour is the last fallback.
        /// </summary>
        private static string SegmentLabelOutsideInk(ChartModel m, Styles st, int cat, int series)
            => SegOwnColor(m, cat, series) ?? SegmentLabelColorRules.Get(m, series) ?? st.VColor;

        /// <summary>
        /// The automatically resolved inside segment-label colour for a raw series.
        /// </summary>
        public static string EffectiveSegmentLabelColor(ChartModel model, int series)
        {
            // A null model, missing series list or out-of-range index all yield the default dark
            // grey.
            if (model == null || model.Series == null || series < 0 || series >= model.Series.Count)
                return "#404040";
            // Category -1 is passed, and the series's base colour stands in as the fill for the
            // contrast decision.
            return SegmentLabelInk(model, new Styles(model), -1, series, SColor(model, series));
        }

        /// <summary>The label for one value-threshold line.</summary>
        private static string ValueLineText(ChartModel m, ValueLineAnnotation valueLine)
            => ValueLineLabel.Text(m, valueLine);

        /// <summary>The formatted number a value line's text uses as its basis.</summary>
        private static string ValueLineNumber(ChartModel m, ValueLineAnnotation valueLine)
            => ValueLineLabel.Number(m, valueLine, valueLine.Value);

        private static void ValueLineLabelWidths(
            ChartModel m,
            ValueLineAnnotation valueLine,
            out float numberWidth,
            out float textWidth)
        {
            float labelSize = ValueLineLabelSize(m, valueLine);
            string number = ValueLineNumber(m, valueLine);
            string text = ValueLineText(m, valueLine);
            numberWidth = TextW(number, labelSize);
            // When the text has the same length as the number it is treated as the number and
            // reuses its width; otherwise the full text is measured and the slack added. For
            // example, number "12.5" with text "Target 12.5" is measured in full, plus 2.
            textWidth = text.Length == number.Length
                ? numberWidth
                : TextW(text, labelSize) + ValueLineLabelSlack;
        }

        private static LabelSpan ValueLineLabelSpanAtPlotEdge(
            ChartModel m,
            ValueLineAnnotation valueLine,
            float plotL,
            float plotW)
        {
            ValueLineLabelWidths(m, valueLine, out float numberWidth, out float textWidth);
            // The label span is anchored 2 points inside the plot's right edge (plotL + plotW -
            // inset).
            return ClusteredColumnLayout.ValueLineLabelSpan(
                plotL + plotW - ValueLineLabelInset, numberWidth, textWidth);
        }

        private static float ValueLineSuffixPad(
            ChartModel m,
            IReadOnlyList<ValueLineAnnotation> valueLines,
            float chartWidth)
        {
            // The pad is the largest suffix room needed by any value line without an arrowhead,
            // capped at a quarter of the chart width, so a 400-point chart reserves at most 100.
            float pad = 0f;
            foreach (ValueLineAnnotation valueLine in valueLines)
            {
                if (valueLine.Arrowhead) continue;
                ValueLineLabelWidths(m, valueLine, out float numberWidth, out float textWidth);
                pad = Math.Max(
                    pad,
                    (float)ClusteredColumnLayout.ValueLineSuffixRoom(numberWidth, textWidth));
            }
            return Math.Min(pad, chartWidth * 0.25f);
        }

        /// <summary>
        /// The automatic baseline of a growth line in the given lane, kept clear of both anchors
        /// and bounded by the lane limit.
        /// </summary>
        private static float GrowthLineAutoY(float fromAnchor, float toAnchor,
                                             float laneLimit, int lane, bool reversed,
                                             float pitch = GrowthLanePitch)
        {
            // Not reversed, the baseline sits GrowthRoom beyond the smaller anchor but no further
            // than laneLimit. With anchors 120 and 80, lane 1 and limit 60: 80 - 26 = 54, raised
            // to 60. Reversed mirrors this from the larger anchor, with the limit as a ceiling.
            float GrowthRoom = GrowthLineClearance + lane * pitch;
            return reversed
                ? Math.Min(laneLimit, Math.Max(fromAnchor, toAnchor) + GrowthRoom)
                : Math.Max(laneLimit, Math.Min(fromAnchor, toAnchor) - GrowthRoom);
        }

        /// <summary>
        /// The room reserved for a level difference's caption, sized from the worst-case text.
        /// </summary>
        private static float LevelDifferenceCaptionRoom(Ctx c)
        {
            // Sizing from the fixed reference caption, at a requested caption size of 0, keeps the
            // reserve the same whatever the actual difference values are.
            double captionWidth = GrowthEllipseWidth(
                c, LevelDifferenceCaptionReference, GrowthCaptionSize(c, 0f));
            return (float)LevelDifferenceLayout.CaptionReserve(captionWidth);
        }

        /// <summary>
        /// Draws one anchor marker for every drawn bar end.
        /// </summary>
        private static void DrawAnnotationAnchorMarkers(
            Ctx c, LevelDifferencePlotGeometry geometry)
        {
            // Every category and row pair is visited, and only bars the geometry reports as drawn
            // get a marker.
            int categoryCount = geometry.CategoryCount;
            for (int category = 0; category < categoryCount; category++)
            {
                int rowCount = geometry.RowCount;
                for (int row = 0; row < rowCount; row++)
                {
                    if (!geometry.BarDrawn(category, row)) continue;
                    AnchorMarkerOn(c, geometry, category, row);
                }
            }
        }
        private static void AnchorMarkerOn(
            Ctx c, LevelDifferencePlotGeometry geometry, int category, int row)
        {
            // The marker sits at the bar's anchor track and end level, converted to screen
            // coordinates by the geometry.
            geometry.ToScreen(geometry.AnchorTrack(category, row),
                              geometry.EndLevel(category, row), out double x, out double y);
            GrowthAnchorMarker(c, (float)x, (float)y, category, row);
        }

        /// <summary>
        /// Draws saved level differences.
        /// </summary>
        private static void DrawLevelDifferences(
            Ctx c, ChartModel m,
            IReadOnlyList<LevelDifferenceArrow> levelDiffs,
            LevelDifferencePlotGeometry geometry, bool stacked,
            float plotStart, float plotExtent,
            float chartLeft, float chartTop, float chartWidth, float chartHeight)
        {
            // With no saved differences, nothing is drawn, including the shared slot markers
            // below.
            if (levelDiffs == null || levelDiffs.Count == 0) return;
            int categories = geometry.RowCount;
            // Geometry owns the slots that follow its orientation.
            IReadOnlyList<double> tracks = geometry.SlotPositions();
            bool slotMarkersDrawn = false;
            for (int index = 0; index < levelDiffs.Count; index++)
            {
                LevelDifferenceArrow difference = levelDiffs[index];
                // Invalid entries are skipped but still use up their index, so feature and
                // drag-role names stay tied to the entry's position in the saved list.
                if (!ChartFeatureRules.Valid(difference, m)) continue;
                int fromCat = difference.FromCat;
                int toCat = difference.ToCat;
                // Each end's anchor series is resolved from its own series, the difference's
                // SeriesIndex, the row count and the stacked flag; the level and track below are
                // then read at that category and series.
                int fromSeries = GrowthEndpoints.AnchorSeries(
                    difference.FromSeries, difference.SeriesIndex, categories, stacked);
                int toSeries = GrowthEndpoints.AnchorSeries(
                    difference.ToSeries, difference.SeriesIndex, categories, stacked);
                double fromLevel = geometry.EndLevel(fromCat, fromSeries);
                double toLevel = geometry.EndLevel(toCat, toSeries);
                double fromTrack = geometry.EndTrack(fromCat, fromSeries);
                double toTrack = geometry.EndTrack(toCat, toSeries);
                float ellipseTextSize = GrowthCaptionSize(c, difference.TextSize);
                // The text is null when the label is hidden or no caption number can be produced;
                // otherwise prefix and suffix are trimmed, with null read as empty, so " +", "12"
                // and "% " give "+12%".
                string text = difference.HideLabel ? null :
                    GrowthMath.TryCaptionNumber(m, difference,
                        difference.ValueMode, difference.Decimals, out string number)
                        ? (difference.Prefix ?? string.Empty).Trim() + number + (difference.Suffix ?? string.Empty).Trim() : null;
                // Without text the label has zero width and height.
                float labelWidth = text != null
                    ? GrowthEllipseWidth(   c, text, ellipseTextSize)
                    : 0f;
                float labelHeight = text != null ? GrowthEllipseHeight(c, ellipseTextSize) : 0f;
                // The saved slot is resolved against the number of available tracks; with no
                // tracks at all, the arrow falls back to the far end of the plot extent.
                int differenceSlot = LevelDifferenceLayout.ResolveSlot(
                    difference.ArrowSlot, tracks.Count);
                float defaultArrowTrack = tracks.Count > 0
                    ? (float)tracks[differenceSlot]
                    : plotStart + plotExtent;
                // A negative ArrowSlot means a free position, placed from LinePositionPct within
                // the plot extent (35.0 is passed through); any other value pins the arrow to the
                // slot's track.
                float arrowTrack = difference.ArrowSlot >= 0
                    ? defaultArrowTrack
                    : (float)ClusteredColumnLayout.DifferenceLineX(
                        plotStart, plotExtent, defaultArrowTrack,
                        difference.LinePositionPct, 35.0);
                // A leader whose bar end sits on the arrow track gets a half-point offset.
                double LeaderStart(double barMid) =>
                    Math.Abs(arrowTrack - barMid) < 0.5 ?
                    barMid + (arrowTrack >= barMid ? -0.5 : 0.5) : barMid;
                string lineFeature =
                    ChartInteractionPolicy.LevelDifferenceLinesFeatureFor(index);
                string arrowFeature =
                    ChartInteractionPolicy.LevelDifferenceFeatureFor(index);
                string ellipseFeature =
                    ChartInteractionPolicy.LevelDifferenceLabelFeatureFor(index);
                // Line colour defaults to black, and the arrow inherits the line colour when it
                // has none of its own.
                string lineColor = string.IsNullOrEmpty(difference.LineColor)
                    ? "#000000" : difference.LineColor;
                string arrowColor = string.IsNullOrEmpty(difference.ArrowColor)
                    ? lineColor : difference.ArrowColor;
                // Positive weights are clamped to 0.25 to 4, so 6 becomes 4 and 0.1 becomes 0.25;
                // zero or negative picks the defaults of 0.75 for leaders and 1 for the arrow.
                float lineWeight = difference.LineWeight > 0
                    ? Math.Min(Math.Max(difference.LineWeight, 0.25f), 4f)
                    : GrowthLeaderWeight;
                float arrowWeight = difference.ArrowWeight > 0
                    ? Math.Min(Math.Max(difference.ArrowWeight, 0.25f), 4f) : 1f;
                // Both leaders run at their bar end's level from the bar end to the arrow track
                // and share one feature name, so they act as a single part.
                DrawDifferenceLeader(c, geometry, difference,
                    LeaderStart(fromTrack), fromLevel, arrowTrack, lineColor, lineWeight, lineFeature,
                    plotStart, plotExtent);
                DrawDifferenceLeader(c, geometry, difference,
                    LeaderStart(toTrack), toLevel, arrowTrack, lineColor, lineWeight, lineFeature,
                    plotStart, plotExtent);
                // The arrow is drawn only when the two levels differ by more than 1 geometry unit;
                // level ends still get their leaders, handles and label.
                if (Math.Abs(fromLevel - toLevel) > 1.0)
                {
                    geometry.ToScreen(arrowTrack, fromLevel, out double x1, out double y1);
                    geometry.ToScreen(arrowTrack, toLevel, out double x2, out double y2);
                    // A null dash style means solid; the tag records the part's role with the plot
                    // extent, arrow track and orientation.
                    TagDifferencePart(ApplyDashStyle(
                            Arrow(c, (float)x1, (float)y1, (float)x2, (float)y2, arrowColor, arrowWeight, arrowFeature),
                            difference.ArrowDashStyle ?? "Solid"),
                        DifferenceArrowRole, plotStart, plotExtent, arrowTrack, geometry.Orientation);
                }
                // Handles sit exactly on the bar ends (not on the offset leader starts) and share
                // the line feature, told apart by Start and End.
                geometry.ToScreen(fromTrack, fromLevel, out double elbowX1, out double elbowY1);
                geometry.ToScreen(toTrack, toLevel, out double elbowX2, out double elbowY2);
                GrowthEndHandle(
                    c,
                    (float)elbowX1, (float)elbowY1, lineFeature,
                    Bririto.Addin.Model.GrowthArrowEnd.Start);
                GrowthEndHandle(
                    c,
                    (float)elbowX2, (float)elbowY2, lineFeature,
                    Bririto.Addin.Model.GrowthArrowEnd.End);
                // One invisible marker per slot, drawn once for the whole set.
                if (!slotMarkersDrawn)
                {
                    // Slot markers are placed once per call, at the mid level of the first valid
                    // difference, one for each track.
                    slotMarkersDrawn = true;
                    double slotLevel = (fromLevel + toLevel) / 2.0;
                    for (int slot = 0; slot < tracks.Count; slot++)
                    {
                        geometry.ToScreen(tracks[slot], slotLevel, out double x, out double y);
                        InvisibleGrowthMarker(
                            c, (float)x, (float)y, null,
                            LevelDifferenceDrag.SlotRole(slot));
                    }
                }
                // Label text defaults to black, and the ellipse border defaults to the line
                // colour.
                string textColor = string.IsNullOrEmpty(difference.TextColor)
                    ? "#000000" : difference.TextColor;
                if (text != null)
                {
                    // The label is drawn on its recorded side; every side gets an invisible marker.
                    var previousSide = Enumerable.Contains(
                        LevelDifferenceLayout.Sides, difference.LabelSide)
                            ? difference.LabelSide
                            : default(LevelDifferenceLabelSide);
                    // Each side's candidate centre is clamped into the chart rectangle using the
                    // label size; only the recorded side draws the visible ellipse, while every
                    // side gets an invisible marker whose role encodes the difference index and
                    // side.
                    foreach (LevelDifferenceLabelSide side in LevelDifferenceLayout.Sides)
                    {
                        LevelDifferenceLayout.LabelCentre(
                            side, geometry.Orientation,
                            arrowTrack, fromLevel, toLevel, labelWidth, labelHeight,
                            LevelDifferenceLayout.LabelGap,
                            out double candidateX, out double candidateY);
                        candidateX = ClampCentre(candidateX, labelWidth, chartLeft, chartWidth);
                        candidateY = ClampCentre(candidateY, labelHeight, chartTop, chartHeight);
                        if (side == previousSide)
                        {
                            TagDifferencePart(
                                GrowthEllipse(c, (float)candidateX, (float)candidateY,
                                    text, ellipseTextSize, textColor, difference.TextBold,
                                    string.IsNullOrEmpty(difference.LabelBorderColor)
                                        ? lineColor : difference.LabelBorderColor,
                                    ellipseFeature,
                                    difference.LabelFill, difference.LabelBorderWeight),
                                DifferenceLabelRole, plotStart, plotExtent, arrowTrack,
                                geometry.Orientation);
                        }
                        InvisibleGrowthMarker(
                            c, (float)candidateX, (float)candidateY, null,
                            LevelDifferenceDrag.LabelSideRole(index, side));
                    }
                }
            }
        }
        /// <summary>
        /// Draws one leader at a constant level, from a bar-end track to the arrow track, with the
        /// difference's dash style, defaulting to solid, and tagged as a leader part.
        /// </summary>
        private static void DrawDifferenceLeader(
            Ctx c, LevelDifferencePlotGeometry geometry, LevelDifferenceArrow difference, double fromTrack,
            double level, float arrowTrack, string color, float weight,
            string feature, float plotStart, float plotExtent)
        {
            geometry.ToScreen(fromTrack, level, out double x1, out double y1);
            geometry.ToScreen(arrowTrack, level, out double x2, out double y2);
            TagDifferencePart(ApplyDashStyle(
                    Line(c, (float)x1, (float)y1, (float)x2, (float)y2, color, weight, feature),
                    difference.LineDashStyle ?? "Solid"),
                DifferenceLeaderRole, plotStart, plotExtent, arrowTrack, geometry.Orientation);
        }
    }
}
