/*
 * Defines the fixed lists of sidebar commands, grouped into presentation, position, size, chart
 * and smart-element sections. Each command carries a tag, a display label and an icon key. Entries
 * built from an enum use the enum member's name for both the tag and the icon key, so the tag
 * matches a member of ShapePositionOperation, ShapeSizeOperation, BriritoChartType or
 * SmartElementType. Entries with no enum member, such as Save, Duplicate and Resize, use literal
 * strings instead.
 */
using System.Collections.Generic;

namespace Bririto.Addin.Model {
    /// <summary>
    /// Immutable description of one button: it has no setters, so all three values are fixed at
    /// construction.
    /// </summary>
    public sealed class SidebarCommand {
        public SidebarCommand(string tag, string label, string iconKey) {
            Tag = tag;
            Label = label;
            IconKey = iconKey;
        }

        public string Tag { get; }
        public string Label { get; }
        public string IconKey { get; }
    }

    public static class SidebarCommandCatalog {
        /// <summary>
        /// The four factory helpers differ only in the enum they accept. ToString on an enum member
        /// gives its name, for example "AlignLeft", which is used for both the tag and the icon
        /// key.
        /// </summary>
        private static SidebarCommand Command(ShapePositionOperation operation, string label) {
            return new SidebarCommand(operation.ToString(), label, operation.ToString());
        }

        private static SidebarCommand Command(ShapeSizeOperation operation, string label) {
            return new SidebarCommand(operation.ToString(), label, operation.ToString());
        }

        private static SidebarCommand Chart(BriritoChartType type, string label) {
            return new SidebarCommand(type.ToString(), label, type.ToString());
        }

        private static SidebarCommand Element(SmartElementType type, string label) {
            return new SidebarCommand(type.ToString(), label, type.ToString());
        }

        /// <summary>
        /// Each list is built once when the class is initialized and shared by every caller. The
        /// arrays are exposed as read-only lists, so entries keep the order in which they are
        /// written here.
        /// </summary>
        public static IReadOnlyList<SidebarCommand> Presentation { get; } = new[] {
            new SidebarCommand("Save", "Save Presentation", "Save"),
            new SidebarCommand("SaveSelected", "Save Selected Slides", "SaveSelected"),
            new SidebarCommand("Email", "Email Presentation", "Email"),
            new SidebarCommand("EmailSelected", "Email Selected Slides", "EmailSelected")
        };

        /// <summary>
        /// Duplicate sits in the position list but is not a ShapePositionOperation member, so its
        /// tag is a literal string.
        /// </summary>
        public static IReadOnlyList<SidebarCommand> Position { get; } = new[] {
            Command(ShapePositionOperation.AlignLeft, "Align Left"),
            Command(ShapePositionOperation.AlignRight, "Align Right"),
            Command(ShapePositionOperation.AlignTop, "Align Top"),
            Command(ShapePositionOperation.AlignBottom, "Align Bottom"),
            Command(ShapePositionOperation.AlignCenter, "Align Centre"),
            Command(ShapePositionOperation.AlignMiddle, "Align Middle"),
            Command(ShapePositionOperation.DistributeHorizontal, "Distribute Horizontally"),
            Command(ShapePositionOperation.DistributeVertical, "Distribute Vertically"),
            Command(ShapePositionOperation.DockLeft, "Dock Left"),
            Command(ShapePositionOperation.DockRight, "Dock Right"),
            Command(ShapePositionOperation.DockUp, "Dock Up"),
            Command(ShapePositionOperation.DockDown, "Dock Down"),
            Command(ShapePositionOperation.Swap, "Swap"),
            new SidebarCommand("Duplicate", "Duplicate", "Duplicate")
        };

        /// <summary>
        /// Resize is not a ShapeSizeOperation member, so it is built from literal strings like
        /// Duplicate.
        /// </summary>
        public static IReadOnlyList<SidebarCommand> Size { get; } = new[] {
            Command(ShapeSizeOperation.MatchWidth, "Match Width"),
            Command(ShapeSizeOperation.MatchHeight, "Match Height"),
            Command(ShapeSizeOperation.MatchBoth, "Match Width and Height"),
            Command(ShapeSizeOperation.StretchLeft, "Stretch Left"),
            Command(ShapeSizeOperation.StretchRight, "Stretch Right"),
            Command(ShapeSizeOperation.StretchUp, "Stretch Up"),
            Command(ShapeSizeOperation.StretchDown, "Stretch Down"),
            Command(ShapeSizeOperation.FillLeft, "Fill Left"),
            Command(ShapeSizeOperation.FillRight, "Fill Right"),
            Command(ShapeSizeOperation.FillUp, "Fill Up"),
            Command(ShapeSizeOperation.FillDown, "Fill Down"),
            new SidebarCommand("Resize", "Resize by Percentage", "Resize")
        };

        /// <summary>
        /// Labels can differ from member names, for example Gantt is shown as "Gantt / Timeline";
        /// Tag, not Label, carries the member name.
        /// </summary>
        public static IReadOnlyList<SidebarCommand> Charts { get; } = new[] {
            Chart(BriritoChartType.ClusteredColumn, "Clustered Column"),
            Chart(BriritoChartType.StackedColumn, "Stacked Column"),
            Chart(BriritoChartType.Bar, "Bar"),
            Chart(BriritoChartType.StackedBar, "Stacked Bar"),
            Chart(BriritoChartType.WaterfallUp, "Waterfall Up"),
            Chart(BriritoChartType.WaterfallDown, "Waterfall Down"),
            Chart(BriritoChartType.Line, "Line"),
            Chart(BriritoChartType.StackedArea, "Stacked Area"),
            Chart(BriritoChartType.Pie, "Pie"),
            Chart(BriritoChartType.Donut, "Donut"),
            Chart(BriritoChartType.Scatter, "Scatter"),
            Chart(BriritoChartType.Bubble, "Bubble"),
            Chart(BriritoChartType.Gantt, "Gantt / Timeline"),
            Chart(BriritoChartType.Combination, "Combination"),
            Chart(BriritoChartType.Mekko, "Mekko / Marimekko")
        };

        /// <summary>
        /// Smart elements follow the same pattern: the tag and icon key are SmartElementType member
        /// names.
        /// </summary>
        public static IReadOnlyList<SidebarCommand> SmartElements { get; } = new[] {
            Element(SmartElementType.HarveyBall, "Harvey Ball"),
            Element(SmartElementType.TrafficLight, "Traffic Light"),
            Element(SmartElementType.Evaluation, "Evaluation"),
            Element(SmartElementType.PercentBar, "Percent Bar"),
            Element(SmartElementType.Thermometer, "Thermometer")
        };
    }
}
