using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Bririto.Addin.Services;

namespace Bririto.Addin.UI
{
    /// <summary>
    /// A short notice beside the cursor after a chart edit was refused or changed, such as a
    /// label value that could not be written back. One click-through window, styled like the
    /// drag readout, that retires itself after a few seconds.
    /// </summary>
    internal static class ChartEditNotice
    {
        private const double CursorOffsetDipX = 14.0;
        private const double CursorOffsetDipY = 18.0;
        private static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(4);

        private static NoticeWindow _window;
        private static DispatcherTimer _timer;

        /// <summary>Show the notice near the cursor; an empty notice shows nothing.</summary>
        public static void Show(string notice)
        {
            // Callers pass "" when there is nothing to say, so this is the common case.
            if (string.IsNullOrWhiteSpace(notice)) return;
            try
            {
                if (_window == null) _window = new NoticeWindow();
                (double x, double y) = Native.CursorPx();
                _window.ShowAt(notice, x, y, CursorOffsetDipX, CursorOffsetDipY);

                // A new notice restarts the clock, so it stays up for its full lifetime.
                if (_timer == null)
                {
                    _timer = new DispatcherTimer { Interval = Lifetime };
                    _timer.Tick += (s, e) => Retire();
                }
                _timer.Stop();
                _timer.Start();
            }
            catch (Exception ex)
            {
                Log.Error("ChartEditNotice", ex);
            }
        }

        public static void Shutdown()
        {
            // The fields are cleared before closing, so a later Show builds a fresh window.
            DispatcherTimer timer = _timer;
            _timer = null;
            NoticeWindow window = _window;
            _window = null;
            try { timer?.Stop(); }
            catch { }
            try { window?.Close(); }
            catch { }
        }

        private static void Retire()
        {
            _timer?.Stop();
            try { if (_window?.IsVisible == true) _window.Hide(); }
            catch { }
        }

        /// <summary>Borderless, click-through bubble, the readout's look.</summary>
        private sealed class NoticeWindow : Window
        {
            private readonly Border _box;
            private readonly TextBlock _label;

            internal NoticeWindow()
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

                _label = new TextBlock
                {
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 11.5,
                    Foreground = Brushes.White,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 320
                };
                _box = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(0x26, 0x44, 0x78)),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(7, 3, 7, 3),
                    Child = _label
                };
                Content = _box;

                SourceInitialized += (s, e) => Native.MakeClickThrough(this);
            }

            public void ShowAt(string text, double cursorPxX, double cursorPxY, double offsetDipX, double offsetDipY)
            {
                _label.Text = text;
                if (!IsVisible) Show();
                // Measured at its natural size (wrapped at MaxWidth) before placing, as the
                // readouts do.
                _box.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Size desired = _box.DesiredSize;
                Native.PlaceReadoutNearCursor(this, cursorPxX, cursorPxY,
                    Math.Max(desired.Width, 24), Math.Max(desired.Height, 14),
                    offsetDipX, offsetDipY);
            }
        }
    }
}
