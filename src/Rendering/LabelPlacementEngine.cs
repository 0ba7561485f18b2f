/*
 * Places labels greedily by priority, using a first-fit search for an unblocked spot.
 * Higher-priority labels claim space first. Each label tries candidate offsets around its desired
 * point, clamped to its scope, and takes the first one that clears every label already placed. If
 * none clears, it falls back to its first candidate or is hidden. The `ordered` list holds the
 * placed labels, and only those block later ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bririto.Addin.Rendering
{
    public static class LabelPlacementEngine
    {
        /// <summary>
        /// Lets a label whose size equals its scope, give or take floating-point rounding, still
        /// count as fitting.
        /// </summary>
        private const double FitTolerance = 0.0001;

        public static IReadOnlyList<LabelPlacementResult> Place(
            IEnumerable<LabelPlacementRequest> requests,
            double left,
            double top,
            double right,
            double bottom,
            double gap = 2,
            int searchRings = 6)
        {
            if (requests == null)
                throw new ArgumentNullException(nameof(requests));
            if (right <= left || bottom <= top)
                throw new ArgumentException("Label bounds must have positive dimensions.");
            if (gap < 0)
                throw new ArgumentOutOfRangeException(nameof(gap));
            if (searchRings < 0)
                throw new ArgumentOutOfRangeException(nameof(searchRings));

            // The requests are enumerated once, so validation, placement and the final input-order
            // mapping all see the same list.
            var materialized = requests.ToList();
            var identifiers = new HashSet<string>(StringComparer.Ordinal);
            foreach (var request in materialized)
            {
                if (request == null)
                    throw new ArgumentException("Label requests cannot contain null.");
                if (request.Width <= 0 || request.Height <= 0)
                    throw new ArgumentException("Label dimensions must be positive.");
                if (string.IsNullOrEmpty(request.Id))
                    throw new ArgumentException("Every label needs a stable identifier.");
                // Results are keyed by Id, so a duplicate would overwrite an earlier label's
                // result and the final mapping would return one result twice.
                if (!identifiers.Add(request.Id))
                    throw new ArgumentException("Label identifiers must be unique.");
            }

            var ordered = new List<LabelPlacementResult>();
            var results = new Dictionary<string, LabelPlacementResult>(StringComparer.Ordinal);
            // Sorts by descending Priority, with ties kept in input order by index.
            var requestsInPriorityOrder = materialized
                .Select((request, index) => new { request, index })
                .OrderByDescending(value => value.request.Priority)
                .ThenBy(value => value.index);

            foreach (var item in requestsInPriorityOrder)
            {
                LabelPlacementResult selected = null;
                LabelPlacementResult nearestCandidate = null;

                var containment = item.request.Containment;
                // An unusable or missing containment falls back to the overall bounds as a whole.
                bool scoped = containment != null && containment.IsUsable;
                double scopedLeft = scoped ? containment.Left : left;
                double scopedTop = scoped ? containment.Top : top;
                double scopedRight = scoped ? containment.Right : right;
                double scopedBottom = scoped ? containment.Bottom : bottom;

                // A label that cannot fit wholly inside its scope is hidden. Labels allowed
                // outside the bounds skip this check.
                if (!item.request.AllowOutsideBounds
                    && (item.request.Width > scopedRight - scopedLeft + FitTolerance
                        || item.request.Height > scopedBottom - scopedTop + FitTolerance))
                {
                    results[item.request.Id] = new LabelPlacementResult
                    {
                        Id = item.request.Id,
                        X = item.request.DesiredX,
                        Y = item.request.DesiredY,
                        Width = item.request.Width,
                        Height = item.request.Height,
                        Visible = false
                    };
                    continue;
                }

                // Each ring steps by the label's height plus the gap. For example, height 10 and
                // gap 2 give offsets of 12, 24, … up to 72 with 6 rings.
                foreach (var offset in CandidateOffsets(item.request.Height + gap, searchRings, item.request.SearchAxis))
                {
                    // Clamping to scoped right minus width keeps the whole label inside its scope,
                    // so offsets past an edge can collapse onto the same position.
                    double x = item.request.AllowOutsideBounds
                        ? item.request.DesiredX + offset.X
                        : Clamp(item.request.DesiredX + offset.X, scopedLeft, scopedRight - item.request.Width);
                    double y = item.request.AllowOutsideBounds
                        ? item.request.DesiredY + offset.Y
                        : Clamp(item.request.DesiredY + offset.Y, scopedTop, scopedBottom - item.request.Height);
                    var candidate = new LabelPlacementResult
                    {
                        Id = item.request.Id,
                        X = x,
                        Y = y,
                        Width = item.request.Width,
                        Height = item.request.Height,
                        Visible = true,
                        NeedsLeader = Math.Abs(x - item.request.DesiredX) > 1 || Math.Abs(y - item.request.DesiredY) > 1
                    };
                    // The first candidate is the zero offset after clamping; it is the crowded
                    // fallback.
                    if (nearestCandidate == null)
                        nearestCandidate = candidate;

                    // Only visible labels are in `ordered`, so hidden labels never block later
                    // ones.
                    if (ordered.All(existing => !Overlaps(candidate, existing, gap)))
                    {
                        selected = candidate;
                        ordered.Add(candidate);
                        break;
                    }
                }

                // A crowded label kept at its first candidate may overlap others, but it is still
                // added to `ordered`, so lower-priority labels avoid it.
                if (selected == null && item.request.KeepWhenCrowded && nearestCandidate != null)
                {
                    selected = nearestCandidate;
                    ordered.Add(selected);
                }

                results[item.request.Id] = selected ?? new LabelPlacementResult
                {
                    Id = item.request.Id,
                    X = item.request.DesiredX,
                    Y = item.request.DesiredY,
                    Width = item.request.Width,
                    Height = item.request.Height,
                    Visible = false
                };
            }

            // Every request has a result by now, returned in input order rather than priority
            // order.
            return materialized.Select(item => results[item.Id]).ToList();
        }

        /// <summary>
        /// Yields (0,0) first, then per ring: vertical up and down, horizontal left and right, then
        /// the four diagonals for Both. With Both and 6 rings that is 1 + 6×8 = 49 candidates;
        /// Vertical gives 1 + 6×2 = 13.
        /// </summary>
        private static IEnumerable<(double X, double Y)> CandidateOffsets(double step, int rings, LabelSearchAxis axis)
        {
            yield return (0, 0);
            if (axis == LabelSearchAxis.None)
                yield break;
            for (int ring = 1; ring <= rings; ring++)
            {
                double distance = step * ring;
                if (axis != LabelSearchAxis.Horizontal)
                {
                    yield return (0, -distance);
                    yield return (0, distance);
                }
                if (axis != LabelSearchAxis.Vertical)
                {
                    yield return (-distance, 0);
                    yield return (distance, 0);
                }
                if (axis == LabelSearchAxis.Both)
                {
                    yield return (-distance, -distance);
                    yield return (distance, -distance);
                    yield return (-distance, distance);
                    yield return (distance, distance);
                }
            }
        }

        /// <summary>
        /// Comparisons are strict, so labels exactly `gap` apart do not overlap. For example,
        /// a.X=0, width 10, b.X=12, gap 2: 0+10+2 &gt; 12 is false.
        /// </summary>
        private static bool Overlaps(LabelPlacementResult a, LabelPlacementResult b, double gap)
        {
            return a.X < b.X + b.Width + gap
                && a.X + a.Width + gap > b.X
                && a.Y < b.Y + b.Height + gap
                && a.Y + a.Height + gap > b.Y;
        }

        /// <summary>
        /// max can fall just below min when a label passes the fit check only through the
        /// tolerance; it is then pinned to the left or top edge.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (max < min)
                return min;
            return Math.Max(min, Math.Min(max, value));
        }
    }
}
