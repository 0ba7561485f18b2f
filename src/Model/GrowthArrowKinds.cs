namespace Bririto.Addin.Model
{
    // The arrow parts ChartDataMutation shifts when series and categories move.
    public interface IGrowthArrow
    {
        int SeriesIndex { get; set; }
        int FromSeries { get; set; }
        int ToSeries { get; set; }
        int FromCat { get; set; }
        int ToCat { get; set; }
    }

    public enum GrowthArrowEnd
    {
        Start,
        End
    }

    public enum GrowthArrowKind
    {
        Cagr,
        LevelDifference,
        TotalGrowth
    }

    // The order GrowthMath offers the modes in.
    public enum GrowthValueMode
    {
        Cagr,
        PercentChange,
        AbsoluteChange,
        AbsoluteThenPercent,
        PercentThenAbsolute,
        PercentOfBase
    }

    // Right is 0 and the default; shape roles store the side as 0 to 3.
    public enum LevelDifferenceLabelSide
    {
        Right,
        Up,
        Left,
        Down
    }

    public enum LevelDifferenceOrientation
    {
        Vertical,
        Horizontal
    }

    public enum LevelDifferenceSlotKind
    {
        OuterLeft,
        OuterRight,
        Bar,
        BetweenCategories
    }
}
