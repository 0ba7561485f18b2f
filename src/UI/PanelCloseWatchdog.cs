/*
 * Closes a floating chart panel when the user signals they are done. A DispatcherTimer polls every
 * 75 ms on the UI dispatcher and calls onClose on a fresh Escape press. It also does so when the
 * cursor, past a grace period, leaves the panel's near zone, or on a press outside the panel and
 * its small anchor. PowerPointRightClickHook installs a thread mouse hook on PowerPoint's UI
 * thread. For each left press over PowerPoint it records the point through the static
 * NoteHostSurfacePress state, which the watchdog reads and clears on its next tick. The hook also
 * turns presses, releases and moves into add-in actions and annotation drags, and swallows the
 * ones it takes over by returning 1. Two small policy classes hold the move-suppression and
 * window-scope decisions.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Bririto.Addin.Services;

namespace Bririto.Addin.UI
{
    /// <summary>
    /// Keeps floating WPF chart panels alive across one-shot actions (swatch click, parameter Apply)
    /// by closing them on the user's next decisive signal instead.
    /// Signals, polled on the UI dispatcher while the panel is open:
    ///   - an Escape key press;
    ///   - the cursor moving away from the panel after a short grace period; and
    ///   - a left (or optionally right) button press outside the panel and its small anchor.
    /// </summary>
    internal sealed class PanelCloseWatchdog
    {
        // The very click that opened the panel must not close it again.
        const double ProximityGracePeriodMs = 600;
        /// <summary>
        /// At 75 ms per tick, the 600 ms grace period covers about eight ticks.
        /// </summary>
        const int CloseWatchIntervalMs = 75;
        /// <summary>
        /// These fields are static because the hook writes them without a watchdog reference. Only
        /// the most recent host press is kept until a tick consumes it.
        /// </summary>
        static bool _hostPressPending;
        static double _hostPressX;
        static double _hostPressY;
        /// <summary>
        /// This margin is in device-independent units and is converted to pixels with the monitor
        /// scale in IsNear.
        /// </summary>
        const double DefaultProximityMarginDip = 40;
        const double SmallAnchorMaxDip = 220;
        DispatcherTimer _timer;
        /// <summary>
        /// These hold each key's or button's state from the previous tick, so only a transition to
        /// down counts as a press.
        /// </summary>
        bool _escKeyWasDown;
        bool _leftButtonWasDown;
        bool _rightButtonWasDown;
        bool _closeOnRightClick;
        bool _closeOnCursorDistance;
        bool _anchorAlwaysNear;
        double _proximityMarginDip = DefaultProximityMarginDip;
        DateTime _startedAtUtc;
        Window _window;
        /// <summary>
        /// A press inside these bounds does not close the panel, provided they are usable.
        /// </summary>
        ChartScreenBounds? _outsideClickBounds;
        ChartScreenBounds? _proximityAnchorBounds;
        Action _onClose;

        /// <summary>
        /// Called from the hook with screen pixel coordinates. A later press overwrites an earlier
        /// one that no tick has consumed yet.
        /// </summary>
        public static void NoteHostSurfacePress(double screenPxX, double screenPxY)
        {
            _hostPressPending = true;
            _hostPressX = screenPxX;
            _hostPressY = screenPxY;
        }

        /// <summary>
        /// Calling Stop first lets Start replace a running watch. A margin of zero or less falls
        /// back to the 40 DIP default.
        /// </summary>
        public void Start(
            Window window,
            Action onClose,
            ChartScreenBounds? outsideClickBounds,
            ChartScreenBounds? proximityAnchorBounds,
            bool closeOnRightClick = false,
            bool closeOnCursorDistance = true,
            double proximityMarginDip = DefaultProximityMarginDip,
            bool anchorAlwaysNear = false)
        {
            Stop();
            _window = window;
            _onClose = onClose;
            _outsideClickBounds = outsideClickBounds;
            _proximityAnchorBounds = proximityAnchorBounds;
            _closeOnRightClick = closeOnRightClick;
            _closeOnCursorDistance = closeOnCursorDistance;
            _anchorAlwaysNear = anchorAlwaysNear;
            _proximityMarginDip = proximityMarginDip > 0 ? proximityMarginDip : DefaultProximityMarginDip;
            _escKeyWasDown = Native.IsEscapeKeyDown();   // consume an ESC already held down
            // Taking the current button states as the baseline stops a button that is already held
            // from counting as a new press on the first tick.
            _leftButtonWasDown = Native.IsLeftMouseButtonDown();
            _rightButtonWasDown = Native.IsRightMouseButtonDown();
            // Discards any press already queued, and clearing _hostPressPending drops one noted by
            // the hook, for the same reason.
            Native.ConsumeLeftMousePress();
            _hostPressPending = false;
            _startedAtUtc = DateTime.UtcNow;
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(CloseWatchIntervalMs) };
            _timer.Tick += OnTick;
            _timer.Start();
        }

        /// <summary>
        /// Stop does nothing if no watch is running. It does not call onClose, and it restores the
        /// option defaults for the next Start.
        /// </summary>
        public void Stop()
        {
            if (_timer == null)
            {
                return;
            }
            _timer.Stop();
            _timer.Tick -= OnTick;
            _timer = null;
            _window = null;
            _onClose = null;
            _outsideClickBounds = null;
            _proximityAnchorBounds = null;
            _closeOnRightClick = false;
            _closeOnCursorDistance = true;
            _anchorAlwaysNear = false;
            _proximityMarginDip = DefaultProximityMarginDip;
        }

        /// <summary>
        /// The checks run in order Escape, distance, then press, and the first one that fires
        /// returns. OnTick does not stop the timer after calling onClose, so it keeps ticking until
        /// Stop is called.
        /// </summary>
        void OnTick(object sender, EventArgs e)
        {
            var window = _window;
            if (window == null)
            {
                // A missing window ends the watch without calling onClose.
                Stop();
                return;
            }
            try
            {
                // 1) Escape — works from anywhere; fires once per press, even while PowerPoint has focus.
                bool escDown = Native.IsEscapeKeyDown();
                // A held Escape fires once: the next tick sees _escKeyWasDown already true.
                bool escPressed = escDown && !_escKeyWasDown;
                _escKeyWasDown = escDown;
                if (escPressed)
                {
                    _onClose?.Invoke();
                    return;
                }

                var (cursorPxX, cursorPxY) = Native.CursorPx();
                bool insideWindowOrPopup = Native.IsPointOnWindowOrOwnedPopup(window, cursorPxX, cursorPxY);
                // The grace period applies only to the distance check. Escape and outside presses
                // can close the panel from the first tick.
                bool pastGracePeriod = (DateTime.UtcNow - _startedAtUtc).TotalMilliseconds >= ProximityGracePeriodMs;

                // 2) Cursor moved away from the panel and its anchor.
                if (_closeOnCursorDistance && pastGracePeriod && !insideWindowOrPopup && !IsNear(window, cursorPxX, cursorPxY))
                {
                    _onClose?.Invoke();
                    return;
                }

                // 3) Press outside the panel — the user has moved on. A press reported by the
                //    PowerPoint mouse hook takes the place of the polled cursor position.
                bool leftButtonDown = Native.IsLeftMouseButtonDown();
                // A left press counts if Native reports a queued press or the button went from up
                // to down since the last tick.
                bool polledLeftPress = Native.ConsumeLeftMousePress() || (leftButtonDown && !_leftButtonWasDown);
                _leftButtonWasDown = leftButtonDown;
                double pressX = cursorPxX;
                double pressY = cursorPxY;
                // A host press wins over the polled press and supplies its own coordinates,
                // because the cursor may have moved since the press.
                if (_hostPressPending)
                {
                    _hostPressPending = false;
                    polledLeftPress = true;
                    pressX = _hostPressX;
                    pressY = _hostPressY;
                }
                var rightButtonDown = Native.IsRightMouseButtonDown();
                // A right press counts only when Start enabled closeOnRightClick, but the baseline
                // is updated either way.
                bool polledRightPress = _closeOnRightClick && rightButtonDown && !_rightButtonWasDown;
                _rightButtonWasDown = rightButtonDown;
                // Presses over the panel or one of its owned popups never close it.
                if ((polledLeftPress || polledRightPress) && !insideWindowOrPopup)
                {
                    bool pressedSmallAnchor = _outsideClickBounds.HasValue && _outsideClickBounds.Value.IsUsable
                        && _outsideClickBounds.Value.Contains(pressX, pressY);
                    if (!pressedSmallAnchor)
                    {
                        _onClose?.Invoke();
                    }
                }
            }
            catch
            {
                // Polling must never take the add-in down; the panel simply stays open.
            }
        }

        /// <summary>
        /// The DIP margins are scaled by the factor at the panel's centre. For example, at scale
        /// 1.5 the 40 DIP margin becomes 60 px and the 220 DIP anchor limit becomes 330 px.
        /// </summary>
        bool IsNear(Window window, double cursorPxX, double cursorPxY)
        {
            if (!Native.TryGetWindowBoundsPx(window, out var left, out var top, out var right, out var bottom))
            {
                // A true result keeps the panel open whenever its bounds cannot be read.
                return true; // cannot measure — never risk killing the panel
            }
            double scale = Native.ScaleAt((left + right) / 2, (top + bottom) / 2);
            // A non-positive scale falls back to 1, so the margins stay in DIP.
            if (scale <= 0) scale = 1;
            var panelBounds = new ChartScreenBounds(left, top, right, bottom);
            return ChartInteractionPolicy.IsWithinPanelNearZone(
                panelBounds,
                _proximityAnchorBounds,
                _anchorAlwaysNear,
                _proximityMarginDip * scale,
                SmallAnchorMaxDip * scale,
                cursorPxX,
                cursorPxY);
        }
    }

    /// <summary>
    /// Returned when a left press may start an annotation drag. Complete receives the release point
    /// when the drag ends.
    /// </summary>
    public sealed class AnnotationPress
    {
        public AnnotationPress(Action<int, int> complete, bool swallowPress)
        {
            Complete = complete;
            SwallowPress = swallowPress;
        }

        public Action<int, int> Complete { get; }
        /// <summary>False for outside clicks, which may close WPF but must reach Office untouched.</summary>
        public bool SwallowPress { get; }
    }

    /// <summary>
    /// Thread mouse hook on PowerPoint's UI thread. It sees presses on the PowerPoint window and
    /// its children before PowerPoint handles them and swallows those the add-in takes over.
    /// </summary>
    internal sealed class PowerPointRightClickHook : IDisposable
    {
        /// <summary>
        /// These are the Win32 hook type and the left- and right-button message identifiers that
        /// the hook compares against.
        /// </summary>
        const int WH_MOUSE = 7;
        const int WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202;
        const int WM_RBUTTONDOWN = 0x0204, WM_RBUTTONUP = 0x0205;
        delegate IntPtr HookProc(int code, IntPtr message, IntPtr data);
        [StructLayout(LayoutKind.Sequential)]
        struct POINT { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)]
        struct MOUSEHOOKSTRUCT { public POINT Point; public IntPtr Window; public uint HitTestCode; public IntPtr ExtraInfo; }

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr SetWindowsHookEx(int hookType, HookProc callback, IntPtr module, uint threadId);
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")]
        static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);
        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
        [DllImport("user32.dll")]
        static extern bool IsChild(IntPtr parent, IntPtr window);
        readonly IntPtr _powerPointHwnd;
        readonly Func<int, int, Action> _prepareHandledClick;
        readonly Func<int, int, Action> _prepareHandledLeftClick;
        readonly Func<int, int, AnnotationPress> _prepareAnnotationDrag;
        readonly Action<int, int> _mouseMoved;
        readonly Action<int, int> _annotationDragMoved;
        /// <summary>
        /// The delegate is kept in a field so it stays reachable for as long as native code holds
        /// the hook.
        /// </summary>
        readonly HookProc _callback;
        IntPtr _hook;
        /// <summary>
        /// Each of these is prepared on a button press and run or finished on the matching release.
        /// </summary>
        Action _pendingAction;
        Action _pendingLeftAction;
        Action<int, int> _pendingAnnotationDrag;
        bool _swallowedAnnotationPress;
        /// <summary>
        /// Throws Win32Exception if the window's thread cannot be resolved or the hook cannot be
        /// installed.
        /// </summary>
        public PowerPointRightClickHook(int powerPointHwnd, Func<int, int, Action> prepareHandledClick,
            Func<int, int, AnnotationPress> prepareAnnotationDrag = null,
            Func<int, int, Action> prepareHandledLeftClick = null,
            Action<int, int> mouseMoved = null, Action<int, int> annotationDragMoved = null)
        {
            _powerPointHwnd = new IntPtr(powerPointHwnd);
            _prepareHandledClick = prepareHandledClick ?? throw new ArgumentNullException(nameof(prepareHandledClick));
            _prepareAnnotationDrag = prepareAnnotationDrag;
            _prepareHandledLeftClick = prepareHandledLeftClick;
            _mouseMoved = mouseMoved; _annotationDragMoved = annotationDragMoved;
            _callback = OnMouseMessage;
            var threadId = GetWindowThreadProcessId(_powerPointHwnd, out _);
            if (threadId == 0) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Could not resolve the PowerPoint UI thread.");
            // With no module and a thread id, the hook is local to PowerPoint's UI thread.
            _hook = SetWindowsHookEx(WH_MOUSE, _callback, IntPtr.Zero, threadId);
            if (_hook == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Could not install the PowerPoint right-click hook.");
        }
        IntPtr OnMouseMessage(int code, IntPtr message, IntPtr data)
        {
            try
            {
                // A negative code must go straight to CallNextHookEx without processing.
                if (code >= 0)
                {
                    var messageId = (int)message.ToInt64(); var mouse = Marshal.PtrToStructure<MOUSEHOOKSTRUCT>(data);
                    // Messages aimed at other windows pass through untouched. A press there also
                    // clears any pending action, so a later release cannot trigger it.
                    if (!MouseWindowScopePolicy.ShouldHandle(mouse.Window == _powerPointHwnd || IsChild(_powerPointHwnd, mouse.Window)))
                    {
                        if (messageId == WM_LBUTTONDOWN || messageId == WM_RBUTTONDOWN)
                        {
                            _pendingAction = null;
                            _pendingLeftAction = null;
                            _pendingAnnotationDrag = null;
                        }
                        return CallNextHookEx(_hook, code, message, data);
                    }
                    if (messageId == WM_LBUTTONDOWN)
                    {
                        // Every left press on PowerPoint is recorded for the watchdog, including
                        // presses that are later swallowed.
                        PanelCloseWatchdog.NoteHostSurfacePress(mouse.Point.X, mouse.Point.Y);
                        _pendingLeftAction = null;
                        _swallowedAnnotationPress = false;
                        // An annotation drag takes priority. The left-click handler is consulted
                        // only when no drag is offered.
                        var drag = _prepareAnnotationDrag?.Invoke(mouse.Point.X, mouse.Point.Y);
                        _pendingAnnotationDrag = drag?.Complete;
                        if (_pendingAnnotationDrag != null)
                        {
                            if (drag.SwallowPress)
                            {
                                _swallowedAnnotationPress = true;
                                // Returning a nonzero value from a mouse hook keeps the message
                                // from reaching PowerPoint.
                                return new IntPtr(1);
                            }
                        }
                        else if (_prepareHandledLeftClick != null)
                        {
                            _pendingLeftAction = _prepareHandledLeftClick(mouse.Point.X, mouse.Point.Y);
                            if (_pendingLeftAction != null) return new IntPtr(1);
                        }
                    }
                    else if (messageId == MouseDragMessagePolicy.MouseMoveMessage
                        && _pendingAnnotationDrag != null && !Native.IsLeftMouseButtonDown())
                    {
                        // A lost native button-up must not leave the hook suppressing every later PowerPoint move.
                        _pendingAnnotationDrag = null;
                        // Clearing the drag state here also ends move suppression, and the pointer
                        // is then updated as for a normal move.
                        _swallowedAnnotationPress = false;
                        UpdatePointer(mouse.Point.X, mouse.Point.Y);
                    }
                    else
                    {
                        // While a drag is pending, every move goes to the drag callback and is
                        // hidden from PowerPoint.
                        if (MouseDragMessagePolicy.ShouldSuppressNativeMove(_pendingAnnotationDrag != null, messageId))
                        {
                            _annotationDragMoved?.Invoke(mouse.Point.X, mouse.Point.Y);
                            return new IntPtr(1);
                        }
                        // The release always ends the drag, whether or not the press was
                        // swallowed.
                        if (messageId == WM_LBUTTONUP && _pendingAnnotationDrag != null)
                        {
                            // Finish the annotation drag; the release is swallowed only when its press was.
                            var release = _pendingAnnotationDrag;
                            bool swallowRelease = _swallowedAnnotationPress;
                            _pendingAnnotationDrag = null;
                            _swallowedAnnotationPress = false;
                            release(mouse.Point.X, mouse.Point.Y);
                            if (swallowRelease) return new IntPtr(1);
                        }
                        else if (messageId == WM_LBUTTONUP && _pendingLeftAction != null)
                        {
                            var action = _pendingLeftAction;
                            _pendingLeftAction = null;
                            action();
                            return new IntPtr(1);
                        }
                        else if (messageId == MouseDragMessagePolicy.MouseMoveMessage && _pendingAnnotationDrag == null)
                        {
                            UpdatePointer(mouse.Point.X, mouse.Point.Y);
                        }
                        else if (messageId == WM_RBUTTONDOWN)
                        {
                            // A non-null action means the add-in takes this right-click. The press
                            // is swallowed here and its release at WM_RBUTTONUP.
                            _pendingAction = _prepareHandledClick(mouse.Point.X, mouse.Point.Y);
                            if (_pendingAction != null) return new IntPtr(1);
                        }
                        else if (messageId == WM_RBUTTONUP && _pendingAction != null)
                        {
                            var action = _pendingAction;
                            _pendingAction = null;
                            action();
                            return new IntPtr(1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Clearing all pending state keeps a failed callback from leaving later presses or
                // moves suppressed. The message is then passed on.
                _pendingAction = null; _pendingLeftAction = null; _pendingAnnotationDrag = null; _swallowedAnnotationPress = false;
                Bririto.Addin.Services.Log.Error("PowerPointRightClickHook", ex);
            }
            return CallNextHookEx(_hook, code, message, data);
        }
        /// <summary>
        /// The cursor shape is chosen by priority: growth handle, then Gantt point or body, then
        /// Gantt resize handle. The move callback runs in every case.
        /// </summary>
        void UpdatePointer(int px, int py)
        {
            if (GrowthEndpointOverlay.IsOverHandle(px, py)) Native.ShowCrossCursor();
            else if (GanttRangeHandleOverlay.IsOverPointHandle(px, py) || GanttRangeHandleOverlay.IsOverBody(px, py)) Native.ShowMoveCursor();
            else if (GanttRangeHandleOverlay.IsOverHandle(px, py)) Native.ShowResizeCursor();
            _mouseMoved?.Invoke(px, py);
        }
        /// <summary>
        /// Pending state is cleared even if the hook was already removed. A second Dispose does not
        /// unhook again.
        /// </summary>
        public void Dispose()
        {
            _pendingAction = null; _pendingLeftAction = null; _pendingAnnotationDrag = null; _swallowedAnnotationPress = false;
            if (_hook == IntPtr.Zero) return;
            UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
        }
    }

    /// <summary>
    /// A move is suppressed only while an annotation drag is pending. For example, (true, 0x0200)
    /// is suppressed and (false, 0x0200) is not.
    /// </summary>
    public static class MouseDragMessagePolicy
    {
        public const int MouseMoveMessage = 0x0200;
        public static bool ShouldSuppressNativeMove(bool briritoAnnotationDragPending, int mouseMessage)
        {
            return briritoAnnotationDragPending && mouseMessage == MouseMoveMessage;
        }
    }

    /// <summary>
    /// Currently passes its input through, so only messages for the PowerPoint window or its
    /// children are handled.
    /// </summary>
    public static class MouseWindowScopePolicy
    {
        public static bool ShouldHandle(bool targetIsHostOrChild)
        {
            return targetIsHostOrChild;
        }
    }
}
