using System;
using System.Windows.Threading;
using Bririto.Addin.UI;

namespace Bririto.Addin.Services
{
    /// <summary>
    /// Redraws a chart's legend once the user finishes resizing it.
    ///
    /// The legend geometry is polled on the window's own thread: while the left mouse button is
    /// held nothing happens, and a few ticks after release a changed size triggers a reflow.
    /// </summary>
    internal sealed class LegendResizeWatcher
    {
        const int PollIntervalMs = 100;
        // A few ticks of grace after release, so the legend settles on the drag's final geometry.
        const int SettleTicksAfterRelease = 4;

        readonly ChartManager _manager;
        readonly Func<bool> _isSuppressed;
        readonly Func<bool> _canRedraw;
        readonly DispatcherTimer _timer;

        string _chartName;
        float _width, _height;
        bool _leftButtonWasDown;
        int _settleTicks;

        public LegendResizeWatcher(ChartManager manager, Func<bool> isSuppressed,
                                   Func<bool> canRedraw, Dispatcher dispatcher)
        {
            _manager = manager;
            _isSuppressed = isSuppressed ?? (() => false);
            _canRedraw = canRedraw ?? (() => true);
            _timer = new DispatcherTimer(
                TimeSpan.FromMilliseconds(PollIntervalMs), DispatcherPriority.Background,
                OnTick, dispatcher ?? Dispatcher.CurrentDispatcher);
            // The constructor starts the timer, so it is stopped here and only Watch starts it
            // again.
            _timer.Stop(); // arms on demand; nothing to watch yet
        }

        /// <summary>
        /// Takes the chart's current legend geometry as the baseline and starts watching it.
        /// </summary>
        public void Watch(string chartName)
        {
            if (_manager == null || string.IsNullOrEmpty(chartName))
            {
                Stop();
                return;
            }
            float w, h;
            if (!_manager.TryGetLegendSize(chartName, out w, out h))
            {
                Stop(); // nothing to watch
                return;
            }
            _chartName = chartName;
            _width = w;
            _height = h;
            _settleTicks = 0;
            // The button state is sampled now, so if the user is already holding the button, its
            // release counts as the end of a resize.
            _leftButtonWasDown = LeftButtonDown();
            if (!_timer.IsEnabled) _timer.Start();
        }

        public void Stop()
        {
            _chartName = null;
            _settleTicks = 0;
            _leftButtonWasDown = false;
            // Stop may run from a failing tick or from Dispose, so a timer error here must not
            // escape.
            try { _timer.Stop(); } catch { }
        }

        public void Dispose()
        {
            Stop();
            // Detaching the handler keeps the dispatcher-held timer from calling back into this
            // instance.
            try { _timer.Tick -= OnTick; } catch { }
        }

        void OnTick(object sender, EventArgs e)
        {
            string chart = _chartName;
            if (string.IsNullOrEmpty(chart))
            {
                Stop();
                return;
            }

            // While redrawing is suppressed or not possible, keep the baseline and wait.
            if (_isSuppressed() || !_canRedraw())
            {
                // The button state is still tracked while waiting, so a release that happens
                // during suppression starts no settle countdown.
                _leftButtonWasDown = LeftButtonDown();
                _settleTicks = 0;
                return;
            }

            // While the button is held a drag may be under way; wait for release.
            if (LeftButtonDown())
            {
                _leftButtonWasDown = true;
                _settleTicks = 0;
                return;
            }
            if (_leftButtonWasDown)
            {
                _leftButtonWasDown = false;
                // The countdown starts only on the tick after a release, so the geometry is
                // checked on up to four ticks (about 400 ms) after each drag.
                _settleTicks = SettleTicksAfterRelease;
            }

            // With no release pending, idle ticks do no work beyond checking the button.
            if (_settleTicks <= 0) return;
            _settleTicks--;

            // The name is copied so the reflow and the baseline read use one chart even if Watch
            // or Stop changes _chartName.
            string captured = chart;
            try
            {
                float nw, nh;
                if (!_manager.TryGetLegendSize(captured, out nw, out nh))
                {
                    Stop();
                    return;
                }

                // A small drift that HasResized does not count as a resize still becomes the new
                // baseline, so slow creep never adds up to a reflow.
                if (!ChartResizeDetection.HasResized(_width, _height, nw, nh))
                {
                    // Unchanged: track the current size.
                    _width = nw;
                    _height = nh;
                    return;
                }

                // One reflow ends this countdown, so the redraw's own size change cannot set off a
                // second reflow.
                _settleTicks = 0;
                Log.Write("LegendResize: reflowing the legend of '" + captured + "'");
                _manager.ReflowLegend(captured);
            }
            catch (Exception ex)
            {
                // Any failure ends the watch instead of retrying on every tick.
                Log.Error("LegendResizeWatcher", ex);
                Stop();
                return;
            }

            // Sample the geometry the redraw landed on as the new baseline.
            float settledW, settledH;
            // The post-reflow size is the baseline, otherwise the redraw itself would read as a
            // user resize next time.
            if (_manager.TryGetLegendSize(captured, out settledW, out settledH))
            {
                _chartName = captured;
                _width = settledW;
                _height = settledH;
                _leftButtonWasDown = LeftButtonDown();
                return;
            }
            Stop();
        }

        static bool LeftButtonDown()
        {
            // Fail toward "held": if the state cannot be read, a reflow is deferred a tick.
            try { return Native.IsLeftMouseButtonDown(); }
            catch { return true; }
        }
    }
}
