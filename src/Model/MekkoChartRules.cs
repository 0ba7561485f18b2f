/*
 * Checks and converts chart data for Mekko charts, where each category's column width comes from
 * MekkoWidths and each segment's height is its share of the category total. PrepareForConversion
 * sets up equal widths and a percentage axis, Validate enforces the data rules, and WidthShare and
 * HeightPercent compute the proportions. The two calculations do no null or index checks of their
 * own, and a model that has passed Validate has the widths list and series value lists they read.
 */
using System;
using System.Collections.Generic;

namespace Bririto.Addin.Model;

public static class MekkoChartRules
{
    /// <summary>
    /// Prepares a model for Mekko conversion with equal-width Categories
    /// and a percentage value axis. Series are retained.
    /// </summary>
    public static void PrepareForConversion(ChartModel model)
    {
        if (model is null) throw new ArgumentNullException(nameof(model));
        model.MekkoWidths = new List<double?>();
        // One width of 1 per category gives equal shares; any existing widths are discarded.
        for (int i = 0; i < model.Categories.Count; i++) model.MekkoWidths.Add(1);
        model.ShowAsPercent = false;
        model.ShowYAxis = true;
        // The axis style is replaced rather than edited, so earlier axis settings are lost.
        model.YAxis = new AxisStyle { Decimals = 0, Suffix = "%" };
    }

    /// <summary>
    /// Validates all rules needed for an editable Mekko chart.
    /// </summary>
    public static void Validate(ChartModel model)
    {
        if (model is null) throw new ArgumentNullException(nameof(model));
        if (model.Type != BriritoChartType.Mekko)
            throw new InvalidOperationException("Category widths are available only on Mekko charts.");
        if (model.Categories is null || model.Categories.Count == 0)
            throw new InvalidOperationException("A Mekko chart needs at least one category.");
        if (model.Series is null || model.Series.Count == 0)
            throw new InvalidOperationException("A Mekko chart needs at least one series.");
        if (model.MekkoWidths is null || model.MekkoWidths.Count != model.Categories.Count)
            throw new InvalidOperationException("Every Mekko category needs one width value.");

        for (int c = 0; c < model.Categories.Count; c++)
        {
            // A null width counts as 0 and so fails the positive check below, as do NaN and
            // infinities.
            double width = model.MekkoWidths[c] ?? 0;
            if (!IsFinite(width) || width <= 0)
                throw new InvalidOperationException(
                    $"Category '{model.Categories[c]}' needs a positive width.");
            double total = 0;
            foreach (var series in model.Series)
            {
                if (series?.Values is null)
                    throw new InvalidOperationException("Mekko series must contain a value collection.");
                // A series shorter than the category list, or a null cell, contributes 0.
                double value = c < series.Values.Count ? series.Values[c] ?? 0 : 0;
                if (!IsFinite(value) || value < 0)
                    throw new InvalidOperationException(
                        "Mekko charts currently support finite, non-negative values only.");
                total += value;
            }
            // The small tolerance rejects a category whose series are all zero.
            if (total <= 1e-12)
                throw new InvalidOperationException(
                    $"Category '{model.Categories[c]}' must have a positive total.");
        }
    }

    public static double WidthShare(ChartModel model, int category)
    {
        double total = 0;
        foreach (double? w in model.MekkoWidths)
            total += w ?? 0;
        if (total <= 1e-12)
            throw new InvalidOperationException("Mekko widths must have a positive total.");
        // Widths 1 and 3 give category 1 a share of 3 / 4 = 0.75.
        return (model.MekkoWidths[category] ?? 0) / total;
    }

    public static double HeightPercent(ChartModel model, int series, int category)
    {
        double total = 0;
        foreach (var item in model.Series)
            total += category < item.Values.Count ? item.Values[category] ?? 0 : 0;
        if (total <= 1e-12)
            throw new InvalidOperationException("Mekko category values must have a positive total.");
        double value = category < model.Series[series].Values.Count
            ? model.Series[series].Values[category] ?? 0 : 0;
        // Values 2 and 6 in one category give the first series 2 / 8 * 100 = 25.
        return value / total * 100d;
    }

    static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
