using Bririto.Addin.Model;

namespace Bririto.Addin.Model
{
    /// <summary>
    /// Number format for worksheet data labels: "Decimal places: Default"
    /// inherits the chart's shared <see cref="ChartModel.LabelDecimals"/> so
    /// every label reads with that one shared precision, while an explicit
    /// decimal count overrides for that carrier only. Nothing here rounds the
    /// underlying value. Prefix and suffix come from the carrier's style.
    /// </summary>
    public static class LabelNumberFormat
    {
        /// <summary>
        /// Format <paramref name="value"/> for a label written under
        /// <paramref name="style"/>, in the general number format.
        /// </summary>
        /// <param name="value">The raw value, never rounded here.</param>
        /// <param name="chartDecimals">The chart's shared
        /// <see cref="ChartModel.LabelDecimals"/>, the
        /// value a Default carrier inherits.</param>
        /// <param name="style">The written carrier's resolved style, or
        /// null. Its Decimals is the per-carrier override, its Prefix/Suffix
        /// are wrapped as-is.</param>
        public static string Format(double value, int chartDecimals, TextStyle style)
        {
            return Format(value, chartDecimals, style, ChartNumberFormat.General);
        }

        /// <summary>
        /// Format under a shared format option. General holds every behavior
        /// above unchanged, so the three-argument callers are untouched.
        /// </summary>
        public static string Format(
            double value, int chartDecimals, TextStyle style, ChartNumberFormat format)
        {
            // A negative style Decimals means Default, and the chart's shared LabelDecimals
            // applies. Any value of 0 or more overrides for this carrier, including 0.
            return NumberLabelFormat.Format(
                value,
                style != null && style.Decimals >= 0 ? style.Decimals : chartDecimals,
                style != null ? style.Prefix : null,
                style != null ? style.Suffix : null,
                format,
                style?.Exponent ?? 0);
        }
    }
}
