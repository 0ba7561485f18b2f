/*
 * Mutable data record for one selectable item: text, icon key, tooltip, accent colour, enabled and
 * active flags, and two callbacks.
 */
namespace Bririto.Addin.UI
{
    public class RadialItem
    {
        public string Glyph;
        public string IconKey;
        public string Tooltip;
        public string Accent = "#333333";
        public bool IsEnabled = true;

        public System.Action Action;
        public string DisabledReason;
        public bool IsActive;
        public string FeatureName;
        public System.Action RemoveAction;
    }
}
