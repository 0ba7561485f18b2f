/*
 * Stores per-series label colours as entries in the model's SegmentLabelSeriesStyles list, which
 * is set back to null when removals leave it empty. Get and Any read the list, and Set adds,
 * updates or removes an entry. DeleteSeries, InsertSeries and MoveSeries shift the stored series
 * indices so each colour stays with its series when the series list changes.
 */
using System.Collections.Generic;
using System.Linq;

namespace Bririto.Addin.Model;

public static class SegmentLabelColorRules
{
    public static string? Get(ChartModel model, int series)
    {
        if (model?.SegmentLabelSeriesStyles is null || series < 0) return null;
        var item = model.SegmentLabelSeriesStyles
            .FirstOrDefault(value => value is not null && value.Series == series);
        // The first matching entry wins, and a blank colour reads as no override.
        return string.IsNullOrWhiteSpace(item?.Color) ? null : item.Color;
    }

    public static bool Any(ChartModel model) =>
        model?.SegmentLabelSeriesStyles?.Any(item =>
            item is not null && !string.IsNullOrWhiteSpace(item.Color)) == true;

    public static void Set(ChartModel model, int series, string? color)
    {
        if (model is null || series < 0) return;
        if (string.IsNullOrWhiteSpace(color))
        {
            // A blank colour removes the entry for this series along with any null entries.
            model.SegmentLabelSeriesStyles?.RemoveAll(item => item is null || item.Series == series);
            ClearEmpty(model);
            return;
        }
        model.SegmentLabelSeriesStyles ??= new List<SegmentLabelSeriesStyle>();
        var item = model.SegmentLabelSeriesStyles.FirstOrDefault(value => value is not null && value.Series == series);
        if (item is null)
        {
            item = new SegmentLabelSeriesStyle { Series = series };
            model.SegmentLabelSeriesStyles.Add(item);
        }
        // The colour is stored trimmed, and an existing entry for the series is updated in place.
        item.Color = color.Trim();
    }

    public static void ClearAll(ChartModel model)
    {
        if (model is null) return;
        model.SegmentLabelSeriesStyles = null;
    }

    public static void DeleteSeries(ChartModel model, int deleted)
    {
        if (model?.SegmentLabelSeriesStyles is null) return;
        model.SegmentLabelSeriesStyles.RemoveAll(item => item is null || item.Series == deleted);
        // Entries after the deleted series move down one, so entries for 0, 1 and 3 with series 1
        // deleted leave 0 and 2.
        foreach (var item in model.SegmentLabelSeriesStyles)
            if (item.Series > deleted) item.Series -= 1;
        ClearEmpty(model);
    }

    public static void InsertSeries(ChartModel model, int inserted)
    {
        if (model?.SegmentLabelSeriesStyles is null) return;
        // Entries at or after the insertion point move up, so inserting at 1 turns 1 and 3 into 2
        // and 4.
        foreach (var item in model.SegmentLabelSeriesStyles)
            if (item.Series >= inserted) item.Series += 1;
    }

    public static void MoveSeries(ChartModel model, int from, int to)
    {
        if (model?.SegmentLabelSeriesStyles is null) return;
        foreach (var item in model.SegmentLabelSeriesStyles)
            item.Series = ChartDataMutation.RemapIndex(item.Series, from, to);
    }

    static void ClearEmpty(ChartModel model)
    {
        if (model.SegmentLabelSeriesStyles is { Count: 0 })
            model.SegmentLabelSeriesStyles = null;
    }
}
