/*
 * Serializable records for the per-cell and per-series overrides of a chart, addressed by a
 * category index and a series index. There is also SeriesModel, which holds a series' values and
 * its combination and timeline fields, and TextStyle for formatting labels. Nothing here checks
 * indices against the chart, and the OnDeserializing hooks supply defaults for members missing
 * from stored data.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Bririto.Addin.Model
{
    [DataContract]
    public class CellColor
    {
        /// <summary>
        /// Category and series indices are stored as they are and are not checked against the chart
        /// here.
        /// </summary>
        [DataMember] public int Cat { get; set; }
        [DataMember] public int Series { get; set; }
        /// <summary>Hex "#RRGGBB".</summary>
        [DataMember] public string Color { get; set; }
    }

    [DataContract]
    public class WaterfallTotalMarker
    {
        /// <summary>
        /// Marks one cell by category and series and carries no other data.
        /// </summary>
        [DataMember] public int Cat { get; set; }
        [DataMember] public int Series { get; set; }
    }

    [DataContract]
    public class SegmentLabelPositionOverride
    {
        [DataMember] public int Cat { get; set; }
        [DataMember] public int Series { get; set; }
        /// <summary>
        /// Position is kept as a free string with no check here.
        /// </summary>
        [DataMember] public string Position { get; set; }
    }

    /// <summary>Per series value label colour.</summary>
    [DataContract]
    public class SegmentLabelSeriesStyle
    {
        [DataMember] public int Series { get; set; }
        [DataMember] public string Color { get; set; }
    }

    [DataContract]
    public class SeriesModel
    {
        [DataMember] public string Name { get; set; }
        /// <summary>
        /// Null entries are gaps. ChartFeatureRules.ConnectorDataIsSupported skips them when it
        /// looks for negative or non-finite values.
        /// </summary>
        [DataMember] public List<double?> Values { get; set; } = new List<double?>();

        // Combination chart fields.
        [DataMember] public SeriesChartRole ChartRole { get; set; }
        [DataMember] public SeriesValueAxis ValueAxis { get; set; }
        [DataMember] public string LineDashStyle { get; set; } = "Solid";
        [DataMember] public string MarkerType { get; set; } = "Circle";

        // Activity Timeline fields.
        [DataMember] public string Group { get; set; }
        [DataMember] public string Responsible { get; set; }
        [DataMember] public string Remark { get; set; }
        [DataMember] public string ActivityTextColor { get; set; }
        [DataMember] public string ResponsibleTextColor { get; set; }
        [DataMember] public string RemarkTextColor { get; set; }
        [DataMember] public bool SeparatorBelow { get; set; }

        /// <summary>
        /// Name, Values, ChartRole and ValueAxis are not assigned here, so members missing from
        /// stored data keep what the serializer gives them.
        /// </summary>
        [OnDeserializing]
        void SetDefaults(StreamingContext c)
        {
            LineDashStyle = "Solid"; Group = null; MarkerType = "Circle";
            Responsible = null; Remark = null; SeparatorBelow = false;
            ActivityTextColor = null; ResponsibleTextColor = null; RemarkTextColor = null;
        }
    }

    [DataContract]
    public class TextStyle
    {
        [DataMember] public float Size { get; set; }
        /// <summary>Hex colour "#RRGGBB" or null for the built-in default.</summary>
        [DataMember] public string Color { get; set; }
        [DataMember] public bool Bold { get; set; }
        // Decimals -1 = automatic.
        [DataMember] public int Decimals { get; set; } = -1;
        [DataMember] public string Suffix { get; set; }
        [DataMember] public string Prefix { get; set; }
        [DataMember] public int Exponent { get; set; }

        /// <summary>
        /// Restoring Decimals to -1 here keeps automatic rounding for stored styles that lack the
        /// member.
        /// </summary>
        [OnDeserializing]
        void SetDefaults(StreamingContext c)
        {
            Size = 0f; Color = null; Bold = false; Decimals = -1;
            Suffix = null; Prefix = null; Exponent = 0;
        }
    }

    [DataContract]
    public class LabelStyleOverride
    {
        /// <summary>Series value meaning "every series".</summary>
        public const int AllSeries = -1;

        [DataMember] public int Cat { get; set; }
        /// <summary>Which series the override applies to; <see cref="AllSeries"/> applies it to every series
        /// in the category.</summary>
        [DataMember] public int Series { get; set; } = AllSeries;
        [DataMember] public float Size { get; set; }
        [DataMember] public string Color { get; set; }
        /// <summary>
        /// Nullable so that "no bold override" (null) can be told apart from an explicit false.
        /// </summary>
        [DataMember] public bool? Bold { get; set; }
        /// <summary>
        /// True when no size, no usable colour and no bold choice is set. Size 0 with Color " " and
        /// Bold null is empty, but Bold false is not, since false is a real choice.
        /// </summary>
        public bool IsEmpty => Size <= 0f && string.IsNullOrWhiteSpace(Color) && !Bold.HasValue;

        [OnDeserializing]
        void SetDefaults(StreamingContext c)
        {
            Cat = 0; Series = AllSeries; Size = 0f; Color = null; Bold = null;
        }
    }

    [DataContract]
    public class HiddenLabel
    {
        [DataMember] public ChartLabelFamily Family { get; set; }
        [DataMember] public int Cat { get; set; }
        /// <summary>
        /// Series defaults to -1, and the hook restores it along with the SegmentLabels family.
        /// </summary>
        [DataMember] public int Series { get; set; } = -1;

        [OnDeserializing]
        void SetDefaults(StreamingContext c)
        {
            Family = ChartLabelFamily.SegmentLabels; Cat = 0; Series = -1;
        }
    }
}
