/*
 * Draws one smart element onto a PowerPoint slide as auto shapes that end up in one group. Render
 * picks a drawing method by model type, and each drawing method adds shapes through shared
 * helpers. Every shape is registered with a per-call Ctx, which renames it uniquely so the set can
 * later be grouped or removed by name. On success the shapes are grouped (a lone shape is returned
 * as is), named, and tagged with the model's JSON. On failure Ctx tries to delete whatever was
 * already added, and the exception is rethrown. Layout numbers come from SmartElementLayout and
 * colours from Palette.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Bririto.Addin.Model;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace Bririto.Addin.Rendering
{
    public static class SmartElementRenderer
    {
        /// <summary>
        /// Key of the shape tag that Render fills with the model's JSON.
        /// </summary>
        public const string TagKey = "SIMPLLELEMENT";

        /// <summary>
        /// DimGrey paints unlit lights. TrackGrey paints empty tracks, the thermometer stem and
        /// bulb, and unfilled glyphs. The three light colours are used only for the lit traffic
        /// light.
        /// </summary>
        private static readonly string DimGrey = "#A5A5A5";
        private static readonly string TrackGrey = "#E3E6EA";
        private static readonly string LightYellow = "#FFC000";
        private static readonly string LightGreen = "#22C55E";
        private static readonly string LightRed = "#FF3B30";

        public static Shape Render(Slide slide, SmartElementModel model, float left, float top, float width, float height, string name = null)
        {
            // The context must exist before any shape is added, so that every shape can be tracked
            // for grouping or cleanup.
            Ctx ctx = new Ctx(slide);
            try
            {
                switch (model.Type)
                {
                    case SmartElementType.HarveyBall:
                        DrawHarveyBall(ctx, model, left, top, width, height);
                        break;
                    case SmartElementType.TrafficLight:
                        DrawTrafficLight(ctx, model, left, top, width, height);
                        break;
                    case SmartElementType.Evaluation:
                        DrawEvaluation(ctx, model, left, top, width, height);
                        break;
                    case SmartElementType.PercentBar:
                        DrawPercentBar(ctx, model, left, top, width, height);
                        break;
                    case SmartElementType.Thermometer:
                        DrawThermometer(ctx, model, left, top, width, height);
                        break;
                    default:
                        throw new InvalidOperationException("Unknown Smart Element type");
                }
                // Grouping happens only after every shape is drawn. If grouping, naming or tagging
                // throws, the catch below deletes the group or the loose shapes.
                Shape group = ctx.Group();
                // The default name uses the first eight hex characters of a new GUID.
                group.Name = name ?? "BriritoElement_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                group.Tags.Add(TagKey, model.ToJson());
                return group;
            }
            catch
            {
                // Cleanup runs before rethrowing so that a failed render tries to remove every
                // shape this call added; errors during cleanup are swallowed inside DeleteAll.
                ctx.DeleteAll();
                throw;
            }
        }

        private static void DrawHarveyBall(Ctx c, SmartElementModel m, float left, float top, float w, float h)
        {
            // The anchor is needed because the ball uses only the smaller side of the box. Without
            // it, a 100×60 box would group to 60×60.
            Anchor(c, left, top, w, h);
            // Always uses the exact clamped percentage; quarter snapping is not requested here.
            double percentage = SmartElementLayout.HarveyBallRenderPercentage(m.Percentage, false);
            float diameter = Math.Min(w, h);
            float centreX = left + w / 2f;
            float centreY = top + h / 2f;
            float radius = diameter / 2f;
            // A white base disc goes first. It carries the border only when BorderVisible is set,
            // and the fill drawn next sits above it.
            Oval(c, centreX - radius, centreY - radius, diameter, diameter, "#FFFFFF", m, true);
            double sweep = SmartElementLayout.HarveyBallSweepDegrees(percentage);
            // Sweeps of 0.01 degrees or less add no fill. Sweeps of 359.9 or more use a full disc
            // in the fill colour instead of a pie.
            if (sweep > 0.01)
            {
                if (sweep >= 359.9)
                {
                    Oval(c, centreX - radius, centreY - radius, diameter, diameter, m.FillColor, m, false);
                }
                else
                {
                    Shape pie = c.Slide.Shapes.AddShape(MsoAutoShapeType.msoShapePie, centreX - radius, centreY - radius, diameter, diameter);
                    try
                    {
                        // The pie's two adjustments are its start and end angles in degrees.
                        // Starting at -90 puts the wedge's edge at the top, and the wedge spans
                        // the sweep, so 25% gives -90 to 0. If setting them throws, the shape
                        // keeps its default pie.
                        pie.Adjustments[1] = -90f;
                        pie.Adjustments[2] = (float)(-90d + sweep);
                    }
                    catch
                    {
                    }
                    pie.Fill.Solid();
                    pie.Fill.ForeColor.RGB = Palette.ToOle(m.FillColor);
                    pie.Line.Visible = MsoTriState.msoFalse;
                    pie.Shadow.Visible = MsoTriState.msoFalse;
                    c.Track(pie);
                }
            }
            // The outline is drawn last, over the fill, and only when BorderVisible is set.
            OutlineOval(c, centreX - radius, centreY - radius, diameter, diameter, m);
        }

        private static void DrawTrafficLight(Ctx c, SmartElementModel m, float left, float top, float w, float h)
        {
            bool horizontal = m.Orientation == SmartElementOrientation.Horizontal;
            // The housing already spans the full box, so no anchor shape is needed here. Its
            // corner adjustment gives it rounded corners.
            TrackShape(c, left, top, w, h, m.HousingColor, 0.28f);
            if (m.BorderVisible)
            {
                FrameShape(c, left, top, w, h, m, 0.28f);
            }
            (double, double, double)[] positions = SmartElementLayout.TrafficLightPositions(left, top, w, h, horizontal);
            string[] colours = new string[] { LightRed, LightYellow, LightGreen };
            // ActiveLight's numeric value is compared with the light index: index 0, the top or
            // left light, is red, then yellow, then green. Any other value leaves all three lights
            // dim.
            int active = (int)m.ActiveLight;
            for (int i = 0; i < 3; i++)
            {
                (double, double, double) position = positions[i];
                double centreX = position.Item1;
                double centreY = position.Item2;
                // Lights are 82% of the layout diameter, leaving a margin inside each cell.
                float size = (float)position.Item3 * 0.82f;
                string colour = i == active ? colours[i] : DimGrey;
                Shape light = c.Slide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, (float)centreX - size / 2f, (float)centreY - size / 2f, size, size);
                light.Fill.Solid();
                light.Fill.ForeColor.RGB = Palette.ToOle(colour);
                light.Line.Visible = MsoTriState.msoTrue;
                light.Line.ForeColor.RGB = Palette.ToOle("#1F1F1F");
                light.Line.Weight = 0.75f;
                light.Shadow.Visible = MsoTriState.msoFalse;
                c.Track(light);
            }
        }

        private static void DrawEvaluation(Ctx c, SmartElementModel m, float left, float top, float w, float h)
        {
            // Glyphs are square and centred in the box, so without the anchor the group could
            // shrink to the bounds of the glyph row.
            Anchor(c, left, top, w, h);
            // This uses the same clamp as SmartElementLayout, so the loop count matches the
            // layout's cell count.
            int stages = Math.Max(1, m.StageCount);
            MsoAutoShapeType shapeType = EvaluationShapeType(m.StageShape);
            for (int i = 0; i < stages; i++)
            {
                bool filled = SmartElementLayout.EvaluationStarFilled(i, m.FilledStages);
                (double, double, double) slot = SmartElementLayout.EvaluationGlyphSlot(left, top, w, h, stages, i);
                double glyphLeft = slot.Item1;
                double glyphTop = slot.Item2;
                float size = (float)slot.Item3;
                Shape glyph = c.Slide.Shapes.AddShape(shapeType, (float)glyphLeft, (float)glyphTop, size, size);
                glyph.Fill.Solid();
                glyph.Fill.ForeColor.RGB = Palette.ToOle(filled ? m.FillColor : TrackGrey);
                if (m.BorderVisible)
                {
                    glyph.Line.Visible = MsoTriState.msoTrue;
                    glyph.Line.ForeColor.RGB = Palette.ToOle(m.BorderColor);
                    // Glyph outlines use half the border size, or 0.75 when BorderSize is zero or
                    // less.
                    glyph.Line.Weight = m.BorderSize > 0 ? m.BorderSize * 0.5f : 0.75f;
                }
                else
                {
                    glyph.Line.Visible = MsoTriState.msoFalse;
                }
                glyph.Shadow.Visible = MsoTriState.msoFalse;
                c.Track(glyph);
            }
        }

        private static MsoAutoShapeType EvaluationShapeType(EvaluationShape shape)
        {
            switch (shape)
            {
                case EvaluationShape.Triangle:
                    return MsoAutoShapeType.msoShapeIsoscelesTriangle;
                case EvaluationShape.Circle:
                    return MsoAutoShapeType.msoShapeOval;
                case EvaluationShape.Square:
                    return MsoAutoShapeType.msoShapeRectangle;
                case EvaluationShape.Hexagon:
                    return MsoAutoShapeType.msoShapeHexagon;
                case EvaluationShape.Star:
                // Star is also the fallback for any unlisted value.
                default:
                    return MsoAutoShapeType.msoShape5pointStar;
            }
        }

        private static void DrawPercentBar(Ctx c, SmartElementModel m, float left, float top, float w, float h)
        {
            bool rectangle = m.BarShape == PercentBarShape.Rectangle;
            bool vertical = m.Orientation == SmartElementOrientation.Vertical;
            // Null means square-cornered rectangles. Otherwise 0.5 rounds each end fully, giving
            // pill-shaped track, fill and frame.
            float? cornerAdjust = rectangle ? (float?)null : 0.5f;
            TrackShape(c, left, top, w, h, TrackGrey, cornerAdjust);
            // For a vertical bar the fill length comes from the height, even though the method
            // name says width.
            double fill = SmartElementLayout.PercentBarFillWidth(vertical ? h : w, m.Percentage);
            // Fills of half a point or less are skipped.
            if (fill > 0.5)
            {
                float fillLeft, fillTop, fillWidth, fillHeight;
                if (vertical)
                {
                    fillWidth = w;
                    // Vertical fills grow up from the bottom edge and are never shorter than the
                    // bar is wide.
                    fillHeight = (float)Math.Max(fill, w);
                    fillLeft = left;
                    fillTop = top + h - fillHeight;
                }
                else
                {
                    // A horizontal fill is never shorter than the bar is tall. For example, a 10%
                    // fill of a 160×28 bar is 16 long and is raised to 28, which keeps rounded
                    // ends whole.
                    fillWidth = (float)Math.Max(fill, h);
                    fillHeight = h;
                    fillLeft = left;
                    fillTop = top;
                }
                Shape bar = c.Slide.Shapes.AddShape(
                    rectangle ? MsoAutoShapeType.msoShapeRectangle : MsoAutoShapeType.msoShapeRoundedRectangle,
                    fillLeft, fillTop, fillWidth, fillHeight);
                if (!rectangle)
                {
                    try
                    {
                        // If the rounding adjustment cannot be set, the shape keeps its default
                        // corners.
                        bar.Adjustments[1] = 0.5f;
                    }
                    catch
                    {
                    }
                }
                bar.Fill.Solid();
                bar.Fill.ForeColor.RGB = Palette.ToOle(m.FillColor);
                bar.Line.Visible = MsoTriState.msoFalse;
                bar.Shadow.Visible = MsoTriState.msoFalse;
                c.Track(bar);
            }
            // The frame is added last so its outline sits over the fill.
            if (m.BorderVisible)
            {
                FrameShape(c, left, top, w, h, m, cornerAdjust);
            }
        }

        private static void DrawThermometer(Ctx c, SmartElementModel m, float left, float top, float w, float h)
        {
            // The bulb is a circle as wide as the box, resting on the box's bottom edge. The stem
            // is 42% of that width, centred, and runs from the top down into the bulb by 30% of
            // its own width so the two shapes join. For w 36, h 140: bulbTop is top+104, the stem
            // is 15.12 wide and reaches top+108.54.
            float bulbDiameter = w;
            float stemWidth = w * 0.42f;
            float stemLeft = left + (w - stemWidth) / 2f;
            float bulbTop = top + h - bulbDiameter;
            float stemTop = top;
            float overlap = stemWidth * 0.3f;
            float stemBottom = bulbTop + overlap;
            // The stem is at least 1 point tall, so AddShape gets a positive height even when the
            // box is barely taller than the bulb.
            float stemHeight = Math.Max(1f, stemBottom - stemTop);

            Shape stem = c.Slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRoundedRectangle, stemLeft, stemTop, stemWidth, stemHeight);
            try
            {
                stem.Adjustments[1] = 0.5f;
            }
            catch
            {
            }
            stem.Fill.Solid();
            stem.Fill.ForeColor.RGB = Palette.ToOle(TrackGrey);
            stem.Line.Visible = MsoTriState.msoFalse;
            stem.Shadow.Visible = MsoTriState.msoFalse;
            c.Track(stem);

            Shape bulb = c.Slide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, left, bulbTop, bulbDiameter, bulbDiameter);
            bulb.Fill.Solid();
            bulb.Fill.ForeColor.RGB = Palette.ToOle(TrackGrey);
            bulb.Line.Visible = MsoTriState.msoFalse;
            bulb.Shadow.Visible = MsoTriState.msoFalse;
            c.Track(bulb);

            (double, double) split = SmartElementLayout.ThermometerFillSplit(SmartElementLayout.ThermometerFillHeight(h, m.Percentage), bulbDiameter, h - bulbDiameter);
            double bulbFill = split.Item1;
            double stemFill = split.Item2;
            if (stemFill > 0.5)
            {
                // The stem fill's top sits stemFill above the bulb's top. Its bottom reaches the
                // stem's bottom inside the bulb, so it meets the bulb fill without a gap.
                float fillTop = (float)(bulbTop - stemFill);
                float fillBottom = stemBottom;
                Shape stemFillShape = c.Slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRoundedRectangle, stemLeft, fillTop, stemWidth, Math.Max(1f, fillBottom - fillTop));
                try
                {
                    stemFillShape.Adjustments[1] = 0.5f;
                }
                catch
                {
                }
                stemFillShape.Fill.Solid();
                stemFillShape.Fill.ForeColor.RGB = Palette.ToOle(m.FillColor);
                stemFillShape.Line.Visible = MsoTriState.msoFalse;
                stemFillShape.Shadow.Visible = MsoTriState.msoFalse;
                c.Track(stemFillShape);
            }
            if (bulbFill > 0.5)
            {
                // Within half a point of a full bulb, a plain circle is drawn instead of a
                // segment.
                if (bulbFill >= bulbDiameter - 0.5)
                {
                    Shape bulbFillShape = c.Slide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, left, bulbTop, bulbDiameter, bulbDiameter);
                    bulbFillShape.Fill.Solid();
                    bulbFillShape.Fill.ForeColor.RGB = Palette.ToOle(m.FillColor);
                    bulbFillShape.Line.Visible = MsoTriState.msoFalse;
                    bulbFillShape.Shadow.Visible = MsoTriState.msoFalse;
                    c.Track(bulbFillShape);
                }
                else
                {
                    BulbSegmentFill(c, left, bulbTop, bulbDiameter, (float)bulbFill, m.FillColor);
                }
            }
            if (m.BorderVisible)
            {
                // The frames repeat the stem and bulb geometry with no fill. They are added after
                // every fill so their outlines stay on top.
                Shape stemFrame = c.Slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRoundedRectangle, stemLeft, stemTop, stemWidth, stemHeight);
                try
                {
                    stemFrame.Adjustments[1] = 0.5f;
                }
                catch
                {
                }
                stemFrame.Fill.Visible = MsoTriState.msoFalse;
                stemFrame.Line.Visible = MsoTriState.msoTrue;
                stemFrame.Line.ForeColor.RGB = Palette.ToOle(m.BorderColor);
                // Both frames default to weight 1.5 when BorderSize is zero or less.
                stemFrame.Line.Weight = m.BorderSize > 0 ? m.BorderSize : 1.5f;
                stemFrame.Shadow.Visible = MsoTriState.msoFalse;
                c.Track(stemFrame);

                Shape bulbFrame = c.Slide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, left, bulbTop, bulbDiameter, bulbDiameter);
                bulbFrame.Fill.Visible = MsoTriState.msoFalse;
                bulbFrame.Line.Visible = MsoTriState.msoTrue;
                bulbFrame.Line.ForeColor.RGB = Palette.ToOle(m.BorderColor);
                bulbFrame.Line.Weight = m.BorderSize > 0 ? m.BorderSize : 1.5f;
                bulbFrame.Shadow.Visible = MsoTriState.msoFalse;
                c.Track(bulbFrame);
            }
        }

        /// <summary>Fills the lower part of the bulb up to the given height with a circular segment.</summary>
        private static void BulbSegmentFill(Ctx c, float left, float top, float d, float fillHeight, string fillHex)
        {
            // Screen y grows downward. startAngle is where the liquid surface meets the circle on
            // the right, and endAngle is its mirror on the left; stepping from one to the other
            // passes through PI/2, the bottom of the circle, tracing the lower arc.
            float radius = d / 2f;
            float centreX = left + radius;
            float centreY = top + radius;
            float surfaceY = top + d - fillHeight;
            // Clamping keeps the Asin argument within [-1, 1]. For example, d 36 with fill 9 puts
            // the surface 9 below the centre, so startAngle is asin(0.5), 30 degrees.
            double startAngle = Math.Asin(Math.Max(-radius, Math.Min(radius, surfaceY - centreY)) / radius);
            double endAngle = Math.PI - startAngle;
            float startX = centreX + (float)(radius * Math.Cos(startAngle));
            float startY = centreY + (float)(radius * Math.Sin(startAngle));
            FreeformBuilder builder = c.Slide.Shapes.BuildFreeform(MsoEditingType.msoEditingAuto, startX, startY);
            // Twenty-four straight pieces approximate the arc.
            for (int i = 1; i <= 24; i++)
            {
                double angle = startAngle + (endAngle - startAngle) * i / 24d;
                float x = centreX + (float)(radius * Math.Cos(angle));
                float y = centreY + (float)(radius * Math.Sin(angle));
                builder.AddNodes(MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingAuto, x, y, 0f, 0f, 0f, 0f);
            }
            // The closing node returns to the start, so the straight surface line closes the
            // shape.
            builder.AddNodes(MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingAuto, startX, startY, 0f, 0f, 0f, 0f);
            Shape segment = builder.ConvertToShape();
            segment.Fill.Solid();
            segment.Fill.ForeColor.RGB = Palette.ToOle(fillHex);
            segment.Line.Visible = MsoTriState.msoFalse;
            segment.Shadow.Visible = MsoTriState.msoFalse;
            c.Track(segment);
        }

        private static Shape Oval(Ctx c, float left, float top, float w, float h, string fillHex, SmartElementModel m, bool drawBorder = true)
        {
            Shape oval = c.Slide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, left, top, w, h);
            oval.Fill.Solid();
            oval.Fill.ForeColor.RGB = Palette.ToOle(fillHex);
            if (drawBorder && m.BorderVisible)
            {
                oval.Line.Visible = MsoTriState.msoTrue;
                oval.Line.ForeColor.RGB = Palette.ToOle(m.BorderColor);
                // Border weight defaults to 1 when BorderSize is zero or less; with drawBorder
                // false the line is hidden regardless of the model.
                oval.Line.Weight = m.BorderSize > 0 ? m.BorderSize : 1f;
            }
            else
            {
                oval.Line.Visible = MsoTriState.msoFalse;
            }
            oval.Shadow.Visible = MsoTriState.msoFalse;
            return c.Track(oval);
        }

        private static Shape OutlineOval(Ctx c, float left, float top, float w, float h, SmartElementModel m)
        {
            if (!m.BorderVisible)
            {
                // Returns null when no border is wanted; DrawHarveyBall ignores the result.
                return null;
            }
            Shape outline = c.Slide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, left, top, w, h);
            outline.Fill.Visible = MsoTriState.msoFalse;
            outline.Line.Visible = MsoTriState.msoTrue;
            outline.Line.ForeColor.RGB = Palette.ToOle(m.BorderColor);
            outline.Line.Weight = m.BorderSize > 0 ? m.BorderSize : 1f;
            outline.Shadow.Visible = MsoTriState.msoFalse;
            return c.Track(outline);
        }

        private static Shape TrackShape(Ctx c, float left, float top, float w, float h, string fillHex, float? cornerAdjust)
        {
            Shape track = c.Slide.Shapes.AddShape(
                cornerAdjust.HasValue ? MsoAutoShapeType.msoShapeRoundedRectangle : MsoAutoShapeType.msoShapeRectangle,
                left, top, w, h);
            if (cornerAdjust.HasValue)
            {
                try
                {
                    // If the corner adjustment cannot be set, the track keeps its default
                    // rounding.
                    track.Adjustments[1] = cornerAdjust.Value;
                }
                catch
                {
                }
            }
            track.Fill.Solid();
            track.Fill.ForeColor.RGB = Palette.ToOle(fillHex);
            track.Line.Visible = MsoTriState.msoFalse;
            track.Shadow.Visible = MsoTriState.msoFalse;
            return c.Track(track);
        }

        private static Shape FrameShape(Ctx c, float left, float top, float w, float h, SmartElementModel m, float? cornerAdjust)
        {
            Shape frame = c.Slide.Shapes.AddShape(
                cornerAdjust.HasValue ? MsoAutoShapeType.msoShapeRoundedRectangle : MsoAutoShapeType.msoShapeRectangle,
                left, top, w, h);
            if (cornerAdjust.HasValue)
            {
                try
                {
                    frame.Adjustments[1] = cornerAdjust.Value;
                }
                catch
                {
                }
            }
            frame.Fill.Visible = MsoTriState.msoFalse;
            frame.Line.Visible = MsoTriState.msoTrue;
            frame.Line.ForeColor.RGB = Palette.ToOle(m.BorderColor);
            // Frames have no fill, so only the outline shows over earlier shapes.
            frame.Line.Weight = m.BorderSize > 0 ? m.BorderSize : 1f;
            frame.Shadow.Visible = MsoTriState.msoFalse;
            return c.Track(frame);
        }

        /// <summary>Invisible rectangle that keeps the group's bounds equal to the requested box.</summary>
        private static void Anchor(Ctx c, float left, float top, float w, float h)
        {
            // The anchor has neither visible fill nor visible line, yet it is tracked and grouped
            // like any drawn shape.
            Shape anchor = c.Slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, left, top, w, h);
            anchor.Fill.Visible = MsoTriState.msoFalse;
            anchor.Line.Visible = MsoTriState.msoFalse;
            anchor.Shadow.Visible = MsoTriState.msoFalse;
            c.Track(anchor);
        }

        /// <summary>
        /// Per-render list of added shapes. Each tracked shape is renamed with a random
        /// six-character prefix plus a counter, and those names are how Group and DeleteAll find
        /// the shapes again. A shape added without Track is therefore left out of both the group
        /// and the cleanup.
        /// </summary>
        private class Ctx
        {
            public readonly Slide Slide;
            private Shape _group;
            private int _n;
            private readonly List<string> _names = new List<string>();
            /// <summary>
            /// Shapes are looked up by name, so a fresh random prefix per render keeps these names
            /// from matching shapes already on the slide.
            /// </summary>
            private readonly string _prefix = "SE" + Guid.NewGuid().ToString("N").Substring(0, 6);

            public Ctx(Slide slide)
            {
                Slide = slide;
            }

            public Shape Track(Shape s)
            {
                // The counter increments per shape, so the third tracked shape is named prefix_2.
                s.Name = _prefix + "_" + (_n++).ToString();
                _names.Add(s.Name);
                return s;
            }

            public Shape Group()
            {
                // A single shape is not grouped and is returned as is. Otherwise all tracked names
                // form one range, which is grouped.
                _group = _names.Count == 1 ? Slide.Shapes[_names[0]] : Slide.Shapes.Range(_names.ToArray()).Group();
                return _group;
            }

            public void DeleteAll()
            {
                // If a group exists, deleting it removes every member at once. If that throws,
                // each tracked shape is deleted by name instead.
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
                        // Each deletion is attempted separately, so a shape that is already gone
                        // does not stop the rest.
                        Slide.Shapes[name].Delete();
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
