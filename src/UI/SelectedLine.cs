/*
 * Immutable pairing of a chart's screen bounds with an integer slope, both fixed at construction.
 */
using Bririto.Addin.Services;

namespace Bririto.Addin.UI
{
    internal struct SelectedLine
    {
        public SelectedLine(ChartScreenBounds bounds, int slope)
        {
            Bounds = bounds;
            Slope = slope;
        }

        public ChartScreenBounds Bounds { get; }
        public int Slope { get; }
    }
}
