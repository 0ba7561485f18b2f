namespace Bririto.Addin.Model
{
    // The names are the ribbon and sidebar tags (ToString and Enum.TryParse), so each name
    // stands alone. Saved charts store the number.
    public enum BriritoChartType
    {
        ClusteredColumn,
        StackedColumn,
        Bar,
        StackedBar,
        WaterfallUp,
        WaterfallDown,
        Line,
        // Stored only: ChartTypeAvailability blocks inserting it.
        Area,
        StackedArea,
        Pie,
        Donut,
        Scatter,
        Bubble,
        Gantt,
        Combination,
        Mekko
    }

    // A combination chart's series draws as one of these; Column is the new-series default.
    public enum SeriesChartRole
    {
        Column,
        Line,
        Bar
    }

    public enum SeriesValueAxis
    {
        Primary,
        Secondary
    }

    // General is the default for models saved without the member.
    public enum ChartNumberFormat
    {
        General,
        Percent
    }

    // Text on a chart that can be edited in place; ChartTextEdit tries the tag prefixes in this
    // order and falls back to Category.
    public enum ChartTextTarget
    {
        Category,
        SeriesName,
        CagrLabel,
        TotalGrowthLabel,
        YAxisTitle,
        XAxisTitle,
        ValueLineLabel,
        SegmentLabelValue,
        TotalLabelValue
    }

    // The order LabelFamilyReset lists the families in.
    public enum ChartLabelFamily
    {
        SegmentLabels,
        CategoryLabels,
        TotalLabels,
        Legend,
        YAxis,
        Gridlines
    }

    public enum LabelStyleFamily
    {
        SegmentLabels,
        CategoryLabels,
        TotalLabels
    }

    // What LegendPlacement.Decide asks the legend pass to do.
    public enum LegendSyncAction
    {
        Remove,
        None,
        Rebuild,
        TurnOff,
        Create
    }

    // The panel a clicked chart feature opens; ChartWide is the chart itself.
    public enum FeatureRoute
    {
        ChartWide,
        Cagr,
        CagrLabel,
        TotalGrowth,
        TotalGrowthLabel,
        SeriesConnector,
        ValueLine,
        ValueLineLabel,
        LevelDifference,
        LevelDifferenceLines,
        LevelDifferenceLabel,
        Gridlines,
        SegmentLabels,
        TotalLabels,
        CategoryLabels,
        Legend,
        LegendSwatch,
        YAxis,
        XAxis,
        DataElement,
        ChartOutline,
        GanttScale,
        GanttWeekend,
        GanttRow,
        GanttMilestone,
        GanttBracket,
        GanttShade,
        GanttBar,
        GanttSeparator,
        GanttActivityColumn,
        GanttResponsibleColumn,
        GanttRemarkColumn,
        ExplicitUnavailable
    }

    // Values of the int WaterfallLayoutItem.Kind: WaterfallLayout makes 0 a rise, 1 a fall and
    // 2 a total, and the renderer paints them as Palette.Increase, Decrease and Total.
    public static class WaterfallSegmentKind
    {
        public const int Rise = 0;
        public const int Fall = 1;
    }
}
