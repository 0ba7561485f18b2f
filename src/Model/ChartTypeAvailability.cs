namespace Bririto.Addin.Model {
    /// <summary>
    /// Area remains a valid stored type; only new insertion is blocked.
    /// </summary>
    public static class ChartTypeAvailability {
        // Area charts can no longer be inserted.
        public static bool CanInsert(BriritoChartType type) {
            return type != BriritoChartType.Area;
        }
    }
}
