/*
 * Builds a label placement that centres a label box of a given size inside a rectangular segment.
 * Segments or labels with a zero or negative dimension are rejected with an exception.
 */
using System;

namespace Bririto.Addin.Rendering
{
    public static class SegmentLabelPlanner
    {
        public static SegmentLabelIntent Centred(double segmentLeft, double segmentTop, double segmentWidth, double segmentHeight, double labelWidth, double labelHeight)
        {
            if (segmentWidth <= 0d || segmentHeight <= 0d)
            {
                throw new ArgumentOutOfRangeException("segmentWidth", "Segment dimensions must be positive.");
            }
            if (labelWidth <= 0d || labelHeight <= 0d)
            {
                throw new ArgumentOutOfRangeException("labelWidth", "Label dimensions must be positive.");
            }
            // The anchor is the segment centre, and the desired position is the label's top-left
            // corner. For example, segment 0,0,100,40 with a 30×10 label gives anchor 50,20 and
            // desired 35,15.
            double centreX = segmentLeft + segmentWidth / 2d;
            double centreY = segmentTop + segmentHeight / 2d;
            return new SegmentLabelIntent
            {
                AnchorX = centreX,
                AnchorY = centreY,
                DesiredX = centreX - labelWidth / 2d,
                DesiredY = centreY - labelHeight / 2d,
                Width = labelWidth,
                Height = labelHeight
            };
        }
    }
}
