namespace Bririto.Addin.UI
{
    /// <summary>
    /// Hides the chrome that marks the current selection — the
    /// Gantt range handles, the growth endpoints and the selected
    /// line's outline. Each overlay's own HideIfShown makes this a
    /// no-op when it isn't showing.
    /// </summary>
    internal static class SelectionChrome
    {
        /// <summary>
        /// Hides whatever selection chrome is on screen.
        /// </summary>
        public static void Retire()
        {
            GanttRangeHandleOverlay.HideIfShown();
            GrowthEndpointOverlay.HideIfShown();
            SelectedLineOverlay.HideIfShown();
        }

        /// <summary>
        /// True while any selection chrome is on screen.
        /// </summary>
        public static bool IsShown =>
            GanttRangeHandleOverlay.ShownFeature != null ||
            GrowthEndpointOverlay.ShownFeature != null ||
            SelectedLineOverlay.IsShown;
    }
}
