/*
 * Holds one label placement: the point it belongs to, the top-left position where it should be
 * drawn, and its size.
 */
namespace Bririto.Addin.Rendering
{
    public sealed class SegmentLabelIntent
    {
        public double AnchorX { get; set; }

        public double AnchorY { get; set; }

        public double DesiredX { get; set; }

        public double DesiredY { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }
    }
}
