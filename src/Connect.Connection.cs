/*
 * Sets up everything the add-in uses when PowerPoint loads it, working from the host's Application
 * object. The access coordinator comes first. The managers, services and command runtime then
 * receive a gate that reads HasFeatureAccess at each call, not a value fixed now. Window and
 * presentation events are then subscribed, and the native mouse hook is installed, where a failure
 * is only logged. Both timers are created and left stopped. The resize watchers are created next,
 * and they share the selection-suppress flag with the chart and smart element managers. A licence
 * check runs here only when the add-in arrives after startup.
 */
using System;
using System.Windows.Threading;
using PPT = Microsoft.Office.Interop.PowerPoint;
using Bririto.Addin.Services;
using Bririto.Addin.UI;

namespace Bririto.Addin
{
    public partial class Connect
    {
        private const int ChartHoverIntervalMs = 50;
        private const int EntitlementTimerIntervalMinutes = 1;

        /// <summary>
        /// PowerPoint hands in its Application. Everything the add-in uses is created here and joined
        /// to the host; access stays closed until the licence check grants it.
        /// </summary>
        public void OnConnection(object application, ComInterop.ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            Log.Write($"OnConnection: mode={connectMode}");
            _app = (PPT.Application)application;
            // The timers and resize watchers are bound to this dispatcher, so they run on the
            // thread that called OnConnection.
            _mainDispatcher = Dispatcher.CurrentDispatcher;

            _accessCoordinator = new BriritoAccessCoordinator();
            _accessCoordinator.StateChanged += OnAccessStateChanged;

            // This one setter is given to the chart and smart element managers, and both write the
            // same _suppressSelection flag that the resize watchers read later.
            Action<bool> suppressSelection = suppress => _suppressSelection = suppress;
            // Passed as a lambda so every check sees the current access state, which changes when
            // the coordinator raises StateChanged.
            _manager = new ChartManager(_app, suppressSelection, () => HasFeatureAccess);
            _smartElements = new SmartElementManager(_app, suppressSelection, () => HasFeatureAccess);
            _presentationService = new PresentationService(_app, () => HasFeatureAccess);
            _positionService = new ShapePositionService(_app);
            _sizeService = new ShapeSizeService(_app);
            _formattingService = new ShapeFormattingService(_app);
            BriritoCommandRuntime.Initialize(_manager, _presentationService, _positionService, _sizeService, _formattingService,
                Login, () => HasFeatureAccess, ShowAccessRequired, PerformSignOut, _smartElements);

            // The cast to the host's event interface is what makes the application events
            // reachable; each handler is kept in a field before it is added.
            var events = (PPT.EApplication_Event)_app;
            _selectionChanged = OnWindowSelectionChange;
            _rightClick = OnWindowBeforeRightClick;
            _windowDeactivate = OnWindowDeactivate;
            _windowActivate = OnWindowActivate;
            _presentationBeforeClose = OnPresentationBeforeClose;
            events.WindowSelectionChange += _selectionChanged;
            events.WindowBeforeRightClick += _rightClick;
            events.WindowDeactivate += _windowDeactivate;
            events.WindowActivate += _windowActivate;
            events.PresentationBeforeClose += _presentationBeforeClose;

            _sidebarPanes = new SidebarPaneManager(_app, InvalidateSidebarToggle, () => HasFeatureAccess);

            try
            {
                // _app.HWND is an int, so it is wrapped in an IntPtr for the native host-window
                // call.
                Native.SetHostWindow(new IntPtr(_app.HWND));
                _nativeRightClickHook = new PowerPointRightClickHook(_app.HWND, PrepareNativeRightClick,
                    PrepareAnnotationDrag, PrepareFullAreaLeftClick, QueueChartHover);
            }
            catch (Exception ex)
            {
                // Without the native hook, right-click, press and hover on charts are not handled;
                // the ribbon and panels still work.
                Log.Error("OnConnection: native mouse hook", ex);
            }

            // This DispatcherTimer constructor starts the timer, so it is stopped at once; once
            // started elsewhere, hover ticks every 50 ms and the entitlement check every minute.
            _chartHoverTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(ChartHoverIntervalMs),
                DispatcherPriority.Background, OnChartHoverTimer, _mainDispatcher);
            _chartHoverTimer.Stop();
            _entitlementTimer = new DispatcherTimer(TimeSpan.FromMinutes(EntitlementTimerIntervalMinutes),
                DispatcherPriority.Background, OnEntitlementTimer, _mainDispatcher);
            _entitlementTimer.Stop();

            // Both watchers skip their work while _suppressSelection is set or feature access is
            // off, because they read the flag and HasFeatureAccess at each use.
            _chartResizeWatcher = new ChartResizeWatcher(_manager, () => _suppressSelection, () => HasFeatureAccess, _mainDispatcher);
            _legendResizeWatcher = new LegendResizeWatcher(_manager, () => _suppressSelection, () => HasFeatureAccess, _mainDispatcher);

            // Loaded after PowerPoint started, the add-in gets no OnStartupComplete.
            if (connectMode == ComInterop.ext_ConnectMode.ext_cm_AfterStartup)
                TriggerLicenseCheck("OnConnection");
        }
    }
}
