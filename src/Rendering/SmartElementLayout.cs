/*
 * Pure geometry for small status graphics: Harvey ball, traffic light, rating glyphs, percent bar
 * and thermometer. Percentages are clamped to 0–100 and turned into sweep angles or fill lengths.
 * Boxes are split into equal cells whose centres place each light or glyph. Nothing here touches
 * drawing objects; SmartElementRenderer calls these methods for positions and sizes and then adds
 * shapes at them.
 */
using System;
using Bririto.Addin.Model;

namespace Bririto.Addin.Rendering
{
    public static class SmartElementLayout
    {
        /// <summary>
        /// Each glyph takes this share of the smaller of its cell width and the box height, so
        /// neighbouring glyphs do not touch.
        /// </summary>
        public const double EvaluationGlyphScale = 0.86;

        public static double ClampPercentage(double percentage)
        {
            // NaN is checked first because every comparison with NaN is false, so it would
            // otherwise pass through both range checks unchanged.
            if (double.IsNaN(percentage))
            {
                return 0d;
            }
            if (percentage < 0d)
            {
                return 0d;
            }
            if (percentage > 100d)
            {
                return 100d;
            }
            return percentage;
        }

        public static double SnapToQuarter(double percentage)
        {
            // Math.Round rounds midpoints to even. So 12.5 gives 0.5 and rounds to 0, 37.5 gives
            // 1.5 and rounds to 50, and 62.5 gives 2.5 and also rounds to 50.
            return Math.Round(ClampPercentage(percentage) / 25d) * 25d;
        }

        public static double HarveyBallRenderPercentage(double percentage, bool quartersOnly)
        {
            if (!quartersOnly)
            {
                return ClampPercentage(percentage);
            }
            return SnapToQuarter(percentage);
        }

        public static double HarveyBallSweepDegrees(double percentage)
        {
            // For example, 25 gives 90 degrees and 100 gives a full 360.
            return ClampPercentage(percentage) / 100d * 360d;
        }

        public static (double, double) DefaultSize(SmartElementType type)
        {
            switch (type)
            {
                case SmartElementType.HarveyBall:
                    return (60d, 60d);
                case SmartElementType.TrafficLight:
                    return (40d, 100d);
                case SmartElementType.Evaluation:
                    return (150d, 30d);
                case SmartElementType.PercentBar:
                    return (160d, 28d);
                case SmartElementType.Thermometer:
                    return (36d, 140d);
                // Any unlisted type falls back to the Harvey ball size.
                default:
                    return (60d, 60d);
            }
        }

        /// <summary>Centre X, centre Y and diameter of the three lights.</summary>
        public static (double, double, double)[] TrafficLightPositions(double left, double top, double width, double height, bool horizontal)
        {
            (double, double, double)[] positions = new (double, double, double)[3];
            if (horizontal)
            {
                // The box is split into three equal cells across its width. The diameter is capped
                // by the height and by width/3.6, which leaves a gap between lights. For example,
                // 120×40 gives cells 40 wide, diameter min(40, 33.3) = 33.3, and centres at
                // left+20, left+60 and left+100.
                double diameter = Math.Min(height, width / 3.6);
                double cell = width / 3d;
                double centreY = top + height / 2d;
                for (int i = 0; i < 3; i++)
                {
                    double centreX = left + cell * i + cell / 2d;
                    positions[i] = (centreX, centreY, diameter);
                }
            }
            else
            {
                // The vertical layout mirrors this down the height; index 0 is the top light.
                double diameter = Math.Min(width, height / 3.6);
                double cell = height / 3d;
                double centreX = left + width / 2d;
                for (int i = 0; i < 3; i++)
                {
                    double centreY = top + cell * i + cell / 2d;
                    positions[i] = (centreX, centreY, diameter);
                }
            }
            return positions;
        }

        public static double[] EvaluationStarCenters(double left, double width, int stageCount)
        {
            // A zero or negative count is treated as one cell, so the division below never uses
            // zero.
            stageCount = Math.Max(1, stageCount);
            double[] centres = new double[stageCount];
            double cell = width / stageCount;
            for (int i = 0; i < stageCount; i++)
            {
                centres[i] = left + cell * i + cell / 2d;
            }
            return centres;
        }

        public static bool EvaluationStarFilled(int index, int filledStages)
        {
            // A negative filled count fills nothing, and a count above the number of stages fills
            // them all.
            return index < Math.Max(0, filledStages);
        }

        public static double EvaluationGlyphSize(double width, double height, int stageCount)
        {
            int stages = Math.Max(1, stageCount);
            // For example, width 150, height 30 and 5 stages give min(30, 30) × 0.86 = 25.8.
            // Negative sizes count as zero.
            return Math.Min(Math.Max(0d, height), Math.Max(0d, width) / stages) * EvaluationGlyphScale;
        }

        /// <summary>Left, top and size of the glyph at the given index.</summary>
        public static (double, double, double) EvaluationGlyphSlot(double left, double top, double width, double height, int stageCount, int index)
        {
            int stages = Math.Max(1, stageCount);
            double size = EvaluationGlyphSize(width, height, stages);
            double cell = Math.Max(0d, width) / stages;
            // An out-of-range index is clamped to the first or last slot instead of being placed
            // outside the box.
            int slot = index < 0 ? 0 : index > stages - 1 ? stages - 1 : index;
            double centreX = left + cell * slot + cell / 2d;
            double centreY = top + Math.Max(0d, height) / 2d;
            // Returns the glyph's top-left corner, centred in its cell. With a 150×30 box and 5
            // stages, index 0 is centred at left+15, so it sits at left+2.1, top+2.1 with size
            // 25.8.
            return (centreX - size / 2d, centreY - size / 2d, size);
        }

        public static double PercentBarFillWidth(double trackWidth, double percentage)
        {
            // For example, a track of 160 at 40% gives 64; a negative track length gives zero.
            return Math.Max(0d, trackWidth) * ClampPercentage(percentage) / 100d;
        }

        public static double ThermometerFillHeight(double tubeHeight, double percentage)
        {
            return Math.Max(0d, tubeHeight) * ClampPercentage(percentage) / 100d;
        }

        /// <summary>Splits a fill level into the part inside the bulb and the part inside the stem.</summary>
        public static (double, double) ThermometerFillSplit(double fillLevel, double bulbDiameter, double stemHeight)
        {
            // Fill rises from the bottom. The bulb takes up to its diameter first, and the rest
            // goes to the stem, capped at the stem height. For example, level 50 with bulb 36 and
            // stem 104 gives (36, 14).
            double bulb = Math.Max(0d, bulbDiameter);
            double level = Math.Max(0d, fillLevel);
            double bulbFill = Math.Min(level, bulb);
            double stemFill = Math.Min(Math.Max(0d, level - bulbFill), Math.Max(0d, stemHeight));
            return (bulbFill, stemFill);
        }

        public static (double width, double height) ResolveTrafficLightBoxSize(double width, double height, SmartElementOrientation orientation)
        {
            bool horizontal = orientation == SmartElementOrientation.Horizontal;
            bool wide = width >= height;
            // Width and height are swapped when the box's shape disagrees with the orientation, so
            // a horizontal light given 40×100 becomes 100×40. A square box counts as wide.
            if (horizontal != wide)
            {
                return (height, width);
            }
            return (width, height);
        }

        public static (double width, double height) ResolveEvaluationBoxSize(double height, int stageCount)
        {
            // The box is one square per stage, each as tall as the height: height 30 with 5 stages
            // gives 150×30. Heights below 1 are raised to 1.
            double size = Math.Max(1d, height);
            double stages = Math.Max(1, stageCount);
            return (size * stages, size);
        }
    }
}
