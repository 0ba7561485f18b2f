using Bririto.Addin.Model;

namespace Bririto.Addin.Rendering
{
    // One legend line: its text, swatch colour and the feature its swatch selects. EditTarget is
    // null when the text cannot be edited in place.
    public sealed class LegendEntry
    {
        public string Name { get; set; }
        public string Color { get; set; }
        public string SwatchFeature { get; set; }
        public ChartTextTarget? EditTarget { get; set; }
        public int EditIndex { get; set; }
    }
}
