/*
 * Keeps charts that live on slides as tagged PowerPoint group shapes: each chart group stores its
 * model as JSON in a tag, and every command reads that model, changes it and redraws. A redraw
 * first folds in-place text edits back into the model. It then renders a candidate group,
 * validates it and swaps it in under the original's name and z-order, then resyncs the detached
 * legend. Cursor queries walk the active slide from the top of the z-order, map child shapes to
 * screen pixels and pick a feature by hit priority, then by smallest area. Drag preparers capture
 * geometry at press time and return a completion callback that restores the chart frame, commits
 * to a freshly read model and redraws. The selection-suppression callback and the redraw and
 * harvest flags are shared state that brackets every programmatic select and redraw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Drawing;
using Bririto.Addin.Model;
using Bririto.Addin.Rendering;
using Bririto.Addin.UI;

namespace Bririto.Addin.Services
{
    public class ChartManager
    {
        /// <summary>
        /// The PowerPoint application that every lookup goes through; its ActiveWindow supplies the
        /// points-to-screen-pixels mapping used by every hit test and overlay in this class.
        /// </summary>
        private readonly Microsoft.Office.Interop.PowerPoint.Application _app;
        /// <summary>
        /// Called with true before any programmatic Select or redraw and with false in a finally
        /// block. The selection handler can then tell changes made here from changes made by the
        /// user, for example so that it does not open the datasheet.
        /// </summary>
        private readonly Action<bool> _suppressSelection;
        /// <summary>
        /// Licence gate consulted by EnsureAccess before editing commands; the constructor replaces
        /// null with a function that always returns true.
        /// </summary>
        private readonly Func<bool> _canUseBririto;

        // Tells the ribbon exactly which shape it just inserted, so it can select that
        // one even when other shapes are selected at the time.
        private string _lastInsertedChartName;

        // Re-entrancy guards: a redraw must not harvest its own half-built shapes.
        private bool _inRedraw;
        /// <summary>
        /// Separate busy flags for the Gantt and the text harvests, so each one blocks only its own
        /// re-entry. _inRedraw blocks both while a replacement group is being built.
        /// </summary>
        private bool _ganttHarvestBusy;
        private bool _textHarvestBusy;

        public ChartManager(
            Microsoft.Office.Interop.PowerPoint.Application app,
            Action<bool> suppressSelection,
            Func<bool> canUseBririto = null)
        {
            _app = app;
            _suppressSelection = suppressSelection;
            // A missing licence check means every editing command is allowed.
            _canUseBririto = canUseBririto ?? (() => true);
        }

        // Inserts a new chart in the visual centre of the current slide. The new chart
        // immediately takes the insert-time datasheet open path.
        public string Insert(BriritoChartType type) { return Insert(type, false); }

        /// <summary>
        /// Two-argument form: not reversed, and not horizontal.
        /// </summary>
        public string Insert(BriritoChartType type, bool asPercent)
        {
            return Insert(type, asPercent, false);
        }

        /// <summary>
        /// Same rank as a legend surface inside its frame (LegendFrameHitPriority), so handles and
        /// legend surfaces compete on area alone.
        /// </summary>
        private const int DragHandleHitPriority = 4;
        /// <summary>
        /// Fixed fill colour strings written into new Gantt bars and new Gantt shades; existing
        /// elements keep whatever colour their model already holds.
        /// </summary>
        private const string NewGanttBarColor = "#ED7D31";
        private const string NewGanttShadeColor = "#BDD7EE";

        /// <summary>
        /// Bar and StackedBar charts get 30% of the slide width and every other type gets 60%. On a
        /// slide 960 points wide that gives 288 points for a bar chart and 576 for a column chart.
        /// </summary>
        public static float InsertWidthFraction(BriritoChartType type)
        {
            return type == BriritoChartType.Bar || type == BriritoChartType.StackedBar
                ? .3f
                : .6f;
        }

        public string Insert(
            BriritoChartType type,
            bool asPercent,
            bool reversed,
            bool horizontal = false)
        {
            // The licence check and the type check both run before anything touches the slide, so
            // a refused insert leaves no shapes and no undo entry behind.
            EnsureAccess();
            if (!ChartTypeAvailability.CanInsert(type))
                throw new NotSupportedException("Area chart insertion has been retired. Use Stacked Area.");
            // Throws InvalidOperationException when no normal slide view is active, for example
            // during a slideshow.
            var slide = ActiveSlide();
            var model = ChartModel.CreateDefault(type);
            // The 100% flag is set only when the chart type supports percent stacking, so asking
            // for it on another type is silently ignored.
            if (asPercent && PercentStacking.Supports(type))
                model.ShowAsPercent = true;
            model.ReverseValueAxis = reversed;
            model.WaterfallHorizontal = horizontal;
            var pres = (Microsoft.Office.Interop.PowerPoint.Presentation)slide.Parent;

            // Size and position relative to the actual slide, not a hard-coded 9144000 EMU.
            float w = pres.PageSetup.SlideWidth, h = pres.PageSetup.SlideHeight;
            // Example on a 960 x 540 point slide: a column chart is 576 x 270, placed at left 192
            // and top 135, so it sits centred.
            float cw = w * InsertWidthFraction(type);
            float ch = h * .5f;
            // Circular charts take their size from the height instead: 52% of 540 is 280.8 points
            // high and 1.15 times that, 322.92 points, wide. They are centred at left 318.54 and
            // top 129.6.
            if (ChartFeatureRules.IsCircular(type)) { ch = h * .52f; cw = ch * 1.15f; }
            float left = (w - cw) / 2, top = (h - ch) / 2;

            // The render, the legend sync and the selection below all land in one undo entry, so a
            // single undo removes the whole insert.
            _app.StartNewUndoEntry();
            _suppressSelection(true);     // our own Select() below must not open the datasheet
            try
            {
                // The name argument is null here, while Redraw passes an explicit candidate name;
                // the inserted group's Name is read back below.
                var chart = ChartRenderer.Render(slide, model, left, top, cw, ch, null);
                // Brings the legend shape in line with the new chart's model; SyncLegend may
                // rewrite the chart's model tag.
                SyncLegend(slide, chart, chart.Name, model);
                // Recorded before Select, so that by the time the ribbon reacts to the new
                // selection it can fetch this exact name through ConsumeLastInsertedChartName.
                _lastInsertedChartName = chart.Name;
                chart.Select(Microsoft.Office.Core.MsoTriState.msoTrue);
                // Runs while selection suppression is still on, so the selection event from the
                // line above cannot open a second datasheet for the same chart.
                OpenDatasheetOnInsert(chart.Name);
                return chart.Name;
            }
            finally { _suppressSelection(false); }
        }
        /// <summary>
        /// Read-once hand-off: the name is returned once and cleared, so a second call returns null
        /// until the next insert.
        /// </summary>
        public string ConsumeLastInsertedChartName()
        {
            string n = _lastInsertedChartName;
            _lastInsertedChartName = null;
            return n;
        }

        // Resolves the selected shape by its chart tag, walking to ParentGroup when the
        // selection landed on a child shape of the group, or to the owning chart when
        // it is a pasted legend.
        public bool TryGetChartFromSelection(
            Microsoft.Office.Interop.PowerPoint.Selection sel, out Microsoft.Office.Interop.PowerPoint.Shape chart, out ChartModel model)
        {
            // Both outputs start as null so that every false return leaves them empty.
            chart = null; model = null;
            try
            {
                // Only shape and text selections can name a chart; slide selections and empty
                // selections return false at once.
                if (sel.Type != Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionShapes &&
                    sel.Type != Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionText) return false;
                // In text-edit mode this yields the shape that owns the text, not the empty shape
                // range PowerPoint reports.
                var sh = SelectedShape(sel);
                if (sh == null) return false;
                // Resolves a pasted legend to its owning chart by name, and a grouped child to its
                // tagged ancestor.
                if (!TryResolveChartOrLegend(sh, out chart, out model)) return false;
                // A chart copied with its name may share that name with the source; the later copy
                // is renamed here before any caller uses the name for Find.
                EnsureUniqueChartIdentity(chart);
                return true;
            }
            catch { }
            // Any COM failure while inspecting the selection is treated as "no chart".
            return false;
        }

        // The event's selection first, then the current active selection, and finally
        // the chart under the cursor.
        public bool TryResolveChartForRightClick(
            Microsoft.Office.Interop.PowerPoint.Selection eventSelection,
            double cursorPxX,
            double cursorPxY,
            out Microsoft.Office.Interop.PowerPoint.Shape chart,
            out ChartModel model)
        {
            // The event's own selection is the most exact source, so it is tried first.
            if (TryGetChartFromSelection(eventSelection, out chart, out model)) return true;
            try
            {
                var windowSelection = _app.ActiveWindow?.Selection;
                // The window's selection is tried only when it is a different object from the
                // event's, which avoids resolving the same selection twice.
                if (windowSelection != null && !ReferenceEquals(windowSelection, eventSelection))
                {
                    if (TryGetChartFromSelection(windowSelection, out chart, out model)) return true;
                }
            }
            catch { }
            // The last resort is a pure geometry hit test, which works even when PowerPoint has
            // not yet changed the selection for this click.
            return TryResolveChartAtCursor(cursorPxX, cursorPxY, out chart, out model);
        }

        // For the single right-click panel: synchronously resolve the clicked BRIRITO chart
        // under the pointer. This deliberately does not wait for PowerPoint's Selection, so
        // one right-click always opens the complete slide-level panel.
        public bool TryResolveChartAtCursor(
            double cursorPxX,
            double cursorPxY,
            out Microsoft.Office.Interop.PowerPoint.Shape chart,
            out ChartModel model)
        {
            // Same resolver as the feature-aware overload, with the feature name discarded.
            return TryResolveChartAndFeatureAtCursor(
                cursorPxX, cursorPxY, out chart, out model, out string ignoredFeature);
        }

        public bool TryResolveChartScreenBoundsAtCursor(
            double cursorPxX, double cursorPxY, out ChartScreenBounds bounds)
        {
            // Returns the frame the hover overlay would draw: either the feature's own bounds or
            // the whole chart's bounds.
            if (TryResolveChartHoverTargetAtCursor(cursorPxX, cursorPxY, out var target))
            { bounds = target.Bounds; return true; }
            bounds = default;
            return false;
        }

        /// <summary>
        /// Resolve the area the hover frame should draw around — the feature under
        /// the pointer when that feature has its own chrome, otherwise the whole
        /// chart — for the feature-selection overlay.
        /// </summary>
        public bool TryResolveChartHoverTargetAtCursor(
            double cursorPxX,
            double cursorPxY,
            out ChartHoverTarget target)
        {
            // Left as default on every false return.
            target = default;
            try
            {
                // Slide lookup throws outside normal slide view; that failure is caught and turned
                // into a false return rather than an exception.
                var window = _app.ActiveWindow;
                Microsoft.Office.Interop.PowerPoint.Slide slide = null;
                try { slide = ActiveSlide(); } catch { }
                if (window == null || slide == null) return false;

                // Walks from the highest z-order index down, so the topmost chart or legend under
                // the pointer wins over shapes stacked beneath it.
                for (int i = slide.Shapes.Count; i >= 1; i--)
                {
                    var shape = slide.Shapes[i];
                    string tag = GetTag(shape);
                    // Only shapes with a parseable model tag, or legend shapes, are candidates. A
                    // tagged shape whose JSON cannot be read is skipped like any other shape.
                    bool hasModel = !string.IsNullOrEmpty(tag) &&
                        ChartModel.FromJson(tag) != null;
                    bool isLegend = LegendShapeService.IsLegendShape(shape);
                    if (!hasModel && !isLegend) continue;
                    var bounds = ScreenBounds(shape, window);
                    // Unusable bounds, or bounds that miss the pointer, let the loop carry on to
                    // lower shapes.
                    if (!bounds.IsUsable || !bounds.Contains(cursorPxX, cursorPxY)) continue;
                    // When a feature child is hit, the hover frame hugs that feature, padded by
                    // FeatureBounds; otherwise the whole chart or legend is framed and the feature
                    // name is null.
                    if (TryFeatureHoverBounds(
                        shape,
                        window,
                        cursorPxX,
                        cursorPxY,
                        out var featureBounds,
                        out string featureAtCursor))
                    { target = new ChartHoverTarget(featureBounds, featureAtCursor); }
                    else { target = new ChartHoverTarget(bounds, null); }
                    // The first candidate containing the pointer ends the search, even if it has
                    // no feature under the cursor.
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Prepares a drag of one endpoint of a growth arrow. The press must land on a growth-line
        /// feature, either the one resolved under the cursor or the one the endpoint overlay
        /// reports as hot. The chosen handle and every anchor centre are captured now, and the
        /// returned completion commits the nearest anchor and redraws.
        /// </summary>
        public bool TryPrepareGrowthEndpointDrag(
            double cursorPxX, double cursorPxY, out Action<int, int> complete)
        {
            complete = null;
            if (!TryResolveChartAndFeatureAtCursor(
                cursorPxX, cursorPxY, out var chart, out var model, out string clickedFeature))
            { return false; }
            // The overlay can report a hot handle slightly outside the shape the geometric
            // resolver found, so both sources are allowed to qualify the press.
            string hover = GrowthEndpointOverlay.HotFeatureAt(cursorPxX, cursorPxY);
            bool clickIsLine = ChartInteractionPolicy.IsGrowthLineFeature(clickedFeature);
            bool hoverIsLine = ChartInteractionPolicy.IsGrowthLineFeature(hover);
            if (!clickIsLine && !hoverIsLine) return false;
            try
            {
                var window = _app.ActiveWindow;
                if (window == null || model == null) return false;
                Microsoft.Office.Interop.PowerPoint.Shape handleShape = null;
                string handleFeature = null;
                var end = GrowthArrowEnd.Start;
                // Starts at the largest value so the first handle that qualifies always wins;
                // after that, only a smaller area replaces it.
                double handlePriority = double.MaxValue;
                var anchors = new List<GrowthAnchor>();
                foreach (Microsoft.Office.Interop.PowerPoint.Shape child in chart.GroupItems)
                {
                    // Children are told apart by their SIMPLLROLE tag; untagged children take no
                    // part in an endpoint drag.
                    string role = GetShapeTag(child, "SIMPLLROLE");
                    if (string.IsNullOrEmpty(role)) continue;
                    // Anchor children become snap targets at their screen centres. A box running
                    // from 100 to 120 px across and 50 to 60 px down gives the anchor point (110,
                    // 55).
                    if (GrowthEndpointDrag.TryParseAnchorRole(
                        role, out int arrow, out int slot))
                    {
                        var bounds = ScreenBounds(child, window);
                        anchors.Add(new GrowthAnchor(
                            arrow,
                            slot,
                            (bounds.Left + bounds.Right) / 2d,
                            (bounds.Top + bounds.Bottom) / 2d));
                        continue;
                    }
                    // Children that are neither anchors nor endpoint handles are ignored.
                    if (!GrowthEndpointDrag.TryParseHandleRole(role, out var candidateEnd))
                        continue;

                    string feature = GetFeatTag(child);
                    // A handle counts only when its feature matches the overlay's hot feature or
                    // the clicked feature, compared without regard to case.
                    if (string.IsNullOrEmpty(feature) ||
                        (!string.Equals(feature, hover, StringComparison.OrdinalIgnoreCase) &&
                         !string.Equals(
                             feature, clickedFeature, StringComparison.OrdinalIgnoreCase)))
                        continue;

                    var handleBounds = ScreenBounds(child, window);
                    // The handle's hot zone decides the hit, not its raw bounds.
                    if (!GrowthEndpointOverlay.IsWithinHandleHotZone(
                        cursorPxX,
                        cursorPxY,
                        handleBounds.Left,
                        handleBounds.Top,
                        handleBounds.Right,
                        handleBounds.Bottom))
                        continue;

                    // Overlapping handles compete on screen area, and the smallest wins. Each side
                    // is floored at 1 px so a zero-width handle still yields a positive area.
                    double priority = Math.Max(1, handleBounds.Width) *
                        Math.Max(1, handleBounds.Height);
                    if (handleShape == null || priority < handlePriority)
                    {
                        handleShape = child;
                        handleFeature = feature;
                        end = candidateEnd;
                        handlePriority = priority;
                    }
                }

                // A drag needs both a grabbed handle and at least one anchor to snap to; without
                // either, the press is not treated as a drag.
                if (handleShape == null || anchors.Count == 0) return false;
                // Turns the handle's feature into the arrow kind and its index in the model's
                // list; an unparseable feature refuses the drag.
                if (!ChartInteractionPolicy.TryParseGrowthLineFeature(
                    handleFeature,
                    out var annotationKind,
                    out int annotationIndex))
                { return false; }
                // The name and the frame are copied now because the completion runs later. It
                // writes this frame back before committing, so the group is back in its press-time
                // position and size when the model change is redrawn.
                string chartName = chart.Name;
                float originalLeft = chart.Left, originalTop = chart.Top;
                float originalWidth = chart.Width, originalHeight = chart.Height;
                float originalRotation = chart.Rotation;
                // The readout tracks horizontal movement from this rounded press X.
                int downX = (int)Math.Round(cursorPxX);
                // The live readout text is computed against the press-time model, while the commit
                // re-reads the model from the tag.
                var labelModel = model;
                GrowthEndpointOverlay.BeginDrag(end);
                // Drag targets are revealed only once this gate reports it has opened for the
                // current move.
                var chromeGate = new DragChromeGate(cursorPxX, cursorPxY);
                // The readout callback receives only X, so the cursor's Y is read directly for the
                // snap readout. The move callback previews at the nearest anchor within the snap
                // radius, or at the raw pointer when none is close enough.
                var session = GanttDragReadout.Begin(
                    downX,
                    moveX =>
                    {
                        double cursorY = Native.CursorPx().Item2;
                        return GrowthEndpointDrag.ReadoutText(
                            labelModel, anchors, moveX, cursorY, GrowthEndpointDrag.SnapRadiusPx);
                    },
                    (movedX, movedY) =>
                    {
                        if (chromeGate.Opened(movedX, movedY))
                            GrowthEndpointOverlay.RevealDragTargets();
                        if (GrowthEndpointDrag.TryNearest(
                            anchors, movedX, movedY,
                            GrowthEndpointDrag.SnapRadiusPx, out var nearest))
                        { GrowthEndpointOverlay.ShowPreview(nearest.X, nearest.Y); }
                        else { GrowthEndpointOverlay.ShowPreview(movedX, movedY); }
                    });

                // Completion callback run on mouse-up with the release point in screen pixels.
                complete = (upX, upY) =>
                {
                    // Cancelled is read before End, so the session's final state is captured
                    // before it is closed.
                    bool cancelled = session.Cancelled;
                    session.End();
                    try
                    {
                        // Returning inside the try still runs the finally block, so the overlay
                        // and the drag chrome are torn down even for a cancelled drag.
                        if (cancelled) return;
                        EnsureAccess();
                        try
                        {
                            // Find throws if the chart was deleted during the drag; the inner
                            // catch logs that failure.
                            var sh = Find(chartName).Item2;
                            sh.Left = originalLeft;
                            sh.Top = originalTop;
                            sh.Width = originalWidth;
                            sh.Height = originalHeight;
                            sh.Rotation = originalRotation;
                            // The model is re-read from the tag rather than using the press-time
                            // model, so changes saved since the press are not lost.
                            var m = GetModel(chartName);
                            // The arrow is looked up again by kind and index; if it was removed
                            // meanwhile, nothing is committed.
                            IGrowthArrow arrow = ResolveGrowthArrow(
                                m, annotationKind, annotationIndex);
                            if (arrow == null) return;
                            // The category and series counts bound which anchors are valid. The
                            // final flag marks level-difference arrows, which take different
                            // anchor rules in TryCommit.
                            bool committed = GrowthEndpointDrag.TryCommit(
                                arrow,
                                end,
                                anchors,
                                upX,
                                upY,
                                GrowthEndpointDrag.SnapRadiusPx,
                                m.Categories?.Count ?? 0,
                                m.Series?.Count ?? 0,
                                annotationKind == GrowthArrowKind.LevelDifference);
                            // A release that does not land on a valid target changes nothing and
                            // skips the redraw.
                            if (!committed) return;
                            // The redraw replaces every child shape, so the handles and the
                            // selected-line overlay are shown again on the new shapes afterwards.
                            Redraw(chartName, m, false);
                            TryShowGrowthEndpointHandles(chartName, handleFeature, m);
                            TryShowSelectedLines(chartName, handleFeature);
                        }
                        catch (Exception ex)
                        { Log.Error("CompleteGrowthEndpointDrag", ex); }
                    }
                    finally
                    {
                        GrowthEndpointOverlay.EndDrag();
                        DragChrome.Retire();
                    }
                };
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("TryPrepareGrowthEndpointDrag", ex);
                // The out callback is cleared again so that a failure part-way through never hands
                // back a half-built completion.
                complete = null;
                return false;
            }
        }

        /// <summary>
        /// Maps a kind and an index to the arrow object in the model. A null model, a negative
        /// index or an index past the list's end returns null. Any kind other than CAGR or total
        /// growth is read as a level-difference arrow.
        /// </summary>
        private static IGrowthArrow ResolveGrowthArrow(
            ChartModel model, GrowthArrowKind kind, int index)
        {
            if (model == null || index < 0) return null;
            switch (kind)
            {
                case GrowthArrowKind.Cagr:
                    return model.CagrArrows != null && index < model.CagrArrows.Count
                        ? model.CagrArrows[index] : null;
                case GrowthArrowKind.TotalGrowth:
                    return model.TotalGrowthArrows != null && index < model.TotalGrowthArrows.Count
                        ? model.TotalGrowthArrows[index] : null;
                default:
                    return LevelDifferenceRules.At(model, index);
            }
        }

        /// <summary>
        /// Shows the endpoint overlay for one growth-line feature: its start (trailing) and end
        /// (leading) handle boxes, plus every anchor box in the chart. Fails unless both handles
        /// are found.
        /// </summary>
        public bool TryShowGrowthEndpointHandles(
            string chartName, string feature, ChartModel model)
        {
            // Maps the feature, which may be a label or another part of the arrow, to the feature
            // that owns the handles; null means this feature has no endpoint handles.
            string hotFeature = ChartInteractionPolicy.GrowthLineFeatureFor(feature);
            if (hotFeature == null) return false;
            try
            {
                var chart = Find(chartName).Item2;
                var window = _app.ActiveWindow;
                if (chart == null || window == null) return false;
                var trailing = new ChartScreenBounds();
                var leading = new ChartScreenBounds();
                bool hasTrailing = false;
                bool hasLeading = false;
                var anchors = new List<ChartScreenBounds>();
                // Anchors are collected whatever feature they carry, so every snap target in the
                // chart is shown; handles are filtered to the hot feature.
                foreach (Microsoft.Office.Interop.PowerPoint.Shape child in chart.GroupItems)
                {
                    string role = GetShapeTag(child, "SIMPLLROLE");
                    if (string.IsNullOrEmpty(role)) continue;
                    if (GrowthEndpointDrag.TryParseAnchorRole(role, out _, out _))
                    { anchors.Add(ScreenBounds(child, window)); continue; }
                    if (!GrowthEndpointDrag.TryParseHandleRole(role, out var end)) continue;
                    if (!string.Equals(GetFeatTag(child), hotFeature, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // The Start end is drawn as the trailing handle and the other end as the
                    // leading one. If several children match, the last one of each kind wins.
                    if (end == GrowthArrowEnd.Start)
                    {
                        trailing = ScreenBounds(child, window); hasTrailing = true;
                    }
                    else
                    {
                        leading = ScreenBounds(child, window); hasLeading = true;
                    }
                }
                // Both ends are needed, so a half-rendered arrow shows no overlay at all.
                if (!hasTrailing || !hasLeading) return false;
                GrowthEndpointOverlay.Show(hotFeature, trailing, leading, anchors);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("TryShowGrowthEndpointHandles", ex);
                return false;
            }
        }

        /// <summary>
        /// Draws the selection overlay over every child that renders the feature with its bounds
        /// role, each paired with the slope parsed from its SIMPLLSLOPE tag.
        /// </summary>
        public bool TryShowSelectedLines(string chartName, string feature)
        {
            // Features that do not draw their own selection, and features without a bounds role,
            // are refused before the chart is searched.
            if (!ChartInteractionPolicy.MarksItsOwnSelection(feature)) return false;
            string selectedRole = ChartInteractionPolicy.BoundsRole(feature);
            if (string.IsNullOrEmpty(selectedRole)) return false;
            try
            {
                var chart = Find(chartName).Item2;
                var window = _app.ActiveWindow;
                if (chart == null || window == null) return false;
                var lines = new List<SelectedLine>();
                foreach (Microsoft.Office.Interop.PowerPoint.Shape child in chart.GroupItems)
                {
                    // A child must match both the bounds role and the feature tag to count as part
                    // of the selected line.
                    if (!string.Equals(
                            GetShapeTag(child, "SIMPLLROLE"),
                            selectedRole,
                            StringComparison.OrdinalIgnoreCase))
                    { continue; }
                    if (!string.Equals(GetFeatTag(child), feature, StringComparison.OrdinalIgnoreCase))
                    { continue; }
                    lines.Add(new SelectedLine(
                        ScreenBounds(child, window),
                        AnnotationLineOverlayGeometry.ParseSlopeTag(
                            GetShapeTag(child, "SIMPLLSLOPE"))));
                }
                // No matching children means nothing to show; the overlay is left as it was.
                if (lines.Count == 0) return false;
                SelectedLineOverlay.Show(lines);
                return true;
            }
            catch (Exception ex)
            { Log.Error("TryShowSelectedLines", ex); }
            return false;
        }

        /// <summary>
        /// Prepares a drag of a CAGR or total-growth annotation. Dragging its horizontal rule
        /// changes the line's height as a percentage of the plot, while dragging any other part of
        /// it only triggers a redraw. The plot geometry comes from tags on the rule shape.
        /// </summary>
        public bool TryPrepareGrowthAnnotationDrag(
            double cursorPxX, double cursorPxY, out Action<int, int> complete)
        {
            complete = null;
            // Only features with a cagr: or total-growth: prefix qualify, compared without regard
            // to case.
            if (!TryResolveChartAndFeatureAtCursor(
                    cursorPxX, cursorPxY, out var chart, out _, out string feature) ||
                string.IsNullOrEmpty(feature) ||
                (!feature.StartsWith("cagr:", StringComparison.OrdinalIgnoreCase) &&
                 !feature.StartsWith("total-growth:", StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }
            try
            {
                var window = _app.ActiveWindow;
                if (window == null) return false;
                Microsoft.Office.Interop.PowerPoint.Shape arrowShape = null;
                Microsoft.Office.Interop.PowerPoint.Shape lineShape = null;
                string selectedRole = null;
                double selectedPriority = double.MaxValue;
                // The horizontal rule child is remembered whether or not it is hit, because its
                // tags carry the plot geometry. If several match, the last one wins.
                foreach (Microsoft.Office.Interop.PowerPoint.Shape child in chart.GroupItems)
                {
                    if (!string.Equals(GetFeatTag(child), feature,
                        StringComparison.OrdinalIgnoreCase))
                    { continue; }
                    string role = GetShapeTag(child, "SIMPLLROLE");
                    if (string.IsNullOrEmpty(role)) continue;
                    if (string.Equals(
                        role, "growth-horizontal", StringComparison.OrdinalIgnoreCase))
                    { lineShape = child; }
                    // Screen coordinates are computed directly from the child's frame; Math.Abs
                    // below allows for edges that come out reversed.
                    double left = window.PointsToScreenPixelsX(child.Left);
                    double right = window.PointsToScreenPixelsX(child.Left + child.Width);
                    double top = window.PointsToScreenPixelsY(child.Top);
                    double bottom = window.PointsToScreenPixelsY(child.Top + child.Height);
                    // A 7 px padding around each child makes thin rules easy to grab.
                    if (!ChartInteractionHitTest.ContainsWithPadding(
                        cursorPxX, cursorPxY, left, top, right, bottom, 7d))
                    { continue; }
                    double area = Math.Max(1, Math.Abs(right - left)) *
                                  Math.Max(1, Math.Abs(bottom - top));
                    // A horizontal-rule hit replaces any pick that is not a horizontal rule,
                    // whatever its area. Otherwise any hit with a smaller area replaces the
                    // current pick, so a small marker can still win over the rule.
                    if ((string.Equals(
                        role, "growth-horizontal", StringComparison.OrdinalIgnoreCase) &&
                         !string.Equals(
                            selectedRole,
                            "growth-horizontal",
                            StringComparison.OrdinalIgnoreCase)) ||
                        area < selectedPriority)
                    {
                        arrowShape = child;
                        selectedRole = role;
                        selectedPriority = area;
                    }
                }
                // The drag needs both a hit and the rule shape that carries the geometry tags.
                if (arrowShape == null || lineShape == null) return false;
                // The plot's top and height, and the line's original Y in points, are read from
                // invariant-culture tags. A non-positive height refuses the drag because it would
                // divide by zero below.
                if (!TryReadFloatTag(lineShape, "SIMPLLPLOTTOP", out float plotTop) ||
                    !TryReadFloatTag(lineShape, "SIMPLLPLOTH", out float plotHeight) ||
                    !TryReadFloatTag(lineShape, "SIMPLLLINEY", out float originalLineY) ||
                    plotHeight <= 0f)
                { return false; }
                // The annotation index is the integer after the last colon, so "cagr:2" gives 2. A
                // missing colon or a non-integer suffix refuses the drag.
                int split = feature.LastIndexOf(':');
                if (split < 0 ||
                    !int.TryParse(
                        feature.Substring(split + 1),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out int annotationIndex))
                {
                    return false;
                }
                string chartName = chart.Name;
                float originalLeft = chart.Left, originalTop = chart.Top;
                float originalWidth = chart.Width, originalHeight = chart.Height;
                float originalRotation = chart.Rotation;
                int downX = (int)Math.Round(cursorPxX);
                int downY = (int)Math.Round(cursorPxY);
                // Pixels per point come from the plot's own vertical extent. A plot 200 points
                // high spanning screen rows 100 to 400 gives 1.5 px per point.
                double plotTopPx = window.PointsToScreenPixelsY(plotTop);
                double plotBottomPx = window.PointsToScreenPixelsY(plotTop + plotHeight);
                double pixelsPerPoint = Math.Abs(plotBottomPx - plotTopPx) / plotHeight;
                if (pixelsPerPoint <= 0d) return false;
                // This completion has no readout session and no cancel state; it acts on the
                // release point alone.
                complete = (upX, upY) =>
                {
                    EnsureAccess();
                    int dx = upX - downX;
                    int dy = upY - downY;
                    // A release within 2 px of the press on both axes counts as a click, and
                    // nothing changes.
                    if (Math.Abs(dx) < 2 && Math.Abs(dy) < 2) return;
                    try
                    {
                        var sh = Find(chartName).Item2;
                        sh.Left = originalLeft;
                        sh.Top = originalTop;
                        sh.Width = originalWidth;
                        sh.Height = originalHeight;
                        sh.Rotation = originalRotation;
                        var model = GetModel(chartName);
                        // Only a drag of the horizontal rule moves the line; for other roles the
                        // model is left as it is and only redrawn.
                        if (string.Equals(
                            selectedRole,
                            "growth-horizontal",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            // Screen pixels become points: a 30 px drag at 1.5 px per point is 20
                            // points, which AnnotationLinePercentAfterVerticalDrag turns into a
                            // new height percentage.
                            double pointDelta = dy / pixelsPerPoint;
                            float pct =
                                (float)ClusteredColumnLayout.AnnotationLinePercentAfterVerticalDrag(
                                    plotTop, plotHeight, originalLineY, pointDelta);
                            if (feature.StartsWith("cagr:", StringComparison.OrdinalIgnoreCase))
                            {
                                // The index is checked against the model read now, since an arrow
                                // may have been deleted after the press.
                                if (model.CagrArrows == null ||
                                    annotationIndex < 0 ||
                                    annotationIndex >= model.CagrArrows.Count)
                                { return; }
                                model.CagrArrows[annotationIndex].LineHeightPct = pct;
                                // The level is reset to 0 alongside the explicit percentage for
                                // the edited arrow.
                                model.CagrArrows[annotationIndex].LineHeightLevel = 0;
                            }
                            else
                            {
                                if (model.TotalGrowthArrows == null ||
                                    annotationIndex < 0 ||
                                    annotationIndex >= model.TotalGrowthArrows.Count)
                                { return; }
                                model.TotalGrowthArrows[annotationIndex].LineHeightPct = pct;
                                model.TotalGrowthArrows[annotationIndex].LineHeightLevel = 0;
                            }
                        }
                        // Runs for any dragged role, so a drag on the arrow body still repaints
                        // the chart.
                        Redraw(chartName, model, false);
                    }
                    catch (Exception ex)
                    { Log.Error("CompleteGrowthAnnotationDrag", ex); }
                };
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("TryPrepareGrowthAnnotationDrag", ex);
                return false;
            }
        }

        /// <summary>
        /// Convenience overload that discards the fall-through flag.
        /// </summary>
        public bool TryPrepareAnnotationDrag(
            double cursorPxX, double cursorPxY, out Action<int, int> complete)
        { return TryPrepareAnnotationDrag(cursorPxX, cursorPxY, out complete, out _); }

        /// <summary>
        /// Tries each kind of drag in a fixed order: growth endpoint, growth annotation, value
        /// line, level difference, Gantt date. The first that prepares wins, and later kinds are
        /// not tried. clickFallsThrough is true whenever a drag was prepared and false otherwise.
        /// </summary>
        public bool TryPrepareAnnotationDrag(
            double cursorPxX,
            double cursorPxY,
            out Action<int, int> complete,
            out bool clickFallsThrough)
        {
            clickFallsThrough = false;
            if (TryPrepareGrowthEndpointDrag(cursorPxX, cursorPxY, out complete))
            { clickFallsThrough = true; return true; }
            if (TryPrepareGrowthAnnotationDrag(cursorPxX, cursorPxY, out complete))
            { clickFallsThrough = true; return true; }
            if (TryPrepareValueLineDrag(cursorPxX, cursorPxY, out complete))
            { clickFallsThrough = true; return true; }
            if (TryPrepareLevelDifferenceDrag(cursorPxX, cursorPxY, out complete))
            { clickFallsThrough = true; return true; }
            if (TryPrepareGanttDateDrag(cursorPxX, cursorPxY, out complete))
            { clickFallsThrough = true; return true; }
            return false;
        }

        /// <summary>
        /// Prepares a drag on a Gantt chart. A span edge or the whole span shifts its dates, a
        /// timescale handle stretches the range, and a point moves its date. Where the row tags
        /// allow it, a vertical drag also moves the item to another row. Scales and row geometry
        /// are captured at press time for the live ghost and for the commit.
        /// </summary>
        private bool TryPrepareGanttDateDrag(
            double cursorPxX, double cursorPxY, out Action<int, int> complete)
        {
            complete = null;
            if (!TryResolveChartAndFeatureAtCursor(
                    cursorPxX, cursorPxY, out var chart, out var chartModel, out string feature)
                || chartModel == null || chartModel.Type != BriritoChartType.Gantt)
            { return false; }

            // A handle shown by the overlay may be hot even where the resolved feature differs, so
            // either source can qualify the press.
            string handleFeature = GanttRangeHandleOverlay.HotFeatureAt(cursorPxX, cursorPxY);
            if (string.IsNullOrEmpty(feature) && string.IsNullOrEmpty(handleFeature)) return false;

            try
            {
                var window = _app.ActiveWindow;
                if (window == null) return false;

                Microsoft.Office.Interop.PowerPoint.Shape handleShape = null;
                var target = GanttDragTarget.SpanStart;
                double bestPriority = double.MaxValue;
                bool hotZone = false;
                string matchedFeature = null;

                foreach (Microsoft.Office.Interop.PowerPoint.Shape child in chart.GroupItems)
                {
                    // Only children whose SIMPLLROLE parses as a Gantt drag target take part.
                    if (!GanttDragMath.TryParseRole(GetShapeTag(child, "SIMPLLROLE"), out var childTarget))
                    { continue; }

                    // RangeStart and RangeEnd are the timescale handles. SpanMove is the body of
                    // the span and is never treated as a shown handle.
                    bool isRangeHandle =
                        childTarget == GanttDragTarget.RangeStart ||
                        childTarget == GanttDragTarget.RangeEnd;
                    bool isSpanMove = childTarget == GanttDragTarget.SpanMove;
                    string childFeature = GetFeatTag(child);
                    if (string.IsNullOrEmpty(childFeature)) continue;

                    // A child matches as a shown handle when it is not a span body and belongs to
                    // the overlay's hot feature; otherwise it must belong to the resolved feature.
                    bool handleMatch = !isSpanMove && string.Equals(childFeature, handleFeature, StringComparison.OrdinalIgnoreCase);
                    if (!handleMatch && !string.Equals(childFeature, feature, StringComparison.OrdinalIgnoreCase)) continue;

                    // Once a shown handle is under the pointer, only other shown handles compete.
                    if (hotZone && !handleMatch) continue;

                    double left = window.PointsToScreenPixelsX(child.Left);
                    double right = window.PointsToScreenPixelsX(child.Left + child.Width);
                    double top = window.PointsToScreenPixelsY(child.Top);
                    double bottom = window.PointsToScreenPixelsY(child.Top + child.Height);

                    // Span bodies need a plain hit inside their box, timescale handles use the
                    // overlay's hot zone, and every other handle uses the circular hot zone.
                    bool accepted = isSpanMove
                        ? ChartInteractionHitTest.Contains(cursorPxX, cursorPxY, left, top, right, bottom)
                        : isRangeHandle
                            ? GanttRangeHandleOverlay.IsWithinHotZone(cursorPxX, cursorPxY, left, top, right, bottom)
                            : GanttRangeHandleOverlay.IsWithinCircleHotZone(cursorPxX, cursorPxY, left, top, right, bottom);
                    if (!accepted) continue;

                    double priority = Math.Max(1, Math.Abs(right - left)) * Math.Max(1, Math.Abs(bottom - top));
                    // The first shown-handle hit replaces any earlier plain hit regardless of
                    // area. Within the same class, the smaller area wins.
                    if (hotZone != handleMatch || priority < bestPriority)
                    {
                        handleShape = child;
                        target = childTarget;
                        matchedFeature = childFeature;
                        bestPriority = priority;
                        hotZone = handleMatch;
                    }
                }

                if (handleShape == null) return false;
                // From here on, the feature of the chosen child drives binding and commit, which
                // may be the overlay's feature rather than the one resolved under the cursor.
                feature = matchedFeature;

                // Plot left and width in points come from tags on the chosen handle; a
                // non-positive width refuses the drag.
                if (!TryReadFloatTag(handleShape, "SIMPLLPLOTL", out float plotLeftPt) ||
                    !TryReadFloatTag(handleShape, "SIMPLLPLOTW", out float plotWidthPt) ||
                    plotWidthPt <= 0f)
                { return false; }
                if (!GanttPlot.TryBuildTimeline(chartModel, out var timeline)) return false;

                // Points per visible day: a plot 600 points wide showing 120 days gives 5 points
                // per day. The day count is floored at 1 to avoid dividing by zero.
                double pointsPerUnit = plotWidthPt / Math.Max(timeline.VisibleDayCount, 1);
                // The binding fixes what the drag edits, including the dates in its context and
                // the optional row, before any preview is drawn.
                if (!GanttDateDrag.TryBind(
                        chartModel, feature, target, timeline, pointsPerUnit,
                        out var binding))
                { return false; }

                // The horizontal scale comes from the plot's own extent; the vertical scale
                // is measured separately so row moves use the same screen map.
                var screenPlotLeft = window.PointsToScreenPixelsX(plotLeftPt);
                // Example: a plot 600 points wide spanning screen columns 300 to 1200 gives 1.5 px
                // per point. NaN, infinite or non-positive results refuse the drag.
                var screenPlotRight = window.PointsToScreenPixelsX(plotLeftPt + plotWidthPt);
                double pixelsPerPoint = Math.Abs(screenPlotRight - screenPlotLeft) / plotWidthPt;
                if (double.IsNaN(pixelsPerPoint) || double.IsInfinity(pixelsPerPoint) || pixelsPerPoint <= 0d)
                { return false; }
                // The vertical scale is sampled over 100 points from the top of the slide, and
                // falls back to the horizontal scale if that sample is degenerate.
                double screenPlotTop = window.PointsToScreenPixelsY(0f);
                double screenPlotBottom = window.PointsToScreenPixelsY(100f);
                double pixelsPerPointY = Math.Abs(screenPlotBottom - screenPlotTop) / 100d;
                if (double.IsNaN(pixelsPerPointY) || double.IsInfinity(pixelsPerPointY) || pixelsPerPointY <= 0d)
                { pixelsPerPointY = pixelsPerPoint; }

                // Row indices listed in visual slot order; row moves step through this list.
                var rowsInSlotOrder = GanttRowDrag.ParseRows(GetShapeTag(handleShape, "SIMPLLROWS"));
                if (!TryReadFloatTag(handleShape, "SIMPLLSLOTH", out float slotHeightPts))
                    slotHeightPts = 0f;
                // A row move needs a bound row, a positive slot height and a row list that
                // contains that row. Otherwise only dates change.
                bool canChangeRow = binding.Row.HasValue && slotHeightPts > 0f &&
                    rowsInSlotOrder.Count > 0 && rowsInSlotOrder.Contains(binding.Row.Value);

                // The ghost keeps the handle's screen height; its half-width pads point ghosts so
                // they stay as wide as the handle.
                var handleTopPx = window.PointsToScreenPixelsY(handleShape.Top);
                var handleBottomPx = window.PointsToScreenPixelsY(handleShape.Top + handleShape.Height);
                double handleHalfWidthPx =
                    Math.Abs(
                        window.PointsToScreenPixelsX(handleShape.Left + handleShape.Width) -
                        window.PointsToScreenPixelsX(handleShape.Left)) / 2d;

                string chartName = chart.Name;
                float originalLeft = chart.Left, originalTop = chart.Top;
                float originalWidth = chart.Width, originalHeight = chart.Height;
                float originalRotation = chart.Rotation;
                int downX = (int)Math.Round(cursorPxX);
                int downY = (int)Math.Round(cursorPxY);

                // Stretching the timescale shows no span preview.
                bool stretchingTimescale = target == GanttDragTarget.RangeStart ||
                                           target == GanttDragTarget.RangeEnd;

                GanttRangeHandleOverlay.BeginDrag();
                // Any open feature panel is closed when a timescale handle is grabbed.
                if (stretchingTimescale) FeaturePanels.CloseCurrent();
                // The readout converts the pixel offset from the press into points before
                // GanttDateDrag formats it as text.
                var session = GanttDragReadout.Begin(
                    downX,
                    moveX => GanttDateDrag.ReadoutText(
                        binding, (moveX - downX) / pixelsPerPoint),
                    (movedX, movedY) =>
                    {
                        // Timescale stretches draw no ghost span, per the note above.
                        if (stretchingTimescale) return;

                        double previewDeltaPoints = (movedX - downX) / pixelsPerPoint;
                        // The dragged edge's new date, in timeline units.
                        double previewStart = timeline.Units(
                            GanttDragMath.Resolve(binding.Context, previewDeltaPoints));

                        // Defaults for SpanStart: the start follows the drag and the end stays at
                        // the pinned opposite date.
                        double previewDeltaUnitsX = previewStart;
                        double previewDeltaUnitsXEnd = timeline.Units(binding.Context.Opposite);
                        switch (target)
                        {
                            case GanttDragTarget.SpanStart:
                                break; // start slides; finish is the pinned opposite
                            // For SpanEnd the roles swap: the start is pinned at the opposite date
                            // and the end follows the drag.
                            case GanttDragTarget.SpanEnd:
                                previewDeltaUnitsX = previewDeltaUnitsXEnd;
                                previewDeltaUnitsXEnd =
                                    timeline.Units(GanttDragMath.Resolve(binding.Context, previewDeltaPoints));
                                break;
                            default:
                                // A span move shifts both dates together. Any other target, such
                                // as a point, collapses to a zero-width ghost at the dragged date.
                                if (target == GanttDragTarget.SpanMove)
                                {
                                    GanttDragMath.ResolveSpan(
                                        binding.Context, previewDeltaPoints,
                                        out DateTime previewStartDate, out DateTime previewEndDate);
                                    previewDeltaUnitsX = timeline.Units(previewStartDate);
                                    previewDeltaUnitsXEnd = timeline.Units(previewEndDate);
                                }
                                else
                                {
                                    previewDeltaUnitsX = previewStart;
                                    previewDeltaUnitsXEnd = previewStart;
                                }
                                break;
                        }

                        // Timeline units become screen pixels: 10 units at 5 points per unit and
                        // 1.5 px per point, from a plot left of 200 px, gives 275 px. Min and Max
                        // keep left less than or equal to right for reversed spans.
                        double ghostLeftPx = screenPlotLeft +
                            Math.Min(previewDeltaUnitsX, previewDeltaUnitsXEnd) * pointsPerUnit * pixelsPerPoint;
                        double ghostRightPx = screenPlotLeft +
                            Math.Max(previewDeltaUnitsX, previewDeltaUnitsXEnd) * pointsPerUnit * pixelsPerPoint;
                        // A point ghost is widened by half the handle's width on each side so it
                        // matches the handle on screen.
                        if (target == GanttDragTarget.Point)
                        { ghostLeftPx -= handleHalfWidthPx; ghostRightPx += handleHalfWidthPx; }

                        // A row move shifts the preview by whole row slots.
                        double shiftY = 0d;
                        if (canChangeRow)
                        {
                            // Vertical travel in points becomes a candidate row, and the ghost
                            // shifts by the change in slot index times the slot height in pixels.
                            // Moving two slots down with 20-point slots at 1.5 px per point gives
                            // a 60 px shift.
                            int candidate = GanttRowDrag.RowAfterDrag(
                                rowsInSlotOrder, binding.Row.Value, (movedY - downY) / pixelsPerPointY,
                                slotHeightPts);
                            shiftY = (rowsInSlotOrder.IndexOf(candidate) -
                                      rowsInSlotOrder.IndexOf(binding.Row.Value)) *
                                     slotHeightPts * pixelsPerPointY;
                        }

                        GanttRangeHandleOverlay.ShowPreview(
                            ghostLeftPx, handleTopPx + shiftY,
                            ghostRightPx, handleBottomPx + shiftY);
                    });

            complete = (upX, upY) =>
            {
                // Cancelled is read before End, as in the other drags.
                bool cancelled = session.Cancelled;
                session.End();
                try
                {
                    if (cancelled) return;
                    EnsureAccess();
                    try
                    {
                        // The group's frame is written back to its press-time values before the
                        // model change is committed.
                        var sh = Find(chartName).Item2;
                        sh.Left = originalLeft;
                        sh.Top = originalTop;
                        sh.Width = originalWidth;
                        sh.Height = originalHeight;
                        sh.Rotation = originalRotation;

                        var m = GetModel(chartName);
                        // The date commit and the row commit are independent, so one drag can
                        // change both; the row commit runs only when a row move was possible.
                        bool changed = GanttDateDrag.TryCommit(m, feature, binding, (upX - downX) / pixelsPerPoint, out _);
                        bool movedRow = canChangeRow && GanttDateDrag.TryCommitRow(
                            m, feature, binding, rowsInSlotOrder, slotHeightPts, (upY - downY) / pixelsPerPointY, out _);
                        // Neither change means no redraw and no new undo entry.
                        if (!changed && !movedRow) return;
                        Redraw(chartName, m, false);
                        // Show the handles again on the repainted shapes: the timescale
                        // pair after a stretch, otherwise the span pair or the point handle.
                        if (stretchingTimescale)
                            TryShowGanttRangeHandles(chartName, feature, m);
                        else if (!TryShowGanttSpanHandles(chartName, feature, m))
                            TryShowGanttPointHandle(chartName, feature, m);
                    }
                    catch (Exception ex) { Log.Error("CompleteGanttDateDrag", ex); }
                }
                finally { GanttRangeHandleOverlay.EndDrag(); }
            };
            return true;
            }
            catch (Exception ex)
            {
                Log.Error("TryPrepareGanttDateDrag", ex);
                complete = null;
                return false;
            }
        }

        /// <summary>
        /// The value line: dragging the line slides its level along the value axis;
        /// dragging its label moves the label to the end it is dropped at.
        /// </summary>
        private bool TryPrepareValueLineDrag(
            double cursorPxX, double cursorPxY, out Action<int, int> complete)
        {
            // Prepares a drag on a value line. Dragging the line moves its level along the value
            // axis, snapped to stops or rounded. Dragging its label flips the label to whichever
            // end of the line it is dropped at. The axis map is read from the rule shape's tag.
            complete = null;
            if (!TryResolveChartAndFeatureAtCursor(
                    cursorPxX, cursorPxY, out var chart, out var model, out string clickedFeature))
            { return false; }
            // A press on the label and a press on the line lead to different drags, so which one
            // it was is recorded first.
            bool onLabel = ChartInteractionPolicy.IsValueLineLabelFeature(clickedFeature);
            if (!onLabel && !ChartInteractionPolicy.IsValueLineFeature(clickedFeature))
            { return false; }
            // Both label and line presses are mapped to the line's own feature, whose numeric
            // suffix indexes ValueLineAnnotations.
            string rawFeature = ChartInteractionPolicy.ValueLineFeatureFor(clickedFeature);
            if (rawFeature == null ||
                !ChartInteractionPolicy.TryParseValueLineFeature(rawFeature, out int index))
            { return false; }
            try
            {
                var window = _app.ActiveWindow;
                if (window == null) return false;
                var annotations = model?.ValueLineAnnotations;
                // An index outside the press-time model's list refuses the drag.
                if (annotations == null || index < 0 || index >= annotations.Count) return false;
                var line = annotations[index];

                Microsoft.Office.Interop.PowerPoint.Shape caught = null;
                // The first child tagged as this line's rule supplies both the axis map and the
                // span across the chart.
                foreach (Microsoft.Office.Interop.PowerPoint.Shape child in chart.GroupItems)
                {
                    if (!string.Equals(GetFeatTag(child), rawFeature, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!string.Equals(
                        GetShapeTag(child, "SIMPLLROLE"), "value-line-rule", StringComparison.OrdinalIgnoreCase))
                    { continue; }
                    caught = child;
                    break;
                }
                if (caught == null) return false;
                // Without a parseable axis map there is no way to convert pixels to values, so the
                // drag is refused.
                if (!ValueLineAxisMap.TryParse(GetShapeTag(caught, "SIMPLLVLAXIS"), out var map))
                    return false;

                // The axis's own two screen pixels fix the conversion between points and pixels.
                double axisStartPx = map.ValueAxisIsVertical
                    ? window.PointsToScreenPixelsY((float)map.PlotStart)
                    : window.PointsToScreenPixelsX((float)map.PlotStart);
                // The screen positions of the axis's two ends fix the pixel scale, using the X or
                // the Y mapping according to the axis orientation.
                double axisEndPx = map.ValueAxisIsVertical
                    ? window.PointsToScreenPixelsY((float)(map.PlotStart + map.PlotExtent))
                    : window.PointsToScreenPixelsX((float)(map.PlotStart + map.PlotExtent));
                // A plot extent of 300 points covering 450 screen pixels gives 1.5 px per point; a
                // non-positive result refuses the drag.
                double pixelsPerPoint = Math.Abs(axisEndPx - axisStartPx) / map.PlotExtent;
                if (pixelsPerPoint <= 0d) return false;

                // Ghost endpoints on the shape's own extent across the chart.
                double spanLow, spanHigh;
                // The ghost spans the rule's own extent across the value axis: its horizontal
                // extent when the value axis is vertical, otherwise its vertical extent.
                if (map.ValueAxisIsVertical)
                {
                    spanLow = window.PointsToScreenPixelsX(caught.Left);
                    spanHigh = window.PointsToScreenPixelsX(caught.Left + caught.Width);
                }
                else
                {
                    spanLow = window.PointsToScreenPixelsY(caught.Top);
                    spanHigh = window.PointsToScreenPixelsY(caught.Top + caught.Height);
                }
                // The span is normalised so that spanLow is not greater than spanHigh.
                if (spanHigh < spanLow) { double swap = spanLow; spanLow = spanHigh; spanHigh = swap; }

                string chartName = chart.Name;
                float originalLeft = chart.Left, originalTop = chart.Top;
                float originalWidth = chart.Width, originalHeight = chart.Height;
                float originalRotation = chart.Rotation;

                int downX = (int)Math.Round(cursorPxX);
                int downY = (int)Math.Round(cursorPxY);
                // A line drag runs along the value axis; a label drag runs across it.
                bool alongY = onLabel ? !map.ValueAxisIsVertical : map.ValueAxisIsVertical;
                // The coordinate that matters for this drag, taken at the press.
                int downAlong = alongY ? downY : downX;
                // The label's own decimal places; the stop step may require more, which
                // stopDecimals records.
                int decimals = ValueLineLabel.Decimals(model, line);
                double startValue = line.Value;

                double axisMinValue = map.AxisMinValue, axisMaxValue = map.AxisMaxValue;
                // Stops come from the axis maximum; a non-positive step turns snapping off and
                // falls back to plain rounding.
                double stopStep = ValueLineStops.Step(axisMaxValue);
                int stopDecimals = stopStep > 0d
                    ? Math.Max(decimals, ValueLineStops.DecimalsNeeded(stopStep))
                    : decimals;

                // Screen pixels per point, carrying the axis's flip.
                double signedPxPerPoint = (axisEndPx - axisStartPx) / map.PlotExtent;

                // The pointer's offset along the drag axis is converted to points and added to the
                // start value's position, then mapped back to a value. At 2 px per point, a 40 px
                // drag moves the position 20 points. The result snaps to a stop when stops exist,
                // or is rounded to the label's decimals otherwise.
                Func<int, double> snapAlong = along =>
                {
                    double rawValue = map.ValueAt(
                        map.PositionOf(startValue) + (along - downAlong) / pixelsPerPoint);
                    if (stopStep > 0d)
                        return ValueLineStops.Snap(rawValue, axisMinValue, axisMaxValue);
                    // Math.Round accepts at most 15 fractional digits, hence the cap on the
                    // label's decimals.
                    return Math.Round(rawValue, Math.Min(decimals, 15), MidpointRounding.AwayFromZero);
                };

                // The end the label is dropped at, whichever way the axis runs on screen.
                Func<int, bool> labelOnLeftAt = along =>
                {
                    // The low or high end is judged against the rule's span on screen; on a
                    // horizontal value axis, the low screen end corresponds to the right side of
                    // the line.
                    bool low = ValueLineLayout.DroppedAtLowEnd(spanLow, spanHigh - spanLow, along);
                    return map.ValueAxisIsVertical ? low : !low;
                };

                // The ghost appears only once the gate opens; before that, moves are only tracked.
                var chromeGate = new DragChromeGate(downX, downY);
                // The two-axis readout form: a line drag shows the snapped level text, and a label
                // drag shows the name of the side it would drop on.
                var session = GanttDragReadout.Begin(
                    downX,
                    downY,
                    (cursorX, cursorY) =>
                    {
                        int along = alongY ? cursorY : cursorX;
                        if (!onLabel)
                            return ValueLineLabel.TextAt(model, line, snapAlong(along), stopDecimals);
                        bool labelOnLeft = labelOnLeftAt(along);
                        return ValueLineLabel.SideName(
                            map.ValueAxisIsVertical ? labelOnLeft : !labelOnLeft,
                            !map.ValueAxisIsVertical);
                    },
                    (movedX, movedY) =>
                    {
                        // The live ghost of the level being dragged.
                        if (onLabel) return;
                        try
                        {
                            // The snapped level is mapped back to a screen pixel with the signed
                            // scale, so a flipped axis places the ghost on the correct side.
                            double ghostLevel = snapAlong(alongY ? movedY : movedX);
                            double ghostPx = axisStartPx +
                                (map.PositionOf(ghostLevel) - map.PlotStart) * signedPxPerPoint;
                            ChartScreenBounds shape = ValueLineDragOverlay.Ghost(
                                map.ValueAxisIsVertical, spanLow, spanHigh, ghostPx);
                            // The first move that opens the gate begins the ghost overlay; later
                            // moves only track it.
                            if (chromeGate.Opened(movedX, movedY))
                                ValueLineDragOverlay.Begin(shape);
                            else if (chromeGate.IsOpen)
                                ValueLineDragOverlay.Track(shape);
                        }
                        catch (Exception ex) { Log.Error("ValueLineDragPreview", ex); }
                    });

                // On release the readout and the ghost are closed before anything else, so a
                // cancelled drag leaves no overlay behind.
                complete = (upX, upY) =>
                {
                    bool cancelled = session.Cancelled;
                    session.End();
                    ValueLineDragOverlay.End();
                    if (cancelled) return;
                    EnsureAccess();
                    // Only movement along the drag axis counts toward the 2 px press threshold.
                    int along = alongY ? upY : upX;
                    if (Math.Abs(along - downAlong) < 2) return; // a press is not a drag
                    try
                    {
                        var sh = Find(chartName).Item2;
                        sh.Left = originalLeft;
                        sh.Top = originalTop;
                        sh.Width = originalWidth;
                        sh.Height = originalHeight;
                        sh.Rotation = originalRotation;

                        // The model is re-read, and the index is checked against the current list,
                        // which may have shrunk since the press.
                        var m = GetModel(chartName);
                        var live = m?.ValueLineAnnotations;
                        if (live == null || index >= live.Count) return;
                        var moved = live[index];
                        if (onLabel)
                        {
                            bool labelOnLeft = labelOnLeftAt(along);
                            // Dropping the label on the side it already occupies is not a change,
                            // and no redraw happens.
                            if (moved.LabelOnLeft == labelOnLeft) return;
                            moved.LabelOnLeft = labelOnLeft;
                        }
                        else
                        {
                            double newValue = snapAlong(along);
                            // An unchanged snapped value skips the redraw.
                            if (moved.Value == newValue) return;
                            moved.Value = newValue;
                            // When stops need more decimals than the label had, the label keeps
                            // the finer precision so the shown value matches the snapped level.
                            if (stopDecimals > decimals) moved.LabelDecimals = stopDecimals;
                            // Keeps the separate legacy value list in step with the annotations
                            // after the level changes.
                            ValueLineLevel.SyncLegacyList(m);
                        }
                        Redraw(chartName, m, false);
                    }
                    catch (Exception ex) { Log.Error("CompleteValueLineDrag", ex); }
                };
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("TryPrepareValueLineDrag", ex);
                complete = null;
                return false;
            }
        }

        /// <summary>
        /// The Level Difference Arrow: pressing and dragging the arrow on its own moves
        /// it between its two category slots; pressing and dragging the label between an
        /// arrowhead and its end-most level line moves the label to that side. Releasing
        /// over the other end simply redraws it there; fully inert until resolved.
        /// </summary>
        private bool TryPrepareLevelDifferenceDrag(
            double cursorPxX, double cursorPxY, out Action<int, int> complete)
        {
            // Prepares a drag on a level-difference arrow. A press on the arrow snaps it to the
            // nearest category slot, and a press on its label snaps to the nearest label side.
            // Targets are the centres of the rendered slot and side marker shapes, and the ghosts
            // are armed at press time.
            complete = null;
            if (!TryResolveChartAndFeatureAtCursor(
                    cursorPxX, cursorPxY, out var chart, out var model, out string clicked) ||
                model == null)
            { return false; }
            // The arrow feature is tested first; the label feature is parsed only when the press
            // was not on the arrow, and either one fills draggedArrow.
            bool arrowDrag = ChartInteractionPolicy.TryParseLevelDifferenceFeature(
                clicked, out int draggedArrow);
            bool labelDrag = !arrowDrag && ChartInteractionPolicy
                .TryParseLevelDifferenceLabelFeature(clicked, out draggedArrow);
            if (!arrowDrag && !labelDrag) return false;
            // An index with no arrow in the model refuses the drag.
            var draggedModelArrow = LevelDifferenceRules.At(model, draggedArrow);
            if (draggedModelArrow == null) return false;
            try
            {
                var window = _app.ActiveWindow;
                if (window == null) return false;

                // Both drag geometries ride on the rendered shapes — the slot lines and
                // the two labels — so the drag flies the exact marks the redraw repaints.
                var slots = new List<LevelDifferenceTarget>();
                var sides = new List<LevelDifferenceTarget>();
                ChartScreenBounds dragShape = new ChartScreenBounds();
                ChartScreenBounds labelShape = new ChartScreenBounds();
                // One pass over the group collects the dragged arrow's vertical shape and label
                // box, every slot marker, and the label-side markers that belong to this arrow.
                foreach (Microsoft.Office.Interop.PowerPoint.Shape child in chart.GroupItems)
                {
                    string role = GetShapeTag(child, "SIMPLLROLE");
                    if (string.IsNullOrEmpty(role)) continue;
                    if (string.Equals(
                        role, "difference-vertical", StringComparison.OrdinalIgnoreCase))
                    {
                        if (string.Equals(GetFeatTag(child),
                                ChartInteractionPolicy.LevelDifferenceFeatureFor(draggedArrow),
                                StringComparison.OrdinalIgnoreCase))
                        { dragShape = ScreenBounds(child, window); }
                        continue;
                    }
                    if (string.Equals(role, "difference-text", StringComparison.OrdinalIgnoreCase))
                    {
                        if (string.Equals(GetFeatTag(child),
                                ChartInteractionPolicy.LevelDifferenceLabelFeatureFor(draggedArrow),
                                StringComparison.OrdinalIgnoreCase))
                        { labelShape = ScreenBounds(child, window); }
                        continue;
                    }
                    if (LevelDifferenceDrag.TryParseSlotRole(role, out int slot))
                    {
                        var bounds = ScreenBounds(child, window);
                        // Slot targets come from every arrow's slot markers, since any category
                        // slot is a valid place to drop.
                        slots.Add(new LevelDifferenceTarget(
                            slot, (bounds.Left + bounds.Right) / 2d, (bounds.Top + bounds.Bottom) / 2d));
                        continue;
                    }
                    // Label-side markers for other arrows are skipped, so a label can only move
                    // between its own arrow's sides.
                    if (LevelDifferenceDrag.TryParseLabelSideRole(
                            role, out int labelledArrow, out var labelSide) &&
                        labelledArrow == draggedArrow)
                    {
                        var bounds = ScreenBounds(child, window);
                        sides.Add(new LevelDifferenceTarget(
                            (int)labelSide, (bounds.Left + bounds.Right) / 2d,
                            (bounds.Top + bounds.Bottom) / 2d));
                    }
                }
                // An arrow drag snaps to slots and a label drag snaps to sides; if the relevant
                // list is empty, the drag is refused.
                var targets = arrowDrag ? slots : sides;
                if (targets.Count == 0) return false;

                string chartName = chart.Name;
                float originalLeft = chart.Left, originalTop = chart.Top;
                float originalWidth = chart.Width, originalHeight = chart.Height;
                float originalRotation = chart.Rotation;
                // Only X feeds the silent session; the targets are matched with both coordinates
                // later.
                int downAlong = (int)Math.Round(cursorPxX);
                int slotCount = slots.Count;
                // The current slot is resolved against the number of slot markers found, and a
                // label starts from its current side value.
                int startSlot = (int)(arrowDrag
                    ? LevelDifferenceLayout.ResolveSlot(draggedModelArrow.ArrowSlot, slotCount)
                    : (int)draggedModelArrow.LabelSide);
                LevelDifferenceGhost partKind = arrowDrag ? LevelDifferenceGhost.Arrow
                    : LevelDifferenceGhost.Label;

                // Log why a press shows no preview, or arm the live ghost.
                var livePart = arrowDrag ? dragShape : labelShape;
                // An arrow ghost needs geometry that CanPreviewArrow accepts; a label ghost needs
                // only usable bounds.
                bool previewable = arrowDrag
                    ? LevelDifferenceDrag.CanPreviewArrow(livePart)
                    : livePart.IsUsable;
                // The ghost is drawn at every candidate position; the active one is tracked.
                Func<LevelDifferenceTarget, ChartScreenBounds> markOf = target =>
                    arrowDrag
                        ? LevelDifferenceDrag.ArrowMarkOn(dragShape, target)
                        : LevelDifferenceDrag.TextMark(
                            target.X, target.Y, labelShape.Width, labelShape.Height);
                // Without a previewable part, a log line records the part and its box and no ghost
                // is armed; the commit still works.
                if (!previewable)
                {
                    Log.Write(string.Format(CultureInfo.InvariantCulture,
                        "LevelDifference drag: no preview, part={0} box=[{1:0},{2:0},{3:0},{4:0}]",
                        arrowDrag ? "arrow" : "text",
                        livePart.Left, livePart.Top, livePart.Right, livePart.Bottom));
                }
                else
                {
                    var ghosts = new List<ChartScreenBounds>();
                    // One ghost per candidate target, listed from startSlot by Candidates; the
                    // live mark starts at the dragged part's current centre.
                    foreach (var target in LevelDifferenceDrag.Candidates(targets, startSlot))
                        ghosts.Add(markOf(target));
                    LevelDifferenceDragOverlay.Arm(
                        partKind, ghosts,
                        markOf(new LevelDifferenceTarget(
                            startSlot,
                            (livePart.Left + livePart.Right) / 2d,
                            (livePart.Top + livePart.Bottom) / 2d)));
                    Log.Write(LevelDifferenceDrag.DragLogLine(
                        model, arrowDrag, startSlot, ghosts.Count));
                }

                var chromeGate = new DragChromeGate(cursorPxX, cursorPxY);
                // The silent session shows no readout text and only drives the ghost tracking
                // below.
                var session = GanttDragReadout.BeginSilent(
                    downAlong,
                    (movedX, movedY) =>
                    {
                        // The live ghost for whichever part is being dragged. Inert until
                        // its own geometry is known so a failed resolution stays invisible.
                        if (!previewable) return;
                        if (chromeGate.Opened(movedX, movedY))
                            LevelDifferenceDragOverlay.Reveal();
                        // The ghost jumps to the nearest target, where nearness is measured
                        // differently for arrow and label drags.
                        if (LevelDifferenceDrag.TryNearest(
                                targets, movedX, movedY, arrowDrag, out var nearest))
                        { LevelDifferenceDragOverlay.Track(markOf(nearest)); }
                    });

                complete = (upX, upY) =>
                {
                    bool cancelled = session.Cancelled;
                    session.End();
                    // The drag chrome is retired before the cancel check, so it also goes away on
                    // a cancelled drag.
                    DragChrome.Retire();
                    if (cancelled) return;
                    EnsureAccess();
                    try
                    {
                        var sh = Find(chartName).Item2;
                        sh.Left = originalLeft;
                        sh.Top = originalTop;
                        sh.Width = originalWidth;
                        sh.Height = originalHeight;
                        sh.Rotation = originalRotation;
                        var m = GetModel(chartName);
                        var arrow = LevelDifferenceRules.At(m, draggedArrow);
                        // An arrow that no longer fits the current model, for example because
                        // categories were removed, is not committed.
                        if (!ChartFeatureRules.Valid(arrow, m)) return;
                        // The release point picks the target; the slot count bounds slot commits.
                        bool changed = arrowDrag
                            ? LevelDifferenceDrag.TryCommitSlot(
                                arrow, targets, upX, upY, slotCount)
                            : LevelDifferenceDrag.TryCommitLabelSide(arrow, targets, upX, upY);
                        if (!changed) return;
                        Redraw(chartName, m, false);
                    }
                    catch (Exception ex) { Log.Error("CompleteLevelDifferenceDrag", ex); }
                };
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("TryPrepareLevelDifferenceDrag", ex);
                complete = null;
                return false;
            }
        }

        /// <summary>
        /// Convenience overload that drops the hit-band flag.
        /// </summary>
        public bool TryResolveChartAndFeatureAtCursor(
            double cursorPxX,
            double cursorPxY,
            out Microsoft.Office.Interop.PowerPoint.Shape chart,
            out ChartModel model,
            out string feature)
        { return TryResolveChartAndFeatureAtCursor(
            cursorPxX, cursorPxY, out chart, out model, out feature, out _); }

        /// <summary>
        /// Finds the topmost chart, or pasted legend, under the pointer and the feature within it.
        /// A legend resolves to its owning chart's shape and model, while the feature is taken from
        /// the legend's own children. featureIsHitBand reports whether the winning child was a hit
        /// band.
        /// </summary>
        public bool TryResolveChartAndFeatureAtCursor(
            double cursorPxX,
            double cursorPxY,
            out Microsoft.Office.Interop.PowerPoint.Shape chart,
            out ChartModel model,
            out string feature,
            out bool featureIsHitBand)
        {
            // All outputs start empty so that every false return and every caught exception leaves
            // them clear.
            chart = null; model = null; feature = null; featureIsHitBand = false;
            try
            {
                var window = _app.ActiveWindow;
                Microsoft.Office.Interop.PowerPoint.Slide slide = null;
                try { slide = ActiveSlide(); } catch { }
                if (window == null || slide == null) return false;

                // Inspect every shape from the top of the z-order down, not the
                // first Selection object found.
                for (int i = slide.Shapes.Count; i >= 1; i--)
                {
                    var topLevelShape = slide.Shapes[i];
                    var tag = GetTag(topLevelShape);
                    var topModel = string.IsNullOrEmpty(tag)
                        ? null
                        : ChartModel.FromJson(tag);
                    Microsoft.Office.Interop.PowerPoint.Shape legendOwner = null;
                    // An untagged shape can still be a pasted legend whose owner chart is found by
                    // name; an owner without a readable model is skipped.
                    if (topModel == null)
                    {
                        legendOwner = LegendOwnerChartAt(slide, topLevelShape);
                        if (legendOwner == null) continue;
                        topModel = ChartModel.FromJson(GetTag(legendOwner));
                        if (topModel == null) continue;
                    }
                    var topBounds = ScreenBounds(topLevelShape, window);
                    // Only the pointer test against the top-level shape matters here; the bounds'
                    // IsUsable is not checked.
                    if (!topBounds.Contains(cursorPxX, cursorPxY)) continue;

                    // For a legend, the chart reported is its owner, but feature resolution below
                    // runs on the legend group under the pointer.
                    chart = legendOwner ?? topLevelShape;
                    model = topModel;
                    EnsureUniqueChartIdentity(chart);
                    feature = FeatureAtCursor(
                        topLevelShape,
                        window,
                        cursorPxX,
                        cursorPxY,
                        out featureIsHitBand);
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// True when the shape the pointer is over is a rendered legend box and the
        /// pointer is within its legend frame, in screen pixels.
        /// </summary>
        public bool IsLegendBoxAtCursor(double cursorPxX, double cursorPxY)
        {
            // A legend box counts only when the topmost chart or legend under the pointer is a
            // legend and the pointer is inside its surface's frame.
            try
            {
                var window = _app.ActiveWindow;
                Microsoft.Office.Interop.PowerPoint.Slide slide = null;
                try { slide = ActiveSlide(); } catch { }
                if (window == null || slide == null) return false;

                for (int i = slide.Shapes.Count; i >= 1; i--)
                {
                    var shape = slide.Shapes[i];
                    // Chart groups and legend shapes both stop the search, so a chart lying over a
                    // legend hides it.
                    bool isLegend = LegendShapeService.IsLegendShape(shape);
                    if (!isLegend)
                    {
                        string tag = GetTag(shape);
                        if (string.IsNullOrEmpty(tag) ||
                            ChartModel.FromJson(tag) == null) continue;
                    }
                    var shapeBounds = ScreenBounds(shape, window);
                    if (!shapeBounds.IsUsable ||
                        !shapeBounds.Contains(cursorPxX, cursorPxY)) continue;
                    // The topmost hit is a chart, not a legend, so the answer is false without
                    // looking further down.
                    if (!isLegend) return false;
                    // Only the legend-surface child decides; a legend without one never counts.
                    var legendGroup = shape.GroupItems;
                    // The first legend-surface child decides the result.
                    for (int j = 1; j <= legendGroup.Count; j++)
                    {
                        var child = legendGroup[j];
                        if (!IsLegendSurface(child)) continue;
                        var surfaceBounds = ScreenBounds(child, window);
                        return ChartInteractionPolicy.IsWithinLegendFrame(
                            cursorPxX, cursorPxY,
                            surfaceBounds.Left, surfaceBounds.Top,
                            surfaceBounds.Right, surfaceBounds.Bottom);
                    }
                    return false;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The CHART a legend box belongs to, for a legend shape under the pointer. A
        /// pasted legend arrives detached from its chart, so the caller answers for
        /// the legend with the chart it names.
        /// </summary>
        private static Microsoft.Office.Interop.PowerPoint.Shape LegendOwnerChartAt(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            Microsoft.Office.Interop.PowerPoint.Shape candidate)
        {
            // Looks up the chart that a legend names by matching shape names on the same slide,
            // without regard to case. The first match decides: if it has no model tag, the answer
            // is null.
            string owner = LegendShapeService.OwnerOf(candidate);
            if (string.IsNullOrEmpty(owner)) return null;
            try
            {
                foreach (Microsoft.Office.Interop.PowerPoint.Shape scanned in slide.Shapes)
                {
                    if (!string.Equals(
                            scanned.Name, owner, StringComparison.OrdinalIgnoreCase))
                        continue;
                    return string.IsNullOrEmpty(GetTag(scanned)) ? null : scanned;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Maps a shape's frame corners through the window's points-to-pixels conversion; the
        /// result is in screen pixels.
        /// </summary>
        private static ChartScreenBounds ScreenBounds(
            Microsoft.Office.Interop.PowerPoint.Shape shape,
            Microsoft.Office.Interop.PowerPoint.DocumentWindow window)
        {
            return new ChartScreenBounds(
                        window.PointsToScreenPixelsX(shape.Left),
                        window.PointsToScreenPixelsY(shape.Top),
                        window.PointsToScreenPixelsX(shape.Left + shape.Width),
                        window.PointsToScreenPixelsY(shape.Top + shape.Height));
        }

        /// <summary>
        /// Screen bounds of the chart group itself; false when the chart is missing, there is no
        /// window, or the bounds are unusable.
        /// </summary>
        public bool TryGetChartScreenBounds(string chartName, out ChartScreenBounds bounds)
        {
            bounds = default;
            try
            {
                var chart = Find(chartName).Item2;
                var window = _app.ActiveWindow;
                if (chart == null || window == null) return false;
                bounds = ScreenBounds(chart, window);
                return bounds.IsUsable;
            }
            catch { bounds = default; }
            return false;
        }

        /// <summary>
        /// Screen bounds of the detached legend group that belongs to the chart, found by the
        /// chart's name on the chart's own slide.
        /// </summary>
        public bool TryGetLegendScreenBounds(string chartName, out ChartScreenBounds bounds)
        {
            bounds = default;
            if (string.IsNullOrEmpty(chartName)) return false;
            try
            {
                var slide = Find(chartName).Item1;
                var window = _app.ActiveWindow;
                if (slide == null || window == null) return false;
                var legend = LegendShapeService.Find(slide, chartName);
                if (legend == null) return false;
                // The grouped shape's Left/Width track its contents, so the frame
                // covers exactly the rendered legend.
                bounds = ScreenBounds(legend, window);
                return bounds.IsUsable;
            }
            catch { bounds = default; }
            return false;
        }

        /// <summary>
        /// Bounds of the first child tagged with the feature. Legend features fall back to the
        /// detached legend group when the chart group has no such child.
        /// </summary>
        public bool TryGetFeatureBounds(
            string chartName, string feature, out ChartScreenBounds bounds)
        {
            bounds = default;
            if (string.IsNullOrWhiteSpace(feature)) return false;
            try
            {
                var (slide, chart) = Find(chartName);
                var window = _app.ActiveWindow;
                if (chart == null || window == null) return false;
                if (TryFeatureBoundsIn(chart, feature, window, out bounds)) return true;
                // A pasted legend parks its labels in a group outside the chart group;
                // its own feature never answers from the chart's group alone.
                return ChartInteractionPolicy.IsLegendFeature(feature) &&
                    TryFeatureBoundsIn(LegendShapeService.Find(slide, chartName), feature, window, out bounds);
            }
            catch { bounds = default; }
            return false;
        }

        /// <summary>
        /// Scans the group in index order; the first child with the feature tag decides, and its
        /// bounds go through FeatureBounds, so the result is padded and possibly merged with other
        /// shapes of the same row.
        /// </summary>
        private static bool TryFeatureBoundsIn(
            Microsoft.Office.Interop.PowerPoint.Shape group,
            string feature,
            Microsoft.Office.Interop.PowerPoint.DocumentWindow window,
            out ChartScreenBounds bounds)
        {
            bounds = default;
            if (group == null) return false;
            try
            {
                Microsoft.Office.Interop.PowerPoint.GroupShapes collection = group.GroupItems;
                for (int index = 1; index <= collection.Count; index++)
                {
                    var shape = collection[index];
                    if (string.Equals(
                        GetFeatTag(shape), feature, StringComparison.OrdinalIgnoreCase))
                    {
                        bounds = FeatureBounds(group, shape, feature, window);
                        return bounds.IsUsable;
                    }
                }
            }
            catch { bounds = default; }
            return false;
        }

        /// <summary>
        /// Bounds of the timescale handle pair, one at each end, for a Gantt feature.
        /// </summary>
        public bool TryGetGanttRangeHandles(
            string chartName,
            string feature,
            out ChartScreenBounds band,
            out ChartScreenBounds start,
            out ChartScreenBounds end)
        {
            return TryGetGanttHandlePair(
                chartName, feature, GanttDragTarget.RangeStart, GanttDragTarget.RangeEnd,
                out band, out start, out end);
        }

        // The handle pair tagged with the given roles for one feature. The band is the
        // feature's hit band or, without one, the union of both handles. When both
        // roles are the same, the single handle answers for both ends.
        private bool TryGetGanttHandlePair(
            string chartName,
            string feature,
            GanttDragTarget startRole,
            GanttDragTarget endRole,
            out ChartScreenBounds band,
            out ChartScreenBounds start,
            out ChartScreenBounds end)
        {
            // All three outputs start as default so that every false return leaves them cleared.
            band = default; start = default; end = default;
            if (string.IsNullOrWhiteSpace(feature)) return false;
            try
            {
                var chart = Find(chartName).Item2;
                var window = _app.ActiveWindow;
                if (chart == null || window == null) return false;

                bool hasStart = false, hasEnd = false, hasBand = false;
                foreach (Microsoft.Office.Interop.PowerPoint.Shape child in chart.GroupItems)
                {
                    if (!string.Equals(
                        GetFeatTag(child), feature, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // A hit-band child supplies the band and is never treated as a handle.
                    if (IsHitBand(child))
                    {
                        band = ScreenBounds(child, window);
                        hasBand = true;
                        continue;
                    }
                    if (GanttDragMath.TryParseRole(
                        GetShapeTag(child, "SIMPLLROLE"), out var target))
                    {
                        if (target == startRole)
                        {
                            start = ScreenBounds(child, window);
                            hasStart = true;
                            // Passing the same role for both ends makes the single handle fill
                            // both outputs, which is how point handles use this method. If several
                            // children carry a role, the last one wins.
                            if (endRole == startRole)
                            {
                                end = start;
                                hasEnd = true;
                            }
                        }
                        else if (target == endRole)
                        {
                            end = ScreenBounds(child, window);
                            hasEnd = true;
                        }
                    }
                }
                if (!hasStart || !hasEnd) return false;
                // Without a hit band, the band is the union of the two handle boxes.
                if (!hasBand) band = ChartScreenBounds.Union(start, end);
                return start.IsUsable && end.IsUsable;
            }
            catch
            {
                band = default; start = default; end = default;
                return false;
            }
        }

        /// <summary>
        /// Shows the timescale handles with captions for the first and the last visible day. The
        /// last is EndExclusive minus one day, because the timeline's end is exclusive.
        /// </summary>
        public bool TryShowGanttRangeHandles(
            string chartName,
            string feature,
            ChartModel model)
        {
            if (!TryGetGanttRangeHandles(chartName, feature, out var band, out var start, out var end))
                return false;
            string caption = null;
            string captionDetail = null;
            try
            {
                // The caller's in-memory model is preferred over the tag, so captions reflect
                // edits that have not yet been saved.
                var chartModel = model ?? GetModel(chartName);
                if (chartModel != null &&
                    GanttPlot.TryBuildTimeline(chartModel, out var timeline))
                {
                    var weekStart = GanttTimeline.ResolveWeekStart(
                        (chartModel.GanttScale ?? new GanttScaleOptions()).WeekStartsOn);
                    caption = GanttDateFormats.Format(timeline.Start, "d MMM yyyy", weekStart);
                    captionDetail = GanttDateFormats.Format(
                        timeline.EndExclusive.AddDays(-1), "d MMM yyyy", weekStart);
                }
            }
            catch (Exception ex)
            {
                // A caption failure is logged but does not stop the handles from being shown, only
                // without captions.
                Log.Error("TryShowGanttRangeHandles", ex);
            }
            GanttRangeHandleOverlay.ShowForBand(band, start, end, feature, caption, captionDetail);
            return true;
        }

        /// <summary>
        /// Handles for a dated span: its start and end handles with date captions.
        /// Refuses — and the caller falls back to a point — when the feature is not a
        /// dated span or the chart offers no such pair.
        /// </summary>
        public bool TryShowGanttSpanHandles(
            string chartName, string feature, ChartModel model)
        {
            // Only features with readable span dates qualify, returned as OLE Automation dates
            // with a chip string; otherwise callers fall back to a point handle.
            var chartModel = model ?? GetModel(chartName);
            if (!GanttDateDrag.TryReadSpanDates(
                    chartModel, feature, out double startOa, out double endOa, out string chip))
                return false;

            if (!TryGetGanttHandlePair(
                    chartName, feature, GanttDragTarget.SpanStart, GanttDragTarget.SpanEnd,
                    out _, out var start, out var end))
                return false;

            string caption = null, startCaption = null, endCaption = null;
            try
            {
                var weekStart = GanttTimeline.ResolveWeekStart(
                    (chartModel.GanttScale ?? new GanttScaleOptions()).WeekStartsOn);
                // Both ends use the day-month-year pattern, resolved with the chart's week-start
                // setting; the caption joins them as a range.
                startCaption = GanttDateFormats.FormatOa(startOa, "d MMM yyyy", weekStart);
                endCaption = GanttDateFormats.FormatOa(endOa, "d MMM yyyy", weekStart);
                caption = GanttDateFormats.RangeOa(startOa, endOa, "d MMM yyyy", weekStart);
            }
            catch (Exception ex)
            {
                Log.Error("TryShowGanttSpanHandles", ex);
            }

            // The handles show even if formatting threw, in which case the captions stay null.
            GanttRangeHandleOverlay.ShowForSpan(start, end, feature, startCaption, endCaption, caption);
            return true;
        }

        /// <summary>
        /// The handle for a dated point, with its date caption. Features without an
        /// editable date stay inert.
        /// </summary>
        public bool TryShowGanttPointHandle(
            string chartName, string feature, ChartModel model)
        {
            // A point needs an editable date; the role string returned with it doubles as the
            // caption format below.
            var chartModel = model ?? GetModel(chartName);
            if (!GanttDateDrag.TryReadPointDate(
                    chartModel, feature, out double pointOa, out string pointRole))
                return false;

            // The same Point role is passed for both ends, so the single point handle fills the
            // start output.
            if (!TryGetGanttHandlePair(
                    chartName, feature, GanttDragTarget.Point, GanttDragTarget.Point,
                    out _, out var point, out _))
                return false;

            string caption = null;
            try
            {
                var weekStart = GanttTimeline.ResolveWeekStart(
                    (chartModel.GanttScale ?? new GanttScaleOptions()).WeekStartsOn);
                caption = GanttDateFormats.FormatOa(pointOa, pointRole, weekStart);
            }
            catch (Exception ex) { Log.Error("TryShowGanttPointHandle", ex); }

            GanttRangeHandleOverlay.ShowForPoint(point, feature, caption);
            return true;
        }

        /// <summary>
        /// Picks the feature child under the pointer for the hover frame. The highest priority
        /// wins, and ties go to the smallest area. Each child is hit-tested with its feature's
        /// padding, and the winner's bounds go through FeatureBounds.
        /// </summary>
        private static bool TryFeatureHoverBounds(
            Microsoft.Office.Interop.PowerPoint.Shape chart,
            Microsoft.Office.Interop.PowerPoint.DocumentWindow window,
            double cursorPxX,
            double cursorPxY,
            out ChartScreenBounds bounds,
            out string feature)
        {
            bounds = default;
            feature = null;
            Microsoft.Office.Interop.PowerPoint.Shape selected = null;
            // The highest priority wins; among tied priorities the smallest area wins.
            double bestArea = double.MaxValue;
            int best = int.MinValue;
            try
            {
                var children = chart.GroupItems;
                // Children are visited from last to first. Because equal priorities with equal
                // areas do not replace the current pick, the later child in group order wins such
                // ties.
                for (int index = children.Count; index >= 1; index--)
                {
                    var child = children[index];
                    string childFeature = GetFeatTag(child);
                    if (string.IsNullOrWhiteSpace(childFeature)) continue;
                    var childBounds = ScreenBounds(child, window);
                    if (!ChartInteractionHitTest.ContainsWithPadding(
                            cursorPxX, cursorPxY,
                            childBounds.Left, childBounds.Top,
                            childBounds.Right, childBounds.Bottom,
                            ChartInteractionPolicy.HitPadding(childFeature))) continue;
                    // Zero-size children count as 1 px in each direction, so their area stays
                    // positive.
                    double area = Math.Max(1, childBounds.Width)
                        * Math.Max(1, childBounds.Height);
                    int priority = CursorHitPriority(
                        child, childFeature, cursorPxX, cursorPxY,
                        childBounds.Left, childBounds.Top,
                        childBounds.Right, childBounds.Bottom);
                    // With priority 4 already chosen, a priority 3 child is skipped whatever its
                    // size; a second priority 4 child replaces it only with a strictly smaller
                    // area.
                    if (priority < best) continue;
                    if (priority == best && area >= bestArea) continue;
                    best = priority;
                    bestArea = area;
                    selected = child;
                    bounds = childBounds;
                    feature = childFeature;
                }
                if (selected == null) return false;
                // The stored bounds are replaced by the feature's full bounds, merged if the
                // feature spans several shapes.
                bounds = FeatureBounds(chart, selected, feature, window);
                return true;
            }
            catch { bounds = default; feature = null; }
            return false;
        }

        /// <summary>
        /// Screen bounds for a selected feature child. Features marked to hover as a logical group
        /// merge every child with the same feature and bounds role, and the result is then enlarged
        /// by EnsureMinimum(8, 8) and Inflate(3, 3).
        /// </summary>
        private static ChartScreenBounds FeatureBounds(
            Microsoft.Office.Interop.PowerPoint.Shape chart,
            Microsoft.Office.Interop.PowerPoint.Shape selectedChild,
            string feature,
            Microsoft.Office.Interop.PowerPoint.DocumentWindow window)
        {
            var bounds = ScreenBounds(selectedChild, window);
            // When one logical row is drawn by several stacked shapes, highlight the
            // whole row rather than only the resolved child.
            if (ChartInteractionPolicy.HoverAsLogicalGroup(feature))
            {
                // A null bounds role merges every child that carries the feature, whatever its
                // role.
                string logicalRole = ChartInteractionPolicy.BoundsRole(feature);
                bool aggregated = false;
                var union = new ChartScreenBounds();
                var children = chart.GroupItems;
                for (int index = 1; index <= children.Count; index++)
                {
                    var candidate = children[index];
                    if (!string.Equals(
                        GetFeatTag(candidate), feature, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (logicalRole != null &&
                        !string.Equals(GetShapeTag(candidate, "SIMPLLROLE"), logicalRole,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    var candidateBounds = ScreenBounds(candidate, window);
                    union = aggregated
                        ? ChartScreenBounds.Union(union, candidateBounds)
                        : candidateBounds;
                    aggregated = true;
                }
                // If nothing matched, the selected child's own bounds are kept.
                if (aggregated) bounds = union;
            }
            return bounds.EnsureMinimum(8, 8).Inflate(3, 3);
        }

        /// <summary>
        /// Same selection rule as the hover search, with ties going to the later child in group
        /// order, but it returns only the feature name and whether the winner was a hit band.
        /// Screen coordinates use Math.Abs, so frames that come out reversed still give positive
        /// areas.
        /// </summary>
        private static string FeatureAtCursor(
            Microsoft.Office.Interop.PowerPoint.Shape chart,
            Microsoft.Office.Interop.PowerPoint.DocumentWindow window,
            double cursorPxX,
            double cursorPxY,
            out bool isHitBand)
        {
            isHitBand = false;
            string match = null;
            double bestArea = double.MaxValue;
            int bestPriority = int.MinValue;
            try
            {
                var children = chart.GroupItems;
                for (int index = children.Count; index >= 1; index--)
                {
                    var child = children[index];
                    string childFeature = GetFeatTag(child);
                    if (string.IsNullOrEmpty(childFeature)) continue;
                    double left = window.PointsToScreenPixelsX(child.Left);
                    double right = window.PointsToScreenPixelsX(child.Left + child.Width);
                    double top = window.PointsToScreenPixelsY(child.Top);
                    double bottom = window.PointsToScreenPixelsY(child.Top + child.Height);
                    if (!ChartInteractionHitTest.ContainsWithPadding(
                        cursorPxX, cursorPxY, left, top, right, bottom,
                        ChartInteractionPolicy.HitPadding(childFeature))) continue;
                    double area = Math.Max(1, Math.Abs(right - left))
                        * Math.Max(1, Math.Abs(bottom - top));
                    int priority = CursorHitPriority(
                        child, childFeature, cursorPxX, cursorPxY, left, top, right, bottom);
                    if (priority < bestPriority) continue;
                    if (priority == bestPriority && area >= bestArea) continue;
                    bestArea = area;
                    bestPriority = priority;
                    match = childFeature;
                    // The flag follows the current winner, so it ends up describing the child
                    // whose feature is returned.
                    isHitBand = IsHitBand(child);
                }
            }
            catch { }
            return match;
        }

        /// <summary>
        /// The shape the user actually selected: the owner of selected text, a single
        /// selected group child, or a single selected shape.
        /// </summary>
        public static Microsoft.Office.Interop.PowerPoint.Shape SelectedShape(
            Microsoft.Office.Interop.PowerPoint.Selection sel)
        {
            // Tried in order: the shape that owns selected text, a single selected child of a
            // group, then a single selected top-level shape. Multi-shape selections return null.
            if (sel == null) return null;
            // Text selected INSIDE a shape: the owning shape is the shape, not the empty
            // ShapeRange PowerPoint reports in text edit mode.
            try
            {
                // Each attempt has its own try block, because these selection properties can throw
                // depending on the selection type; a failure moves on to the next source.
                if (sel.Type == Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionText)
                    if (sel.TextRange?.Parent is Microsoft.Office.Interop.PowerPoint.TextFrame tf &&
                        tf.Parent is Microsoft.Office.Interop.PowerPoint.Shape owner)
                        return owner;
            }
            catch { }
            try
            {
                if (sel.HasChildShapeRange && sel.ChildShapeRange.Count == 1)
                    return sel.ChildShapeRange[1];
            }
            catch { }
            try
            {
                var sr = sel.ShapeRange;
                if (sr.Count == 1) return sr[1];
            }
            catch { }
            return null;
        }

        // A shape resolves to a chart only when it, or one of its ParentGroups, carries
        // a chart tag whose model can be read. A tagged but unreadable chart gets no menu.
        private static bool TryResolveChartShape(
            Microsoft.Office.Interop.PowerPoint.Shape shape,
            out Microsoft.Office.Interop.PowerPoint.Shape chart,
            out ChartModel model)
        {
            // Walks up through ParentGroup from the shape. The first tagged shape decides: if its
            // model parses, that shape is the chart; if it does not parse, the answer is false and
            // the walk stops.
            chart = null; model = null;
            while (shape != null)
            {
                var tag = GetTag(shape);
                if (!string.IsNullOrEmpty(tag))
                {
                    var m = ChartModel.FromJson(tag);
                    if (m == null) return false;   // a BRIRITO chart, but unreadable: no menu
                    chart = shape; model = m; return true;
                }
                // ParentGroup throws for shapes that are not in a group; that ends the walk with
                // no chart.
                try { shape = shape.ParentGroup; }
                catch { shape = null; }
            }
            return false;
        }

        /// <summary>
        /// A pasted chart carries its legend on a DETACHED shape (see
        /// <see cref="LegendShapeService"/>), so the legend can be what the selection
        /// IS. From a legend shape this finds the owning chart by its name rather
        /// than by walking groups.
        /// </summary>
        private bool TryResolveChartOrLegend(
            Microsoft.Office.Interop.PowerPoint.Shape shape,
            out Microsoft.Office.Interop.PowerPoint.Shape chart,
            out ChartModel model)
        {
            // Walks up from the shape. A legend owner name sends the lookup to the named chart,
            // while a model tag hands over to TryResolveChartShape at that level.
            chart = null;
            model = null;
            var current = shape;
            while (current != null)
            {
                string owner = LegendShapeService.OwnerOf(current);
                if (!string.IsNullOrEmpty(owner))
                {
                    try
                    {
                        // Find throws for a missing owner, and the catch below turns that into
                        // false, so a legend whose chart is gone resolves to nothing.
                        var (_, ownerChart) = Find(owner);
                        var ownerModel = ChartModel.FromJson(GetTag(ownerChart));
                        if (ownerModel == null) return false;
                        chart = ownerChart;
                        model = ownerModel;
                        return true;
                    }
                    catch { return false; }
                }
                // A tagged shape is passed on to TryResolveChartShape, which parses its model.
                if (!string.IsNullOrEmpty(GetTag(current)))
                    return TryResolveChartShape(current, out chart, out model);
                try { current = current.ParentGroup; }
                catch { current = null; }
            }
            return false;
        }

        /// <summary>
        /// True when the current selection IS a pasted chart's legend shape, regardless
        /// of whether its owning chart is still resolvable.
        /// </summary>
        public bool IsLegendSelection(Microsoft.Office.Interop.PowerPoint.Selection sel)
        {
            // Walks up from the selected shape: a legend shape answers true, and the first
            // chart-tagged shape reached first answers false.
            try
            {
                var current = SelectedShape(sel);
                while (current != null)
                {
                    if (LegendShapeService.IsLegendShape(current)) return true;
                    if (!string.IsNullOrEmpty(GetTag(current))) return false;
                    try { current = current.ParentGroup; }
                    catch { return false; }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Reads the model tag through a key lookup, so ChartTagCompatibility decides which tag
        /// keys to consult.
        /// </summary>
        public static string GetTag(Microsoft.Office.Interop.PowerPoint.Shape s)
        {
            return ChartTagCompatibility.ReadModelTag(key => GetShapeTag(s, key));
        }

        /// <summary>
        /// Reads the feature tag the same way, through the compatibility reader.
        /// </summary>
        public static string GetFeatTag(Microsoft.Office.Interop.PowerPoint.Shape s)
        {
            return ChartTagCompatibility.ReadFeatureTag(key => GetShapeTag(s, key));
        }

        /// <summary>
        /// Hit bands carry the role "hit-band", compared without regard to case.
        /// </summary>
        private static bool IsHitBand(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            return string.Equals(
                GetShapeTag(shape, "SIMPLLROLE"), "hit-band", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsLegendSurface(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            return string.Equals(
                GetShapeTag(shape, "SIMPLLROLE"), "legend-surface",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any child whose role parses as a Gantt drag target counts as a drag handle.
        /// </summary>
        private static bool IsDragHandle(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            return GanttDragMath.TryParseRole(
                GetShapeTag(shape, "SIMPLLROLE"), out _);
        }

        // Drag handles outrank the features around them; a hit band never wins on its
        // own; a legend surface counts only inside its legend frame.
        private static int CursorHitPriority(
            Microsoft.Office.Interop.PowerPoint.Shape child,
            string childFeature,
            double cursorPxX,
            double cursorPxY,
            double left,
            double top,
            double right,
            double bottom)
        {
            // Checked in order: a drag handle takes the fixed handle priority, a hit band takes
            // the band priority, and a legend surface takes the frame or surface priority
            // depending on whether the pointer is inside its frame. Anything else takes the
            // feature's own priority.
            if (IsDragHandle(child)) return DragHandleHitPriority;
            if (IsHitBand(child)) return ChartInteractionPolicy.BandHitPriority;
            if (IsLegendSurface(child))
            {
                if (!ChartInteractionPolicy.IsWithinLegendFrame(
                        cursorPxX, cursorPxY, left, top, right, bottom))
                { return ChartInteractionPolicy.LegendSurfaceHitPriority; }
                return ChartInteractionPolicy.LegendFrameHitPriority;
            }
            return ChartInteractionPolicy.HitPriority(childFeature);
        }

        /// <summary>
        /// Returns null when the tag read throws, so callers treat an unreadable tag like an absent
        /// one.
        /// </summary>
        private static string GetShapeTag(Microsoft.Office.Interop.PowerPoint.Shape shape, string key)
        {
            try { return shape.Tags[key]; }
            catch { return null; }
        }

        /// <summary>
        /// Parsed with the invariant culture, so tags written with a period as the decimal
        /// separator read the same under any locale.
        /// </summary>
        private static bool TryReadFloatTag(
            Microsoft.Office.Interop.PowerPoint.Shape shape, string key, out float value)
        {
            return float.TryParse(
                GetShapeTag(shape, key),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value);
        }

        /// <summary>
        /// True when the current selection resolves to one of our feature shapes.
        /// </summary>
        public bool TryGetFeatureFromSelection(
            Microsoft.Office.Interop.PowerPoint.Selection sel,
            out string chartName,
            out string feature) { return TryGetFeatureFromSelection(sel, out chartName, out feature, out _); }

        /// <summary>Selected feature plus its current screen bounds.</summary>
        public bool TryGetFeatureFromSelection(
            Microsoft.Office.Interop.PowerPoint.Selection sel,
            out string chartName,
            out string feature,
            out ChartScreenBounds featureBounds)
        {
            chartName = null;
            feature = null;
            featureBounds = default;
            try
            {
                // As with charts, only shape and text selections can carry a feature.
                if (sel.Type != Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionShapes &&
                    sel.Type != Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionText)
                    return false;
                var sh = SelectedShape(sel);
                if (sh == null) return false;
                // The selected shape itself must carry a feature tag; selecting a plain group
                // child or the whole chart reports no feature.
                string selectedShapeFeature = GetFeatTag(sh);
                if (string.IsNullOrEmpty(selectedShapeFeature)) return false;

                var chart = sh;
                // Walks up from the selected shape until a legend owner or a chart tag is found;
                // running out of parents gives false.
                do
                {
                    // A pasted legend names its owning chart: the chart answers for it,
                    // while the bounds come from the legend group itself.
                    string legendRoot = LegendShapeService.OwnerOf(chart);
                    // Find throws for a missing owner, so an orphaned legend reports no feature.
                    // The bounds come from the legend group, not the chart.
                    if (!string.IsNullOrEmpty(legendRoot))
                    {
                        Microsoft.Office.Interop.PowerPoint.Shape legendChart;
                        try { legendChart = Find(legendRoot).Item2; }
                        catch { return false; }     // an orphan, not a selectable chart
                        chartName = legendChart.Name;
                        feature = selectedShapeFeature;
                        var legendDocWindow = _app.ActiveWindow;
                        if (legendDocWindow != null)
                            featureBounds = FeatureBounds(
                                chart, sh, selectedShapeFeature, legendDocWindow);
                        return true;
                    }
                    // A chart that is a duplicate copy is renamed before its name is returned, as
                    // in the other resolvers.
                    if (!string.IsNullOrEmpty(GetTag(chart)))
                    {
                        EnsureUniqueChartIdentity(chart);
                        chartName = chart.Name;
                        feature = selectedShapeFeature; // still a feature box
                        var docWindow = _app.ActiveWindow;
                        if (docWindow != null)
                            featureBounds = FeatureBounds(
                                chart, sh, selectedShapeFeature, docWindow);
                        return true;
                    }
                    try { chart = chart.ParentGroup; }
                    catch { return false; }
                }
                while (chart != null);
                return false;
            }
            catch { return false; }
        }

        // Toolbar buttons that toggle the chart's existing option fields.
        public void AddCagrArrow(string chartName)
        {
            // GetModel throws if the chart is missing or unreadable, so the checks below always
            // see a real model.
            var m = GetModel(chartName);
            // The message depends on the cause: the type supports the feature but 100% mode blocks
            // it, or the type does not support it at all.
            if (!ChartFeatureRules.SupportsCagr(m))
                throw new InvalidOperationException(
                    ChartFeatureRules.SupportsCagr(m.Type)
                        ? "A CAGR arrow is not available on a 100% chart, whose axis is a share of a whole rather than the data. Switch 100% off first."
                        : "CAGR arrows are drawn on column charts. Change the chart type first.");
            // The list is created on first use; the new arrow's initial placement is left to
            // NewCagrArrow.
            if (m.CagrArrows == null) m.CagrArrows = new List<CagrArrow>();
            m.CagrArrows.Add(ChartInteractionPolicy.NewCagrArrow(m));
            Redraw(chartName, m, false);
        }

        public void AddTotalGrowthArrow(string chartName)
        {
            var m = GetModel(chartName);
            if (!ChartFeatureRules.SupportsTotalGrowth(m))
                throw new InvalidOperationException(
                    ChartFeatureRules.SupportsTotalGrowth(m.Type)
                        ? "Total Growth is not available on a 100% chart, whose axis is a share of a whole rather than the data. Switch 100% off first."
                        : "Total Growth is available on column charts.");
            // Same pattern as CAGR: the list is created on demand, then the new arrow is appended
            // and the chart redrawn.
            if (m.TotalGrowthArrows == null) m.TotalGrowthArrows = new List<TotalGrowthArrow>();
            m.TotalGrowthArrows.Add(ChartInteractionPolicy.NewTotalGrowthArrow(m));
            Redraw(chartName, m, false);
        }

        public void AddValueLine(string chartName)
        {
            var m = GetModel(chartName);
            if (!ChartFeatureRules.SupportsValueLines(m))
                throw new InvalidOperationException(
                    ChartFeatureRules.SupportsValueLines(m.Type)
                        ? "Value lines are not available on a 100% chart, whose axis is a share of a whole rather than the data. Switch 100% off first."
                        : "Value lines are drawn on column, bar, waterfall, line, area and combination charts. Change the chart type first.");
            if (m.ValueLineAnnotations == null) m.ValueLineAnnotations = new List<ValueLineAnnotation>();
            m.ValueLineAnnotations.Add(ChartInteractionPolicy.NewValueLine(m));
            // Keeps the legacy value list matching the annotations before the redraw stores the
            // model.
            ValueLineLevel.SyncLegacyList(m);
            Redraw(chartName, m, false);
        }

        /// <summary>
        /// Deletes a Gantt activity row. The chart must keep at least one row, and an out-of-range
        /// row index is mapped to row 0 by ResolveRow.
        /// </summary>
        public void DeleteGanttRow(string chartName, int row)
        {
            var model = RequireGantt(chartName);
            // A chart with one row, or no series at all, refuses the delete with a message.
            if (model.Series == null || model.Series.Count <= 1)
                throw new InvalidOperationException("A Gantt chart needs at least one activity row.");
            if (!ChartDataMutation.DeleteSeries(model, ResolveRow(model, row)))
                throw new InvalidOperationException("That activity row could not be deleted.");
            Redraw(chartName, model, false);
        }

        /// <summary>
        /// Inserts a new row after the given row, copying that row's span, widened to at least one
        /// day. With three rows, the new one is named "Activity 4".
        /// </summary>
        public void AddGanttRow(string chartName, int row)
        {
            var model = RequireGantt(chartName);
            int sourceRow = ResolveRow(model, row);
            GanttRowSpan(model, sourceRow, out double start, out double end);
            int requestedIndex = sourceRow + 1;
            var series = new SeriesModel
            {
                Name = "Activity " + (model.Series.Count + 1).ToString(CultureInfo.InvariantCulture),
                Values = new List<double?> { start, VisibleEnd(start, end) }
            };
            // A refused insert throws, so no redraw happens and the model in the tag is unchanged.
            if (!ChartDataMutation.InsertSeries(model, requestedIndex, series))
                throw new InvalidOperationException("That activity row could not be added.");
            Redraw(chartName, model, false);
        }

        /// <summary>
        /// Flips the separator on one timescale tier. Nothing happens when the model has no scale
        /// settings or no tier is given.
        /// </summary>
        public void ToggleGanttTierSeparator(string chartName, GanttScaleTier? tier)
        {
            var model = RequireGantt(chartName);
            if (model.GanttScale == null || !tier.HasValue) return;
            var scale = model.GanttScale;
            bool active = ChartInteractionPolicy.IsTierSeparator(scale, tier.Value);
            ChartInteractionPolicy.SetTierSeparator(scale, tier.Value, !active);
            // A deliberate separator edit turns automatic scales off.
            scale.AutomaticScales = false;
            Redraw(chartName, model, false);
        }

        /// <summary>
        /// Flips the separator drawn below one row; ResolveRow maps an out-of-range row to row 0.
        /// </summary>
        public void ToggleGanttSeparator(string chartName, int row)
        {
            var model = RequireGantt(chartName);
            int index = ResolveRow(model, row);
            // Checked again because ResolveRow returns 0 even when there are no series.
            if (model.Series == null || index >= model.Series.Count) return;
            model.Series[index].SeparatorBelow = !model.Series[index].SeparatorBelow;
            Redraw(chartName, model, false);
        }

        /// <summary>
        /// Shows the text column if it is hidden, or hides it if it is shown.
        /// </summary>
        public void ToggleGanttTextColumn(string chartName, GanttTextColumn column)
        {
            var model = RequireGantt(chartName);
            ChartInteractionPolicy.SetTextColumnVisible(
                model, column, !ChartInteractionPolicy.IsTextColumnVisible(model, column));
            Redraw(chartName, model, false);
        }

        /// <summary>
        /// Resolve the day boundary a horizontal cursor position selects on a Gantt
        /// chart's timeline, as an OLE Automation date.
        /// </summary>
        public bool TryResolveGanttDateAtScreenX(string chartName, double cursorPxX, out double oaDate)
        {
            // Maps a screen X to a day boundary on a Gantt timeline. The plot extent comes from
            // the first child with a positive SIMPLLPLOTW, and pixels are converted to visible-day
            // units.
            oaDate = 0;
            try
            {
                var model = GetModel(chartName);
                if (model == null || model.Type != BriritoChartType.Gantt) return false;
                if (!GanttPlot.TryBuildTimeline(model, out var timeline)) return false;

                var chart = Find(chartName).Item2;
                var window = _app.ActiveWindow;
                if (chart == null || window == null) return false;

                float left = 0f, width = 0f;
                // The first child carrying both plot tags with a positive width supplies the plot
                // geometry; the loop breaks at that child.
                foreach (Microsoft.Office.Interop.PowerPoint.Shape child in chart.GroupItems)
                {
                    if (!TryReadFloatTag(child, "SIMPLLPLOTL", out left)) continue;
                    if (!TryReadFloatTag(child, "SIMPLLPLOTW", out width)) continue;
                    if (width <= 0f) continue;
                    break;
                }
                if (width <= 0f) return false;

                double screenLeft = window.PointsToScreenPixelsX(left);
                // Pixels per point from the plot's screen extent; zero, NaN or infinity refuses.
                double pixelsPerPoint = Math.Abs(
                    window.PointsToScreenPixelsX(left + width) - screenLeft) / width;
                if (pixelsPerPoint <= 0 || double.IsNaN(pixelsPerPoint) ||
                    double.IsInfinity(pixelsPerPoint)) return false;

                // Positions outside the visible timeline do not resolve.
                double units = (cursorPxX - screenLeft) / pixelsPerPoint * Math.Max(timeline.VisibleDayCount, 1) / width;
                // Example: plot left at 300 px, 1.5 px per point, 600 points wide, 120 days. A
                // cursor at 750 px is 450 px in, which is 300 points and so 60 units, giving
                // boundary index 60.
                if (units < 0 || units > timeline.VisibleDayCount) return false;
                int visibleIndex = (int)Math.Floor(units);
                // A cursor exactly on the right edge, where units equal the day count, is clamped
                // to the last boundary index instead of running past the end.
                if (visibleIndex >= timeline.VisibleDayCount) visibleIndex = timeline.VisibleDayCount - 1;
                oaDate = timeline.BoundaryDate(visibleIndex).ToOADate();
                return true;
            }
            catch (Exception ex) { Log.Error("TryResolveGanttDateAtScreenX", ex); }
            return false;
        }

        /// <summary>
        /// Insert a Gantt milestone. Given an anchor it lands on that date; without one it sits in the middle of the row's span.
        /// </summary>
        public void AddGanttMilestone(string chartName, int row, double? anchorOa = null)
        {
            // Adds a milestone on the resolved row, at the anchor date or at the midpoint of the
            // row's span, with its guide line on.
            var model = RequireGantt(chartName);
            int sourceRow = ResolveRow(model, row);
            GanttRowSpan(model, sourceRow, out double start, out double end);
            if (model.GanttMilestones == null) model.GanttMilestones = new List<GanttMilestone>();
            model.GanttMilestones.Add(new GanttMilestone
            {
                Row = sourceRow,
                Date = anchorOa ?? GanttSpanMidpoint(start, end),
                ShowLine = true
            });
            Redraw(chartName, model, false);
        }

        /// <summary>Add a ruled date range on the row; an anchor sets where the range ends.</summary>
        public void AddGanttBracket(string chartName, int row, double? anchorOa = null)
        {
            // Adds a bracket on the row. With an anchor it ends on the anchor date and keeps its
            // width; it is always at least one day wide.
            var model = RequireGantt(chartName);
            int sourceRow = ResolveRow(model, row);
            GanttRowSpan(model, sourceRow, out double start, out double end);
            AnchorSpanEnd(anchorOa, ref start, ref end);
            if (model.GanttBrackets == null) model.GanttBrackets = new List<GanttBracket>();
            model.GanttBrackets.Add(new GanttBracket
            {
                Row = sourceRow,
                Start = start,
                End = VisibleEnd(start, end)
            });
            Redraw(chartName, model, false);
        }

        /// <summary>Add a translucent date range behind the rows.</summary>
        public void AddGanttShade(string chartName, int row, double? anchorOa = null)
        {
            // Adds a shade over the row's span. Shades carry no row, so the row only supplies the
            // dates.
            var model = RequireGantt(chartName);
            GanttRowSpan(model, ResolveRow(model, row), out double start, out double end);
            AnchorSpanEnd(anchorOa, ref start, ref end);
            if (model.GanttShades == null) model.GanttShades = new List<GanttShade>();
            model.GanttShades.Add(new GanttShade
            {
                Start = start,
                End = VisibleEnd(start, end),
                Color = NewGanttShadeColor
            });
            Redraw(chartName, model, false);
        }

        /// <summary>Add a thick bar in the row; an anchor sets where the bar ends.</summary>
        public void AddGanttBar(string chartName, int row, double? anchorOa = null)
        {
            // Adds a bar over the row's span with the default colour and a thickness of 10.
            var model = RequireGantt(chartName);
            int sourceRow = ResolveRow(model, row);
            GanttRowSpan(model, sourceRow, out double start, out double end);
            AnchorSpanEnd(anchorOa, ref start, ref end);
            if (model.GanttBars == null) model.GanttBars = new List<GanttBar>();
            model.GanttBars.Add(new GanttBar
            {
                Row = sourceRow,
                Start = start,
                End = VisibleEnd(start, end),
                Color = NewGanttBarColor,
                Thickness = 10f
            });
            Redraw(chartName, model, false);
        }

        /// <summary>
        /// Midpoint floored to a whole day: start 100 and end 105 give 102.5, which becomes 102. An
        /// empty or reversed span gives the start.
        /// </summary>
        private static double GanttSpanMidpoint(double start, double end)
        {
            if (end <= start) return start;
            return Math.Floor(start + (end - start) / 2d);
        }

        private ChartModel RequireGantt(string chartName)
        {
            EnsureAccess();
            var model = GetModel(chartName);
            // Missing or unreadable charts have already thrown in GetModel; non-Gantt charts
            // refuse here.
            if (model.Type != BriritoChartType.Gantt)
                throw new InvalidOperationException("Row annotations are available on Gantt charts.");
            return model;
        }

        /// <summary>
        /// Out-of-range rows, including negative ones, resolve to row 0 rather than throwing, so
        /// row commands act on the first row.
        /// </summary>
        private static int ResolveRow(ChartModel model, int row)
        {
            if (model?.Series == null || row < 0 || row >= model.Series.Count) return 0;
            return row;
        }

        /// <summary>
        /// Reads a row's start and end dates from the first two series values. A missing start
        /// falls back to today, a missing end falls back to the start, and reversed values are
        /// swapped.
        /// </summary>
        private static void GanttRowSpan(ChartModel model, int row, out double start, out double end)
        {
            start = DateTime.Today.ToOADate();
            end = start;
            var values = model?.Series != null && row >= 0 && row < model.Series.Count
                ? model.Series[row].Values
                : null;
            if (values != null)
            {
                if (values.Count > 0 && values[0].HasValue) start = values[0].Value;
                end = values.Count > 1 && values[1].HasValue ? values[1].Value : start;
            }
            if (end < start) { double swap = start; start = end; end = swap; }
        }

        // A span shorter than one day would draw with no width, so it is widened
        // to one day.
        private static double VisibleEnd(double start, double end)
        {
            // Example: start 100 and end 100.5 are less than a day apart, so the end becomes 101.
            return end - start < 1d ? start + 1d : end;
        }

        // An anchored span ends on the anchor date and keeps its width.
        private static void AnchorSpanEnd(double? anchorOa, ref double start, ref double end)
        {
            // Example: start 100, end 110 and anchor 130 give a width of 10, so the span becomes
            // 120 to 130. A zero-width span gets a width of 1 and becomes 129 to 130.
            if (!anchorOa.HasValue) return;
            double width = Math.Max(VisibleEnd(start, end) - start, 1d);
            end = anchorOa.Value;
            start = end - width;
        }

        public void ToggleYAxis(string chartName)
        {
            var m = GetModel(chartName);
            m.ShowYAxis = !m.ShowYAxis;
            Redraw(chartName, m, false);
        }

        public void ToggleGridlines(string chartName)
        {
            var m = GetModel(chartName);
            // Chart types without gridlines refuse the toggle with a message.
            if (!ChartFeatureRules.SupportsGridlines(m.Type))
                throw new InvalidOperationException(
                    "Gridlines are not available for this chart type.");
            m.ShowGridlines = !m.ShowGridlines;
            Redraw(chartName, m, false);
        }

        /// <summary>
        /// Toggles the connectors between common segment endpoints across the data
        /// series. The toggle flips from whatever is currently active, so on a chart
        /// where connectors show by default the first click turns them off.
        /// </summary>
        public void ToggleSeriesConnectors(string chartName)
        {
            var m = GetModel(chartName);
            // A non-null reason means connectors cannot be drawn; the reason becomes the error
            // message.
            if (ChartFeatureRules.ConnectorUnsupportedReason(m) is string reason)
                throw new InvalidOperationException(reason + ".");
            // Flips from the effective state rather than the stored flag, so charts whose
            // connectors are on by default turn off on the first click.
            bool active = ChartFeatureRules.SeriesConnectorsAreActive(m);
            bool becomesOn = !active;
            m.ShowSeriesConnectors = becomesOn;
            m.ConnectorSeriesIndices = null;   // a visibility change resets selections
            Redraw(chartName, m, false);
        }

        /// <summary>
        /// Finds a chart by name, without regard to case, among shapes that carry a model tag. The
        /// active slide is searched first, then every slide in order. Throws
        /// InvalidOperationException when there is no match.
        /// </summary>
        public (Microsoft.Office.Interop.PowerPoint.Slide, Microsoft.Office.Interop.PowerPoint.Shape) Find(string chartName)
        {
            var pres = _app.ActivePresentation;
            // Active slide first: the common case never scans the whole deck.
            try
            {
                // Searching the active slide can throw outside normal view; that is caught and the
                // deck-wide search runs instead.
                var active = ActiveSlide();
                foreach (Microsoft.Office.Interop.PowerPoint.Shape s in active.Shapes)
                    if (string.Equals(s.Name, chartName, StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrEmpty(GetTag(s)))
                        return (active, s);
            }
            catch { }
            // The deck-wide search may find the active slide's shapes again; the first match in
            // slide order wins.
            foreach (Microsoft.Office.Interop.PowerPoint.Slide slide in pres.Slides)
                foreach (Microsoft.Office.Interop.PowerPoint.Shape s in slide.Shapes)
                    if (string.Equals(s.Name, chartName, StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrEmpty(GetTag(s)))
                        return (slide, s);
            throw new InvalidOperationException("Chart '" + chartName + "' was not found (was it deleted?).");
        }

        /// <summary>
        /// Renames a chart that shares its name with an earlier chart in the deck, counting every
        /// tagged shape in slide and shape order, so that Find by name points at one chart. The
        /// legend is re-pointed to the new name.
        /// </summary>
        private void EnsureUniqueChartIdentity(Microsoft.Office.Interop.PowerPoint.Shape chart)
        {
            if (chart == null || string.IsNullOrEmpty(GetTag(chart))) return;
            try
            {
                var presentation = _app.ActivePresentation;
                var slide = (Microsoft.Office.Interop.PowerPoint.Slide)chart.Parent;
                int slideId = slide.SlideID;
                int shapeId = chart.Id;
                // position counts tagged shapes across the whole deck. matches records the
                // positions whose names equal this chart's, and selected is this chart's own
                // position, found by slide ID and shape ID.
                int position = 0, selected = -1;
                var matches = new List<int>();
                var names = new List<string>();
                foreach (Microsoft.Office.Interop.PowerPoint.Slide candidate in presentation.Slides)
                {
                    foreach (Microsoft.Office.Interop.PowerPoint.Shape shape in candidate.Shapes)
                    {
                        if (string.IsNullOrEmpty(GetTag(shape))) continue;
                        names.Add(shape.Name);
                        if (string.Equals(shape.Name, chart.Name, StringComparison.OrdinalIgnoreCase))
                            matches.Add(position);
                        if (candidate.SlideID == slideId && shape.Id == shapeId) selected = position;
                        position++;
                    }
                }
                // Nothing changes unless this chart was found and IsLaterDuplicate rules its
                // position a later duplicate; the first holder of a name keeps it.
                if (selected < 0 || !ChartNameDisambiguation.IsLaterDuplicate(selected, matches))
                    return;
                string oldName = chart.Name;
                // The new name is made unique against every chart name collected in the scan.
                var newName = ChartNameDisambiguation.MakeUnique(oldName, names);
                chart.Name = newName;
                // The legend is re-pointed after the rename, so an adopted legend names the
                // renamed chart.
                AdoptLegendForRenamedChart(slide, chart, oldName, newName);
                Log.Write("Copied chart identity isolated: '" + oldName + "' -> "
                    + string.Format("'{0}' on slide {1}", newName, slide.SlideIndex));
            }
            catch (Exception ex) { Log.Error("EnsureUniqueChartIdentity", ex); }
        }

        /// <summary>
        /// After a copied chart is renamed, one legend still naming the old name may be taken over
        /// by the renamed chart. The nearest legend frame to the chart's centre is chosen, if
        /// ShouldAdoptLegend allows it for that number of legends.
        /// </summary>
        private void AdoptLegendForRenamedChart(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            Microsoft.Office.Interop.PowerPoint.Shape chart,
            string oldName,
            string newName)
        {
            try
            {
                var markers = LegendShapeService.FindAll(slide, oldName);
                if (!LegendPlacement.ShouldAdoptLegend(markers.Count)) return;
                var frames = new List<LegendFrame>();
                foreach (var marker in markers) frames.Add(LegendShapeService.FrameOf(marker));
                // Distance is measured from the chart's centre; a negative result means no legend
                // qualifies.
                int adoptable = LegendPlacement.NearestLegend(
                    chart.Left + chart.Width / 2f, chart.Top + chart.Height / 2f, frames);
                if (adoptable < 0) return;
                LegendShapeService.Retag(markers[adoptable], newName);
                Log.Write("Pasted legend re-pointed from '" + oldName + "' to '" + newName + "'");
            }
            catch (Exception ex) { Log.Error("AdoptLegendForRenamedChart", ex); }
        }

        /// <summary>
        /// Throws when the chart is missing, through Find, or when its tag does not parse, so
        /// callers can use the result without a null check.
        /// </summary>
        public ChartModel GetModel(string chartName)
        {
            var m = ChartModel.FromJson(GetTag(Find(chartName).Item2));
            if (m == null) throw new InvalidOperationException("Chart data could not be read.");
            return m;
        }

        // The chart's CURRENT size in PowerPoint points. False when the chart cannot
        // be found -- the caller keeps the size the model carries.
        public bool TryGetChartSize(string chartName, out float width, out float height)
        {
            // Both outputs are zero on every false return; a chart of zero size also gives false.
            width = 0; height = 0;
            if (string.IsNullOrEmpty(chartName)) return false;
            try
            {
                var chart = Find(chartName).Item2;
                width = chart.Width;
                height = chart.Height;
                return width > 0 && height > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Redraws a chart from a model. Text edits are harvested first, the original is
        /// snapshotted, and a candidate group is rendered under a unique temporary name. The
        /// candidate is validated and given the original's frame, tags and name, then the original
        /// is removed. The steps run in this order so that typed text, placement and identity
        /// survive the swap.
        /// </summary>
        public void Redraw(string chartName, ChartModel model, bool select = false)
        {
            EnsureAccess();
            // Harvesting runs before _inRedraw is set; once it is set, both harvests refuse to
            // run.
            HarvestGanttCellEdits(chartName, model);
            // In-place label edits are folded into the model before it is redrawn,
            // so a settings change never erases typed text.
            HarvestChartTextEdits(chartName, model);
            // Find runs after harvesting, so the snapshot is taken from the shape the harvest just
            // retagged.
            var (slide, original) = Find(chartName);
            // The original's name, frame, z-order, flags and non-model tags, captured before
            // anything changes.
            var snapshot = ChartShapeSnapshot.Capture(original);
            // The render and the swap form one undo entry.
            _app.StartNewUndoEntry();
            _suppressSelection(true);     // programmatic re-select must not open the datasheet
            _inRedraw = true;             // the harvests' re-entrancy guard
            try
            {
                // A random GUID name means the candidate cannot collide with any existing shape
                // while both exist.
                var candidateName = "__BriritoCandidate_" + Guid.NewGuid().ToString("N");
                // Prepare renders, validates and prepares the candidate, and is handed
                // DeleteCandidate for removing it. A validation failure therefore leaves the
                // original in place.
                var replacement = ReplacementTransaction.Prepare(
                    () => ChartRenderer.Render(
                        slide, model, snapshot.Left, snapshot.Top, snapshot.Width, snapshot.Height, candidateName),
                    candidate => ValidateCandidate(candidate, model),
                    candidate => snapshot.PrepareCandidate(candidate),
                    DeleteCandidate);
                // The name swap, the deletion of the original and the z-order restore all happen
                // in CommitReplacement.
                CommitReplacement(slide, original, replacement, snapshot, select);
                // By now the candidate carries the chart's original name, so legend lookups by
                // chartName find it.
                SyncLegend(slide, replacement, chartName, model);
                // Gantt handles shown before the redraw are re-anchored to the new shapes.
                RestoreGanttHandles(chartName, model);
            }
            finally
            {
                _inRedraw = false;
                _suppressSelection(false);
            }
        }

        /// <summary>
        /// A redraw replaces the shapes the shown Gantt handles were anchored to, so the
        /// handles are shown again on the new shapes: the span pair, else the point
        /// handle, else the timescale pair.
        /// </summary>
        private void RestoreGanttHandles(string chartName, ChartModel model)
        {
            // The overlay's shown feature decides which handles come back: the span pair first,
            // then a point handle, then the timescale pair.
            string feature = GanttRangeHandleOverlay.ShownFeature;
            if (string.IsNullOrEmpty(feature)) return;
            try
            {
                if (!TryShowGanttSpanHandles(chartName, feature, model) &&
                    !TryShowGanttPointHandle(chartName, feature, model))
                    TryShowGanttRangeHandles(chartName, feature, model);
            }
            catch (Exception ex) { Log.Error("RestoreGanttHandles", ex); }
        }

        /// <summary>
        /// Harvest deliberate in-place Gantt cell edits into the model and tag, so the
        /// cell's new text survives any later redraw. Unchanged cells keep the model's
        /// text.
        /// </summary>
        public bool HarvestGanttCellEdits(string chartName, ChartModel into = null)
        {
            // Folds edited Gantt cell text into the model in the tag and, when into is given, into
            // the caller's model as well. Returns true only when the stored model changed and was
            // written back.
            if (string.IsNullOrEmpty(chartName)) return false;
            // Refuses to run during a redraw or inside itself, so a half-built candidate's shapes
            // are never harvested.
            if (_ganttHarvestBusy || _inRedraw) return false;
            _ganttHarvestBusy = true;
            try
            {
            Microsoft.Office.Interop.PowerPoint.Shape holder;
            try { holder = Find(chartName).Item2; } catch { return false; }
            if (holder == null) return false;

            ChartModel model;
            try { model = ChartModel.FromJson(GetTag(holder)); } catch { return false; }
            // Only Gantt charts with at least one row are harvested here; other types go through
            // HarvestChartTextEdits.
            if (model == null || model.Type != BriritoChartType.Gantt
                || model.Series == null || model.Series.Count == 0) return false;

            // The children are copied to a list first, so a COM failure while enumerating aborts
            // before any edit is applied.
            var children = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            try
            {
                foreach (Microsoft.Office.Interop.PowerPoint.Shape child in holder.GroupItems)
                    children.Add(child);
            }
            catch { return false; }

            bool changed = false;
            foreach (var child in children)
            {
                try
                {
                    // Each cell child names its column and row in its feature tag; children
                    // without such a tag, and rows past the model's end, are skipped.
                    if (!ChartInteractionPolicy.TryParseGanttTextColumnFeature(
                            GetFeatTag(child), out var column, out int row)) continue;
                    if (row < 0 || row >= model.Series.Count) continue;
                    string text = ReadShapeText(child);
                    // A null text means the shape has no text frame or could not be read, which
                    // differs from an empty cell.
                    if (text == null) continue;
                    // Only text that differs from what the model would render counts as an edit,
                    // so unchanged cells never overwrite the model.
                    if (!Bririto.Addin.Rendering.GanttCellText.IsEdited(
                            model.Series[row], column, text)) continue;
                    if (Bririto.Addin.Rendering.GanttCellText.Apply(
                            model.Series[row], column, text)) changed = true;
                    // into: the caller's own in-memory model gains the edit in the
                    // SAME pass, so a redraw from that model keeps the typed text.
                    if (into?.Series != null && row < into.Series.Count)
                        Bririto.Addin.Rendering.GanttCellText.Apply(
                            into.Series[row], column, text);
                }
                catch { }
            }
            if (!changed) return false;

            // Writes the updated model JSON back into the group's SIMPLLCHART tag; a failed write
            // returns false.
            try { holder.Tags.Add("SIMPLLCHART", model.ToJson()); }
            catch (Exception ex) { Log.Error("HarvestGanttCellEdits", ex); return false; }
            Log.Write("Harvested in-place Gantt cell edits on '" + chartName + "'");
            return true;
            }
            finally { _ganttHarvestBusy = false; }
        }

        /// <summary>
        /// Harvest deliberate in-place label and annotation text edits into the
        /// model and tag.
        /// </summary>
        public bool HarvestChartTextEdits(string chartName, ChartModel into = null)
            => HarvestChartTextEdits(chartName, into, out _, out _);

        /// <param name="redrawNeeded">True when a harvested edit changed a value that is
        /// rendered as drawn text (value line, total label, segment label), so the chart
        /// must be redrawn now.</param>
        /// <param name="warning">A message to surface when the edit could not take effect —
        /// a value-line level typed beyond its axis — or empty.</param>
        public bool HarvestChartTextEdits(
            string chartName, ChartModel into, out bool redrawNeeded, out string warning)
        {
            // Outputs start as no redraw and an empty warning, so each early return reports
            // nothing pending.
            redrawNeeded = false;
            warning = "";
            if (string.IsNullOrEmpty(chartName)) return false;
            // Same re-entrancy rule as the Gantt harvest.
            if (_textHarvestBusy || _inRedraw) return false;
            _textHarvestBusy = true;
            try
            {
                Microsoft.Office.Interop.PowerPoint.Shape holder;
                Microsoft.Office.Interop.PowerPoint.Slide slide;
                try
                {
                    var found = Find(chartName);
                    slide = found.Item1;
                    holder = found.Item2;
                }
                catch { return false; }
                if (holder == null) return false;

                ChartModel model;
                try { model = ChartModel.FromJson(GetTag(holder)); } catch { return false; }
                if (model == null) return false;
                // Gantt cell text goes through HarvestGanttCellEdits instead.
                if (model.Type == BriritoChartType.Gantt) return false;

                var children = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
                try
                {
                    foreach (Microsoft.Office.Interop.PowerPoint.Shape child in holder.GroupItems)
                        children.Add(child);
                }
                catch { }
                // A pasted chart's legend lives in its own group — harvest its title and
                // entry edits into the SAME model.
                try
                {
                    // Children of the detached legend are added to the same list, so legend title
                    // and entry edits land in the same model.
                    var legend = LegendShapeService.Find(slide, chartName);
                    if (legend != null)
                        foreach (Microsoft.Office.Interop.PowerPoint.Shape child in legend.GroupItems)
                            children.Add(child);
                }
                catch { }
                if (children.Count == 0) return false;

                bool changed = false;
                foreach (var child in children)
                {
                    try
                    {
                        // The SIMPLLEDIT tag names the target and two indices; the meaning of the
                        // indices depends on the target.
                        if (!ChartTextEdit.TryParseTag(GetShapeTag(child, "SIMPLLEDIT"),
                                out var target, out int a, out int b)) continue;
                        string text = ReadShapeText(child);
                        if (text == null) continue;
                        // The baseline is the text as rendered, used to tell real edits from
                        // untouched text; the colour tag carries any requested colour change.
                        string baseline = GetShapeTag(child, "SIMPLLEDITR");
                        string requestedColor = GetShapeTag(child, "SIMPLLEDITC");
                        // A value-line level typed beyond its axis would paint outside the
                        // chart, so the level keeps its position and the caller redraws.
                        if (target == ChartTextTarget.ValueLineLabel &&
                            ChartTextEdit.TryTypedValueLineLevel(text, baseline, out double typedLevel) &&
                            TryGetValueLineAxisEnds(
                                holder, a, out double axisEndA, out double axisEndB) &&
                            !ValueLineLevel.WithinAxis(typedLevel, axisEndA, axisEndB))
                        {
                            // Only the first warning found is kept; later ones do not replace it.
                            if (warning.Length == 0)
                                warning = "Number beyond chart limits. Increase the chart limits using Y-axis menu";
                            // The out-of-range level is not applied, and a redraw is requested so
                            // the label shows the kept level again.
                            redrawNeeded = true;
                            continue;
                        }
                        // A successful apply marks the model changed; targets drawn as text also
                        // need a redraw at once.
                        if (ChartTextEdit.Apply(
                                model, target, a, b, text, baseline, requestedColor,
                                out var applyWarning))
                        {
                            changed = true;
                            if (RedrawsAfterTextEdit(target)) redrawNeeded = true;
                        }
                        else if (!string.IsNullOrEmpty(applyWarning))
                        {
                            if (warning.Length == 0) warning = applyWarning;
                            redrawNeeded = true;
                        }
                        else if (RedrawsAfterTextEdit(target)
                                 && ChartTextEdit.IsEdited(text, baseline))
                        {
                            redrawNeeded = true;
                        }
                        // into is the caller's own in-memory model (may BE model). Applying
                        // the edit in the SAME pass keeps a redraw from that model from
                        // dragging the label back to its pre-edit text.
                        if (into != null)
                            ChartTextEdit.Apply(
                                into, target, a, b, text, baseline, requestedColor, out _);
                    }
                    catch { }
                }
                // Nothing applied to the stored model means nothing to write back.
                if (!changed) return false;

                try { holder.Tags.Add("SIMPLLCHART", model.ToJson()); }
                catch (Exception ex)
                {
                    Log.Error("HarvestChartTextEdits", ex);
                    // When the write-back fails, no redraw is reported, because the stored model
                    // did not change.
                    redrawNeeded = false;
                    return false;
                }
                Log.Write("Harvested in-place chart text edits on '" + chartName + "'");
                return true;
            }
            finally { _textHarvestBusy = false; }
        }

        // True when the harvested edit changed a value a self-draw renders as TEXT, so
        // the caller must re-emit now.
        private static bool RedrawsAfterTextEdit(ChartTextTarget target)
        {
            // Value-line labels, segment label values and total label values are drawn as text
            // from model values, so editing them needs a redraw.
            return target == ChartTextTarget.ValueLineLabel
                || target == ChartTextTarget.SegmentLabelValue
                || target == ChartTextTarget.TotalLabelValue;
        }

        // The axis endpoints a value line sits on, as emitted on its rule shape.
        // False when the shape carries no such map.
        private static bool TryGetValueLineAxisEnds(
            Microsoft.Office.Interop.PowerPoint.Shape chart, int index,
            out double axisEndA, out double axisEndB)
        {
            // Reads the axis minimum and maximum from the SIMPLLVLAXIS tag on the rule child of
            // value line index. The first matching rule decides, even when its map fails to parse.
            axisEndA = 0; axisEndB = 0;
            if (chart == null || index < 0) return false;
            // The feature name is built as "value-line:" plus the index in invariant form, for
            // example "value-line:3".
            string feature = "value-line:" + index.ToString(CultureInfo.InvariantCulture);
            try
            {
                foreach (Microsoft.Office.Interop.PowerPoint.Shape child in chart.GroupItems)
                {
                    if (!string.Equals(GetFeatTag(child), feature, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!string.Equals(
                        GetShapeTag(child, "SIMPLLROLE"), "value-line-rule", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!ValueLineAxisMap.TryParse(GetShapeTag(child, "SIMPLLVLAXIS"), out var map))
                        return false;
                    axisEndA = map.AxisMinValue;
                    axisEndB = map.AxisMaxValue;
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Restore from the saved tag any value-line level in the edited model that lies
        /// beyond its axis. Returns the warning to show with the redraw, or an empty
        /// string when nothing was beyond the axis.
        /// </summary>
        public string RevertValueLinesBeyondAxis(string chartName, ChartModel edited)
        {
            // Compares the edited model's value-line levels with the saved ones, index by index.
            // Each changed level that falls outside its rendered axis is restored from the saved
            // model, and the warning text is returned.
            var lines = edited?.ValueLineAnnotations;
            if (lines == null || lines.Count == 0) return "";
            try
            {
                Microsoft.Office.Interop.PowerPoint.Shape holder;
                try { holder = Find(chartName).Item2; } catch { return ""; }
                if (holder == null) return "";
                ChartModel saved;
                try { saved = ChartModel.FromJson(GetTag(holder)); } catch { return ""; }
                if (saved == null) return "";

                var savedAnnotations = saved.ValueLineAnnotations;
                var savedLevels = saved.ValueLines;
                // The saved levels come from the annotations list when present, otherwise from the
                // legacy value list.
                int savedCount = savedAnnotations?.Count ?? savedLevels?.Count ?? 0;
                if (savedCount == 0) return "";

                bool reverted = false;
                // Only indices present in both the edited and the saved model are compared.
                int count = Math.Min(lines.Count, savedCount);
                for (int i = 0; i < count; i++)
                {
                    var line = lines[i];
                    if (line == null) continue;
                    // When the saved model has only legacy levels, a saved annotation is built
                    // from the level with LabelDecimals set to -1.
                    ValueLineAnnotation savedLine = savedAnnotations != null && i < savedAnnotations.Count
                        ? savedAnnotations[i]
                        : new ValueLineAnnotation { Value = savedLevels[i], LabelDecimals = -1 };
                    // Unchanged levels are never checked against the axis.
                    if (savedLine == null || line.Value == savedLine.Value) continue;
                    // A level whose rule shape has no axis map is left alone; only levels with a
                    // known axis are reverted.
                    if (TryGetValueLineAxisEnds(holder, i, out double axisEndA, out double axisEndB) &&
                        !ValueLineLevel.WithinAxis(line.Value, axisEndA, axisEndB))
                    {
                        line.Value = savedLine.Value;
                        line.LabelDecimals = savedLine.LabelDecimals;
                        reverted = true;
                    }
                }
                if (!reverted) return "";

                // Keeps the legacy list in step with the reverted annotations before the caller
                // redraws.
                ValueLineLevel.SyncLegacyList(edited);
                Log.Write("Refused a value-line level beyond the axis on '" + chartName + "'");
                return "Number beyond chart limits. Increase the chart limits using Y-axis menu";
            }
            catch (Exception ex) { Log.Error("RevertValueLinesBeyondAxis", ex); }
            return "";
        }

        // True when the selected shape carries an editable text tag.
        public bool IsEditableTextSelection(Microsoft.Office.Interop.PowerPoint.Selection sel)
        {
            try
            {
                // True when the selected shape's SIMPLLEDIT tag parses as an edit target.
                var sh = SelectedShape(sel);
                return sh != null
                    && ChartTextEdit.TryParseTag(
                        GetShapeTag(sh, "SIMPLLEDIT"), out _, out _);
            }
            catch { return false; }
        }

        /// <summary>
        /// Captures text-mode identity without changing selection state. The tag
        /// is the exact editable target; shape ID rejects a replacement with the
        /// same target. The rendered string is the loop-local caret baseline.
        /// </summary>
        public bool TryGetTextEditCaret(
            Microsoft.Office.Interop.PowerPoint.Selection sel,
            out string editTag,
            out string rawText)
        {
            // Captures the identity of the text being edited and its current text. The identity is
            // the edit tag plus "#" and the shape ID, so a tag "X" on shape 57 gives "X#57" and a
            // redrawn shape with the same tag is not mistaken for the old one.
            editTag = null;
            rawText = null;
            try
            {
                // Only an active text selection counts; a shape selection returns false.
                if (sel == null ||
                    sel.Type != Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionText)
                    return false;
                var shape = SelectedShape(sel);
                if (shape == null) return false;
                var tag = GetShapeTag(shape, "SIMPLLEDIT");
                if (!ChartTextEdit.TryParseTag(tag, out _, out _)) return false;
                editTag = tag + "#" + ShapeIdentity(shape);
                // Unreadable text becomes an empty string, so a true return always comes with a
                // non-null rawText.
                rawText = ReadShapeText(shape) ?? string.Empty;
                return true;
            }
            catch
            {
                editTag = null;
                rawText = null;
                return false;
            }
        }

        /// <summary>Stable within a PowerPoint session; never compared with chart.Id.</summary>
        private static string ShapeIdentity(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            // An ID that cannot be read gives an empty string, so the identity then depends on the
            // tag alone.
            try
            {
                int id = shape.Id;
                return id.ToString(CultureInfo.InvariantCulture);
            }
            catch { return string.Empty; }
        }
        /// <summary>
        /// Returns null when the shape has no text frame or reading fails, an empty string when the
        /// frame has no text, and the frame's text otherwise. Harvests skip on null but treat an
        /// empty string as an edit.
        /// </summary>
        private static string ReadShapeText(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            try
            {
                if (shape.HasTextFrame != Microsoft.Office.Core.MsoTriState.msoTrue) return null;
                var tf = shape.TextFrame;
                if (tf == null) return null;
                if (tf.HasText != Microsoft.Office.Core.MsoTriState.msoTrue) return string.Empty;
                return tf.TextRange.Text ?? string.Empty;
            }
            catch { return null; }
        }

        /// <summary>
        /// Rejects a candidate that is missing, has a non-positive size, has an unreadable
        /// SIMPLLCHART tag, or whose chart type differs from the model's. Each failure throws,
        /// before the original is touched.
        /// </summary>
        private static void ValidateCandidate(
            Microsoft.Office.Interop.PowerPoint.Shape candidate,
            ChartModel expected)
        {
            if (candidate == null)
                throw new InvalidOperationException("The replacement chart was not created.");
            if (candidate.Width <= 0f || candidate.Height <= 0f)
                throw new InvalidOperationException("The replacement chart has invalid dimensions.");

            // Reads the SIMPLLCHART key directly, without going through the compatibility reader.
            var model = ChartModel.FromJson(GetShapeTag(candidate, "SIMPLLCHART"));
            if (model == null)
                throw new InvalidOperationException("The replacement chart did not retain readable data.");
            if (model.Type != expected.Type)
                throw new InvalidOperationException("The replacement chart type failed validation.");
        }

        /// <summary>
        /// Commits the swap through the adapter, then restores the original's z-order on the
        /// candidate, and selects it if asked. A selection failure is logged only, after the swap
        /// has already happened.
        /// </summary>
        private static void CommitReplacement(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            Microsoft.Office.Interop.PowerPoint.Shape original,
            Microsoft.Office.Interop.PowerPoint.Shape candidate,
            ChartShapeSnapshot snapshot,
            bool select)
        {
            ReplacementTransaction.Commit(
                new PowerPointReplacementCommitAdapter(slide, original, candidate, snapshot.Name),
                Log.Write);
            // Runs after the commit, when the candidate is the only shape with the chart's name.
            snapshot.RestoreCommittedZOrder(candidate);
            if (select)
            {
                try { candidate.Select(Microsoft.Office.Core.MsoTriState.msoTrue); }
                catch (Exception ex) { Log.Error("SelectReplacement", ex); }
            }
        }

        private static void DeleteCandidate(Microsoft.Office.Interop.PowerPoint.Shape candidate)
        {
            try { if (candidate != null) candidate.Delete(); }
            catch (Exception ex) { Log.Error("DeleteReplacementCandidate", ex); }
        }

        /// <summary>
        /// Gives ReplacementTransaction the PowerPoint steps for a rollback-capable swap. The
        /// original is first renamed to a unique backup name, then the candidate takes the original
        /// name. Each rename is read back, and a mismatch throws.
        /// </summary>
        private sealed class PowerPointReplacementCommitAdapter : IReplacementCommitAdapter
        {
            private readonly Microsoft.Office.Interop.PowerPoint.Slide _slide;
            private readonly Microsoft.Office.Interop.PowerPoint.Shape _original;
            private readonly Microsoft.Office.Interop.PowerPoint.Shape _candidate;
            private readonly string _originalName;
            /// <summary>
            /// A GUID-based backup name that cannot clash with existing shapes while the original
            /// is parked under it.
            /// </summary>
            private readonly string _backupName =
                "__BriritoOriginal_" + Guid.NewGuid().ToString("N");

            public PowerPointReplacementCommitAdapter(
                Microsoft.Office.Interop.PowerPoint.Slide slide,
                Microsoft.Office.Interop.PowerPoint.Shape original,
                Microsoft.Office.Interop.PowerPoint.Shape candidate,
                string originalName)
            {
                _slide = slide;
                _original = original;
                _candidate = candidate;
                _originalName = originalName;
            }

            public void RenameOriginalForRollback()
            {
                _original.Name = _backupName;
                // PowerPoint may not keep a name exactly as assigned, so it is read back and
                // compared with an ordinal comparison.
                if (!string.Equals(_original.Name, _backupName, StringComparison.Ordinal))
                    throw new InvalidOperationException("The original chart could not enter replacement mode.");
            }

            public void RenameCandidateForCommit()
            {
                _candidate.Name = _originalName;
                if (!string.Equals(_candidate.Name, _originalName, StringComparison.Ordinal))
                    throw new InvalidOperationException("The replacement chart name could not be preserved.");
            }

            public void DeleteOriginal() { _original.Delete(); }

            /// <summary>
            /// Checks for the parked original on the slide by its backup name.
            /// </summary>
            public bool OriginalExists()
            {
                foreach (Microsoft.Office.Interop.PowerPoint.Shape shape in _slide.Shapes)
                    if (string.Equals(
                        shape.Name, _backupName, StringComparison.Ordinal)) return true;
                return false;
            }

            public void DeleteCandidate() { _candidate.Delete(); }
            /// <summary>
            /// Gives the original back its name when the swap is rolled back.
            /// </summary>
            public void RestoreOriginalName() { _original.Name = _originalName; }
        }

        /// <summary>
        /// The original chart's placement, display state and non-model tags, captured before a
        /// redraw and applied to the candidate, so the replacement takes the original's place.
        /// </summary>
        private sealed class ChartShapeSnapshot
        {
            public string Name;
            public float Left, Top, Width, Height, Rotation;
            public int ZOrderPosition;
            public Microsoft.Office.Core.MsoTriState LockAspectRatio;
            public Microsoft.Office.Core.MsoTriState Visible;
            public string AlternativeText;
            public string Title;
            public readonly List<KeyValuePair<string, string>> Tags = new List<KeyValuePair<string, string>>();

            /// <summary>
            /// Reads the shape's properties and every tag except the model and feature tags.
            /// </summary>
            public static ChartShapeSnapshot Capture(Microsoft.Office.Interop.PowerPoint.Shape shape)
            {
                var snapshot = new ChartShapeSnapshot
                {
                    Name = shape.Name,
                    Left = shape.Left,
                    Top = shape.Top,
                    Width = shape.Width,
                    Height = shape.Height,
                    Rotation = shape.Rotation,
                    ZOrderPosition = shape.ZOrderPosition,
                    LockAspectRatio = shape.LockAspectRatio,
                    Visible = shape.Visible,
                    AlternativeText = shape.AlternativeText,
                    Title = shape.Title
                };
                var tags = shape.Tags;
                for (int i = 1; i <= tags.Count; i++)
                {
                    // Tags are indexed from 1 and read by name and value.
                    string key = tags.Name(i);
                    // The model and feature tags are written by the renderer, not copied.
                    if (ChartTagCompatibility.IsModelTagKey(key) ||
                        ChartTagCompatibility.IsFeatureTagKey(key))
                        continue;
                    snapshot.Tags.Add(new KeyValuePair<string, string>(key, tags.Value(i)));
                }
                return snapshot;
            }

            /// <summary>
            /// Aspect lock is turned off before sizing, so width and height can both be set freely,
            /// and the original lock is restored at the end. Size and rotation are applied before
            /// position.
            /// </summary>
            public void PrepareCandidate(
                Microsoft.Office.Interop.PowerPoint.Shape candidate)
            {
                candidate.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoFalse;
                candidate.Width = Width;
                candidate.Height = Height;
                candidate.Rotation = Rotation;
                candidate.Left = Left;
                candidate.Top = Top;

                candidate.Visible = Visible;
                candidate.AlternativeText = AlternativeText;
                candidate.Title = Title;
                // Copies the saved tags, which exclude the model and feature tags the renderer
                // writes, onto the candidate.
                foreach (var pair in Tags)
                    candidate.Tags.Add(pair.Key, pair.Value);
                candidate.LockAspectRatio = LockAspectRatio;
            }

            /// <summary>
            /// Steps the candidate one z-order position at a time until it reaches the original's
            /// position. The direction comes from ZOrderDirection, and the loop stops after 10000
            /// steps at most.
            /// </summary>
            public void RestoreCommittedZOrder(
                Microsoft.Office.Interop.PowerPoint.Shape candidate)
            {
                try
                {
                    int guard = 0;
                    int direction;
                    while ((direction = ReplacementTransaction.ZOrderDirection(
                        candidate.ZOrderPosition, ZOrderPosition)) != 0 && guard++ < 10000)
                    {
                        candidate.ZOrder(direction < 0
                            ? Microsoft.Office.Core.MsoZOrderCmd.msoSendBackward
                            : Microsoft.Office.Core.MsoZOrderCmd.msoBringForward);
                    }
                    // If the target position was not reached, the position the candidate ended up
                    // at is logged.
                    if (candidate.ZOrderPosition != ZOrderPosition)
                        Log.Write(string.Format(
                            "Replacement retained at z-order {0}; requested {1}.",
                            candidate.ZOrderPosition, ZOrderPosition));
                }
                catch (Exception ex) { Log.Error("RestoreReplacementZOrder", ex); }
            }
        }

        /// <summary>
        /// Opens a newly inserted chart's datasheet without taking focus from
        /// PowerPoint; a datasheet already open for the chart is not duplicated.
        /// </summary>
        private void OpenDatasheetOnInsert(string chartName)
        {
            // Opens a datasheet for the new chart. Its commit callback redraws the chart, its
            // close callback removes the dictionary entry, and the window is shown without
            // activation, then the app is activated again.
            try
            {
                if (string.IsNullOrEmpty(chartName)) return;
                // At most one datasheet per chart name, compared without regard to case.
                if (_datasheets.ContainsKey(chartName)) return; // already open: do not duplicate
                var m = GetModel(chartName);
                // The sheet saves through Redraw and removes itself from _datasheets when it
                // closes, so the dictionary lists only open sheets.
                var win = new DatasheetWindow(chartName, m,
                    mm => Redraw(chartName, mm, false),
                    () => _datasheets.Remove(chartName));
                _datasheets[chartName] = win;
                win.ShowActivated = false;     // the sheet must not steal the user's typing
                win.Show();
                // The app is activated again after the sheet is shown, so keyboard focus stays in
                // PowerPoint.
                try { _app.Activate(); } catch { }
            }
            catch (Exception ex) { Log.Error("OpenDatasheetOnInsert", ex); }
        }

        // One open datasheet per chart; the chart's tag remains the data store.
        private readonly Dictionary<string, DatasheetWindow> _datasheets =
            new Dictionary<string, DatasheetWindow>(StringComparer.OrdinalIgnoreCase);

        // Opens the chart's data entry sheet from the hold menu.
        public void OpenDatasheet(string chartName)
        {
            EnsureAccess();
            // An existing sheet for the chart is brought forward instead of opening a second one.
            if (_datasheets.TryGetValue(chartName, out var existing))
            {
                existing.Activate();
                return;
            }
            // Unlike the insert path, this sheet is shown and activated, taking focus.
            var m = GetModel(chartName);

            var win = new DatasheetWindow(chartName, m,
                mm => Redraw(chartName, mm, false),
                () => _datasheets.Remove(chartName));
            _datasheets[chartName] = win;
            win.Show();
            win.Activate();
        }

        /// <summary>
        /// Opens the type picker. On selection, the model is converted for combination or Mekko
        /// types when switching into them, the 100% flag is kept only if the new type supports it,
        /// and the chart is redrawn and selected.
        /// </summary>
        public void ChangeType(string chartName)
        {
            EnsureAccess();
            var model = GetModel(chartName);
            var picker = new ChartTypePicker(model.Type, t =>
            {
                // Conversion preparation runs only when the chart is entering that type, not when
                // it is already that type.
                if (t == BriritoChartType.Combination && model.Type != BriritoChartType.Combination)
                    CombinationChartRules.PrepareForConversion(model, model.Type);
                if (t == BriritoChartType.Mekko && model.Type != BriritoChartType.Mekko)
                    MekkoChartRules.PrepareForConversion(model);
                // 100% survives only as long as the new type still supports it.
                model.ShowAsPercent = PercentStacking.KeepWhenChangingType(
                    model.ShowAsPercent, t);
                // The type is set last, after the conversion steps and the percent check, which
                // read the old type.
                model.Type = t;
                Redraw(chartName, model, true);
            });
            picker.Show();
            picker.Activate();
        }

        public void OpenLabelsDialog(string chartName)
        {
            EnsureAccess();
            var m = GetModel(chartName);
            // The dialog hands back an updated model, which is redrawn with the new chart
            // selected.
            LabelsDialog.Show(m, updated => Redraw(chartName, updated, true));
        }

        public void ToggleValueLabels(string chartName)
        {
            var m = GetModel(chartName);
            m.ShowValueLabels = !m.ShowValueLabels;
            Redraw(chartName, m, false);
        }

        public void ToggleTotals(string chartName)
        {
            var m = GetModel(chartName);
            m.ShowTotals = !m.ShowTotals;
            Redraw(chartName, m, false);
        }

        /// <summary>
        /// Toggle the 100% mode. Turning it ON first validates the chart and throws a
        /// clear reason when the chart cannot be shown as percentages.
        /// </summary>
        public void TogglePercentMode(string chartName)
        {
            // Validation runs only when turning 100% on; it throws before the flag flips, so an
            // unsuitable chart stays unchanged.
            var m = GetModel(chartName);
            if (!m.ShowAsPercent) PercentStacking.Validate(m);
            m.ShowAsPercent = !m.ShowAsPercent;
            Redraw(chartName, m, false);
        }

        /// <summary>Open the per-series column/line/area designation dialog.</summary>
        public void OpenCombinationSeriesDialog(string chartName)
        {
            EnsureAccess();
            var m = GetModel(chartName);
            // Throws for charts that cannot use the dialog, before it opens.
            CombinationChartRules.Validate(m);
            CombinationSeriesDialog.Show(m, updated => Redraw(chartName, updated, true));
        }
        public void OpenMekkoWidthsDialog(string chartName)
        {
            EnsureAccess();
            var model = GetModel(chartName);
            // Validates Mekko layout before the widths dialog opens; a failure throws.
            MekkoChartRules.Validate(model);
            MekkoWidthsDialog.Show(model, updated => Redraw(chartName, updated, true));
        }

        public void ToggleLegend(string chartName)
        {
            var m = GetModel(chartName);
            m.ShowLegend = !m.ShowLegend;
            // Circular charts show either a legend or category labels: turning the
            // legend ON clears the labels.
            if (m.ShowLegend && ChartFeatureRules.IsCircular(m.Type)) m.ShowCategoryLabels = false;
            Redraw(chartName, m, false);
        }

        public void ToggleCategoryLabels(string chartName)
        {
            var m = GetModel(chartName);
            m.ShowCategoryLabels = !m.ShowCategoryLabels;
            // One or the other on circular charts: turning the labels ON clears the legend.
            if (m.ShowCategoryLabels && ChartFeatureRules.IsCircular(m.Type))
                m.ShowLegend = false;
            Redraw(chartName, m, false);
        }

        public void ToggleCagr(string chartName)
        {
            var m = GetModel(chartName);
            m.ShowCagr = !m.ShowCagr;
            Redraw(chartName, m, false);
        }

        /// <summary>
        /// Adds a level-difference arrow. The chart type must support it, 100% mode must be off,
        /// and there must be at least two categories. The arrow list is ensured, the arrow
        /// appended, and the legacy fields synced before the redraw.
        /// </summary>
        public void AddLevelDifferenceArrow(string chartName)
        {
            EnsureAccess();
            var m = GetModel(chartName);
            if (!ChartFeatureRules.SupportsLevelDifference(m))
                throw new InvalidOperationException(
                    ChartFeatureRules.SupportsLevelDifference(m.Type)
                        ? "A Level Difference Arrow is not available on a 100% chart, whose axis is a share of a whole rather than the data. Switch 100% off first."
                        : "Level Difference Arrows are drawn on column, bar, waterfall and combination charts. Change the chart type first.");
            if ((m.Categories?.Count ?? 0) < 2)
                throw new InvalidOperationException(
                    "A Level Difference Arrow compares two categories. Add a second category first.");
            // Ensure returns the model's arrow list, creating it if needed; SyncLegacy then
            // updates the legacy fields.
            LevelDifferenceRules.Ensure(m).Add(ChartInteractionPolicy.NewLevelDifferenceArrow(m));
            LevelDifferenceRules.SyncLegacy(m);
            Redraw(chartName, m, false);
        }

        public void OpenTotalDifferenceArrowDialog(string chartName)
        {
            EnsureAccess();
            var m = GetModel(chartName);
            // Only the type is checked here; anything else is left to the dialog.
            if (!ChartFeatureRules.SupportsTotalDifference(m.Type))
                throw new InvalidOperationException(
                    "Total Difference Arrow is available on column charts.");
            TotalDifferenceArrowDialog.Show(m, updated => Redraw(chartName, updated, false));
        }

        public void OpenGanttCalendarDialog(string chartName)
        {
            EnsureAccess();
            var m = GetModel(chartName);
            if (m.Type != BriritoChartType.Gantt)
                throw new InvalidOperationException("The calendar is available on Gantt charts.");
            GanttCalendarDialog.Show(m, updated => Redraw(chartName, updated, true));
        }

        /// <summary>
        /// Opens the calendar bound to ONE Gantt element, so one lane or one band can
        /// carry its own calendar independently of the chart default.
        /// </summary>
        public void OpenGanttElementCalendar(string chartName, GanttElementKind kind, int index)
        {
            // The element must still exist in the model before its calendar dialog opens;
            // otherwise a message names the missing element.
            var m = RequireGantt(chartName);
            if (!ChartInteractionPolicy.HasGanttElement(m, kind, index))
                throw new InvalidOperationException(
                    "That " + ChartInteractionPolicy.GanttElementNoun(kind).ToLowerInvariant()
                    + " is no longer on this chart.");
            GanttCalendarDialog.ShowForElement(
                m, kind, index, updated => Redraw(chartName, updated, true));
        }

        /// <summary>Opens the axis-break panel for the chart.</summary>
        public void OpenAxisBreakDialog(string chartName)
        {
            EnsureAccess();
            AxisBreakDialog.Show(GetModel(chartName), updated => Redraw(chartName, updated, true));
        }

        /// <summary>
        /// Removes the chart's legend and then the chart, in one undo entry, and hides the radial
        /// menu.
        /// </summary>
        public void Delete(string chartName)
        {
            EnsureAccess();
            var (slide, s) = Find(chartName);
            _app.StartNewUndoEntry();
            LegendShapeService.Remove(slide, chartName);
            s.Delete();
            RadialMenuWindow.HideIfShown();
        }

        // Keeps a pasted chart's legend in step with its chart's settings. A declined
        // sync rewrites nothing; a thrown one is logged and leaves the old legend
        // standing.
        private void SyncLegend(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            Microsoft.Office.Interop.PowerPoint.Shape chart,
            string chartName,
            ChartModel model)
        {
            // SyncLegend returns early when the legend service declines, and writes the model tag
            // only when it reports a sync.
            try
            {
                if (!LegendShapeService.Sync(slide, chart, chartName, model))
                    return;
                // The model is stored again after a sync, so the tag holds what the legend service
                // recorded in the model.
                chart.Tags.Add("SIMPLLCHART", model.ToJson());
            }
            catch (Exception ex) { Log.Error("SyncLegend", ex); }
        }

        /// <summary>Current legend size in PowerPoint points, or false when the chart
        /// has no legend shape.</summary>
        public bool TryGetLegendSize(string chartName, out float width, out float height)
        {
            // Both outputs are zero on every false return; a missing chart or legend gives false.
            width = 0; height = 0;
            if (string.IsNullOrEmpty(chartName)) return false;
            try
            {
                var (slide, _) = Find(chartName);
                var legend = LegendShapeService.Find(slide, chartName);
                if (legend == null) return false;
                width = legend.Width;
                height = legend.Height;
                return width > 0 && height > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Re-emit the legend box for its CURRENT size, then store the model and
        /// reselect the legend.
        /// </summary>
        public void ReflowLegend(string chartName)
        {
            // Re-emits the legend at its current size, stores the model, and selects the legend
            // again. A missing chart or unreadable model does nothing.
            EnsureAccess();
            Microsoft.Office.Interop.PowerPoint.Slide slide;
            Microsoft.Office.Interop.PowerPoint.Shape chart;
            try { (slide, chart) = Find(chartName); }
            catch { return; }

            var model = ChartModel.FromJson(GetTag(chart));
            if (model == null) return;

            // The reflow and the tag write form one undo entry, and the reselect is suppressed.
            _app.StartNewUndoEntry();
            _suppressSelection(true);
            try
            {
                // A declined reflow leaves the tag untouched.
                if (!LegendShapeService.Reflow(slide, chartName, model)) return;
                chart.Tags.Add("SIMPLLCHART", model.ToJson());
                try { LegendShapeService.Find(slide, chartName)?.Select(Microsoft.Office.Core.MsoTriState.msoTrue); }
                catch (Exception ex) { Log.Error("ReselectLegend", ex); }
            }
            catch (Exception ex) { Log.Error("ReflowLegend", ex); }
            finally { _suppressSelection(false); }
        }

        /// <summary>
        /// Removes legends on the active slide whose owning chart is gone.
        /// </summary>
        public void SweepLegendOrphans()
        {
            // Outside normal slide view ActiveSlide throws, and the sweep is skipped with a log
            // entry.
            try { LegendShapeService.SweepOrphans(ActiveSlide()); }
            catch (Exception ex) { Log.Error("SweepLegendOrphans", ex); }
        }

        /// <summary>
        /// Replaces the open sheet's working set with the committed model after a
        /// harvested in-place edit, so the sheet cannot save older values back.
        /// </summary>
        public bool RefreshOpenDatasheet(string chartName, ChartModel model)
        {
            // Only an open sheet for the named chart is reloaded; false when none is open or the
            // reload fails.
            try
            {
                if (string.IsNullOrEmpty(chartName) || model == null) return false;
                if (!_datasheets.TryGetValue(chartName, out var win) || win == null) return false;
                return win.ReloadFrom(model);
            }
            catch (Exception ex) { Log.Error("RefreshOpenDatasheet", ex); return false; }
        }

        /// <summary>Closes every open per-chart datasheet — called on slideshow start so
        /// the presented slide is never shadowed by a focus-stealing editor.</summary>
        public void CloseAllDatasheets()
        {
            // Iterates a copy of the open windows, so a close callback that removes its entry
            // cannot disturb the loop; the dictionary is then cleared.
            foreach (var win in new List<DatasheetWindow>(_datasheets.Values))
            {
                try { win.Close(); } catch { }
            }
            _datasheets.Clear();
        }

        // Editing commands require a valid trial or licence.
        private void EnsureAccess()
        {
            // Editing commands throw when the licence gate returns false.
            if (!_canUseBririto())
                throw new InvalidOperationException(
                    "A valid Bririto trial or licence is required.");
        }

        // The slide comes from the active document view, wrapped in try/catch, because
        // it throws during slideshow, print preview and master editing.
        private Microsoft.Office.Interop.PowerPoint.Slide ActiveSlide()
        {
            // The view's slide is read through the active window; any failure becomes an
            // InvalidOperationException with a message for the user.
            try { return (Microsoft.Office.Interop.PowerPoint.Slide)_app.ActiveWindow.View.Slide; }
            catch { throw new InvalidOperationException("Open a presentation and select a slide first."); }
        }
    }
}
