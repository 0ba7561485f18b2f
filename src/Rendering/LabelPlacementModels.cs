namespace Bririto.Addin.Rendering
{
    public sealed class LabelBounds
    {
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
        /// <summary>False for an empty or inverted bound.</summary>
        public bool IsUsable
        {
            get
            {
                // Comparisons are strict, so a zero-width or zero-height bound is not usable.
                return Right > Left && Bottom > Top;
            }
        }
    }

    public sealed class LabelPlacementRequest
    {
        public string Id { get; set; }
        public double AnchorX { get; set; }
        public double AnchorY { get; set; }
        public double DesiredX { get; set; }
        public double DesiredY { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public int Priority { get; set; }
        /// <summary>
        /// Exempts the label from the Containment clamp and from hiding when it does not fit.
        /// </summary>
        public bool AllowOutsideBounds { get; set; }
        /// <summary>The area the label is held inside. Null clamps nothing.</summary>
        public LabelBounds Containment { get; set; }
        /// <summary>The direction this label may move in.</summary>
        public LabelSearchAxis SearchAxis { get; set; }
        public bool KeepWhenCrowded { get; set; }
    }

    public sealed class LabelPlacementResult
    {
        public string Id { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public bool Visible { get; set; }
        public bool NeedsLeader { get; set; }
    }
}
