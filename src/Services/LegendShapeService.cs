using System;
using System.Collections.Generic;
using PPT = Microsoft.Office.Interop.PowerPoint;
using Bririto.Addin.Model;
using Bririto.Addin.Rendering;

namespace Bririto.Addin.Services
{
    /// <summary>
    /// Keeps the chart's legend picture shape(s) in step with its model.
    ///
    /// The legend is stored on the slide, not in the model. The picture shape carries
    /// Tags["SIMPLLLEGEND"] = chart name, and every lookup below goes through that tag.
    /// </summary>
    internal static class LegendShapeService
    {
        public static string OwnerOf(PPT.Shape shape)
        {
            try
            {
                string tag = shape == null ? null : shape.Tags["SIMPLLLEGEND"];
                // An empty tag counts as no owner, so only shapes with a non-empty tag count as
                // legends.
                return string.IsNullOrEmpty(tag) ? null : tag;
            }
            catch
            {
                // .Tags can throw for a shape type that has none.
                return null;
            }
        }

        public static bool IsLegendShape(PPT.Shape shape)
        {
            return OwnerOf(shape) != null;
        }

        public static List<PPT.Shape> FindAll(PPT.Slide slide, string chartName)
        {
            var found = new List<PPT.Shape>();
            if (slide == null || string.IsNullOrEmpty(chartName)) return found;

            try
            {
                foreach (PPT.Shape s in slide.Shapes)
                {
                    // Owner names match case-insensitively, the same rule SweepOrphans uses for
                    // chart names.
                    if (string.Equals(OwnerOf(s), chartName, StringComparison.OrdinalIgnoreCase))
                        found.Add(s);
                }
            }
            catch { /* a shape enumeration that throws finds nothing rather than crashing */ }

            return found;
        }

        public static PPT.Shape Find(PPT.Slide slide, string chartName)
        {
            var matches = FindAll(slide, chartName);
            return matches.Count > 0 ? matches[0] : null;
        }

        public static LegendFrame FrameOf(PPT.Shape shape)
        {
            if (shape == null) return null;
            try
            {
                return new LegendFrame { Left = shape.Left, Top = shape.Top, Width = shape.Width, Height = shape.Height };
            }
            catch { return null; }
        }

        /// <summary>
        /// Bring the legend shape in line with the chart and the model.
        /// Create it if there is a legend to show and no shape; remove shapes left over
        /// from a previous configuration; rebuild it when its layout has changed.
        /// </summary>
        public static bool Sync(PPT.Slide slide, PPT.Shape chart, string chartName, ChartModel model)
        {
            if (slide == null || model == null || string.IsNullOrEmpty(chartName)) return false;

            // All legend shapes tagged for this chart are gathered, since a chart can end up with
            // more than one after copies or an earlier failed sync.
            var shares = FindAll(slide, chartName);
            bool hasAnEntry = ChartRenderer.HasLegendEntries(model);

            LegendSyncAction action = LegendPlacement.Decide(
                model.ShowLegend, hasAnEntry, model.LegendBox != null, shares.Count > 0);

            switch (action)
            {
                case LegendSyncAction.None:
                    // Nothing to draw; only a saved box that should no longer apply is forgotten.
                    if (LegendPlacement.ShouldForgetBox(
                        model.ShowLegend, hasAnEntry, model.LegendBox != null, shares.Count > 0))
                    {
                        model.LegendBox = null;
                        return true;
                    }
                    return false;

                case LegendSyncAction.Remove:
                    // Removing shapes changes the model only when a saved box existed, so the
                    // return value reports whether the model changed.
                    DeleteAll(shares);
                    if (model.LegendBox == null) return false;
                    model.LegendBox = null;
                    return true;

                case LegendSyncAction.TurnOff:
                    // A deleted legend shape means the legend is not wanted: turn the flag off
                    // and forget its saved box.
                    Log.Write("Legend for '" + chartName + "' was deleted; switching the legend off");
                    model.ShowLegend = false;
                    model.LegendBox = null;
                    return true;

                case LegendSyncAction.Create:
                    // No prior layout: start free-standing beside the chart.
                    return Build(slide, chartName, model, FreeStandingFrame(slide, chart, model), 0);

                case LegendSyncAction.Rebuild:
                {
                    // The shape drifted off the model. ShouldSnapToPreset decides whether its place
                    // goes back to the preset; otherwise the current frame is kept. Z-order is kept.
                    var legend = shares[0];
                    LegendFrame frame;
                    if (LegendPlacement.ShouldSnapToPreset(model.LegendBox, model.LegendPos))
                        frame = DefaultFrame(chart, model);
                    else
                        frame = FrameOf(legend) ?? model.LegendBox ?? FreeStandingFrame(slide, chart, model);

                    // The old z-order must be read before the delete, because a deleted shape can
                    // no longer report it; 0 means "unknown" and leaves the new shape on top.
                    int zBefore = 0;
                    try { zBefore = legend.ZOrderPosition; }
                    catch { }

                    // The old shapes go before Build runs, so FindAll never sees two legends for
                    // this chart at once.
                    DeleteAll(shares);
                    // Build stores the new frame as the model's LegendBox, which is what later
                    // syncs compare against.
                    return Build(slide, chartName, model, frame, zBefore);
                }

                default:
                    return false;
            }
        }

        /// <summary>
        /// Redraw the legend at its current place, refitting its width (and, where allowed,
        /// its height) to the content, and keeping its z-order.
        /// </summary>
        public static bool Reflow(PPT.Slide slide, string chartName, ChartModel model)
        {
            var shares = FindAll(slide, chartName);
            if (shares.Count == 0 || model == null) return false;

            var frame = FrameOf(shares[0]);
            if (frame == null || !frame.IsUsable) return false;

            // Frame and saved box may differ by up to 0.25 points and still count as equal, which
            // absorbs float rounding from the shape.
            double tolerance = 0.25;
            bool refitWidth = LegendPlacement.ShouldRefitWidth(model.LegendBox, frame, tolerance);
            bool refitHeight = LegendPlacement.ShouldRefitHeight(model.LegendBox, frame, tolerance);

            float w, fittedH;
            // The width is refitted only when the renderer can measure the content; otherwise the
            // current frame is redrawn unchanged.
            if (refitWidth
                && ChartRenderer.LegendFittedBox(model, (float)frame.Width, out w, out fittedH))
            {
                // Left is worked out before Width is overwritten, because RefitLeft needs the old
                // frame, for example to keep a right edge in place.
                frame.Left = LegendPlacement.RefitLeft(model.LegendBox, frame, w, tolerance);
                frame.Width = w;
                if (refitHeight) frame.Height = fittedH;
            }

            int zBefore = 0;
            try { zBefore = shares[0].ZOrderPosition; }
            catch { }

            DeleteAll(shares);
            return Build(slide, chartName, model, frame, zBefore);
        }

        /// <summary>
        /// Remove every legend shape belonging to a chart.
        /// </summary>
        public static void Remove(PPT.Slide slide, string chartName)
        {
            DeleteAll(FindAll(slide, chartName));
        }

        /// <summary>
        /// Re-tag one legend shape under a new chart name (used by Duplicate).
        /// </summary>
        public static void Retag(PPT.Shape legend, string chartName)
        {
            try
            {
                // Tags.Add overwrites an existing key, so the shape ends up owned only by the new
                // chart name.
                if (legend != null) legend.Tags.Add("SIMPLLLEGEND", chartName);
            }
            catch (Exception ex)
            {
                Log.Error("Retag", ex);
            }
        }

        /// <summary>
        /// Remove every legend shape whose chart no longer exists on this slide.
        /// </summary>
        public static int SweepOrphans(PPT.Slide slide)
        {
            if (slide == null) return 0;

            var orphans = new List<PPT.Shape>();
            try
            {
                var chartNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var legends = new List<PPT.Shape>();

                foreach (PPT.Shape s in slide.Shapes)
                {
                    // Charts are keyed by shape name, and legends are matched against that name,
                    // so both sides must use the same case-insensitive comparison as FindAll.
                    if (!string.IsNullOrEmpty(ChartManager.GetTag(s)))
                        chartNames.Add(s.Name);

                    if (IsLegendShape(s))
                        legends.Add(s);
                }

                foreach (PPT.Shape legend in legends)
                {
                    // A legend with no chart of that name on this slide counts as an orphan, even
                    // when its chart is on another slide.
                    if (!chartNames.Contains(OwnerOf(legend)))
                        orphans.Add(legend);
                }
            }
            catch (Exception ex)
            {
                Log.Error("SweepOrphans", ex);
                return 0;
            }

            DeleteAll(orphans);
            if (orphans.Count > 0)
                Log.Write(string.Format("Removed {0} legend(s) whose chart is gone", orphans.Count));
            return orphans.Count;
        }

        /// <summary>
        /// A free-standing box beside the chart, no wider than the chart, placed within the slide.
        /// Used only when there is no preset and no prior layout.
        /// </summary>
        private static LegendFrame FreeStandingFrame(PPT.Slide slide, PPT.Shape chart, ChartModel model)
        {
            float cx, cy, cw, ch;
            ChartBounds(chart, out cx, out cy, out cw, out ch);

            // The legend is never wider than the chart; for example, a 300-point column beside a
            // 240-point chart gives 240.
            float w = Math.Min(ChartRenderer.LegendColumnWidth(model), cw);

            double slideWidth, slideHeight;
            SlideSize(slide, out slideWidth, out slideHeight);

            return LegendPlacement.BesideFrame(cx, cy, cw, w, ChartRenderer.LegendObjectHeight(model, w), slideWidth, slideHeight);
        }

        private static LegendFrame DefaultFrame(PPT.Shape chart, ChartModel model)
        {
            float cx, cy, cw, ch;
            ChartBounds(chart, out cx, out cy, out cw, out ch);

            float w = (float)LegendPlacement.PresetBoxWidth(
                cw, model.LegendBoxWidthPct, ChartRenderer.LegendColumnWidth(model));
            float h = ChartRenderer.LegendObjectHeight(model, w);

            return LegendPlacement.DefaultFrame(cx, cy, cw, ch, h, model.LegendPos, w);
        }

        private static void ChartBounds(PPT.Shape chart, out float left, out float top, out float width, out float height)
        {
            // The fallback is a 240 x 160 box at the origin, so placement still yields a usable
            // frame when the chart is null or unreadable.
            left = 0f; top = 0f; width = 240f; height = 160f;
            try
            {
                if (chart == null) return;
                left = chart.Left; top = chart.Top; width = chart.Width; height = chart.Height;
            }
            catch (Exception ex)
            {
                Log.Error("ChartBounds", ex);
            }
        }

        private static void SlideSize(PPT.Slide slide, out double width, out double height)
        {
            // A size of 0 x 0 is passed on when the presentation cannot be reached.
            width = 0; height = 0;
            try
            {
                var pres = slide?.Parent as PPT.Presentation;
                if (pres == null) return;
                width = pres.PageSetup.SlideWidth;
                height = pres.PageSetup.SlideHeight;
            }
            catch (Exception ex)
            {
                Log.Error("SlideSize", ex);
            }
        }

        private static bool Build(PPT.Slide slide, string chartName, ChartModel model,
                                 LegendFrame frame, int zOrder)
        {
            if (frame == null || !frame.IsUsable) return false;

            PPT.Shape legend;
            try
            {
                legend = ChartRenderer.RenderLegend(
                    slide, model, chartName,
                    (float)frame.Left, (float)frame.Top,
                    (float)frame.Width, (float)frame.Height, null);
            }
            catch (Exception ex)
            {
                Log.Error("LegendShapeService.Build", ex);
                return false;
            }

            // When the renderer returns null, the old shapes are already gone and the model keeps
            // its previous box.
            if (legend == null) return false;

            RestoreZOrder(legend, zOrder);

            // The rendered shape's actual frame is stored, since the renderer may size it
            // differently from the requested frame; the requested frame is used only if it cannot
            // be read.
            var built = FrameOf(legend) ?? frame;
            // Storing the normalised position with the box lets later syncs compare the saved box
            // against the preset.
            built.Position = LegendPlacement.Normalize(model.LegendPos);
            model.LegendBox = built;
            return true;
        }

        private static void RestoreZOrder(PPT.Shape legend, int zOrder)
        {
            // Positions start at 1, so 0 (unread or failed) skips the restore and the new shape
            // stays frontmost.
            if (zOrder < 1) return;
            try
            {
                // Walk rather than jump to an absolute position.
                int guard = 0;
                // A new shape is drawn on top, so only stepping backward is needed; the guard caps
                // the walk at 512 steps if the position never falls to the target.
                while (legend.ZOrderPosition > zOrder && guard++ < 512)
                    legend.ZOrder(Microsoft.Office.Core.MsoZOrderCmd.msoSendBackward);
            }
            catch (Exception ex)
            {
                Log.Error("RestoreZOrder", ex);
            }
        }

        private static void DeleteAll(List<PPT.Shape> shapes)
        {
            if (shapes == null) return;
            foreach (var s in shapes)
            {
                try { s.Delete(); }
                catch (Exception ex) { Log.Error("LegendShapeService.Delete", ex); }
            }
        }
    }
}
