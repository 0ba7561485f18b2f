/*
 * Table-driven checks of four small chart helpers. ChartPanelToggle keeps per-key state that
 * decides whether a left click opens a label panel. ChartResizeDetection compares a recorded size
 * with the current one using a tolerance. ChartNameDisambiguation builds unique chart names and
 * picks duplicate shapes. ChartTagCompatibility reads tags under their current names and falls
 * back to the legacy ones.
 */
using System.Collections.Generic;
using Bririto.Addin.Services;
using Xunit;

namespace Bririto.Addin.Tests
{
    // Small chart services: the click-again-to-close label panel, resize detection, chart names and
    // the legacy tag names.
    public class ChartServiceRulesTests
    {
        [Fact]
        public void PanelToggle_SecondClickClosesAndFurtherClicksAreSwallowedUntilElsewhere()
        {
            // The key is the chart name joined to the feature role, so state is kept per chart and
            // label.
            var toggle = new ChartPanelToggle();

            // The first click with no panel open asks for the panel to open. NoteOpened then
            // records which key the open panel belongs to.
            Assert.True(toggle.NoteLeftClick("Chart", "vlabel:0:0", panelIsOpen: false));
            toggle.NoteOpened("Chart", "vlabel:0:0");
            // A second click on the same key while its panel is open refuses to reopen and marks
            // the key dismissed.
            Assert.False(toggle.NoteLeftClick("Chart", "vlabel:0:0", panelIsOpen: true));
            Assert.True(toggle.IsDismissed("Chart", "vlabel:0:0"));
            // Once dismissed, clicks on that key are still swallowed, even with the panel now
            // closed.
            Assert.False(toggle.NoteLeftClick("Chart", "vlabel:0:0", panelIsOpen: false));

            // Clicking a different feature clears the dismissal, so the original key opens again
            // on its next click.
            Assert.True(toggle.NoteLeftClick("Chart", "catlabel:1", panelIsOpen: false));
            Assert.False(toggle.IsDismissed("Chart", "vlabel:0:0"));
            Assert.True(toggle.NoteLeftClick("Chart", "vlabel:0:0", panelIsOpen: false));
        }

        [Fact]
        public void PanelToggle_OpensAgainWhenThePanelWasClosedOrAnotherChartIsClicked()
        {
            var toggle = new ChartPanelToggle();
            toggle.NoteOpened("Chart", "legend");

            // The panel was closed some other way, so a click on the recorded key opens it again.
            Assert.True(toggle.NoteLeftClick("Chart", "legend", panelIsOpen: false));
            // A different chart name makes a different key, so the click opens even while a panel
            // is open.
            Assert.True(toggle.NoteLeftClick("Other", "legend", panelIsOpen: true));

            toggle.NoteOpened("Chart", "legend");
            // A click elsewhere forgets the recorded key, so the next click on it opens normally.
            toggle.NoteLeftClickElsewhere();
            Assert.True(toggle.NoteLeftClick("Chart", "legend", panelIsOpen: true));
        }

        /// <summary>
        /// Whitespace in the feature is trimmed, and a null chart becomes empty; the separator is
        /// always kept.
        /// </summary>
        [Theory]
        [InlineData("Chart", "  ", "Chart|")]
        [InlineData(null, "legend", "|legend")]
        [InlineData("Chart", "vlabel:1:0", "Chart|vlabel:1:0")]
        public void PanelToggleKey_JoinsChartAndFeature(string chart, string feature, string expected)
        {
            Assert.Equal(expected, ChartPanelToggle.Key(chart, feature));
        }

        /// <summary>
        /// The default tolerance is 0.25 points: a width change of 0.25 is not a resize, but 0.26
        /// is, and so is a height change of 0.3. A recorded width of 0 and a NaN or infinite
        /// current size never count as a resize.
        /// </summary>
        [Theory]
        [InlineData(100, 50, 100.25, 50, false)]
        [InlineData(100, 50, 100.26, 50, true)]
        [InlineData(100, 50, 100, 49.7, true)]
        [InlineData(0, 50, 200, 50, false)]
        [InlineData(100, 50, double.NaN, 50, false)]
        [InlineData(100, 50, double.PositiveInfinity, 50, false)]
        public void HasResized_IgnoresSubQuarterPointNoiseAndUnusableSizes(
            double recordedWidth, double recordedHeight, double width, double height, bool expected)
        {
            Assert.Equal(expected, ChartResizeDetection.HasResized(recordedWidth, recordedHeight, width, height));
        }

        /// <summary>
        /// A negative or NaN tolerance acts as zero, so even a 0.01 change counts as a resize.
        /// </summary>
        [Theory]
        [InlineData(-1, 100.01, true)]
        [InlineData(double.NaN, 100.01, true)]
        public void HasResized_TreatsNegativeOrNaNToleranceAsZero(double tolerance, double width, bool expected)
        {
            Assert.Equal(expected, ChartResizeDetection.HasResized(100, 50, width, 50, tolerance));
        }

        /// <summary>
        /// Names are trimmed and compared ignoring case. With "Sales" and "SALES_2" taken,
        /// "Sales_3" is the first free name. A blank request falls back to "BriritoChart", and a
        /// null list means nothing is taken.
        /// </summary>
        [Theory]
        [InlineData("Sales", new[] { "Sales", "SALES_2" }, "Sales_3")]
        [InlineData(" Sales ", new string[0], "Sales")]
        [InlineData("  ", new[] { "BriritoChart" }, "BriritoChart_2")]
        [InlineData(null, null, "BriritoChart")]
        public void MakeUnique_AppendsTheFirstFreeSuffix(string requested, string[] existing, string expected)
        {
            Assert.Equal(expected, ChartNameDisambiguation.MakeUnique(requested, existing));
        }

        /// <summary>
        /// A shape counts as a later duplicate only when its ordinal is in the matching list and is
        /// not the first entry, so the first shape keeps the name.
        /// </summary>
        [Theory]
        [InlineData(3, new[] { 1, 3 }, true)]
        [InlineData(1, new[] { 1, 3 }, false)]
        [InlineData(2, null, false)]
        public void IsLaterDuplicate_KeepsTheFirstShapesName(int ordinal, int[] matching, bool expected)
        {
            Assert.Equal(expected, ChartNameDisambiguation.IsLaterDuplicate(ordinal, matching));
        }

        /// <summary>
        /// A current tag wins whenever it is not null, even if it is only whitespace. The legacy
        /// tag is read only when the current one is null.
        /// </summary>
        [Theory]
        [InlineData("{\"Type\":1}", "{\"Type\":2}", "{\"Type\":1}")]
        [InlineData(null, "{\"Type\":2}", "{\"Type\":2}")]
        [InlineData(" ", "{\"Type\":2}", " ")]
        [InlineData(null, null, null)]
        public void ReadTags_FallBackToTheLegacyNames(string current, string legacy, string expected)
        {
            // Both dictionaries hold the same values under model and feature key names, so one
            // expected value checks both readers.
            var modelTags = new Dictionary<string, string> { { "SIMPLLCHART", current }, { "TRUEUPCHART", legacy } };
            var featureTags = new Dictionary<string, string> { { "SIMPLLFEAT", current }, { "TUFEAT", legacy } };

            Assert.Equal(expected, ChartTagCompatibility.ReadModelTag(key => modelTags.TryGetValue(key, out var v) ? v : null));
            Assert.Equal(expected, ChartTagCompatibility.ReadFeatureTag(key => featureTags.TryGetValue(key, out var v) ? v : null));
        }

        /// <summary>
        /// Key matching ignores case. Model and feature keys are disjoint, and an unrelated key
        /// matches neither.
        /// </summary>
        [Theory]
        [InlineData("simpllchart", true, false)]
        [InlineData("TrueUpChart", true, false)]
        [InlineData("tufeat", false, true)]
        [InlineData("SIMPLLFEAT", false, true)]
        [InlineData("SIMPLLELEMENT", false, false)]
        public void TagKeys_MatchCurrentAndLegacyNamesIgnoringCase(string key, bool model, bool feature)
        {
            Assert.Equal(model, ChartTagCompatibility.IsModelTagKey(key));
            Assert.Equal(feature, ChartTagCompatibility.IsFeatureTagKey(key));
        }
    }
}
