/*
 * Holds the resolved positions of a level-difference plot so layout code can read them back per
 * category and per bar row. The constructor sizes every array from the category and row counts,
 * SetCategory and SetBar fill them, and the accessors read them back. When a row index lies
 * outside 0..RowCount-1, the accessors fall back to category-wide values. SlotPositions passes the
 * category spans and bar end tracks to LevelDifferenceLayout.SlotPositions, and ToScreen maps
 * track and level onto x and y for the orientation.
 */
using System;
using System.Collections.Generic;

namespace Bririto.Addin.Model;

/// <summary>
/// Plot-area geometry passed to <see cref="LevelDifferenceLayout"/>.
/// </summary>
public sealed class LevelDifferencePlotGeometry
{
    /// <summary>
    /// Per-category values indexed by category; the bar arrays below are indexed [category, row],
    /// and unset entries stay 0 or false.
    /// </summary>
    readonly double[] _categoryStart;
    readonly double[] _categoryEnd;
    readonly double[] _categoryLevel;
    readonly double[] _categoryAnchor;
    readonly double[,] _barTrack;
    readonly double[,] _barLevel;
    readonly double[,] _barAnchor;
    readonly bool[,] _barDrawn;

    public LevelDifferencePlotGeometry(LevelDifferenceOrientation orientation, int categoryCount,
        int rowCount, int barsPerCategory, double barThickness)
    {
        // Zero counts are accepted and give empty arrays; only negative counts throw.
        if (categoryCount < 0) throw new ArgumentOutOfRangeException(nameof(categoryCount));
        if (rowCount < 0) throw new ArgumentOutOfRangeException(nameof(rowCount));
        Orientation       = orientation;
        CategoryCount     = categoryCount;
        RowCount          = rowCount;
        // A zero or negative bar count becomes 1, so SlotPositions always asks for at least one
        // end track per category; it is not checked against rowCount.
        BarsPerCategory   = Math.Max(barsPerCategory, 1);
        BarThickness      = barThickness;
        _categoryStart    = new double[categoryCount];
        _categoryEnd      = new double[categoryCount];
        _categoryLevel    = new double[categoryCount];
        _categoryAnchor   = new double[categoryCount];
        _barTrack         = new double[categoryCount, rowCount];
        _barLevel         = new double[categoryCount, rowCount];
        _barAnchor        = new double[categoryCount, rowCount];
        _barDrawn         = new bool[categoryCount, rowCount];
    }

    public LevelDifferenceOrientation Orientation { get; }
    public int CategoryCount { get; }
    public int RowCount { get; }
    public int BarsPerCategory { get; }
    public double BarThickness { get; }

    /// <summary>Sets the Category span and resolved category-label track and level.</summary>
    public void SetCategory(int category, double start, double end, double level, double anchor)
    {
        _categoryStart[category]  = start;
        _categoryEnd[category]    = end;
        _categoryLevel[category]  = level;
        _categoryAnchor[category] = anchor;
    }

    /// <summary>Sets one Bar end and its matching anchor.</summary>
    public void SetBar(int category, int row, double track, double level, double anchor, bool drawn)
    {
        _barTrack[category, row]  = track;
        _barLevel[category, row]  = level;
        _barAnchor[category, row] = anchor;
        _barDrawn[category, row]  = drawn;
    }

    public double CategoryStart(int category) => _categoryStart[category];
    public double CategoryEnd(int category) => _categoryEnd[category];

    /// <summary>
    /// An out-of-range row reads as not drawn instead of throwing, but an out-of-range category
    /// throws IndexOutOfRangeException from the array.
    /// </summary>
    public bool BarDrawn(int category, int row) =>
        row >= 0 && row < RowCount && _barDrawn[category, row];

    /// <summary>
    /// Outside the stored rows the track is the middle of the category span, so a span of 10 to 30
    /// gives 20.
    /// </summary>
    public double EndTrack(int category, int row) =>
        row >= 0 && row < RowCount ? _barTrack[category, row]
                                   : (_categoryStart[category] + _categoryEnd[category]) / 2.0;

    public double EndLevel(int category, int row) =>
        row >= 0 && row < RowCount ? _barLevel[category, row] : _categoryLevel[category];

    public double AnchorTrack(int category, int row) =>
        row >= 0 && row < RowCount ? _barAnchor[category, row] : _categoryAnchor[category];

    /// <summary>
    /// Calculates the slot positions from the Category spans and the Bar end tracks.
    /// </summary>
    public IReadOnlyList<double> SlotPositions()
    {
        var starts = new double[CategoryCount];
        var ends   = new double[CategoryCount];
        var extents = new IReadOnlyList<double>[CategoryCount];
        for (int category = 0; category < CategoryCount; category++)
        {
            starts[category] = _categoryStart[category];
            ends[category]   = _categoryEnd[category];
            var values = new double[BarsPerCategory];
            // When BarsPerCategory exceeds RowCount, the extra rows get the span midpoint through
            // EndTrack's fallback.
            for (int row = 0; row < BarsPerCategory; row++)
                values[row] = EndTrack(category, row);
            extents[category] = values;
        }
        return LevelDifferenceLayout.SlotPositions(starts, ends, extents, BarThickness);
    }

    /// <summary>Converts a track/level point to screen coordinates.</summary>
    public void ToScreen(double track, double level, out double x, out double y)
    {
        // Horizontal swaps the axes: track 50 and level 120 become x = 120, y = 50, while vertical
        // gives x = 50, y = 120.
        if (Orientation == LevelDifferenceOrientation.Horizontal) { x = level; y = track; }
        else { x = track; y = level; }
    }
}
