/*
 * Serializable annotation records: CAGR, total growth and level difference arrows, which share the
 * IGrowthArrow shape, plus value lines and total difference arrows. Their category and series
 * fields are checked against a chart model by the Valid methods in ChartFeatureRules. Every class
 * has an OnDeserializing hook that assigns the defaults for members absent from stored data,
 * because the serializer runs no initializers.
 */
using System.Runtime.Serialization;

namespace Bririto.Addin.Model
{
    [DataContract]
    public class CagrArrow : IGrowthArrow
    {
        /// <summary>
        /// -1 here is accepted by the same range test that ChartFeatureRules applies to total
        /// growth arrows.
        /// </summary>
        [DataMember] public int SeriesIndex { get; set; } = -1;
        [DataMember] public int FromCat { get; set; }
        /// <summary>
        /// The default pair of categories 0 and 1 passes ValidCategoryPair on any chart with at
        /// least two categories.
        /// </summary>
        [DataMember] public int ToCat { get; set; } = 1;
        /// <summary>
        /// -2 is one of the two special end series values that ValidEndSeries accepts besides real
        /// indices.
        /// </summary>
        [DataMember] public int FromSeries { get; set; } = -2;
        [DataMember] public int ToSeries { get; set; } = -2;
        [DataMember] public int Decimals { get; set; }
        [DataMember] public GrowthValueMode ValueMode { get; set; }
        [DataMember] public float TextSize { get; set; }
        [DataMember] public bool TextBold { get; set; } = true;
        [DataMember] public string TextColor { get; set; }
        [DataMember] public string ArrowColor { get; set; }
        [DataMember] public string LineColor { get; set; }
        [DataMember] public float LineWeight { get; set; } = 1.5f;
        /// <summary>
        /// Dash styles are stored as plain style names such as "Solid" or "Dash".
        /// </summary>
        [DataMember] public string LineDashStyle { get; set; } = "Solid";
        [DataMember] public string LabelFill { get; set; }
        [DataMember] public string LabelBorderColor { get; set; }
        [DataMember] public float LabelBorderWeight { get; set; }
        [DataMember] public string Label { get; set; }
        [DataMember] public string CaptionOverride { get; set; }
        [DataMember] public bool HideLabel { get; set; }
        [DataMember] public float LineHeightPct { get; set; }
        [DataMember] public int LineHeightLevel { get; set; }

        /// <summary>
        /// A new DataMember needs its default assigned here as well as in its initializer.
        /// Otherwise objects read from older stored data get the type's zero value for it, for
        /// example false for TextBold.
        /// </summary>
        [OnDeserializing]
        void SetDefaults(StreamingContext c)
        {
            SeriesIndex = -1; FromCat = 0; ToCat = 1; FromSeries = -2; ToSeries = -2; Decimals = 0; ValueMode = GrowthValueMode.Cagr;
            TextSize = 0f; TextColor = null; TextBold = true; ArrowColor = null; LineColor = null;
            LineWeight = 1.5f; LineDashStyle = "Solid"; LabelFill = null; LabelBorderColor = null; LabelBorderWeight = 0f;
            Label = null; CaptionOverride = null; HideLabel = false; LineHeightPct = 0f; LineHeightLevel = 0;
        }
    }

    [DataContract]
    public class TotalGrowthArrow : IGrowthArrow
    {
        /// <summary>
        /// -1 is the lowest SeriesIndex that Valid(TotalGrowthArrow) accepts. Values below it make
        /// the arrow invalid.
        /// </summary>
        [DataMember] public int SeriesIndex { get; set; } = -1;
        [DataMember] public int FromCat { get; set; }
        [DataMember] public int ToCat { get; set; } = 1;
        [DataMember] public int FromSeries { get; set; } = -2;
        [DataMember] public int ToSeries { get; set; } = -2;
        /// <summary>
        /// Unlike CagrArrow, this arrow starts in percent change mode with one decimal.
        /// </summary>
        [DataMember] public int Decimals { get; set; } = 1;
        [DataMember] public GrowthValueMode ValueMode { get; set; } = GrowthValueMode.PercentChange;
        [DataMember] public float TextSize { get; set; }
        [DataMember] public bool TextBold { get; set; } = true;
        [DataMember] public string TextColor { get; set; }
        [DataMember] public string ArrowColor { get; set; }
        [DataMember] public string LineColor { get; set; }
        [DataMember] public float LineWeight { get; set; } = 1f;
        [DataMember] public string LineDashStyle { get; set; } = "Solid";
        [DataMember] public string LabelFill { get; set; }
        [DataMember] public string LabelBorderColor { get; set; }
        [DataMember] public float LabelBorderWeight { get; set; }
        [DataMember] public string Label { get; set; }
        [DataMember] public string CaptionOverride { get; set; }
        [DataMember] public bool HideLabel { get; set; }
        [DataMember] public float LineHeightPct { get; set; }
        [DataMember] public int LineHeightLevel { get; set; }

        /// <summary>
        /// Mirrors the initializers so that a stored total growth arrow missing these members reads
        /// back in percent change mode, with bold text and a 1 pt solid line.
        /// </summary>
        [OnDeserializing]
        void SetDefaults(StreamingContext context)
        {
            SeriesIndex = -1; FromCat = 0; ToCat = 1; FromSeries = -2; ToSeries = -2; Decimals = 1; ValueMode = GrowthValueMode.PercentChange;
            TextSize = 0f; TextColor = null; TextBold = true; ArrowColor = null; LineColor = null;
            LineWeight = 1f; LineDashStyle = "Solid"; LabelFill = null; LabelBorderColor = null; LabelBorderWeight = 0f;
            Label = null; CaptionOverride = null; HideLabel = false; LineHeightPct = 0f; LineHeightLevel = 0;
        }
    }

    /// <summary>
    /// A line drawn at one data value, with an optional label. ChartFeatureRules.SupportsValueLines
    /// decides which charts allow it and turns it off for percent stacking.
    /// </summary>
    [DataContract]
    public class ValueLineAnnotation
    {
        [DataMember] public double Value { get; set; }
        [DataMember] public float LineWeight { get; set; } = 1f;
        [DataMember] public string LineColor { get; set; }
        [DataMember] public string DashStyle { get; set; } = "Dash";
        [DataMember] public float LabelSize { get; set; }
        [DataMember] public string LabelColor { get; set; }
        [DataMember] public bool LabelBold { get; set; }
        // Formatting around the value; LabelDecimals -1 = automatic rounding.
        [DataMember] public string Suffix { get; set; }
        [DataMember] public string Prefix { get; set; }
        [DataMember] public int LabelDecimals { get; set; } = -1;
        [DataMember] public bool LabelOnLeft { get; set; }
        [DataMember] public bool Arrowhead { get; set; }
        [DataMember] public bool HideLabel { get; set; }

        /// <summary>
        /// Restoring LabelDecimals to -1 here keeps automatic rounding for stored lines that lack
        /// the member, instead of rounding to 0 decimals.
        /// </summary>
        [OnDeserializing]
        void SetDefaults(StreamingContext context)
        {
            Value = 0; LineWeight = 1f; LineColor = null; DashStyle = "Dash"; LabelSize = 0f; LabelColor = null; LabelBold = false;
            Suffix = null; Prefix = null; LabelOnLeft = false; Arrowhead = false; LabelDecimals = -1; HideLabel = false;
        }
    }

    /// <summary>
    /// SeriesIndex defaults to 0 rather than -1, because Valid(LevelDifferenceArrow) requires a
    /// real series index in [0, series count).
    /// </summary>
    [DataContract]
    public class LevelDifferenceArrow : IGrowthArrow
    {
        [DataMember] public int SeriesIndex { get; set; }
        [DataMember] public int FromCat { get; set; }
        /// <summary>
        /// If ToCat is set equal to FromCat, the arrow stays valid only when its two end series
        /// resolve to different series.
        /// </summary>
        [DataMember] public int ToCat { get; set; } = 1;
        [DataMember] public int FromSeries { get; set; } = -2;
        [DataMember] public int ToSeries { get; set; } = -2;
        [DataMember] public int Decimals { get; set; }
        [DataMember] public GrowthValueMode ValueMode { get; set; } = GrowthValueMode.PercentChange;
        [DataMember] public float TextSize { get; set; }
        [DataMember] public bool TextBold { get; set; } = true;
        [DataMember] public string TextColor { get; set; }
        [DataMember] public string ArrowColor { get; set; }
        [DataMember] public string LineColor { get; set; }
        [DataMember] public float LineWeight { get; set; } = 0.75f;
        [DataMember] public string LineDashStyle { get; set; } = "Dash";
        [DataMember] public float ArrowWeight { get; set; } = 1f;
        [DataMember] public string ArrowDashStyle { get; set; } = "Solid";
        [DataMember] public float LinePositionPct { get; set; }
        [DataMember] public string Prefix { get; set; }
        [DataMember] public string Suffix { get; set; }
        [DataMember] public string LabelFill { get; set; }
        [DataMember] public string LabelBorderColor { get; set; }
        [DataMember] public float LabelBorderWeight { get; set; }
        [DataMember] public int ArrowSlot { get; set; } = -1;
        /// <summary>
        /// The hook sets Right for stored arrows that have no label side.
        /// </summary>
        [DataMember] public LevelDifferenceLabelSide LabelSide { get; set; }
        [DataMember] public bool HideLabel { get; set; }

        /// <summary>
        /// This hook is the only source of defaults for level arrows read from stored data. A
        /// member added to the class needs a line here too.
        /// </summary>
        [OnDeserializing]
        void SetDefaults(StreamingContext context)
        {
            SeriesIndex = 0; FromCat = 0; ToCat = 1; FromSeries = -2; ToSeries = -2; Decimals = 1; ValueMode = GrowthValueMode.PercentChange;
            TextSize = 0f; TextColor = null; TextBold = true; ArrowColor = null; LineColor = null;
            LinePositionPct = 0f;
            LineWeight = 0.75f; LineDashStyle = "Solid";
            ArrowWeight = 1f; ArrowDashStyle = "Solid";
            Prefix = null; Suffix = null; LabelFill = null; LabelBorderColor = null; LabelBorderWeight = 0f;
            ArrowSlot = -1; LabelSide = LevelDifferenceLabelSide.Right; HideLabel = false;
        }
    }

    /// <summary>
    /// Has no series fields and does not implement IGrowthArrow. Valid(TotalDifferenceArrow) checks
    /// only its two categories.
    /// </summary>
    [DataContract]
    public class TotalDifferenceArrow
    {
        [DataMember] public int FromCat { get; set; }
        [DataMember] public int ToCat { get; set; } = 1;
        [DataMember] public int Decimals { get; set; } = 1;
        /// <summary>
        /// Keeps the default pair (0, 1) and one decimal for stored arrows that lack these members.
        /// </summary>
        [OnDeserializing]
        void SetDefaults(StreamingContext context)
        {
            FromCat = 0; ToCat = 1; Decimals = 1;
        }
    }
}
