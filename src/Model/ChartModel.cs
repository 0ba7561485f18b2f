/*
 * Holds one chart's complete settings as a DataContract object and converts it to and from JSON
 * text. ToJson writes every DataMember property with DataContractJsonSerializer. FromJson reads a
 * model back in three stages: SetDefaults first resets most properties to their initial values,
 * then the serializer fills in whatever the JSON holds, and finally Migrate converts older fields
 * (ShowCagr, DiffFrom/DiffTo, ValueLines) into their newer arrow and list forms. CreateDefault
 * builds a new model for a chart type, filled with sample categories, series and type-specific
 * options. FromJson returns null rather than throwing when the text is blank or cannot be read.
 */
namespace Bririto.Addin.Model {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using System.Text;

    /// <summary>
    /// Only members marked DataMember go into the JSON, so the constants and static methods below
    /// are not serialized. The property initializers take effect only when a model is built with
    /// new, as in CreateDefault.
    /// </summary>
    [DataContract]
    public class ChartModel {
        [DataMember] public int Version { get; set; } = 1;
        [DataMember] public BriritoChartType Type { get; set; }
        [DataMember] public List<string> Categories { get; set; } = new List<string>();
        [DataMember] public List<SeriesModel> Series { get; set; } = new List<SeriesModel>();
        [DataMember] public bool ShowValueLabels { get; set; } = true;
        [DataMember] public bool ShowTotals { get; set; } = true;
        [DataMember] public bool ShowCategoryLabels { get; set; } = true;
        [DataMember] public bool ShowLegend { get; set; } = true;
        /// <summary>
        /// A value of -1 means no legacy difference pair is set. Migrate converts a valid pair into
        /// TotalDifference and then puts both fields back to -1, so the conversion does not run
        /// again on a later load.
        /// </summary>
        [DataMember] public int DiffFrom { get; set; } = -1;
        [DataMember] public int DiffTo { get; set; } = -1;
        [DataMember] public int Decimals { get; set; }
        [DataMember] public bool ShowCagr { get; set; }
        /// <summary>
        /// These are the older plain line values. Migrate copies them into ValueLineAnnotations
        /// only when that list is null or empty, and leaves this list in place.
        /// </summary>
        [DataMember] public List<double> ValueLines { get; set; }
        [DataMember] public double AxisBreakAt { get; set; }
        [DataMember] public double AxisBreakScale { get; set; } = 0.15;
        [DataMember] public List<CagrArrow> CagrArrows { get; set; }
        [DataMember] public TextStyle VLabels { get; set; }
        [DataMember] public TextStyle CatLabels { get; set; }
        [DataMember] public TextStyle TotalLabels { get; set; }
        [DataMember] public TextStyle LegendLabels { get; set; }
        [DataMember] public string LegendPos { get; set; }
        [DataMember] public List<string> SeriesColors { get; set; }
        [DataMember] public bool ShowYAxis { get; set; }
        [DataMember] public AxisStyle YAxis { get; set; }
        [DataMember] public bool ShowXAxis { get; set; }
        [DataMember] public AxisStyle XAxis { get; set; }
        [DataMember] public List<CellColor> CellColors { get; set; }
        [DataMember] public double BarWidthPct { get; set; }
        [DataMember] public bool ShowAsPercent { get; set; }
        [DataMember] public bool ReverseValueAxis { get; set; }
        [DataMember] public bool WaterfallHorizontal { get; set; }
        [DataMember] public string SegmentLabelPosition { get; set; }
        [DataMember] public bool PieLabelsOutside { get; set; }
        [DataMember] public string PercentLabelMode { get; set; }
        [DataMember] public AxisStyle SecondaryAxis { get; set; }
        /// <summary>
        /// In the Mekko sample from CreateDefault the widths are 30, 25, 20 and 25, which add up to
        /// 100.
        /// </summary>
        [DataMember] public List<double?> MekkoWidths { get; set; }             // percent widths per category for Mekko charts
        [DataMember] public float GlobalTextSize { get; set; }
        [DataMember] public string ColorTheme { get; set; }
        [DataMember] public bool ShowChartOutline { get; set; }
        [DataMember] public string ChartOutlineColor { get; set; }
        [DataMember] public bool ShowGridlines { get; set; }
        [DataMember] public bool ShowSeriesConnectors { get; set; }
        [DataMember] public List<int> ConnectorSeriesIndices { get; set; }
        /// <summary>
        /// DefaultConnectorStyle builds a new instance on each call, so no two models share one
        /// connector style object.
        /// </summary>
        [DataMember] public GridlineStyle SeriesConnectorStyle { get; set; } = DefaultConnectorStyle();
        [DataMember] public LevelDifferenceArrow LevelDifference { get; set; }
        [DataMember] public List<LevelDifferenceArrow> LevelDifferences { get; set; }
        [DataMember] public TotalDifferenceArrow TotalDifference { get; set; }
        [DataMember] public List<ValueLineAnnotation> ValueLineAnnotations { get; set; }
        [DataMember] public List<TotalGrowthArrow> TotalGrowthArrows { get; set; }
        [DataMember] public List<WaterfallTotalMarker> WaterfallTotals { get; set; }
        [DataMember] public ChartNumberFormat NumberFormat { get; set; }
        /// <summary>
        /// Each model gets its own GridlineStyle instance here and again in SetDefaults, so edits
        /// to one model never reach another.
        /// </summary>
        [DataMember] public GridlineStyle Gridlines { get; set; } = new GridlineStyle();

        [DataMember] public GanttScaleOptions GanttScale { get; set; } = new GanttScaleOptions();
        [DataMember] public bool ShowGanttActivityColumn { get; set; } = true;
        [DataMember] public bool ShowGanttResponsibleColumn { get; set; }
        [DataMember] public bool ShowGanttRemarkColumn { get; set; }
        [DataMember] public GridlineStyle GanttRowSeparators { get; set; } = new GridlineStyle();
        [DataMember] public TextStyle GanttActivityLabels { get; set; }
        [DataMember] public TextStyle GanttResponsibleLabels { get; set; }
        [DataMember] public TextStyle GanttRemarkLabels { get; set; }
        [DataMember] public List<GanttMilestone> GanttMilestones { get; set; }
        [DataMember] public List<GanttBracket> GanttBrackets { get; set; }
        [DataMember] public List<GanttShade> GanttShades { get; set; }
        [DataMember] public List<GanttBar> GanttBars { get; set; }
        [DataMember] public List<SegmentLabelPositionOverride> SegmentLabelPositions { get; set; }
        [DataMember] public List<SegmentLabelSeriesStyle> SegmentLabelSeriesStyles { get; set; }
        [DataMember] public LegendFrame LegendBox { get; set; }
        [DataMember] public double LegendBoxWidthPct { get; set; }

        [DataMember] public List<SeriesBorder> SeriesBorders { get; set; }
        [DataMember] public List<SeriesBorder> CategoryBorders { get; set; }

        // Label flags
        [DataMember] public bool SegmentLabelResetPending { get; set; }
        [DataMember] public bool CategoryLabelResetPending { get; set; }
        [DataMember] public bool TotalLabelResetPending { get; set; }
        [DataMember] public bool LegendResetPending { get; set; }
        [DataMember] public bool YAxisResetPending { get; set; }
        [DataMember] public bool GridlineResetPending { get; set; }

        // Per-label formatting overrides
        [DataMember] public List<LabelStyleOverride> CategoryLabelStyles { get; set; }
        [DataMember] public List<LabelStyleOverride> TotalLabelStyles { get; set; }
        [DataMember] public List<LabelStyleOverride> SegmentLabelStyles { get; set; }

        [DataMember] public List<HiddenLabel> HiddenLabels { get; set; }

        /// <summary>
        /// Because each call returns a new object, callers can change the result without affecting
        /// other models or later defaults. Both the property initializer and SetDefaults use it.
        /// </summary>
        public static GridlineStyle DefaultConnectorStyle() =>
            new GridlineStyle { Color = ConnectorDefaultColor, LineWeight = ConnectorDefaultWeight, DashStyle = "Solid" };

        /// <summary>
        /// CreateDefault uses this as the legend box width for the StackedColumn and Bar samples,
        /// whose legend is placed at "TR".
        /// </summary>
        public const double VerticalLegendBoxWidthPct = 50;
        public const string ConnectorDefaultColor = "#999999";
        public const float ConnectorDefaultWeight = 0.8f;

        /// <summary>
        /// DataContractJsonSerializer creates objects without running constructors or property
        /// initializers, so every value the JSON omits would otherwise be false, 0 or null. This
        /// callback runs before any member is read and restores the same defaults the initializers
        /// give, for example ShowTotals true, AxisBreakScale 0.15 and DiffFrom/DiffTo -1. The JSON
        /// then overwrites whatever it contains. Version, Type, Categories, Series, ShowValueLabels
        /// and Decimals are not set here, so if they are missing from the JSON they stay at null,
        /// false or 0.
        /// </summary>
        [OnDeserializing]
        private void SetDefaults(StreamingContext context) {
            this.CellColors     = null;
            this.BarWidthPct    = 0.0;
            this.ShowAsPercent  = false;
            this.ReverseValueAxis = false;
            this.WaterfallHorizontal = false;
            this.PercentLabelMode = null;
            this.SegmentLabelPosition = null;
            this.PieLabelsOutside = false;
            this.SecondaryAxis = null;
            this.MekkoWidths = null;
            this.GlobalTextSize = 0f;
            this.ColorTheme = null;
            this.ShowChartOutline = false;
            this.ChartOutlineColor = null;
            this.ShowGridlines = false;
            this.ShowSeriesConnectors = false;
            this.ConnectorSeriesIndices = null;
            // This uses the factory, not a shared instance, so models loaded separately keep
            // separate connector styles.
            this.SeriesConnectorStyle = DefaultConnectorStyle();
            this.LevelDifference = null;
            this.LevelDifferences = null;
            this.TotalDifference = null;
            this.ValueLineAnnotations = null;
            this.TotalGrowthArrows = null;
            this.WaterfallTotals = null;
            this.Gridlines = new GridlineStyle();
            this.GanttScale = new GanttScaleOptions();
            this.NumberFormat = ChartNumberFormat.General;
            this.ShowGanttActivityColumn = true;
            this.ShowGanttResponsibleColumn = false;
            this.ShowGanttRemarkColumn = false;
            this.GanttRowSeparators = new GridlineStyle();
            this.GanttActivityLabels = null;
            this.GanttResponsibleLabels = null;
            this.GanttRemarkLabels = null;
            this.GanttMilestones = null;
            this.GanttBrackets = null;
            this.GanttShades = null;
            this.GanttBars = null;
            this.SegmentLabelPositions = null;
            this.SegmentLabelSeriesStyles = null;
            this.LegendBox          = null;
            this.LegendBoxWidthPct  = 0;
            this.SeriesBorders      = null;
            this.CategoryBorders    = null;
            this.CategoryLabelStyles = null;
            this.TotalLabelStyles    = null;
            this.SegmentLabelStyles  = null;
            this.HiddenLabels       = null;
            this.SegmentLabelResetPending  = false;
            this.CategoryLabelResetPending = false;
            this.TotalLabelResetPending    = false;
            this.LegendResetPending        = false;
            this.YAxisResetPending         = false;
            this.GridlineResetPending      = false;
            this.ShowTotals        = true;
            this.ShowCategoryLabels = true;
            this.ShowLegend        = true;
            this.ShowCagr          = false;
            this.ValueLines        = null;
            this.DiffFrom          = -1;
            this.DiffTo            = -1;
            this.AxisBreakAt       = 0.0;
            this.AxisBreakScale    = 0.15;
            this.CagrArrows        = null;
            this.VLabels           = null;
            this.CatLabels         = null;
            this.TotalLabels       = null;
            this.LegendLabels      = null;
            this.LegendPos         = null;
            this.SeriesColors      = null;
            this.ShowYAxis         = false;
            this.YAxis             = null;
            this.ShowXAxis         = false;
            this.XAxis             = null;
        }

        /// <summary>
        /// This runs only after every member has been read, so each check sees the final loaded
        /// values. The steps run in this order: CAGR, level differences, total difference, value
        /// lines, then scatter and bubble axes.
        /// </summary>
        [OnDeserialized]
        private void Migrate(StreamingContext context) {
            // Old CAGR-on single checkbox → new per-pair CagrArrows list (backward compat)
            if (ShowCagr) {
                // An arrow is added only when there is no CagrArrows list or it is empty. ToCat is
                // the last category index, clamped to at least 1. With 5 categories the arrow runs
                // from 0 to 4; with 1 or 0 categories ToCat becomes 1. If arrows already exist,
                // this block is skipped and ShowCagr stays true.
                if (CagrArrows == null || CagrArrows.Count == 0) {
                    CagrArrows = new List<CagrArrow> {
                        new CagrArrow {
                            SeriesIndex = -1,
                            FromCat     = 0,
                            ToCat       = Math.Max(Categories.Count - 1, 1),
                            Decimals    = 1
                        }
                    };
                    // Clearing the flag means the next save and load does not add the arrow a
                    // second time.
                    ShowCagr = false;
                }
            }
            // This hands the whole model to LevelDifferenceRules, after the CAGR step and before
            // the DiffFrom/DiffTo step.
            LevelDifferenceRules.Migrate(this);
            // Old DiffFrom/DiffTo double-list → new TotalDifference single arrow (backward compat)
            if (TotalDifference == null && DiffFrom >= 0 && DiffTo >= 0 && DiffFrom != DiffTo) {
                // A conversion happens only if both indices are 0 or greater and differ, and no
                // TotalDifference exists yet. For example, DiffFrom 1 and DiffTo 3 become an arrow
                // from category 1 to category 3 with 1 decimal. An existing TotalDifference takes
                // precedence, and in that case DiffFrom and DiffTo are left as they are.
                TotalDifference = new TotalDifferenceArrow {
                    FromCat   = DiffFrom,
                    ToCat     = DiffTo,
                    Decimals  = 1
                };
                DiffFrom = -1;
                DiffTo   = -1;
            }
            // Old ValueLines list → ValueLineAnnotations list (backward compat)
            if (ValueLineAnnotations == null || ValueLineAnnotations.Count == 0) {
                if (ValueLines != null && ValueLines.Count > 0) {
                    // Each stored value becomes one annotation that carries only that value. For
                    // example, ValueLines [10, 25] gives two annotations with Value 10 and Value
                    // 25. Because ValueLines is not cleared, the next load skips this step, since
                    // the annotation list is no longer empty.
                    ValueLineAnnotations = ValueLines
                        .Select(v => new ValueLineAnnotation { Value = v })
                        .ToList();
                }
            }
            // Scatter/Bubble axes live in YAxis/XAxis only — ensure they exist on legacy or programmatic models
            if (Type == BriritoChartType.Scatter || Type == BriritoChartType.Bubble) {
                // A missing axis is created and switched on. An axis that already exists is left
                // unchanged, including its ShowYAxis or ShowXAxis setting.
                if (YAxis == null) { ShowYAxis = true; YAxis = new AxisStyle(); }
                if (XAxis == null) { ShowXAxis = true; XAxis = new AxisStyle(); }
            }
        }

        /// <summary>
        /// A new serializer is built on each call. The stream's bytes are decoded as UTF-8, which
        /// is the encoding the serializer writes by default.
        /// </summary>
        public string ToJson() {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(ChartModel));
            using (MemoryStream ms = new MemoryStream()) {
                ser.WriteObject(ms, this);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Returns null for null, empty or whitespace-only text, and also when reading fails for
        /// any reason, including an exception thrown inside SetDefaults or Migrate. Callers must
        /// handle a null result instead of catching an exception.
        /// </summary>
        public static ChartModel FromJson(string json) {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(ChartModel));
                // The text is encoded back to UTF-8 bytes, the same encoding ToJson uses when
                // decoding, so a ToJson result read here gives back a model.
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json))) {
                    return (ChartModel)ser.ReadObject(ms);
                }
            }
            catch {
                return null;
            }
        }

        /// <summary>
        /// Starts from the property initializers, sets the text size to 14 and turns value labels
        /// off for the four column and bar types. The switch then fills in sample data and
        /// type-specific options. Series values line up by index with Categories.
        /// </summary>
        public static ChartModel CreateDefault(BriritoChartType type) {
            ChartModel model = new ChartModel { Type = type };
            model.GlobalTextSize = 14;
            // This check runs before the switch, so StackedColumn, Bar, ClusteredColumn and
            // StackedBar all start with value labels off, whatever their case sets afterwards.
            if (type == BriritoChartType.ClusteredColumn || type == BriritoChartType.StackedColumn ||
                type == BriritoChartType.Bar || type == BriritoChartType.StackedBar)
                model.ShowValueLabels = false;

            switch (type) {
                case BriritoChartType.WaterfallUp:
                    model.ShowLegend = false;
                    // The null in the last slot and the marker with Cat = 4, Series = 0 both refer
                    // to the "Total" category of the single series. The other four slots hold
                    // signed deltas: 12, 5, -3 and 7.
                    model.Categories = new List<string> { "Base", "Volume", "Price", "Cost", "Total" };
                    model.Series.Add(new SeriesModel {
                        Name   = "Delta",
                        Values = new List<double?> { 12, 5, -3, 7, null }
                    });
                    model.WaterfallTotals = new List<WaterfallTotalMarker> { new WaterfallTotalMarker { Cat = 4, Series = 0 } };
                    break;
                case BriritoChartType.WaterfallDown:
                    model.ShowLegend = false;
                    // This mirrors the WaterfallUp sample, but the total comes first: the null at
                    // index 0 and the marker with Cat = 0 both point at the "Total" category,
                    // followed by three deductions.
                    model.Categories = new List<string> { "Total", "Rent", "Wages", "Other" };
                    model.Series.Add(new SeriesModel {
                        Name   = "Deductions",
                        Values = new List<double?> { null, 12, 9, 6 }
                    });
                    model.WaterfallTotals = new List<WaterfallTotalMarker> { new WaterfallTotalMarker { Cat = 0, Series = 0 } };
                    break;
                case BriritoChartType.StackedColumn:
                    model.Categories = new List<string> { "2025", "2026", "2027" };
                    model.Series.Add(new SeriesModel { Name = "Series 1", Values = new List<double?> { 15, 22, 35 } });
                    model.Series.Add(new SeriesModel { Name = "Series 2", Values = new List<double?> { 5, 4, 7 } });
                    model.Series.Add(new SeriesModel { Name = "Series 3", Values = new List<double?> { 4, 5, 4 } });
                    model.ShowTotals = true;
                    model.ShowLegend = true;
                    model.LegendPos = "TR";
                    // This is set together with LegendPos "TR". The Bar case below uses the same
                    // pair.
                    model.LegendBoxWidthPct = VerticalLegendBoxWidthPct;
                    break;
                case BriritoChartType.Bar:
                    model.Categories = new List<string> { "2025", "2026", "2027" };
                    model.Series.Add(new SeriesModel { Name = "Series 1", Values = new List<double?> { 2, 3, 5 } });
                    model.Series.Add(new SeriesModel { Name = "Series 2", Values = new List<double?> { 4, 5, 7 } });
                    model.ShowLegend = true;
                    model.LegendPos = "TR";
                    model.LegendBoxWidthPct = VerticalLegendBoxWidthPct;
                    break;
                case BriritoChartType.ClusteredColumn:
                    model.Categories = new List<string> { "2025", "2026", "2027" };
                    model.Series.Add(new SeriesModel { Name = "Series 1", Values = new List<double?> { 4, 5, 7 } });
                    model.Series.Add(new SeriesModel { Name = "Series 2", Values = new List<double?> { 2, 3, 5 } });
                    break;
                // StackedBar and StackedArea share this sample. StackedBar also has value labels
                // off because of the check before the switch.
                case BriritoChartType.StackedBar:
                case BriritoChartType.StackedArea:
                    model.Categories = new List<string> { "Q1", "Q2", "Q3", "Q4" };
                    model.Series.Add(new SeriesModel { Name = "Series 1", Values = new List<double?> { 12, 17, 14, 20 } });
                    model.Series.Add(new SeriesModel { Name = "Series 2", Values = new List<double?> { 8, 11, 9, 13 } });
                    model.Series.Add(new SeriesModel { Name = "Series 3", Values = new List<double?> { 5, 6, 8, 7 } });
                    break;
                case BriritoChartType.Line:
                    // Line is the only sample that turns totals off. The other cases keep the
                    // initializer value of true.
                    model.ShowTotals      = false;
                    model.Categories      = new List<string> { "Q1", "Q2", "Q3", "Q4" };
                    model.Series.Add(new SeriesModel { Name = "Series 1", Values = new List<double?> { 12, 17, 14, 20 } });
                    model.Series.Add(new SeriesModel { Name = "Series 2", Values = new List<double?> { 8, 11, 9, 13 } });
                    break;
                case BriritoChartType.Area:
                    model.Categories = new List<string> { "Q1", "Q2", "Q3", "Q4" };
                    model.Series.Add(new SeriesModel { Name = "Series 1", Values = new List<double?> { 12, 17, 14, 20 } });
                    break;
                case BriritoChartType.Pie:
                case BriritoChartType.Donut:
                    // Pie and Donut share this sample: one series whose four values add up to 100,
                    // with the legend on and category labels off.
                    model.Categories        = new List<string> { "Alpha", "Beta", "Gamma", "Delta" };
                    model.Series.Add(new SeriesModel { Name = "Values", Values = new List<double?> { 35, 25, 20, 20 } });
                    model.ShowLegend = true;
                    model.ShowCategoryLabels = false;
                    break;
                case BriritoChartType.Scatter:
                    // Each series holds one point. Its two values line up with the "X" and "Y"
                    // categories, and the "Group" category is carried by the Group property
                    // instead of a value. The two axes are created here just as Migrate would
                    // create them on load.
                    model.Categories      = new List<string> { "X", "Y", "Group" };
                    model.Series.Add(new SeriesModel { Name = "P1", Values = new List<double?> { 1, 5 }, Group = "A" });
                    model.Series.Add(new SeriesModel { Name = "P2", Values = new List<double?> { 2, 3 }, Group = "A" });
                    model.Series.Add(new SeriesModel { Name = "P3", Values = new List<double?> { 3, 8 }, Group = "A" });
                    model.Series.Add(new SeriesModel { Name = "P4", Values = new List<double?> { 4, 6 }, Group = "B" });
                    model.Series.Add(new SeriesModel { Name = "P5", Values = new List<double?> { 5, 9 }, Group = "B" });
                    model.ShowLegend = true;
                    model.ShowYAxis  = true;
                    model.YAxis      = new AxisStyle();
                    model.ShowXAxis  = true;
                    model.XAxis      = new AxisStyle();
                    break;
                case BriritoChartType.Bubble:
                    // This follows the Scatter layout, but with a third value per point lined up
                    // with the "Size" category. For example, P3 is at 3, 8 with size 45.
                    model.Categories      = new List<string> { "X", "Y", "Size" };
                    model.Series.Add(new SeriesModel { Name = "P1", Values = new List<double?> { 1, 5, 30  }, Group = "A" });
                    model.Series.Add(new SeriesModel { Name = "P2", Values = new List<double?> { 2, 3, 12  }, Group = "A" });
                    model.Series.Add(new SeriesModel { Name = "P3", Values = new List<double?> { 3, 8, 45  }, Group = "B" });
                    model.Series.Add(new SeriesModel { Name = "P4", Values = new List<double?> { 4.5, 6, 22 }, Group = "B" });
                    model.ShowLegend = true;
                    model.ShowYAxis  = true;
                    model.YAxis      = new AxisStyle();
                    model.ShowXAxis  = true;
                    model.XAxis      = new AxisStyle();
                    break;
                case BriritoChartType.Gantt: {
                    model.Categories = new List<string> { "Start", "End" };
                    // The base date is the first day of the current month. Adding three months and
                    // subtracting one day gives the last day of the second following month, so the
                    // range covers three whole months.
                    DateTime baseDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                    DateTime rangeEnd = baseDate.AddMonths(3).AddDays(-1);
                    model.GanttScale.RangeStart = baseDate.ToOADate();
                    model.GanttScale.RangeEnd = rangeEnd.ToOADate();
                    // ToOADate returns a count of days as a double, so adding 20 moves the date 20
                    // days later. Planning therefore runs from the base date to base + 20, and
                    // Launch starts at base + 85, which is still inside the roughly 90-day range.
                    double bd = baseDate.ToOADate();

                    model.Series.Add(new SeriesModel { Name = "Planning", Values = new List<double?> { bd, bd + 20 } });
                    // Build and Testing have both values null, so they start with no dates. Launch
                    // has a start value but a null end.
                    model.Series.Add(new SeriesModel { Name = "Build",    Values = new List<double?> { null, null } });
                    model.Series.Add(new SeriesModel { Name = "Testing",  Values = new List<double?> { null, null } });
                    model.Series.Add(new SeriesModel { Name = "Launch",   Values = new List<double?> { bd + 85, null } });

                    // This colors one cell: category 0 (Start) of series 0 (Planning).
                    model.CellColors = new List<CellColor> {
                        new CellColor { Cat = 0, Series = 0, Color = "#000000" }
                    };
                    break;
                }
                // The two column series share the primary axis. Margin is a line on the secondary
                // axis, which has 0 decimals and a "%" suffix.
                case BriritoChartType.Combination:
                    model.Categories = new List<string> { "Q1", "Q2", "Q3", "Q4" };
                    model.Series.Add(new SeriesModel {
                        Name       = "Revenue",
                        Values     = new List<double?> { 12, 17, 14, 20 },
                        ChartRole  = SeriesChartRole.Column,
                        ValueAxis  = SeriesValueAxis.Primary
                    });
                    model.Series.Add(new SeriesModel {
                        Name       = "Cost",
                        Values     = new List<double?> { 8, 11, 9, 13 },
                        ChartRole  = SeriesChartRole.Column,
                        ValueAxis  = SeriesValueAxis.Primary
                    });
                    model.Series.Add(new SeriesModel {
                        Name       = "Margin",
                        Values     = new List<double?> { 33, 35, 36, 35 },
                        ChartRole  = SeriesChartRole.Line,
                        ValueAxis  = SeriesValueAxis.Secondary
                    });
                    model.ShowYAxis        = true;
                    model.YAxis            = new AxisStyle();
                    model.SecondaryAxis    = new AxisStyle { Decimals = 0, Suffix = "%" };
                    break;
                // Each category's three series values add up to 100; for example, North is 45 + 30
                // + 25. That matches the "%" suffix on the Y axis and the widths, which also add
                // up to 100.
                case BriritoChartType.Mekko:
                    model.Categories  = new List<string> { "North", "South", "East", "West" };
                    model.MekkoWidths = new List<double?> { 30, 25, 20, 25 };
                    model.Series.Add(new SeriesModel { Name = "Product A", Values = new List<double?> { 45, 35, 50, 40 } });
                    model.Series.Add(new SeriesModel { Name = "Product B", Values = new List<double?> { 30, 40, 25, 35 } });
                    model.Series.Add(new SeriesModel { Name = "Product C", Values = new List<double?> { 25, 25, 25, 25 } });
                    model.ShowYAxis = true;
                    model.YAxis     = new AxisStyle { Decimals = 0, Suffix = "%" };
                    break;
                // Any chart type without its own case gets this generic two-series sample over
                // four quarters.
                default:
                    model.Categories = new List<string> { "Q1", "Q2", "Q3", "Q4" };
                    model.Series.Add(new SeriesModel { Name = "Series 1", Values = new List<double?> { 12, 17, 14, 20 } });
                    model.Series.Add(new SeriesModel { Name = "Series 2", Values = new List<double?> { 8, 11, 9, 13 } });
                    break;
            }

            return model;
        }
    }
}
