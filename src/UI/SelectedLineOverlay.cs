/*
 * Draws a translucent blue highlight over each selected line on screen, using a reusable pool of
 * borderless, topmost, click-through windows. Show walks the lines in order, takes one pooled
 * window per usable line, sets it to draw a bar or a diagonal, places it over the line's screen
 * bounds and hides the leftovers. HideIfShown and Shutdown work on the same pool and shown flag;
 * Shutdown closes and drops every window, so a later Show builds fresh ones.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Bririto.Addin.Model;
using Bririto.Addin.Services;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using PenLineCap = System.Windows.Media.PenLineCap;
using Rectangle = System.Windows.Shapes.Rectangle;
using Stretch = System.Windows.Media.Stretch;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Visibility = System.Windows.Visibility;
using WpfApp = System.Windows.Application;

namespace Bririto.Addin.UI
{
    internal static class SelectedLineOverlay
    {
        /// <summary>
        /// Pooled overlay windows, indexed by their position in the last Show call; only Shutdown
        /// removes them.
        /// </summary>
        private static readonly List<LineWindow> _windows = new List<LineWindow>();
        private static readonly Color Selected = Color.FromRgb(68, 114, 196);
        /// <summary>
        /// True when the last completed Show placed at least one window, which lets HideIfShown
        /// skip work.
        /// </summary>
        private static bool _shown;
        public static bool IsShown { get { return _shown; } }

        public static void Show(IReadOnlyList<SelectedLine> lines)
        {
            try
            {
                var used = 0;
                if (lines != null)
                {
                    foreach (var line in lines)
                    {
                        // A zero slope means a straight bar, so those bounds are padded before the
                        // usability check; diagonal lines keep their bounds as given.
                        int slope = AnnotationLineOverlayGeometry.MarkSlope(line.Slope, line.Bounds.Height);
                        ChartScreenBounds bounds = slope == 0 ? Widen(line.Bounds) : line.Bounds;
                        if (!bounds.IsUsable)
                            continue;

                        // used only grows for placed lines, so skipped lines leave no gap in the
                        // pool: three lines with the second unusable fill windows 0 and 1.
                        LineWindow window = Window(used++);
                        window.SetSlope(slope);
                        if (!window.IsVisible)
                            window.Show();
                        Native.PlaceOverlayWindow(window, bounds.Left, bounds.Top, bounds.Right, bounds.Bottom);
                    }
                }
                // Windows beyond this call's count stay pooled but hidden, so a shorter selection
                // leaves no stale highlights.
                for (var i = used; i < _windows.Count; i++)
                    Hide(_windows[i]);
                _shown = used > 0;
            }
            catch (Exception ex)
            {
                Log.Error("SelectedLineOverlay", ex);
            }
        }

        public static void HideIfShown()
        {
            if (!_shown)
                return;
            _shown = false;
            foreach (LineWindow window in _windows)
                Hide(window);
        }

        public static void Shutdown()
        {
            _shown = false;
            foreach (LineWindow window in _windows)
            {
                try
                {
                    // Close errors are ignored so one failing window neither stops the others
                    // closing nor keeps the list from being cleared.
                    window.Close();
                }
                catch
                {
                }
            }
            _windows.Clear();
        }

        private static ChartScreenBounds Widen(ChartScreenBounds line)
        {
            const double ribbon = 2.5;
            // Pads only the narrow axis: a 0-wide, 40-tall line gets 2.5 as the horizontal
            // inflation, while a wide flat line gets it as the vertical one.
            return line.Height >= line.Width ? line.Inflate(ribbon, 0) : line.Inflate(0, ribbon);
        }

        private static LineWindow Window(int index)
        {
            // Creates windows lazily until the index exists; Show asks for indexes in sequence, so
            // each call adds at most one.
            while (_windows.Count <= index)
                _windows.Add(new LineWindow());
            return _windows[index];
        }

        private static void Hide(LineWindow window)
        {
            try
            {
                if (window?.IsVisible == true)
                    window.Hide();
            }
            catch
            {
            }
        }

        private sealed class LineWindow : System.Windows.Window
        {
            /// <summary>
            /// Unit-square diagonals, frozen so every window can share one immutable instance;
            /// Stretch.Fill scales them to the window's size.
            /// </summary>
            private static readonly Geometry DescendingLine = Frozen(new LineGeometry(new Point(0, 0), new Point(1, 1)));
            private static readonly Geometry AscendingLine = Frozen(new LineGeometry(new Point(0, 1), new Point(1, 0)));
            private readonly Rectangle _bar;
            private readonly Path _diagonal;

            private static Geometry Frozen(Geometry geometry)
            {
                geometry.Freeze();
                return geometry;
            }

            public LineWindow()
            {
                AllowsTransparency = true;
                Background = Brushes.Transparent;
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                ShowInTaskbar = false;
                ShowActivated = false;
                Topmost = true;
                IsHitTestVisible = false;
                Width = 1;
                Height = 1;
                Opacity = 0.75;

                _bar = new Rectangle
                {
                    Fill = new SolidColorBrush(Selected),
                    RadiusX = 1,
                    RadiusY = 1
                };
                _diagonal = new Path
                {
                    Stroke = new SolidColorBrush(Selected),
                    StrokeThickness = 4,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    Stretch = Stretch.Fill,
                    Visibility = Visibility.Collapsed
                };
                var grid = new Grid();
                grid.Children.Add(_bar);
                grid.Children.Add(_diagonal);
                Content = grid;

                // The native window handle exists only once SourceInitialized fires, so the
                // click-through style is applied then rather than in the constructor.
                SourceInitialized += (s, e) => Native.MakeClickThrough(this);
            }

            public void SetSlope(int slope)
            {
                bool straight = slope == 0;
                _bar.Visibility = straight ? Visibility.Visible : Visibility.Collapsed;
                _diagonal.Visibility = straight ? Visibility.Collapsed : Visibility.Visible;
                if (straight)
                    return;
                // Slope 1 draws top-left to bottom-right; any other nonzero value draws
                // bottom-left to top-right.
                _diagonal.Data = slope == 1 ? DescendingLine : AscendingLine;
            }
        }
    }
}
