/*
 * Wraps user32, shcore and kernel32 calls for the add-in's WPF windows. It attaches them to the
 * host window as owner, sets extended styles, reads the cursor, mouse buttons and Escape by
 * polling, and places windows in physical screen pixels. Each Place method switches the thread to
 * per-monitor-v2 DPI awareness and reads the scale and work area of the monitor under a reference
 * point. It then computes size and position, through WheelPlacement, FloatingPanelPlacement or
 * inline, calls SetWindowPos with a z-order from ZOrderFor, and restores the previous awareness in
 * finally. Static state is shared across calls: the cached host handle, three cached system
 * cursors and the left-button press latch.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Bririto.Addin.UI
{
    /// <summary>Win32 helpers for placing, styling and owning the add-in's windows, and for reading
    /// native mouse and keyboard state.</summary>
    internal static class Native
    {
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT p);

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int virtualKey);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(POINT p, uint flags);

        [DllImport("user32.dll")]
        private static extern IntPtr WindowFromPoint(POINT p);

        [DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr hWnd, uint cmd);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        [DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(IntPtr hMonitor, int dpiType, out uint dpiX, out uint dpiY);

        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(
            IntPtr window, IntPtr insertAfter,
            int x, int y, int width, int height, uint flags);

        [DllImport("user32.dll")]
        private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr dpiContext);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentProcessId();

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong32(IntPtr window, int index);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
        private static extern IntPtr GetWindowLongPtr64(IntPtr window, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong", SetLastError = true)]
        private static extern IntPtr SetWindowLong32(IntPtr window, int index, IntPtr value);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr", SetLastError = true)]
        private static extern IntPtr SetWindowLongPtr64(IntPtr window, int index, IntPtr value);

        [DllImport("user32.dll")]
        private static extern IntPtr LoadCursor(IntPtr module, int cursorId);

        [DllImport("user32.dll")]
        private static extern IntPtr SetCursor(IntPtr cursor);

        /// <summary>
        /// Picks the export by pointer size: a 64-bit process (IntPtr.Size 8) calls
        /// SetWindowLongPtr, which user32 exports only for 64-bit code, while 32-bit code calls
        /// SetWindowLong.
        /// </summary>
        private static IntPtr SetWindowLong(IntPtr window, int index, IntPtr value)
        {
            return IntPtr.Size == 8
                ? SetWindowLongPtr64(window, index, value)
                : SetWindowLong32(window, index, value);
        }

        /// <summary>
        /// Same split for reads; the 32-bit result is an int and is widened into an IntPtr.
        /// </summary>
        private static IntPtr GetWindowLong(IntPtr window, int index)
        {
            return IntPtr.Size == 8
                ? GetWindowLongPtr64(window, index)
                : new IntPtr(GetWindowLong32(window, index));
        }

        /// <summary>
        /// Adds the transparent, tool-window and no-activate extended styles to the styles already
        /// set. Tool windows stay out of the taskbar and Alt+Tab, and no-activate windows are not
        /// activated by a click. Before the window's native handle exists the call does nothing,
        /// and any failure is swallowed.
        /// </summary>
        public static void MakeClickThrough(Window window)
        {
            try
            {
                var handle = new WindowInteropHelper(window).Handle;
                if (handle == IntPtr.Zero) return;
                var ex = GetWindowLong(handle, GWL_EXSTYLE).ToInt64();
                SetWindowLong(handle, GWL_EXSTYLE, new IntPtr(ex | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE));
            }
            catch { }
        }

        /// <summary>The Excel host window (Excel process, main window handle).</summary>
        public static void SetHostWindow(IntPtr handle)
        {
            // Zero or dead handles are ignored, and the previous value is kept.
            if (handle != IntPtr.Zero && IsWindow(handle)) _hostWindow = handle;
        }

        /// <summary>
        /// Returns the cached host handle while it is still a live window. Otherwise it clears the
        /// cache and falls back to the main window of the current process, which may be
        /// IntPtr.Zero. The fallback result is cached for later reads.
        /// </summary>
        public static IntPtr HostWindow
        {
            get
            {
                if (_hostWindow != IntPtr.Zero && IsWindow(_hostWindow)) return _hostWindow;
                _hostWindow = IntPtr.Zero;
                try
                {
                    // Process is disposable, so it is released right after MainWindowHandle is
                    // read.
                    using (var process = Process.GetCurrentProcess())
                    {
                        var handle = process.MainWindowHandle;
                        if (handle != IntPtr.Zero && IsWindow(handle)) _hostWindow = handle;
                    }
                }
                catch { }
                return _hostWindow;
            }
        }

        /// <summary>Owned by Excel: move/minimize together, no separate taskbar, and the toolbar
        /// cannot be fished out behind Excel. Returns true if an owner was attached.</summary>
        public static bool AttachToHost(Window window)
        {
            if (window == null) return false;
            try
            {
                var host = HostWindow;
                if (host == IntPtr.Zero)
                {
                    // With no host to own the window, Topmost keeps it above other windows
                    // instead.
                    window.Topmost = true;
                    return false;
                }

                // Once the native window exists, its owner is changed through GWL_HWNDPARENT;
                // before that, WindowInteropHelper.Owner is set and takes effect when the handle
                // is created.
                var helper = new WindowInteropHelper(window);
                if (helper.Handle != IntPtr.Zero)
                    SetWindowLong(helper.Handle, GWL_HWNDPARENT, host);
                else
                    helper.Owner = host;
                // An owned window already stays above its owner, so Topmost is cleared and the
                // window does not float over other applications.
                window.Topmost = false;
                return true;
            }
            catch
            {
                window.Topmost = true;
                return false;
            }
        }

        /// <summary>
        /// True when the foreground window belongs to this process, the same process HostWindow
        /// falls back to. No foreground window gives false, and an exception counts as true.
        /// </summary>
        public static bool IsHostForeground()
        {
            try
            {
                var foreground = GetForegroundWindow();
                if (foreground == IntPtr.Zero) return false;
                uint processId;
                GetWindowThreadProcessId(foreground, out processId);
                return processId != 0 && processId == GetCurrentProcessId();
            }
            catch { return true; }
        }

        /// <summary>HWND_TOP hovers at the top of its own application queue; HWND_TOPMOST reaches
        /// above every app when the thing to raise is one of our top-level overlay windows.</summary>
        private static IntPtr ZOrderFor(IntPtr handle)
        {
            try
            {
                // If the owner check throws, the window is treated as unowned and gets
                // HWND_TOPMOST.
                if (handle != IntPtr.Zero && GetWindow(handle, GW_OWNER) != IntPtr.Zero)
                    return HWND_TOP;
            }
            catch { }
            return HWND_TOPMOST;
        }

        /// <summary>Shows the system east-west resize cursor through Win32 rather than through WPF.</summary>
        public static void ShowResizeCursor()
        {
            try
            {
                // LoadCursor with a null module returns a shared system cursor, so the handle is
                // loaded once and cached. A failed load leaves the field zero, and the load is
                // retried on the next call.
                if (_sizeWeCursor == IntPtr.Zero)
                    _sizeWeCursor = LoadCursor(IntPtr.Zero, IDC_SIZEWE);
                if (_sizeWeCursor != IntPtr.Zero) SetCursor(_sizeWeCursor);
            }
            catch { }
        }

        /// <summary>
        /// Same caching pattern as ShowResizeCursor, with the four-way move cursor.
        /// </summary>
        public static void ShowMoveCursor()
        {
            try
            {
                if (_sizeAllCursor == IntPtr.Zero)
                    _sizeAllCursor = LoadCursor(IntPtr.Zero, IDC_SIZEALL);
                if (_sizeAllCursor != IntPtr.Zero) SetCursor(_sizeAllCursor);
            }
            catch { }
        }

        /// <summary>
        /// Same caching pattern, with the crosshair cursor.
        /// </summary>
        public static void ShowCrossCursor()
        {
            try
            {
                if (_crossCursor == IntPtr.Zero)
                    _crossCursor = LoadCursor(IntPtr.Zero, IDC_CROSS);
                if (_crossCursor != IntPtr.Zero) SetCursor(_crossCursor);
            }
            catch { }
        }

        /// <summary>
        /// Returns the cursor's screen position as doubles, the form the placement and scale
        /// methods take.
        /// </summary>
        public static (double X, double Y) CursorPx()
        {
            POINT point;
            GetCursorPos(out point);
            return (point.X, point.Y);
        }

        /// <summary>
        /// True only when the window has a native handle that still names a live window; exceptions
        /// give false.
        /// </summary>
        public static bool HasLiveHandle(Window window)
        {
            try
            {
                var handle = new WindowInteropHelper(window).Handle;
                return handle != IntPtr.Zero && IsWindow(handle);
            }
            catch { return false; }
        }

        /// <summary>Right-button state (virtual-key 2). Native, not WPF Mouse, because while the
        /// popup is owned by Excel WPF often never sees the button press/move at all.</summary>
        public static bool IsRightMouseButtonDown()
        {
            // Bit 0x8000 of GetAsyncKeyState is set while the key is down at the moment of the
            // call.
            return (GetAsyncKeyState(VK_RBUTTON) & 0x8000) != 0;
        }

        /// <summary>Current left-button state; also latches a press that happened since the previous
        /// query, so a quick click between polls is still seen by <see cref="ConsumeLeftMousePress"/>.</summary>
        public static bool IsLeftMouseButtonDown()
        {
            var state = GetAsyncKeyState(VK_LBUTTON);
            if ((state & 0x0001) != 0) _leftPressSeen = true;  // pressed since the last query
            return (state & 0x8000) != 0;
        }

        /// <summary>Returns true if the left button was pressed since the last call, and clears it.</summary>
        public static bool ConsumeLeftMousePress()
        {
            // Refreshes the latch first, so a press since the last poll is picked up even if
            // nothing else polled in between.
            IsLeftMouseButtonDown();
            var fired = _leftPressSeen;
            _leftPressSeen = false;
            return fired;
        }

        public static bool IsEscapeKeyDown()
        {
            // Reads key state by polling, so Escape is seen even when no WPF window has keyboard
            // focus.
            return (GetAsyncKeyState(VK_ESCAPE) & 0x8000) != 0;
        }

        public static bool TryGetWindowBoundsPx(
            Window window,
            out double left,
            out double top,
            out double right,
            out double bottom)
        {
            // Outputs are zeroed first, so every false return leaves them at 0.
            left = top = right = bottom = 0;
            try
            {
                var handle = new WindowInteropHelper(window).Handle;
                RECT rect;
                // GetWindowRect gives the outer bounds, frame included, in screen coordinates.
                if (handle == IntPtr.Zero || !GetWindowRect(handle, out rect)) return false;
                left = rect.Left;
                top = rect.Top;
                right = rect.Right;
                bottom = rect.Bottom;
                return true;
            }
            catch { return false; }
        }

        /// <summary>True when the point is on this window or on a window it owns, found by walking up
        /// the owner chain from the window under the point.</summary>
        public static bool IsPointOnWindowOrOwnedPopup(Window window, double px, double py)
        {
            try
            {
                var handle = new WindowInteropHelper(window).Handle;
                if (handle == IntPtr.Zero) return false;
                var hit = WindowFromPoint(new POINT { X = (int)Math.Round(px), Y = (int)Math.Round(py) });
                // Walks at most 8 owner steps up from the window under the point; a popup owned by
                // this window is matched on the second step. A window that is its own owner, or
                // has no owner, ends the walk with false.
                for (var depth = 0; depth < 8 && hit != IntPtr.Zero; depth++)
                {
                    if (hit == handle) return true;
                    var owner = GetWindow(hit, GW_OWNER);
                    if (owner == hit || owner == IntPtr.Zero) break;
                    hit = owner;
                }
                return false;
            }
            catch { return false; }
        }

        public static double ScaleAt(double px, double py)
        {
            try
            {
                // The point is truncated to whole pixels, and a point off every monitor uses the
                // nearest monitor.
                var monitor = MonitorFromPoint(new POINT { X = (int)px, Y = (int)py }, MONITOR_DEFAULTTONEAREST);
                uint dpiX, dpiY;
                // dpiType 0 asks for the effective DPI, and 96 DPI is scale 1.0, so 144 DPI gives
                // 1.5. Only the horizontal DPI is used; a failing HRESULT or an exception returns
                // 1.0.
                if (monitor != IntPtr.Zero && GetDpiForMonitor(monitor, 0, out dpiX, out dpiY) == 0)
                    return dpiX / 96.0;
            }
            catch { }
            return 1.0;
        }

        /// <summary>
        /// Keeps value within min and max. If the range is empty because the window is larger than
        /// the work area, min wins. Example: a work area from 0 to 1920 with width 300 gives max
        /// 1620, so 1800 becomes 1620.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (max < min) return min;
            return value < min ? min : (value > max ? max : value);
        }

        public static (double Left, double Top, double Right, double Bottom) WorkAreaPxAt(double px, double py)
        {
            try
            {
                var monitor = MonitorFromPoint(
                    new POINT { X = (int)px, Y = (int)py }, MONITOR_DEFAULTTONEAREST);
                // Size must hold the struct's byte size before GetMonitorInfo fills it.
                var info = new MONITORINFO { Size = Marshal.SizeOf(typeof(MONITORINFO)) };
                // Work is the monitor's work area, which leaves out reserved areas such as the
                // taskbar, unlike the Monitor rectangle.
                if (monitor != IntPtr.Zero && GetMonitorInfo(monitor, ref info))
                    return (info.Work.Left, info.Work.Top, info.Work.Right, info.Work.Bottom);
            }
            catch { }
            // The fallback covers the whole virtual screen across all monitors.
            return (SystemParameters.VirtualScreenLeft,
                    SystemParameters.VirtualScreenTop,
                    SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth,
                    SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight);
        }

        /// <summary>
        /// Places a square window of sizeDip device-independent units, converted to pixels with the
        /// scale of the cursor's monitor: 200 DIPs at scale 1.5 is 300 pixels.
        /// WheelPlacement.Calculate supplies the top-left corner for the work area.
        /// </summary>
        public static void PlaceWindowAtCursor(Window window, double cursorPxX, double cursorPxY, double sizeDip)
        {
            var oldAwareness = IntPtr.Zero;
            try
            {
                // Per-monitor-v2 awareness so positions and sizes are physical pixels of the target monitor.
                oldAwareness = SetThreadDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
                // Scale and work area are read after the awareness switch, so both come back in
                // the monitor's physical pixels.
                var scale = ScaleAt(cursorPxX, cursorPxY);
                var work = WorkAreaPxAt(cursorPxX, cursorPxY);
                var position = WheelPlacement.Calculate(
                    cursorPxX, cursorPxY, scale, sizeDip,
                    work.Left, work.Top, work.Right, work.Bottom);
                var sizePx = Math.Max(1, (int)Math.Round(sizeDip * scale));
                var hwnd = new WindowInteropHelper(window).Handle;
                // Shown without activation, so keyboard focus stays where it was.
                SetWindowPos(hwnd, ZOrderFor(hwnd),
                    (int)Math.Round(position.Left), (int)Math.Round(position.Top),
                    sizePx, sizePx, SWP_NOACTIVATE | SWP_SHOWWINDOW);
            }
            finally
            {
                // A zero previous context means the switch failed, and then nothing is restored.
                if (oldAwareness != IntPtr.Zero) SetThreadDpiAwarenessContext(oldAwareness);
            }
        }

        /// <summary>
        /// Sizes a panel to its content, capped to the work-area height, and lets
        /// FloatingPanelPlacement.Calculate place it near the cursor with 10 passed as its last
        /// argument. Unlike the wheel and readout placement, SWP_NOACTIVATE is not passed.
        /// </summary>
        public static void PlacePanelAtCursor(Window window, double cursorPxX, double cursorPxY)
        {
            var oldAwareness = IntPtr.Zero;
            try
            {
                oldAwareness = SetThreadDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
                var scale = ScaleAt(cursorPxX, cursorPxY);
                var work = WorkAreaPxAt(cursorPxX, cursorPxY);
                // MaxHeight is in DIPs: the work height in pixels, at least 240, less 20 pixels,
                // divided by scale, and never below 220. With a 1080-pixel work area at scale 1.25
                // the cap is (1080 - 20) / 1.25 = 848 DIPs.
                var workHeight = Math.Max(240, work.Bottom - work.Top);
                window.MaxHeight = Math.Max(220, (workHeight - 20) / scale);
                // UpdateLayout applies the new cap now, so ActualHeight and DesiredSize below
                // already reflect it.
                window.UpdateLayout();
                // The larger of the rendered and the desired size is used, so a window that has
                // not been rendered yet still gets its measured size.
                var desiredWidth = Math.Max(window.ActualWidth, window.DesiredSize.Width);
                var desiredHeight = Math.Max(window.ActualHeight, window.DesiredSize.Height);
                var widthPx = Math.Max(1, (int)Math.Round(desiredWidth * scale));
                var heightPx = Math.Max(1, (int)Math.Round(desiredHeight * scale));
                var position = FloatingPanelPlacement.Calculate(
                    cursorPxX, cursorPxY, widthPx, heightPx,
                    work.Left, work.Top, work.Right, work.Bottom, 10);
                var hwnd = new WindowInteropHelper(window).Handle;
                SetWindowPos(hwnd, ZOrderFor(hwnd),
                    (int)Math.Round(position.Left), (int)Math.Round(position.Top),
                    widthPx, heightPx, SWP_SHOWWINDOW);
            }
            finally
            {
                if (oldAwareness != IntPtr.Zero) SetThreadDpiAwarenessContext(oldAwareness);
            }
        }

        /// <summary>Places a floating panel beside the given screen bounds, within the monitor's work area.</summary>
        public static void PlacePanelNearBounds(Window window, Services.ChartScreenBounds anchor)
        {
            // The anchor's centre only chooses the monitor whose scale and work area are used;
            // placement itself gets the full anchor rectangle, with the same content sizing as
            // PlacePanelAtCursor.
            var cursorPxX = (anchor.Left + anchor.Right) / 2.0;
            var cursorPxY = (anchor.Top + anchor.Bottom) / 2.0;
            IntPtr oldAwareness = IntPtr.Zero;
            try
            {
                oldAwareness = SetThreadDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
                var scale = ScaleAt(cursorPxX, cursorPxY);
                var work = WorkAreaPxAt(cursorPxX, cursorPxY);
                var workHeight = Math.Max(240, work.Bottom - work.Top);
                window.MaxHeight = Math.Max(220, (workHeight - 20) / scale);
                window.UpdateLayout();
                var desiredWidth = Math.Max(window.ActualWidth, window.DesiredSize.Width);
                var desiredHeight = Math.Max(window.ActualHeight, window.DesiredSize.Height);
                var widthPx = Math.Max(1, (int)Math.Round(desiredWidth * scale));
                var heightPx = Math.Max(1, (int)Math.Round(desiredHeight * scale));
                var position = FloatingPanelPlacement.CalculateNearBounds(
                    anchor.Left, anchor.Top, anchor.Right, anchor.Bottom,
                    widthPx, heightPx,
                    work.Left, work.Top, work.Right, work.Bottom, 8);
                var hwnd = new WindowInteropHelper(window).Handle;
                SetWindowPos(hwnd, ZOrderFor(hwnd),
                    (int)Math.Round(position.Left), (int)Math.Round(position.Top),
                    widthPx, heightPx, SWP_SHOWWINDOW);
            }
            finally
            {
                if (oldAwareness != IntPtr.Zero) SetThreadDpiAwarenessContext(oldAwareness);
            }
        }

        /// <summary>Non-activating value label beside the cursor.</summary>
        public static void PlaceReadoutNearCursor(
            Window window,
            double cursorPxX,
            double cursorPxY,
            double widthDip,
            double heightDip,
            double offsetDipX,
            double offsetDipY)
        {
            IntPtr oldAwareness = IntPtr.Zero;
            try
            {
                oldAwareness = SetThreadDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
                var scale = ScaleAt(cursorPxX, cursorPxY);
                var work = WorkAreaPxAt(cursorPxX, cursorPxY);
                // Size and offset are given in DIPs and scaled to pixels of the cursor's monitor.
                var widthPx = Math.Max(1, (int)Math.Round(widthDip * scale));
                var heightPx = Math.Max(1, (int)Math.Round(heightDip * scale));
                var offsetPxX = offsetDipX * scale;
                var offsetPxY = offsetDipY * scale;
                // Clamp keeps the readout inside the work area: at scale 1.0, cursor x 1900,
                // offset 16 and width 120 on a work area ending at 1920 give left 1800 instead of
                // 1916.
                var left = Clamp(cursorPxX + offsetPxX, work.Left, work.Right - widthPx);
                var top = Clamp(cursorPxY + offsetPxY, work.Top, work.Bottom - heightPx);
                var hwnd = new WindowInteropHelper(window).Handle;
                SetWindowPos(hwnd, ZOrderFor(hwnd),
                    (int)Math.Round(left), (int)Math.Round(top),
                    widthPx, heightPx, SWP_NOACTIVATE | SWP_SHOWWINDOW);
            }
            finally
            {
                if (oldAwareness != IntPtr.Zero) SetThreadDpiAwarenessContext(oldAwareness);
            }
        }

        /// <summary>
        /// Covers the given physical-pixel rectangle without activating the window; no DPI scale is
        /// applied to the inputs.
        /// </summary>
        public static void PlaceOverlayWindow(
            Window window,
            double leftPx,
            double topPx,
            double rightPx,
            double bottomPx)
        {
            IntPtr oldAwareness = IntPtr.Zero;
            try
            {
                oldAwareness = SetThreadDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
                // Min and Abs normalise reversed corners: left 500 and right 300 give left 300 and
                // width 200. Width and height are at least 1 pixel.
                var left = (int)Math.Round(Math.Min(leftPx, rightPx));
                var top = (int)Math.Round(Math.Min(topPx, bottomPx));
                var width = Math.Max(1, (int)Math.Round(Math.Abs(rightPx - leftPx)));
                var height = Math.Max(1, (int)Math.Round(Math.Abs(bottomPx - topPx)));
                var hwnd = new WindowInteropHelper(window).Handle;
                SetWindowPos(hwnd, ZOrderFor(hwnd), left, top, width, height, SWP_NOACTIVATE | SWP_SHOWWINDOW);
            }
            finally
            {
                if (oldAwareness != IntPtr.Zero) SetThreadDpiAwarenessContext(oldAwareness);
            }
        }

        /// <summary>
        /// Values of the matching Win32 constants used by the calls above.
        /// </summary>
        private const uint MONITOR_DEFAULTTONEAREST = 2;
        private const int GWL_HWNDPARENT = -8;
        private const int GWL_EXSTYLE = -20;
        private const long WS_EX_TRANSPARENT = 0x20;
        private const long WS_EX_TOOLWINDOW = 0x80;
        private const long WS_EX_NOACTIVATE = 0x08000000;
        private const int VK_LBUTTON = 1;
        private const int VK_RBUTTON = 2;
        private const int VK_ESCAPE = 27;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint SWP_SHOWWINDOW = 0x0040;
        private const uint GW_OWNER = 4;

        /// <summary>
        /// Special insert-after handles for SetWindowPos: -1 puts the window into the topmost band,
        /// 0 puts it at the top of the normal z-order.
        /// </summary>
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        private static readonly IntPtr HWND_TOP = IntPtr.Zero;
        /// <summary>
        /// Last known host window, revalidated on every read through HostWindow.
        /// </summary>
        private static IntPtr _hostWindow;

        /// <summary>
        /// Win32 handle value for the per-monitor-v2 DPI awareness context.
        /// </summary>
        private static readonly IntPtr DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = new IntPtr(-4);

        // System cursor resource ids (LoadCursor(NULL, id)).
        private const int IDC_SIZEWE = 32644;
        private const int IDC_SIZEALL = 32646;
        private const int IDC_CROSS = 32515;

        /// <summary>
        /// System cursor handles, loaded on first use and then reused.
        /// </summary>
        private static IntPtr _sizeWeCursor;
        private static IntPtr _sizeAllCursor;
        private static IntPtr _crossCursor;
        /// <summary>
        /// Set whenever GetAsyncKeyState reports a left press since its last query; cleared only by
        /// ConsumeLeftMousePress.
        /// </summary>
        private static bool _leftPressSeen;

        /// <summary>
        /// Follows the Win32 MONITORINFO field order so it can be marshalled by reference; Size is
        /// its cbSize.
        /// </summary>
        private struct MONITORINFO
        {
            public int Size;
            public RECT Monitor;
            public RECT Work;
            public uint Flags;
        }

        /// <summary>
        /// Laid out like the Win32 POINT and RECT structs, holding screen coordinates in pixels.
        /// </summary>
        private struct POINT { public int X, Y; }
        private struct RECT { public int Left, Top, Right, Bottom; }
    }
}
