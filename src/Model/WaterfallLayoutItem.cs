namespace Bririto.Addin.Model {
    /// <summary>
    /// One bar of a waterfall running from From to To.
    /// </summary>
    public sealed class WaterfallLayoutItem {
        // Kind 2 marks a calculated total.
        public string Category { get; set; }
        public double From { get; set; }
        public double To { get; set; }
        public int Kind { get; set; }
        /// <summary>
        /// Index of the source category this item came from.
        /// </summary>
        public int CategoryIndex { get; set; }
        /// <summary>
        /// Index of the value series this item was computed from.
        /// </summary>
        public int SeriesIndex { get; set; }
        /// <summary>
        /// Only Kind 2 counts as a calculated total.
        /// </summary>
        public bool IsCalculatedTotal { get { return Kind == 2; } }
    }
}
