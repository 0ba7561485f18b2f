using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Bririto.Addin.Services;

namespace Bririto.Addin.UI
{
    /// <summary>
    /// A live readout pinned to the cursor while a Gantt drag gesture runs.
    /// The text comes from a formatter the caller supplies, so the readout
    /// shows the value the drag would commit at the current cursor position.
    ///
    /// One click-through window serves every row. The drag itself is tracked
    /// by the caller, which reports cursor positions through Track. A timer
    /// retires the readout once the left button is released, Escape is
    /// pressed, or the gesture has run too long.
    /// </summary>
    internal sealed class GanttDragReadout : Window
    {
        const int PollIntervalMs = 30;

        const double CursorOffsetDipX = 14.0;

        const double CursorOffsetDipY = 18.0;

        static readonly TimeSpan MaxLifetime = TimeSpan.FromMinutes(2);

        static GanttDragReadout _instance;

        readonly Border _border;

        readonly TextBlock _label;

        DispatcherTimer _timer;

        Func<int, int, string> _textAt;
        Action<int, int> _onMove;

        DateTime _startedUtc;

        string _lastText;

        bool _cancelled;

        int _token;

        private GanttDragReadout()
        {
            // The readout never takes the mouse: it only shows what the drag
            // underneath it is doing.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            IsHitTestVisible = false;
            SizeToContent = SizeToContent.Manual;
            Width = 1;
            Height = 1;

            _label = new TextBlock
            {
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 11.5,
                Foreground = Brushes.White,
                TextAlignment = TextAlignment.Center,
            };

            _border = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x26, 0x44, 0x78)),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(7, 3, 7, 3),
                Child = _label,
            };
            Content = _border;

            // Mouse input passes straight through the window.
            SourceInitialized += (s, e) => Native.MakeClickThrough(this);
        }

        /// <summary>
        /// Starts tracking one gesture and returns its handle. A fresh token
        /// each time, so a late call from a drag that already ended is a
        /// no-op.
        ///
        /// textAt is asked with the cursor's x position and formats the
        /// readout's text. A null formatter returns an inert session.
        /// </summary>
        public static GanttDragSession Begin(
            int downX, Func<int, string> textAt, Action<int, int> onMove = null)
        {
            // A null formatter yields an inert session here, before any window is created, so no
            // readout is shown.
            if (textAt == null) return new GanttDragSession(null, 0);

            // The one-axis formatter is adapted to the two-axis signature, and the vertical
            // position at mouse-down is passed as 0.
            return Open(downX, 0, (x, y) => textAt(x), onMove, silent: false);
        }

        /// <summary>
        /// The two-axis overload: textAt is asked with both cursor
        /// coordinates, and `downY` is the vertical position at mouse-down.
        /// </summary>
        public static GanttDragSession Begin(
            int downX, int downY, Func<int, int, string> textAt,
            Action<int, int> onMove = null)
        {
            if (textAt == null) return new GanttDragSession(null, 0);

            return Open(downX, downY, textAt, onMove, silent: false);
        }

        /// <summary>
        /// Tracking without the bubble, for a row whose surface paints its own
        /// label.
        /// </summary>
        public static GanttDragSession BeginSilent(int downX, Action<int, int> onMove)
        {
            // Without a move callback a silent session would show nothing and report nothing, so
            // it is inert.
            if (onMove == null) return new GanttDragSession(null, 0);

            return Open(downX, 0, null, onMove, silent: true);
        }

        static GanttDragSession Open(
            int downX, int downY,
            Func<int, int, string> textAt, Action<int, int> onMove, bool silent)
        {
            try
            {
                // The window is created lazily on first use and then reused for every later
                // gesture until Shutdown.
                if (_instance == null)
                {
                    _instance = new GanttDragReadout();
                    Native.AttachToHost(_instance);
                }
                return _instance.Start(downX, downY, textAt, onMove, silent);
            }
            catch (Exception ex)
            {
                // Strictly cosmetic: losing the readout loses no data.
                Log.Error("GanttDragReadout", ex);
                // A session built with a null window and token 0 is what every failure path
                // returns.
                return new GanttDragSession(null, 0);
            }
        }

        /// <summary>
        /// Called with the cursor position on every step of the drag. Moves
        /// and repaints the readout and forwards the position to the
        /// session's move callback.
        /// </summary>
        public static void Track(int cursorPxX, int cursorPxY)
        {
            var inst = _instance;
            // Nothing to do when no gesture is live: the window is hidden after Retire, and Retire
            // also clears the move callback.
            if (inst == null || !inst.IsVisible
                || (inst._textAt == null && inst._onMove == null)) return;

            try
            {
                if (inst._textAt != null)
                    inst.Paint(cursorPxX, cursorPxY, cursorPxX, cursorPxY);

                inst._onMove?.Invoke(cursorPxX, cursorPxY);
            }
            catch (Exception ex)
            {
                Log.Error("GanttDragReadout", ex);
            }
        }

        public static void Shutdown()
        {
            var inst = _instance;
            // The field is cleared before closing, so a later Begin creates a fresh window rather
            // than reusing a closed one.
            _instance = null;
            if (inst == null) return;

            try { inst.StopTimer(); inst.Close(); } catch { /* dying anyway */ }
        }

        GanttDragSession Start(
            int downX, int downY,
            Func<int, int, string> textAt, Action<int, int> onMove, bool silent)
        {
            // Stops the timer of any gesture still running, so only one timer ever ticks on this
            // window.
            StopTimer();

            // Bumping the token makes every handle from an earlier gesture stale, so its End and
            // WasCancelled calls no longer match.
            _token++;
            _cancelled = false;
            _textAt = textAt;
            _onMove = onMove;
            _startedUtc = DateTime.UtcNow;
            _lastText = null;

            _border.Visibility = silent ? Visibility.Collapsed : Visibility.Visible;
            // A silent session keeps the window shown but fully transparent with the bubble
            // collapsed, so Track still reaches the move callback.
            Opacity = silent ? 0 : 1;

            if (!IsVisible) Show();

            // Make sure the window handle exists before the first placement.
            new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();

            var cur = Native.CursorPx();
            // The first paint uses the mouse-down point for the text but the current cursor for
            // placement, since the cursor may have moved since the press.
            if (!silent) Paint(downX, downY, cur.Item1, cur.Item2);

            // Render priority keeps the polling at or above layout and paint, so release and
            // Escape are noticed while the drag is busy repainting.
            _timer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(PollIntervalMs),
            };
            _timer.Tick += OnTick;
            _timer.Start();

            return new GanttDragSession(this, _token);
        }

        void OnTick(object sender, EventArgs e)
        {
            try
            {
                // Escape abandons the gesture.
                if (Native.IsEscapeKeyDown())
                {
                    // Set before Retire so WasCancelled reports true for this token until the next
                    // Start resets it.
                    _cancelled = true;
                    Retire();
                    return;
                }

                // The button was released, or the gesture never delivered a
                // button-up and has run too long.
                if (!Native.IsLeftMouseButtonDown()
                    || DateTime.UtcNow - _startedUtc > MaxLifetime)
                {
                    Retire();
                }
            }
            catch (Exception ex)
            {
                Log.Error("GanttDragReadout", ex);
                // Any failure during polling ends the gesture, so a faulting timer never keeps
                // ticking.
                Retire();
            }
        }

        void Paint(int cursorX, int cursorY, double px, double py)
        {
            // An empty string still paints the bubble, with a blank line.
            var text = _textAt(cursorX, cursorY);
            // A null or empty result becomes a single space so the label keeps one line's height.
            if (string.IsNullOrEmpty(text)) text = " ";

            // Skip the layout-dirtying re-set when nothing changed.
            if (!string.Equals(text, _lastText, StringComparison.Ordinal))
            {
                _label.Text = text;
                _lastText = text;
            }

            // Size to the content, or a long value clips at the bubble's edge.
            _border.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var desired = _border.DesiredSize;

            // Placed beside the cursor at the given screen position.
            Native.PlaceReadoutNearCursor(this, px, py,
                Math.Max(desired.Width, 24), Math.Max(desired.Height, 14),
                CursorOffsetDipX, CursorOffsetDipY);
        }

        void Retire()
        {
            StopTimer();

            // Clearing the callback makes any Track arriving after retirement a no-op for the
            // caller's move handling.
            _onMove = null;

            try { if (IsVisible) Hide(); }
            catch { /* dying anyway */ }
        }

        void StopTimer()
        {
            // Safe to call repeatedly: Start, Retire and Shutdown all call it.
            if (_timer == null) return;

            try { _timer.Stop(); _timer.Tick -= OnTick; }
            catch { /* dying anyway */ }

            _timer = null;
        }

        /// <summary>Whether a token's gesture was abandoned before it completed.</summary>
        internal bool WasCancelled(int token) => _token == token && _cancelled;

        /// <summary>
        /// Retires a token's readout. A token that is no longer current does
        /// nothing, so a late End from an earlier drag cannot hide a readout
        /// that is already tracking the next gesture.
        /// </summary>
        internal void End(int token)
        {
            // A stale token cannot retire the readout of the gesture that replaced it.
            if (_token != token) return;
            Retire();
        }

    }
}
