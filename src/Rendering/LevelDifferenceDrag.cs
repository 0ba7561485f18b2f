using System;
using System.Collections.Generic;
using System.Globalization;
using Bririto.Addin.Model;
using Bririto.Addin.Services;

namespace Bririto.Addin.Rendering
{
    /// <summary>
    /// One place an arrow or its text can be dropped, with its screen position.
    /// </summary>
    public struct LevelDifferenceTarget
    {
        public LevelDifferenceTarget(int index, double x, double y)
        {
            Index = index;
            X = x;
            Y = y;
        }

        /// <summary>The slot or label side this candidate selects.</summary>
        public int Index { get; }
        public double X { get; }
        public double Y { get; }
    }

    /// <summary>
    /// Drag behaviour for level difference arrows: hit-test marks, role strings, finding the
    /// nearest drop target, and committing the choice as a slot or a text side.
    /// </summary>
    public static class LevelDifferenceDrag
    {
        public const string SlotRolePrefix = "leveldiff-slot:";
        public const string LabelSideRolePrefix = "leveldiff-label:";

        /// <summary>Cross-axis size of a drawn arrow mark, in pixels.</summary>
        public const double ArrowMarkPx = 5;

        /// <summary>
        /// The mark rectangle for a vertical arrow: <see cref="ArrowMarkPx"/> wide about
        /// <paramref name="centreX"/>, spanning between <paramref name="fromY"/> and <paramref name="toY"/>.
        /// </summary>
        public static ChartScreenBounds ArrowMark(double centreX, double fromY, double toY)
        {
            // Accepts fromY and toY in either order.
            return new ChartScreenBounds(
                centreX - ArrowMarkPx / 2,
                Math.Min(fromY, toY),
                centreX + ArrowMarkPx / 2,
                Math.Max(fromY, toY));
        }

        /// <summary>
        /// The mark for an arrow moved to <paramref name="target"/>: a vertical arrow keeps its
        /// vertical span at the target's x; a horizontal one keeps its horizontal span at the target's y.
        /// </summary>
        public static ChartScreenBounds ArrowMarkOn(ChartScreenBounds arrowBox, LevelDifferenceTarget target)
        {
            // Orientation comes from the box's aspect, so a square box is treated as vertical.
            if (!IsHorizontalArrow(arrowBox))
                return ArrowMark(target.X, arrowBox.Top, arrowBox.Bottom);
            return new ChartScreenBounds(
                Math.Min(arrowBox.Left, arrowBox.Right),
                target.Y - ArrowMarkPx / 2,
                Math.Max(arrowBox.Left, arrowBox.Right),
                target.Y + ArrowMarkPx / 2);
        }

        /// <summary>True when the arrow's pixel box is wider than it is tall, i.e. it reads as a horizontal level.</summary>
        public static bool IsHorizontalArrow(ChartScreenBounds arrowBox)
        {
            return Math.Abs(arrowBox.Right - arrowBox.Left) > Math.Abs(arrowBox.Bottom - arrowBox.Top);
        }

        /// <summary>
        /// Whether an arrow's pixel box extends at least one pixel in either direction.
        /// </summary>
        public static bool CanPreviewArrow(ChartScreenBounds arrowBox)
        {
            double extent = Math.Max(Math.Abs(arrowBox.Right - arrowBox.Left), Math.Abs(arrowBox.Bottom - arrowBox.Top));
            return extent >= 1d;
        }

        /// <summary>A rectangle centred on the given pixel position, for marking a text side's anchor.</summary>
        public static ChartScreenBounds TextMark(double centreX, double centreY, double width, double height)
        {
            return new ChartScreenBounds(
                centreX - Math.Abs(width) / 2,
                centreY - Math.Abs(height) / 2,
                centreX + Math.Abs(width) / 2,
                centreY + Math.Abs(height) / 2);
        }

        public static string SlotRole(int slot)
        {
            // Formatted with the invariant culture so the role round-trips through
            // TryParseSlotRole in any locale.
            return SlotRolePrefix + slot.ToString(CultureInfo.InvariantCulture);
        }

        public static string LabelSideRole(int arrow, LevelDifferenceLabelSide side)
        {
            // The format is prefix + arrow + ":" + side, and TryParseLabelSideRole expects exactly
            // two parts after the prefix.
            return LabelSideRolePrefix + arrow.ToString(CultureInfo.InvariantCulture)
                + ":" + ((int)side).ToString(CultureInfo.InvariantCulture);
        }

        public static bool TryParseSlotRole(string role, out int slot)
        {
            return TryParseIndexedRole(role, SlotRolePrefix, out slot);
        }

        /// <summary>
        /// Only a well-formed role with a side value from 0 to 3 parses.
        /// </summary>
        public static bool TryParseLabelSideRole(string role, out int arrow, out LevelDifferenceLabelSide side)
        {
            // Defaults are assigned first so the out values are defined on every failure path.
            arrow = -1;
            side = LevelDifferenceLabelSide.Right;

            if (string.IsNullOrEmpty(role) || !role.StartsWith(LabelSideRolePrefix, StringComparison.Ordinal))
                return false;

            var payload = role.Substring(LabelSideRolePrefix.Length).Split(':');
            if (payload.Length != 2)
                return false;

            if (!int.TryParse(payload[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out arrow) || arrow < 0)
                return false;

            int raw;
            if (!int.TryParse(payload[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out raw))
                return false;

            if (raw < 0 || raw > 3)
                return false;

            side = (LevelDifferenceLabelSide)raw;
            return true;
        }

        private static bool TryParseIndexedRole(string role, string prefix, out int index)
        {
            index = -1;
            if (string.IsNullOrEmpty(role) || !role.StartsWith(prefix, StringComparison.Ordinal))
                return false;
            // Negative indices are rejected so a parsed slot can be used as an index.
            return int.TryParse(role.Substring(prefix.Length), NumberStyles.Integer,
                       CultureInfo.InvariantCulture, out index)
                && index >= 0;
        }

        /// <summary>
        /// Nearest target to the cursor. With <paramref name="trackOnly"/> only one axis is
        /// measured: x when the targets run down the screen, otherwise y. Without it both axes count.
        /// </summary>
        public static bool TryNearest(IReadOnlyList<LevelDifferenceTarget> targets, double x, double y,
                                       bool trackOnly, out LevelDifferenceTarget nearest)
        {
            nearest = default(LevelDifferenceTarget);
            if (targets == null || targets.Count == 0)
                return false;

            // The measured axis is the one the targets spread along; across-track movement of the
            // cursor is ignored.
            bool runsDown = trackOnly && RunsDownTheScreen(targets);
            double best = double.MaxValue;
            bool found = false;
            for (int index = 0; index < targets.Count; index++)
            {
                var target = targets[index];
                double deltaX = runsDown ? 0 : target.X - x;
                double deltaY = trackOnly && !runsDown ? 0 : target.Y - y;
                double distance = deltaX * deltaX + deltaY * deltaY;
                // Written as !(distance >= best) so a NaN distance can still replace the first
                // pick. The first target always seeds the result, and ties keep the earlier
                // target.
                if (!found || !(distance >= best))
                {
                    best = distance;
                    nearest = target;
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Whether the targets spread further vertically than horizontally.
        /// </summary>
        public static bool RunsDownTheScreen(IReadOnlyList<LevelDifferenceTarget> targets)
        {
            if (targets == null || targets.Count < 2)
                return false;
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
            foreach (var target in targets)
            {
                minX = Math.Min(minX, target.X);
                maxX = Math.Max(maxX, target.X);
                minY = Math.Min(minY, target.Y);
                maxY = Math.Max(maxY, target.Y);
            }
            // Equal spreads, and fewer than two targets, count as horizontal.
            return (maxY - minY) > (maxX - minX);
        }

        /// <summary>
        /// Commits the nearest slot, measured along one axis, to the dragged arrow and resets its
        /// line position.
        /// </summary>
        public static bool TryCommitSlot(LevelDifferenceArrow arrow, IReadOnlyList<LevelDifferenceTarget> targets,
                                          double x, double y, int slotCount)
        {
            if (arrow == null)
                return false;

            LevelDifferenceTarget nearest;
            if (!TryNearest(targets, x, y, true, out nearest))
                return false;

            // Targets must carry a slot index below slotCount before the arrow is changed.
            if (nearest.Index < 0 || nearest.Index >= slotCount)
                return false;

            // Re-dropping an arrow on its own slot without an offset to clear is not an edit.
            bool changesSlot = arrow.ArrowSlot != nearest.Index;
            // Any positive line offset means committing will reset it, so the commit counts as a
            // change. Zero, negative and NaN values count as no offset.
            bool changesOffset = !(arrow.LinePositionPct <= 0f);

            if (!changesSlot && !changesOffset)
                return false;

            arrow.ArrowSlot = nearest.Index;
            arrow.LinePositionPct = 0f;
            return true;
        }

        public static bool TryCommitLabelSide(LevelDifferenceArrow arrow, IReadOnlyList<LevelDifferenceTarget> targets,
                                               double x, double y)
        {
            if (arrow == null)
                return false;

            LevelDifferenceTarget nearest;
            if (!TryNearest(targets, x, y, false, out nearest))
                return false;

            // Only the four side values 0–3 map onto LevelDifferenceLabelSide, matching the parse
            // rule.
            if (nearest.Index < 0 || nearest.Index > 3)
                return false;

            var chosen = (LevelDifferenceLabelSide)nearest.Index;
            if (arrow.LabelSide == chosen)
                return false;

            arrow.LabelSide = chosen;
            return true;
        }

        /// <summary>Targets other than the one the arrow already occupies.</summary>
        public static IReadOnlyList<LevelDifferenceTarget> Candidates(IReadOnlyList<LevelDifferenceTarget> targets, int occupied)
        {
            var candidates = new List<LevelDifferenceTarget>();
            if (targets == null)
                return candidates;

            foreach (var target in targets)
            {
                if (target.Index != occupied)
                    candidates.Add(target);
            }

            return candidates;
        }

        public static string DragLogLine(ChartModel model, bool arrowDrag, int occupied, int candidateCount)
        {
            string from = arrowDrag
                ? LevelDifferenceLayout.SlotName(model, occupied)
                : LevelDifferenceLayout.SideName((LevelDifferenceLabelSide)(occupied >= 0 && occupied <= 3 ? occupied : 0));
            return string.Format(CultureInfo.InvariantCulture,
                "LevelDifference drag: part={0} from={1} candidates={2}",
                arrowDrag ? "arrow" : "text", from, candidateCount);
        }
    }
}
