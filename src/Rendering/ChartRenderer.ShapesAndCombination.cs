/*
 * Draws chart building blocks on a PowerPoint slide: transparent click bands, fixed-geometry text
 * boxes, plain, dashed and arrowed lines, growth caption ellipses and invisible drag markers. It
 * also writes the Tags that the edit and interaction code reads back, and the helpers that add
 * shapes pass each one to c.Track with its feature string. The rest lays out and draws a
 * column-plus-line combination chart. DrawCombination validates the model and picks an
 * orientation. The vertical path measures bands and gutters, derives one track from
 * CombinationTrackLayout, then draws gridlines, columns, lines and dots, level differences, value
 * lines, collected smart labels, category labels, the zero baseline and the axes, in that order.
 * ComboPlot holds the ranges and vertical extent both axes map onto.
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
    /// <summary>
    /// Renders BririTo JSON chart models onto PowerPoint slides using
    /// freeform geometry and text boxes.
    /// </summary>
    public static partial class ChartRenderer
    {
        /// <summary>
        /// Adds a borderless, invisible rectangle used only for input; width and height are floored
        /// at 0.5, so a zero or negative extent still yields a shape (width 0 or -3 both become
        /// 0.5).
        /// </summary>
        private static Shape HitBand(Ctx c, float left, float top, float width,
            float height, string feat)
        {
            Shape hitBand = c.Slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle,
                left, top, Math.Max(width, 0.5f), Math.Max(height, 0.5f));
            hitBand.Fill.Solid();
            hitBand.Fill.ForeColor.RGB = Palette.ToOle("#FFFFFF");
            // Solid white at transparency 1 keeps a fill on the band while leaving it invisible,
            // instead of switching the fill off.
            hitBand.Fill.Transparency = 1f;
            hitBand.Line.Visible = MsoTriState.msoFalse;
            hitBand.Shadow.Visible = MsoTriState.msoFalse;
            // Dedicated role lets the click hit-test ignore this input-only
            // rectangle while retaining a meaningful empty-plot-area tag.
            hitBand.Tags.Add(InteractionRoleTagKey, HitBandRole);
            return c.Track(hitBand, feat);
        }
        /// <summary>
        /// Returns null when the feature is hidden, before any shape is added, so callers must
        /// accept null (Editable and MarkLabelValueEditable pass it through). The box never wraps
        /// or auto-sizes and has zero margins, so the given rectangle is the exact text area.
        /// </summary>
        private static Shape Text(Ctx c, string text, float l, float t, float w,
            float h, float size, string hex, bool bold, PpParagraphAlignment align,
            string feat = null)
        {
            if (Model.HiddenLabelRules.IsHidden(c.Hidden, feat)) return null;
            Shape tb = c.Slide.Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, l, t, w, h);
            TextFrame tf = tb.TextFrame;
            tf.WordWrap = MsoTriState.msoFalse;
            tf.AutoSize = PpAutoSize.ppAutoSizeNone;
            tf.MarginLeft = 0; tf.MarginRight = 0; tf.MarginTop = 0;
            tf.MarginBottom = 0;
            tf.VerticalAnchor = MsoVerticalAnchor.msoAnchorMiddle;
            TextRange tr = tf.TextRange;
            tr.Text = text;
            tr.Font.Name = FontName;
            // The roles listed here keep their literal size; every other
            // label box follows GlobalTextSize when it is non-zero.
            bool fixedSize =
                (feat != null && feat.StartsWith("vlabel", StringComparison.Ordinal))
                || (feat != null && feat.StartsWith("totallabel", StringComparison.Ordinal))
                || (feat != null && feat.StartsWith("catlabel", StringComparison.Ordinal))
                || feat == "legend" || feat == "yaxis" || feat == "xaxis"
                || (feat != null && feat.StartsWith("value-line-label:", StringComparison.Ordinal))
                || (feat != null && feat.StartsWith("gantt-", StringComparison.Ordinal));
            // Example: with size 8 and GlobalTextSize 11, feature "vlabel:3" gets 8, "title" gets
            // 11; with GlobalTextSize 0 both get 8; a null feature is never fixed and follows the
            // global size.
            tr.Font.Size = fixedSize ? size
                : c.GlobalTextSize > 0 ? c.GlobalTextSize : size;
            tr.Font.Bold = bold ? MsoTriState.msoTrue : MsoTriState.msoFalse;
            tr.Font.Color.RGB = Palette.ToOle(hex);
            tr.ParagraphFormat.Alignment = align;
            // Explicitly set position and size AFTER text assignment so
            // PowerPoint does not auto-expand the box width.
            tb.Left = l; tb.Top = t; tb.Width = w; tb.Height = h;
            return c.Track(tb, feat);
        }
        /// <summary>
        /// Straight connector from (x1,y1) to (x2,y2) with a 1pt default weight and no shadow;
        /// DashLine, Arrow and the axis baseline all build on it.
        /// </summary>
        private static Shape Line(Ctx c, float x1, float y1, float x2, float y2,
            string hex, float weight = 1f, string feat = null)
        {
            Shape l = c.Slide.Shapes.AddLine(x1, y1, x2, y2);
            l.Line.ForeColor.RGB = Palette.ToOle(hex);
            l.Line.Weight = weight;
            l.Shadow.Visible = MsoTriState.msoFalse;
            return c.Track(l, feat);
        }
        /// <summary>
        /// Mark a chart label as editable, with the short string the slide editor writes back (this is deliberately NOT an accessibility sentence).
        /// </summary>
        private static Shape Editable(Shape shape, ChartTextTarget target, int index,
            string rendered, string computedTail = null)
        {
            // A null shape (such as a hidden Text result) or a negative index is returned
            // untouched, so Editable(Text(...)) can be chained without checks; an AnnotationIndex
            // of -1 likewise skips tagging.
            if (shape == null || index < 0) return shape;
            try
            {
                shape.Tags.Add(EditTagKey, ChartTextEdit.Tag(target, index));
                // The computed tail is written only when non-empty, while the rendered text is
                // always written, with null stored as an empty string.
                if (!string.IsNullOrEmpty(computedTail))
                    shape.Tags.Add(EditComputedTagKey, computedTail);
                shape.Tags.Add(EditRenderedTagKey, rendered ?? string.Empty);
            }
            catch { /* a tag that cannot be written only loses the editable mark */ }
            return shape;
        }

        /// <summary>
        /// Same marking as Editable, but the caller supplies an already built tag string and no
        /// computed tail; a null shape or an empty tag leaves the shape unmarked.
        /// </summary>
        private static Shape EditableLabelValue(Shape shape, string tag, string rendered)
        {
            if (shape == null || string.IsNullOrEmpty(tag)) return shape;
            try
            {
                shape.Tags.Add(EditTagKey, tag);
                shape.Tags.Add(EditRenderedTagKey, rendered ?? string.Empty);
            }
            catch { /* tags only mark editability; geometry never changes */ }
            return shape;
        }

        /// <summary>
        /// Builds the invariant edit tag for a label/value feature on the given
        /// chart type.
        /// </summary>
        public static string LabelValueEditTagForFeature(BriritoChartType type, string feature)
        {
            // Wraps the bare feature in a throwaway SmartLabel so the same LabelValueEditTag logic
            // serves both smart labels and plain features.
            return LabelValueEditTag(type, new SmartLabel { Feature = feature });
        }

        private static Shape MarkLabelValueEditable(Ctx c, Shape shape, string feature,
            string rendered)
        {
            // Builds the tag from the context's chart type, so the same feature yields different
            // tags on different chart types.
            return shape == null ? null : EditableLabelValue(
                shape, LabelValueEditTagForFeature(c.Type, feature), rendered);
        }

        private static int AnnotationIndex<T>(List<T> all, T annotation) where T : class
        {
            // Gives -1 when the list or item is null or the item is absent; callers pass that
            // straight to Editable, which then skips tagging.
            return all == null || annotation == null ? -1 : all.IndexOf(annotation);
        }

        private static string GrowthCaption(string rate, string caption)
        {
            // Example: rate "+12%" with caption "  yearly " gives "+12% yearly"; a blank or
            // whitespace caption gives "+12%" alone.
            return string.IsNullOrWhiteSpace(caption)
                ? rate : rate + " " + caption.Trim();
        }

        private static string GrowthAnnotationText(
            string captionOverride, string number, string storedLabel,
            string automaticCaption)
        {
            // Precedence is a non-blank override (trimmed, used as the whole text), then a
            // non-blank stored label, then the automatic caption; both of the latter follow the
            // number.
            if (!string.IsNullOrWhiteSpace(captionOverride))
                return captionOverride.Trim();
            return GrowthCaption(number, string.IsNullOrWhiteSpace(storedLabel)
                ? automaticCaption : storedLabel.Trim());
        }

        /// <summary>
        /// Picks the growth caption font size: the explicit size, else the
        /// chart-wide size, else 9pt.
        /// </summary>
        public static float GrowthCaptionSize(float chartWideSize, float explicitSize)
        {
            // Example: explicit 0 with chart-wide 12 gives 12; explicit 10 gives 10 whatever the
            // chart-wide size; both 0 or negative give 9.
            return explicitSize > 0 ? explicitSize
                : chartWideSize > 0 ? chartWideSize : 9f;
        }

        private static float GrowthCaptionSize(Ctx c, float explicitSize)
        {
            return GrowthCaptionSize(c.GlobalTextSize, explicitSize);
        }

        private static float GrowthEllipseHeight(Ctx c, float size)
        {
            // Height scales with font size but never drops below 17pt: size 9 gives 18.45, size 8
            // gives 16.4 and so 17.
            return Math.Max(size * 2.05f, 17f);
        }

        private static double ClampCentre(double centre, double size,
            double spanStart, double spanLength)
        {
            // Keeps an item of the given size fully inside the span; if it is larger than the
            // span, it is centred in the span instead.
            double half = Math.Abs(size) / 2d;
            double low = spanStart + half;
            double high = spanStart + spanLength - half;
            // Example: span start 100, length 200, size 40 gives limits 120..280, so centre 90
            // becomes 120; size 300 gives low 250 above high 150, so the result is 200.
            return low > high ? spanStart + spanLength / 2d
                : Math.Max(low, Math.Min(high, centre));
        }

        private static float GrowthEllipseWidth(Ctx c, string text, float size)
        {
            // Estimated text width times 1.3 plus 6pt of padding, clamped to 44..240pt; an
            // estimate of 20 gives 32, which is raised to 44.
            return Clamp(EstW(text, size) * 1.3f + 6f, 44f, 240f);
        }

        private static Shape GrowthEllipse(Ctx c, float centreX, float centreY,
            string text, float size, string textColor, bool bold,
            string outlineColor, string feat, string fillColor = null,
            float outlineWeight = 0f)
        {
            float fontSize = size;
            float width = GrowthEllipseWidth(c, text, size);
            float height = GrowthEllipseHeight(c, size);
            // The oval is centred on (centreX, centreY), so the same point anchors it whatever
            // text size is used.
            Shape e = c.Slide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval,
                centreX - width / 2f, centreY - height / 2f, width, height);
            e.Fill.Solid();
            e.Fill.ForeColor.RGB = Palette.ToOle(
                string.IsNullOrWhiteSpace(fillColor) ? "#FFFFFF" : fillColor);
            // Keep the ellipse opaque so underlying chart marks do not show
            // through the caption.
            e.Line.Visible = MsoTriState.msoTrue;
            e.Line.ForeColor.RGB = Palette.ToOle(outlineColor);
            // A positive outline weight is clamped to 0.25..4 (10 becomes 4, 0.1 becomes 0.25);
            // zero or negative falls back to GrowthLeaderWeight.
            e.Line.Weight = outlineWeight > 0f
                ? Math.Min(Math.Max(outlineWeight, .25f), 4f)
                : GrowthLeaderWeight;
            e.Shadow.Visible = MsoTriState.msoFalse;
            // Bind the text frame to the rendered ellipse geometry instead of
            // letting it auto-size.
            var tf = e.TextFrame;
            tf.WordWrap = MsoTriState.msoFalse;
            tf.AutoSize = PpAutoSize.ppAutoSizeNone;
            tf.MarginLeft = 0; tf.MarginRight = 0; tf.MarginTop = 0;
            tf.MarginBottom = 0;
            tf.VerticalAnchor = MsoVerticalAnchor.msoAnchorMiddle;
            TextRange tr = tf.TextRange;
            tr.Text = text;
            tr.Font.Name = FontName;
            tr.Font.Size = fontSize;
            tr.Font.Bold = bold ? MsoTriState.msoTrue : MsoTriState.msoFalse;
            tr.Font.Color.RGB = Palette.ToOle(textColor);
            tr.ParagraphFormat.Alignment = PpParagraphAlignment.ppAlignCenter;
            // Position and size are applied again after the text is set, as in Text, so the oval
            // keeps the computed geometry.
            e.Left = centreX - width / 2f; e.Top = centreY - height / 2f;
            e.Width = width; e.Height = height;
            return c.Track(e, feat);
        }

        private static void GrowthEndHandle(Ctx c, float x, float y, string feat,
            GrowthArrowEnd end)
        {
            // End handles carry the feature string and a role naming which arrow end they drag.
            InvisibleGrowthMarker(c, x, y, feat,
                GrowthEndpointDrag.HandleRole(end));
        }

        private static void GrowthAnchorMarker(Ctx c, float x, float y, int category,
            int series)
        {
            // Anchor markers get no feature; their role encodes the category and series the growth
            // arrow can attach to.
            InvisibleGrowthMarker(c, x, y, null,
                GrowthEndpointDrag.AnchorRole(category, series));
        }

        /// <summary>
        /// Places an invisible, input-only growth marker tagged with its
        /// interaction role.
        /// </summary>
        private static void InvisibleGrowthMarker(Ctx c, float x, float y, string feat,
            string role)
        {
            // Square bounding box of side GrowthHandleSize centred on (x, y), filled invisibly
            // like HitBand so it exists only for interaction.
            Shape marker = c.Slide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval,
                x - GrowthHandleSize / 2f, y - GrowthHandleSize / 2f,
                GrowthHandleSize, GrowthHandleSize);
            marker.Fill.Solid();
            marker.Fill.ForeColor.RGB = Palette.ToOle("#FFFFFF");
            marker.Fill.Transparency = 1f;
            marker.Line.Visible = MsoTriState.msoFalse;
            marker.Shadow.Visible = MsoTriState.msoFalse;
            marker.Tags.Add(InteractionRoleTagKey, role);
            // The tracked shape is not returned; markers are found later by their role tag.
            c.Track(marker, feat);
        }

        private static Shape TagGrowthPart(Shape shape, string role)
        {
            // Returns the same shape so tagging can be chained onto a drawing call.
            shape.Tags.Add(InteractionRoleTagKey, role);
            return shape;
        }

        /// <summary>
        /// Persists the overlay line's current affine geometry so the integrated editor can
        /// move either endpoint without reconstructing the chart.
        /// </summary>
        private static Shape TagGrowthLine(Shape shape, float plotTop, float plotHeight,
            float lineY, float slope = 0f)
        {
            // Slope defaults to 0 for a flat line; plot top, plot height and the line's y are
            // stored with the round-trip format so they read back unchanged in any culture.
            TagGrowthPart(shape, GrowthShaftRole);
            shape.Tags.Add(LineSlopeTagKey,
                AnnotationLineOverlayGeometry.SlopeTag(slope));
            shape.Tags.Add(PlotTopTagKey, plotTop.ToString("R",
                System.Globalization.CultureInfo.InvariantCulture));
            shape.Tags.Add(PlotHeightTagKey, plotHeight.ToString("R",
                System.Globalization.CultureInfo.InvariantCulture));
            shape.Tags.Add(AnnotationLineYTagKey, lineY.ToString("R",
                System.Globalization.CultureInfo.InvariantCulture));
            return shape;
        }

        /// <summary>
        /// Persists the endpoint's current track and orthogonal coordinate so the
        /// interaction service can distinguish the mutable terminus from its anchor.
        /// A vertical difference endpoint holds a horizontal coordinate; a horizontal
        /// connector holds a vertical one.
        /// </summary>
        private static Shape TagDifferencePart(Shape shape, string role,
            float trackStart, float trackExtent, float arrowTrack,
            LevelDifferenceOrientation orientation =
                LevelDifferenceOrientation.Vertical)
        {
            // Orientation chooses the tag set: a vertical difference stores left, width and x; a
            // horizontal one stores top, height and y, under the same role.
            bool vertical = orientation == LevelDifferenceOrientation.Vertical;
            shape.Tags.Add(InteractionRoleTagKey, role);
            shape.Tags.Add(vertical ? PlotLeftTagKey : PlotTopTagKey,
                trackStart.ToString("R",
                    System.Globalization.CultureInfo.InvariantCulture));
            shape.Tags.Add(vertical ? PlotWidthTagKey : PlotHeightTagKey,
                trackExtent.ToString("R",
                    System.Globalization.CultureInfo.InvariantCulture));
            shape.Tags.Add(vertical ? AnnotationLineXTagKey : AnnotationLineYTagKey,
                arrowTrack.ToString("R",
                    System.Globalization.CultureInfo.InvariantCulture));
            return shape;
        }

        private static Shape DashArrow(Ctx c, float x1, float y1, float x2, float y2,
            string hex, float weight, string feat = null, string dashStyle = "Dash")
        {
            // The arrowhead goes on the (x2,y2) end; dash style defaults to "Dash" as in DashLine.
            Shape l = DashLine(c, x1, y1, x2, y2, hex, weight, feat, dashStyle);
            l.Line.EndArrowheadStyle = MsoArrowheadStyle.msoArrowheadTriangle;
            return l;
        }

        private static Shape DashLine(Ctx c, float x1, float y1, float x2, float y2,
            string hex, float weight, string feat = null, string dashStyle = "Dash")
        {
            // Any unrecognised or null style name falls through ApplyDashStyle to a plain dash.
            Shape l = Line(c, x1, y1, x2, y2, hex, weight, feat);
            ApplyDashStyle(l, dashStyle);
            return l;
        }
        private static void ConnectorLine(Ctx c, float x1, float y1, float x2, float y2,
            ChartModel m, int seriesIndex)
        {
            // A missing style or blank field falls back per field: default colour, default weight
            // when LineWeight is not positive, and Solid rather than Dash for the pattern.
            var style = m.SeriesConnectorStyle;
            DashLine(c, x1, y1, x2, y2,
                string.IsNullOrWhiteSpace(style?.Color)
                    ? ChartModel.ConnectorDefaultColor : style.Color,
                style != null && style.LineWeight > 0 ? style.LineWeight
                    : ChartModel.ConnectorDefaultWeight,
                "connector:" + seriesIndex,
                string.IsNullOrWhiteSpace(style?.DashStyle)
                    ? "Solid" : style.DashStyle);
        }

        private static Shape ApplyDashStyle(Shape s, string dashStyle)
        {
            // Names are trimmed and lower-cased, so "  Round Dot " matches round dot; null and
            // unknown names both end as a dash, and "dotted" maps to square dot.
            switch ((dashStyle ?? "Dash")
                .Trim().ToLowerInvariant())
            {
                case "solid": s.Line.DashStyle = MsoLineDashStyle.msoLineSolid; break;
                case "round dot": case "rounddot":
                    s.Line.DashStyle = MsoLineDashStyle.msoLineRoundDot; break;
                case "squaredot": case "square dot": case "dotted":
                    s.Line.DashStyle = MsoLineDashStyle.msoLineSquareDot; break;
                case "dash dot": case "dashdot":
                    s.Line.DashStyle = MsoLineDashStyle.msoLineDashDot; break;
                case "long dash": case "longdash":
                    s.Line.DashStyle = MsoLineDashStyle.msoLineLongDash; break;
                case "long dash dot": case "longdashdot":
                    s.Line.DashStyle = MsoLineDashStyle.msoLineLongDashDot; break;
                default: s.Line.DashStyle = MsoLineDashStyle.msoLineDash; break;
            }
            return s;
        }

        private static Shape Arrow(Ctx c, float x1, float y1, float x2, float y2,
            string hex, float weight, string feat = null)
        {
            // Solid line with a triangle at the (x2,y2) end only.
            Shape l = Line(c, x1, y1, x2, y2, hex, weight, feat);
            l.Line.EndArrowheadStyle = MsoArrowheadStyle.msoArrowheadTriangle;
            return l;
        }

        private static Shape DoubleArrow(Ctx c, float x1, float y1, float x2, float y2,
            string hex, float weight, string feat = null)
        {
            // Adds a begin arrowhead on top of Arrow, giving triangles at both ends.
            Shape l = Arrow(c, x1, y1, x2, y2, hex, weight, feat);
            l.Line.BeginArrowheadStyle = MsoArrowheadStyle.msoArrowheadTriangle;
            return l;
        }

        // ---- COMBINATION: clustered columns + lines, two axes -----

        /// <summary>
        /// Draws a clustered-column + line combination chart.
        /// </summary>
        private static void DrawCombination(Ctx c, ChartModel m,
            float left, float top, float w, float h)
        {
            // Validation runs before the orientation choice, so both drawing paths work from a
            // model that passed it.
            CombinationChartRules.Validate(m);
            if (CombinationChartRules.IsHorizontal(m))
            {
                DrawHorizontalCombination(c, m, left, top, w, h);
                return;
            }
            DrawVerticalCombination(c, m, left, top, w, h);
        }

        private static void DrawVerticalCombination(Ctx c, ChartModel m,
            float left, float top, float w, float h)
        {
            // Vertical layout: every band and gutter is measured first, the plot and track are
            // derived from them, and only then are shapes drawn.
            var plot = new ComboPlot();
            int n = m.Categories.Count;
            var st = new Styles(m);
            plot.primary = m.YAxis ?? new AxisStyle();
            plot.secondary = m.SecondaryAxis ?? new AxisStyle();
            // Secondary ticks, gutter and right axis exist only when at least one series asks for
            // the secondary axis.
            bool hasSecAxis = m.Series.Any(s =>
                s.ValueAxis == SeriesValueAxis.Secondary);
            // Each axis gets its own range from the series assigned to it, so the two scales are
            // independent.
            CombinationRange(m, SeriesValueAxis.Primary, out plot.pMin, out plot.pMax);
            CombinationRange(m, SeriesValueAxis.Secondary, out plot.sMin, out plot.sMax);
            // Primary ticks serve both the axis labels and the gridlines, so they are computed
            // when either is shown; secondary ticks only when its axis is drawn.
            var pTicks = m.ShowYAxis || m.ShowGridlines
                ? AxisTicks(plot.primary, plot.pMin, plot.pMax, v => v) : null;
            var sTicks = m.ShowYAxis && hasSecAxis
                ? AxisTicks(plot.secondary, plot.sMin, plot.sMax, v => v) : null;
            string pSuffix = Styles.Suffix(plot.primary.Suffix, m.NumberFormat);
            string sSuffix = Styles.Suffix(plot.secondary.Suffix, m.NumberFormat);

            // A legend appears only with more than one series, plus 2pt of spacing.
            float legendH = m.ShowLegend && m.Series.Count > 1
                ? SeriesLegendHeight(m, w) + 2 : 0;
            // Category and value bands shrink to 4pt when their labels are off, so the plot still
            // keeps a small margin.
            float catBand = m.ShowCategoryLabels ? st.CatH + 3 : 4;
            float priGutter = m.ShowYAxis
                ? CombinationAxisGutter(pTicks, plot.primary, pSuffix) : 0;
            float secGutter = m.ShowYAxis && hasSecAxis
                ? CombinationAxisGutter(sTicks, plot.secondary, sSuffix) : 0;
            float valueBand = m.ShowValueLabels ? st.LabH + 3 : 4;

            // The right-hand gutter shares one measured room between the
            // secondary axis, level-difference captions and value-line suffixes.
            var upperLines = ValueLineItems(m);
            var differences = CombinationChartRules.DrawableLevelDifferences(m);
            bool hasClusteredUp = false;
            // Stops at the first difference that passes validation; one is enough to reserve
            // caption room and draw differences later.
            for (int i = 0; i < differences.Count && !hasClusteredUp; i++)
                hasClusteredUp = ChartFeatureRules.Valid(differences[i], m);
            float differenceCaptionRoom = hasClusteredUp
                ? LevelDifferenceCaptionRoom(c) : 0f;
            float suffixPad = ValueLineSuffixPad(m, upperLines, w);

            // Right gutter = secondary axis + difference captions + value-line suffixes, all
            // carved from the same width.
            float rightGutter = secGutter + differenceCaptionRoom + suffixPad;
            float valuePad, suffixRoom;
            // Outer pads are measured against the width left after both gutters, then trimmed from
            // the plot on the left and right.
            ValueLineOuterPads(m, upperLines, w, w - priGutter - rightGutter,
                out valuePad, out suffixRoom);

            float plotLeft = left + priGutter + valuePad;
            // Example: w 600, priGutter 40, rightGutter 50, valuePad 0, suffixRoom 10 leaves plotW
            // 500.
            float plotW = w - priGutter - rightGutter - valuePad - suffixRoom;
            int clusteredUp = CombinationChartRules.ClusteredSeriesCount(m);
            float stopFraction = WidthPct(m, 0.72f);
            // The outer reserve applies only when column series exist and either a valid
            // difference or a value line needs room beyond the last column; it is trimmed from
            // both sides of the track.
            float outerReserve = clusteredUp > 0 && (hasClusteredUp
                || ValueLinesWantOuterClearance(upperLines))
                    ? (float)LevelDifferenceLayout.OuterStopReserve(
                        plotW, n, clusteredUp, stopFraction)
                    : 0f;
            float trackLeft = plotLeft + outerReserve;
            float trackWidth = plotW - 2 * outerReserve;
            plot.plotT = top + legendH + valueBand;
            plot.plotB = top + h - catBand;
            plot.plotH = plot.plotB - plot.plotT;
            // Below 10pt of plot height or track width nothing is drawn and the call throws.
            if (plot.plotH < 10f || trackWidth < 10f)
                throw new InvalidOperationException("Chart area too small");

            // Each series maps through the axis it names, so columns and lines on different axes
            // share one plot.
            Func<SeriesModel, double, float> yOf = plot.SeriesY;
            var labels = new List<SmartLabel>();

            // Gridlines under everything.
            if (m.ShowGridlines)
                DrawHorizontalGridlines(c, m, pTicks, trackLeft,
                    trackLeft + trackWidth, plot.plotT, plot.plotB,
                    v => plot.PrimaryY(v));

            // ---- Clustered columns (role = Column) ----
            // One measured layout owns both track width and slot geometry.
            var cLayout = new CombinationTrackLayout(
                trackLeft, trackWidth, n, clusteredUp, stopFraction);
            // Slot extent is the full category width, used below for category label boxes;
            // BarExtent is one bar's width, used for label anchors.
            float barW = (float)cLayout.SlotExtent;
            var clustered = m.Series.Select((s, index) => new { series = s, index })
                .Where(item => item.series.ChartRole == SeriesChartRole.Column)
                .ToList();
            float barW2 = (float)cLayout.BarExtent;

            // Columns are drawn category by category in series order; a missing value is skipped,
            // leaving an empty slot rather than a zero bar.
            for (int cat = 0; cat < n; cat++)
            {
                for (int pos = 0; pos < clustered.Count; pos++)
                {
                    int seriesIndex = clustered[pos].index;
                    SeriesModel series = clustered[pos].series;
                    double? rawNullable = RawVal(series, cat);
                    if (!rawNullable.HasValue) continue;
                    float baseY = yOf(series, 0);
                    float valY = yOf(series, rawNullable.Value);
                    float bx = (float)cLayout.BarStart(cat, pos);
                    // The top edge is the smaller of baseline and value y, so negative values hang
                    // below zero; height is floored at 0.75pt so a zero value still shows a
                    // sliver.
                    Rect(c, bx, Math.Min(baseY, valY),
                        (float)cLayout.DrawnBarExtent,
                        Math.Max(Math.Abs(baseY - valY), 0.75f),
                        CellColorFor(m, cat, seriesIndex), false,
                        "cell:" + cat + ":" + seriesIndex, SeriesBorderFor(m, seriesIndex));
                    if (m.ShowValueLabels)
                    {
                        // Labels sit just above positive bars and just below negative ones.
                        float labelY = rawNullable.Value >= 0 ? valY - st.LabH - 1 : valY + 1;
                        // The desired label box is 36pt wider than the bar and stays centred on
                        // it; the last category gets priority 1 so it wins placement conflicts.
                        labels.Add(new SmartLabel
                        {
                            Id = "combo-column:" + seriesIndex + ":" + cat,
                            Text = CombinationValue(m, series, rawNullable.Value),
                            AnchorX = bx + barW2 / 2f,
                            AnchorY = valY,
                            DesiredX = bx - 18,
                            DesiredY = labelY,
                            Width = barW2 + 36,
                            Height = st.LabH,
                            Size = st.VSize,
                            Color = st.VColor,
                            Priority = cat == n - 1 ? 1 : 0
                        });
                    }
                }
            }

            // ---- Lines (role = Line) ----
            var lineSeries = m.Series.Select((s, index) => new { series = s, index })
                .Where(item => item.series.ChartRole == SeriesChartRole.Line).ToList();
            foreach (var item in lineSeries)
            {
                SeriesModel series = item.series;
                // A line needs at least two points, so with one category only the dot below is
                // drawn.
                if (n >= 2)
                {
                    FreeformBuilder fb = c.Slide.Shapes.BuildFreeform(
                        MsoEditingType.msoEditingAuto, (float)cLayout.SlotCentre(0),
                        yOf(series, Val(series, 0)));
                    for (int cat = 1; cat < n; cat++)
                        fb.AddNodes(MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingAuto, (float)cLayout.SlotCentre(cat), yOf(series, Val(series, cat)), 0, 0, 0, 0);
                    Shape lineShape = fb.ConvertToShape();
                    lineShape.Fill.Visible = MsoTriState.msoFalse;
                    lineShape.Line.ForeColor.RGB = Palette.ToOle(SColor(m, item.index));
                    lineShape.Line.Weight = 2.25f;
                    lineShape.Shadow.Visible = MsoTriState.msoFalse;
                    // The line path is tracked under the series' legend swatch feature rather than
                    // a cell feature.
                    c.Track(lineShape, "legendswatch:" + item.index);
                }
                // Dots and labels skip missing values, but the path above is built at every
                // category.
                for (int cat = 0; cat < n; cat++)
                {
                    double? rawNullable = RawVal(series, cat);
                    if (!rawNullable.HasValue) continue;
                    float barX = (float)cLayout.SlotCentre(cat);
                    float valY = yOf(series, rawNullable.Value);
                    // Draw the dot with correct coordinates immediately.
                    CombinationDot(c, barX, valY, SColor(m, item.index),
                        "cell:" + cat + ":" + item.index);
                    // Line labels on the last category get priority 2, above the column labels' 1.
                    if (m.ShowValueLabels)
                        labels.Add(new SmartLabel
                        {
                            Id = "combo-line:" + item.index + ":" + cat,
                            Text = CombinationValue(m, series, rawNullable.Value),
                            AnchorX = barX, AnchorY = valY,
                            DesiredX = barX - 30, DesiredY = valY - st.LabH - 3,
                            Width = 60, Height = st.LabH, Size = st.VSize, Color = st.VColor,
                            Priority = cat == n - 1 ? 2 : 0
                        });
                }
            }

            if (hasClusteredUp)
            {
                // Level differences are positioned on the primary axis and the shared track
                // layout, after the anchor markers they attach to are placed.
                var geometry = CombinationAnnotationGeometry.Build(
                    m, cLayout, LevelDifferenceOrientation.Vertical, v => plot.PrimaryValueY(v));
                DrawCombinationAnchorMarkers(c, m, geometry);
                DrawLevelDifferences(c, m, differences, geometry, stacked: false,
                    plotStart: trackLeft, plotExtent: trackWidth,
                    chartLeft: left, chartTop: top, chartWidth: w, chartHeight: h);
            }
            // Value lines map through the primary axis only and respect the same outer reserve as
            // the columns.
            ValueLinesAcrossPlot(c, m, upperLines, v => plot.PrimaryY(v),
                ColumnValueLineMap(plot.pMin, plot.pMax - plot.pMin, plot.plotT,
                    plot.plotB, false, m, false),
                trackLeft, trackWidth, plot.plotT, plot.plotB, outerReserve);
            // Their labels are reserved inside the right gutter computed above.
            ValueLineLabelsAcrossPlot(c, m, upperLines, v => plot.PrimaryY(v),
                trackLeft, trackWidth + secGutter, plot.plotT, plot.plotB, outerReserve);
            // Smart labels are placed after every mark is drawn, within the track and between the
            // legend's lower edge and the plot bottom.
            DrawSmartLabels(c, labels, trackLeft, top + legendH,
                trackLeft + trackWidth, plot.plotB);

            // Each category label spans its full slot and is tagged as editable with its index and
            // raw category text.
            if (m.ShowCategoryLabels)
                for (int i = 0; i < n; i++)
                    Editable(Text(c, m.Categories[i], (float)cLayout.SlotStart(i), plot.plotB + 2, barW,
                        st.CatH, CatSize(m, st, i), CatColor(m, st, i),
                        CatBold(m, st, i), PpParagraphAlignment.ppAlignCenter,
                        CategoryLabelFeature(i)), ChartTextTarget.Category, i, m.Categories[i]);

            // The zero baseline is drawn after the columns and lines, so it sits above them.
            Line(c, trackLeft, plot.PrimaryY(0), trackLeft + trackWidth, plot.PrimaryY(0), "#808080", 1);

            // Axes
            if (m.ShowYAxis)
            {
                // The primary axis sits in the left gutter; the secondary one starts at the
                // track's right edge and uses its own mapping.
                DrawYAxisLeft(c, plot.primary, pTicks, pSuffix, left,
                    priGutter, trackLeft, plot.plotT, plot.plotB, v => plot.PrimaryY(v));
                if (hasSecAxis)
                    DrawCombinationYAxisRight(c, plot.secondary, sTicks,
                        sSuffix, trackLeft + trackWidth, secGutter,
                        plot.plotT, plot.plotB, v => plot.SecondaryY(v));
            }
        }

        /// <summary>
        /// Per-drawing plot state of DrawVerticalCombination: both value axes, their ranges and
        /// the plot's vertical extent. Each axis maps its own range onto the same extent, and a
        /// series is placed on the axis it names, as in DrawHorizontalCombination.
        /// </summary>
        sealed class ComboPlot
        {
            /// <summary>
            /// Axis styles fall back to fresh defaults when the model has none, so these are never
            /// null after set-up.
            /// </summary>
            public AxisStyle primary;
            public AxisStyle secondary;
            /// <summary>
            /// Primary range; its span pMax - pMin is what PrimaryValueY maps onto the plot height.
            /// </summary>
            public double pMin;
            public double pMax;
            public double sMin;
            public double sMax;
            /// <summary>
            /// Top and bottom y of the plot area, shared by both axes; plotH is their difference
            /// and must be at least 10.
            /// </summary>
            public float plotT;
            public float plotB;
            public float plotH;

            /// <summary>
            /// The unrounded double form feeds annotation geometry; PrimaryY is the same value cast
            /// for drawing.
            /// </summary>
            public double PrimaryValueY(double v)
                => ValueAxisOrientation.ColumnY(v, pMin, pMax - pMin, plotT, plotB, false);

            public float PrimaryY(double v) => (float)PrimaryValueY(v);

            public float SecondaryY(double v)
                => (float)ValueAxisOrientation.ColumnY(v, sMin, sMax - sMin, plotT, plotB, false);

            /// <summary>
            /// Any series not marked Secondary, including an unset axis, maps through the primary
            /// axis.
            /// </summary>
            public float SeriesY(SeriesModel s, double v)
                => s.ValueAxis == SeriesValueAxis.Secondary ? SecondaryY(v) : PrimaryY(v);
        }
    }
}
