using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;
using Bririto.Addin.Model;
using Bririto.Addin.Services;

namespace Bririto.Addin.Rendering
{
    public static partial class ChartRenderer
    {
        public static readonly string[] MarkerTypes = { "No Marker", "Circle", "Triangle", "Diamond", "Square", "Hollow Circle", "Hollow Triangle", "Hollow Diamond", "Hollow Square", "Asterisk", "X", "Long Bar", "Short Bar", "Plus" };
        static readonly GanttTextColumn[] GanttTextColumns = { GanttTextColumn.Activity, GanttTextColumn.Responsible, GanttTextColumn.Remark };
        static readonly object LegendFaceLock = new object();

        // Mekko: each column's width is its category share of the plot, and its
        // segments stack by height percent on a 0-100 axis.
        static void DrawMekko(Ctx c, ChartModel m, float left, float top, float w, float h)
        {
            // Validation runs before any size is computed or any shape is created, so a model it
            // rejects leaves nothing on the slide.
            MekkoChartRules.Validate(m);
            int numCat = m.Categories.Count, numSeries = m.Series.Count;
            var st = new Styles(m);

            // Without a Y-axis style, a default with no decimals and a "%" suffix is used, which
            // fits the fixed 0 to 100 scale.
            var axis = m.YAxis ?? new AxisStyle { Decimals = 0, Suffix = "%" };
            // Ticks are built only when the axis or the gridlines need them. Otherwise the list
            // stays empty, and the axis-width estimate below then counts one character.
            var yTicks = m.ShowYAxis || m.ShowGridlines
                ? AxisTicks(axis, 0, 100, val => val) : new List<double>();
            // The suffix is fixed to "%" both for the axis-width estimate and for the labels
            // DrawYAxisLeft writes, because every Mekko column is a 0 to 100 stack.
            string suffix = "%";

            // The legend band is reserved only when there are two or more series. It adds 2 pt of
            // padding under the legend.
            float legendH = m.ShowLegend && numSeries > 1 ? SeriesLegendHeight(m, w) + 2f : 0f;
            float headerH = m.ShowTotals ? st.TotalH + 3f : 4f;
            // The footer holds the category name (CatH tall) and, under it, the share line, which
            // is 11 pt tall and starts at plotB + CatH + 1. That is why 14 pt is added to CatH.
            float footH = m.ShowCategoryLabels ? st.CatH + 14f : 4f;
            // The axis width comes from the longest tick label: characters × 8.5 × 0.55 + 12, with
            // a floor of 34. For ticks up to 100 with no decimals, "100%" is 4 characters, giving
            // 30.7, so 34 is used. With one decimal, "100.0%" gives 40.05.
            float leftAxisW = m.ShowYAxis
                ? (axis.HideNumbers ? 6f : Math.Max(34f, (yTicks.Count == 0 ? 1 : yTicks.Max(value => (value.ToString("N" + axis.Decimals) + suffix).Length)) * 8.5f * 0.55f + 12f))
                : 0f;

            float plotX = left + leftAxisW;
            float plotY = top + legendH + headerH;
            float plotW = w - leftAxisW;
            float plotB = top + h - footH;
            float plotH = plotB - plotY;
            // Below 10 pt of plot width or height, the chart throws instead of drawing degenerate
            // shapes.
            if (plotH < 10 || plotW < 10) throw new InvalidOperationException("Chart area too small");

            // yAt maps a stacked percent to a slide Y, with 0 at plotB and 100 at plotY. For
            // example, with plotH 200, a value of 25 lands 50 pt above the baseline.
            Func<double, float> yAt = val => plotB - (float)(val / 100d * plotH);

            // Gridlines are created before the segments, so the segments added later sit above
            // them.
            if (m.ShowGridlines)
                DrawHorizontalGridlines(c, m, yTicks, plotX, plotX + plotW, plotY, plotB, yAt);

            // Value labels and total labels are collected rather than drawn at once. They are all
            // placed in one pass at the end, so they can be moved around each other.
            var cellMarks = new List<SmartLabel>();
            // The running sum of width shares gives each column's left edge. For shares 0.3, 0.5
            // and 0.2 with plotW 400, the columns start 0, 120 and 320 pt from plotX.
            double cumulativeShare = 0d;
            for (int cat = 0; cat < numCat; cat++)
            {
                double shareNominal = MekkoChartRules.WidthShare(m, cat);
                float colX = plotX + (float)(cumulativeShare * plotW);
                float colW = (float)(shareNominal * plotW);
                double stacked = 0d;
                // colTotal is the raw sum of the category's values. It feeds only the total label.
                // Segment heights come from HeightPercent, not from this sum.
                double colTotal = 0d;
                for (int series = 0; series < numSeries; series++)
                    colTotal += Val(m.Series[series], cat);
                for (int series = 0; series < numSeries; series++)
                {
                    double pct = MekkoChartRules.HeightPercent(m, series, cat);
                    // Each segment spans stacked to stacked + pct on the percent axis. Its top is
                    // taken from the upper value and its bottom from the running base.
                    float segTop = yAt(stacked + pct);
                    float segBottom = yAt(stacked);
                    string fill = CellColorFor(m, cat, series);
                    // A floor of 0.75 pt keeps a zero-width column or a zero-percent segment as a
                    // small but real shape.
                    float segW = Math.Max(colW, 0.75f);
                    float segH = Math.Max(segBottom - segTop, 0.75f);
                    Rect(c, colX, segTop, segW, segH, fill, true,
                        "cell:" + cat + ":" + series, SeriesBorderFor(m, series));
                    if (m.ShowValueLabels)
                    {
                        // A custom value-label colour always wins. Otherwise the ink is white on a
                        // dark fill and dark grey on a light one.
                        string color = st.VColorCustom ? st.VColor : Palette.IsDark(fill) ? "#FFFFFF" : "#404040";
                        // The label shows the segment's height percent with the model's decimals,
                        // not the raw value.
                        string text = pct.ToString("N" + m.Decimals) + "%";
                        float labelW = Clamp(EstW(text, st.VSize), 28f, 58f);
                        // The box width is clamped to 28 to 58 pt and then shrunk to the segment's
                        // inner width. SegmentContainment keeps the label inside the segment, so
                        // no leader is ever drawn for it.
                        var intent = SegmentLabelPlanner.Centred(colX, segTop, segW, segH, SegmentLabelBoxWidth(labelW, segW), st.LabH);
                        // Priority runs from 0 to 2: one point for a segment of at least 10%, one
                        // for a column at least 20% wide. For example, pct 12 in a 0.15-wide
                        // column scores 1.
                        cellMarks.Add(new SmartLabel
                        {
                            Id = "mekko:" + cat + ":" + series,
                            Text = text,
                            AnchorX = (float)intent.AnchorX, AnchorY = (float)intent.AnchorY,
                            DesiredX = (float)intent.DesiredX, DesiredY = (float)intent.DesiredY,
                            Width = (float)intent.Width, Height = (float)intent.Height,
                            Size = st.VSize,
                            Color = color,
                            DisplacedColor = TotColor(m, st, cat, -1),
                            Containment = SegmentContainment(colX, segTop, segW, segH, (float)intent.Width, (float)intent.Height),
                            KeepWhenCrowded = true,
                            Priority = (pct >= 10d ? 1 : 0) + (shareNominal >= 0.2 ? 1 : 0)
                        });
                    }
                    stacked += pct;
                }
                // The total label is anchored on plotY, the top of the plot, above its column. It
                // joins the same placement pass as the segment labels.
                if (m.ShowTotals)
                    cellMarks.Add(MekkoTotalLabel(m, cat, colTotal, colX, colW, plotY));
                if (m.ShowCategoryLabels)
                {
                    // The category name is registered as editable text for its index. The share
                    // under it is formatted P0, so 0.25 shows as a whole percent with no decimals.
                    Editable(Text(c, m.Categories[cat], colX, plotB + 2f,
                        colW, st.CatH, CatSize(m, st, cat), CatColor(m, st, cat),
                        CatBold(m, st, cat), PpParagraphAlignment.ppAlignCenter, CategoryLabelFeature(cat)), ChartTextTarget.Category, cat, m.Categories[cat], null);
                    Text(c, shareNominal.ToString("P0"), colX, plotB + st.CatH + 1f, colW, 11f, 8f, "#808080", false, PpParagraphAlignment.ppAlignCenter, CategoryLabelFeature(cat));
                }
                // The share is added only after the column is drawn, so colX above is this
                // column's left edge.
                cumulativeShare += shareNominal;
            }

            // The baseline and the Y axis are drawn after the columns, so they sit above the
            // segment shapes.
            Line(c, plotX, plotB, plotX + plotW, plotB, "#808080", 1f, null);
            if (m.ShowYAxis) DrawYAxisLeft(c, axis, yTicks, suffix, left, leftAxisW, plotX, plotY, plotB, yAt);

            // Labels may use the whole header band, from top + legendH down to plotB. This leaves
            // room for totals above the columns while staying within the plot's horizontal extent.
            DrawSmartLabels(c, cellMarks, plotX, top + legendH, plotX + plotW, plotB);
        }

        /// <summary>
        /// Builds the total label for one Mekko column: centred on the column and sitting 1 pt
        /// above plotTop, with a width clamped to 28 to 58 pt. For categoryLeft 100, categoryWidth
        /// 60 and a 40 pt label, the anchor is at 130 and DesiredX is 110. It has no Containment,
        /// so a leader is drawn if placement moves it and the engine reports one is needed.
        /// </summary>
        public static SmartLabel MekkoTotalLabel(ChartModel m, int category, double rawTotal, float categoryLeft, float categoryWidth, float plotTop)
        {
            var st = new Styles(m);
            float size = TotSize(m, st, category, -1);
            float height = LabelFrameHeight(size);
            string text = st.FmtT(rawTotal);
            float width = Clamp(EstW(text, size), 28f, 58f);
            return new SmartLabel
            {
                Id = "mekko-total:" + category,
                Text = text,
                AnchorX = categoryLeft + categoryWidth / 2f,
                AnchorY = plotTop,
                DesiredX = categoryLeft + categoryWidth / 2f - width / 2f,
                DesiredY = plotTop - height - 1f,
                Width = width,
                Height = height,
                Size = size,
                Color = TotColor(m, st, category, -1),
                Bold = TotBold(m, st, category, -1),
                Feature = TotalLabelFeature(category, -1),
                Priority = TotalLabelPriority
            };
        }

        /// <summary>
        /// Returns a box centred on the segment: the segment inset by 2 pt on each side, but never
        /// smaller than the label. For a 50 × 8 segment and a 30 × 12 label, the bounds are 46 wide
        /// and 12 tall, so they stick out above and below the segment.
        /// </summary>
        public static LabelBounds SegmentContainment(float segmentLeft, float segmentTop, float segmentWidth, float segmentHeight, float labelWidth = 0f, float labelHeight = 0f)
        {
            float boundsW = Math.Max(segmentWidth - 4f, Math.Max(labelWidth, 0f));
            float boundsH = Math.Max(segmentHeight - 4f, Math.Max(labelHeight, 0f));
            float centerX = segmentLeft + segmentWidth / 2f;
            float centerY = segmentTop + segmentHeight / 2f;
            return new LabelBounds { Left = centerX - boundsW / 2f, Top = centerY - boundsH / 2f, Right = centerX + boundsW / 2f, Bottom = centerY + boundsH / 2f };
        }

        /// <summary>
        /// Narrows a label box to the segment's inner width (segment minus 4 pt) when the label is
        /// wider. A segment of 30 pt caps a 40 pt label at 26. Segments 4 pt wide or less leave the
        /// label width unchanged.
        /// </summary>
        public static float SegmentLabelBoxWidth(float labelWidth, float segmentWidth)
        {
            float inner = segmentWidth - 4f;
            if (inner > 0f && labelWidth > inner)
                return inner;
            return labelWidth;
        }

        /// <summary>
        /// Estimated text width clamped to 26 to 58 pt.
        /// </summary>
        public static float SegmentLabelWidth(string text, float size)
        {
            return Clamp(EstW(text, size), 26f, 58f);
        }

        /// <summary>
        /// Frame height is the font size × 1.35, rounded up. A 10 pt font gives 13.5, which becomes
        /// 14.
        /// </summary>
        public static float LabelFrameHeight(float size)
        {
            return (float)Math.Ceiling(size * 1.35f);
        }

        /// <summary>
        /// Builds a label whose wanted box is exactly x, y, width, height, with the anchor at the
        /// box centre. It asks for no axis search, is kept when crowded and may leave the bounds.
        /// Width and height have a floor of 0.75 pt.
        /// </summary>
        public static SmartLabel PinnedLabel(string id, string text, float x, float y, float width, float height, float size, string color, bool bold, string feature = "totallabel")
        {
            return new SmartLabel
            {
                Id = id,
                Text = text,
                AnchorX = x + width / 2f,
                AnchorY = y + height / 2f,
                DesiredX = x,
                DesiredY = y,
                Width = Math.Max(width, 0.75f),
                Height = Math.Max(height, 0.75f),
                Size = size,
                Color = color,
                Bold = bold,
                Feature = feature,
                Priority = TotalLabelPriority,
                SearchAxis = LabelSearchAxis.None,
                KeepWhenCrowded = true,
                AllowOutsideBounds = true
            };
        }

        /// <summary>
        /// Width for labels set outside a segment: estimated text width plus 2 pt, never below 10
        /// pt. A null text counts as empty.
        /// </summary>
        static float TightLabelWidth(string text, float size)
        {
            return Math.Max(EstW(text ?? string.Empty, size) + 2f, 10f);
        }

        /// <summary>
        /// Copies each label's placement fields into a request and hands all of them to
        /// LabelPlacementEngine with the bounds and the fixed arguments 2 and 6. Null or empty
        /// input returns an empty list without calling the engine.
        /// </summary>
        public static IReadOnlyList<LabelPlacementResult> PlaceSmartLabels(IReadOnlyList<SmartLabel> labels, float left, float top, float right, float bottom)
        {
            if (labels == null || labels.Count == 0)
                return new List<LabelPlacementResult>();
            return LabelPlacementEngine.Place(labels.Select(label => new LabelPlacementRequest
            {
                Id = label.Id,
                AnchorX = label.AnchorX,
                AnchorY = label.AnchorY,
                DesiredX = label.DesiredX,
                DesiredY = label.DesiredY,
                Width = label.Width,
                Height = label.Height,
                Priority = label.Priority,
                AllowOutsideBounds = label.AllowOutsideBounds,
                Containment = label.Containment,
                SearchAxis = label.SearchAxis,
                KeepWhenCrowded = label.KeepWhenCrowded
            }), left, top, right, bottom, 2d, 6);
        }

        static void DrawSmartLabels(Ctx c, IReadOnlyList<SmartLabel> labels, float left, float top, float right, float bottom)
        {
            if (labels == null || labels.Count == 0)
                return;
            // When hidden labels are listed, labels whose Feature matches are dropped before
            // placement, so they neither appear nor take space from others. Null entries are
            // dropped only on this path.
            if (c.Hidden != null && c.Hidden.Count > 0)
            {
                var shown = new List<SmartLabel>(labels.Count);
                foreach (var label in labels)
                {
                    if (label != null && !HiddenLabelRules.IsHidden(c.Hidden, label.Feature))
                        shown.Add(label);
                }
                labels = shown;
                if (labels.Count == 0)
                    return;
            }
            var results = PlaceSmartLabels(labels, left, top, right, bottom);
            // Results are matched back to labels by Id with ordinal comparison. Ids must be unique
            // in one call, or ToDictionary throws.
            var byId = labels.ToDictionary(label => label.Id, StringComparer.Ordinal);
            foreach (var result in results.Where(value => value.Visible))
            {
                var label = byId[result.Id];
                // A leader is only possible for labels without Containment. It is drawn when the
                // engine reports one is needed or the label forces it.
                bool leader = label.Containment == null && (result.NeedsLeader || label.ForceLeader);
                if (leader)
                {
                    // The leader ends at the point of the placed box nearest the anchor. With a
                    // box spanning x 100 to 140 and an anchor at x 90, endX is 100.
                    float endX = (float)Math.Max(result.X, Math.Min(label.AnchorX, result.X + result.Width));
                    float endY = (float)Math.Max(result.Y, Math.Min(label.AnchorY, result.Y + result.Height));
                    // Leaders default to mid grey at 0.65 pt. They are solid unless the label
                    // gives a dash style.
                    string leaderColor = string.IsNullOrWhiteSpace(label.LeaderColor) ? "#A6A6A6" : label.LeaderColor;
                    if (string.IsNullOrWhiteSpace(label.LeaderDashStyle))
                        Line(c, label.AnchorX, label.AnchorY, endX, endY, leaderColor, 0.65f, "annotation");
                    else
                        DashLine(c, label.AnchorX, label.AnchorY, endX, endY, leaderColor, 0.65f, "annotation", label.LeaderDashStyle);
                }
                // DisplacedColor replaces the normal colour only when a leader is drawn, that is,
                // when the text sits away from its anchor.
                string color = leader && !string.IsNullOrEmpty(label.DisplacedColor) ? label.DisplacedColor : label.Color;
                MarkLabelValueEditable(c, Text(c, label.Text, (float)result.X, (float)result.Y, (float)result.Width, (float)result.Height, label.Size, color, label.Bold, label.Alignment, label.Feature), label);
            }
        }

        /// <summary>
        /// Returns null when the label is null or its Feature has no label-value mapping for this
        /// chart type. Otherwise it returns the tag ChartTextEdit builds for the mapped target and
        /// indices.
        /// </summary>
        public static string LabelValueEditTag(BriritoChartType type, SmartLabel label)
        {
            if (label == null)
                return null;
            if (!ChartTextEdit.TryLabelValueTag(type, label.Feature, out ChartTextTarget target, out int first, out int second))
                return null;
            return ChartTextEdit.Tag(target, first, second);
        }

        static void MarkLabelValueEditable(Ctx c, Shape shape, SmartLabel label)
        {
            // Skips when Text produced no shape or there is no label. Otherwise the shape is
            // marked with the edit tag and the label's text.
            if (shape == null || label == null)
                return;
            EditableLabelValue(shape, LabelValueEditTag(c.Type, label), label.Text);
        }

        /// <summary>
        /// Builds a segment label for a vertical column. By default it is centred in the segment
        /// and contained there. When the segment's position rule is "Left" or "Right", it sits
        /// outside the segment: tight-width, 6 pt from the edge, searched only vertically, allowed
        /// out of bounds, and joined by a forced black leader.
        /// </summary>
        public static SmartLabel VerticalSegmentLabel(ChartModel model, int category, int series, string id, string text, float segmentLeft, float segmentTop, float segmentWidth, float segmentHeight, float labelWidth, float labelHeight, float size, string insideColor, string outsideColor, bool bold, int priority, string leaderDashStyle = null)
        {
            float segW = Math.Max(segmentWidth, 0.75f);
            float segH = Math.Max(segmentHeight, 0.75f);
            var intent = SegmentLabelPlanner.Centred(segmentLeft, segmentTop, segW, segH, SegmentLabelBoxWidth(labelWidth, segW), labelHeight);
            string position = SegmentLabelPositionRules.Get(model, category, series);
            // Any position other than "Left" or "Right" keeps the label centred inside the
            // segment.
            bool outside = position == "Left" || position == "Right";
            var alignment = PpParagraphAlignment.ppAlignCenter;
            if (outside)
            {
                float tightW = TightLabelWidth(text, size);
                float desiredY = segmentTop + segmentHeight / 2f - labelHeight / 2f;
                if (position == "Left")
                {
                    intent.AnchorX = segmentLeft;
                    // On the left side the box ends 6 pt before the segment and its text is
                    // right-aligned, so the text hugs the column. With segmentLeft 100 and tightW
                    // 30, DesiredX is 64.
                    intent.DesiredX = segmentLeft - tightW - 6f;
                    alignment = PpParagraphAlignment.ppAlignRight;
                }
                else
                {
                    intent.AnchorX = segmentLeft + segmentWidth;
                    intent.DesiredX = segmentLeft + segmentWidth + 6f;
                    alignment = PpParagraphAlignment.ppAlignLeft;
                }
                // Outside labels are vertically centred on the segment's true middle, using
                // segmentHeight rather than the floored segH. Their height stays the one from
                // Centred.
                intent.AnchorY = segmentTop + segmentHeight / 2f;
                intent.DesiredY = desiredY;
                intent.Width = tightW;
            }
            return new SmartLabel
            {
                Alignment = alignment,
                AllowOutsideBounds = outside,
                Containment = outside ? null : SegmentContainment(segmentLeft, segmentTop, segW, segH, (float)intent.Width, (float)intent.Height),
                SearchAxis = outside ? LabelSearchAxis.Vertical : LabelSearchAxis.None,
                KeepWhenCrowded = !outside,
                Id = id,
                Text = text,
                AnchorX = (float)intent.AnchorX,
                AnchorY = (float)intent.AnchorY,
                DesiredX = (float)intent.DesiredX,
                DesiredY = (float)intent.DesiredY,
                Width = (float)intent.Width,
                Height = (float)intent.Height,
                Size = size,
                Color = insideColor,
                DisplacedColor = outsideColor,
                Bold = bold,
                ForceLeader = outside,
                LeaderColor = outside ? "#000000" : null,
                LeaderDashStyle = leaderDashStyle,
                Feature = SegmentLabelPositionRules.Feature(category, series),
                Priority = priority
            };
        }

        /// <summary>
        /// The horizontal-bar counterpart of VerticalSegmentLabel. "Top" and "Bottom" put a
        /// tight-width label centred over the segment, 6 pt above or below it, searched only
        /// horizontally and joined by a forced black leader. Any other position keeps it centred
        /// and contained inside.
        /// </summary>
        public static SmartLabel HorizontalSegmentLabel(ChartModel model, int category, int series, string id, string text, float segmentLeft, float segmentTop, float segmentWidth, float segmentHeight, float labelWidth, float labelHeight, float size, string insideColor, string outsideColor, bool bold, int priority)
        {
            float segW = Math.Max(segmentWidth, 0.75f);
            float segH = Math.Max(segmentHeight, 0.75f);
            var intent = SegmentLabelPlanner.Centred(segmentLeft, segmentTop, segW, segH, SegmentLabelBoxWidth(labelWidth, segW), labelHeight);
            string position = SegmentLabelPositionRules.Get(model, category, series);
            bool outside = position == "Top" || position == "Bottom";
            if (outside)
            {
                float tightW = TightLabelWidth(text, size);
                intent.Width = tightW;
                intent.DesiredX = segmentLeft + segmentWidth / 2f - tightW / 2f;
                intent.AnchorX = segmentLeft + segmentWidth / 2f;
                if (position == "Top")
                {
                    intent.AnchorY = segmentTop;
                    // Above the segment, the box's bottom edge is 6 pt over the segment top. Below
                    // it, the box's top edge is 6 pt under the segment bottom.
                    intent.DesiredY = segmentTop - labelHeight - 6f;
                }
                else
                {
                    intent.AnchorY = segmentTop + segmentHeight;
                    intent.DesiredY = segmentTop + segmentHeight + 6f;
                }
            }
            return new SmartLabel
            {
                Id = id,
                Text = text,
                AnchorX = (float)intent.AnchorX,
                AnchorY = (float)intent.AnchorY,
                DesiredX = (float)intent.DesiredX,
                DesiredY = (float)intent.DesiredY,
                Width = (float)intent.Width,
                Height = (float)intent.Height,
                Size = size,
                Color = insideColor,
                DisplacedColor = outsideColor,
                Bold = bold,
                ForceLeader = outside,
                LeaderColor = outside ? "#000000" : null,
                AllowOutsideBounds = outside,
                Containment = outside ? null : SegmentContainment(segmentLeft, segmentTop, segW, segH, (float)intent.Width, (float)intent.Height),
                SearchAxis = outside ? LabelSearchAxis.Horizontal : LabelSearchAxis.None,
                KeepWhenCrowded = !outside,
                Feature = SegmentLabelPositionRules.Feature(category, series),
                Priority = priority
            };
        }

        /// <summary>
        /// Resolved text styles for value, category and total labels, plus per-drawing plot state.
        /// Each size falls back from the explicit style, to the model's global text size, to a
        /// default: 10 for values and totals, 9 for categories.
        /// </summary>
        class Styles
        {
            public float VSize;
            public float CSize;
            public float TSize;
            public float LabH;
            public float CatH;
            public float TotalH;
            public string VColor;
            public string CColor;
            public string TColor;
            /// <summary>
            /// Decimal counts fall back to the model's Decimals when a style is missing or gives a
            /// negative count.
            /// </summary>
            public int VDec;
            public int TDec;
            public string VSuf;
            public string TSuf;
            public string CSuf;
            public bool VColorCustom;
            public bool VBold;
            public bool CBold;
            public bool TBold;
            public string VPre;
            public string TPre;
            public int VExp;
            public int TExp;

            // Per-drawing plot state of DrawBars and DrawWaterfall: the value transform (none
            // unless a drawing sets one), the axis and its range and orientation, the plot
            // rectangle, the bar width and the labels collected for placement.
            public Func<double, double> tv = value => value;
            public AxisStyle ax;
            public double nMin;
            public double range;
            public bool reversed;
            public float plotL;
            public float plotW;
            public float plotT;
            public float plotB;
            public float barW;
            public List<SmartLabel> smartLabels;
            /// <summary>
            /// The model is kept so LabelCluster can resolve per-segment size, ink and boldness.
            /// </summary>
            readonly ChartModel model;

            public Styles(ChartModel m)
            {
                model = m;
                var values = m.VLabels;
                VSize = values != null && values.Size > 0f ? values.Size : m.GlobalTextSize > 0f ? m.GlobalTextSize : 10f;
                VColorCustom = values != null && !string.IsNullOrEmpty(values.Color);
                VColor = VColorCustom ? values.Color : "#404040";
                VBold = values?.Bold ?? false;
                // A negative Decimals in the value style means the model's Decimals is used
                // instead.
                VDec = values != null && values.Decimals >= 0 ? values.Decimals : m.Decimals;
                VSuf = Suffix(values?.Suffix, m.NumberFormat);
                VPre = NumberLabelFormat.PrefixText(values?.Prefix);
                VExp = NumberLabelFormat.NormalizeExponent(values?.Exponent ?? 0);

                var categories = m.CatLabels;
                CSize = categories != null && categories.Size > 0f ? categories.Size : m.GlobalTextSize > 0f ? m.GlobalTextSize : 9f;
                CColor = categories != null && !string.IsNullOrEmpty(categories.Color) ? categories.Color : "#404040";
                CBold = categories?.Bold ?? false;
                // Category labels never get a unit suffix.
                CSuf = "";

                var totals = m.TotalLabels;
                TSize = totals != null && totals.Size > 0f ? totals.Size : m.GlobalTextSize > 0f ? m.GlobalTextSize : 10f;
                TColor = totals != null && !string.IsNullOrEmpty(totals.Color) ? totals.Color : "#404040";
                // Totals are bold by default when no totals style exists. With a style, its Bold
                // flag decides.
                TBold = totals == null || totals.Bold;
                TDec = totals != null && totals.Decimals >= 0 ? totals.Decimals : m.Decimals;
                TSuf = Suffix(totals?.Suffix, m.NumberFormat);
                TPre = NumberLabelFormat.PrefixText(totals?.Prefix);
                TExp = NumberLabelFormat.NormalizeExponent(totals?.Exponent ?? 0);

                LabH = LabelFrameHeight(VSize);
                // Category rows use a 1.45 factor rather than 1.35, rounded up. At 9 pt that is
                // 13.05, which becomes 14.
                CatH = (float)Math.Ceiling(CSize * 1.45f);
                TotalH = LabelFrameHeight(TSize);
            }

            public static string Suffix(string s, ChartNumberFormat format)
            {
                return NumberLabelFormat.UnitSuffix(s, format);
            }

            /// <summary>
            /// Value and total text both go through NumberLabelFormat.Compose, with each group's
            /// own prefix, decimals, exponent and unit suffix.
            /// </summary>
            public string FmtV(double val)
            {
                return NumberLabelFormat.Compose(VPre, val, VDec, VExp, VSuf);
            }

            public string FmtT(double val)
            {
                return NumberLabelFormat.Compose(TPre, val, TDec, TExp, TSuf);
            }

            /// <summary>Estimated width of a category label at the category-label size.</summary>
            public float CategoryLabelWidth(string label) => EstW(label, CSize);

            /// <summary>
            /// A value on the horizontal value axis: transformed, then placed on the nMin/range
            /// scale across plotL..plotL+plotW in the axis orientation.
            /// </summary>
            public float ValueX(double v)
                => (float)ValueAxisOrientation.BarX(tv(v), nMin, range, plotL, plotW, reversed);

            /// <summary>The vertical counterpart of ValueX, across plotT..plotB.</summary>
            public float ValueY(double v)
                => (float)ValueAxisOrientation.ColumnY(tv(v), nMin, range, plotT, plotB, reversed);

            /// <summary>
            /// Adds the value label of one segment of a column (x, y, barW wide, length tall) to
            /// smartLabels, sized and coloured as the column chart labels its clustered bars.
            /// </summary>
            public void LabelCluster(string id, int category, int series, string text,
                float x, float y, float length, string fill, int priority)
            {
                // Uses barW as the segment width, so a drawing must set barW and create
                // smartLabels before calling this. A null list throws here.
                float size = SegSize(model, this, category, series);
                smartLabels.Add(VerticalSegmentLabel(model, category, series, id, text,
                    x, y, barW, length, SegmentLabelWidth(text, size), LabelFrameHeight(size), size,
                    SegmentLabelInk(model, this, category, series, fill),
                    SegmentLabelOutsideInk(model, this, category, series),
                    SegBold(model, this, category, series), priority));
            }
        }

        sealed class GanttColumnStyle
        {
            public float Size;
            public string Color;
            public bool Bold;

            /// <summary>
            /// Each Gantt text column falls back to the category label size and colour when its
            /// style is missing or blank. Bold defaults to off.
            /// </summary>
            public static GanttColumnStyle Resolve(TextStyle style, Styles st)
            {
                return new GanttColumnStyle
                {
                    Size = style != null && style.Size > 0f ? style.Size : st.CSize,
                    Color = style != null && !string.IsNullOrEmpty(style.Color) ? style.Color : st.CColor,
                    Bold = style?.Bold ?? false
                };
            }
        }

        sealed class GanttShadeSpan
        {
            public double StartUnits;
            public double EndUnits;
            public double StartOa;
            public double EndOa;
            public string Color;
            public string Caption;
            public float TextSize;
            public string TextColor;
            public string Feature;
        }

        /// <summary>
        /// Tracks every shape one chart drawing creates on a slide under a unique name, so the
        /// shapes can be grouped into one shape or deleted together.
        /// </summary>
        class Ctx
        {
            public readonly Slide Slide;
            public readonly float GlobalTextSize;
            public IReadOnlyList<HiddenLabel> Hidden;
            public BriritoChartType Type;
            Shape _group;
            int _n;
            readonly List<string> _names = new List<string>();
            /// <summary>
            /// Names take the form "SL", then six hex characters from a new GUID, then a running
            /// counter. This keeps two drawings on one slide from sharing a name.
            /// </summary>
            readonly string _prefix = "SL" + Guid.NewGuid().ToString("N").Substring(0, 6);

            public Ctx(Slide slide, float globalTextSize)
            {
                Slide = slide;
                // A zero or negative global size is stored as 0, which the style fallbacks treat
                // as "not set".
                GlobalTextSize = globalTextSize > 0f ? globalTextSize : 0f;
            }

            /// <summary>
            /// Every shape meant to join the group must pass through here. The optional feature is
            /// stored as a shape tag under FeatTagKey.
            /// </summary>
            public Shape Track(Shape s, string feat = null)
            {
                s.Name = _prefix + "_" + _n++;
                if (!string.IsNullOrEmpty(feat))
                    s.Tags.Add(FeatTagKey, feat);
                _names.Add(s.Name);
                return s;
            }

            public Shape Group()
            {
                // PowerPoint cannot group a single shape, so a drawing with one tracked shape
                // returns that shape itself.
                _group = _names.Count == 1 ? Slide.Shapes[_names[0]] : Slide.Shapes.Range(_names.ToArray()).Group();
                return _group;
            }

            /// <summary>
            /// Deleting the group removes every tracked shape at once. If there is no group or its
            /// delete throws, each tracked name is deleted on its own. Errors are swallowed, so one
            /// missing shape does not stop the rest.
            /// </summary>
            public void DeleteAll()
            {
                if (_group != null)
                {
                    try
                    {
                        _group.Delete();
                        return;
                    }
                    catch
                    {
                    }
                }
                foreach (string name in _names)
                {
                    try
                    {
                        Slide.Shapes[name].Delete();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// One label before placement. The anchor is the point its leader runs to. The desired
        /// position is the top-left of the preferred box. A non-null Containment keeps it inside
        /// that box and rules out leaders. Feature defaults to "vlabel" and drives both hiding and
        /// the value-edit tag.
        /// </summary>
        public sealed class SmartLabel
        {
            public string Id;
            public string Text;
            public float AnchorX;
            public float AnchorY;
            public float DesiredX;
            public float DesiredY;
            public float Width;
            public float Height;
            public float Size;
            public string Color;
            public string DisplacedColor;
            public bool Bold;
            public int Priority;
            public bool ForceLeader;
            public string LeaderDashStyle;
            public string LeaderColor;
            public bool AllowOutsideBounds;
            public LabelBounds Containment;
            public LabelSearchAxis SearchAxis;
            public bool KeepWhenCrowded;
            public string Feature = "vlabel";
            public PpParagraphAlignment Alignment = PpParagraphAlignment.ppAlignCenter;
        }
    }
}
