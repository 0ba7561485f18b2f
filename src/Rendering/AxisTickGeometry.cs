using System;
using System.Collections.Generic;
using Bririto.Addin.Model;

namespace Bririto.Addin.Rendering
{
    /// <summary>
    /// Pure arithmetic for plotting the user-pinned tick sequence Start, Start + Step, … up to Max.
    /// </summary>
    public static class AxisTickGeometry
    {
        /// <summary>
        /// Ticks from <see cref="ResolveStart"/> while &lt;= nMax, stepping by <see cref="ResolveStep"/>, keeping only
        /// those whose <paramref name="tv"/> lies within [nMin, nMax].
        /// </summary>
        public static List<double> Ticks(AxisStyle ax, double nMin, double nMax, Func<double, double> tv)
        {
            double t0 = ResolveStart(ax, nMin, nMax);
            double step = ResolveStep(ax, nMin, nMax);
            var ticks = new List<double>();

            // The 1e-9 tolerance keeps a final tick such as 0.1 + 0.2 + … that lands just above
            // nMax; the 60-tick cap bounds the loop when step is tiny relative to the span.
            for (double v = t0; v <= nMax + 1e-9 && ticks.Count < 60; v += step)
            {
                var pos = tv(v);
                // Filters on the transformed position, so tv may map values off the visible range.
                if (pos >= nMin - 1e-9 && pos <= nMax + 1e-9)
                {
                    ticks.Add(v);
                }
                // Guards against a non-advancing loop; a zero span gives NiceStep(0) = 1, so this
                // is only reached if step is non-positive.
                if (step <= 0) break;
            }
            return ticks;
        }

        /// <summary>
        /// Pinned tick origin when Start is finite and lies within [nMin, nMax); otherwise the render minimum.
        /// </summary>
        private static double ResolveStart(AxisStyle ax, double nMin, double nMax)
        {
            if (ax != null && ax.Start.HasValue && IsFinite(ax.Start.Value)
                && ax.Start.Value >= nMin - 1e-9 && ax.Start.Value < nMax)
            {
                return ax.Start.Value;
            }

            return nMin;
        }

        /// <summary>
        /// Pinned step when finite and positive and not wider than the visible span; otherwise a "nice" step for that span.
        /// </summary>
        private static double ResolveStep(AxisStyle ax, double nMin, double nMax)
        {
            var span = nMax - nMin;
            if (ax != null && ax.Step.HasValue && IsFinite(ax.Step.Value)
                && ax.Step.Value > 0 && ax.Step.Value <= span + 1e-9)
            {
                return ax.Step.Value;
            }

            // Aims for about five intervals: span 0 to 37 gives rough 7.4, rounded up to 10.
            return NiceStep(span / 5.0);
        }

        /// <summary>True when Start or Max is set on this value axis.</summary>
        public static bool IsPinned(AxisStyle ax)
        {
            return ax != null && (ax.Start.HasValue || ax.Max.HasValue);
        }

        /// <summary>
        /// Lower and upper render bounds: data Min/Max via <see cref="AxisScale.NiceRange"/>; then Start replaces nice min when it is
        /// finite and below the nice max. Upper bound is Max when it is finite and greater than the lower bound;
        /// otherwise the nice maximum.
        /// </summary>
        public static void Range(AxisStyle ax, double dataMin, double dataMax, out double nMin, out double nMax)
        {
            AxisScale.NiceRange(dataMin, dataMax, out nMin, out nMax);
            if (ax == null) return;

            // Start is applied before Max so that Max is compared with the pinned lower bound.
            if (ax.Start.HasValue && IsFinite(ax.Start.Value) && ax.Start.Value < nMax)
            {
                nMin = ax.Start.Value;
            }

            // A Max at or below the lower bound is ignored to keep nMax > nMin.
            if (ax.Max.HasValue && IsFinite(ax.Max.Value) && ax.Max.Value > nMin)
            {
                nMax = ax.Max.Value;
            }
        }

        private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        public static double NiceStep(double rough)
        {
            if (rough <= 0) return 1;
            // Example: rough 0.034 gives pow 0.01 and f 3.4, so the step is 5 × 0.01 = 0.05.
            double pow = Math.Pow(10, Math.Floor(Math.Log10(rough)));
            double f = rough / pow;
            return (f <= 1 ? 1 : f <= 2 ? 2 : f <= 2.5 ? 2.5 : f <= 5 ? 5 : 10) * pow;
        }
    }
}
