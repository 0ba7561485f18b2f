namespace Bririto.Addin.UI
{
    /// <summary>
    /// Hides the transient drag handles — the level-difference,
    /// value line and growth-endpoint drag overlays.
    /// </summary>
    internal static class DragChrome
    {
        /// <summary>
        /// Hides the drag handles.
        /// </summary>
        public static void Retire()
        {
            LevelDifferenceDragOverlay.HideIfShown();
            ValueLineDragOverlay.HideIfShown();
            // Only the endpoint drag targets go here; the endpoint selection chrome is left to
            // SelectionChrome.
            GrowthEndpointOverlay.HideDragTargets();
        }

        /// <summary>
        /// Hides the drag handles, but only while the left mouse
        /// button is not held down.
        /// </summary>
        public static void RetireIfStranded()
        {
            // A drag still in progress keeps its handles, so only handles left behind after the
            // button was released get hidden.
            if (Native.IsLeftMouseButtonDown())
            {
                return;
            }

            Retire();
        }
    }
}
