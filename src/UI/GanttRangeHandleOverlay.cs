using System;
using System.Globalization;

using Bririto.Addin.Services;

namespace Bririto.Addin.UI
{
    /// <summary>
    /// Drag handles at each end of a Gantt band or span, or a single handle on
    /// a single date: an arrow at either end of a band, a circle for a span or
    /// a point. The handles, the date readout and the drag preview are
    /// click-through topmost windows placed in screen pixels.
    /// </summary>
    internal static class GanttRangeHandleOverlay
    {
        /// <summary>
        /// Padding around an arrow handle's hit area, horizontally and
        /// vertically, so the handle is easier to grab than its mark is wide.
        /// </summary>
        public const double HotPadXPx = 16.0;
        public const double HotPadYPx = 14.0;

        /// <summary>Padding around a circle handle's hit area.</summary>
        public const double CirclePadPx = 7.0;

        /// <summary>
        /// How much larger than its handle a handle window is laid out, so the
        /// glyph has room to grow while hovered.
        /// </summary>
        private const double WindowHeightFactor = 1.6;

        /// <summary>Scale applied to the glyph and its stroke while its handle is hovered.</summary>
        private const double HoverGrowth = 1.30;

        /// <summary>The glyph is drawn at this fraction of the window's own size.</summary>
        private const double RestScale = 0.625;

        private static HandleWindow _startHandleWindow;
        private static HandleWindow _endHandleWindow;
        /// <summary>Shows the date text while a handle or span body is hovered.</summary>
        private static ReadoutWindow _readout;
        /// <summary>Shows where a drag would leave the band.</summary>
        private static PreviewWindow _preview;

        private static ChartScreenBounds _startHandle;
        private static ChartScreenBounds _endHandle;
        private static ChartScreenBounds _body;
        private static string _feature;
        private static string _startText;
        private static string _endText;
        private static string _bodyText;
        private static GanttHandleGlyph _glyph;
        private static bool _singleHandle;
        private static bool _shown;
        private static bool _dragPinned;

        /// <summary>Place arrows at a band's two end handles. <paramref name="band"/> is the whole band; the readout shows the start or end text while the matching handle is hovered.</summary>
        public static void ShowForBand(
            ChartScreenBounds band,
            ChartScreenBounds startHandle,
            ChartScreenBounds endHandle,
            string feature,
            string startText,
            string endText)
        {
            _singleHandle = false;
            Show(GanttHandleGlyph.Arrow, band, startHandle, endHandle, feature,
                 startText, endText, null);
        }

        /// <summary>
        /// Place circles at a span's two end handles. The body runs between
        /// the centres of the two handles, vertically covering both.
        /// </summary>
        public static void ShowForSpan(
            ChartScreenBounds startHandle,
            ChartScreenBounds endHandle,
            string feature,
            string startText,
            string endText,
            string bodyText)
        {
            _singleHandle = false;
            // The body runs from the centre of the start handle to the centre of the end handle,
            // and from the higher top to the lower bottom of the two.
            Show(GanttHandleGlyph.Circle,
                 new ChartScreenBounds(
                     (startHandle.Left + startHandle.Right) / 2.0,
                     Math.Min(startHandle.Top, endHandle.Top),
                     (endHandle.Left + endHandle.Right) / 2.0,
                     Math.Max(startHandle.Bottom, endHandle.Bottom)),
                 startHandle, endHandle, feature, startText, endText, bodyText);
        }

        /// <summary>Place one circle, for a single date: the element <em>is</em> the handle.</summary>
        public static void ShowForPoint(ChartScreenBounds handle, string feature, string dateText)
        {
            _singleHandle = true;
            // The same rectangle serves as body, start and end, so every hit test that asks about
            // either end finds the one handle.
            Show(GanttHandleGlyph.Circle, handle, handle, handle, feature,
                 dateText, dateText, null);
        }

        private static void Show(
            GanttHandleGlyph glyph,
            ChartScreenBounds body,
            ChartScreenBounds startHandle, ChartScreenBounds endHandle,
            string feature, string startText, string endText, string bodyText)
        {
            // Handles that cannot be used take down everything already on screen rather than
            // leaving an earlier band's handles in place.
            if (!startHandle.IsUsable || !endHandle.IsUsable)
            {
                Retire();
                return;
            }

            _glyph = glyph;
            _body = body;
            _startHandle = startHandle;
            _endHandle = endHandle;
            _feature = feature;
            _startText = startText;
            _endText = endText;
            _bodyText = bodyText;
            // The state is stored before any window is placed, because Refresh at the end reads it
            // to set the hover and the readout.
            _shown = true;

            ChartScreenBounds startRect = GlyphRect(glyph, startHandle);
            ChartScreenBounds endRect = GlyphRect(glyph, endHandle);

            // A point uses the start window only; an end window left from an
            // earlier band or span is hidden.
            Place(ref _startHandleWindow, true, startRect);
            if (_singleHandle)
            {
                // The end window is hidden rather than closed so that a later band or span can
                // reuse it.
                if (_endHandleWindow?.IsVisible == true) _endHandleWindow.Hide();
            }
            else
            {
                Place(ref _endHandleWindow, false, endRect);
            }
            LogPlacement(body, startRect, endRect);
            Refresh();
        }

        /// <summary>Tell each window whether its end is hovered and show the readout for the handle or body under the cursor. While a drag is in progress the readout stays hidden.</summary>
        public static void Refresh()
        {
            if (!_shown)
            {
                return;
            }

            // While a drag holds the readout back, hover states are left as they were and only the
            // readout is hidden.
            if (IsDragPinned)
            {
                HideReadout();
                return;
            }

            (double x, double y) = Native.CursorPx();

            bool onStart = IsOver(_startHandle, x, y);
            // The start handle wins where the two hit areas overlap, so at most one window shows
            // as hovered and the readout shows one text.
            bool onEnd = !onStart && IsOver(_endHandle, x, y);
            _startHandleWindow?.SetHovered(onStart);
            _endHandleWindow?.SetHovered(onEnd);

            if (onStart)
            {
                ShowReadout(_startText, x, y);
            }
            else if (onEnd)
            {
                ShowReadout(_endText, x, y);
            }
            else if (_bodyText != null && _body.Contains(x, y))
            {
                ShowReadout(_bodyText, x, y);
            }
            else
            {
                HideReadout();
            }
        }

        /// <summary>
        /// True while the handles are shown and the cursor is inside either
        /// handle's hit area, so the chart can tell a handle drag from other
        /// actions at the same position.
        /// </summary>
        public static bool IsOverHandle(double screenPxX, double screenPxY)
        {
            return _shown
                   && (IsOver(_startHandle, screenPxX, screenPxY)
                       || IsOver(_endHandle, screenPxX, screenPxY));
        }

        /// <summary>The feature whose handles are up, or null when none are.</summary>
        public static string ShownFeature
        {
            get { return _shown ? _feature : null; }
        }

        /// <summary>
        /// The feature whose handle is under the given position, or null when
        /// the position is not over any handle.
        /// </summary>
        public static string HotFeatureAt(double screenPxX, double screenPxY)
        {
            return IsOverHandle(screenPxX, screenPxY) ? _feature : null;
        }

        /// <summary>True while the cursor is over the point handle's hit area. One handle stands for the whole element.</summary>
        public static bool IsOverPointHandle(double screenPxX, double screenPxY)
        {
            return _singleHandle && IsOverHandle(screenPxX, screenPxY);
        }

        /// <summary>True while the cursor is over a span body that has readout text; handles are checked separately and take priority.</summary>
        public static bool IsOverBody(double screenPxX, double screenPxY)
        {
            // The handle check comes last so a position over a handle is never also reported as
            // the body.
            return _shown
                   && _bodyText != null
                   && _body.Contains(screenPxX, screenPxY)
                   && !IsOverHandle(screenPxX, screenPxY);
        }

        /// <summary>
        /// Hit test for an arrow handle: the handle's rectangle padded by
        /// <see cref="HotPadXPx"/> horizontally and <see cref="HotPadYPx"/>
        /// vertically on every side.
        /// </summary>
        /// <remarks>
        /// Coordinates are screen pixels.
        /// </remarks>
        public static bool IsWithinHotZone(
            double screenPxX, double screenPxY,
            double left, double top, double right, double bottom)
        {
            return ChartInteractionHitTest.Contains(
                screenPxX, screenPxY,
                Math.Min(left, right) - HotPadXPx,
                Math.Min(top, bottom) - HotPadYPx,
                Math.Max(left, right) + HotPadXPx,
                Math.Max(top, bottom) + HotPadYPx);
        }

        /// <summary>
        /// Hit test for a circle handle: the handle's rectangle inflated by
        /// <see cref="CirclePadPx"/>.
        /// </summary>
        public static bool IsWithinCircleHotZone(
            double screenPxX, double screenPxY,
            double left, double top, double right, double bottom)
        {
            return ChartInteractionHitTest.ContainsWithPadding(
                screenPxX, screenPxY, left, top, right, bottom, CirclePadPx);
        }

        // ---- drag preview ------------------------------------------------

        /// <summary>
        /// Start a drag: the readout is held back until the drag ends or the
        /// left button is released, and the preview window is made ready.
        /// </summary>
        public static void BeginDrag()
        {
            _dragPinned = true;
            HideReadout();

            if (_preview is null)
            {
                _preview = new PreviewWindow();
            }
        }

        /// <summary>
        /// Show the drag's result as a rectangle of at least 2x2 pixels. Circle
        /// handles move with it so they stay on the preview's ends.
        /// </summary>
        public static void ShowPreview(double left, double top, double right, double bottom)
        {
            // Enforcing a 2x2 minimum keeps a zero-width or zero-height drag result visible as a
            // window.
            ChartScreenBounds rect = new ChartScreenBounds(left, top, right, bottom).EnsureMinimum(2.0, 2.0);

            if (_preview is null)
            {
                _preview = new PreviewWindow();
            }

            if (!_preview.IsVisible)
            {
                _preview.Show();
            }

            Native.PlaceOverlayWindow(_preview, rect.Left, rect.Top, rect.Right, rect.Bottom);

            // Only circle handles follow the preview; a point's single handle
            // sits on its centre.
            if (!_shown || _glyph != GanttHandleGlyph.Circle)
            {
                return;
            }

            if (_singleHandle)
            {
                // A point's handle is centred on the preview's middle, keeping its own glyph size.
                Place(ref _startHandleWindow, true, CentreOn(
                    GlyphRect(GanttHandleGlyph.Circle, _startHandle),
                    (rect.Left + rect.Right) / 2.0, (rect.Top + rect.Bottom) / 2.0));
                return;
            }

            // The start circle is centred on the preview's left edge and the end circle on its
            // right edge, both at mid-height.
            Place(ref _startHandleWindow, true, CentreOn(
                GlyphRect(GanttHandleGlyph.Circle, _startHandle), rect.Left, (rect.Top + rect.Bottom) / 2.0));
            Place(ref _endHandleWindow, false, CentreOn(
                GlyphRect(GanttHandleGlyph.Circle, _endHandle), rect.Right, (rect.Top + rect.Bottom) / 2.0));
        }

        /// <summary>Hide the preview and put the handles back on the band the chart still holds.</summary>
        public static void HidePreview()
        {
            if (_preview?.IsVisible == true)
            {
                _preview.Hide();
            }

            if (!_shown)
            {
                return;
            }

            // Handles go back to the rectangles stored by the last Show, not to where the preview
            // left them.
            Place(ref _startHandleWindow, true, GlyphRect(_glyph, _startHandle));
            if (!_singleHandle)
            {
                Place(ref _endHandleWindow, false, GlyphRect(_glyph, _endHandle));
            }
        }

        private static ChartScreenBounds CentreOn(ChartScreenBounds box, double x, double y)
        {
            return new ChartScreenBounds(
                x - box.Width / 2.0, y - box.Height / 2.0,
                x + box.Width / 2.0, y + box.Height / 2.0);
        }

        /// <summary>End a drag: hide the preview and let the readout follow the cursor again.</summary>
        public static void EndDrag()
        {
            _dragPinned = false;
            HidePreview();
            Refresh();
        }

        public static void HideIfShown()
        {
            // A hide request during a drag is ignored, so the handles and the preview stay up
            // until the drag ends.
            if (IsDragPinned)
            {
                return;
            }

            Retire();
        }

        public static void Shutdown()
        {
            // Each field is cleared before its window is closed, so nothing here refers to a
            // closed window even if Close throws.
            _dragPinned = false;
            _shown = false;
            Close(ref _startHandleWindow);
            Close(ref _endHandleWindow);
            ReadoutWindow readout = _readout;
            _readout = null;
            PreviewWindow preview = _preview;
            _preview = null;
            // A failure closing one window must not stop the other windows from being closed.
            try { readout?.Close(); }
            catch { }

            try { preview?.Close(); }
            catch { }
        }

        /// <summary>
        /// A drag holds back the readout only while the left button is still
        /// down, so a drag whose end was missed does not hold it back for good.
        /// </summary>
        private static bool IsDragPinned
        {
            get
            {
                // The left button is read on every check, so a drag whose end was never reported
                // stops holding back the readout as soon as the button is found released.
                if (_dragPinned && !Native.IsLeftMouseButtonDown())
                {
                    _dragPinned = false;
                }

                return _dragPinned;
            }
        }

        /// <summary>
        /// Stop showing the handles, the preview and the readout.
        /// </summary>
        private static void Retire()
        {
            _shown = false;
            if (_startHandleWindow?.IsVisible == true)
            {
                _startHandleWindow.Hide();
            }

            if (_endHandleWindow?.IsVisible == true)
            {
                _endHandleWindow.Hide();
            }

            if (_preview?.IsVisible == true)
            {
                _preview.Hide();
            }

            HideReadout();
        }

        private static bool IsOver(ChartScreenBounds handle, double x, double y)
        {
            // A handle that is not usable is never hit, whatever the cursor position.
            if (!handle.IsUsable)
            {
                return false;
            }

            return _glyph == GanttHandleGlyph.Arrow
                       ? IsWithinHotZone(x, y, handle.Left, handle.Top, handle.Right, handle.Bottom)
                       : IsWithinCircleHotZone(x, y, handle.Left, handle.Top, handle.Right, handle.Bottom);
        }

        /// <summary>The window rectangle for a handle. An arrow keeps the handle's width and is extended above and below; a circle gets an upright square centred on the handle.</summary>
        private static ChartScreenBounds GlyphRect(GanttHandleGlyph glyph, ChartScreenBounds handle)
        {
            if (glyph == GanttHandleGlyph.Arrow)
            {
                // The arrow window grows by (WindowHeightFactor - 1) / 2 of the handle's height
                // above and below, so a 20-pixel-high handle gets 6 pixels each way and a 32-pixel
                // window; the width is left as it is.
                double overhang = handle.Height * (WindowHeightFactor - 1.0) / 2.0;
                return new ChartScreenBounds(
                    handle.Left, handle.Top - overhang, handle.Right, handle.Bottom + overhang);
            }

            // A circle's window is a square whose side is the handle's longer side times
            // WindowHeightFactor, so a 10x16 handle gets a 25.6-pixel square centred on the
            // handle; the ring stays round whatever the handle's shape.
            double side = Math.Max(handle.Width, handle.Height) * WindowHeightFactor;
            double cx = (handle.Left + handle.Right) / 2.0;
            double cy = (handle.Top + handle.Bottom) / 2.0;
            return new ChartScreenBounds(cx - side / 2.0, cy - side / 2.0, cx + side / 2.0, cy + side / 2.0);
        }

        private static void Place(ref HandleWindow window, bool isStart, ChartScreenBounds rect)
        {
            if (window is null)
            {
                window = new HandleWindow(isStart);
            }

            // The glyph is set on every placement because one window can show an arrow for a band
            // and later a circle for a span or point.
            window.SetGlyph(_glyph);
            if (!window.IsVisible)
            {
                window.Show();
            }

            // Placement happens after Show so the window has a native handle to move and size.
            Native.PlaceOverlayWindow(window, rect.Left, rect.Top, rect.Right, rect.Bottom);
        }

        private static void Close(ref HandleWindow window)
        {
            HandleWindow w = window;
            window = null;
            try { w?.Close(); }
            catch { }
        }

        private static void ShowReadout(string text, double cursorPxX, double cursorPxY)
        {
            // Null, empty or whitespace-only text hides the readout rather than showing an empty
            // box.
            if (string.IsNullOrWhiteSpace(text))
            {
                HideReadout();
                return;
            }

            if (_readout is null)
            {
                _readout = new ReadoutWindow();
            }

            _readout.ShowAt(text, cursorPxX, cursorPxY);
        }

        private static void HideReadout()
        {
            if (_readout?.IsVisible == true)
            {
                _readout.Hide();
            }
        }

        private static void LogPlacement(ChartScreenBounds body, ChartScreenBounds startRect, ChartScreenBounds endRect)
        {
            // The scale is read at the body's centre, the point the logged rectangles are grouped
            // around.
            double scale = Native.ScaleAt((body.Left + body.Right) / 2.0, (body.Top + body.Bottom) / 2.0);
            Log.Write(string.Format(
                CultureInfo.InvariantCulture,
                "GanttHandles shown: glyph={13} body=[{0:0},{1:0},{2:0},{3:0}] startWindow=[{4:0},{5:0},{6:0},{7:0}] endWindow=[{8:0},{9:0},{10:0},{11:0}] scaleAtBodyMid={12:0.###}",
                body.Left, body.Top, body.Right, body.Bottom,
                startRect.Left, startRect.Top, startRect.Right, startRect.Bottom,
                endRect.Left, endRect.Top, endRect.Right, endRect.Bottom,
                scale, _glyph));
        }

        // Accent colour of the handles and the drag preview.
        private static readonly System.Windows.Media.Color Accent =
            System.Windows.Media.Color.FromRgb(0x44, 0x72, 0xC4);

        // ---- the windows -------------------------------------------------

        private sealed class HandleWindow : System.Windows.Window
        {
            // The end handle points right and the start handle points left.
            private const string RightArrow =
                "M0,6 L18,6 L18,0 L30,10 L18,20 L18,14 L0,14 Z";

            private const string LeftArrow =
                "M30,6 L12,6 L12,0 L0,10 L12,20 L12,14 L30,14 Z";

            // Resting stroke widths; hovering multiplies them by HoverGrowth.
            private const double RingStroke = 2.2;
            private const double ArrowStroke = 1.1;

            private readonly bool _isStart;
            private readonly System.Windows.Media.ScaleTransform _scale;
            private readonly System.Windows.Shapes.Path _glyphShape;
            private GanttHandleGlyph? _glyphKind;
            private bool _hovered;

            public HandleWindow(bool isStart)
            {
                _isStart = isStart;
                AllowsTransparency = true;
                Background = System.Windows.Media.Brushes.Transparent;
                WindowStyle = System.Windows.WindowStyle.None;
                ResizeMode = System.Windows.ResizeMode.NoResize;
                ShowInTaskbar = false;
                ShowActivated = false;
                Topmost = true;
                // Together with MakeClickThrough once the native window exists, clicks pass
                // through to the chart beneath.
                IsHitTestVisible = false;

                // Nothing is placed until the first real rect arrives; a one-pixel
                // window in the corner cannot cover anything in the meantime.
                Width = 1.0;
                Height = 1.0;

                _scale = new System.Windows.Media.ScaleTransform(RestScale, RestScale);
                _glyphShape = new System.Windows.Shapes.Path
                {
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                    VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                    RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                    RenderTransform = _scale
                };
                Content = _glyphShape;

                // Starts as an arrow; placing the window sets the glyph in use.
                SetGlyph(GanttHandleGlyph.Arrow);

                // Click-through has to wait for SourceInitialized, when the native window handle
                // first exists.
                SourceInitialized += (s, e) => Native.MakeClickThrough(this);
            }

            /// <summary>The arrow and the circle are different markings, so which one a window shows is state rather than assumed.</summary>
            public void SetGlyph(GanttHandleGlyph glyph)
            {
                // A repeat of the current glyph returns early, so placing a window again does not
                // rebuild its geometry and brushes.
                if (_glyphKind == glyph)
                {
                    return;
                }

                _glyphKind = glyph;
                if (glyph == GanttHandleGlyph.Circle)
                {
                    // The ring is white with an accent outline, while the arrow is accent-filled
                    // with a white outline.
                    _glyphShape.Data = Ring;
                    _glyphShape.Fill = System.Windows.Media.Brushes.White;
                    _glyphShape.Stroke = new System.Windows.Media.SolidColorBrush(Accent);
                }
                else
                {
                    // The start handle gets the left-pointing arrow and the end handle the
                    // right-pointing one.
                    _glyphShape.Data = System.Windows.Media.Geometry.Parse(
                        _isStart ? LeftArrow : RightArrow);
                    _glyphShape.Fill = new System.Windows.Media.SolidColorBrush(Accent);
                    _glyphShape.Stroke = System.Windows.Media.Brushes.White;
                }

                ApplyHoverStyle();
            }

            /// <summary>
            /// Hover feedback only: the glyph and its stroke grow while the
            /// cursor is on the handle. Nothing in the chart changes.
            /// </summary>
            public void SetHovered(bool hovered)
            {
                // Only a change of hover state restyles the glyph, so Refresh can call this on
                // every cursor move.
                if (_hovered == hovered)
                {
                    return;
                }

                _hovered = hovered;
                ApplyHoverStyle();
            }

            private void ApplyHoverStyle()
            {
                // At rest the glyph fills RestScale (0.625) of its window, and hovered it fills
                // 0.625 * 1.30, about 0.81, so the grown glyph still fits inside the window laid
                // out for it.
                double factor = _hovered ? RestScale * HoverGrowth : RestScale;
                _scale.ScaleX = factor;
                _scale.ScaleY = factor;

                // The stroke follows the glyph: the ring and the arrow each have
                // their own resting width, grown by the same factor on hover.
                double restingStroke = _glyphKind == GanttHandleGlyph.Circle ? RingStroke : ArrowStroke;
                // The stroke grows by the same HoverGrowth factor as the glyph.
                _glyphShape.StrokeThickness = _hovered
                    ? restingStroke * HoverGrowth
                    : restingStroke;
            }

            private static readonly System.Windows.Media.Geometry Ring =
                new System.Windows.Media.EllipseGeometry(new System.Windows.Point(10.0, 10.0), 10.0, 10.0);
        }

        /// <summary>
        /// Where a drag would leave the band. One window, shared by both ends —
        /// only one drag is ever in progress. It shows a framed, lightly filled
        /// rectangle in the accent colour.
        /// </summary>
        private sealed class PreviewWindow : System.Windows.Window
        {
            public PreviewWindow()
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
                Content = new System.Windows.Controls.Border
                {
                    BorderBrush = new System.Windows.Media.SolidColorBrush(Accent),
                    BorderThickness = new System.Windows.Thickness(1.5),
                    Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(
                            0x26, Accent.R, Accent.G, Accent.B))
                };

                SourceInitialized += (s, e) => Native.MakeClickThrough(this);
            }
        }

        /// <summary>
        /// A small label with the date text, placed near the cursor.
        /// </summary>
        private sealed class ReadoutWindow : System.Windows.Window
        {
            private const double CursorOffsetDipX = 14.0;
            private const double CursorOffsetDipY = 18.0;

            private readonly System.Windows.Controls.Border _box;
            private readonly System.Windows.Controls.TextBlock _label;

            public ReadoutWindow()
            {
                AllowsTransparency = true;
                Background = System.Windows.Media.Brushes.Transparent;
                WindowStyle = System.Windows.WindowStyle.None;
                ResizeMode = System.Windows.ResizeMode.NoResize;
                ShowInTaskbar = false;
                ShowActivated = false;
                Topmost = true;
                IsHitTestVisible = false;
                SizeToContent = System.Windows.SizeToContent.Manual;
                Width = 1.0;
                Height = 1.0;

                _label = new System.Windows.Controls.TextBlock
                {
                    FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                    FontSize = 11.5,
                    Foreground = System.Windows.Media.Brushes.White,
                    TextAlignment = System.Windows.TextAlignment.Center
                };
                _box = new System.Windows.Controls.Border
                {
                    Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(0x26, 0x44, 0x78)),
                    CornerRadius = new System.Windows.CornerRadius(3.0),
                    Padding = new System.Windows.Thickness(7, 3, 7, 3),
                    Child = _label
                };
                Content = _box;

                SourceInitialized += (s, e) => Native.MakeClickThrough(this);
            }

            /// <summary>Set the text, measure the box and place the window near the cursor at no less than 24x14.</summary>
            public void ShowAt(string text, double cursorPxX, double cursorPxY)
            {
                // The text is set only when it changes, so an unchanged readout is not laid out
                // again on every cursor move.
                if (!string.Equals(_label.Text, text, StringComparison.Ordinal))
                {
                    _label.Text = text;
                }

                // The window is shown before the box is measured and placed.
                if (!IsVisible)
                {
                    Show();
                }

                // Measuring with unbounded space gives the text's natural size, so the readout
                // never wraps.
                _box.Measure(new System.Windows.Size(
                    double.PositiveInfinity, double.PositiveInfinity));
                System.Windows.Size desired = _box.DesiredSize;

                // The size is held to at least 24x14 so a very short text still gives a readable
                // box; the offsets keep it clear of the cursor.
                Native.PlaceReadoutNearCursor(
                    this, cursorPxX, cursorPxY,
                    Math.Max(desired.Width, 24.0),
                    Math.Max(desired.Height, 14.0),
                    CursorOffsetDipX, CursorOffsetDipY);
            }
        }
    }
}
