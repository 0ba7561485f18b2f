using System;
using System.Collections.Generic;
using System.Globalization;
using Bririto.Addin.Model;
using Bririto.Addin.Services;

namespace Bririto.Addin.UI
{
    /// <summary>
    /// Drag handles on the two ends of a CAGR, total growth or level difference line: a circle
    /// at the trailing end and one at the leading end. While an end is dragged, a ring marks
    /// every anchor it can be dropped on and the dragged circle follows the preview. All are
    /// click-through topmost windows placed in screen pixels, like the Gantt range handles.
    /// </summary>
    internal static class GrowthEndpointOverlay
    {
        /// <summary>Padding around a handle's hit area, so the small end is easy to grab.</summary>
        public const double HandlePadPx = 7.0;

        /// <summary>How much larger than its handle a handle window is laid out, so the glyph can grow on hover.</summary>
        private const double WindowHeightFactor = 1.6;

        /// <summary>Scale applied to the glyph and its stroke while its handle is hovered.</summary>
        private const double HoverGrowth = 1.30;

        /// <summary>The glyph is drawn at this fraction of the window's own size.</summary>
        private const double RestScale = 0.625;

        // Accent colour of the handles and the drop targets.
        private static readonly System.Windows.Media.Color Accent =
            System.Windows.Media.Color.FromRgb(0x44, 0x72, 0xC4);

        private static HandleWindow _trailingWindow;
        private static HandleWindow _leadingWindow;
        private static readonly List<HandleWindow> _targetWindows = new List<HandleWindow>();

        private static ChartScreenBounds _trailing;
        private static ChartScreenBounds _leading;
        private static List<ChartScreenBounds> _anchors = new List<ChartScreenBounds>();
        private static string _feature;
        private static GrowthArrowEnd _dragEnd;
        private static bool _shown;
        private static bool _dragPinned;

        /// <summary>
        /// Place circles on the line's two ends. <paramref name="anchors"/> are the places an end
        /// can be dropped; they are shown only once a drag has started.
        /// </summary>
        public static void Show(string feature, ChartScreenBounds trailing, ChartScreenBounds leading,
            IReadOnlyList<ChartScreenBounds> anchors)
        {
            // Ends that cannot be used take down what is on screen rather than leaving an
            // earlier line's handles in place.
            if (!trailing.IsUsable || !leading.IsUsable)
            {
                Retire();
                return;
            }

            _feature = feature;
            _trailing = trailing;
            _leading = leading;
            _anchors = anchors == null ? new List<ChartScreenBounds>() : new List<ChartScreenBounds>(anchors);
            // The state is stored before any window is placed, because Refresh reads it.
            _shown = true;

            Place(ref _trailingWindow, GlyphRect(trailing), false);
            Place(ref _leadingWindow, GlyphRect(leading), false);
            LogPlacement();
            Refresh();
        }

        /// <summary>Tell each handle whether it is hovered. While a drag is in progress hover states are left as they were.</summary>
        public static void Refresh()
        {
            if (!_shown || IsDragPinned) return;

            (double x, double y) = Native.CursorPx();
            bool onTrailing = IsOver(_trailing, x, y);
            // The trailing end wins where the two hit areas overlap, so at most one is hovered.
            bool onLeading = !onTrailing && IsOver(_leading, x, y);
            _trailingWindow?.SetHovered(onTrailing);
            _leadingWindow?.SetHovered(onLeading);
        }

        /// <summary>True while the handles are shown and the position is inside either end's hit area.</summary>
        public static bool IsOverHandle(double screenPxX, double screenPxY)
        {
            return _shown && (IsOver(_trailing, screenPxX, screenPxY) || IsOver(_leading, screenPxX, screenPxY));
        }

        /// <summary>The feature whose handles are up, or null when none are.</summary>
        public static string ShownFeature
        {
            get { return _shown ? _feature : null; }
        }

        /// <summary>The feature whose handle is under the position, or null.</summary>
        public static string HotFeatureAt(double screenPxX, double screenPxY)
        {
            return IsOverHandle(screenPxX, screenPxY) ? _feature : null;
        }

        /// <summary>Hit test for a handle: its rectangle inflated by <see cref="HandlePadPx"/>. Screen pixels.</summary>
        public static bool IsWithinHandleHotZone(
            double screenPxX, double screenPxY,
            double left, double top, double right, double bottom)
        {
            return ChartInteractionHitTest.ContainsWithPadding(
                screenPxX, screenPxY, left, top, right, bottom, HandlePadPx);
        }

        // ---- drag ----------------------------------------------------------

        /// <summary>Start dragging one end: hover states hold until the drag ends or the button is released.</summary>
        public static void BeginDrag(GrowthArrowEnd end)
        {
            _dragEnd = end;
            _dragPinned = true;
        }

        /// <summary>Show a ring on every anchor the dragged end can be dropped on.</summary>
        public static void RevealDragTargets()
        {
            try
            {
                for (int i = 0; i < _anchors.Count; i++)
                {
                    HandleWindow window = i < _targetWindows.Count ? _targetWindows[i] : null;
                    Place(ref window, GlyphRect(_anchors[i]), true);
                    if (i >= _targetWindows.Count) _targetWindows.Add(window);
                }
                for (int i = _anchors.Count; i < _targetWindows.Count; i++)
                    Hide(_targetWindows[i]);
            }
            catch (Exception ex)
            {
                Log.Error("GrowthEndpointOverlay", ex);
            }
        }

        /// <summary>Hide the drop targets; the handles stay.</summary>
        public static void HideDragTargets()
        {
            foreach (HandleWindow window in _targetWindows)
                Hide(window);
        }

        /// <summary>Move the dragged end's circle to where the drop would land, keeping its size.</summary>
        public static void ShowPreview(double x, double y)
        {
            if (!_shown) return;
            try
            {
                if (_dragEnd == GrowthArrowEnd.Start)
                    Place(ref _trailingWindow, CentreOn(GlyphRect(_trailing), x, y), false);
                else
                    Place(ref _leadingWindow, CentreOn(GlyphRect(_leading), x, y), false);
            }
            catch (Exception ex)
            {
                Log.Error("GrowthEndpointOverlay", ex);
            }
        }

        /// <summary>End a drag: hide the targets and put the handles back on the ends the chart holds.</summary>
        public static void EndDrag()
        {
            _dragPinned = false;
            HideDragTargets();
            if (_shown)
            {
                Place(ref _trailingWindow, GlyphRect(_trailing), false);
                Place(ref _leadingWindow, GlyphRect(_leading), false);
            }
            Refresh();
        }

        public static void HideIfShown()
        {
            // A hide request during a drag is ignored, so the handles stay up until it ends.
            if (IsDragPinned) return;
            Retire();
        }

        public static void Shutdown()
        {
            // Each field is cleared before its window is closed, so nothing here refers to a
            // closed window even if Close throws.
            _dragPinned = false;
            _shown = false;
            Close(ref _trailingWindow);
            Close(ref _leadingWindow);
            var targets = new List<HandleWindow>(_targetWindows);
            _targetWindows.Clear();
            foreach (HandleWindow window in targets)
            {
                try { window.Close(); }
                catch { }
            }
        }

        /// <summary>A drag pins the handles only while the left button is still down, so a missed end does not pin them for good.</summary>
        private static bool IsDragPinned
        {
            get
            {
                if (_dragPinned && !Native.IsLeftMouseButtonDown()) _dragPinned = false;
                return _dragPinned;
            }
        }

        private static void Retire()
        {
            _shown = false;
            Hide(_trailingWindow);
            Hide(_leadingWindow);
            HideDragTargets();
        }

        private static bool IsOver(ChartScreenBounds handle, double x, double y)
        {
            return handle.IsUsable
                   && IsWithinHandleHotZone(x, y, handle.Left, handle.Top, handle.Right, handle.Bottom);
        }

        /// <summary>An upright square centred on the handle, its longer side times <see cref="WindowHeightFactor"/>, so the ring stays round.</summary>
        private static ChartScreenBounds GlyphRect(ChartScreenBounds handle)
        {
            double side = Math.Max(handle.Width, handle.Height) * WindowHeightFactor;
            double cx = (handle.Left + handle.Right) / 2.0;
            double cy = (handle.Top + handle.Bottom) / 2.0;
            return new ChartScreenBounds(cx - side / 2.0, cy - side / 2.0, cx + side / 2.0, cy + side / 2.0);
        }

        private static ChartScreenBounds CentreOn(ChartScreenBounds box, double x, double y)
        {
            return new ChartScreenBounds(
                x - box.Width / 2.0, y - box.Height / 2.0,
                x + box.Width / 2.0, y + box.Height / 2.0);
        }

        private static void Place(ref HandleWindow window, ChartScreenBounds rect, bool isTarget)
        {
            if (window is null) window = new HandleWindow(isTarget);
            if (!window.IsVisible) window.Show();
            // Placement after Show, so the window has a native handle to move and size.
            Native.PlaceOverlayWindow(window, rect.Left, rect.Top, rect.Right, rect.Bottom);
        }

        private static void Hide(HandleWindow window)
        {
            try { if (window?.IsVisible == true) window.Hide(); }
            catch { }
        }

        private static void Close(ref HandleWindow window)
        {
            HandleWindow w = window;
            window = null;
            try { w?.Close(); }
            catch { }
        }

        private static void LogPlacement()
        {
            Log.Write(string.Format(
                CultureInfo.InvariantCulture,
                "GrowthHandles shown: feature={8} trailing=[{0:0},{1:0},{2:0},{3:0}] leading=[{4:0},{5:0},{6:0},{7:0}] anchors={9}",
                _trailing.Left, _trailing.Top, _trailing.Right, _trailing.Bottom,
                _leading.Left, _leading.Top, _leading.Right, _leading.Bottom,
                _feature, _anchors.Count));
        }

        // ---- the window ------------------------------------------------------

        /// <summary>
        /// A ring: white with an accent outline for a handle, an unfilled, lighter accent ring
        /// for a drop target.
        /// </summary>
        private sealed class HandleWindow : System.Windows.Window
        {
            private const double RingStroke = 2.2;

            private static readonly System.Windows.Media.Geometry Ring =
                new System.Windows.Media.EllipseGeometry(new System.Windows.Point(10.0, 10.0), 10.0, 10.0);

            private readonly System.Windows.Media.ScaleTransform _scale;
            private readonly System.Windows.Shapes.Path _glyph;
            private bool _hovered;

            public HandleWindow(bool isTarget)
            {
                AllowsTransparency = true;
                Background = System.Windows.Media.Brushes.Transparent;
                WindowStyle = System.Windows.WindowStyle.None;
                ResizeMode = System.Windows.ResizeMode.NoResize;
                ShowInTaskbar = false;
                ShowActivated = false;
                Topmost = true;
                IsHitTestVisible = false;
                Width = 1.0;
                Height = 1.0;
                if (isTarget) Opacity = 0.6;

                _scale = new System.Windows.Media.ScaleTransform(RestScale, RestScale);
                _glyph = new System.Windows.Shapes.Path
                {
                    Data = Ring,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    Fill = isTarget ? System.Windows.Media.Brushes.Transparent : System.Windows.Media.Brushes.White,
                    Stroke = new System.Windows.Media.SolidColorBrush(Accent),
                    StrokeThickness = RingStroke,
                    RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                    RenderTransform = _scale
                };
                Content = _glyph;

                SourceInitialized += (s, e) => Native.MakeClickThrough(this);
            }

            /// <summary>Hover feedback only: the ring and its stroke grow while the cursor is on the handle.</summary>
            public void SetHovered(bool hovered)
            {
                if (_hovered == hovered) return;
                _hovered = hovered;
                double factor = hovered ? RestScale * HoverGrowth : RestScale;
                _scale.ScaleX = factor;
                _scale.ScaleY = factor;
                _glyph.StrokeThickness = hovered ? RingStroke * HoverGrowth : RingStroke;
            }
        }
    }
}
