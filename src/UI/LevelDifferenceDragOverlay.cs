using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bririto.Addin.Services;

namespace Bririto.Addin.UI
{
    /// <summary>
    /// Translucent, click-through ghosts while a level difference arrow or its label is dragged:
    /// a faint mark at every place it can be dropped, and a live mark that follows the nearest
    /// one. Armed on the press, shown once the drag has really started.
    /// </summary>
    internal static class LevelDifferenceDragOverlay
    {
        /// <summary>Orange accent, the value line ghost's.</summary>
        private static readonly Color Accent = Color.FromRgb(0xED, 0x7D, 0x31);

        /// <summary>Opacity of the drop candidates; the live mark is drawn at full strength.</summary>
        private const double CandidateOpacity = 0.35;

        /// <summary>Candidate windows, reused across gestures; created on demand.</summary>
        private static readonly List<MarkWindow> _candidates = new List<MarkWindow>();
        private static MarkWindow _active;

        private static LevelDifferenceGhost _part;
        private static List<ChartScreenBounds> _ghosts = new List<ChartScreenBounds>();
        private static ChartScreenBounds _mark;

        /// <summary>Between Arm and the end of the gesture.</summary>
        private static bool _armed;

        /// <summary>Between Reveal and the end of the gesture: only then do Track calls move the mark.</summary>
        private static bool _live;

        /// <summary>Remember what to show for a gesture; nothing appears until Reveal.</summary>
        public static void Arm(LevelDifferenceGhost part, IReadOnlyList<ChartScreenBounds> ghosts, ChartScreenBounds active)
        {
            // Anything left from an earlier gesture goes first.
            HideIfShown();
            _part = part;
            _ghosts = ghosts == null ? new List<ChartScreenBounds>() : new List<ChartScreenBounds>(ghosts);
            _mark = active;
            _armed = true;
        }

        /// <summary>Show the candidates and the live mark once the pointer has moved far enough.</summary>
        public static void Reveal()
        {
            if (!_armed) return;
            try
            {
                _live = true;
                int placed = 0;
                for (int i = 0; i < _ghosts.Count; i++)
                {
                    while (_candidates.Count <= i) _candidates.Add(new MarkWindow(CandidateOpacity));
                    if (Place(_candidates[i], _ghosts[i])) placed++;
                }
                for (int i = _ghosts.Count; i < _candidates.Count; i++)
                    Hide(_candidates[i]);

                if (_active == null) _active = new MarkWindow(1.0);
                bool activePlaced = Place(_active, _mark);
                Log.Write(string.Format(
                    CultureInfo.InvariantCulture,
                    "LevelDifferenceDrag preview: part={0} candidates={1}/{2} mark=[{3:0},{4:0},{5:0},{6:0}] placed={7}",
                    _part, placed, _ghosts.Count, _mark.Left, _mark.Top, _mark.Right, _mark.Bottom, activePlaced));
            }
            catch (Exception ex)
            {
                Log.Error("LevelDifferenceDragOverlay", ex);
            }
        }

        /// <summary>Move the live mark while the gesture is live.</summary>
        public static void Track(ChartScreenBounds mark)
        {
            _mark = mark;
            // Ignored outside Reveal…end, so a late move cannot show the mark again.
            if (!_live || _active == null) return;
            try
            {
                Place(_active, mark);
            }
            catch (Exception ex)
            {
                Log.Error("LevelDifferenceDragOverlay", ex);
            }
        }

        /// <summary>Hide every ghost and disarm; the windows are kept for the next gesture.</summary>
        public static void HideIfShown()
        {
            _armed = false;
            _live = false;
            foreach (MarkWindow window in _candidates)
                Hide(window);
            Hide(_active);
        }

        /// <summary>Close the reusable windows.</summary>
        public static void Shutdown()
        {
            _armed = false;
            _live = false;
            // Detached before closing, so no re-entrant call works with a closing window.
            var windows = new List<MarkWindow>(_candidates);
            _candidates.Clear();
            if (_active != null) windows.Add(_active);
            _active = null;
            foreach (MarkWindow window in windows)
            {
                try { window.Close(); }
                catch { }
            }
        }

        /// <summary>
        /// Show the window at the given bounds, or hide it when the bounds are smaller than a pixel.
        /// </summary>
        private static bool Place(MarkWindow window, ChartScreenBounds rect)
        {
            if (rect.Right - rect.Left < 1 || rect.Bottom - rect.Top < 1)
            {
                Hide(window);
                return false;
            }
            window.SetPart(_part);
            // Shown before native placement, which needs the window's handle.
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
        /// Borderless, transparent, click-through window: a filled bar for the arrow, a framed
        /// box for the label.
        /// </summary>
        private sealed class MarkWindow : Window
        {
            private readonly Border _shape;

            internal MarkWindow(double opacity)
            {
                AllowsTransparency = true;
                Background = Brushes.Transparent;
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                ShowInTaskbar = false;
                ShowActivated = false;      // showing a ghost must not take focus from the host
                IsHitTestVisible = false;   // click-through on top of the chart
                Opacity = opacity;

                SizeToContent = SizeToContent.Manual;
                Width = 1;
                Height = 1;

                _shape = new Border { BorderBrush = new SolidColorBrush(Accent) };
                Content = _shape;
                SetPart(LevelDifferenceGhost.Arrow);

                SourceInitialized += (_, __) => Native.MakeClickThrough(this);
                Loaded += (_, __) => Native.AttachToHost(this);
            }

            public void SetPart(LevelDifferenceGhost part)
            {
                if (part == LevelDifferenceGhost.Arrow)
                {
                    _shape.Background = new SolidColorBrush(Accent);
                    _shape.BorderThickness = new Thickness(0);
                }
                else
                {
                    _shape.Background = new SolidColorBrush(Color.FromArgb(0x26, Accent.R, Accent.G, Accent.B));
                    _shape.BorderThickness = new Thickness(1.5);
                }
            }
        }
    }
}
