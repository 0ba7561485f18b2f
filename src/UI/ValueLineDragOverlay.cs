using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using Bririto.Addin.Services;

namespace Bririto.Addin.UI
{
    /// <summary>
    /// Translucent, click-through preview of a value line while it is being dragged.
    /// </summary>
    internal static class ValueLineDragOverlay
    {
        /// <summary>Ghost thickness in screen pixels.</summary>
        private const double ThicknessPx = 3;

        /// <summary>Orange accent of the ghost line.</summary>
        private static readonly Color Accent = Color.FromRgb(0xED, 0x7D, 0x31);

        /// <summary>Reused single window; created lazily on the first gesture.</summary>
        private static MarkWindow _ghost;

        /// <summary>While <c>true</c> the overlay may follow the gesture (between begin and end).</summary>
        private static bool _live;

        /// <summary>Start a gesture and show the ghost at the given screen bounds.</summary>
        public static void Begin(ChartScreenBounds ghost)
        {
            try
            {
                // Set before placing, so that Track calls during the gesture are accepted even if
                // placing then fails and is logged.
                _live = true;
                // A single window is reused across gestures. Shutdown clears it, so the next Begin
                // builds a new one.
                if (_ghost == null) _ghost = new MarkWindow();
                bool placed = Place(_ghost, ghost);
                Log.Write(string.Format(
                    CultureInfo.InvariantCulture,
                    "ValueLineDrag preview: ghost=[{0:0},{1:0},{2:0},{3:0}] placed={4} visible={5}",
                    ghost.Left, ghost.Top, ghost.Right, ghost.Bottom, placed, _ghost.IsVisible));
            }
            catch (Exception ex)
            {
                Log.Error("ValueLineDragOverlay", ex);
            }
        }

        /// <summary>Move the ghost to new bounds while the gesture is live.</summary>
        public static void Track(ChartScreenBounds ghost)
        {
            // Moves are ignored outside Begin…End, so a late tracking event cannot show the ghost
            // again after End.
            if (!_live || _ghost == null) return;
            try
            {
                Place(_ghost, ghost);
            }
            catch (Exception ex)
            {
                Log.Error("ValueLineDragOverlay", ex);
            }
        }

        public static void End()
        {
            HideIfShown();
        }

        /// <summary>
        /// Hide the ghost without closing <see cref="_ghost"/>; the next Begin reuses it.
        /// </summary>
        public static void HideIfShown()
        {
            // Cleared before hiding, so no Track call reopens the window while it is being hidden.
            _live = false;
            Hide(_ghost);
        }

        /// <summary>Close the reusable window.</summary>
        public static void Shutdown()
        {
            _live = false;
            // The field is detached before Close, so no re-entrant call works with a closing
            // window. Errors from Close are swallowed.
            MarkWindow window = _ghost;
            _ghost = null;
            try { window?.Close(); }
            catch { }
        }

        /// <summary>Bounds of a ghost line spanning the given range, centred on <paramref name="acrossPx"/>.</summary>
        public static ChartScreenBounds Ghost(bool horizontal, double spanLowPx, double spanHighPx, double acrossPx)
        {
            // Half the thickness on each side. For example, across 100 with thickness 3 spans
            // 98.5..101.5. The span ends may come in either order.
            const double t = ThicknessPx / 2.0;
            double lo = Math.Min(spanLowPx, spanHighPx);
            double hi = Math.Max(spanLowPx, spanHighPx);
            return horizontal
                ? new ChartScreenBounds(lo, acrossPx - t, hi, acrossPx + t)
                : new ChartScreenBounds(acrossPx - t, lo, acrossPx + t, hi);
        }

        /// <summary>
        /// Show the window at the given bounds, or hide it when the bounds are smaller than a pixel.
        /// </summary>
        private static bool Place(MarkWindow window, ChartScreenBounds rect)
        {
            // Degenerate bounds hide the window and return false, so Begin logs that nothing was
            // placed.
            if (rect.Right - rect.Left < 1 || rect.Bottom - rect.Top < 1)
            {
                Hide(window);
                return false;
            }
            // Show comes before native placement, presumably because the window needs a handle
            // before native placement can use it.
            if (!window.IsVisible) window.Show();
            Native.PlaceOverlayWindow(window, rect.Left, rect.Top, rect.Right, rect.Bottom);
            return true;
        }

        private static void Hide(MarkWindow window)
        {
            try { if (window?.IsVisible == true) window.Hide(); }
            catch { }
        }

        /// <summary>
        /// Borderless, transparent, click-through window filled with the accent colour.
        /// </summary>
        private sealed class MarkWindow : Window
        {
            internal MarkWindow()
            {
                // AllowsTransparency requires WindowStyle None. Both must be set before the window
                // is first shown.
                AllowsTransparency = true;
                Background = Brushes.Transparent;
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                ShowInTaskbar = false;
                ShowActivated = false;      // showing the ghost must not take focus from the host
                IsHitTestVisible = false;   // click-through on top of the chart

                SizeToContent = SizeToContent.Manual;
                // Manual 1×1 size. The real size comes from the native placement, in screen
                // pixels.
                Width = 1;
                Height = 1;

                Content = new Rectangle
                {
                    Fill = new SolidColorBrush(Accent),
                    Stretch = Stretch.Fill
                };

                // Click-through needs the native handle, which exists only once SourceInitialized
                // has fired.
                SourceInitialized += (_, __) => Native.MakeClickThrough(this);
                Loaded += (_, __) => Native.AttachToHost(this);
            }
        }
    }
}
