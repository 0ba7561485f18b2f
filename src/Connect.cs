/*
 * Runs a PowerPoint COM add-in: it answers the IDTExtensibility2 lifecycle calls, returns the
 * ribbon XML and serves its callbacks, and turns selection changes, right-clicks, native mouse
 * presses and hover ticks into chart panels, radial menus and smart-element panels. Ribbon actions
 * mostly pass a control's Tag to BriritoCommandRuntime, while charts are read and redrawn through
 * the ChartManager in _manager. Feature paths check HasFeatureAccess, which reads the access
 * coordinator's CanUseBririto flag. The sign-in and entitlement flow sets that flag at startup and
 * rechecks it on a timer. _suppressSelection is raised around the add-in's own selection changes
 * so the selection handler skips them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Threading;
using Office = Microsoft.Office.Core;
using PPT = Microsoft.Office.Interop.PowerPoint;
using Bririto.Addin.Model;
using Bririto.Addin.Services;
using Bririto.Addin.UI;

namespace Bririto.Addin
{
    /// <summary>
    /// COM add-in entry point. PowerPoint loads this class, calls OnConnection, and shows the
    /// ribbon built from the XML GetCustomUI returns.
    /// </summary>
    [ComVisible(true)]
    [Guid(ClsIdString)]
    [ProgId(ProgIdString)]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public partial class Connect :
        ComInterop.IDTExtensibility2,
        Office.IRibbonExtensibility,
        Office.ICustomTaskPaneConsumer
    {
        /// <summary>
        /// The Guid attribute registers the class under this CLSID. Changing it makes COM see a
        /// different class, so an existing registration no longer points at this one.
        /// </summary>
        public const string ClsIdString = "E7C1D4B8-3A52-4F0E-9B7D-6C5A8E2F1D93";
        /// <summary>
        /// Feeds the ProgId attribute. It is the name the COM registration uses for this class,
        /// next to the CLSID above.
        /// </summary>
        public const string ProgIdString = "Bririto.Addin";

        private PPT.Application _app;
        private ChartManager _manager;
        private SmartElementManager _smartElements;
        private PresentationService _presentationService;
        private ShapePositionService _positionService;
        private ShapeSizeService _sizeService;
        private ShapeFormattingService _formattingService;
        /// <summary>
        /// The event delegates are kept in fields so OnDisconnection can detach the same instances
        /// it attached. A null field means that handler is not attached, and the removal for it is
        /// skipped.
        /// </summary>
        private PPT.EApplication_WindowSelectionChangeEventHandler _selectionChanged;
        private PPT.EApplication_WindowBeforeRightClickEventHandler _rightClick;
        private PPT.EApplication_WindowDeactivateEventHandler _windowDeactivate;
        private PPT.EApplication_WindowActivateEventHandler _windowActivate;
        private PPT.EApplication_PresentationBeforeCloseEventHandler _presentationBeforeClose;
        /// <summary>
        /// Disposed in both OnBeginShutdown and OnDisconnection. PrepareNativeRightClick,
        /// PrepareFullAreaLeftClick, PrepareAnnotationDrag and QueueChartHover below are the press
        /// and move callbacks a native mouse hook like this would call.
        /// </summary>
        private PowerPointRightClickHook _nativeRightClickHook;
        private SidebarPaneManager _sidebarPanes;
        private Office.IRibbonUI _ribbon;
        private Office.ICTPFactory _taskPaneFactory;
        /// <summary>
        /// Started by QueueChartHover and by ShowSelectionHandles. On a tick with no new mouse
        /// position and no handle overlay on screen, OnChartHoverTimer stops it again, so it only
        /// runs while there is something to track.
        /// </summary>
        private DispatcherTimer _chartHoverTimer;
        /// <summary>
        /// _hoverPxX and _hoverPxY hold the newest cursor pixel from QueueChartHover; any earlier
        /// move that has not been processed yet is overwritten. _hoverDirty stays true until the
        /// next timer tick uses the position.
        /// </summary>
        private int _hoverPxX;
        private int _hoverPxY;
        private bool _hoverDirty;
        /// <summary>
        /// Its CanUseBririto value is the only input to HasFeatureAccess. Its StateChanged event is
        /// routed to OnAccessStateChanged, and OnDisconnection detaches that handler.
        /// </summary>
        private BriritoAccessCoordinator _accessCoordinator;
        /// <summary>
        /// Null while nobody is signed in. OnEntitlementTimer returns at once while it is null, so
        /// background checks only run for a live session.
        /// </summary>
        private AuthSession _currentSession;
        /// <summary>
        /// Set for the whole length of InitializeLicenseAsync, awaits included. While it is set,
        /// both InitializeLicenseAsync and Login return without starting a second sign-in flow.
        /// </summary>
        private bool _accessFlowRunning;
        /// <summary>
        /// ApplyAccessState starts it when access is granted and stops it when access is withdrawn.
        /// Its tick runs OnEntitlementTimer.
        /// </summary>
        private DispatcherTimer _entitlementTimer;
        private ChartResizeWatcher _chartResizeWatcher;
        private LegendResizeWatcher _legendResizeWatcher;
        /// <summary>
        /// ArmEditHarvest sets the pending Gantt chart, text-edit chart and editor tag while a
        /// chart is selected. OnWindowSelectionChange reads and clears them at its start, so each
        /// armed edit is harvested at most once.
        /// </summary>
        private string _pendingGanttEditChart;
        private string _pendingTextEditChart;
        private string _pendingTextEditTag;
        /// <summary>
        /// After a text harvest this is set to whether the caret stayed in the same editor box. It
        /// is reset to false whenever the caret has moved to a different box.
        /// ChartTextEditCommit.ShouldHarvest receives it to decide whether another harvest is due.
        /// </summary>
        private bool _textEditCommitted;
        /// <summary>
        /// OnEntitlementTimer awaits network calls, so a later tick can fire while an earlier one
        /// is still waiting. This flag makes that later tick return early.
        /// </summary>
        private bool _backgroundEntitlementCheckRunning;
        /// <summary>
        /// OnDisconnection resets it, so a later connection of the same instance runs the license
        /// check again.
        /// </summary>
        private bool _licenseCheckStarted;
        /// <summary>
        /// Remembers which chart and feature last had a panel opened or dismissed. A second click
        /// on the same target then closes the panel instead of reopening it. Reset whenever the
        /// selection holds no chart, or a right-click starts.
        /// </summary>
        private readonly ChartPanelToggle _panelToggle = new ChartPanelToggle();
        /// <summary>
        /// Only a successful entitlement response updates it. Starting at MinValue means the first
        /// timer tick after an unsuccessful startup check passes the 15-minute throttle at once.
        /// </summary>
        private DateTime _lastEntitlementCheckUtc = DateTime.MinValue;

        #region IDTExtensibility2

        /// <summary>
        /// removeMode is only logged. The try block closes windows, timers, watchers and hooks and
        /// detaches the PowerPoint events. The finally block clears the fields even if a step
        /// throws. Clearing _accessCoordinator makes HasFeatureAccess false, so any callback that
        /// still arrives does nothing.
        /// </summary>
        public void OnDisconnection(ComInterop.ext_DisconnectMode removeMode, ref Array custom)
        {
            try
            {
                // Release every external window we own before PowerPoint tears down the process.
                _manager?.CloseAllDatasheets();
                _presentationService?.Cleanup();
                _sidebarPanes?.Dispose();
                // Detached before the field is cleared, so the coordinator holds no reference to
                // this instance and cannot call ApplyAccessState on a torn-down add-in.
                if (_accessCoordinator != null) _accessCoordinator.StateChanged -= OnAccessStateChanged;
                BriritoCommandRuntime.Clear();
                RadialMenuWindow.Shutdown();
                FormattingPaletteWindow.Shutdown();
                StopChartHoverTracking();
                _entitlementTimer?.Stop();
                _chartResizeWatcher?.Dispose();
                _legendResizeWatcher?.Dispose();
                _nativeRightClickHook?.Dispose();

                // The handlers were attached through the EApplication_Event interface, so they are
                // removed through the same cast. Each is removed only if its field shows it was
                // attached.
                if (_app != null)
                {
                    if (_selectionChanged != null)
                        ((PPT.EApplication_Event)_app).WindowSelectionChange -= _selectionChanged;
                    if (_rightClick != null)
                        ((PPT.EApplication_Event)_app).WindowBeforeRightClick -= _rightClick;
                    if (_windowDeactivate != null)
                        ((PPT.EApplication_Event)_app).WindowDeactivate -= _windowDeactivate;
                    if (_windowActivate != null)
                        ((PPT.EApplication_Event)_app).WindowActivate -= _windowActivate;
                    if (_presentationBeforeClose != null)
                        ((PPT.EApplication_Event)_app).PresentationBeforeClose -= _presentationBeforeClose;
                }

                Log.Write($"OnDisconnection: mode={removeMode}");
            }
            catch (Exception ex)
            {
                Log.Error("OnDisconnection", ex);
            }
            finally
            {
                // The finally block runs even if one of the release steps threw, so no field keeps
                // a released object reachable for a later callback.
                _selectionChanged = null;
                _rightClick = null;
                _windowDeactivate = null;
                _windowActivate = null;
                _presentationBeforeClose = null;
                _nativeRightClickHook = null;
                _chartHoverTimer = null;
                _entitlementTimer = null;
                _chartResizeWatcher = null;
                _sidebarPanes = null;
                _taskPaneFactory = null;
                _ribbon = null;
                _presentationService = null;
                _positionService = null;
                _sizeService = null;
                _formattingService = null;
                _manager = null;
                _smartElements = null;
                _accessCoordinator = null;
                _currentSession = null;
                _licenseCheckStarted = false;
                _app = null;
            }
        }

        /// <summary>
        /// Required by IDTExtensibility2; the add-in does nothing when the add-in list changes.
        /// </summary>
        public void OnAddInsUpdate(ref Array custom)
        {
        }

        /// <summary>
        /// One of the startup signals that can start the license check. TriggerLicenseCheck makes
        /// sure only the first caller actually starts it.
        /// </summary>
        public void OnStartupComplete(ref Array custom)
        {
            Log.Write("OnStartupComplete");
            TriggerLicenseCheck("OnStartupComplete");
        }

        /// <summary>
        /// Kicks the license check off exactly once, whichever startup signal arrives first.
        /// _licenseCheckStarted guarantees the flow runs once regardless of how many times we're called.
        /// </summary>
        private void TriggerLicenseCheck(string source)
        {
            // The flag is set before InitializeLicenseAsync is called. A call that re-enters
            // during its synchronous part, such as while the login dialog is open, returns here.
            if (_licenseCheckStarted) return;
            _licenseCheckStarted = true;
            Log.Write($"License check triggered from {source}");
            // The returned task is not awaited. The method runs until its first await or until the
            // login dialog closes, then continues later. It catches its own exceptions.
            InitializeLicenseAsync();
        }

        /// <summary>
        /// Follows the same release steps as OnDisconnection, but the resize watchers are only
        /// stopped, not disposed. Fields and PowerPoint event subscriptions stay in place until
        /// OnDisconnection clears them.
        /// </summary>
        public void OnBeginShutdown(ref Array custom)
        {
            Log.Write("OnBeginShutdown");
            _manager?.CloseAllDatasheets();
            _presentationService?.Cleanup();
            _sidebarPanes?.Dispose();
            BriritoCommandRuntime.Clear();
            RadialMenuWindow.Shutdown();
            FormattingPaletteWindow.Shutdown();
            StopChartHoverTracking();
            _entitlementTimer?.Stop();
            _chartResizeWatcher?.Stop();
            _legendResizeWatcher?.Stop();
            _nativeRightClickHook?.Dispose();
        }

        #endregion

        #region ICustomTaskPaneConsumer

        /// <summary>
        /// Office supplies the task-pane factory here. It is stored in the field and also passed to
        /// _sidebarPanes when that already exists.
        /// </summary>
        public void CTPFactoryAvailable(Office.ICTPFactory CTPFactoryInst)
        {
            _taskPaneFactory = CTPFactoryInst;
            _sidebarPanes?.SetFactory(CTPFactoryInst);
        }

        #endregion

        #region Ribbon

        /// <summary>
        /// Office calls every onAction, getImage, getVisible, getEnabled, getPressed and onLoad
        /// name in this XML on this class by name, through the AutoDispatch class interface.
        /// Renaming a method therefore breaks the ribbon without any compile error. Tag values are
        /// what the On* handlers forward, and ids are what ChartIconKey, ChartIconFlip and
        /// InvalidateControl match on. The Smart Elements group has no getVisible, so unlike the
        /// other feature groups it stays visible without access.
        /// </summary>
        private const string RibbonXml =
            "<customUI xmlns=\"http://schemas.microsoft.com/office/2006/01/customui\" onLoad=\"OnRibbonLoad\">\n" +
            "  <ribbon>\n" +
            "    <tabs>\n" +
            "      <tab id=\"tabBririto\" label=\"Bririto\">\n" +
            "        <group id=\"grpBriritoWorkspace\" label=\"Workspace\">\n" +
            "          <toggleButton id=\"tglBriritoSidebar\" label=\"Sidebar\" size=\"large\" getImage=\"GetUtilityImage\" tag=\"Sidebar\" onAction=\"OnToggleSidebar\" getPressed=\"GetSidebarPressed\" getEnabled=\"GetFeatureGroupEnabled\" screentip=\"Bririto Sidebar\" supertip=\"Show or hide the docked Bririto sidebar for the active presentation window.\"/>\n" +
            "          <button id=\"btnBriritoSignIn\" label=\"Sign In\" size=\"large\" getImage=\"GetUtilityImage\" tag=\"SignIn\" onAction=\"OnSignIn\" getVisible=\"GetSignInVisible\" screentip=\"Sign In\" supertip=\"Sign in to your Bririto account to activate a trial or licence.\"/>\n" +
            "          <button id=\"btnBriritoSignOut\" label=\"Sign Out\" size=\"large\" getImage=\"GetUtilityImage\" tag=\"SignOut\" onAction=\"OnSignOut\" getVisible=\"GetSignOutVisible\" screentip=\"Sign Out\" supertip=\"Sign out from Bririto and disable all features.\"/>\n" +
            "        </group>\n" +
            "        <group id=\"grpBriritoPresentation\" label=\"Presentation\" getVisible=\"GetFeatureGroupVisible\">\n" +
            "          <menu id=\"mnuBriritoSave\" label=\"Save\" size=\"large\" getImage=\"GetUtilityImage\" tag=\"Save\" screentip=\"Save presentation\" supertip=\"Save the presentation, or save only the selected slides to a new PPTX, PPT, or PDF file.\">\n" +
            "            <button id=\"btnBriritoSave\" label=\"Save Presentation\" getImage=\"GetUtilityImage\" onAction=\"OnPresentationCommand\" tag=\"Save\" screentip=\"Save Presentation\" supertip=\"Save the active presentation using PowerPoint's normal Save command.\"/>\n" +
            "            <button id=\"btnBriritoSaveSelected\" label=\"Save Selected Slides\" getImage=\"GetUtilityImage\" onAction=\"OnPresentationCommand\" tag=\"SaveSelected\" screentip=\"Save Selected Slides\" supertip=\"Save the selected slides, in presentation order, to a new PPTX, PPT, or PDF file.\"/>\n" +
            "          </menu>\n" +
            "          <menu id=\"mnuBriritoEmail\" label=\"Email\" size=\"large\" getImage=\"GetUtilityImage\" tag=\"Email\" screentip=\"Email presentation\" supertip=\"Create an Outlook draft for the entire presentation or only the selected slides. Bririto never sends the email.\">\n" +
            "            <button id=\"btnBriritoEmail\" label=\"Email Presentation\" getImage=\"GetUtilityImage\" onAction=\"OnPresentationCommand\" tag=\"Email\" screentip=\"Email Presentation\" supertip=\"Attach a temporary snapshot containing all current changes to a new Outlook draft.\"/>\n" +
            "            <button id=\"btnBriritoEmailSelected\" label=\"Email Selected Slides\" getImage=\"GetUtilityImage\" onAction=\"OnPresentationCommand\" tag=\"EmailSelected\" screentip=\"Email Selected Slides\" supertip=\"Attach a temporary presentation containing only the selected slides to a new Outlook draft.\"/>\n" +
            "          </menu>\n" +
            "        </group>\n" +
            "        <group id=\"grpBriritoPosition\" label=\"Position\" getVisible=\"GetFeatureGroupVisible\">\n" +
            "          <box id=\"boxBriritoPosition\" boxStyle=\"vertical\">\n" +
            "            <box id=\"boxBriritoPositionRow1\" boxStyle=\"horizontal\">\n" +
            "              <menu id=\"mnuBriritoAlign\" label=\"Align\" size=\"large\" getImage=\"GetUtilityImage\" tag=\"Align\" screentip=\"Align shapes\" supertip=\"Align ordinary PowerPoint shapes to the last selected shape, or to the slide when one shape is selected.\">\n" +
            "                <button id=\"btnBriritoAlignLeft\" label=\"Align Left\" getImage=\"GetUtilityImage\" onAction=\"OnPositionCommand\" tag=\"AlignLeft\" screentip=\"Align Left\" supertip=\"Align the left edges of the selected shapes.\"/>\n" +
            "                <button id=\"btnBriritoAlignRight\" label=\"Align Right\" getImage=\"GetUtilityImage\" onAction=\"OnPositionCommand\" tag=\"AlignRight\" screentip=\"Align Right\" supertip=\"Align the right edges of the selected shapes.\"/>\n" +
            "                <button id=\"btnBriritoAlignTop\" label=\"Align Top\" getImage=\"GetUtilityImage\" onAction=\"OnPositionCommand\" tag=\"AlignTop\" screentip=\"Align Top\" supertip=\"Align the top edges of the selected shapes.\"/>\n" +
            "                <button id=\"btnBriritoAlignBottom\" label=\"Align Bottom\" getImage=\"GetUtilityImage\" onAction=\"OnPositionCommand\" tag=\"AlignBottom\" screentip=\"Align Bottom\" supertip=\"Align the bottom edges of the selected shapes.\"/>\n" +
            "                <button id=\"btnBriritoAlignCenter\" label=\"Align Centre\" getImage=\"GetUtilityImage\" onAction=\"OnPositionCommand\" tag=\"AlignCenter\" screentip=\"Align Centre\" supertip=\"Align the horizontal centres of the selected shapes.\"/>\n" +
            "                <button id=\"btnBriritoAlignMiddle\" label=\"Align Middle\" getImage=\"GetUtilityImage\" onAction=\"OnPositionCommand\" tag=\"AlignMiddle\" screentip=\"Align Middle\" supertip=\"Align the vertical middles of the selected shapes.\"/>\n" +
            "              </menu>\n" +
            "              <menu id=\"mnuBriritoDistribute\" label=\"Distribute\" size=\"large\" getImage=\"GetUtilityImage\" tag=\"Distribute\" screentip=\"Distribute shapes\" supertip=\"Place three or more shapes with equal horizontal or vertical gaps.\">\n" +
            "                <button id=\"btnBriritoDistributeHorizontal\" label=\"Distribute Horizontally\" getImage=\"GetUtilityImage\" onAction=\"OnPositionCommand\" tag=\"DistributeHorizontal\" screentip=\"Distribute Horizontally\" supertip=\"Place three or more selected shapes with equal horizontal gaps.\"/>\n" +
            "                <button id=\"btnBriritoDistributeVertical\" label=\"Distribute Vertically\" getImage=\"GetUtilityImage\" onAction=\"OnPositionCommand\" tag=\"DistributeVertical\" screentip=\"Distribute Vertically\" supertip=\"Place three or more selected shapes with equal vertical gaps.\"/>\n" +
            "              </menu>\n" +
            "              <menu id=\"mnuBriritoDock\" label=\"Dock\" size=\"large\" getImage=\"GetUtilityImage\" tag=\"Dock\" screentip=\"Dock shapes\" supertip=\"Place selected shapes edge-to-edge in the chosen direction without overlap.\">\n" +
            "                <button id=\"btnBriritoDockLeft\" label=\"Dock Left\" getImage=\"GetUtilityImage\" onAction=\"OnPositionCommand\" tag=\"DockLeft\" screentip=\"Dock Left\" supertip=\"Place selected shapes edge-to-edge from right to left.\"/>\n" +
            "                <button id=\"btnBriritoDockRight\" label=\"Dock Right\" getImage=\"GetUtilityImage\" onAction=\"OnPositionCommand\" tag=\"DockRight\" screentip=\"Dock Right\" supertip=\"Place selected shapes edge-to-edge from left to right.\"/>\n" +
            "                <button id=\"btnBriritoDockUp\" label=\"Dock Up\" getImage=\"GetUtilityImage\" onAction=\"OnPositionCommand\" tag=\"DockUp\" screentip=\"Dock Up\" supertip=\"Place selected shapes edge-to-edge from bottom to top.\"/>\n" +
            "                <button id=\"btnBriritoDockDown\" label=\"Dock Down\" getImage=\"GetUtilityImage\" onAction=\"OnPositionCommand\" tag=\"DockDown\" screentip=\"Dock Down\" supertip=\"Place selected shapes edge-to-edge from top to bottom.\"/>\n" +
            "              </menu>\n" +
            "            </box>\n" +
            "            <box id=\"boxBriritoPositionRow2\" boxStyle=\"horizontal\">\n" +
            "              <button id=\"btnBriritoSwap\" label=\"Swap\" size=\"large\" getImage=\"GetUtilityImage\" onAction=\"OnPositionCommand\" tag=\"Swap\" screentip=\"Swap\" supertip=\"Exchange the centre positions of exactly two selected shapes without exchanging their content or formatting.\"/>\n" +
            "              <button id=\"btnBriritoDuplicate\" label=\"Duplicate\" size=\"large\" getImage=\"GetUtilityImage\" onAction=\"OnPositionCommand\" tag=\"Duplicate\" screentip=\"Duplicate\" supertip=\"Duplicate each selected shape with a standard 10-point diagonal offset.\"/>\n" +
            "            </box>\n" +
            "          </box>\n" +
            "        </group>\n" +
            "        <group id=\"grpBriritoSize\" label=\"Size\" getVisible=\"GetFeatureGroupVisible\">\n" +
            "          <box id=\"boxBriritoSize\" boxStyle=\"vertical\">\n" +
            "            <box id=\"boxBriritoSizeRow1\" boxStyle=\"horizontal\">\n" +
            "              <menu id=\"mnuBriritoMatch\" label=\"Match Size\" size=\"large\" getImage=\"GetUtilityImage\" tag=\"Match\" screentip=\"Match size\" supertip=\"Match the width, height, or both dimensions of the last selected shape.\">\n" +
            "                <button id=\"btnBriritoMatchWidth\" label=\"Match Width\" getImage=\"GetUtilityImage\" onAction=\"OnSizeCommand\" tag=\"MatchWidth\" screentip=\"Match Width\" supertip=\"Match the widths of selected shapes to the last selected shape.\"/>\n" +
            "                <button id=\"btnBriritoMatchHeight\" label=\"Match Height\" getImage=\"GetUtilityImage\" onAction=\"OnSizeCommand\" tag=\"MatchHeight\" screentip=\"Match Height\" supertip=\"Match the heights of selected shapes to the last selected shape.\"/>\n" +
            "                <button id=\"btnBriritoMatchBoth\" label=\"Match Width and Height\" getImage=\"GetUtilityImage\" onAction=\"OnSizeCommand\" tag=\"MatchBoth\" screentip=\"Match Width and Height\" supertip=\"Match both dimensions of selected shapes to the last selected shape.\"/>\n" +
            "              </menu>\n" +
            "              <menu id=\"mnuBriritoStretch\" label=\"Stretch\" size=\"large\" getImage=\"GetUtilityImage\" tag=\"Stretch\" screentip=\"Stretch shapes\" supertip=\"Move one edge to the reference while preserving the opposite edge.\">\n" +
            "                <button id=\"btnBriritoStretchLeft\" label=\"Stretch Left\" getImage=\"GetUtilityImage\" onAction=\"OnSizeCommand\" tag=\"StretchLeft\" screentip=\"Stretch Left\" supertip=\"Move the left edge of each selected shape to the reference edge.\"/>\n" +
            "                <button id=\"btnBriritoStretchRight\" label=\"Stretch Right\" getImage=\"GetUtilityImage\" onAction=\"OnSizeCommand\" tag=\"StretchRight\" screentip=\"Stretch Right\" supertip=\"Move the right edge of each selected shape to the reference edge.\"/>\n" +
            "                <button id=\"btnBriritoStretchUp\" label=\"Stretch Up\" getImage=\"GetUtilityImage\" onAction=\"OnSizeCommand\" tag=\"StretchUp\" screentip=\"Stretch Up\" supertip=\"Move the top edge of each selected shape to the reference edge.\"/>\n" +
            "                <button id=\"btnBriritoStretchDown\" label=\"Stretch Down\" getImage=\"GetUtilityImage\" onAction=\"OnSizeCommand\" tag=\"StretchDown\" screentip=\"Stretch Down\" supertip=\"Move the bottom edge of each selected shape to the reference edge.\"/>\n" +
            "              </menu>\n" +
            "            </box>\n" +
            "            <box id=\"boxBriritoSizeRow2\" boxStyle=\"horizontal\">\n" +
            "              <menu id=\"mnuBriritoFill\" label=\"Fill\" size=\"large\" getImage=\"GetUtilityImage\" tag=\"Fill\" screentip=\"Fill space\" supertip=\"Extend selected shapes toward the reference shape or slide boundary.\">\n" +
            "                <button id=\"btnBriritoFillLeft\" label=\"Fill Left\" getImage=\"GetUtilityImage\" onAction=\"OnSizeCommand\" tag=\"FillLeft\" screentip=\"Fill Left\" supertip=\"Extend each selected shape leftward to the reference shape or slide boundary.\"/>\n" +
            "                <button id=\"btnBriritoFillRight\" label=\"Fill Right\" getImage=\"GetUtilityImage\" onAction=\"OnSizeCommand\" tag=\"FillRight\" screentip=\"Fill Right\" supertip=\"Extend each selected shape rightward to the reference shape or slide boundary.\"/>\n" +
            "                <button id=\"btnBriritoFillUp\" label=\"Fill Up\" getImage=\"GetUtilityImage\" onAction=\"OnSizeCommand\" tag=\"FillUp\" screentip=\"Fill Up\" supertip=\"Extend each selected shape upward to the reference shape or slide boundary.\"/>\n" +
            "                <button id=\"btnBriritoFillDown\" label=\"Fill Down\" getImage=\"GetUtilityImage\" onAction=\"OnSizeCommand\" tag=\"FillDown\" screentip=\"Fill Down\" supertip=\"Extend each selected shape downward to the reference shape or slide boundary.\"/>\n" +
            "              </menu>\n" +
            "              <button id=\"btnBriritoResize\" label=\"Resize by Percentage\" size=\"large\" getImage=\"GetUtilityImage\" onAction=\"OnSizeCommand\" tag=\"Resize\" screentip=\"Resize by Percentage\" supertip=\"Resize ordinary PowerPoint shapes around their current centres and scale supported text and line weights.\"/>\n" +
            "            </box>\n" +
            "          </box>\n" +
            "        </group>\n" +
            "        <group id=\"grpBriritoSmartElements\" label=\"Smart Elements\">\n" +
            "          <box id=\"boxBriritoSmartElements\" boxStyle=\"horizontal\">\n" +
            "            <button id=\"btnBriritoTrafficLight\" label=\"Traffic Light\" screentip=\"Traffic Light\" supertip=\"Insert a Bririto Traffic Light on the active slide.\" size=\"large\" getImage=\"GetSmartElementImage\" onAction=\"OnInsertSmartElement\" tag=\"TrafficLight\"/>\n" +
            "            <button id=\"btnBriritoThermometer\" label=\"Thermometer\" screentip=\"Thermometer\" supertip=\"Insert a Bririto Thermometer on the active slide.\" size=\"large\" getImage=\"GetSmartElementImage\" onAction=\"OnInsertSmartElement\" tag=\"Thermometer\"/>\n" +
            "            <box id=\"boxBriritoSmartElementsCol3\" boxStyle=\"vertical\">\n" +
            "              <box id=\"boxBriritoSmartElementsCol3Row1\" boxStyle=\"horizontal\">\n" +
            "                <button id=\"btnBriritoHarveyBall\" label=\"Harvey Ball\" screentip=\"Harvey Ball\" supertip=\"Insert a Bririto Harvey Ball on the active slide.\" size=\"large\" getImage=\"GetSmartElementImage\" onAction=\"OnInsertSmartElement\" tag=\"HarveyBall\"/>\n" +
            "                <button id=\"btnBriritoPercentBar\" label=\"Percent Bar\" screentip=\"Percent Bar\" supertip=\"Insert a Bririto Percent Bar on the active slide.\" size=\"large\" getImage=\"GetSmartElementImage\" onAction=\"OnInsertSmartElement\" tag=\"PercentBar\"/>\n" +
            "              </box>\n" +
            "              <box id=\"boxBriritoSmartElementsCol3Row2\" boxStyle=\"horizontal\">\n" +
            "                <button id=\"btnBriritoEvaluation\" label=\"Evaluation\" screentip=\"Evaluation\" supertip=\"Insert a Bririto Evaluation (star rating) on the active slide.\" size=\"large\" getImage=\"GetSmartElementImage\" onAction=\"OnInsertSmartElement\" tag=\"Evaluation\"/>\n" +
            "              </box>\n" +
            "            </box>\n" +
            "          </box>\n" +
            "        </group>\n" +
            "        <group id=\"grpBriritoCharts\" label=\"Charts\" getVisible=\"GetFeatureGroupVisible\">\n" +
            "          <box id=\"boxBriritoCharts\" boxStyle=\"vertical\">\n" +
            "            <box id=\"boxBriritoChartsRow1\" boxStyle=\"horizontal\">\n" +
            "              <splitButton id=\"splitBriritoClusteredColumn\" size=\"large\">\n" +
            "                <button id=\"btnBriritoClusteredColumn\" label=\"Clustered Column/Bar\" screentip=\"Clustered Column\" supertip=\"Insert a Bririto clustered column chart on the active slide. Use the arrow for the other 3 directions.\" getImage=\"GetChartImage\" onAction=\"OnInsertChart\" tag=\"ClusteredColumn\"/>\n" +
            "                <menu id=\"mnuBriritoClusteredColumnDirection\" screentip=\"Chart direction\" supertip=\"Choose a different direction for this chart instead of the default upward columns.\">\n" +
            "                  <button id=\"btnBriritoBar\" label=\"Bar\" screentip=\"Bar\" supertip=\"Insert a Bririto clustered bar chart on the active slide.\" getImage=\"GetChartImage\" onAction=\"OnInsertChart\" tag=\"Bar\"/>\n" +
            "                  <button id=\"btnBriritoClusteredColumnDown\" label=\"Clustered Column (mirrored)\" screentip=\"Clustered Column, mirrored\" supertip=\"Insert a Bririto clustered column chart with the value axis mirrored, so columns grow downward.\" getImage=\"GetChartImage\" onAction=\"OnInsertChartReversed\" tag=\"ClusteredColumn\"/>\n" +
            "                  <button id=\"btnBriritoBarReversed\" label=\"Bar (mirrored)\" screentip=\"Bar, mirrored\" supertip=\"Insert a Bririto clustered bar chart with the value axis mirrored, so bars grow right to left.\" getImage=\"GetChartImage\" onAction=\"OnInsertChartReversed\" tag=\"Bar\"/>\n" +
            "                </menu>\n" +
            "              </splitButton>\n" +
            "              <splitButton id=\"splitBriritoStackedColumn\" size=\"large\">\n" +
            "                <button id=\"btnBriritoStackedColumn\" label=\"Stacked Column/Bar\" screentip=\"Stacked Column\" supertip=\"Insert a Bririto stacked column chart on the active slide. Use the arrow for the other 3 directions.\" getImage=\"GetChartImage\" onAction=\"OnInsertChart\" tag=\"StackedColumn\"/>\n" +
            "                <menu id=\"mnuBriritoStackedColumnDirection\" screentip=\"Chart direction\" supertip=\"Choose a different direction for this chart instead of the default upward columns.\">\n" +
            "                  <button id=\"btnBriritoStackedBar\" label=\"Stacked Bar\" screentip=\"Stacked Bar\" supertip=\"Insert a Bririto stacked bar chart on the active slide.\" getImage=\"GetChartImage\" onAction=\"OnInsertChart\" tag=\"StackedBar\"/>\n" +
            "                  <button id=\"btnBriritoStackedColumnDown\" label=\"Stacked Column (mirrored)\" screentip=\"Stacked Column, mirrored\" supertip=\"Insert a Bririto stacked column chart with the value axis mirrored, so the stack grows downward.\" getImage=\"GetChartImage\" onAction=\"OnInsertChartReversed\" tag=\"StackedColumn\"/>\n" +
            "                  <button id=\"btnBriritoStackedBarReversed\" label=\"Stacked Bar (mirrored)\" screentip=\"Stacked Bar, mirrored\" supertip=\"Insert a Bririto stacked bar chart with the value axis mirrored, so the stack grows right to left.\" getImage=\"GetChartImage\" onAction=\"OnInsertChartReversed\" tag=\"StackedBar\"/>\n" +
            "                </menu>\n" +
            "              </splitButton>\n" +
            "              <splitButton id=\"splitBriritoStackedColumnPercent\" size=\"large\">\n" +
            "                <button id=\"btnBriritoStackedColumnPercent\" label=\"100% Stacked Column/Bar\" screentip=\"100% Stacked Column\" supertip=\"Insert a Bririto stacked column chart on the active slide, scaled so each category totals 100%. Use the arrow for the other 3 directions.\" getImage=\"GetChartImage\" onAction=\"OnInsertChartPercent\" tag=\"StackedColumn\"/>\n" +
            "                <menu id=\"mnuBriritoStackedColumnPercentDirection\" screentip=\"Chart direction\" supertip=\"Choose a different direction for this 100% stacked chart instead of the default upward columns.\">\n" +
            "                  <button id=\"btnBriritoStackedBarPercent\" label=\"100% Stacked Bar\" screentip=\"100% Stacked Bar\" supertip=\"Insert a Bririto stacked bar chart on the active slide, scaled so each category totals 100%.\" getImage=\"GetChartImage\" onAction=\"OnInsertChartPercent\" tag=\"StackedBar\"/>\n" +
            "                  <button id=\"btnBriritoStackedColumnPercentDown\" label=\"100% Stacked Column (mirrored)\" screentip=\"100% Stacked Column, mirrored\" supertip=\"Insert a Bririto 100% stacked column chart with the value axis mirrored, so the stack grows downward.\" getImage=\"GetChartImage\" onAction=\"OnInsertChartPercentReversed\" tag=\"StackedColumn\"/>\n" +
            "                  <button id=\"btnBriritoStackedBarPercentReversed\" label=\"100% Stacked Bar (mirrored)\" screentip=\"100% Stacked Bar, mirrored\" supertip=\"Insert a Bririto 100% stacked bar chart with the value axis mirrored, so the stack grows right to left.\" getImage=\"GetChartImage\" onAction=\"OnInsertChartPercentReversed\" tag=\"StackedBar\"/>\n" +
            "                </menu>\n" +
            "              </splitButton>\n" +
            "              <splitButton id=\"splitBriritoWaterfallUp\" size=\"large\">\n" +
            "                <button id=\"btnBriritoWaterfallUp\" label=\"Build-Up Waterfall\" screentip=\"Waterfall (build-up)\" supertip=\"Insert a Bririto build-up waterfall chart on the active slide. Use the arrow for the other 3 directions.\" getImage=\"GetChartImage\" onAction=\"OnInsertChart\" tag=\"WaterfallUp\"/>\n" +
            "                <menu id=\"mnuBriritoWaterfallUpDirection\" screentip=\"Chart direction\" supertip=\"Choose a different direction for this build-up waterfall instead of the default vertical layout.\">\n" +
            "                  <button id=\"btnBriritoWaterfallUpMirrored\" label=\"Mirrored\" screentip=\"Waterfall (build-up), mirrored\" supertip=\"Insert a build-up waterfall with the value axis mirrored.\" getImage=\"GetChartImage\" onAction=\"OnInsertChartReversed\" tag=\"WaterfallUp\"/>\n" +
            "                  <button id=\"btnBriritoWaterfallUpHorizontal\" label=\"Horizontal\" screentip=\"Waterfall (build-up), horizontal\" supertip=\"Insert a build-up waterfall with categories running top to bottom instead of left to right.\" getImage=\"GetChartImage\" onAction=\"OnInsertChartHorizontal\" tag=\"WaterfallUp\"/>\n" +
            "                  <button id=\"btnBriritoWaterfallUpHorizontalMirrored\" label=\"Horizontal, mirrored\" screentip=\"Waterfall (build-up), horizontal and mirrored\" supertip=\"Insert a build-up waterfall with categories running top to bottom and the value axis mirrored.\" getImage=\"GetChartImage\" onAction=\"OnInsertChartHorizontalReversed\" tag=\"WaterfallUp\"/>\n" +
            "                </menu>\n" +
            "              </splitButton>\n" +
            "              <splitButton id=\"splitBriritoWaterfallDown\" size=\"large\">\n" +
            "                <button id=\"btnBriritoWaterfallDown\" label=\"Build-Down Waterfall\" screentip=\"Waterfall (build-down)\" supertip=\"Insert a Bririto build-down waterfall chart on the active slide. Use the arrow for the other 3 directions.\" getImage=\"GetChartImage\" onAction=\"OnInsertChart\" tag=\"WaterfallDown\"/>\n" +
            "                <menu id=\"mnuBriritoWaterfallDownDirection\" screentip=\"Chart direction\" supertip=\"Choose a different direction for this build-down waterfall instead of the default vertical layout.\">\n" +
            "                  <button id=\"btnBriritoWaterfallDownMirrored\" label=\"Mirrored\" screentip=\"Waterfall (build-down), mirrored\" supertip=\"Insert a build-down waterfall with the value axis mirrored.\" getImage=\"GetChartImage\" onAction=\"OnInsertChartReversed\" tag=\"WaterfallDown\"/>\n" +
            "                  <button id=\"btnBriritoWaterfallDownHorizontal\" label=\"Horizontal\" screentip=\"Waterfall (build-down), horizontal\" supertip=\"Insert a build-down waterfall with categories running top to bottom instead of left to right.\" getImage=\"GetChartImage\" onAction=\"OnInsertChartHorizontal\" tag=\"WaterfallDown\"/>\n" +
            "                  <button id=\"btnBriritoWaterfallDownHorizontalMirrored\" label=\"Horizontal, mirrored\" screentip=\"Waterfall (build-down), horizontal and mirrored\" supertip=\"Insert a build-down waterfall with categories running top to bottom and the value axis mirrored.\" getImage=\"GetChartImage\" onAction=\"OnInsertChartHorizontalReversed\" tag=\"WaterfallDown\"/>\n" +
            "                </menu>\n" +
            "              </splitButton>\n" +
            "              <button id=\"btnBriritoLine\" label=\"Line\" screentip=\"Line\" supertip=\"Insert a Bririto line chart on the active slide.\" size=\"large\" getImage=\"GetChartImage\" onAction=\"OnInsertChart\" tag=\"Line\"/>\n" +
            "              <button id=\"btnBriritoCombination\" label=\"Combination\" screentip=\"Combination chart\" supertip=\"Insert a Bririto combination chart on the active slide.\" size=\"large\" getImage=\"GetChartImage\" onAction=\"OnInsertChart\" tag=\"Combination\"/>\n" +
            "            </box>\n" +
            "            <box id=\"boxBriritoChartsRow2\" boxStyle=\"horizontal\">\n" +
            "              <button id=\"btnBriritoStackedArea\" label=\"Stacked Area\" screentip=\"Stacked Area\" supertip=\"Insert a Bririto stacked area chart on the active slide.\" size=\"large\" getImage=\"GetChartImage\" onAction=\"OnInsertChart\" tag=\"StackedArea\"/>\n" +
            "              <button id=\"btnBriritoPie\" label=\"Pie\" screentip=\"Pie\" supertip=\"Insert a Bririto pie chart on the active slide.\" size=\"large\" getImage=\"GetChartImage\" onAction=\"OnInsertChart\" tag=\"Pie\"/>\n" +
            "              <button id=\"btnBriritoDonut\" label=\"Donut\" screentip=\"Donut\" supertip=\"Insert a Bririto donut chart on the active slide.\" size=\"large\" getImage=\"GetChartImage\" onAction=\"OnInsertChart\" tag=\"Donut\"/>\n" +
            "              <button id=\"btnBriritoScatter\" label=\"Scatter\" screentip=\"Scatter\" supertip=\"Insert a Bririto scatter chart on the active slide.\" size=\"large\" getImage=\"GetChartImage\" onAction=\"OnInsertChart\" tag=\"Scatter\"/>\n" +
            "              <button id=\"btnBriritoBubble\" label=\"Bubble\" screentip=\"Bubble\" supertip=\"Insert a Bririto bubble chart on the active slide.\" size=\"large\" getImage=\"GetChartImage\" onAction=\"OnInsertChart\" tag=\"Bubble\"/>\n" +
            "              <button id=\"btnBriritoGantt\" label=\"Gantt / Timeline\" screentip=\"Gantt / timeline\" supertip=\"Insert a Bririto Gantt chart on the active slide.\" size=\"large\" getImage=\"GetChartImage\" onAction=\"OnInsertChart\" tag=\"Gantt\"/>\n" +
            "              <button id=\"btnBriritoMekko\" label=\"Mekko / Marimekko\" screentip=\"Mekko / Marimekko\" supertip=\"Insert a Bririto Mekko chart on the active slide.\" size=\"large\" getImage=\"GetChartImage\" onAction=\"OnInsertChart\" tag=\"Mekko\"/>\n" +
            "            </box>\n" +
            "          </box>\n" +
            "        </group>\n" +
            "      </tab>\n" +
            "    </tabs>\n" +
            "  </ribbon>\n" +
            "</customUI>";

        /// <summary>
        /// ribbonId is only logged; the same XML is returned for every ribbon.
        /// </summary>
        public string GetCustomUI(string ribbonId)
        {
            Log.Write("GetCustomUI called for " + ribbonId);
            return RibbonXml;
        }

        /// <summary>
        /// The stored IRibbonUI is what later lets InvalidateSidebarToggle and ApplyAccessState
        /// make Office call the get* callbacks again.
        /// </summary>
        public void OnRibbonLoad(Office.IRibbonUI ribbon)
        {
            _ribbon = ribbon;
            // Any failure to invalidate the tab is ignored, so loading the ribbon never fails
            // because of it.
            try { _ribbon.InvalidateControl("tabBririto"); } catch { }
        }

        /// <summary>
        /// Re-read every time ApplyAccessState invalidates the ribbon. That is how the feature
        /// groups appear on grant and disappear on loss of access.
        /// </summary>
        public bool GetFeatureGroupVisible(Office.IRibbonControl control) => HasFeatureAccess;
        public bool GetFeatureGroupEnabled(Office.IRibbonControl control) => HasFeatureAccess;

        /// <summary>
        /// Sign In and Sign Out read the same flag with opposite results, so exactly one of them is
        /// shown after each ribbon refresh.
        /// </summary>
        public bool GetSignInVisible(Office.IRibbonControl control) => !LoginStateService.IsLoggedIn;
        public bool GetSignOutVisible(Office.IRibbonControl control) => LoginStateService.IsLoggedIn;

        /// <summary>
        /// Login returns immediately if a sign-in or entitlement flow is already running, so
        /// repeated clicks don't stack dialogs.
        /// </summary>
        public void OnSignIn(Office.IRibbonControl control)
        {
            Login();
        }

        /// <summary>
        /// Unflipped controls get RibbonIcons.Get for their key directly. Flipped variants load the
        /// base bitmap, flip it, and convert it to a picture. Any failure is logged and returns
        /// null, so the button shows no image instead of breaking the ribbon.
        /// </summary>
        public object GetChartImage(Office.IRibbonControl control)
        {
            try
            {
                var flip = ChartIconFlip(control);
                if (flip == null) return UI.RibbonIcons.Get(ChartIconKey(control));
                using (var image = UI.RibbonIcons.GetImage(ChartIconKey(control)))
                {
                    // The cast expects GetImage to return a Bitmap. RotateFlip changes this image
                    // itself, and the using block disposes it after the conversion.
                    var mirrored = (System.Drawing.Bitmap)image;
                    mirrored.RotateFlip(flip.Value);
                    return UI.PictureConverter.ToPictureDisp(mirrored);
                }
            }
            catch (Exception ex)
            {
                Log.Error("GetChartImage", ex);
                return null;
            }
        }

        // Variants of one chart (e.g. a mirrored column chart) share their normal type's icon,
        // flipped via ChartIconFlip; the two percent splits are full icons of their own.
        private static string ChartIconKey(Office.IRibbonControl control) => control.Id switch
        {
            "btnBriritoStackedColumnPercent" => "StackedColumnPercent",
            "btnBriritoStackedColumnPercentDown" => "StackedColumnPercent",
            "btnBriritoStackedBarPercent" => "StackedBarPercent",
            "btnBriritoStackedBarPercentReversed" => "StackedBarPercent",
            _ => control.Tag
        };

        /// <summary>
        /// Mirrored column-style variants use Rotate180FlipX, which turns the icon upside down, so
        /// upward columns point down. Mirrored bars use FlipX, a left-right mirror. Horizontal
        /// waterfalls rotate 90° clockwise, and the horizontal mirrored ones rotate and then
        /// mirror. Null means the icon is shown as stored.
        /// </summary>
        private static System.Drawing.RotateFlipType? ChartIconFlip(Office.IRibbonControl control) => control.Id switch
        {
            "btnBriritoClusteredColumnDown" => System.Drawing.RotateFlipType.Rotate180FlipX,
            "btnBriritoWaterfallUpMirrored" => System.Drawing.RotateFlipType.Rotate180FlipX,
            "btnBriritoStackedColumnDown" => System.Drawing.RotateFlipType.Rotate180FlipX,
            "btnBriritoStackedColumnPercentDown" => System.Drawing.RotateFlipType.Rotate180FlipX,
            "btnBriritoWaterfallDownMirrored" => System.Drawing.RotateFlipType.Rotate180FlipX,
            "btnBriritoBarReversed" => System.Drawing.RotateFlipType.RotateNoneFlipX,
            "btnBriritoStackedBarReversed" => System.Drawing.RotateFlipType.RotateNoneFlipX,
            "btnBriritoStackedBarPercentReversed" => System.Drawing.RotateFlipType.RotateNoneFlipX,
            "btnBriritoWaterfallUpHorizontal" => System.Drawing.RotateFlipType.Rotate90FlipNone,
            "btnBriritoWaterfallDownHorizontal" => System.Drawing.RotateFlipType.Rotate90FlipNone,
            "btnBriritoWaterfallUpHorizontalMirrored" => System.Drawing.RotateFlipType.Rotate90FlipX,
            "btnBriritoWaterfallDownHorizontalMirrored" => System.Drawing.RotateFlipType.Rotate90FlipX,
            _ => null
        };

        /// <summary>
        /// The Tag names the chart type. A menu entry such as Bar reaches this same handler and
        /// differs only by its Tag.
        /// </summary>
        public void OnInsertChart(Office.IRibbonControl control)
        {
            BriritoCommandRuntime.InsertChart(control.Tag);
        }

        /// <summary>
        /// The second argument is false here and true in OnInsertChartPercentReversed, which serves
        /// the mirrored 100% buttons with the same Tags.
        /// </summary>
        public void OnInsertChartPercent(Office.IRibbonControl control)
        {
            BriritoCommandRuntime.InsertChartAsPercent(control.Tag, false);
        }

        /// <summary>
        /// Mirrored buttons carry the same Tag as their default button, for example
        /// ClusteredColumn, so only this handler's reversed flag tells them apart.
        /// </summary>
        public void OnInsertChartReversed(Office.IRibbonControl control)
        {
            BriritoCommandRuntime.InsertChart(control.Tag, reversed: true, horizontal: false);
        }

        public void OnInsertChartPercentReversed(Office.IRibbonControl control)
        {
            BriritoCommandRuntime.InsertChartAsPercent(control.Tag, true);
        }

        /// <summary>
        /// Only the waterfall split buttons use the horizontal handlers.
        /// </summary>
        public void OnInsertChartHorizontal(Office.IRibbonControl control)
        {
            BriritoCommandRuntime.InsertChart(control.Tag, reversed: false, horizontal: true);
        }

        public void OnInsertChartHorizontalReversed(Office.IRibbonControl control)
        {
            BriritoCommandRuntime.InsertChart(control.Tag, reversed: true, horizontal: true);
        }

        /// <summary>
        /// Smart-element icons are looked up by Tag; a failure is logged and no image is shown.
        /// </summary>
        public object GetSmartElementImage(Office.IRibbonControl control)
        {
            try { return UI.RibbonIcons.Get(control.Tag); }
            catch (Exception ex) { Log.Error("GetSmartElementImage", ex); return null; }
        }

        public void OnInsertSmartElement(Office.IRibbonControl control)
        {
            BriritoCommandRuntime.InsertSmartElement(control.Tag);
        }

        /// <summary>
        /// Keyed by Tag, so a menu and the button inside it that share a Tag, such as Save, show
        /// the same icon.
        /// </summary>
        public object GetUtilityImage(Office.IRibbonControl control)
        {
            try { return UI.UtilityRibbonIcons.Get(control.Tag); }
            catch (Exception ex) { Log.Error("GetUtilityImage", ex); return null; }
        }

        /// <summary>
        /// Save, SaveSelected, Email and EmailSelected arrive here as the Tag and are forwarded
        /// unchanged.
        /// </summary>
        public void OnPresentationCommand(Office.IRibbonControl control)
        {
            BriritoCommandRuntime.ExecutePresentation(control.Tag);
        }

        /// <summary>
        /// Every align, distribute, dock, swap and duplicate button shares this handler; the Tag
        /// selects the operation.
        /// </summary>
        public void OnPositionCommand(Office.IRibbonControl control)
        {
            BriritoCommandRuntime.ExecutePosition(control.Tag);
        }

        /// <summary>
        /// Match, stretch, fill and resize buttons share this handler; the Tag names the operation.
        /// </summary>
        public void OnSizeCommand(Office.IRibbonControl control)
        {
            BriritoCommandRuntime.ExecuteSize(control.Tag);
        }

        public void OnFormattingPalette(Office.IRibbonControl control)
        {
            BriritoCommandRuntime.OpenFloatingPalette();
        }

        /// <summary>
        /// The new pressed state applies only to the active window's pane. Without access the
        /// request is dropped.
        /// </summary>
        public void OnToggleSidebar(Office.IRibbonControl control, bool pressed)
        {
            if (!HasFeatureAccess) return;
            _sidebarPanes?.SetVisibleForActiveWindow(pressed);
        }

        public bool GetSidebarPressed(Office.IRibbonControl control)
        {
            // A missing pane manager counts as not pressed, as does any state without access.
            return HasFeatureAccess && (_sidebarPanes?.IsVisibleForActiveWindow() ?? false);
        }

        /// <summary>
        /// Sidebar visibility is per window, so the toggle is re-queried whenever a window becomes
        /// active. Failures are ignored.
        /// </summary>
        private void InvalidateSidebarToggle()
        {
            try { _ribbon?.InvalidateControl("tglBriritoSidebar"); }
            catch { }
        }

        #endregion

        #region Selection watchers

        /// <summary>Set while our own code changes the selection, so the selection handlers ignore the echo.</summary>
        private bool _suppressSelection;

        /// <summary>Shared key for the Legend's two right-click entry points.</summary>
        private const string LegendPanelFeature = "legend";

        /// <summary>
        /// Names the per-element calendar item. It appears in GanttOnlyMenuItems and is allowed by
        /// ApplyGanttMenuScope only when a specific Gantt element was clicked.
        /// </summary>
        private const string ElementCalendarFeature = "Element Calendar";

        /// <summary>
        /// PowerPoint's add-in events fire on an STA thread — WPF windows must be created
        /// there. Captured in OnConnection; null until then.
        /// </summary>
        private Dispatcher _mainDispatcher;

        /// <summary>
        /// Routes a new selection: a chart feature opens its panel, a chart its legend or format
        /// panel, a smart element its own panel; anything else closes them.
        /// </summary>
        private void OnWindowSelectionChange(PPT.Selection sel)
        {
            // The echo check comes first, so selection changes the add-in makes itself do no
            // harvesting and open no panel.
            if (_suppressSelection) return;
            // Without access no panel is allowed, so every interactive window is closed, whatever
            // was selected.
            if (!HasFeatureAccess) { CloseInteractiveUi(); return; }
            // An element or chart that was just inserted is selected by the insert itself; its
            // panel is suppressed for that one selection.
            string smartElementJustInserted = _smartElements?.ConsumeLastInsertedElementName();
            string chartJustInserted = _manager?.ConsumeLastInsertedChartName();
            // The selection leaving a Gantt chart commits any pending in-place cell edit.
            string pendingGanttEdit = _pendingGanttEditChart;
            // The field is cleared before the harvest runs, so a harvest that throws is not
            // attempted again on the next selection change.
            _pendingGanttEditChart = null;
            if (!string.IsNullOrEmpty(pendingGanttEdit))
            {
                try { _manager?.HarvestGanttCellEdits(pendingGanttEdit, null); }
                catch (Exception ex) { Log.Error("HarvestGanttCellEdits", ex); }
            }
            // Same for the text edits of every other chart type.
            string pendingTextEdit = _pendingTextEditChart;
            string pendingTextTag = _pendingTextEditTag;
            // Cleared first for the same reason as the Gantt field. The harvest then compares the
            // armed editor tag with the caret position after the change.
            _pendingTextEditChart = null;
            _pendingTextEditTag = null;
            if (!string.IsNullOrEmpty(pendingTextEdit))
            {
                try
                {
                    string afterEditor = null;
                    string afterId = null;
                    _manager?.TryGetTextEditCaret(sel, out afterEditor, out afterId);
                    // True only when an editor tag was armed and the caret is still in that same
                    // editor. An empty armed tag never counts as the same box.
                    bool sameBox = !string.IsNullOrEmpty(pendingTextTag)
                                   && string.Equals(pendingTextTag, afterEditor, StringComparison.Ordinal);
                    if (!sameBox) _textEditCommitted = false;
                    if (ChartTextEditCommit.ShouldHarvest(pendingTextTag, afterEditor, afterId,
                                                          _textEditCommitted))
                    {
                        // Recording sameBox here means that a later change with the caret still in
                        // this box reaches ShouldHarvest with committed set to true.
                        _textEditCommitted = sameBox;
                        bool changed = false;
                        string notice = "";
                        _manager?.HarvestChartTextEdits(pendingTextEdit, null,
                            out changed, out notice);
                        // The redraw is posted to the dispatcher instead of running inside this
                        // selection event. RedrawAfterTextEdit then suppresses the selection
                        // changes the redraw itself causes.
                        if (changed) QueueRedrawAfterTextEdit(pendingTextEdit);
                        UI.ChartEditNotice.Show(notice);
                    }
                }
                catch (Exception ex) { Log.Error("HarvestChartTextEdits", ex); }
            }
            // Everything below runs inside one try, so an exception while routing the selection is
            // logged and leaves panels as they were.
            try
            {
            // A selection change during a right-button press belongs to the right-click: only
            // close the panels and let the right-click handler decide.
            if (Native.IsRightMouseButtonDown())
            {
                // Right-button-down means OnWindowBeforeRightClick or the native hook will decide
                // what opens next; only the current panels are closed.
                FeaturePanels.CloseCurrent();
                SmartElementPanels.CloseCurrent();
                return;
            }
            {
            // These stay null unless the feature or chart branch below sets them. The null check
            // further down then sends the selection to the smart-element path.
            string chartName = null;
            ChartModel chartModel = null;

            // Retire any chart chrome up front.
            SelectionChrome.Retire();
            DragChrome.Retire();
            // A selected feature shape inside a chart group, such as a title or a value label,
            // takes this branch before the whole-chart test below.
            if (_manager.TryGetFeatureFromSelection(sel, out string featChartName, out string featureName, out var featChartBounds))
            {
                // A chart feature (title, footer, value labels, ...) opens its own feature panel.
                Log.Write($"SelectionChange: feature '{featureName}' on '{featChartName}'");
                chartName = featChartName;
                _chartResizeWatcher?.Watch(featChartName);
                _legendResizeWatcher?.Watch(featChartName);
                chartModel = _manager.GetModel(featChartName);
                ArmEditHarvest(chartName, chartModel, sel);
                RadialMenuWindow.HideIfShown();
                SmartElementPanels.CloseCurrent();
                // While the user types into the feature's text, no panel opens, but the edit
                // harvest has already been armed above.
                if (SuppressPanelForTextEdit(sel, featureName))
                {
                    FeaturePanels.CloseCurrent();
                    return;
                }
                // A panel the user dismissed for this chart and feature stays closed. The
                // selection handles are still shown.
                if (_panelToggle.IsDismissed(chartName, featureName))
                {
                    FeaturePanels.CloseCurrent();
                    ShowSelectionHandles(featChartName, featureName, chartModel);
                    return;
                }
                var (featCursorX, featCursorY) = Native.CursorPx();
                // Chart bounds are optional; when the lookup fails, null is passed and
                // FeaturePanels positions without them.
                var chartBounds = _manager.TryGetChartScreenBounds(featChartName, out var cb) ? cb : (ChartScreenBounds?)null;
                // PanelApply gives this panel the shared apply path of value-line revert, redraw,
                // handle refresh and notice.
                FeaturePanels.Open(featureName, chartModel, PanelApply(chartName, featureName),
                                   featCursorX, featCursorY, featChartBounds, chartBounds);
                _panelToggle.NoteOpened(chartName, featureName);
                ShowSelectionHandles(featChartName, featureName, chartModel);
                return;
            }

            // A whole chart group is selected; the edit harvest is armed right away while the
            // selection still points at it.
            if (_manager.TryGetChartFromSelection(sel, out PPT.Shape chartShape, out ChartModel cm))
            {
                chartName = chartShape.Name;
                chartModel = cm;
                // Arm the edit harvest while the selection is still on the chart.
                ArmEditHarvest(chartName, chartModel, sel);
                Log.Write($"SelectionChange: chart '{chartName}'");
                if (SuppressPanelForTextEdit(sel, null))
                {
                    FeaturePanels.CloseCurrent();
                    return;
                }

                // Clicking a legend opens the legend panel, not the Chart Format panel.
                if (_manager.IsLegendSelection(sel))
                {
                    Log.Write($"SelectionChange: legend of '{chartName}'");
                    RadialMenuWindow.HideIfShown();
                    SmartElementPanels.CloseCurrent();
                    _legendResizeWatcher?.Watch(chartName);
                    if (_panelToggle.IsDismissed(chartName, LegendPanelFeature))
                    {
                        FeaturePanels.CloseCurrent();
                        return;
                    }
                    var (cx, cy) = Native.CursorPx();
                    var legendChartBounds = _manager.TryGetChartScreenBounds(chartName, out var chartScreen)
                        ? chartScreen : (ChartScreenBounds?)null;
                    var legendScreen = _manager.TryGetLegendScreenBounds(chartName, out var legendBounds)
                        ? legendBounds : (ChartScreenBounds?)null;
                    // The second bounds value is the union of chart and legend when both are
                    // known, otherwise whichever one exists. For example, a chart spanning x
                    // 100–400 and a legend at x 420–500 anchor at x 100–500.
                    FeaturePanels.OpenLegendPlacement(
                        chartModel, PanelApply(chartName, LegendPanelFeature), cx, cy,
                        legendScreen,
                        legendChartBounds != null && legendScreen != null
                            ? ChartScreenBounds.Union(legendChartBounds.Value, legendScreen.Value)
                            : legendScreen ?? legendChartBounds);
                    _panelToggle.NoteOpened(chartName, LegendPanelFeature);
                    return;
                }

                // The cursor still sits where the user pressed; resolve the feature under it.
                _chartResizeWatcher?.Watch(chartName);
                _legendResizeWatcher?.Watch(chartName);
                var (hitCursorX, hitCursorY) = Native.CursorPx();
                // The cursor's feature is used only when the chart under the cursor has the
                // selected chart's name, compared without regard to case. Otherwise control falls
                // through to the chart-format panel below.
                if (_manager.TryResolveChartAndFeatureAtCursor(
                        hitCursorX, hitCursorY, out var chartAtCursor, out var cursorModel,
                        out var cursorFeat) &&
                    string.Equals(chartAtCursor.Name, chartName, StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrWhiteSpace(cursorFeat))
                    {
                        Log.Write($"SelectionChange: cursor feature '{cursorFeat}' on '{chartName}'");
                        RadialMenuWindow.HideIfShown();
                        SmartElementPanels.CloseCurrent();
                        if (_panelToggle.IsDismissed(chartName, cursorFeat))
                        {
                            FeaturePanels.CloseCurrent();
                            ShowSelectionHandles(chartName, cursorFeat, cursorModel);
                            return;
                        }
                        // The clicked feature's own box, not the chart's.
                        ChartScreenBounds? featureBounds = null;
                        // The clicked feature's own box is used only when the hover target at the
                        // same pixel is a feature with the same name. Otherwise featureBounds
                        // stays null.
                        if (_manager.TryResolveChartHoverTargetAtCursor(hitCursorX, hitCursorY,
                                out var clickedTarget)
                            && clickedTarget.IsFeature
                            && string.Equals(clickedTarget.Feature, cursorFeat,
                                             StringComparison.OrdinalIgnoreCase))
                            featureBounds = clickedTarget.Bounds;
                        var chartBounds = _manager.TryGetChartScreenBounds(chartName, out var cb)
                            ? cb : (ChartScreenBounds?)null;
                        FeaturePanels.Open(cursorFeat, cursorModel, PanelApply(chartName, cursorFeat),
                                           hitCursorX, hitCursorY, featureBounds, chartBounds);
                        _panelToggle.NoteOpened(chartName, cursorFeat);
                        ShowSelectionHandles(chartName, cursorFeat, cursorModel);
                        return;
                    }
                }

            }

            // No chart is involved, so chart tracking ends: the watchers stop, the panel toggle is
            // forgotten and legend orphans are swept before smart elements are checked.
            if (chartName == null || chartModel == null)
            {
                _chartResizeWatcher?.Stop();
                _legendResizeWatcher?.Stop();
                _panelToggle.Reset();
                _manager?.SweepLegendOrphans();
                // Nothing of ours is selected — it may be one of our smart elements.
                if (_smartElements != null && _smartElements.TryGetElementFromSelection(sel,
                        out PPT.Shape seShape, out SmartElementModel seModel))
                {
                    var elementName = seShape.Name;

                    // Just-inserted: the insert's own auto-select must not open the panel.
                    if (string.Equals(elementName, smartElementJustInserted,
                                      StringComparison.OrdinalIgnoreCase))
                    {
                        Log.Write($"SelectionChange: smart element '{elementName}' " +
                                  "(insert-triggered, panel suppressed)");
                        RadialMenuWindow.HideIfShown();
                        FeaturePanels.CloseCurrent();
                        SmartElementPanels.CloseCurrent();
                        return;
                    }

                    Log.Write($"SelectionChange: smart element '{elementName}'");
                    RadialMenuWindow.HideIfShown();
                    FeaturePanels.CloseCurrent();
                    var (seX, seY) = Native.CursorPx();
                    var seBounds = _smartElements.TryGetElementScreenBounds(elementName, out var eb) ? eb : (ChartScreenBounds?)null;
                    // The panel's apply callback redraws the element by the name captured here, so
                    // later edits go back to the same shape.
                    SmartElementPanels.Open(seModel,
                        m => _smartElements.Redraw(elementName, m), seX, seY, seBounds, elementName);
                    return;
                }

                Log.Write("SelectionChange: no chart");
                RadialMenuWindow.HideIfShown();
                FeaturePanels.CloseCurrent();
                SmartElementPanels.CloseCurrent();
                return;
            }

            // A chart selected by its own insertion closes the panels rather than opening chart
            // format over the new chart.
            if (string.Equals(chartName, chartJustInserted, StringComparison.OrdinalIgnoreCase))
            {
                Log.Write($"SelectionChange: chart '{chartName}' (insert-triggered, panel suppressed)");
                RadialMenuWindow.HideIfShown();
                FeaturePanels.CloseCurrent();
                SmartElementPanels.CloseCurrent();
                return;
            }

            // Checked again here for a chart reached by the legend and cursor-feature branches
            // without returning.
            if (SuppressPanelForTextEdit(sel, null))
            {
                FeaturePanels.CloseCurrent();
                return;
            }
            RadialMenuWindow.HideIfShown();
            SmartElementPanels.CloseCurrent();
            // A chart-wide dismissal is stored under a null feature, the same key NoteOpened uses
            // below.
            if (_panelToggle.IsDismissed(chartName, null))
            {
                FeaturePanels.CloseCurrent();
                return;
            }
            var (cursorX, cursorY) = Native.CursorPx();
            var cBounds = _manager.TryGetChartScreenBounds(chartName, out var cb2) ? cb2 : (ChartScreenBounds?)null;
            // The chart bounds are passed both as the anchor and as the second bounds argument.
            FeaturePanels.OpenChartFormat(chartModel, m => _manager.Redraw(chartName, m), cursorX, cursorY, cBounds, cBounds);
            _panelToggle.NoteOpened(chartName, null);
            }
            }
            catch (Exception ex)
            {
                Log.Error("OnWindowSelectionChange", ex);
            }
        }

        /// <summary>
        /// Resolves the chart under the right-click; when one is found the native menu is
        /// cancelled and the radial menu (or the legend panel) is shown instead.
        /// </summary>
        private void OnWindowBeforeRightClick(PPT.Selection sel, ref bool cancel)
        {
            // Without access or during suppression the native menu is left alone. Otherwise the
            // cursor lookup, which also yields the feature, is tried first, and the
            // selection-based lookup second.
            try
            {
                // No license, no power.
                if (!HasFeatureAccess) return;
                var (cursorPxX, cursorPxY) = Native.CursorPx();
                if (_suppressSelection)
                {
                    Log.Write($"RightClick: ignored while selection is suppressed, cursor=({cursorPxX},{cursorPxY})");
                    return;
                }

                string clickedFeature = null;
                bool clickedFeatureIsHitBand = true;
                // When only the fallback matches, clickedFeature and clickedFeatureIsHitBand keep
                // whatever the failed first call assigned to them.
                if (!_manager.TryResolveChartAndFeatureAtCursor(cursorPxX, cursorPxY, out var resolvedShape, out var resolvedModel, out clickedFeature, out clickedFeatureIsHitBand) &&
                    !_manager.TryResolveChartForRightClick(sel, cursorPxX, cursorPxY, out resolvedShape, out resolvedModel))
                {
                    // No chart matched: PowerPoint keeps its own context menu.
                    Log.Write($"RightClick: native menu retained, cursor=({cursorPxX},{cursorPxY})");
                    return;
                }

                var name = resolvedShape.Name;
                // cancel is set before HandleRightClick runs, so PowerPoint's own menu stays
                // suppressed even if building the radial menu throws and is logged below.
                cancel = true;
                HandleRightClick(name, resolvedModel, clickedFeature, clickedFeatureIsHitBand, cursorPxX, cursorPxY);
            }
            catch (Exception ex)
            {
                Log.Error("OnWindowBeforeRightClick", ex);
            }
        }

        /// <summary>
        /// A press off every chart retires the selection ring and frame handles when the
        /// policy says so.
        /// </summary>
        private static void RetireSelectionChromeForPress(bool pressLandedOnChart)
        {
            // ChartInteractionPolicy decides from whether the press hit a chart and whether the
            // chrome is shown. Only when it agrees is the chrome retired and the fact logged.
            if (!ChartInteractionPolicy.PressRetiresSelectionChrome(
                    pressLandedOnChart, SelectionChrome.IsShown)) return;
            Log.Write("SelectionChrome: retired by a press off every chart");
            SelectionChrome.Retire();
        }

        /// <summary>
        /// Resolves the chart at press time and returns a deferred action with the chart name,
        /// model and feature captured. Null means access is off, the selection is suppressed, the
        /// add-in is not ready, or no chart is under the pixel.
        /// </summary>
        private Action PrepareNativeRightClick(int px, int py)
        {
            if (!HasFeatureAccess || _suppressSelection || _manager == null || _app == null) return null;

            if (!_manager.TryResolveChartAndFeatureAtCursor(px, py,
                    out var chart, out var model, out var feature, out bool featureIsHitBand))
            {
                RetireSelectionChromeForPress(false);
                return null;
            }

            var chartName = chart.Name;
            return () => HandleRightClick(chartName, model, feature, featureIsHitBand, px, py);
        }

        /// <summary>
        /// Resolves a left press on a chart to its feature and returns the action that opens the
        /// matching panel on release, or null when the click only toggles or closes a panel.
        /// </summary>
        private Action PrepareFullAreaLeftClick(int px, int py)
        {
            // Returns an action for the caller to run later, or null. A press off every chart is
            // recorded as a click elsewhere so the panel toggle can start over.
            if (!HasFeatureAccess || _suppressSelection || _manager == null || _app == null) return null;
            if (!_manager.TryResolveChartAndFeatureAtCursor(px, py,
                    out var chart, out var model, out var feature))
            {
                _panelToggle.NoteLeftClickElsewhere();
                RetireSelectionChromeForPress(false);
                return null;
            }
            var chartName = chart.Name;
            // A press on the legend box only toggles the legend panel through _panelToggle. When
            // the toggle reports it closed, the open panel is closed.
            if (ChartInteractionPolicy.IsLegendFeature(feature)
                && _manager.IsLegendBoxAtCursor(px, py))
            {
                ChartHoverWindow.HideIfShown();
                var legendOpen = _panelToggle.NoteLeftClick(
                    chartName, LegendPanelFeature, FeaturePanels.IsOpen);
                if (!legendOpen) FeaturePanels.CloseCurrent();
                return null;
            }

            // NoteLeftClick returns false for a second click on the target whose panel is already
            // open, so the click closes the panel.
            if (!_panelToggle.NoteLeftClick(chartName, feature, FeaturePanels.IsOpen))
            {
                ChartHoverWindow.HideIfShown();
                FeaturePanels.CloseCurrent();
                return null;
            }
            // Access is checked again because the action runs later, and access may have changed
            // since the press.
            return () =>
            {
                if (!HasFeatureAccess) return;
                ChartHoverWindow.HideIfShown();
                RadialMenuWindow.HideIfShown();
                SmartElementPanels.CloseCurrent();
                ChartScreenBounds? featBounds = null;
                if (!string.IsNullOrWhiteSpace(feature)
                    && _manager.TryResolveChartHoverTargetAtCursor(px, py, out var ht) && ht.IsFeature)
                    featBounds = ht.Bounds;
                // The first bounds value is the feature's box when known, otherwise the chart's.
                // legendScreenBounds holds the chart's own screen bounds.
                var chartScreenBounds = featBounds ?? (_manager.TryGetChartScreenBounds(chartName, out var cb)
                    ? cb : (ChartScreenBounds?)null);
                var legendScreenBounds = _manager.TryGetChartScreenBounds(chartName, out var chartBounds)
                    ? chartBounds : (ChartScreenBounds?)null;
                if (ChartInteractionPolicy.Route(feature) == FeatureRoute.ChartWide)
                {
                    // The chart is selected under suppression, so the resulting selection event
                    // does not open a second panel on top of the chart-format panel.
                    _suppressSelection = true;
                    try { chart.Select(Microsoft.Office.Core.MsoTriState.msoTrue); }
                    catch { }
                    finally { _suppressSelection = false; }
                    FeaturePanels.OpenChartFormat(model, m => _manager.Redraw(chartName, m),
                                                  px, py, chartScreenBounds, legendScreenBounds);
                }
                else
                {
                    FeaturePanels.Open(feature, model, PanelApply(chartName, feature),
                                       px, py, chartScreenBounds, legendScreenBounds);
                }
                _panelToggle.NoteOpened(chartName, feature);
                ShowSelectionHandles(chartName, feature, model);
            };
        }

        /// <summary>
        /// Only the latest pixel is kept, and the timer does the hit testing, so many mouse-move
        /// messages cost one lookup per tick.
        /// </summary>
        private void QueueChartHover(int px, int py)
        {
            // Stores just the latest pixel; the hover timer does the hit test, coalescing
            // repeated mouse-move messages.
            if (!HasFeatureAccess || _manager == null || _chartHoverTimer == null) return;
            _hoverPxX = px;
            _hoverPxY = py;
            _hoverDirty = true;
            if (!_chartHoverTimer.IsEnabled) _chartHoverTimer.Start();
        }

        /// <summary>Hover timer tick: refreshes the open overlays and shows the hover target at _hoverPx*.</summary>
        private void OnChartHoverTimer(object sender, EventArgs e)
        {
            // Losing access during hover tracking tears down every hover overlay as well as the
            // timer.
            if (!HasFeatureAccess)
            {
                StopChartHoverTracking();
                return;
            }
            bool rangeHandlesShown = UI.GanttRangeHandleOverlay.ShownFeature != null;
            bool growthHandlesShown = UI.GrowthEndpointOverlay.ShownFeature != null;
            // While handle overlays are shown, keep refreshing them on every tick, not only on mouse move.
            if (!_hoverDirty)
            {
                if (!rangeHandlesShown && !growthHandlesShown) _chartHoverTimer?.Stop();
                else
                {
                    UI.GanttRangeHandleOverlay.Refresh();
                    UI.GrowthEndpointOverlay.Refresh();
                    UI.DragChrome.RetireIfStranded();
                }
                return;
            }

            // The dirty flag is cleared before the lookup, so a move that arrives during the work
            // is handled on the next tick.
            _hoverDirty = false;
            UI.GanttRangeHandleOverlay.Refresh();
            UI.GrowthEndpointOverlay.Refresh();
            UI.DragChrome.RetireIfStranded();

            // The hover highlight is hidden while any radial menu or panel is open, so it never
            // covers them.
            if (RadialMenuWindow.IsShown || FeaturePanels.IsOpen ||
                SmartElementPanels.IsOpen)
            {
                ChartHoverWindow.HideIfShown();
                return;
            }

            try
            {
                if (_manager != null && _manager.TryResolveChartHoverTargetAtCursor(
                        _hoverPxX, _hoverPxY, out var target))
                    ChartHoverWindow.ShowTarget(target);
                else
                    ChartHoverWindow.HideIfShown();
            }
            catch (Exception ex)
            {
                // If the hit test throws, the hover window is hidden rather than left showing an
                // outdated target.
                ChartHoverWindow.HideIfShown();
                Log.Error("OnChartHoverTimer", ex);
            }
        }

        /// <summary>
        /// Besides the timer and hover window this shuts down every drag and handle overlay and the
        /// edit notice. Both shutdown paths and loss of access call it.
        /// </summary>
        private void StopChartHoverTracking()
        {
            try { _chartHoverTimer?.Stop(); } catch { }
            _hoverDirty = false;
            ChartHoverWindow.Shutdown();
            UI.GanttRangeHandleOverlay.Shutdown();
            UI.GrowthEndpointOverlay.Shutdown();
            UI.LevelDifferenceDragOverlay.Shutdown();
            UI.SelectedLineOverlay.Shutdown();
            UI.GanttDragReadout.Shutdown();
            UI.ValueLineDragOverlay.Shutdown();
            UI.ChartEditNotice.Shutdown();
        }

        /// <summary>
        /// Without a captured dispatcher the redraw runs immediately. Otherwise it is posted at
        /// Background priority, after the current selection event has finished.
        /// </summary>
        private void QueueRedrawAfterTextEdit(string chartName)
        {
            if (_mainDispatcher == null) { RedrawAfterTextEdit(chartName); return; }
            _mainDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => RedrawAfterTextEdit(chartName)));
        }

        private void RedrawAfterTextEdit(string chartName)
        {
            if (!HasFeatureAccess || _manager == null) return;
            // The redraw and datasheet refresh may move PowerPoint's selection; suppression keeps
            // OnWindowSelectionChange from reacting to that.
            _suppressSelection = true;
            try
            {
                var model = _manager.GetModel(chartName);
                _manager.Redraw(chartName, model);
                _manager.RefreshOpenDatasheet(chartName, model);
            }
            catch (Exception ex) { Log.Error("RedrawAfterTextEdit", ex); }
            finally { _suppressSelection = false; }
        }

        /// <summary>
        /// Returns null unless the manager prepared a drag at this pixel. When the press hit a
        /// chart, the click action is prepared now and kept as a fallback for a press that hardly
        /// moved.
        /// </summary>
        private UI.AnnotationPress PrepareAnnotationDrag(int px, int py)
        {
            if (!HasFeatureAccess || _suppressSelection || _manager == null) return null;
            if (!_manager.TryPrepareAnnotationDrag(px, py, out var complete, out bool pressOnChart))
                return null;
            var clickFallback = pressOnChart ? PrepareFullAreaLeftClick(px, py) : null;
            void action(int upX, int upY)
            {
                if (!HasFeatureAccess) return;
                // The drag completion runs under suppression, then the click fallback runs only if
                // the release stayed within 2 px on both axes. For example, press (100,200) and
                // release (102,201) opens the panel; release (103,200) is a drag only.
                void run()
                {
                    if (!HasFeatureAccess) return;
                    _suppressSelection = true;
                    try { complete(upX, upY); }
                    finally { _suppressSelection = false; }
                    if (clickFallback != null && Math.Abs(upX - px) < 3 && Math.Abs(upY - py) < 3)
                        clickFallback();
                }
                // The work is posted to the dispatcher when one exists, so the mouse hook's
                // callback returns without waiting for the redraw.
                if (_mainDispatcher != null)
                    _mainDispatcher.BeginInvoke(new Action(run));
                else run();
            }
            // The second argument reports whether a click fallback exists for this press.
            return new UI.AnnotationPress(action, clickFallback != null);
        }

        /// <summary>
        /// Legend features open the legend placement panel directly. Every other right-click goes
        /// to ShowRightClickMenu.
        /// </summary>
        private void HandleRightClick(string chartName, ChartModel model, string feature, bool featureIsHitBand, double px, double py)
        {
            if (!HasFeatureAccess) return;
            ChartHoverWindow.HideIfShown();
            // The very last interaction before a new chart-related panel: reset the panel toggle.
            _panelToggle.Reset();
            if (ChartInteractionPolicy.IsLegendFeature(feature))
            {
                Log.Write($"RightClick: legend on '{chartName}', cursor=({px},{py})");
                RadialMenuWindow.HideIfShown();
                SmartElementPanels.CloseCurrent();
                ChartScreenBounds? legBounds = null;
                if (_manager.TryResolveChartHoverTargetAtCursor(px, py, out var ht) && ht.IsFeature)
                    legBounds = ht.Bounds;
                var legendChartBounds = _manager.TryGetChartScreenBounds(chartName, out var cb)
                    ? cb : (ChartScreenBounds?)null;
                // The legend panel's apply is a plain Redraw, not the PanelApply path used by
                // feature panels.
                FeaturePanels.OpenLegendPlacement(
                    model, m => _manager.Redraw(chartName, m), px, py, legBounds, legendChartBounds);
                _panelToggle.NoteOpened(chartName, LegendPanelFeature);
                return;
            }
            ShowRightClickMenu(chartName, model, px, py, feature, featureIsHitBand);
        }

        private void ShowRightClickMenu(string chartName, ChartModel model,
                                       double px, double py, string feature = null, bool featureIsHitBand = true)
        {
            if (!HasFeatureAccess) return;
            // Deletable element features get the short delete or restore menu instead of the full
            // chart menu.
            if (ChartInteractionPolicy.IsDeletableElementFeature(feature))
            {
                Log.Write($"RightClick: delete '{feature}' on '{chartName}', cursor=({px},{py})");
                FeaturePanels.CloseCurrent();
                SmartElementPanels.CloseCurrent();
                RadialMenuWindow.Instance.ShowMenu(px, py, BuildElementMenuItems(chartName, model, feature));
                return;
            }
            Log.Write($"RightClick: chart '{chartName}', cursor=({px},{py})");
            FeaturePanels.CloseCurrent();
            SmartElementPanels.CloseCurrent();
            double? ganttAnchor = null;
            // On a Gantt, the chart coordinate under the click's x-pixel becomes the anchor that
            // the new milestone, bracket, shade and bar items receive.
            if (model?.Type == BriritoChartType.Gantt && _manager.TryResolveGanttDateAtScreenX(chartName, px, out double oaAtX))
                ganttAnchor = oaAtX;
            RadialMenuWindow.Instance.ShowMenu(px, py, BuildRadialItems(chartName, model, feature, featureIsHitBand, ganttAnchor));
        }

        /// <summary>Test hook: invokes the radial menu directly, so a failing right-click dispatch
        /// can be distinguished from the menu window itself failing.</summary>
        public string TestShowRadial(double x, double y)
        {
            // The items are built for a chart named "test" with no model. The per-type filtering
            // and Gantt scoping are skipped, so every item, Gantt ones included, appears.
            return OnMain(() =>
            {
                try
                {
                    RadialMenuWindow.Instance.ShowMenu(x, y, BuildRadialItems("test"));
                    return $"OK visible={RadialMenuWindow.Instance.IsVisible} left={RadialMenuWindow.Instance.Left} top={RadialMenuWindow.Instance.Top}";
                }
                catch (Exception ex)
                {
                    return "ERR: " + ex;
                }
            });
        }

        /// <summary>
        /// Leaving a document window hides every floating window and stops resize watching.
        /// WindowActivate does not reopen any of them; it only deals with the sidebar.
        /// </summary>
        private void OnWindowDeactivate(PPT.Presentation pres, PPT.DocumentWindow wn)
        {
            _chartResizeWatcher?.Stop();
            _legendResizeWatcher?.Stop();
            ChartHoverWindow.HideIfShown();
            SelectionChrome.Retire();
            DragChrome.Retire();
            RadialMenuWindow.HideIfShown();
            FeaturePanels.CloseCurrent();
            SmartElementPanels.CloseCurrent();
            FormattingPaletteWindow.HideIfShown();
        }

        /// <summary>
        /// Sidebar panes are created only when access is granted, but the toggle is refreshed
        /// either way so its pressed state matches the new window.
        /// </summary>
        private void OnWindowActivate(PPT.Presentation presentation, PPT.DocumentWindow window)
        {
            if (HasFeatureAccess) _sidebarPanes?.EnsureForWindow(window);
            InvalidateSidebarToggle();
        }

        /// <summary>
        /// A handler that runs earlier may already have cancelled the close. Sidebar panes are
        /// removed only when the close goes ahead.
        /// </summary>
        private void OnPresentationBeforeClose(PPT.Presentation presentation, ref bool cancel)
        {
            ChartHoverWindow.HideIfShown();
            _chartResizeWatcher?.Stop();
            _legendResizeWatcher?.Stop();
            if (!cancel) _sidebarPanes?.RemoveForPresentation(presentation);
        }

        /// <summary>Gantt-only actions are dropped from every other chart type's menu.</summary>
        private static void RemoveGanttMenuItems(List<UI.RadialItem> items)
        {
            // Matching uses ScopeName, so items without a FeatureName are matched by Tooltip. Edit
            // Data and Delete Chart are not in the list and survive.
            var drop = new HashSet<string>(GanttOnlyMenuItems, StringComparer.Ordinal);
            items.RemoveAll(item => drop.Contains(ScopeName(item)));
        }
        /// <summary>
        /// These strings must match the FeatureName or Tooltip values set in BuildRadialItems and
        /// GanttColumnFeatureName, or RemoveGanttMenuItems leaves the item in place.
        /// </summary>
        private static readonly string[] GanttOnlyMenuItems =
        {
            "New Bar", "Add Milestone", "New Bracket", "New Shade", "Add Row", "Add Separator", "Delete Row",
            "Delete Time Frame", "Time Frame Separator", "Fit Scale to Data", "Open Calendar",
            ElementCalendarFeature, "Activity Column", "Responsible Column", "Remark Column",
        };

        /// <summary>
        /// A Gantt menu must describe the structure that was clicked. Context controls stay,
        /// while row- and element-specific actions are removed unless their own precise hit
        /// target is present.
        /// </summary>
        private static void ApplyGanttMenuScope(List<UI.RadialItem> items,
            int clickedRow, GanttScaleTier? clickedTier, bool clickedElement)
        {
            // A resolved row takes priority, then a clicked scale tier, then the general chart
            // menu. For clickedRow 2 only the seven row actions survive, and Edit Data and Delete
            // Chart are removed too.
            string[] keep;
            if (clickedRow >= 0)
                keep = new[] { "New Bar", "Add Milestone", "New Bracket", "New Shade",
                               "Add Row", "Add Separator", "Delete Row" };
            else if (clickedTier != null)
                keep = new[] { "Delete Time Frame", "Open Calendar", "Time Frame Separator" };
            else
                keep = new[] { "Fit Scale to Data", "Open Calendar",
                               "Activity Column", "Responsible Column", "Remark Column", "Edit Data",
                               "Delete Chart" };
            var allowed = new HashSet<string>(keep, StringComparer.Ordinal);
            // The element calendar is added on top of whichever set was chosen, so it can sit next
            // to row actions.
            if (clickedElement) allowed.Add(ElementCalendarFeature);
            items.RemoveAll(item => !allowed.Contains(ScopeName(item)));
        }

        /// <summary>A click inside a Gantt row's bar keeps only the essential chart controls.</summary>
        private static void ApplyGanttRowBarMenuScope(List<UI.RadialItem> items)
        {
            // Only Edit Data and Delete Chart are kept; everything else, Gantt items included, is
            // removed.
            var keep = new HashSet<string>(new[] { "Edit Data", "Delete Chart" }, StringComparer.Ordinal);
            items.RemoveAll(item => !keep.Contains(ScopeName(item)));
        }

        /// <summary>
        /// FeatureName is preferred because the global and element calendar items share the Tooltip
        /// "Open Calendar" but have different FeatureNames. A null item gives an empty string.
        /// </summary>
        private static string ScopeName(UI.RadialItem item) =>
            string.IsNullOrEmpty(item?.FeatureName) ? (item?.Tooltip ?? string.Empty) : item.FeatureName;

        /// <summary>The row a Gantt feature belongs to; -1 unless the feature itself carries a
        /// resolvable coordinate.</summary>
        private static int ResolveGanttClickedRow(ChartModel model, string feature)
        {
            // Row, separator and text-column features carry the row directly; milestones, brackets
            // and bars carry an index into their list. For example, milestone 1 with Row 3 on a
            // five-series chart gives 3, while Row 7 gives -1.
            if (model == null || model.Type != BriritoChartType.Gantt
                || string.IsNullOrEmpty(feature)) return -1;
            if (ChartInteractionPolicy.TryParseGanttRowFeature(feature, out int row)
                || ChartInteractionPolicy.TryParseGanttSeparatorFeature(feature, out row))
                return InRange(model, row);
            if (ChartInteractionPolicy.TryParseGanttTextColumnFeature(
                    feature, out var column, out row))
                return InRange(model, row);
            if (ChartInteractionPolicy.TryParseGanttMilestoneFeature(feature, out int index))
                return InRange(model, AnnotationRow(model.GanttMilestones, index, m => m.Row));
            if (ChartInteractionPolicy.TryParseGanttBracketFeature(feature, out index))
                return InRange(model, AnnotationRow(model.GanttBrackets, index, b => b.Row));
            if (ChartInteractionPolicy.TryParseGanttBarFeature(feature, out index))
                return InRange(model, AnnotationRow(model.GanttBars, index, b => b.Row));
            return -1;
        }
        /// <summary>
        /// A null list or an index outside it gives -1, which InRange then passes on as -1.
        /// </summary>
        private static int AnnotationRow<T>(List<T> list, int index, Func<T, int> row)
        { return list == null || index < 0 || index >= list.Count ? -1 : row(list[index]); }
        /// <summary>
        /// Any row outside 0 to Series.Count-1, or a model with no series, gives -1.
        /// </summary>
        private static int InRange(ChartModel model, int row)
        { return row < 0 || model.Series == null || row >= model.Series.Count ? -1 : row; }
        /// <summary>
        /// The chart is redrawn only when DeleteElement reports that something was removed; with no
        /// model the item does nothing.
        /// </summary>
        private List<UI.RadialItem> BuildDeleteElementItems(string chartName, ChartModel model, string feature)
        {
            return new List<UI.RadialItem>
            {
                new UI.RadialItem
                {
                    Glyph = "✕", Tooltip = "Delete this element", FeatureName = "Delete this element",
                    Accent = "#C00000",
                    Action = () =>
                    {
                        if (model == null) return;
                        if (!ChartInteractionPolicy.DeleteElement(model, feature)) return;
                        _manager.Redraw(chartName, model);
                    }
                }
            };
        }

        /// <summary>
        /// Text elements keep their delete command, and offer to add the text box back when
        /// the policy says it can be restored.
        /// </summary>
        private List<UI.RadialItem> BuildElementMenuItems(string chartName, ChartModel model,
                                                          string feature)
        {
            var items = BuildDeleteElementItems(chartName, model, feature);
            // Without a restorable element the menu holds the single delete item.
            if (!ChartInteractionPolicy.CanRestoreElement(model, feature)) return items;
            items.Add(new UI.RadialItem
            {
                IconKey = "restore-text", Tooltip = "Add the text box back", FeatureName = "Add the text box back",
                Action = () =>
                {
                    if (model == null) return;
                    if (!ChartInteractionPolicy.RestoreElement(model, feature)) return;
                    _manager.Redraw(chartName, model);
                }
            });
            return items;
        }

        private List<UI.RadialItem> BuildRadialItems(string chartName, ChartModel model = null, string feature = null,
                                                     bool featureIsHitBand = true, double? clickAnchorOa = null)
        {
            // redraw captures the model instance passed in. The RemoveActions below change that
            // same instance and then redraw with it. Toggles whose state reads model?.X ?? false
            // are inactive when model is null, so their model-dereferencing remove lambdas are
            // never wired then.
            System.Action redraw = () => _manager.Redraw(chartName, model);
            // A null feature or one that is not a scale tier leaves clickedTier null, and tier
            // items then act on no tier.
            var clickedTier = ChartInteractionPolicy.TryParseGanttScaleFeature(feature, out var scaleTier)
                ? scaleTier : (GanttScaleTier?)null;
            int clickedRow = ResolveGanttClickedRow(model, feature);
            // The clicked row's feature-hit flag, shared by Assign/Move and the Gantt menu.
            bool clickedRowBarSelected =
                model?.Type == BriritoChartType.Gantt && !featureIsHitBand
                && ChartInteractionPolicy.TryParseGanttRowFeature(feature, out int barClickedRow)
                && InRange(model, barClickedRow) >= 0;
            // clickedKind starts as Milestone only to give the out parameter a value.
            // clickedElement is true only when the parsed element exists in the model.
            var clickedKind = GanttElementKind.Milestone;
            int clickedIndex = -1;
            bool clickedElement =
                model?.Type == BriritoChartType.Gantt
                && ChartInteractionPolicy.TryParseGanttElementFeature(feature, out clickedKind, out clickedIndex)
                && ChartInteractionPolicy.HasGanttElement(model, clickedKind, clickedIndex);
            // Order matters: the Combination and Mekko items are inserted at index 1, right after
            // Edit Data. FeatureName strings must stay identical to those used by
            // RemoveUnavailable, SetAvailability and the Gantt scoping helpers.
            var items = new List<UI.RadialItem>
            {
                new UI.RadialItem
                {
                    // This item has no FeatureName, so the Gantt scoping matches it through its
                    // Tooltip "Edit Data".
                    IconKey = "edit-data", Tooltip = "Edit Data",
                    Action = () => _manager.OpenDatasheet(chartName),
                },
                ToggleItem("segment-labels", "Segment Labels", model?.ShowValueLabels ?? false,
                           () => _manager.ToggleValueLabels(chartName),
                           () => { model.ShowValueLabels = false; redraw(); }),
                ToggleItem("totals", "Total Labels", model?.ShowTotals ?? false,
                           () => _manager.ToggleTotals(chartName),
                           () => { model.ShowTotals = false; redraw(); }),
                new UI.RadialItem
                { 
                    Glyph = "%", 
                    Tooltip = "Values / 100% (stacked charts)", 
                    Action = () => _manager.TogglePercentMode(chartName),
                    IsActive = model?.ShowAsPercent ?? false,
                    FeatureName = "100% Mode",
                    RemoveAction = model == null ? null : new Action(() => { model.ShowAsPercent = false; redraw(); })
                },
                ToggleItem(LegendPanelFeature, "Legend", model?.ShowLegend ?? false,
                           () => _manager.ToggleLegend(chartName),
                           () => { model.ShowLegend = false; redraw(); }),
                ToggleItem("category-labels", "Category Labels", model?.ShowCategoryLabels ?? false,
                           () => _manager.ToggleCategoryLabels(chartName),
                           () => { model.ShowCategoryLabels = false; redraw(); }),
                // Greyed out below for data that can't be connector-walked.
                ToggleItem("connector", "Series Connectors", ChartFeatureRules.SeriesConnectorsAreActive(model),
                           () => _manager.ToggleSeriesConnectors(chartName),
                           () => { model.ShowSeriesConnectors = false; model.ConnectorSeriesIndices = null; redraw(); }),
                new UI.RadialItem
                {
                    IconKey = "cagr", Tooltip = "CAGR Arrow",
                    FeatureName = "CAGR Arrow",
                    Action = () => _manager.AddCagrArrow(chartName),
                },
                new UI.RadialItem
                {
                    IconKey = "total-growth", Tooltip = "Total Growth",
                    FeatureName = "Total Growth",
                    Action = () => _manager.AddTotalGrowthArrow(chartName),
                },
                ToggleItem("y-axis", "Y-Axis", model?.ShowYAxis ?? false,
                           () => _manager.ToggleYAxis(chartName),
                           () => { model.ShowYAxis = false; redraw(); }),
                ToggleItem("gridlines", "Gridlines", model?.ShowGridlines ?? false,
                           () => _manager.ToggleGridlines(chartName),
                           () => { model.ShowGridlines = false; redraw(); }),
                new UI.RadialItem
                {
                    IconKey = "value-line", Tooltip = "Value Line",
                    FeatureName = "Value Line",
                    Action = () => _manager.AddValueLine(chartName),
                },
                new UI.RadialItem
                {
                    IconKey = "level-difference", Tooltip = "Level Difference Arrow",
                    FeatureName = "Level Difference Arrow",
                    Action = () => _manager.AddLevelDifferenceArrow(chartName),
                },
                new UI.RadialItem
                {
                    IconKey = "axis-break", Tooltip = "Axis Break",
                    Action = () =>
                    {
                        // One item serves both ways: an active break is cleared and the chart
                        // redrawn, otherwise the dialog opens to set one.
                        if (ChartFeatureRules.AxisBreakIsActive(model?.AxisBreakAt ?? 0))
                        {
                            model.AxisBreakAt = 0;
                            redraw();
                        }
                        else _manager.OpenAxisBreakDialog(chartName);
                    },
                    IsActive = (model?.AxisBreakAt ?? 0) > 0,
                    FeatureName = "Axis Break",
                    RemoveAction = model == null ? null : new Action(() => { model.AxisBreakAt = 0; redraw(); })
                },

                new UI.RadialItem
                {
                    // Removes only the selected Time Frame tier.
                    IconKey = "delete-chart", Tooltip = "Delete Time Frame",
                    FeatureName = "Delete Time Frame",
                    Accent = "#C00000",
                    Action = () =>
                    {
                        if (model == null) return;
                        // A missing scale block is created so RemoveScaleTier has an object to
                        // change. The redraw happens only when a tier was actually removed.
                        if (model.GanttScale == null) model.GanttScale = new GanttScaleOptions();
                        if (ChartInteractionPolicy.RemoveScaleTier(model.GanttScale, clickedTier))
                            redraw();
                    }
                },
                // Both range inputs cleared: the next redraw fits the scale to the data again.
                new UI.RadialItem
                {
                    IconKey = "gantt-fit-scale", Tooltip = "Fit Scale to Data",
                    FeatureName = "Fit Scale to Data",
                    Action = () =>
                    {
                        if (model == null) return;
                        // Creating the scale block first means the fit works on charts that never
                        // had scale options.
                        if (model.GanttScale == null) model.GanttScale = new GanttScaleOptions();
                        model.GanttScale.RangeStart = null;
                        model.GanttScale.RangeEnd = null;
                        redraw();
                    },
                },
                new UI.RadialItem
                {
                    IconKey = "gantt-calendar", Tooltip = "Open Calendar",
                    FeatureName = "Open Calendar",
                    Action = () => _manager.OpenGanttCalendarDialog(chartName),
                },
                // Toggles the clicked tier's boundary dividers.
                new UI.RadialItem
                {
                    Glyph = "|||", Tooltip = "Separator",
                    FeatureName = "Time Frame Separator",
                    IsActive = clickedTier != null
                        && ChartInteractionPolicy.IsTierSeparator(model?.GanttScale, clickedTier.Value),
                    Action = () => _manager.ToggleGanttTierSeparator(chartName, clickedTier),
                    RemoveAction = (clickedTier != null
                        && ChartInteractionPolicy.IsTierSeparator(model?.GanttScale, clickedTier.Value))
                            ? new Action(() => _manager.ToggleGanttTierSeparator(chartName, clickedTier))
                            : null,
                },
                new UI.RadialItem
                {
                    IconKey = "gantt-add-row", Tooltip = "Add Row",
                    FeatureName = "Add Row",
                    Action = () => _manager.AddGanttRow(chartName, clickedRow),
                },
                new UI.RadialItem
                {
                    IconKey = "gantt-add-separator", Tooltip = "Add Separator",
                    FeatureName = "Add Separator",
                    IsActive = GanttSeparatorIsSet(model, clickedRow),
                    Action = () => _manager.ToggleGanttSeparator(chartName, clickedRow),
                    RemoveAction = GanttSeparatorIsSet(model, clickedRow)
                        ? new Action(() => _manager.ToggleGanttSeparator(chartName, clickedRow)) : null,
                },
                new UI.RadialItem
                {
                    IconKey = "delete-chart", Tooltip = "Delete Row",
                    FeatureName = "Delete Row", Accent = "#C00000",
                    Action = () => _manager.DeleteGanttRow(chartName, clickedRow),
                },
                new UI.RadialItem
                {
                    IconKey = "gantt-new-milestone", Tooltip = "Add Milestone",
                    FeatureName = "Add Milestone",
                    Action = () => _manager.AddGanttMilestone(chartName, clickedRow, clickAnchorOa),
                },
                new UI.RadialItem
                {
                    IconKey = "gantt-new-bracket", Tooltip = "New Bracket",
                    FeatureName = "New Bracket",
                    Action = () => _manager.AddGanttBracket(chartName, clickedRow, clickAnchorOa),
                },
                new UI.RadialItem
                {
                    IconKey = "gantt-new-shade", Tooltip = "New Shade",
                    FeatureName = "New Shade",
                    Action = () => _manager.AddGanttShade(chartName, clickedRow, clickAnchorOa),
                },
                new UI.RadialItem
                {
                    IconKey = "gantt-new-bar", Tooltip = "New Bar",
                    FeatureName = "New Bar",
                    Action = () => _manager.AddGanttBar(chartName, clickedRow, clickAnchorOa),
                },
                // These columns mirror the datasheet's text columns.
                GanttColumnToggle(chartName, model, redraw, Bririto.Addin.Rendering.GanttTextColumn.Activity),
                GanttColumnToggle(chartName, model, redraw, Bririto.Addin.Rendering.GanttTextColumn.Responsible),
                GanttColumnToggle(chartName, model, redraw, Bririto.Addin.Rendering.GanttTextColumn.Remark),
                new UI.RadialItem
                {
                    IconKey = "delete-chart", Tooltip = "Delete Chart", Accent = "#C00000",
                    Action = () => _manager.Delete(chartName),
                },
            };
            // Element Calendar acts only on the exact selected date/milestone and never opens
            // the global calendar.
            if (clickedElement)
            {
                // The clicked element's kind and index are copied so the calendar action opens
                // exactly that element.
                var kind = clickedKind;
                int index = clickedIndex;
                items.Add(new UI.RadialItem
                {
                    IconKey = "gantt-calendar", Tooltip = "Open Calendar",
                    FeatureName = ElementCalendarFeature,
                    Action = () => _manager.OpenGanttElementCalendar(chartName, kind, index),
                });
            }

            // Combination Chart's own series-roles item.
            if (model?.Type == BriritoChartType.Combination)
            {
                // The type-specific item goes right after Edit Data. A model has a single type, so
                // it can't receive both this and the Mekko item.
                items.Insert(1, new UI.RadialItem
                {
                    Glyph = "C+L", Tooltip = "Series Roles and Axes",
                    Action = () => _manager.OpenCombinationSeriesDialog(chartName),
                });
            }

            // Mekko's own width-editing item.
            if (model?.Type == BriritoChartType.Mekko)
            {
                // Same position as the Combination item, index 1.
                items.Insert(1, new UI.RadialItem
                {
                    Glyph = "W", Tooltip = "Category Widths",
                    Action = () => _manager.OpenMekkoWidthsDialog(chartName),
                });
            }

            // The 100%-mode toggle is shown only for StackedArea.
            if (model != null && model.Type != BriritoChartType.StackedArea)
                items.RemoveAll(i => string.Equals(i.FeatureName, "100% Mode", StringComparison.Ordinal));

            // Grey out unavailable items and withhold the per-chart ones where they never belonged.
            if (model != null)
            {
                // RemoveUnavailable drops items the chart type never supports. SetAvailability
                // greys items the type supports but this model's state does not. Value Line and
                // Level Difference are only greyed, so on unsupported types they stay with
                // "Unavailable for this chart type".
                RemoveUnavailable(items, "Total Labels", ChartFeatureRules.SupportsTotalLabels(model.Type));
                RemoveUnavailable(items, "Series Connectors", ChartFeatureRules.SupportsSeriesConnectors(model.Type));
                // Connectors are greyed only on types that support them, with the reason
                // ChartFeatureRules gives for data it can't walk.
                if (ChartFeatureRules.SupportsSeriesConnectors(model.Type))
                {
                    SetAvailability(items, "Series Connectors",
                        ChartFeatureRules.ConnectorDataIsSupported(model),
                        ChartFeatureRules.ConnectorUnsupportedReason(model));
                }
                RemoveUnavailable(items, "CAGR Arrow", ChartFeatureRules.SupportsCagr(model.Type));
                RemoveUnavailable(items, "Total Growth", ChartFeatureRules.SupportsTotalGrowth(model.Type));
                // When the type supports CAGR but the model does not, the reason given is the 100%
                // one; on types without support the item was already removed above.
                SetAvailability(items, "CAGR Arrow", ChartFeatureRules.SupportsCagr(model),
                    ChartFeatureRules.SupportsCagr(model.Type)
                        ? "Unavailable on 100% charts" : "Unavailable for this chart type");
                SetAvailability(items, "Total Growth", ChartFeatureRules.SupportsTotalGrowth(model),
                    ChartFeatureRules.SupportsTotalGrowth(model.Type)
                        ? "Unavailable on 100% charts" : "Unavailable for this chart type");
                RemoveUnavailable(items, "Gridlines", ChartFeatureRules.SupportsGridlines(model.Type));
                SetAvailability(items, "Value Line", ChartFeatureRules.SupportsValueLines(model),
                    ChartFeatureRules.SupportsValueLines(model.Type)
                        ? "Unavailable on 100% charts" : "Unavailable for this chart type");
                SetAvailability(items, "Level Difference Arrow",
                    ChartFeatureRules.SupportsLevelDifference(model),
                    ChartFeatureRules.SupportsLevelDifference(model.Type)
                        ? "Unavailable on 100% charts" : "Unavailable for this chart type");
                RemoveUnavailable(items, "Axis Break", ChartFeatureRules.SupportsAxisBreak(model.Type));
                RemoveUnavailable(items, "Y-Axis", ChartFeatureRules.SupportsAxisMenuToggle(model.Type));
                // Gantt charts scope the menu to what was clicked; every other type loses all
                // Gantt-only items.
                bool isGantt = model.Type == BriritoChartType.Gantt;
                if (isGantt && clickedRowBarSelected) ApplyGanttRowBarMenuScope(items);
                else if (isGantt) ApplyGanttMenuScope(items, clickedRow, clickedTier, clickedElement);
                else RemoveGanttMenuItems(items);
                // A Gantt keeps at least one row: below two rows Delete Row greys out with a note.
                if (isGantt)
                    SetAvailability(items, "Delete Row", model.Series != null && model.Series.Count > 1,
                        "A Gantt needs at least one activity row");
            }
            // Every menu item suppresses selection handling while it runs.
            foreach (var item in items)
            {
                // Every action and remove action is wrapped; null remove actions stay null because
                // SuppressSelectionWhile returns null for them.
                item.Action = SuppressSelectionWhile(item.Action);
                item.RemoveAction = SuppressSelectionWhile(item.RemoveAction);
            }

            return items;
        }

        private static string GanttColumnFeatureName(Bririto.Addin.Rendering.GanttTextColumn column)
        {
            // The scoping lists name these items "Activity Column", "Responsible Column" and
            // "Remark Column". They match only when Header returns the matching word.
            return Bririto.Addin.Rendering.GanttCellText.Header(column) + " Column";
        }

        private static string GanttColumnIconKey(Bririto.Addin.Rendering.GanttTextColumn column)
        {
            // Activity, and any value not listed, uses the activity icon.
            switch (column)
            {
                case Bririto.Addin.Rendering.GanttTextColumn.Responsible:
                    return "gantt-responsible-column";
                case Bririto.Addin.Rendering.GanttTextColumn.Remark:
                    return "gantt-remark-column";
                default:
                    return "gantt-activity-column";
            }
        }

        /// <summary>
        /// The remove action exists only while the column is visible. It hides the column on the
        /// captured model and redraws, whereas the main action toggles through the manager.
        /// </summary>
        private UI.RadialItem GanttColumnToggle(string chartName, ChartModel model, System.Action redraw,
                                                Bririto.Addin.Rendering.GanttTextColumn column)
        {
            string featureName = GanttColumnFeatureName(column);
            bool visible = ChartInteractionPolicy.IsTextColumnVisible(model, column);
            return new UI.RadialItem
            {
                IconKey = GanttColumnIconKey(column), Tooltip = featureName, FeatureName = featureName,
                IsActive = visible,
                Action = () => _manager.ToggleGanttTextColumn(chartName, column),
                RemoveAction = visible
                    ? new Action(() =>
                    {
                        ChartInteractionPolicy.SetTextColumnVisible(model, column, false);
                        redraw();
                    })
                    : null,
            };
        }

        /// <summary>
        /// Remembers the selected chart so the next selection change can harvest its in-place
        /// edits: Gantt charts through their cell edits, every other type through its text edits.
        /// </summary>
        private void ArmEditHarvest(string chartName, ChartModel model, PPT.Selection sel)
        {
            // For a non-null model exactly one of the two pending fields is set; for a null model
            // both are cleared.
            _pendingGanttEditChart = model != null && model.Type == BriritoChartType.Gantt ? chartName : null;
            _pendingTextEditChart = model != null && model.Type != BriritoChartType.Gantt ? chartName : null;
            _pendingTextEditTag = null;
            if (_pendingTextEditChart == null) return;
            // The caret's editor tag is recorded only for text-edit charts, as the reference the
            // sameBox comparison uses later.
            if (_manager != null && _manager.TryGetTextEditCaret(sel, out string editorTag, out _))
                _pendingTextEditTag = editorTag;
        }

        /// <summary>No panel opens while the user is typing into a chart's editable text.</summary>
        private bool SuppressPanelForTextEdit(PPT.Selection sel, string feature)
        {
            // Only text selections can suppress. After that, editable chart text suppresses
            // directly, and otherwise the feature must be a Gantt text column. A feature not
            // passed in is looked up from the selection.
            if (!IsTextEditSelection(sel)) return false;
            try
            {
                if (_manager == null) return false;
                if (_manager.IsEditableTextSelection(sel)) return true;
                if (string.IsNullOrEmpty(feature) && !_manager.TryGetFeatureFromSelection(sel, out _, out feature))
                    return false;
                return ChartInteractionPolicy.TryParseGanttTextColumnFeature(feature, out _, out _);
            }
            catch
            {
                // Any failure during the checks lets the panel open instead of blocking it.
                return false;
            }
        }

        private static bool IsTextEditSelection(PPT.Selection sel)
        {
            // Reading Type on a COM selection can throw, and that case counts as not a text
            // selection.
            try { return sel != null && sel.Type == PPT.PpSelectionType.ppSelectionText; }
            catch { return false; }
        }

        /// <summary>
        /// Whether the divider below the given row is set; falls back to row 0 when the click
        /// resolved to no row.
        /// </summary>
        private static bool GanttSeparatorIsSet(ChartModel model, int row)
        {
            // An out-of-range row falls back to row 0. For example, row -1 on a three-series chart
            // reports row 0's SeparatorBelow, and a chart with no series reports false.
            if (model?.Series == null || model.Series.Count == 0) return false;
            int i = row >= 0 && row < model.Series.Count ? row : 0;
            return model.Series[i].SeparatorBelow;
        }

        /// <summary>
        /// Removes every item carrying that FeatureName, compared exactly, and only when the
        /// feature is unavailable.
        /// </summary>
        private static void RemoveUnavailable(List<UI.RadialItem> items, string featureName, bool available)
        {
            if (available) return;
            items.RemoveAll(i => string.Equals(i.FeatureName, featureName, StringComparison.Ordinal));
        }

        private static void SetAvailability(List<UI.RadialItem> items, string featureName,
            bool enabled, string disabledReason)
        {
            foreach (var item in items)
                if (string.Equals(item.FeatureName, featureName, StringComparison.Ordinal))
                {
                    // The reason is stored only for disabled items and cleared for enabled ones,
                    // so an outdated reason never shows.
                    item.IsEnabled = enabled; item.DisabledReason = enabled ? null : disabledReason;
                }
        }

        /// <summary>Make an item's effect atomic with its own selection suppression, instead of
        /// waiting for an unrelated selection change to turn suppression back off.</summary>
        private Action SuppressSelectionWhile(Action action)
        {
            // Access is checked when the item runs, not when it was built. The finally clears
            // suppression even if the action throws, so a failing item can't leave selection
            // handling switched off.
            if (action == null) return null;
            return () =>
            {
                if (!HasFeatureAccess) return;
                _suppressSelection = true;
                try { action(); } finally { _suppressSelection = false; }
            };
        }

        /// <summary>
        /// An ON/OFF feature's toggle. Action turns it on; RemoveAction turns it off and is
        /// wired only while the feature is present.
        /// </summary>
        private static UI.RadialItem ToggleItem(string iconKey, string featureName,
            bool active, System.Action action, System.Action remove)
        {
            // The remove action is wired only while the feature is active, so an inactive feature
            // offers no way to remove it.
            return new UI.RadialItem
            {
                IconKey = iconKey, Tooltip = featureName,
                Action = action,
                IsActive = active,
                FeatureName = featureName,
                RemoveAction = active ? remove : null,
            };
        }

        private List<RadialItem> BuildLegacyRadialItems(string chartName, ChartModel model = null)
        {
            // In this list the type-specific items go in at index 2, after Edit data and Change
            // chart type.
            var items = new List<RadialItem>
            {
                new RadialItem { Glyph = "▦", Tooltip = "Edit data", Action = () => _manager.OpenDatasheet(chartName) },
                new RadialItem { Glyph = "⇄", Tooltip = "Change chart type", Action = () => _manager.ChangeType(chartName) },
                new RadialItem { Glyph = "#", Tooltip = "Value labels on/off", Action = () => _manager.ToggleValueLabels(chartName) },
                new RadialItem { Glyph = "Σ", Tooltip = "Totals on/off", Action = () => _manager.ToggleTotals(chartName) },
                new RadialItem { Glyph = "%", Tooltip = "Values / 100% (stacked charts)", Action = () => _manager.TogglePercentMode(chartName) },
                new RadialItem { Glyph = "▤", Tooltip = "Legend on/off", Action = () => _manager.ToggleLegend(chartName) },
                new RadialItem { Glyph = "ab", Tooltip = "Category labels on/off", Action = () => _manager.ToggleCategoryLabels(chartName) },
                new RadialItem { Glyph = "↗", Tooltip = "Add CAGR arrow (column charts)", Action = () => _manager.AddCagrArrow(chartName) },
                new RadialItem { Glyph = "Y", Tooltip = "Add / remove value axis", Action = () => _manager.ToggleYAxis(chartName) },
                new RadialItem { Glyph = "╌", Tooltip = "Add value line", Action = () => _manager.AddValueLine(chartName) },
                new RadialItem { Glyph = "⇕", Tooltip = "Difference arrow (column charts)", Action = () => _manager.AddLevelDifferenceArrow(chartName) },
                new RadialItem { Glyph = "≶", Tooltip = "Axis break", Action = () => _manager.OpenAxisBreakDialog(chartName) },
                new RadialItem { Glyph = "✕", Tooltip = "Delete chart", Accent = "#C00000", Action = () => _manager.Delete(chartName) },
            };

            if (model?.Type == BriritoChartType.Combination)
            {
                items.Insert(2, new RadialItem
                {
                    Glyph = "C+L", Tooltip = "Series roles and axes",
                    Action = () => _manager.OpenCombinationSeriesDialog(chartName),
                });
            }

            if (model?.Type == BriritoChartType.Mekko)
            {
                items.Insert(2, new RadialItem
                {
                    Glyph = "W", Tooltip = "Category widths",
                    Action = () => _manager.OpenMekkoWidthsDialog(chartName),
                });
            }

            return items;
        }
        #endregion

        /// <summary>
        /// Runs <paramref name="f"/> on the UI thread that owns PowerPoint's objects, and only
        /// while feature access is granted.
        /// </summary>
        private string OnMain(Func<string> f)
        {
            try
            {
                // The access check runs inside the function, so it is evaluated on the UI thread
                // together with the work.
                Func<string> access = () => HasFeatureAccess ? f() : "ERR: Bririto access is not granted";
                // From a foreign thread the work is dispatched synchronously. Any exception,
                // including one from Invoke, becomes an "ERR: " string, so test callers always get
                // a string back.
                if (_mainDispatcher != null && !_mainDispatcher.CheckAccess())
                    return _mainDispatcher.Invoke(access);
                return access();
            }
            catch (Exception ex) { return "ERR: " + ex.Message; }
        }

        public string TestInsertChart(string typeName)
        {
            return OnMain(() =>
            {
                try
                {
                    // Enum.TryParse is case-sensitive here; an unknown name or a type
                    // ChartTypeAvailability refuses returns an error before any slide is added.
                    if (!Enum.TryParse(typeName, out BriritoChartType t)) return "ERR: unknown type " + typeName;
                    if (!ChartTypeAvailability.CanInsert(t))
                        return "ERR: chart type is retired: " + typeName;
                    var pres = _app.ActivePresentation;
                    // A blank slide is added after the last one and shown. For example, with four
                    // slides the chart goes onto a new slide 5.
                    int n = pres.Slides.Count + 1;
                    pres.Slides.Add(n, PPT.PpSlideLayout.ppLayoutBlank);
                    _app.ActiveWindow.View.GotoSlide(n);
                    return _manager.Insert(t);
                }
                catch (Exception ex) { return "ERR: " + ex.Message; }
            });
        }

        public string TestSelectChart(string chartName)
        {
            return OnMain(() =>
            {
                try
                {
                    // Find locates the chart's slide and shape; the view moves to that slide
                    // before the shape is selected.
                    var (slide, shape) = _manager.Find(chartName);
                    _app.ActiveWindow.View.GotoSlide(slide.SlideIndex);
                    shape.Select(Office.MsoTriState.msoTrue);
                    return "OK";
                }
                catch (Exception ex) { return "ERR: " + ex.Message; }
            });
        }

        public string TestOpenDatasheet(string chartName)
        {
            return OnMain(() =>
            {
                try { _manager.OpenDatasheet(chartName); return "OK"; }
                catch (Exception ex) { return "ERR: " + ex.Message; }
            });
        }

        /// <summary>Test hook: replaces the chart's categories and series with tab-separated data
        /// (header row of categories, one row per series) and redraws it.</summary>
        public string TestApplyTsv(string chartName, string tsv)
        {
            return OnMain(() =>
            {
                try
                {
                    var model = _manager.GetModel(chartName);
                    // Trailing newlines are removed so no empty series appears. For example,
                    // "\tQ1\tQ2\nA\t1\tx" gives categories Q1 and Q2 and series A with 1 and null.
                    // The first header cell is ignored, and cells that don't parse become null.
                    var lines = tsv.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
                    var cats = new List<string>();
                    var series = new List<SeriesModel>();
                    var headers = lines[0].Split('\t');
                    for (int c = 1; c < headers.Length; c++) cats.Add(headers[c]);
                    for (int r = 1; r < lines.Length; r++)
                    {
                        var cells = lines[r].Split('\t');
                        var s = new SeriesModel { Name = cells[0] };
                        for (int c = 1; c < cells.Length; c++)
                            s.Values.Add(double.TryParse(cells[c], System.Globalization.NumberStyles.Any,
                                System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : (double?)null);
                        series.Add(s);
                    }
                    // Only categories and series are replaced; the model's other settings are kept
                    // for the redraw.
                    model.Categories = cats; model.Series = series;
                    _manager.Redraw(chartName, model);
                    return "OK";
                }
                catch (Exception ex) { return "ERR: " + ex.Message; }
            });
        }

        public string TestGetModelJson(string chartName)
        {
            return OnMain(() => {
                try { return _manager.GetModel(chartName).ToJson(); }
                catch (Exception ex) { return "ERR: " + ex.Message; }
            });
        }

        public string TestSetModelJson(string chartName, string json)
        {
            return OnMain(() => {
                try
                {
                    // A JSON text that gives a null model returns an error without redrawing.
                    // Otherwise the parsed model replaces the chart's.
                    var m = ChartModel.FromJson(json);
                    if (m == null) return "ERR: invalid json";
                    _manager.Redraw(chartName, m);
                    return "OK";
                }
                catch (Exception ex) { return "ERR: " + ex.Message; }
            });
        }

        public string TestSelectFeature(string chartName, string featPrefix)
        {
            return OnMain(() => {
                try
                {
                    var (slide, shape) = _manager.Find(chartName);
                    _app.ActiveWindow.View.GotoSlide(slide.SlideIndex);
                    // Returns the first group member whose feature tag starts with the prefix,
                    // ignoring case. Shapes without a tag are compared as an empty string.
                    foreach (PPT.Shape s in shape.GroupItems)
                    {
                        var f = ChartManager.GetFeatTag(s) ?? "";
                        if (f.StartsWith(featPrefix, StringComparison.OrdinalIgnoreCase))
                        {
                            s.Select(Office.MsoTriState.msoTrue);
                            return "OK " + f;
                        }
                    }
                    return "ERR: no feature shape matching '" + featPrefix + "'";
                }
                catch (Exception ex) { return "ERR: " + ex.Message; }
            });
        }

        /// <summary>Debug information on the feature panel currently open, without closing anything.</summary>
        public string TestPanelInfo()
        {
            return OnMain(() => {
                try { return FeaturePanels.DebugInfo(); }
                catch (Exception ex) { return "ERR: " + ex.Message; }
            });
        }

        /// <summary>
        /// Dismisses the radial menu and every open datasheet — used by test harnesses to close
        /// UI that was already open before their own scripted input ran.
        /// </summary>
        public string TestHideUi()
        {
            return OnMain(() =>
            {
                try
                {
                    RadialMenuWindow.HideIfShown();
                    _manager.CloseAllDatasheets();
                    return "OK";
                }
                catch (Exception ex) { return "ERR: " + ex.Message; }
            });
        }

        #region Access control

        /// <summary>
        /// There are four starting paths. No stored session prompts a login. A refreshed session
        /// goes to the entitlement check. An unreachable service falls back to the offline cache
        /// without an entitlement call. Any other refresh failure clears the tokens and prompts
        /// again. The guard flag is cleared in finally.
        /// </summary>
        private async System.Threading.Tasks.Task InitializeLicenseAsync()
        {
            if (_accessFlowRunning) return;
            _accessFlowRunning = true;
            try
            {
                Log.Write("Bririto access initialization started.");
                bool freshLogin = false;
                var session = TokenStorageService.GetSession();
                if (session == null)
                {
                    _accessCoordinator.SetLoginRequired();
                    // Cancelling the dialog leaves the add-in signed out with the coordinator told
                    // the login was cancelled.
                    session = PromptForLogin();
                    if (session == null)
                    {
                        LoginStateService.SetLoggedOut();
                        _accessCoordinator.SetLoginCancelled();
                        return;
                    }
                    freshLogin = true;
                }
                else
                {
                    var refresh = await SupabaseAuthService.RefreshSession(session.RefreshToken);
                    if (refresh.Success)
                    {
                        session = refresh.Session;
                        // The refreshed session replaces the stored one before the entitlement
                        // check uses its access token.
                        TokenStorageService.SaveSession(session);
                    }
                    else if (refresh.Status == AuthOperationStatus.NetworkUnavailable)
                    {
                        // Stored login proves a prior account; do not make the user sign in again or
                        // discard the session just because the licensing service cannot be reached.
                        _currentSession = session;
                        LoginStateService.SetLoggedIn(session.Email);
                        // Without a usable offline licence the coordinator is marked
                        // network-unavailable and the user is told to reconnect and restart.
                        if (!_accessCoordinator.TryGrantOfflineCache())
                        {
                            _accessCoordinator.SetNetworkUnavailable();
                            ShowMessage("Bririto could not contact the licensing service and no recent offline licence is available. Please connect to the internet and restart PowerPoint.",
                                        "Bririto Connection Required");
                        }
                        return;
                    }
                    else
                    {
                        // Stored tokens are cleared before the prompt, so cancelling it leaves
                        // nothing cached.
                        TokenStorageService.ClearAll();
                        _accessCoordinator.SetLoginRequired();
                        ShowMessage("Your Bririto session has expired. Please sign in again.", "Bririto Session Expired");
                        session = PromptForLogin();
                        if (session == null)
                        {
                            LoginStateService.SetLoggedOut();
                            _accessCoordinator.SetLoginCancelled();
                            return;
                        }
                        freshLogin = true;
                    }
                }

                // A valid session grants feature use only after the entitlement check below.
                _currentSession = session;
                LoginStateService.SetLoggedIn(session.Email);
                // freshLogin is true only when the user signed in through the dialog during this
                // run, and is passed on to the entitlement service.
                await ResolveAndPresentEntitlementAsync(session, freshLogin);
            }
            catch (Exception ex)
            {
                Log.Error("InitializeLicenseAsync", ex);
                // Any unexpected failure ends in the network-unavailable state, so features stay
                // off until a later check succeeds.
                _accessCoordinator?.SetNetworkUnavailable();
                ShowMessage("Bririto could not finish checking your account. Please restart PowerPoint and try again.", "Bririto");
            }
            finally { _accessFlowRunning = false; }
        }

        private AuthSession PromptForLogin()
        {
            // The dialog runs modally on the UI thread. Cancelling it, or a dialog that returns no
            // session, gives null.
            return OnUi(() =>
            {
                var dialog = new LoginDialog();
                var result = dialog.ShowDialog();
                if (result == true && dialog.Session != null)
                {
                    Log.Write($"User {dialog.UserEmail} signed in successfully.");
                    return dialog.Session;
                }
                Log.Write("User cancelled Bririto sign in.");
                return null;
            });
        }

        private async System.Threading.Tasks.Task ResolveAndPresentEntitlementAsync(AuthSession session, bool freshLogin)
        {
            // The order of the checks below matters. Trial comes first, then paying, past-due,
            // another device, revoked, and expired or cancelled, with a general denial last. The
            // first match decides.
            _accessCoordinator.SetChecking();
            var result = await EntitlementService.ResolveAsync(session.AccessToken, freshLogin);
            // Only a successful response updates the timestamp that OnEntitlementTimer's 15-minute
            // throttle reads.
            if (result.Status == EntitlementRequestStatus.Success)
                _lastEntitlementCheckUtc = DateTime.UtcNow;
            if (result.Status == EntitlementRequestStatus.NetworkUnavailable)
            {
                if (!_accessCoordinator.TryGrantOfflineCache())
                {
                    _accessCoordinator.SetNetworkUnavailable();
                    ShowMessage("Bririto could not contact the licensing service and no recent offline licence is available. Please connect to the internet and restart PowerPoint.",
                                "Bririto Connection Required");
                }
                return;
            }
            if (result.Status == EntitlementRequestStatus.Unauthorized)
            {
                TokenStorageService.ClearAll();
                LoginStateService.SetLoggedOut();
                _accessCoordinator.SetLoginRequired();
                ShowMessage(result.Error, "Bririto Session Expired");
                return;
            }
            if (result.Status != EntitlementRequestStatus.Success || result.Entitlement == null)
            {
                _accessCoordinator.SetNetworkUnavailable();
                ShowMessage(result.Error ?? "Bririto could not verify your licence.", "Bririto Licensing");
                return;
            }

            var entitlement = result.Entitlement;
            // An allowed trial without delayed billing is granted whatever the user picks in the
            // dialog; Buy only opens the pricing page as well.
            if (entitlement.IsTrial && !entitlement.IsDelayedBilling && entitlement.IsAllowed)
            {
                var choice = OnUi(() => EntitlementDialog.ShowTrialActive(entitlement));
                if (choice == EntitlementDialogChoice.Buy)
                    OnUi(() => BrowserLauncher.Open("https://www.vendor.example/#pricing"));
                _accessCoordinator.Grant(entitlement);
                return;
            }

            // A paying, allowed entitlement is granted silently, with no dialog.
            if (entitlement.PresentsAsPaying && entitlement.IsAllowed)
            {
                _accessCoordinator.Grant(entitlement);
                return;
            }

            // A past-due paid seat that is still allowed keeps access; the user is only offered
            // to update the payment.
            if (entitlement.IsPaymentPastDue && entitlement.IsAllowed)
            {
                var choice = OnUi(() => EntitlementDialog.ShowPaymentPastDue());
                if (choice == EntitlementDialogChoice.UpdatePayment)
                    OnUi(() => BrowserLauncher.Open("https://www.vendor.example/update-payment"));
                _accessCoordinator.Grant(entitlement);
                return;
            }

            if (entitlement.IsActiveOnAnotherDevice)
            {
                // The licence is in use on another device right now: one device at a time. Clear
                // the cached session so a later launch requires an explicit sign-in instead of
                // silently retrying.
                Log.Write($"Seat held by another device; clearing the cached session and requiring an explicit sign-in. freshLogin={freshLogin}");
                // Tokens, login state and the session are all cleared, so neither a restart nor
                // the entitlement timer retries with the old session.
                TokenStorageService.ClearAll();
                LoginStateService.SetLoggedOut();
                _currentSession = null;
                _accessCoordinator.SetLoginRequired();
                // The dialog is modal. Choosing to sign in again posts Login at ApplicationIdle
                // priority instead of calling it here, where InitializeLicenseAsync is still
                // running and Login would return because of its guard.
                var choice = OnUi(() => EntitlementDialog.ShowActiveOnAnotherDevice());
                // The sign-in prompt runs once the UI is idle, and only on the user's request.
                if (choice == EntitlementDialogChoice.SignInAgain)
                    _mainDispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                        new Action(() => Login()));
                return;
            }

            if (entitlement.IsRevoked)
            {
                // The coordinator is switched before the dialog opens, so features are already off
                // while it shows.
                _accessCoordinator.SetActivationRequired(entitlement);
                var choice = OnUi(EntitlementDialog.ShowRevoked);
                if (choice == EntitlementDialogChoice.ContactSupport)
                    OnUi(() => BrowserLauncher.Open("https://www.vendor.example/contact"));
                return;
            }

            if (entitlement.IsExpired || entitlement.IsCancelled)
            {
                _accessCoordinator.SetActivationRequired(entitlement);
                var choice = OnUi(() => EntitlementDialog.ShowExpiredOrCancelled(entitlement));
                if (choice == EntitlementDialogChoice.Buy)
                    OnUi(() => BrowserLauncher.Open("https://www.vendor.example/#pricing"));
                return;
            }

            // Any denial not matched above is logged with its reason and access values and treated
            // as needing activation.
            Log.Write($"Entitlement denied with unhandled reason '{entitlement.Reason ?? "(null)"}'; access='{entitlement.Access ?? "(null)"}'.");
            _accessCoordinator.SetActivationRequired(entitlement);
            if (OnUi(EntitlementDialog.ShowAccessUnavailable) == EntitlementDialogChoice.Buy)
                OnUi(() => BrowserLauncher.Open("https://www.vendor.example/#pricing"));
        }

        /// <summary>
        /// False whenever the coordinator is null, which is the state after OnDisconnection.
        /// </summary>
        private bool HasFeatureAccess => _accessCoordinator?.CanUseBririto == true;

        private void OnAccessStateChanged()
        {
            // From a background thread the update is posted asynchronously, so the thread raising
            // StateChanged doesn't wait for the UI work.
            if (_mainDispatcher != null && !_mainDispatcher.CheckAccess())
            {
                _mainDispatcher.BeginInvoke(new Action(ApplyAccessState));
                return;
            }
            ApplyAccessState();
        }

        /// <summary>
        /// Granted access ensures the sidebar and starts the timer. Withdrawn access stops the
        /// timer, removes every pane and closes all interactive UI. The ribbon is invalidated in
        /// both cases so visibility and the sign-in buttons are re-queried.
        /// </summary>
        private void ApplyAccessState()
        {
            try
            {
                var granted = _accessCoordinator?.CanUseBririto == true;
                if (granted)
                {
                    _sidebarPanes?.EnsureForActiveWindow();
                    // A null timer makes IsEnabled == false evaluate to false, so nothing is
                    // started then.
                    if (_entitlementTimer?.IsEnabled == false) _entitlementTimer.Start();
                }
                else
                {
                    _entitlementTimer?.Stop();
                    _sidebarPanes?.RemoveAll();
                    CloseInteractiveUi();
                }
                _ribbon?.Invalidate();
            }
            catch (Exception ex) { Log.Error("ApplyAccessState", ex); }
        }

        /// <summary>
        /// Each overlay is hidden when the manager does not show it for this feature. The hover
        /// timer is started when Gantt handles or growth-endpoint handles are shown, because its
        /// ticks keep those overlays refreshed.
        /// </summary>
        private void ShowSelectionHandles(string chartName, string feature, ChartModel model)
        {
            if (_manager == null ||
                !_manager.TryShowGrowthEndpointHandles(chartName, feature, model))
                UI.GrowthEndpointOverlay.HideIfShown();
            if (_manager == null ||
                !_manager.TryShowSelectedLines(chartName, feature))
                UI.SelectedLineOverlay.HideIfShown();
            if (_manager != null && TryRaiseGanttHandles(chartName, feature, model))
            {
                if (HasFeatureAccess && _chartHoverTimer?.IsEnabled == false)
                    _chartHoverTimer.Start();
                return;
            }
            UI.GanttRangeHandleOverlay.HideIfShown();
            if (HasFeatureAccess && UI.GrowthEndpointOverlay.ShownFeature != null
                && _chartHoverTimer?.IsEnabled == false)
                _chartHoverTimer.Start();
        }

        /// <summary>One apply path for every panel this add-in opens: revert value lines beyond
        /// the axis, redraw, refresh the selection handles and show any resulting notice.</summary>
        private Action<ChartModel> PanelApply(string chartName, string feature) => m =>
        {
            // The notice is computed before the redraw, from the model after any value lines
            // beyond the axis were reverted.
            var notice = _manager.RevertValueLinesBeyondAxis(chartName, m);
            _manager.Redraw(chartName, m);
            ShowSelectionHandles(chartName, feature, m);
            UI.ChartEditNotice.Show(notice);
        };

        /// <summary>
        /// Span handles are tried before the point handle; the first one that shows wins.
        /// </summary>
        private bool TryRaiseGanttHandles(string chartName, string feature, ChartModel model)
        {
            // Scale tiers get the range handles; other Gantt features span or point handles.
            if (ChartInteractionPolicy.TryParseGanttScaleFeature(feature, out _))
                return _manager.TryShowGanttRangeHandles(chartName, feature, model);
            return _manager.TryShowGanttSpanHandles(chartName, feature, model)
                || _manager.TryShowGanttPointHandle(chartName, feature, model);
        }

        /// <summary>
        /// Covers every window the add-in can open, down to dialogs and datasheets. A failure while
        /// closing datasheets is ignored so the rest are still closed.
        /// </summary>
        private void CloseInteractiveUi()
        {
            _chartResizeWatcher?.Stop();
            _legendResizeWatcher?.Stop();
            ChartHoverWindow.HideIfShown();
            RadialMenuWindow.HideIfShown();
            FeaturePanels.CloseCurrent();
            SmartElementPanels.CloseCurrent();
            FormattingPaletteWindow.HideIfShown();
            ChartTypePicker.CloseAll();
            DialogKit.CloseAll();
            try { _manager?.CloseAllDatasheets(); } catch { }
        }

        #endregion
        /// <summary>
        /// Sign Out command — user story US007
        /// Logs out, clears stored tokens, and closes the open chart UI.
        /// </summary>
        public void OnSignOut(Office.IRibbonControl control)
        {
            // Sign-out does not check for access, so it works even after access was withdrawn.
            PerformSignOut();
        }

        /// <summary>
        /// Handles the logout process:
        /// 1. Calls SupabaseAuthService.Logout()
        /// 2. Clears stored tokens via TokenStorageService.ClearAll()
        /// 3. Sets the login state to logged out and requires a new login
        /// 4. Closes any open radial menu, panels or datasheets
        /// </summary>
        private void PerformSignOut()
        {
            // Remote logout comes first, then local tokens and login state, then the coordinator
            // and the UI. Any exception is logged, and the steps after the failing one are
            // skipped.
            try
            {
                Log.Write("Sign out initiated");

                // US007 — AC1: Invalidate current session
                SupabaseAuthService.Logout();

                // US007 — AC2: Clear stored tokens
                TokenStorageService.ClearAll();

                // US007 — AC3: Clear authenticated user session
                LoginStateService.SetLoggedOut();
                _currentSession = null;
                _accessCoordinator.SetLoginRequired();

                // US007 — AC4: close every chart UI that could still be open
                CloseInteractiveUi();

                ShowMessage(
                    "You have been signed out. Use Sign In on the Bririto ribbon to sign in again.",
                    "Signed Out");
            }
            catch (Exception ex)
            {
                Log.Error("PerformSignOut", ex);
            }
        }

        /// <summary>
        /// Shows a feature-blocked message for unauthenticated/unentitled users — US006.
        /// </summary>
        private void ShowAccessRequired()
        {
            // A user who isn't signed in gets the sign-in flow instead of the message.
            if (!LoginStateService.IsLoggedIn)
            {
                Login();
                return;
            }
            ShowMessage("A valid Bririto trial or licence is required.", "Bririto Activation Required");
        }


        /// <summary>
        /// Each tick first ends access locally once the entitlement's authoritative end has passed.
        /// It then skips work within 15 minutes of the last successful check: with a check at
        /// 10:00, a tick at 10:10 returns and one at 10:16 proceeds. After that it refreshes the
        /// session and resolves the entitlement.
        /// </summary>
        private async void OnEntitlementTimer(object sender, EventArgs e)
        {
            if (_backgroundEntitlementCheckRunning || _currentSession == null) return;
            var entitlement = _accessCoordinator?.CurrentEntitlement;
            if (entitlement != null && !entitlement.IsWithinAuthoritativeEnd(DateTime.UtcNow))
            {
                _accessCoordinator.SetActivationRequired(entitlement);
                ShowMessage("Your Bririto license has expired. Sign in again to renew.",
                            "Bririto Expired");
                return;
            }
            if (DateTime.UtcNow - _lastEntitlementCheckUtc < TimeSpan.FromMinutes(15)) return;
            // Set before the first await, so a tick that fires while this one waits returns early.
            _backgroundEntitlementCheckRunning = true;
            try
            {
                var refresh = await SupabaseAuthService.RefreshSession(_currentSession.RefreshToken);
                if (refresh.Success)
                {
                    // The refreshed session is saved and kept, so the entitlement request below
                    // uses the new access token.
                    _currentSession = refresh.Session;
                    TokenStorageService.SaveSession(_currentSession);
                    LoginStateService.SetLoggedIn(_currentSession.Email);
                }
                else if (refresh.Status == AuthOperationStatus.SessionExpired)
                {
                    TokenStorageService.ClearAll();
                    LoginStateService.SetLoggedOut();
                    _accessCoordinator.SetLoginRequired();
                    ShowMessage("Your Bririto session has expired. Restart PowerPoint to sign in again.",
                                "Bririto Session Expired");
                    return;
                }
                else
                {
                    // Any refresh failure other than an expired session keeps access only while
                    // the offline cache grants it.
                    if (!_accessCoordinator.TryGrantOfflineCache())
                    {
                        _accessCoordinator.SetNetworkUnavailable();
                        ShowMessage("Bririto needs an internet connection to renew its licence check.", "Bririto Connection Required");
                    }
                    return;
                }

                var result = await EntitlementService.ResolveAsync(_currentSession.AccessToken, false);
                if (result.Status == EntitlementRequestStatus.Success)
                {
                    _lastEntitlementCheckUtc = DateTime.UtcNow;
                    // Another allowed result re-grants access. A seat held elsewhere clears the
                    // session, and any other entitlement requires activation.
                    if (result.Entitlement?.IsAllowed == true)
                        _accessCoordinator.Grant(result.Entitlement);
                    else if (result.Entitlement?.IsActiveOnAnotherDevice == true)
                    {
                        // The seat was taken by another device while this one was running: same
                        // outcome as at startup. The dialog is shown on the main thread via OnUi.
                        Log.Write("Seat taken by another device during a background check; clearing the cached session.");
                        TokenStorageService.ClearAll();
                        LoginStateService.SetLoggedOut();
                        _currentSession = null;
                        _accessCoordinator.SetLoginRequired();
                        // The dialog is shown through OnUi. A request to sign in again is posted
                        // at idle priority instead of running inside the tick.
                        var choice = OnUi(EntitlementDialog.ShowActiveOnAnotherDevice);
                        // Never call Login() directly inside the timer tick; defer it to idle time.
                        if (choice == EntitlementDialogChoice.SignInAgain)
                            _mainDispatcher.BeginInvoke(
                                System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                                new Action(() => Login()));
                    }
                    else
                        _accessCoordinator.SetActivationRequired(result.Entitlement);
                }
                else if (result.Status == EntitlementRequestStatus.Unauthorized)
                {
                    TokenStorageService.ClearAll();
                    LoginStateService.SetLoggedOut();
                    _accessCoordinator.SetLoginRequired();
                    ShowMessage("Your Bririto session has expired. Restart PowerPoint to sign in again.", "Bririto Session Expired");
                }
                else if (!_accessCoordinator.TryGrantOfflineCache())
                {
                    _accessCoordinator.SetNetworkUnavailable();
                    ShowMessage("Bririto needs an internet connection to renew its licence check.", "Bririto Connection Required");
                }
            }
            catch (Exception ex) { Log.Error("OnEntitlementTimer", ex); }
            finally { _backgroundEntitlementCheckRunning = false; }
        }

        /// <summary>
        /// From a foreign thread the call blocks until the UI thread has run the function. On the
        /// UI thread, or with no dispatcher, it runs inline.
        /// </summary>
        private T OnUi<T>(Func<T> action)
        {
            if (_mainDispatcher != null && !_mainDispatcher.CheckAccess())
                return _mainDispatcher.Invoke(action);
            return action();
        }

        /// <summary>
        /// Same marshalling as OnUi&lt;T&gt;, for actions without a result.
        /// </summary>
        private void OnUi(Action action)
        {
            if (_mainDispatcher != null && !_mainDispatcher.CheckAccess())
                _mainDispatcher.Invoke(action);
            else
                action();
        }

        private void ShowMessage(string message, string title)
        {
            // The modal box is always shown on the UI thread, so background entitlement paths can
            // call this directly.
            OnUi(() => System.Windows.MessageBox.Show(message, title));
        }

        public void Login()
        {
            // Returns while a flow is running; otherwise the flow starts and is not awaited, and
            // it catches its own exceptions.
            if (_accessFlowRunning) return;
            InitializeLicenseAsync();
        }
    }
}
