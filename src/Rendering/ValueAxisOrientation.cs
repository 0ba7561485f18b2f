/*
 * Computes pixel positions for value-axis charts so the same layout works whether the value axis
 * runs normally or reversed. IsReversed decides the mode from the model. Every other method takes
 * that flag and either mirrors a coordinate across the plot or swaps which side gets the
 * annotation lanes, outside-label room and category gutter. Column charts measure values up from
 * the bottom, or down from the top when reversed; bar charts measure from the left, or from the
 * right when reversed.
 */
using System;
using Bririto.Addin.Model;

namespace Bririto.Addin.Rendering
{
    public static class ValueAxisOrientation
    {
        private const double LanePitch = 18.0;
        private const double LaneInset = 13.0;

        public static bool Supports(BriritoChartType type)
        {
            return type == BriritoChartType.ClusteredColumn
                || type == BriritoChartType.StackedColumn
                || type == BriritoChartType.Bar
                || type == BriritoChartType.StackedBar
                || type == BriritoChartType.WaterfallUp
                || type == BriritoChartType.WaterfallDown;
        }

        /// <summary>
        /// Reversal applies only when the model exists, asks for it, and has one of the types
        /// Supports accepts; every other type ignores the flag.
        /// </summary>
        public static bool IsReversed(ChartModel model)
        {
            return model != null && model.ReverseValueAxis && Supports(model.Type);
        }

        /// <summary>
        /// Example: value 25, axisMin 0, axisRange 100, plotTop 10, plotBottom 210 gives travel 50,
        /// so y is 160 normally and 60 reversed. A zero range puts every value at the baseline
        /// edge.
        /// </summary>
        public static double ColumnY(double value, double axisMin, double axisRange,
                                     double plotTop, double plotBottom, bool reversed)
        {
            var plotHeight = plotBottom - plotTop;
            var travel = axisRange == 0.0 ? 0.0 : (value - axisMin) / axisRange * plotHeight;
            return reversed ? plotTop + travel : plotBottom - travel;
        }

        public static double BarX(double value, double axisMin, double axisRange,
                                  double plotLeft, double plotWidth, bool reversed)
        {
            var travel = axisRange == 0.0 ? 0.0 : (value - axisMin) / axisRange * plotWidth;
            return reversed ? plotLeft + plotWidth - travel : plotLeft + travel;
        }

        /// <summary>
        /// When reversed, annotation lanes and outside labels grow toward the bottom, so the top
        /// keeps only the category gutter; ColumnPlotBottom makes the matching swap.
        /// </summary>
        public static double ColumnPlotTop(double top, double legendTopHeight,
                                           double annotationLaneHeight, double labelRoom,
                                           double categoryGutter, bool reversed)
        {
            return top + legendTopHeight + (reversed
                ? categoryGutter
                : annotationLaneHeight + labelRoom);
        }

        public static double ColumnPlotBottom(double top, double height, double legendBottomHeight,
                                              double annotationLaneHeight, double labelRoom,
                                              double categoryGutter, bool reversed)
        {
            return top + height - legendBottomHeight - (reversed
                ? annotationLaneHeight + labelRoom
                : categoryGutter);
        }

        public static double BarPlotLeft(double left, double categoryGutter, double labelRoom, bool reversed)
        {
            return left + (reversed ? labelRoom : categoryGutter);
        }

        public static double OutsideLabelTop(double valueEnd, double labelHeight, bool reversed)
        {
            return reversed ? valueEnd + 0.5 : valueEnd - labelHeight - 0.5;
        }

        public static double OutsideLabelLeft(double valueEnd, double labelWidth, bool reversed)
        {
            return reversed ? valueEnd - labelWidth - 3.0 : valueEnd + 3.0;
        }

        /// <summary>
        /// Lane 0 sits 13 px inside the legend edge and each further lane is 18 px farther in;
        /// reversed lanes count up from the bottom instead of down from the top.
        /// </summary>
        public static double AnnotationLaneY(double top, double height, double legendTopHeight,
                                             double legendBottomHeight, int lane, bool reversed)
        {
            return reversed
                ? top + height - legendBottomHeight - LaneInset - lane * LanePitch
                : top + legendTopHeight + LaneInset + lane * LanePitch;
        }

        /// <summary>
        /// Text sits above its line normally and 2 px below it when reversed, so it stays clear of
        /// the line it labels.
        /// </summary>
        public static double AnnotationTextTop(double lineY, double textHeight, bool reversed)
        {
            return reversed ? lineY + 2.0 : lineY - textHeight;
        }

        public static double CategoryLabelTop(double plotTop, double plotBottom, double labelHeight, bool reversed)
        {
            return reversed ? plotTop - labelHeight - 2.0 : plotBottom + 2.0;
        }

        /// <summary>
        /// Reversed bars grow from the right, so category labels move to the right of the plot with
        /// a 4 px gap.
        /// </summary>
        public static double CategoryLabelLeft(double left, double plotLeft, double plotWidth, bool reversed)
        {
            return reversed ? plotLeft + plotWidth + 4.0 : left;
        }
    }
}
