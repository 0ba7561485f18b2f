/*
 * Gives UI commands one static entry point for running add-in operations on PowerPoint. Initialize
 * stores the required services and optional callbacks, and Clear drops all of them. Each Execute,
 * Insert and Apply method wraps its work in Run, which checks login first, then access, then
 * readiness before invoking the action, and turns any exception into a log entry and a message
 * box. Tags are either matched against fixed strings or parsed case-insensitively into enum
 * values, and an unmatched tag does nothing.
 */
using System;
using System.Windows;

namespace Bririto.Addin.Services
{
    internal static class BriritoCommandRuntime
    {
        private static ChartManager _charts;
        private static PresentationService _presentation;
        private static ShapePositionService _position;
        private static ShapeSizeService _size;
        private static ShapeFormattingService _formatting;
        private static System.Action _showLoginCallback;
        private static System.Func<bool> _canUseBririto;
        private static System.Action _showAccessRequiredCallback;
        private static System.Action _signOutCallback;
        private static Services.SmartElementManager _smartElements;

        /// <summary>
        /// Readiness depends only on the five core services; the callbacks and the smart element
        /// manager are optional.
        /// </summary>
        public static bool IsReady
        {
            get
            {
                return _charts != null && _presentation != null && _position != null && _size != null && _formatting != null;
            }
        }

        /// <summary>
        /// The five services are required, and a null one throws ArgumentNullException. The
        /// callbacks may be null, in which case Run falls back to message boxes and HasAccess falls
        /// back to LoginStateService. Calling this again replaces every reference, including
        /// resetting omitted optional ones to null.
        /// </summary>
        public static void Initialize(ChartManager charts, PresentationService presentation, ShapePositionService position, ShapeSizeService size, ShapeFormattingService formatting, System.Action showLoginCallback = null, System.Func<bool> canUseBririto = null, System.Action showAccessRequiredCallback = null, System.Action signOutCallback = null, Services.SmartElementManager smartElements = null)
        {
            _charts = charts ?? throw new ArgumentNullException("charts");
            _presentation = presentation ?? throw new ArgumentNullException("presentation");
            _position = position ?? throw new ArgumentNullException("position");
            _size = size ?? throw new ArgumentNullException("size");
            _formatting = formatting ?? throw new ArgumentNullException("formatting");
            _showLoginCallback = showLoginCallback;
            _canUseBririto = canUseBririto;
            _showAccessRequiredCallback = showAccessRequiredCallback;
            _signOutCallback = signOutCallback;
            _smartElements = smartElements;
        }

        public static void Clear()
        {
            _charts = null;
            _presentation = null;
            _position = null;
            _size = null;
            _formatting = null;
            _showLoginCallback = null;
            _canUseBririto = null;
            _showAccessRequiredCallback = null;
            _signOutCallback = null;
            _smartElements = null;
        }

        /// <summary>
        /// Does nothing when no sign-out callback was supplied.
        /// </summary>
        public static void SignOut()
        {
            _signOutCallback?.Invoke();
        }

        private static void ShowLoginPrompt()
        {
            if (_showLoginCallback != null)
            {
                _showLoginCallback();
            }
            else
            {
                System.Windows.MessageBox.Show("Please login to use Bririto.", "Login Required");
            }
        }

        public static void ExecutePresentation(string tag)
        {
            // Tags other than the four listed still pass all checks in Run but then do nothing.
            Run("Presentation:" + tag, () => { switch (tag) { case "Save": _presentation.Save(); break; case "SaveSelected": _presentation.SaveSelectedSlides(); break; case "Email": _presentation.EmailPresentation(); break; case "EmailSelected": _presentation.EmailSelectedSlides(); break; } });
        }

        /// <summary>
        /// "Duplicate" is matched by name before enum parsing. Any other tag that does not parse as
        /// a ShapePositionOperation does nothing.
        /// </summary>
        public static void ExecutePosition(string tag) { Run("Position:" + tag, () => { if (string.Equals(tag, "Duplicate", StringComparison.OrdinalIgnoreCase)) _position.Duplicate(); else if (Enum.TryParse<Model.ShapePositionOperation>(tag, true, out Model.ShapePositionOperation operation)) _position.Execute(operation); }); }
        /// <summary>
        /// Resize opens a modal dialog and checks access again after OK, so a percentage is applied
        /// only if access still holds once the user confirms. Cancelling applies nothing, and the
        /// using block disposes the dialog either way.
        /// </summary>
        public static void ExecuteSize(string tag) { Run("Size:" + tag, () => { if (string.Equals(tag, "Resize", StringComparison.OrdinalIgnoreCase)) { using (var dialog = new UI.ResizePercentageDialog()) { if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && HasAccess()) _size.ResizePercentage(dialog.Percentage); } } else if (Enum.TryParse<Model.ShapeSizeOperation>(tag, true, out Model.ShapeSizeOperation operation)) _size.Execute(operation); }); }
        public static void InsertChart(string tag)
        {
            InsertChart(tag, false);
        }

        /// <summary>
        /// The second argument to Insert is false here; InsertChartAsPercent passes true and never
        /// passes horizontal.
        /// </summary>
        public static void InsertChart(string tag, bool reversed, bool horizontal = false) { Run("Chart:" + tag, () => { if (Enum.TryParse<Model.BriritoChartType>(tag, true, out Model.BriritoChartType type)) _charts.Insert(type, false, reversed, horizontal); }); }
        public static void InsertChartAsPercent(string tag, bool reversed = false) { Run("ChartPercent:" + tag, () => { if (Enum.TryParse<Model.BriritoChartType>(tag, true, out Model.BriritoChartType type)) _charts.Insert(type, true, reversed, false); }); }

        public static void InsertSmartElement(string tag)
        {
            // The command needs both the optional manager and a tag that parses as a
            // SmartElementType; if either is missing, it becomes a no-op after the access checks.
            Run("SmartElement:" + tag, () => { if (_smartElements != null && Enum.TryParse<Model.SmartElementType>(tag, true, out Model.SmartElementType type)) _smartElements.Insert(type); });
        }
        public static void ApplyFormatting(ShapeFormattingOperation operation, string hex = null) { Run("Formatting:" + operation, () => _formatting.Apply(operation, hex)); }
        public static void OpenFloatingPalette() { Run("FormattingPalette", () => UI.FormattingPaletteWindow.ShowNearCursor(_formatting)); }

        /// <summary>
        /// Access is evaluated once up front so the log line and the check use the same value.
        /// Login is tested before access, so a signed-out user sees the login prompt rather than
        /// the licence message. Readiness is tested last.
        /// </summary>
        private static void Run(string operation, System.Action action)
        {
            bool hasAccess = HasAccess();
            Log.Write(string.Format("BriritoCommandRuntime.Run({0}): IsLoggedIn={1}, HasAccess={2}, IsReady={3}", operation, LoginStateService.IsLoggedIn, hasAccess, IsReady));

            if (!LoginStateService.IsLoggedIn)
            {
                Log.Write("BriritoCommandRuntime.Run(" + operation + "): BLOCKED - user not logged in");
                ShowLoginPrompt();
                return;
            }

            if (!hasAccess)
            {
                Log.Write("BriritoCommandRuntime.Run(" + operation + "): BLOCKED - access not granted");
                if (_showAccessRequiredCallback != null) _showAccessRequiredCallback();
                else System.Windows.MessageBox.Show("A valid Bririto trial or licence is required.", "Bririto");
                return;
            }

            if (!IsReady)
            {
                Log.Write("BriritoCommandRuntime.Run(" + operation + "): BLOCKED - not ready");
                System.Windows.MessageBox.Show("Bririto is still starting. Please try again.", "Bririto");
                return;
            }

            Log.Write("BriritoCommandRuntime.Run(" + operation + "): EXECUTING");
            // Any exception from the command is caught and logged here, so a failing command shows
            // a generic message instead of propagating to the caller.
            try
            {
                action();
            }
            catch (Exception exception)
            {
                Log.Error("BriritoCommandRuntime." + operation, exception);
                System.Windows.MessageBox.Show("Bririto could not complete that command.", "Bririto");
            }
        }

        /// <summary>
        /// The callback supplied to Initialize takes priority. Without it,
        /// LoginStateService.CanUseFeatures decides.
        /// </summary>
        private static bool HasAccess()
        {
            return _canUseBririto?.Invoke() ?? LoginStateService.CanUseFeatures;
        }
    }
}
