/*
 * Resolves where segment labels sit for each chart type and stores the choice on the model.
 * Allowed gives the position names a chart type accepts, and Normalize maps any other value to
 * Middle. Get prefers the chart-wide SegmentLabelPosition and otherwise uses the first non-blank
 * position in the SegmentLabelPositions list, while Set writes only the chart-wide value and
 * clears that list. Feature and TryParseFeature build and read "vlabel:category:series" keys, and
 * the Delete, Insert and Move methods renumber list entries when categories or series change.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bririto.Addin.Model;

public static class SegmentLabelPositionRules
{
    public const string Middle = "Middle";
    public const string Left = "Left";
    public const string Right = "Right";
    public const string Top = "Top";
    public const string Bottom = "Bottom";
    public const string Up = "Up";
    public const string Down = "Down";

    static readonly IReadOnlyList<string> VerticalPositions = [Middle, Left, Right];
    static readonly IReadOnlyList<string> HorizontalPositions = [Middle, Top, Bottom];
    static readonly IReadOnlyList<string> PointPositions = [Right, Left, Up, Down, Top];
    static readonly IReadOnlyList<string> NoPositions = [];

    /// <summary>
    /// Chart types not listed here accept no positions, so Get returns Middle for them and Set
    /// leaves the model unchanged.
    /// </summary>
    public static IReadOnlyList<string> Allowed(BriritoChartType type) => type switch
    {
        BriritoChartType.ClusteredColumn or BriritoChartType.StackedColumn
            or BriritoChartType.WaterfallUp or BriritoChartType.WaterfallDown => VerticalPositions,
        BriritoChartType.Bar or BriritoChartType.StackedBar => HorizontalPositions,
        BriritoChartType.Scatter or BriritoChartType.Bubble => PointPositions,
        _ => NoPositions,
    };

    public static string Get(ChartModel model, int category, int series)
    {
        if (model is null) return Middle;
        if (!string.IsNullOrWhiteSpace(model.SegmentLabelPosition))
            return Normalize(model.Type, model.SegmentLabelPosition);
        // When no chart-wide value is set, the first list entry with a non-blank position applies,
        // whatever its category and series.
        var item = model.SegmentLabelPositions?.FirstOrDefault(value =>
            !string.IsNullOrWhiteSpace(value?.Position));
        return Normalize(model.Type, item?.Position);
    }

    public static void Set(ChartModel model, int category, int series, string position)
    {
        if (model is null || Allowed(model.Type).Count == 0) return;
        string normalized = Normalize(model.Type, position);
        // Middle is stored as null, and a position the chart type does not allow is normalized to
        // Middle and so is also stored as null.
        model.SegmentLabelPosition = normalized == Middle ? null : normalized;
        model.SegmentLabelPositions = null;
    }

    public static string Feature(int category, int series) =>
        "vlabel:" + category + ":" + series;

    public static bool TryParseFeature(string feature, out int category, out int series)
    {
        category = -1;
        series = -1;
        if (string.IsNullOrWhiteSpace(feature) || !feature.StartsWith("vlabel:", StringComparison.Ordinal))
            return false;
        var parts = feature.Split(':');
        // "vlabel:2:5" yields category 2 and series 5, while "vlabel:1:2:3", non-numeric parts and
        // negative indices return false.
        return parts.Length == 3
            && int.TryParse(parts[1], out category)
            && int.TryParse(parts[2], out series)
            && category >= 0 && series >= 0;
    }

    static string Normalize(BriritoChartType type, string? position)
    {
        var allowed = Allowed(type);
        if (allowed.Count == 0 || string.IsNullOrWhiteSpace(position)) return Middle;
        // Matching ignores case and returns the canonical spelling, so "top" on a Bar chart gives
        // "Top", while "Top" on a column chart gives Middle.
        return allowed.FirstOrDefault(value =>
            string.Equals(value, position, StringComparison.OrdinalIgnoreCase)) ?? Middle;
    }

    public static void DeleteSeries(ChartModel model, int deleted)
    {
        if (model?.SegmentLabelPositions is null) return;
        // Entries for the deleted series are dropped and later ones shift down one, the same way
        // DeleteCategory handles categories.
        model.SegmentLabelPositions.RemoveAll(item => item.Series == deleted);
        foreach (var item in model.SegmentLabelPositions)
            if (item.Series > deleted) item.Series -= 1;
        ClearEmpty(model);
    }

    public static void DeleteCategory(ChartModel model, int deleted)
    {
        if (model?.SegmentLabelPositions is null) return;
        model.SegmentLabelPositions.RemoveAll(item => item.Cat == deleted);
        foreach (var item in model.SegmentLabelPositions)
            if (item.Cat > deleted) item.Cat -= 1;
        ClearEmpty(model);
    }

    public static void InsertSeries(ChartModel model, int inserted)
    {
        if (model?.SegmentLabelPositions is null) return;
        foreach (var item in model.SegmentLabelPositions)
            if (item.Series >= inserted) item.Series += 1;
    }

    public static void InsertCategory(ChartModel model, int inserted)
    {
        if (model?.SegmentLabelPositions is null) return;
        foreach (var item in model.SegmentLabelPositions)
            if (item.Cat >= inserted) item.Cat += 1;
    }

    public static void MoveSeries(ChartModel model, int from, int to)
    {
        if (model?.SegmentLabelPositions is null) return;
        foreach (var item in model.SegmentLabelPositions)
            item.Series = ChartDataMutation.RemapIndex(item.Series, from, to);
    }

    public static void MoveCategory(ChartModel model, int from, int to)
    {
        if (model?.SegmentLabelPositions is null) return;
        foreach (var item in model.SegmentLabelPositions)
            item.Cat = ChartDataMutation.RemapIndex(item.Cat, from, to);
    }

    static void ClearEmpty(ChartModel model)
    {
        // Callers reach this only after checking that the list is not null.
        if (model.SegmentLabelPositions.Count == 0) model.SegmentLabelPositions = null;
    }
}
