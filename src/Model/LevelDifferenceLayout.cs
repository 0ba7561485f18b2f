using System;
using System.Collections.Generic;

namespace Bririto.Addin.Model
{
    // The geometry of the level-difference arrow: the slots it may
    // stand at across the categories and bars, and where its label
    // goes around it.
    public static class LevelDifferenceLayout
    {
        // Sentinel for the chart model only: the chart's own rule
        // picks the slot.
        public const int AutomaticSlot = -1;

        // Gap between the arrow and its label.
        public const double LabelGap = 3;

        // The least strip width kept for the category captions.
        public const double CaptionReserveFloor = 52;

        // The strip width the captions need, given the widest caption
        // glyph: that width plus a 3 point gap plus a 4 point gutter,
        // never less than CaptionReserveFloor.
        public static double CaptionReserve(double referenceGlyphWidth)
        {
            if (double.IsNaN(referenceGlyphWidth)
                || double.IsInfinity(referenceGlyphWidth))
                return CaptionReserveFloor;
            // A glyph 50 wide needs 57. One 30 wide needs 37, which rises to the floor of 52. A
            // NaN or infinite width gives the floor.
            return Math.Max(
                CaptionReserveFloor,
                Math.Max(referenceGlyphWidth, 0) + 3 + 4);
        }

        // How many bars stand side by side in one category.
        public static int BarsPerCategory(ChartModel model)
        {
            if (model == null)
                return 1;
            if (StacksIntoOneBar(model.Type))
                return 1;
            // A model with no series list still counts one bar per category.
            return Math.Max(model.Series?.Count ?? 0, 1);
        }

        // Stacked, waterfall and mekko charts draw ONE bar per category
        // (the segments share it), however many series the chart
        // carries.
        private static bool StacksIntoOneBar(BriritoChartType type)
        {
            switch (type)
            {
                case BriritoChartType.StackedColumn:
                case BriritoChartType.StackedBar:
                case BriritoChartType.StackedArea:
                case BriritoChartType.WaterfallUp:
                case BriritoChartType.WaterfallDown:
                case BriritoChartType.Mekko:
                    return true;
                default:
                    return false;
            }
        }

        // How far the outer slots stand off the ends of the plot, as a
        // fraction of the plot width; never negative.
        public static double OuterStopClearanceFraction(
            int categoryCount,
            int barsPerCategory,
            double barWidthFraction)
        {
            if (categoryCount <= 0)
                return 0;
            double perCategory = Math.Max(barsPerCategory, 1);
            // With 4 categories, 2 bars each and a bar fraction of 0.8: 0.8 / 4 = 0.2, less 0.1,
            // gives 0.1, and divided by 4 gives 0.025. Bars narrow enough to leave a gap give a
            // negative result, which is clamped to 0.
            double stop = (barWidthFraction / (2 * perCategory)
                - (1 - barWidthFraction) / 2)
                / categoryCount;
            return Math.Max(0, stop);
        }

        // The same clearance in points of the available width, with the
        // clearance taken off both ends.
        public static double OuterStopReserve(
            double available,
            int categoryCount,
            int barsPerCategory,
            double barWidthFraction)
        {
            if (available <= 0)
                return 0;
            double clearance = OuterStopClearanceFraction(
                categoryCount, barsPerCategory, barWidthFraction);
            if (clearance <= 0)
                return 0;
            // The clearance is a fraction of the plot width, which is the available width less the
            // reserve at both ends. Solving r = c(a - 2r) gives r = ca / (1 + 2c). For 100 points
            // at 0.025 that is about 2.38.
            return clearance * available / (1 + 2 * clearance);
        }

        // How many slots the arrow can stand at: one before the first
        // category, and per category one over each bar and one for the
        // seam after it, the last of which is the right edge.
        public static int SlotCount(int categoryCount, int barsPerCategory)
        {
            if (categoryCount <= 0)
                return 0;
            // Three categories with 2 bars give 3 * 3 + 1 = 10 slots. Slot 0 is the left edge, 1
            // and 2 are bars, 3 is a seam, and slot 9 is the last category's seam, which serves as
            // the right edge.
            return categoryCount
                * (Math.Max(barsPerCategory, 1) + 1) + 1;
        }

        // The right-hand outer slot, taken when nothing valid was
        // chosen.
        public static int DefaultSlot(int slotCount)
        {
            return Math.Max(slotCount - 1, 0);
        }

        // A stored slot checked against the current count: one that is
        // negative or past the end falls back to the default slot
        // rather than clamping to the last one.
        public static int ResolveSlot(int stored, int slotCount)
        {
            // With no slots, 0 is returned even though no slot 0 exists.
            if (slotCount <= 0)
                return 0;
            return stored < 0 || stored >= slotCount
                ? DefaultSlot(slotCount)
                : stored;
        }

        // Every slot's position along the category axis, in order: the
        // left edge of the first category less half a bar, then per
        // category its bar centres and, between two categories, the
        // midpoint of the gap, and last the right edge of the last
        // category plus half a bar.
        public static IReadOnlyList<double> SlotPositions(
            IReadOnlyList<double> categoryLeft,
            IReadOnlyList<double> categoryRight,
            IReadOnlyList<IReadOnlyList<double>> barCentres,
            double barWidth)
        {
            if (categoryLeft == null)
                throw new ArgumentNullException(nameof(categoryLeft));
            if (categoryRight == null)
                throw new ArgumentNullException(nameof(categoryRight));
            if (barCentres == null)
                throw new ArgumentNullException(nameof(barCentres));
            int categories = categoryLeft.Count;
            if (categoryRight.Count != categories
                || barCentres.Count != categories)
                throw new ArgumentException(
                    "Every category needs both edges and its bar centres.",
                    nameof(barCentres));

            var positions = new List<double>();
            if (categories == 0)
                return positions;

            // The absolute value keeps the outer slots outside the categories even for a negative
            // width.
            double halfBar = Math.Abs(barWidth) / 2;
            positions.Add(categoryLeft[0] - halfBar);
            for (int c = 0; c < categories; c++)
            {
                var bars = barCentres[c];
                if (bars == null)
                    throw new ArgumentException(
                        "Every category needs its bar centres.",
                        nameof(barCentres));
                for (int b = 0; b < bars.Count; b++)
                    positions.Add(bars[b]);
                // The seam between two categories sits midway in the
                // gap between them.
                if (c < categories - 1)
                    positions.Add(
                        (categoryRight[c] + categoryLeft[c + 1]) / 2);
            }
            // The list has as many entries as SlotCount only when every category lists the same
            // number of bar centres that count uses.
            positions.Add(categoryRight[categories - 1] + halfBar);
            return positions;
        }

        // What one slot stands at: the left or right edge, a bar of a
        // category, or the seam after a category. Returns false for a
        // slot outside the chart.
        public static bool TryDescribe(
            int slot,
            int categoryCount,
            int barsPerCategory,
            out LevelDifferenceSlotKind kind,
            out int category,
            out int bar)
        {
            kind = LevelDifferenceSlotKind.OuterLeft;
            category = -1;
            bar = -1;
            int perCategory = Math.Max(barsPerCategory, 1);
            int total = SlotCount(categoryCount, perCategory);
            if (categoryCount <= 0 || slot < 0 || slot >= total)
                return false;
            if (slot == 0)
                return true;
            // Checked before the division below, so the last category's seam reads as the right
            // edge, not as BetweenCategories.
            if (slot == total - 1)
            {
                kind = LevelDifferenceSlotKind.OuterRight;
                return true;
            }
            int i = slot - 1;
            // With 2 bars, slot 5 gives i = 4, which is category 1, bar 1; slot 6 gives i = 5,
            // which is within 2, the seam after category 1.
            category = i / (perCategory + 1);
            int within = i % (perCategory + 1);
            if (within < perCategory)
            {
                kind = LevelDifferenceSlotKind.Bar;
                bar = within;
                return true;
            }
            kind = LevelDifferenceSlotKind.BetweenCategories;
            return true;
        }

        // The words the panel shows for a slot.
        public static string SlotName(ChartModel model, int slot)
        {
            int count = model?.Categories?.Count ?? 0;
            int perCategory = BarsPerCategory(model);
            if (!TryDescribe(slot, count, perCategory,
                             out var kind, out int category, out int bar))
            {
                return "Off the chart";
            }
            switch (kind)
            {
                case LevelDifferenceSlotKind.OuterLeft:
                    return "Left of the chart";
                case LevelDifferenceSlotKind.OuterRight:
                    return "Right of the chart";
                case LevelDifferenceSlotKind.BetweenCategories:
                    return "Between " + CategoryName(model, category)
                        + " and " + CategoryName(model, category + 1);
            }
            string category_name = CategoryName(model, category);
            // Charts with one bar per category show only the category name.
            if (perCategory <= 1)
                return category_name;
            // The bar index is taken as the series index; a missing or blank series name falls
            // back to the category name alone.
            string series = bar >= 0 && bar < (model?.Series?.Count ?? 0)
                ? model.Series[bar]?.Name : null;
            return string.IsNullOrWhiteSpace(series)
                ? category_name
                : category_name + "  -  " + series;
        }

        // The words the panel shows for each side of the arrow.
        public static string SideName(LevelDifferenceLabelSide side)
        {
            switch (side)
            {
                case LevelDifferenceLabelSide.Up:
                    return "Above the arrow";
                case LevelDifferenceLabelSide.Left:
                    return "Left of the arrow";
                case LevelDifferenceLabelSide.Down:
                    return "Below the arrow";
                default:
                    return "Right of the arrow";
            }
        }

        // The order the sides are offered in, starting with the right.
        private static readonly LevelDifferenceLabelSide[] SideOrder =
        {
            LevelDifferenceLabelSide.Right,
            LevelDifferenceLabelSide.Up,
            LevelDifferenceLabelSide.Left,
            LevelDifferenceLabelSide.Down
        };

        public static IReadOnlyList<LevelDifferenceLabelSide> Sides
        {
            get { return SideOrder; }
        }

        // The centre of the label beside a vertical arrow at `arrowX`
        // running between `fromY` and `toY`.
        public static void LabelCentre(
            LevelDifferenceLabelSide side,
            double arrowX,
            double fromY,
            double toY,
            double labelWidth,
            double labelHeight,
            double gap,
            out double centreX,
            out double centreY)
        {
            LabelCentre(
                side, LevelDifferenceOrientation.Vertical,
                arrowX, fromY, toY, labelWidth, labelHeight, gap,
                out centreX, out centreY);
        }

        // The centre of the label for either arrow orientation: the
        // track is the arrow's own x (vertical) or y (horizontal) and
        // the two levels lie along the other axis. Up and Left step
        // toward the smaller level or the track's lesser side, Down and
        // Right toward the larger, each the gap plus half the label
        // away.
        public static void LabelCentre(
            LevelDifferenceLabelSide side,
            LevelDifferenceOrientation orientation,
            double arrowTrack,
            double fromLevel,
            double toLevel,
            double labelWidth,
            double labelHeight,
            double gap,
            out double centreX,
            out double centreY)
        {
            double low = Math.Min(fromLevel, toLevel);
            double high = Math.Max(fromLevel, toLevel);
            // The midpoint of from and to equals that of low and high.
            double mid = (fromLevel + toLevel) / 2;
            double halfWidth = Math.Max(labelWidth, 0) / 2;
            double halfHeight = Math.Max(labelHeight, 0) / 2;
            // Horizontal arrows swap the roles: Up and Down step off the track in y, while Left
            // and Right step past the levels in x.
            if (orientation == LevelDifferenceOrientation.Horizontal)
            {
                switch (side)
                {
                    case LevelDifferenceLabelSide.Up:
                        centreX = mid;
                        centreY = arrowTrack - gap - halfHeight;
                        return;
                    case LevelDifferenceLabelSide.Left:
                        centreX = low - gap - halfWidth;
                        centreY = arrowTrack;
                        return;
                    case LevelDifferenceLabelSide.Down:
                        centreX = mid;
                        centreY = arrowTrack + gap + halfHeight;
                        return;
                    default:
                        centreX = high + gap + halfWidth;
                        centreY = arrowTrack;
                        return;
                }
            }
            switch (side)
            {
                case LevelDifferenceLabelSide.Up:
                    centreX = arrowTrack;
                    centreY = low - gap - halfHeight;
                    return;
                case LevelDifferenceLabelSide.Left:
                    centreX = arrowTrack - gap - halfWidth;
                    centreY = mid;
                    return;
                case LevelDifferenceLabelSide.Down:
                    centreX = arrowTrack;
                    centreY = high + gap + halfHeight;
                    return;
                default:
                    centreX = arrowTrack + gap + halfWidth;
                    centreY = mid;
                    return;
            }
        }

        // The category's own name, or "Category n" when it has none.
        private static string CategoryName(ChartModel model, int category)
        {
            if (model?.Categories != null
                && category >= 0 && category < model.Categories.Count
                && !string.IsNullOrWhiteSpace(model.Categories[category]))
            {
                return model.Categories[category];
            }
            // Numbering starts at 1 for the reader, so category 0 reads as "Category 1".
            return "Category " + (category + 1).ToString();
        }
    }
}
