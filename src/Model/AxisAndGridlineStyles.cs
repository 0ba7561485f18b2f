/*
 * Two serializable style records, one for a value axis and one for gridlines. Each one resets its
 * members in an OnDeserializing hook to the same values its property initializers give, so stored
 * styles that lack a member still get the usual defaults.
 */
using System.Runtime.Serialization;

namespace Bririto.Addin.Model
{
    /// <summary>
    /// One reusable value axis style.
    /// </summary>
    [DataContract]
    public class AxisStyle
    {
        [DataMember] public bool Ticks { get; set; } = true;
        [DataMember] public double? Start { get; set; }
        [DataMember] public double? Step { get; set; }
        [DataMember] public int Decimals { get; set; }
        [DataMember] public string Suffix { get; set; }
        [DataMember] public float TextSize { get; set; }
        [DataMember] public string TextColor { get; set; }
        [DataMember] public bool TextBold { get; set; }
        [DataMember] public string Title { get; set; }
        [DataMember] public double? Max { get; set; }
        [DataMember] public bool HideNumbers { get; set; }

        /// <summary>
        /// DataContractSerializer builds the object without running constructors or property
        /// initializers, so this hook is what keeps Ticks true for stored axis styles with no Ticks
        /// member. Without it, Ticks would read back as false and the nullable bounds as null
        /// anyway.
        /// </summary>
        [OnDeserializing]
        void SetDefaults(StreamingContext c)
        {
            Ticks = true; Start = null; Step = null; Decimals = 0; Suffix = null;
            TextSize = 0f; TextColor = null; TextBold = false; Title = null; Max = null; HideNumbers = false;
        }
    }

    /// <summary>
    /// One reusable value gridline style.
    /// </summary>
    [DataContract]
    public class GridlineStyle
    {
        [DataMember] public string Color { get; set; } = "#000000";
        [DataMember] public float LineWeight { get; set; } = 0.75f;
        [DataMember] public string DashStyle { get; set; } = "Solid";
        /// <summary>
        /// Same reason as for the axis style: without this hook a gridline missing from stored data
        /// would come back with a null colour and dash style and a zero weight.
        /// </summary>
        [OnDeserializing] void SetDefaults(StreamingContext context)
        {
            Color = "#000000"; LineWeight = 0.75F; DashStyle = "Solid";
        }
    }
}
