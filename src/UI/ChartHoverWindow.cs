using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bririto.Addin.Services;

namespace Bririto.Addin.UI
{
    /// <summary>
    /// Click-through outlines on the chart: one follows the element under the cursor while
    /// nothing is open, the other marks the element whose panel is open. Each is a single
    /// reused window, placed in screen pixels like the other overlays.
    /// </summary>
    internal static class ChartHoverWindow
    {
        /// <summary>Accent of both outlines, the selected-line blue.</summary>
        private static readonly Color Accent = Color.FromRgb(68, 114, 196);

        private static OutlineWindow _hover;
        private static OutlineWindow _selection;

        /// <summary>
        /// Outline the hovered target: a feature gets a firm frame, the chart as a whole a thin
        /// one. Bounds that cannot be used hide the outline.
        /// </summary>
        public static void ShowTarget(ChartHoverTarget target)
        {
            try
            {
                if (_hover == null) _hover = new OutlineWindow();
                Place(_hover, target.Bounds, target.IsFeature ? 2.0 : 1.0);
            }
            catch (Exception ex)
            {
                Log.Error("ChartHoverWindow", ex);
            }
        }

        /// <summary>Hide the hover outline; the selection outline is left to its panel.</summary>
        public static void HideIfShown()
        {
            Hide(_hover);
        }

        /// <summary>Mark the element whose panel is open.</summary>
        public static void ShowSelection(ChartScreenBounds bounds)
        {
            try
            {
                if (_selection == null) _selection = new OutlineWindow();
                Place(_selection, bounds, 2.0);
            }
            catch (Exception ex)
            {
                Log.Error("ChartHoverWindow", ex);
            }
        }

        public static void HideSelection()
        {
            Hide(_selection);
        }

        /// <summary>Close both windows; the next Show builds fresh ones.</summary>
        public static void Shutdown()
        {
            OutlineWindow hover = _hover;
            OutlineWindow selection = _selection;
            _hover = null;
            _selection = null;
            try { hover?.Close(); }
            catch { }
            try { selection?.Close(); }
            catch { }
        }

        private static void Place(OutlineWindow window, ChartScreenBounds bounds, double thickness)
        {
            if (!bounds.IsUsable)
            {
                Hide(window);
                return;
            }
            // The frame sits just outside the element, so it does not cover its edges.
            ChartScreenBounds rect = bounds.Inflate(thickness + 1, thickness + 1);
            window.SetThickness(thickness);
            if (!window.IsVisible) window.Show();
            Native.PlaceOverlayWindow(window, rect.Left, rect.Top, rect.Right, rect.Bottom);
        }

        private static void Hide(OutlineWindow window)
        {
            try { if (window?.IsVisible == true) window.Hide(); }
            catch { }
        }

        /// <summary>Borderless, transparent, click-through window holding an accent frame.</summary>
        private sealed class OutlineWindow : Window
        {
            private readonly Border _frame;

            internal OutlineWindow()
            {
                AllowsTransparency = true;
                Background = Brushes.Transparent;
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                ShowInTaskbar = false;
                ShowActivated = false;
                Topmost = true;
                IsHitTestVisible = false;
                SizeToContent = SizeToContent.Manual;
                Width = 1;
                Height = 1;

                _frame = new Border
                {
                    BorderBrush = new SolidColorBrush(Accent),
                    Background = Brushes.Transparent,
                    CornerRadius = new CornerRadius(2)
                };
                Content = _frame;

                SourceInitialized += (s, e) => Native.MakeClickThrough(this);
            }

            public void SetThickness(double thickness)
            {
                _frame.BorderThickness = new Thickness(thickness);
            }
        }
    }
}
