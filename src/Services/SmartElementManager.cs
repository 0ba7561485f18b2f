/*
 * Manages Smart Elements on PowerPoint slides: shapes that carry their model as JSON in the
 * SIMPLLELEMENT tag, which SmartElementModel.FromJson reads back. Insert renders a default model
 * centred on the active slide. Redraw replaces an existing element: it snapshots the old shape,
 * renders a candidate under a unique temporary name, then validates and prepares the candidate
 * through ReplacementTransaction. It commits through a rename-and-delete adapter and finally
 * restores z-order. Lookups go through Find (active slide first, then every slide), while
 * selection and cursor resolution read tags and walk parent groups. Insert, Redraw and Delete
 * check the licence callback first and open a new undo entry; Insert and Redraw also keep
 * selection suppression on until a finally block releases it.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using PowerPointApp = Microsoft.Office.Interop.PowerPoint.Application;
using PowerPointPresentation = Microsoft.Office.Interop.PowerPoint.Presentation;
using PowerPointShape = Microsoft.Office.Interop.PowerPoint.Shape;
using PowerPointSlide = Microsoft.Office.Interop.PowerPoint.Slide;
using PowerPointWindow = Microsoft.Office.Interop.PowerPoint.DocumentWindow;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Bririto.Addin.Model;
using Bririto.Addin.Rendering;

namespace Bririto.Addin.Services {
    public class SmartElementManager {
        private readonly PowerPointApp _app;
        /// <summary>
        /// Set to true before rendering and selecting in Insert and Redraw, and back to false in
        /// their finally blocks, so it is released even when rendering throws.
        /// </summary>
        private readonly Action<bool> _suppressSelection;
        /// <summary>
        /// Licence check consulted by EnsureAccess; passing null to the constructor substitutes a
        /// callback that always allows access.
        /// </summary>
        private readonly Func<bool> _canUseBririto;
        // Name of the element most recently inserted via Insert(). Consumed once by
        // ConsumeLastInsertedElementName().
        private string _lastInsertedElementName;

        public SmartElementManager(PowerPointApp app, Action<bool> suppressSelection, Func<bool> canUseBririto = null) {
            _app = app;
            _suppressSelection = suppressSelection;
            _canUseBririto = canUseBririto ?? (() => true);
        }

        // Inserts a new default element in the centre of the active slide. Returns its shape name.
        public string Insert(SmartElementType type) {
            EnsureAccess();
            PowerPointSlide slide = ActiveSlide();
            SmartElementModel model = SmartElementModel.CreateDefault(type);
            PowerPointPresentation pres = (PowerPointPresentation)slide.Parent;
            float slideW = pres.PageSetup.SlideWidth;
            float slideH = pres.PageSetup.SlideHeight;
            var (width, height) = SmartElementLayout.DefaultSize(type);
            float w = (float)width;
            float h = (float)height;
            // Evaluation boxes do not keep the default width: ResolveEvaluationBoxSize derives
            // both dimensions from the default height and the model's stage count.
            if (type == SmartElementType.Evaluation) {
                var evalSize = SmartElementLayout.ResolveEvaluationBoxSize(height, model.StageCount);
                w = (float)evalSize.width;
                h = (float)evalSize.height;
            }

            _app.StartNewUndoEntry();
            _suppressSelection(true);
            try {
                // Centring example: on a 960 by 540 point slide, a 300 by 100 box is placed at
                // left 330 and top 220.
                PowerPointShape shape = SmartElementRenderer.Render(slide, model, (slideW - w) / 2f, (slideH - h) / 2f, w, h);
                if (RequiresLockedAspectRatio(type)) {
                    // Locking is best-effort; a failure is logged and the insert still returns the
                    // new name.
                    try { shape.LockAspectRatio = MsoTriState.msoTrue; }
                    catch (Exception ex) { Log.Error("LockSmartElementAspectRatioOnInsert", ex); }
                }
                // Stays set until ConsumeLastInsertedElementName reads it, so a second insert
                // before that call overwrites the first name.
                _lastInsertedElementName = shape.Name;
                shape.Select(MsoTriState.msoTrue);
                return shape.Name;
            } finally {
                _suppressSelection(false);
            }
        }

        /// <summary>
        /// Types that keep aspect-ratio locking on, both after Insert and after Redraw, where this
        /// overrides the lock state captured from the old shape.
        /// </summary>
        private static bool RequiresLockedAspectRatio(SmartElementType type) {
            return type == SmartElementType.Timeline
                || type == SmartElementType.TrafficLight
                || type == SmartElementType.Evaluation;
        }

        // Returns the name of an element that was just inserted (clearing the record),
        // or null if the last selection change was not a fresh insertion.
        public string ConsumeLastInsertedElementName() {
            string name = _lastInsertedElementName;
            _lastInsertedElementName = null;
            return name;
        }

        // Recovers which Smart Element a shape (or its captured text range) belongs to.
        // Returns false if the selection is not a Bririto element.
        public bool TryGetElementFromSelection(Selection sel, out PowerPointShape element, out SmartElementModel model) {
            element = null;
            model = null;
            try {
                // Only shape and text selections qualify; for a text selection the owning shape is
                // still reached through ShapeRange.
                if (sel.Type != PpSelectionType.ppSelectionShapes && sel.Type != PpSelectionType.ppSelectionText) return false;
                try {
                    // A single child shape selected inside a group is tried first, so the element
                    // is found by walking up from the child; if the child-range properties throw
                    // or do not resolve, the outer shape range is used instead.
                    if (sel.HasChildShapeRange && sel.ChildShapeRange.Count == 1 &&
                        TryResolveElementShape(sel.ChildShapeRange[1], out element, out model)) {
                        return true;
                    }
                } catch { }
                ShapeRange sr = sel.ShapeRange;
                // Several selected shapes are never treated as one element.
                if (sr.Count != 1) return false;
                return TryResolveElementShape(sr[1], out element, out model);
            } catch { }
            return false;
        }

        // Resolves the Smart Element visually under a point in screen pixels,
        // checking the topmost shapes first.
        public bool TryResolveElementAtCursor(double cursorPxX, double cursorPxY, out PowerPointShape element, out SmartElementModel model) {
            element = null;
            model = null;
            try {
                PowerPointWindow window = _app.ActiveWindow;
                PowerPointSlide slide = null;
                try { slide = ActiveSlide(); } catch { }
                if (window == null || slide == null) return false;

                // Shape indices are 1-based and later indices lie above earlier ones, so counting
                // down from Count returns the topmost tagged element whose rectangle contains the
                // cursor.
                for (int i = slide.Shapes.Count; i >= 1; i--) {
                    PowerPointShape top = slide.Shapes[i];
                    string tag = GetTag(top);
                    // Untagged shapes and tags that fail to parse are skipped, so an ordinary
                    // shape lying above an element does not block the hit.
                    if (string.IsNullOrEmpty(tag)) continue;
                    var candidateModel = SmartElementModel.FromJson(tag);
                    if (candidateModel == null) continue;
                    // The hit test uses the shape's Left, Top, Width and Height rectangle as
                    // converted by ScreenBounds.
                    ChartScreenBounds bounds = ScreenBounds(top, window);
                    if (!bounds.Contains(cursorPxX, cursorPxY)) continue;
                    element = top;
                    model = candidateModel;
                    return true;
                }
            } catch { }
            return false;
        }

        // Returns screen-pixel bounds for a Smart Element.
        public bool TryGetElementScreenBounds(string elementName, out ChartScreenBounds bounds) {
            bounds = default(ChartScreenBounds);
            try {
                // Find throws when no tagged shape has this name; the catch turns that into false.
                PowerPointShape shape = Find(elementName).shape;
                PowerPointWindow window = _app.ActiveWindow;
                if (shape == null || window == null) return false;
                bounds = ScreenBounds(shape, window);
                // Bounds are still assigned when IsUsable is false, but the call then reports
                // failure.
                return bounds.IsUsable;
            } catch {
                bounds = default(ChartScreenBounds);
                return false;
            }
        }

        // PowerPoint reports slide coordinates in points. Convert the shape rectangle into
        // screen pixels.
        private static ChartScreenBounds ScreenBounds(PowerPointShape shape, PowerPointWindow window) {
            // Example: a shape with Left 100 and Width 200 spans the pixels PointsToScreenPixelsX
            // returns for 100 and 300 points.
            return new ChartScreenBounds(
                window.PointsToScreenPixelsX(shape.Left),
                window.PointsToScreenPixelsY(shape.Top),
                window.PointsToScreenPixelsX(shape.Left + shape.Width),
                window.PointsToScreenPixelsY(shape.Top + shape.Height));
        }

        /// <summary>
        /// Walks from the shape up through ParentGroup until a tagged shape is found. The first tag
        /// met decides the result: if it does not parse, the walk stops with false instead of
        /// trying outer groups. A failing ParentGroup read sets shape to null and ends the loop.
        /// </summary>
        private static bool TryResolveElementShape(PowerPointShape shape, out PowerPointShape element, out SmartElementModel model) {
            element = null;
            model = null;
            while (shape != null) {
                string tag = GetTag(shape);
                if (!string.IsNullOrEmpty(tag)) {
                    SmartElementModel candidate = SmartElementModel.FromJson(tag);
                    if (candidate == null) return false;
                    element = shape;
                    model = candidate;
                    return true;
                }
                try { shape = shape.ParentGroup; } catch { shape = null; }
            }
            return false;
        }

        /// <summary>
        /// Returns null instead of throwing when the tag cannot be read; callers treat null or
        /// empty as not an element.
        /// </summary>
        public static string GetTag(PowerPointShape s) {
            try { return s.Tags["SIMPLLELEMENT"]; } catch { return null; }
        }

        // Finds a shape anywhere in the deck by name (searches the active slide first).
        public (PowerPointSlide slide, PowerPointShape shape) Find(string elementName) {
            // Names match case-insensitively and only tagged shapes count, so an untagged shape
            // with the same name is passed over. An error reading the active slide falls through
            // to the full deck scan, which also revisits the active slide.
            PowerPointPresentation pres = _app.ActivePresentation;
            try {
                PowerPointSlide active = ActiveSlide();
                foreach (PowerPointShape s in active.Shapes) {
                    if (string.Equals(s.Name, elementName, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(GetTag(s))) return (active, s);
                }
            } catch { }
            foreach (PowerPointSlide sl in pres.Slides) {
                foreach (PowerPointShape s in sl.Shapes) {
                    if (string.Equals(s.Name, elementName, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(GetTag(s))) return (sl, s);
                }
            }
            // GetModel, Redraw, Delete and TryGetElementScreenBounds all rely on this exception
            // for a missing name; only the last one catches it.
            throw new InvalidOperationException("Smart Element '" + elementName + "' was not found (was it deleted?).");
        }

        /// <summary>
        /// Throws if the element is missing, via Find, or if its tag no longer parses.
        /// </summary>
        public SmartElementModel GetModel(string elementName) {
            var found = Find(elementName);
            SmartElementModel m = SmartElementModel.FromJson(GetTag(found.shape));
            if (m == null) throw new InvalidOperationException("Smart Element data could not be read.");
            return m;
        }

        // Redraws (replaces) an element in place. If select=true, the new shape is selected.
        public void Redraw(string elementName, SmartElementModel model, bool select = false) {
            EnsureAccess();
            var (slide, old) = Find(elementName);
            // Read before anything changes, because the old shape is deleted on commit;
            // select=true forces reselection regardless.
            bool wasSelected = select || IsSelected(old);
            // Provides the position, size, rotation, z-order, visibility, text metadata and
            // non-element tags that the replacement inherits.
            ElementShapeSnapshot snapshot = ElementShapeSnapshot.Capture(old);

            // TrafficLight and PercentBar boxes are re-fitted from the current size and
            // orientation, and Evaluation boxes from the current height and stage count, so the
            // replacement is drawn at the re-fitted size instead of the old box.
            if (model.Type == SmartElementType.TrafficLight || model.Type == SmartElementType.PercentBar) {
                var size = SmartElementLayout.ResolveTrafficLightBoxSize(
                    snapshot.Width, snapshot.Height, model.Orientation);
                snapshot.Width = (float)size.width;
                snapshot.Height = (float)size.height;
            } else if (model.Type == SmartElementType.Evaluation) {
                var size = SmartElementLayout.ResolveEvaluationBoxSize(snapshot.Height, model.StageCount);
                snapshot.Width = (float)size.width;
                snapshot.Height = (float)size.height;
            }
            // Forces the lock on for these types even if the old shape had it off;
            // PrepareCandidate applies it last.
            if (RequiresLockedAspectRatio(model.Type)) snapshot.LockAspectRatio = MsoTriState.msoTrue;

            _app.StartNewUndoEntry();
            _suppressSelection(true);
            try {
                // A unique temporary name keeps the candidate distinct from the original, which
                // keeps the real name until commit.
                string candidateName = "__BriritoElementCandidate_" + Guid.NewGuid().ToString("N");
                // Delegates passed: render at the snapshot box under the temporary name,
                // ValidateCandidate against the requested model, copy snapshot properties onto the
                // candidate, and DeleteCandidate as the disposal routine.
                PowerPointShape candidate = ReplacementTransaction.Prepare(
                    () => SmartElementRenderer.Render(slide, model, snapshot.Left, snapshot.Top, snapshot.Width, snapshot.Height, candidateName),
                    candidateValue => ValidateCandidate(candidateValue, model),
                    candidateValue => snapshot.PrepareCandidate(candidateValue),
                    DeleteCandidate);

                // Selection suppression stays on through commit, z-order restoration and
                // reselection.
                CommitReplacement(slide, old, candidate, snapshot, wasSelected);
            } finally {
                _suppressSelection(false);
            }
        }

        /// <summary>
        /// Resolves the selection the same way as TryGetElementFromSelection, so a selected child
        /// inside the element's group counts as the element. Names are compared case-insensitively,
        /// and any failure means not selected.
        /// </summary>
        private bool IsSelected(PowerPointShape shape) {
            try {
                Selection sel = _app.ActiveWindow.Selection;
                if (sel == null) return false;
                PowerPointShape selected;
                SmartElementModel model;
                return TryGetElementFromSelection(sel, out selected, out model)
                    && string.Equals(selected.Name, shape.Name, StringComparison.OrdinalIgnoreCase);
            } catch { return false; }
        }

        /// <summary>
        /// Throws for a missing shape, a zero or negative size, an unreadable element tag, or a tag
        /// whose type differs from the requested model.
        /// </summary>
        private static void ValidateCandidate(PowerPointShape candidate, SmartElementModel expected) {
            if (candidate == null) throw new InvalidOperationException("The replacement Smart Element was not created.");
            if (candidate.Width <= 0f || candidate.Height <= 0f)
                throw new InvalidOperationException("The replacement Smart Element has invalid dimensions.");
            SmartElementModel roundTrip = SmartElementModel.FromJson(GetShapeTag(candidate, "SIMPLLELEMENT"));
            if (roundTrip == null) throw new InvalidOperationException("The replacement Smart Element did not retain readable data.");
            if (roundTrip.Type != expected.Type)
                throw new InvalidOperationException("The replacement Smart Element type failed validation.");
        }

        private static string GetShapeTag(PowerPointShape shape, string key) {
            try { return shape.Tags[key]; } catch { return null; }
        }

        /// <summary>
        /// The adapter receives the snapshot's name, which is the original name, so commit hands
        /// that name to the candidate. Z-order restoration and reselection run afterwards and only
        /// log on failure.
        /// </summary>
        private static void CommitReplacement(PowerPointSlide slide, PowerPointShape original, PowerPointShape candidate, ElementShapeSnapshot snapshot, bool select) {
            ReplacementTransaction.Commit(
                new PowerPointReplacementCommitAdapter(slide, original, candidate, snapshot.Name),
                Log.Write);
            snapshot.RestoreCommittedZOrder(candidate);
            if (select) {
                try { candidate.Select(MsoTriState.msoTrue); }
                catch (Exception ex) { Log.Error("SelectSmartElementReplacement", ex); }
            }
        }

        /// <summary>
        /// Tolerates null; deletion errors are logged, not rethrown.
        /// </summary>
        private static void DeleteCandidate(PowerPointShape candidate) {
            try { if (candidate != null) candidate.Delete(); }
            catch (Exception ex) { Log.Error("DeleteSmartElementReplacementCandidate", ex); }
        }

        /// <summary>
        /// Adapter for ReplacementTransaction.Commit. The original is renamed to a unique backup
        /// name, the candidate takes the original name, and the original is deleted. The remaining
        /// members let the transaction check for the renamed original, remove the candidate and
        /// give the original its name back.
        /// </summary>
        private sealed class PowerPointReplacementCommitAdapter : IReplacementCommitAdapter {
            private readonly PowerPointSlide _slide;
            private readonly PowerPointShape _original;
            private readonly PowerPointShape _candidate;
            private readonly string _originalName;
            private readonly string _backupName = "__BriritoElementOriginal_" + Guid.NewGuid().ToString("N");

            public PowerPointReplacementCommitAdapter(PowerPointSlide slide, PowerPointShape original, PowerPointShape candidate, string originalName) {
                _slide = slide;
                _original = original;
                _candidate = candidate;
                _originalName = originalName;
            }

            public void RenameOriginalForRollback() {
                _original.Name = _backupName;
                // Reading the name back turns a rename that PowerPoint did not apply into an
                // exception instead of a silent mismatch.
                if (!string.Equals(_original.Name, _backupName, StringComparison.Ordinal))
                    throw new InvalidOperationException("The original Smart Element could not enter replacement mode.");
            }

            public void RenameCandidateForCommit() {
                _candidate.Name = _originalName;
                if (!string.Equals(_candidate.Name, _originalName, StringComparison.Ordinal))
                    throw new InvalidOperationException("The replacement Smart Element name could not be preserved.");
            }

            public void DeleteOriginal() { _original.Delete(); }

            /// <summary>
            /// Searches the slide for the backup name with ordinal comparison instead of using the
            /// held reference.
            /// </summary>
            public bool OriginalExists() {
                foreach (PowerPointShape shape in _slide.Shapes) {
                    if (string.Equals(shape.Name, _backupName, StringComparison.Ordinal)) return true;
                }
                return false;
            }

            public void DeleteCandidate() { _candidate.Delete(); }

            public void RestoreOriginalName() { _original.Name = _originalName; }
        }

        /// <summary>
        /// Captured from the old shape before any change, so its properties can be reapplied to the
        /// replacement.
        /// </summary>
        private sealed class ElementShapeSnapshot {
            public string Name;
            public float Left, Top, Width, Height, Rotation;
            public int ZOrderPosition;
            public MsoTriState LockAspectRatio;
            public MsoTriState Visible;
            public string AlternativeText;
            public string Title;
            public readonly List<KeyValuePair<string, string>> Tags = new List<KeyValuePair<string, string>>();

            public static ElementShapeSnapshot Capture(PowerPointShape shape) {
                var snapshot = new ElementShapeSnapshot {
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
                Tags shapeTags = shape.Tags;
                // Tags are 1-based. The element tag is skipped because the candidate already
                // carries its freshly rendered model; all other tags are copied.
                for (int i = 1; i <= shapeTags.Count; i++) {
                    string key = shapeTags.Name(i);
                    if (string.Equals(key, "SIMPLLELEMENT", StringComparison.OrdinalIgnoreCase)) continue;
                    snapshot.Tags.Add(new KeyValuePair<string, string>(key, shapeTags.Value(i)));
                }
                return snapshot;
            }

            /// <summary>
            /// The aspect lock is released first so Width and Height can be set independently; the
            /// captured lock state is reapplied at the end.
            /// </summary>
            public void PrepareCandidate(PowerPointShape candidate) {
                candidate.LockAspectRatio = MsoTriState.msoFalse;
                candidate.Width = Width;
                candidate.Height = Height;
                candidate.Rotation = Rotation;
                candidate.Left = Left;
                candidate.Top = Top;
                candidate.Visible = Visible;
                candidate.AlternativeText = AlternativeText;
                candidate.Title = Title;
                foreach (KeyValuePair<string, string> tag in Tags)
                    candidate.Tags.Add(tag.Key, tag.Value);
                candidate.LockAspectRatio = LockAspectRatio;
            }

            /// <summary>
            /// Moves the candidate one step at a time in the direction ZOrderDirection reports
            /// until it returns 0, capped at 10000 steps. A remaining gap is logged, not thrown,
            /// and any exception is also logged.
            /// </summary>
            public void RestoreCommittedZOrder(PowerPointShape candidate) {
                try {
                    int guard = 0;
                    int direction;
                    while ((direction = ReplacementTransaction.ZOrderDirection(candidate.ZOrderPosition, ZOrderPosition)) != 0 && guard++ < 10000) {
                        candidate.ZOrder(direction < 0 ? MsoZOrderCmd.msoSendBackward : MsoZOrderCmd.msoBringForward);
                    }
                    if (candidate.ZOrderPosition != ZOrderPosition) {
                        Log.Write(string.Format("Smart Element replacement retained at z-order {0}; requested {1}.",
                            candidate.ZOrderPosition, ZOrderPosition));
                    }
                } catch (Exception ex) { Log.Error("RestoreSmartElementReplacementZOrder", ex); }
            }
        }

        /// <summary>
        /// Opens an undo entry but does not suppress selection; throws if no tagged shape has the
        /// name.
        /// </summary>
        public void Delete(string elementName) {
            EnsureAccess();
            var found = Find(elementName);
            _app.StartNewUndoEntry();
            found.shape.Delete();
        }

        private void EnsureAccess() {
            // Runs first in Insert, Redraw and Delete, before any slide access.
            if (!_canUseBririto()) throw new InvalidOperationException("A valid Bririto trial or licence is required.");
        }

        /// <summary>
        /// Any failure reaching the active view's slide, such as no window or a view without a
        /// slide, becomes one InvalidOperationException with a user-facing message.
        /// </summary>
        private PowerPointSlide ActiveSlide() {
            try {
                return _app.ActiveWindow.View.Slide;
            } catch {
                throw new InvalidOperationException("Open a presentation and select a slide first.");
            }
        }
    }
}
