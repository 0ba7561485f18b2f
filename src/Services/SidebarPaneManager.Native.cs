using System;
using Office = Microsoft.Office.Core;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace Bririto.Addin.Services
{
    internal sealed partial class SidebarPaneManager
    {
        /// <summary>
        /// Creates the host's own task pane for the window, docked right. Returns null when the
        /// factory fails or the pane comes without its content, so the attached window is used.
        /// </summary>
        private PaneEntry TryCreateNative(PowerPoint.DocumentWindow window, int hwnd)
        {
            Office.CustomTaskPane pane = null;
            try
            {
                pane = _factory.CreateCTP(UI.SidebarPaneControl.ProgIdString, "Bririto", window);
                if (pane == null || pane.ContentControl == null) throw new InvalidOperationException("The task pane has no content.");
                pane.DockPosition = Office.MsoCTPDockPosition.msoCTPDockPositionRight;
                pane.Width = DefaultWidth;
                pane.Visible = _defaultVisible;
                // Subscribed after the first Visible, so only the user's changes reach the default.
                pane.VisibleStateChange += OnDockChange;
                pane.DockPositionStateChange += OnDockChange;
                Log.Write("Sidebar pane created for window " + hwnd + "; visible=" + _defaultVisible);
                return new PaneEntry { Window = window, NativePane = pane };
            }
            catch (Exception ex)
            {
                Log.Error("TryCreateNative", ex);
                try { pane?.Delete(); } catch { }
                return null;
            }
        }
    }
}
