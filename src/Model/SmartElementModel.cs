/*
 * Holds the settings of one smart element and stores them as JSON through
 * DataContractJsonSerializer. One class carries the fields for every element type, and which
 * fields matter depends on Type. CreateDefault gives type-specific starting values, and ToJson and
 * FromJson convert the object to and from JSON. The OnDeserializing hook restores the defaults, so
 * JSON that lacks a member still yields a usable model.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Bririto.Addin.Model {
    [DataContract]
    public class SmartElementModel {
        /// <summary>
        /// These initializers apply only when the object is created with new. The data-contract
        /// serializer runs neither constructors nor initializers, which is why SetDefaults repeats
        /// the values.
        /// </summary>
        [DataMember] public int Version { get; set; } = 1;
        [DataMember] public SmartElementType Type { get; set; }
        [DataMember] public double Percentage { get; set; } = 50.0;
        [DataMember] public bool BorderVisible { get; set; } = true;
        [DataMember] public int BorderSize { get; set; } = 2;
        [DataMember] public string FillColor { get; set; } = "#4472C4";
        [DataMember] public string BorderColor { get; set; } = "#636363";
        [DataMember] public bool QuartersOnly { get; set; } = false;
        [DataMember] public TrafficLightState ActiveLight { get; set; } = TrafficLightState.Green;
        [DataMember] public SmartElementOrientation Orientation { get; set; } = SmartElementOrientation.Vertical;
        [DataMember] public string HousingColor { get; set; } = "#3B3B3B";
        [DataMember] public int StageCount { get; set; } = 5;
        [DataMember] public int FilledStages { get; set; } = 3;
        [DataMember] public EvaluationShape StageShape { get; set; } = EvaluationShape.Star;
        [DataMember] public PercentBarShape BarShape { get; set; } = PercentBarShape.Rounded;

        /// <summary>
        /// Runs before member values are read, so any member absent from the JSON keeps the value
        /// set here. Keep this list in step with the initializers above. Here Type is set to
        /// HarveyBall explicitly, while a model created with new gets the enum's default value.
        /// </summary>
        [OnDeserializing]
        private void SetDefaults(StreamingContext context) {
            Version = 1;
            Type = SmartElementType.HarveyBall;
            Percentage = 50.0;
            BorderVisible = true;
            BorderSize = 2;
            FillColor = "#4472C4";
            BorderColor = "#636363";
            QuartersOnly = false;
            ActiveLight = TrafficLightState.Green;
            Orientation = SmartElementOrientation.Vertical;
            HousingColor = "#3B3B3B";
            StageCount = 5;
            FilledStages = 3;
            StageShape = EvaluationShape.Star;
            BarShape = PercentBarShape.Rounded;
        }

        /// <summary>
        /// Writes UTF-8 JSON, the same encoding FromJson uses to read it back.
        /// </summary>
        public string ToJson() {
            var serializer = new DataContractJsonSerializer(typeof(SmartElementModel));
            using (MemoryStream ms = new MemoryStream()) {
                serializer.WriteObject(ms, this);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Returns null for null, empty or whitespace input and for any failure while reading, so
        /// callers must treat null as meaning no stored model.
        /// </summary>
        public static SmartElementModel FromJson(string json) {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try {
                var serializer = new DataContractJsonSerializer(typeof(SmartElementModel));
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json))) {
                    return (SmartElementModel)serializer.ReadObject(ms);
                }
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Starts from the property defaults and overrides only what differs for the given type; a
        /// type with no case keeps the plain defaults. For example, a HarveyBall starts at 25
        /// percent in quarter steps with matching fill and border colours, and a PercentBar is
        /// horizontal.
        /// </summary>
        public static SmartElementModel CreateDefault(SmartElementType type) {
            SmartElementModel model = new SmartElementModel { Type = type };
            switch (type) {
                case SmartElementType.HarveyBall:
                    model.Percentage = 25;
                    model.QuartersOnly = true;
                    model.FillColor = "#4472C4";
                    model.BorderColor = "#4472C4";
                    break;
                case SmartElementType.TrafficLight:
                    model.ActiveLight = TrafficLightState.Green;
                    model.Orientation = SmartElementOrientation.Vertical;
                    model.HousingColor = "#3B3B3B";
                    break;
                case SmartElementType.Evaluation:
                    model.StageCount = 5;
                    model.FilledStages = 3;
                    model.FillColor = "#22C55E";
                    model.StageShape = EvaluationShape.Star;
                    break;
                case SmartElementType.PercentBar:
                    model.Percentage = 50;
                    model.FillColor = "#4472C4";
                    model.BarShape = PercentBarShape.Rounded;
                    model.Orientation = SmartElementOrientation.Horizontal;
                    break;
                case SmartElementType.Thermometer:
                    model.Percentage = 50;
                    model.FillColor = "#C00000";
                    break;
            }
            return model;
        }
    }
}
