/*
 * Exercises the growth arithmetic behind CAGR and total-growth arrows, and the file names
 * suggested for saved slides. Rates come from two endpoint values read out of a default chart
 * model, each either a single cell, a category total or a waterfall's running level, and are then
 * formatted as caption text in the mode a menu row selects. When a rate cannot be computed, for
 * example from a zero start, the Try methods return false with a zero or null output instead of
 * throwing.
 */
using System;
using System.Globalization;
using Bririto.Addin.Model;
using Xunit;

namespace Bririto.Addin.Tests
{
    // Growth captions format numbers in the current culture, so these run under the invariant one.
    public class ModelRulesTests : IDisposable
    {
        /// <summary>
        /// Saved before the swap and put back in Dispose after each case.
        /// </summary>
        private readonly CultureInfo _culture = CultureInfo.CurrentCulture;

        public ModelRulesTests()
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        }

        public void Dispose()
        {
            CultureInfo.CurrentCulture = _culture;
        }

        /// <summary>
        /// Growth is divided by the signed start: -100 to -50 gives (-50+100)/-100=-0.5 although
        /// the level rose. A zero or NaN start fails and leaves growth at 0.
        /// </summary>
        [Theory]
        [InlineData(100, 150, true, 0.5)]
        [InlineData(-100, -50, true, -0.5)]
        [InlineData(0, 50, false, 0)]
        [InlineData(double.NaN, 50, false, 0)]
        public void GrowthMath_TryTotalGrowth_AgainstTheSignedStart(double start, double end, bool ok, double growth)
        {
            Assert.Equal(ok, GrowthMath.TryTotalGrowth(start, end, out double actual));
            Assert.Equal(growth, actual);
        }

        /// <summary>
        /// 100 to 121 over 2 periods gives (121/100)^(1/2)-1=0.1; zero periods, a negative start or
        /// a zero end each fail with a rate of 0.
        /// </summary>
        [Theory]
        [InlineData(100, 121, 2, true, 0.1)]
        [InlineData(100, 121, 0, false, 0)]
        [InlineData(-100, 121, 2, false, 0)]
        [InlineData(100, 0, 2, false, 0)]
        public void GrowthMath_TryCagr_NeedsPositiveEndsAndPeriods(double start, double end, int periods, bool ok, double rate)
        {
            Assert.Equal(ok, GrowthMath.TryCagr(start, end, periods, out double actual));
            Assert.Equal(rate, actual, 12);
        }

        /// <summary>
        /// In the default clustered column model, category 1's series 0 holds 5, series -1 picks
        /// the category total 8, and category 7, past the end, gives 0; for the waterfall, the
        /// level after category 3 is the running total 21.
        /// </summary>
        [Theory]
        [InlineData(BriritoChartType.ClusteredColumn, 1, 0, 5)]
        [InlineData(BriritoChartType.ClusteredColumn, 1, -1, 8)]
        [InlineData(BriritoChartType.ClusteredColumn, 7, 0, 0)]
        [InlineData(BriritoChartType.WaterfallUp, 3, 0, 21)]
        public void GrowthMath_EndpointValue_CellTotalOrRunningLevel(BriritoChartType type, int category, int series, double value)
        {
            Assert.Equal(value, GrowthMath.EndpointValue(ChartModel.CreateDefault(type), new GrowthEndpoint(category, series)));
        }

        [Theory]
        [InlineData(GrowthValueMode.Cagr, "+41.4%")]
        [InlineData(GrowthValueMode.PercentChange, "+100.0%")]
        [InlineData(GrowthValueMode.AbsoluteChange, "+6.0")]
        [InlineData(GrowthValueMode.AbsoluteThenPercent, "+6.0 (+100.0%)")]
        [InlineData(GrowthValueMode.PercentThenAbsolute, "+100.0% (+6.0)")]
        [InlineData(GrowthValueMode.PercentOfBase, "200.0%")]
        public void GrowthMath_TryCaptionNumber_ForEachMode(GrowthValueMode mode, string caption)
        {
            // Category totals 6 and 12 of the clustered column sample, two periods apart.
            var arrow = new CagrArrow { FromCat = 0, ToCat = 2 };

            // 6 to 12 is +6 or +100%, 12 is 200% of 6, and CAGR over two periods is the square
            // root of 2 less 1, about 41.4%; each caption carries one decimal, matching the
            // argument 1.
            Assert.True(GrowthMath.TryCaptionNumber(ChartModel.CreateDefault(BriritoChartType.ClusteredColumn), arrow, mode, 1, out string text));
            Assert.Equal(caption, text);
        }

        [Theory]
        [InlineData(GrowthValueMode.Cagr)]
        [InlineData(GrowthValueMode.PercentChange)]
        [InlineData(GrowthValueMode.PercentOfBase)]
        public void GrowthMath_TryCaptionNumber_FromZero_Refused(GrowthValueMode mode)
        {
            var model = ChartModel.CreateDefault(BriritoChartType.ClusteredColumn);
            // Zeroing every series' first value makes the starting category total 0, which the
            // modes that divide by the start refuse.
            model.Series.ForEach(series => series.Values[0] = 0);

            Assert.False(GrowthMath.TryCaptionNumber(model, new TotalGrowthArrow { FromCat = 0, ToCat = 2 }, mode, 1, out string text));
            Assert.Null(text);
            // A null model is refused as well.
            Assert.False(GrowthMath.TryCaptionNumber(null, new TotalGrowthArrow(), mode, 1, out _));
        }

        [Fact]
        public void GrowthMath_CagrRate_ReadsAReversedArrowForwards()
        {
            var model = ChartModel.CreateDefault(BriritoChartType.ClusteredColumn);
            // The arrow runs from category 2 back to 0: the CAGR still reads 6 to 12, the square
            // root of 2 less 1, while plain growth reads 12 to 6, (6-12)/12=-0.5.
            var reversed = new CagrArrow { FromCat = 2, ToCat = 0 };

            Assert.True(GrowthMath.TryCagrRate(model, reversed, out double rate));
            Assert.Equal(Math.Sqrt(2) - 1, rate, 12);
            Assert.True(GrowthMath.TryGrowthRate(model, reversed, out double growth));
            Assert.Equal(-0.5, growth);
        }

        [Fact]
        public void GrowthMath_Menus_MapRowsAndModes()
        {
            // A row past the end falls back to Cagr; a null menu or a negative row gives
            // PercentChange; in the level-difference menu Cagr is row 0 and PercentOfBase row 4.
            Assert.Equal(GrowthValueMode.Cagr, GrowthMath.MenuAt(99));
            Assert.Equal(GrowthValueMode.AbsoluteChange, GrowthMath.MenuAt(2));
            Assert.Equal(GrowthValueMode.PercentChange, GrowthMath.MenuAt(null, 0));
            Assert.Equal(GrowthValueMode.PercentChange, GrowthMath.MenuAt(GrowthMath.LevelDifferenceMenu, -1));
            Assert.Equal(0, GrowthMath.MenuIndex(GrowthMath.LevelDifferenceMenu, GrowthValueMode.Cagr));
            Assert.Equal(4, GrowthMath.MenuIndex(GrowthMath.LevelDifferenceMenu, GrowthValueMode.PercentOfBase));
            Assert.Equal("% of base", GrowthMath.MenuText(GrowthValueMode.PercentOfBase));
        }

        [Theory]
        [InlineData(0, "+0%;-0%", "0%")]
        [InlineData(9, "+0.0000%;-0.0000%", "0.0000%")]
        public void GrowthMath_Formats_ClampDecimals(int decimals, string percent, string ratio)
        {
            // Nine decimals are cut to four places; the percent format signs both the positive and
            // negative halves, the ratio format neither.
            Assert.Equal(percent, GrowthMath.PercentFormat(decimals));
            Assert.Equal(ratio, GrowthMath.RatioFormat(decimals));
        }

        [Theory]
        [InlineData(50, 80, false, -25)]
        [InlineData(50, 120, false, 0)]
        [InlineData(50, 120, true, 25)]
        [InlineData(150, 80, false, 0)]
        public void GrowthMath_GrowthShaftLift_ClearsObstaclesOnTheSpan(double obstacleX, double edge, bool reversed, double lift)
        {
            // A shaft across x 0 to 100 at height 100 with a clearance of 5: an obstacle at x 50
            // with edge 80 gives 80-5-100=-25, edge 120 gives 0 unless reversed, when it is
            // 120+5-100=25, and an obstacle at x 150 lies off the span and gives 0.
            Assert.Equal(lift, GrowthMath.GrowthShaftLift(0, 100, 100, 100, new[] { obstacleX }, new[] { edge }, 5, reversed));
        }

        [Fact]
        public void GrowthMath_GrowthShaftLift_RefusesUnpairedObstacles()
        {
            // Obstacle positions and edges must pair up one to one: unequal lengths throw
            // ArgumentException and a null array ArgumentNullException.
            Assert.Throws<ArgumentException>(() => GrowthMath.GrowthShaftLift(0, 0, 1, 1, new double[] { 1 }, new double[0], 5, false));
            Assert.Throws<ArgumentNullException>(() => GrowthMath.GrowthShaftLift(0, 0, 1, 1, null, new double[0], 5, false));
        }

        [Theory]
        [InlineData(null, "Presentation_Selected Slides", "Presentation")]
        [InlineData("Quarterly.pptx", "Quarterly_Selected Slides", "Quarterly")]
        public void PresentationFile_SuggestedNames(string presentation, string selected, string temporary)
        {
            // A null name falls back to "Presentation", and "Quarterly.pptx" loses its extension
            // before the suffix is added.
            Assert.Equal(selected, PresentationFileRules.SuggestedSelectedSlidesName(presentation));
            Assert.Equal(temporary, PresentationFileRules.SafeTemporaryBaseName(presentation));
        }
    }
}
