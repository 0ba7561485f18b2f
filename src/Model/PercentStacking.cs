using System;

namespace Bririto.Addin.Model;

/// <summary>
/// Percent-stacking rules shared by the native clipboard builder and chart editor.
/// </summary>
public static class PercentStacking
{
    /// <summary>Returns whether a chart type may use the 100% stacking setting.</summary>
    public static bool Supports(BriritoChartType type) => type is
        BriritoChartType.StackedColumn or BriritoChartType.StackedBar or BriritoChartType.StackedArea;

    /// <summary>
    /// Keeps the explicit toggle only when the destination supports it.
    /// </summary>
    public static bool KeepWhenChangingType(bool currentlyEnabled, BriritoChartType newType) =>
        currentlyEnabled && Supports(newType);

    /// <summary>
    /// Ensures the chart can be drawn and that no Category has a negative total.
    /// Negative totals are invalid for percent stacking, so the values of such
    /// a Category are converted to blank rather than drawn as a partial mixture.
    /// </summary>
    public static void Validate(ChartModel model)
    {
        if (model is null) throw new ArgumentNullException(nameof(model));
        if (!Supports(model.Type))
            throw new InvalidOperationException(
                "100% mode is available for stacked column, stacked bar, and stacked area charts.");
        if (model.Categories is null || model.Categories.Count == 0)
            throw new InvalidOperationException("100% mode needs at least one category.");
        if (model.Series is null || model.Series.Count == 0)
            throw new InvalidOperationException("100% mode needs at least one data series.");

        // This loop writes to the model: a category with a negative total has all its stored
        // values set to null.
        for (int c = 0; c < model.Categories.Count; c++)
        {
            double total = 0;
            foreach (var series in model.Series) total += RawValue(series, c);
            // The negated comparison also blanks categories whose total is NaN, since NaN fails
            // every comparison.
            if (!(total >= -1e-12))
                foreach (var series in model.Series)
                    if (series?.Values is not null && c < series.Values.Count)
                        series.Values[c] = null;
        }
    }

    public static double Percentage(ChartModel model, int seriesIndex, int categoryIndex)
    {
        if (model is null) throw new ArgumentNullException(nameof(model));
        if (seriesIndex < 0 || seriesIndex >= model.Series.Count)
            throw new ArgumentOutOfRangeException(nameof(seriesIndex));
        double total = CategoryTotal(model, categoryIndex);
        // A total at or near zero gives 0% instead of a division by zero; a negative total also
        // gives 0.
        return total <= 1e-12 ? 0.0 : RawValue(model.Series[seriesIndex], categoryIndex) / total * 100.0;
    }

    public static double CategoryTotal(ChartModel model, int categoryIndex)
    {
        if (model is null) throw new ArgumentNullException(nameof(model));
        double total = 0;
        foreach (var series in model.Series) total += RawValue(series, categoryIndex);
        return total;
    }

    /// <summary>
    /// Null series, null value lists, short value lists and null cells all count as zero.
    /// </summary>
    static double RawValue(SeriesModel? series, int categoryIndex)
    {
        if (series?.Values is null || categoryIndex < 0 || categoryIndex >= series.Values.Count)
            return 0;
        return series.Values[categoryIndex] ?? 0;
    }
}
