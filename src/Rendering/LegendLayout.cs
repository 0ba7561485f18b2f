using System;
using System.Collections.Generic;
using System.Linq;

namespace Bririto.Addin.Rendering
{
    /// <summary>
    /// Where one legend entry's key swatch and text are drawn.
    /// </summary>
    public sealed class LegendItemLayout
    {
        public double X { get; set; }
        public double KeyY { get; set; }
        public double KeySize { get; set; }
        public double TextX { get; set; }
        public double TextY { get; set; }
        public double TextWidth { get; set; }
        public double RowHeight { get; set; }
        public int Row { get; set; }
    }

    /// <summary>
    /// The arranged legend entries together with the row count and the size of the block they occupy.
    /// </summary>
    public sealed class LegendBlockLayout
    {
        public LegendBlockLayout(IReadOnlyList<LegendItemLayout> items, int rowCount, double width, double height)
        {
            Items = items ?? new List<LegendItemLayout>();
            RowCount = rowCount;
            Width = width;
            Height = height;
        }

        public IReadOnlyList<LegendItemLayout> Items { get; }
        public int RowCount { get; }
        public double Width { get; }
        public double Height { get; }
    }

    /// <summary>
    /// Pure layout arithmetic for chart legends: text measurement, name truncation to a pixel
    /// budget, and row packing of swatch + text entries into a fixed inset width.
    /// </summary>
    /// <remarks>
    /// <para>Entries keep their input order.</para>
    /// <para>Text width is estimated at <c>0.55</c> of the text size per glyph plus a fixed margin.</para>
    /// </remarks>
    public static class LegendLayout
    {
        private const double Epsilon = 1e-6;

        /// <summary>Glyph that replaces the cut end of a truncated name.</summary>
        public const string Ellipsis = "…";

        /// <summary>Estimated pixel width of <paramref name="text"/> at <paramref name="textSize"/>.</summary>
        public static double TextWidth(string text, double textSize)
        {
            // For example, 10 glyphs at text size 12 estimate to 10 × 12 × 0.55 + 8 = 74 px.
            return (text == null ? 0 : text.Length) * Math.Max(textSize, 0) * 0.55 + 8;
        }

        /// <summary>Side length of the legend's colour swatch.</summary>
        public static double KeySize(double textSize)
        {
            // Clamped to the range 7–14 px, so very small or very large text sizes still give a
            // usable swatch.
            return Math.Max(7, Math.Min(14, textSize * 0.9));
        }

        /// <summary>Height one legend row occupies: the swatch, or a line of text, whichever is taller.</summary>
        public static double RowHeight(double textSize)
        {
            // The text line is rounded up to whole pixels. For example, size 11 gives ceil(15.95)
            // = 16, which beats the 9.9 px swatch.
            return Math.Max(KeySize(textSize), Math.Ceiling(textSize * 1.45));
        }

        /// <summary>Horizontal gap between a swatch and its entry's text.</summary>
        public static double KeyGap(double textSize)
        {
            return Math.Max(3, textSize * 0.35);
        }

        /// <summary>Gap between two entries sharing a row.</summary>
        public static double ItemGap(double textSize)
        {
            return Math.Max(8, textSize * 0.8);
        }

        /// <summary>
        /// Widest text one entry may draw without its swatch being pushed past
        /// <paramref name="availableWidth"/>. Never narrower than the estimate for two glyphs;
        /// unbounded when no usable width is given.
        /// </summary>
        public static double MaxTextWidth(double textSize, double availableWidth)
        {
            // A missing, infinite or non-positive width means no limit. Callers treat infinity as
            // "never truncate".
            if (Double.IsInfinity(availableWidth) || Double.IsNaN(availableWidth) || availableWidth <= 0)
                return Double.PositiveInfinity;

            double byWidth = availableWidth - KeySize(textSize) - KeyGap(textSize);
            // The floor of a two-glyph estimate keeps room for at least one glyph plus the
            // ellipsis, even in tiny budgets.
            return Math.Max(TextWidth("ab", textSize), byWidth);
        }

        /// <summary>
        /// Shortens <paramref name="text"/> so it estimates to no more than
        /// <paramref name="maxWidth"/>, ending with <see cref="Ellipsis"/>. Text that already fits,
        /// or a non-positive text size, leaves the text unchanged; a budget too small for one glyph
        /// yields the ellipsis alone.
        /// </summary>
        public static string Truncate(string text, double textSize, double maxWidth)
        {
            if (string.IsNullOrEmpty(text))
                return text ?? string.Empty;
            if (Double.IsInfinity(maxWidth) || Double.IsNaN(maxWidth))
                return text;
            if (TextWidth(text, textSize) <= maxWidth + Epsilon)
                return text;

            // Glyphs that fit in the budget, ellipsis included.
            double perGlyph = Math.Max(textSize, 0) * 0.55;
            if (perGlyph <= 0)
                return text;
            // The 8 px margin from TextWidth is taken off first. The kept count includes the
            // ellipsis slot, so keep - 1 real glyphs remain. For example, a 40 px budget at size
            // 12 gives floor(32 / 6.6) = 4, which is three glyphs plus "…".
            int keep = (int)Math.Floor((maxWidth - 8) / perGlyph);
            if (keep <= 1)
                return Ellipsis;
            // This can be reached when the ellipsis budget allows every glyph; returning the text
            // avoids a Substring past its end.
            if (keep >= text.Length)
                return text;

            return text.Substring(0, keep - 1) + Ellipsis;
        }

        /// <summary>
        /// <see cref="Truncate(string, double, double)"/> with a caller-supplied <paramref name="width"/> measurement.
        /// The measurement is compared against the budget.
        /// </summary>
        public static string Truncate(string text, double textSize, double maxWidth, Func<string, double> width)
        {
            if (width == null)
                return Truncate(text, textSize, maxWidth);
            if (string.IsNullOrEmpty(text))
                return text ?? string.Empty;
            if (Double.IsInfinity(maxWidth) || Double.IsNaN(maxWidth))
                return text;
            if (Fits(text, maxWidth, width))
                return text;

            // Shortens one glyph at a time from the longest candidate, so it returns the longest
            // prefix that fits. The cost is linear in calls to the width function.
            for (int keep = text.Length - 1; keep >= 1; keep--)
            {
                string candidate = text.Substring(0, keep) + Ellipsis;
                if (Fits(candidate, maxWidth, width))
                    return candidate;
            }

            return Ellipsis;
        }

        private static bool Fits(string text, double maxWidth, Func<string, double> width)
        {
            // The caller's measurement decides alone, so text measured wider than the budget is
            // truncated even when the estimate would fit.
            return width(text) <= maxWidth + Epsilon;
        }

        /// <summary>Truncates every name to the text budget its entry gets in <paramref name="availableWidth"/>.</summary>
        public static IReadOnlyList<string> Fit(IReadOnlyList<string> names, double textSize, double availableWidth)
        {
            return Fit(names, textSize, availableWidth, null);
        }

        /// <summary><see cref="Fit(IReadOnlyList{string}, double, double)"/> with a caller-supplied width measurement.</summary>
        public static IReadOnlyList<string> Fit(IReadOnlyList<string> names, double textSize, double availableWidth,
                                                Func<string, double> width)
        {
            var fitted = new List<string>();
            if (names == null)
                return fitted;

            // Every name gets the same single-entry budget, even when several entries will share a
            // row.
            double maxWidth = MaxTextWidth(textSize, availableWidth);
            foreach (var name in names)
                fitted.Add(Truncate(name, textSize, maxWidth, width));

            return fitted;
        }

        /// <summary>
        /// The width of each entry's fitted name, estimated from its length.
        /// </summary>
        public static IReadOnlyList<double> FittedWidths(IReadOnlyList<string> names, double textSize, double availableWidth)
        {
            return FittedWidths(names, textSize, availableWidth, null);
        }

        /// <summary>
        /// The width of each entry's fitted name, measured by <paramref name="width"/> when given.
        /// </summary>
        public static IReadOnlyList<double> FittedWidths(IReadOnlyList<string> names, double textSize,
                                                         double availableWidth, Func<string, double> width)
        {
            var widths = new List<double>();
            foreach (var name in Fit(names, textSize, availableWidth, width))
                widths.Add(width == null ? TextWidth(name, textSize) : width(name));

            return widths;
        }

        /// <summary>Width of a whole row of entries, swatches and gaps included; zero for none.</summary>
        public static double TotalWidth(IReadOnlyList<double> textWidths, double textSize)
        {
            if (textWidths == null || textWidths.Count == 0)
                return 0;

            double keyBox = KeySize(textSize) + KeyGap(textSize);
            double itemGap = ItemGap(textSize);
            double total = 0;
            foreach (var textWidth in textWidths)
                total += keyBox + Math.Max(0, textWidth) + itemGap;

            // The last entry has no trailing gap, so the loop's final item gap is removed.
            return total - itemGap;
        }

        /// <summary>How many rows the entries pack into without exceeding <paramref name="availableWidth"/>.</summary>
        public static int RowCount(IReadOnlyList<double> textWidths, double textSize, double availableWidth)
        {
            if (textWidths == null || textWidths.Count == 0)
                return 0;

            List<List<int>> rows;
            List<double> widths;
            return Pack(textWidths, textSize, availableWidth, out rows, out widths);
        }

        /// <summary>Height the packed rows occupy, one legend row each; zero for no entries.</summary>
        public static double BlockHeight(IReadOnlyList<double> textWidths, double textSize, double availableWidth)
        {
            return RowCount(textWidths, textSize, availableWidth) * RowHeight(textSize);
        }

        /// <summary>How a legend block's rows sit against its available width.</summary>
        public static char Alignment(string position)
        {
            if (string.IsNullOrEmpty(position))
                return 'L';
            // Only the last character of the position string counts. Anything other than C or R
            // aligns left, including lower case after upper-casing.
            char cell = Char.ToUpperInvariant(position[position.Length - 1]);
            return cell == 'C' || cell == 'R' ? cell : 'L';
        }

        /// <summary>
        /// Lays the entries out in one horizontal row from <paramref name="startX"/>, each sized by
        /// its (already fitted) text width — a swatch, a gap, then the text, then a gap before the
        /// next entry.
        /// </summary>
        public static IReadOnlyList<LegendItemLayout> Horizontal(IReadOnlyList<double> textWidths, double textSize,
                                                                 double startX, double top)
        {
            // An infinite width never wraps, so every entry lands in row 0.
            return Arrange(textWidths, textSize, startX, top, Double.PositiveInfinity, "L").Items;
        }

        /// <summary>
        /// Arranges the entries into rows that fit <paramref name="availableWidth"/>, then places
        /// each row by <paramref name="position"/>'s alignment cell within that width.
        /// </summary>
        public static LegendBlockLayout Arrange(IReadOnlyList<double> textWidths, double textSize,
                                                double left, double top, double availableWidth,
                                                string position)
        {
            var items = new List<LegendItemLayout>();
            if (textWidths == null || textWidths.Count == 0)
                return new LegendBlockLayout(items, 0, 0, 0);

            List<List<int>> rows;
            List<double> widths;
            int rowCount = Pack(textWidths, textSize, availableWidth, out rows, out widths);

            double key = KeySize(textSize);
            double gap = KeyGap(textSize);
            double itemGap = ItemGap(textSize);
            double rowHeight = RowHeight(textSize);
            bool bounded = !Double.IsInfinity(availableWidth) && !Double.IsNaN(availableWidth) && availableWidth > 0;
            char alignment = Alignment(position);

            // Place entries into their original order regardless of how rows were filled.
            var placed = new LegendItemLayout[textWidths.Count];
            double maxRowWidth = 0;

            for (int row = 0; row < rows.Count; row++)
            {
                // Uses the clamped widths from Pack, so a row's width matches what is drawn.
                double rowWidth = RowWidth(rows[row], widths, key, gap, itemGap);
                maxRowWidth = Math.Max(maxRowWidth, rowWidth);

                double x = left;
                if (bounded && alignment == 'C')
                    x = left + (availableWidth - rowWidth) / 2;
                else if (bounded && alignment == 'R')
                    x = left + availableWidth - rowWidth;
                // A row wider than the available width would start left of the block. Pinning it
                // to the left edge lets it overflow on the right instead.
                if (bounded)
                    x = Math.Max(left, x);

                double rowTop = top + row * rowHeight;
                foreach (int entry in rows[row])
                {
                    placed[entry] = new LegendItemLayout
                    {
                        X = x,
                        KeyY = rowTop + (rowHeight - key) / 2,
                        KeySize = key,
                        TextX = x + key + gap,
                        TextY = rowTop,
                        TextWidth = widths[entry],
                        RowHeight = rowHeight,
                        Row = row
                    };
                    // The step matches the increment in Pack, so positions agree with the wrapping
                    // decision.
                    x += key + gap + widths[entry] + itemGap;
                }
            }

            items.AddRange(placed);
            // The block width is the widest row actually laid out, not the available width.
            return new LegendBlockLayout(items, rowCount, maxRowWidth, rowCount * rowHeight);
        }

        /// <summary>
        /// Splits entries across rows as evenly as possible: <c>RowSizes(n, r)</c> gives
        /// <c>ceil(n / r)</c> entries to each of the first rows and one fewer to the rest, so a
        /// wrapped legend reads as a clean block rather than one long row above a stray pair.
        /// </summary>
        public static IReadOnlyList<int> RowSizes(int entryCount, int rowCount)
        {
            var sizes = new List<int>();
            if (entryCount <= 0 || rowCount <= 0)
                return sizes;
            // Never more rows than entries, so no row is empty.
            if (rowCount > entryCount)
                rowCount = entryCount;

            int each = entryCount / rowCount;
            int extra = entryCount % rowCount;
            // For example, 7 entries in 3 rows gives each = 2 and extra = 1, so the sizes are 3,
            // 2, 2.
            for (int row = 0; row < rowCount; row++)
                sizes.Add(each + (row < extra ? 1 : 0));

            return sizes;
        }

        /// <summary>
        /// The smallest row count for which evenly split rows fit <paramref name="availableWidth"/>.
        /// Unlike a first-fit pack this keeps the rows balanced; an entry wider than the budget
        /// counts its clamped width.
        /// </summary>
        public static int BalancedRowCount(IReadOnlyList<double> textWidths, double textSize, double availableWidth)
        {
            if (textWidths == null || textWidths.Count == 0)
                return 0;

            int entries = textWidths.Count;
            var widths = ClampWidths(textWidths, textSize, availableWidth);
            // Counting stops short of one row per entry: if nothing smaller fits, every entry gets
            // its own row, whether or not it fits.
            for (int rowCount = 1; rowCount < entries; rowCount++)
            {
                if (RowSizesFit(widths, textSize, availableWidth, rowCount))
                    return rowCount;
            }

            return entries;
        }

        /// <summary>Height the evenly split rows occupy, one legend row each; zero for no entries.</summary>
        public static double BalancedHeight(IReadOnlyList<double> textWidths, double textSize, double availableWidth)
        {
            return BalancedRowCount(textWidths, textSize, availableWidth) * RowHeight(textSize);
        }

        /// <summary>
        /// Lays the entries out across as many rows as are needed for even ones that fit
        /// <paramref name="availableWidth"/>, each row placed by <paramref name="position"/>'s
        /// alignment cell. Entries keep their input order across rows, and rows are balanced
        /// rather than filled.
        /// </summary>
        public static LegendBlockLayout Reflow(IReadOnlyList<double> textWidths, double textSize,
                                               double left, double top, double availableWidth,
                                               string position)
        {
            var items = new List<LegendItemLayout>();
            if (textWidths == null || textWidths.Count == 0)
                return new LegendBlockLayout(items, 0, 0, 0);

            var widths = ClampWidths(textWidths, textSize, availableWidth);
            // Passes the raw widths; BalancedRowCount clamps them the same way, so the count
            // agrees with the widths used here.
            int rowCount = BalancedRowCount(textWidths, textSize, availableWidth);
            var shares = RowSizes(widths.Count, rowCount);

            double key = KeySize(textSize);
            double gap = KeyGap(textSize);
            double itemGap = ItemGap(textSize);
            double rowHeight = RowHeight(textSize);
            bool bounded = !Double.IsInfinity(availableWidth) && !Double.IsNaN(availableWidth) && availableWidth > 0;
            char alignment = Alignment(position);

            var placed = new LegendItemLayout[widths.Count];
            double maxRowWidth = 0;
            int entry = 0;

            for (int row = 0; row < shares.Count; row++)
            {
                var indices = new List<int>();
                // Entries are taken in sequence, so input order runs left to right and then down
                // the rows.
                for (int i = 0; i < shares[row]; i++)
                    indices.Add(entry++);

                double rowWidth = RowWidth(indices, widths, key, gap, itemGap);
                maxRowWidth = Math.Max(maxRowWidth, rowWidth);

                double x = left;
                if (bounded && alignment == 'C')
                    x = left + (availableWidth - rowWidth) / 2;
                else if (bounded && alignment == 'R')
                    x = left + availableWidth - rowWidth;
                if (bounded)
                    x = Math.Max(left, x);

                double rowTop = top + row * rowHeight;
                foreach (int index in indices)
                {
                    placed[index] = new LegendItemLayout
                    {
                        X = x,
                        KeyY = rowTop + (rowHeight - key) / 2,
                        KeySize = key,
                        TextX = x + key + gap,
                        TextY = rowTop,
                        TextWidth = widths[index],
                        RowHeight = rowHeight,
                        Row = row
                    };
                    x += key + gap + widths[index] + itemGap;
                }
            }

            items.AddRange(placed);
            return new LegendBlockLayout(items, shares.Count, maxRowWidth, shares.Count * rowHeight);
        }

        private static bool RowSizesFit(List<double> widths, double textSize, double availableWidth, int rowCount)
        {
            // An unbounded width always fits, so BalancedRowCount returns 1.
            if (Double.IsInfinity(availableWidth) || Double.IsNaN(availableWidth) || availableWidth <= 0)
                return true;

            double key = KeySize(textSize);
            double gap = KeyGap(textSize);
            double itemGap = ItemGap(textSize);
            int entry = 0;
            foreach (var share in RowSizes(widths.Count, rowCount))
            {
                double rowWidth = 0;
                for (int i = 0; i < share; i++)
                    rowWidth += key + gap + widths[entry++] + itemGap;
                if (share > 0)
                    rowWidth -= itemGap;

                // The epsilon lets a row exactly at the budget fit despite rounding.
                if (rowWidth > availableWidth + Epsilon)
                    return false;
            }

            return true;
        }

        private static List<double> ClampWidths(IReadOnlyList<double> textWidths, double textSize, double availableWidth)
        {
            double maxTextWidth = MaxTextWidth(textSize, availableWidth);
            var widths = new List<double>();
            foreach (var textWidth in textWidths)
            {
                double width = Math.Max(0, textWidth);
                // Negative widths become zero and over-wide text is capped at the single-entry
                // budget, matching Pack.
                widths.Add(width > maxTextWidth ? maxTextWidth : width);
            }

            return widths;
        }

        private static double RowWidth(List<int> indices, List<double> widths, double key, double gap, double itemGap)
        {
            double rowWidth = 0;
            foreach (int index in indices)
                rowWidth += key + gap + widths[index] + itemGap;
            return indices.Count == 0 ? 0 : rowWidth - itemGap;
        }

        private static int Pack(IReadOnlyList<double> textWidths, double textSize, double availableWidth,
                               out List<List<int>> rows, out List<double> widths)
        {
            rows = new List<List<int>>();
            widths = new List<double>();
            if (textWidths == null || textWidths.Count == 0)
                return 0;

            double key = KeySize(textSize);
            double gap = KeyGap(textSize);
            double itemGap = ItemGap(textSize);
            // An invalid or non-positive width becomes infinity, which disables wrapping.
            double width = !Double.IsInfinity(availableWidth) && !Double.IsNaN(availableWidth) && availableWidth > 0
                ? availableWidth
                : Double.PositiveInfinity;
            double maxTextWidth = MaxTextWidth(textSize, availableWidth);

            var current = new List<int>();
            double used = 0;
            for (int i = 0; i < textWidths.Count; i++)
            {
                double textWidth = Math.Max(0, textWidths[i]);
                if (textWidth > maxTextWidth)
                    textWidth = maxTextWidth;
                widths.Add(textWidth);

                double entryWidth = key + gap + textWidth;
                double increment = current.Count == 0 ? entryWidth : itemGap + entryWidth;

                // A row always takes at least one entry, so an entry wider than the budget still
                // gets a row of its own instead of looping.
                if (current.Count > 0 && used + increment > width + Epsilon)
                {
                    rows.Add(current);
                    current = new List<int>();
                    used = 0;
                    increment = entryWidth;
                }

                current.Add(i);
                used += increment;
            }

            // The last row is always added; inputs here are non-empty, so it holds at least one
            // entry.
            rows.Add(current);
            return rows.Count;
        }
    }
}
