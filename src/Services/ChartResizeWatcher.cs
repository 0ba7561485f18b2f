/*
 * Polls a chart's size on the dispatcher every 100 ms and redraws the chart after the user
 * finishes dragging. Watch records a baseline size and starts the timer. Each tick tracks the left
 * button, and on its release opens a short settle window in which the size is compared against
 * that baseline. A detected change triggers a redraw through the manager, and the baseline is then
 * refreshed from the drawn size. A failed lookup, a missing model or an exception ends watching
 * through Stop, which clears the state each tick relies on.
 */
using System;
using System.Windows.Threading;
using Bririto.Addin.UI;

namespace Bririto.Addin.Services
{
    /// <summary>
    /// Watches the stored size of one placed chart while it is selected and
    /// redraws it once a left-button drag has been released and the size has
    /// really changed.  After the release the size is checked for
    /// SettleTicksAfterRelease polls.
    /// </summary>
    internal sealed class ChartResizeWatcher
    {
        /// <summary>Poll interval in milliseconds.</summary>
        private const int PollIntervalMs = 100;
        /// <summary>
        /// Number of ticks, about 400 ms at the poll interval, during which a size change after
        /// release is still picked up.
        /// </summary>
        private const int SettleTicksAfterRelease = 4;

        private readonly ChartManager _manager;
        private readonly Func<bool> _isSuppressed;
        private readonly Func<bool> _canRedraw;
        private readonly DispatcherTimer _timer;

        private string _chartName;
        private float _width;
        private float _height;
        private bool _leftButtonWasDown;
        private int _settleTicks;

        public ChartResizeWatcher(
            ChartManager manager,
            Func<bool> isSuppressed,
            Func<bool> canRedraw,
            Dispatcher dispatcher)
        {
            _manager = manager;
            _isSuppressed = isSuppressed ?? (() => false);
            _canRedraw = canRedraw ?? (() => true);
            _timer = new DispatcherTimer(
                TimeSpan.FromMilliseconds(PollIntervalMs),
                DispatcherPriority.Background,
                OnTick,
                dispatcher ?? Dispatcher.CurrentDispatcher);
            // The constructor overload that takes a handler starts the timer at once, so it is
            // stopped here until Watch supplies a chart.
            _timer.Stop();
        }

        /// <summary>Start watching the current size of a chart.</summary>
        public void Watch(string chartName)
        {
            if (_manager == null || string.IsNullOrEmpty(chartName))
            {
                Stop();
                return;
            }

            float width;
            float height;
            if (!_manager.TryGetChartSize(chartName, out width, out height))
            {
                Stop();
                return;
            }

            _chartName = chartName;
            _width = width;
            _height = height;
            _settleTicks = 0;
            // Records whether the button is already held, so a drag in progress when watching
            // starts still opens the settle window on release.
            _leftButtonWasDown = LeftButtonDown();
            if (!_timer.IsEnabled) _timer.Start();
        }

        /// <summary>Stop watching. Safe to call repeatedly.</summary>
        public void Stop()
        {
            _chartName = null;
            _settleTicks = 0;
            _leftButtonWasDown = false;
            try { _timer.Stop(); } catch { /* dispatcher gone at shutdown */ }
        }

        public void Dispose()
        {
            Stop();
            try { _timer.Tick -= OnTick; } catch { }
        }

        private void OnTick(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_chartName))
            {
                Stop();
                return;
            }
            // While suppressed or unable to redraw, only the button state is tracked and any
            // pending settle window is cancelled.
            if (_isSuppressed() || !_canRedraw())
            {
                _leftButtonWasDown = LeftButtonDown();
                _settleTicks = 0;
                return;
            }

            if (LeftButtonDown())
            {
                _leftButtonWasDown = true;
                _settleTicks = 0;
                return;
            }

            // On the falling edge of the button, this tick and the next three compare sizes, and
            // checking then stops until the next release.
            if (_leftButtonWasDown)
            {
                _leftButtonWasDown = false;
                _settleTicks = SettleTicksAfterRelease;
            }

            if (_settleTicks <= 0)
                return;
            _settleTicks--;

            string chartName = _chartName;
            float width, height;
            try
            {
                if (!_manager.TryGetChartSize(chartName, out width, out height))
                {
                    Stop();
                    return;
                }
                // The baseline stays at the size from before the drag, so a change that shows up
                // on a later settle tick is still caught.
                if (!ChartResizeDetection.HasResized(_width, _height, width, height)) return;

                // Clearing the window means at most one redraw per release.
                _settleTicks = 0;
                RedrawForNewSize(chartName);
            }
            catch (Exception ex)
            {
                Log.Error("ChartResizeWatcher", ex);
                Stop();
            }
        }

        private void RedrawForNewSize(string chartName)
        {
            try
            {
                var model = _manager.GetModel(chartName);
                if (model == null)
                {
                    Stop();
                    return;
                }

                Log.Write("ResizeWatch: re-rendering '" + chartName + "' for its new box");
                _manager.Redraw(chartName, model, true);
            }
            catch (Exception ex)
            {
                Log.Error("RedrawForNewSize", ex);
                Stop();
                return;
            }

            // Capture the size after the redraw so subsequent polls compare
            // against what is actually drawn.
            float width, height;
            if (_manager.TryGetChartSize(chartName, out width, out height))
            {
                _chartName = chartName;
                _width = width;
                _height = height;
                _leftButtonWasDown = LeftButtonDown();
            }
            else
            {
                Stop();
            }
        }

        private static bool LeftButtonDown()
        {
            try
            {
                return Native.IsLeftMouseButtonDown();
            }
            catch
            {
                // If the native query throws, the button is treated as held, which stops the
                // watcher from comparing sizes.
                return true;
            }
        }
    }
}
