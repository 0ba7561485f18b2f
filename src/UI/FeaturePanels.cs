/*
 * Builds the small floating windows that format one chart element at a time, plus a few panels
 * that can be embedded elsewhere, all editing a ChartModel in place. Open takes a feature string
 * and asks ChartInteractionPolicy for its route. It builds the matching window from Shell, Row,
 * Combo and the colour helpers, then hands it to ShowAt, which places it by the element or the
 * cursor and starts a close watchdog. Each control writes straight into the model or one of its
 * sub-objects and then calls the caller's apply callback with that model. Only one window is
 * tracked, in static fields, so every opening path calls CloseCurrent first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bririto.Addin.Model;
using Bririto.Addin.Rendering;
using Bririto.Addin.Services;

namespace Bririto.Addin.UI
{
    /// <summary>
    /// Format panels for chart elements.
    /// </summary>
    public static class FeaturePanels
    {
        /// <summary>
        /// The one panel window being tracked, or null when none is. It is set by ShowAt and
        /// cleared by CloseCurrent or by that window's own Closed handler; IsOpen also requires the
        /// window to be visible.
        /// </summary>
        static Window _current;
        /// <summary>
        /// Chart bounds given to the close watchdog for the current panel. ShowAt stores them so
        /// StartCloseWatch can restart the watchdog later with the same bounds, after a modal
        /// colour picker ends.
        /// </summary>
        static ChartScreenBounds? _currentChartBounds;
        /// <summary>
        /// Remembered per panel for the same reason as the bounds: the restart after a modal colour
        /// picker has to reuse the setting the panel was opened with.
        /// </summary>
        static bool _currentCloseOnCursorDistance;
        /// <summary>
        /// A single watchdog shared by every panel. It is stopped on each close path and started
        /// again by StartCloseWatch, so at most one window is being watched at a time.
        /// </summary>
        static readonly PanelCloseWatchdog _closeWatch = new PanelCloseWatchdog();

        /// <summary>
        /// Width of the text size and palette combos on the chart-wide format panel, shared by the
        /// popup window and the embedded BuildChartFormatPanel version.
        /// </summary>
        const double ChartFormatControlWidth = 150;
        const string SuffixTip = "Appended to every number, e.g. suffix 'm$' with 1 decimal shows 10.0 m$";
        const string AutomaticColorLabel = "Automatic";
        /// <summary>
        /// Fallback ink shown on a colour button when the stored colour is blank, and the value
        /// AddLineStyleControls writes back when its reset button is pressed.
        /// </summary>
        const string DefaultInk = "#000000";
        const string WeekendShadeDefault = "#EFEFEF";
        const string ShadeBandDefault = "#E8E8E8";
        /// <summary>
        /// Red used both as the milestone default colour and as the background of every
        /// DangerButton.
        /// </summary>
        const string MilestoneDefault = "#C00000";

        // ---------- Shared controls ----------
        public static bool IsOpen => _current != null && _current.IsVisible;

        /// <summary>
        /// The static constructor fills the shared choice arrays before any panel is built, and
        /// hooks the colour picker's modal notice once for the lifetime of the class.
        /// </summary>
        static FeaturePanels()
        {
            // Index equals the decimal count, so handlers store the combo index directly as the
            // number of decimals, and DecimalIndex clamps a stored count back to a valid index.
            DecimalCounts = new object[] { 0, 1, 2, 3 };

            // Index 0 is "Default" and indices 1 to 5 are levels 1 to 5; LineHeightRow hands the
            // combo index straight to its commit callback as the level.
            LineHeightChoices = new object[]
            {
                "Default",
                "Level 1",
                "Level 2",
                "Level 3",
                "Level 4",
                "Level 5",
            };

            // Stored as boxed floats so they can be passed to Combo as objects; handlers cast the
            // chosen item back with (float), which only works while every entry stays a float
            // literal.
            LineWeights = new object[] { 0.5f, 0.75f, 0.8f, 1f, 1.5f, 2f, 3f };
            // The dash names are written into the model as chosen, and matched back
            // case-insensitively when a panel opens; an unmatched stored name falls back to the
            // first entry, "Solid".
            LineDashStyles = new[]
            {
                "Solid", "Round Dot", "Square Dot", "Dash", "Dash Dot", "Long Dash", "Long Dash Dot"
            };
            // The 8.0f on the first entry makes the whole array float[]. LabelSizeChoices returns
            // this same array whenever no extra size has to be inserted.
            LabelSizeRange = new[] { 8.0f, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28 };

            // Order of rows in the timescale panel's tier grid, top to bottom, each tier taking
            // the grid row one below its position here.
            GanttTiers = new[]
            {
                GanttScaleTier.Years, GanttScaleTier.Quarters, GanttScaleTier.Months,
                GanttScaleTier.Weeks, GanttScaleTier.Days
            };
            // Must stay in the same order as the captions in GanttSpanTextModeRow, since the combo
            // index picks the mode from this array.
            GanttSpanTextModes = new[]
            {
                GanttSpanTextMode.None,
                GanttSpanTextMode.DateRange,
                GanttSpanTextMode.StartDate,
                GanttSpanTextMode.EndDate
            };
            // Parallel to the two captions in GanttBarDateModeRow: index 0 is the end date alone,
            // index 1 the full range.
            GanttBarDateModes = new[]
            {
                GanttSpanTextMode.EndDate,
                GanttSpanTextMode.DateRange
            };
            // Index 0 is the string "Automatic" and is committed as 0; the other entries are boxed
            // floats that are compared against a stored size with Array.IndexOf.
            GanttTextSizes = new object[] { "Automatic", 5f, 6f, 7f, 8f, 9f, 10f, 11f, 12f, 14f, 16f, 18f, 20f };

            // While a colour picker is modal the panel's cursor watchdog is paused, and it
            // resumes once the picker has given control back.
            ColorPickerFlyout.ModalScopeChanged += modal =>
            {
                // With no panel open there is no watchdog to pause or resume.
                if (_current == null) return;
                // Resuming goes through StartCloseWatch, which reads the bounds and the
                // cursor-distance flag that ShowAt saved for this panel.
                if (modal) _closeWatch.Stop();
                else StartCloseWatch(_current);
            };
        }

        /// <summary>
        /// Safe to call when nothing is open. Any exception from Close is swallowed, and the static
        /// state is reset afterwards anyway. Closing the window also runs its Closed handler, which
        /// finds the window still current and does the same cleanup first, so these lines repeat it
        /// harmlessly.
        /// </summary>
        public static void CloseCurrent()
        {
            try { _current?.Close(); } catch { }
            _current = null;
            _currentChartBounds = null;
            ChartHoverWindow.HideSelection();
            GanttRangeHandleOverlay.HideIfShown();
            _closeWatch.Stop();
        }

        /// <summary>
        /// Diagnostic text giving the current panel's title, visibility and position in whole
        /// device-independent units, or "no panel".
        /// </summary>
        public static string DebugInfo()
        {
            var w = _current;
            if (w == null) return "no panel";
            return $"title='{w.Title}' visible={w.IsVisible} left={w.Left:0} top={w.Top:0} " +
                   $"w={w.ActualWidth:0} h={w.ActualHeight:0}";
        }

        // ---------- Chart format ----------

        public static void OpenChartFormat(ChartModel model, Action<ChartModel> apply, double px, double py, ChartScreenBounds? anchor = null, ChartScreenBounds? chartBounds = null)
        {
            // A null model returns before CloseCurrent, so a panel that is already open stays
            // open.
            if (model == null) return;
            CloseCurrent();
            var w = ChartFormatPanel(model, apply);
            // The chart bounds default to the anchor. With no cursor placement and no selection
            // passed, ShowAt frames the panel near a usable anchor and hides any selection
            // highlight.
            ShowAt(w, px, py, anchor, chartBounds ?? anchor);
        }

        static Window ChartFormatPanel(ChartModel model, Action<ChartModel> apply)
        {
            // The null check lets Open fall through to UnavailablePanel when no model is given for
            // a chart-wide route.
            if (model == null) return null;
            var w = Shell("Chart formatting", out var p);
            FillChartFormatPanel(p, model, apply);
            return w;
        }

        /// Called from the right pane (no popup window) - available on every chart type.
        public static StackPanel BuildChartFormatPanel(ChartModel model, Action<ChartModel> apply)
        {
            if (model == null) return null;
            var p = new StackPanel();
            FillChartFormatPanel(p, model, apply);
            return p;
        }

        static void FillChartFormatPanel(StackPanel p, ChartModel model, Action<ChartModel> apply)
        {
            // Index 0 is "Automatic" and stands for a GlobalTextSize of 0; the other entries are
            // boxed floats so Array.IndexOf can match a stored float by value.
            var sizes = new object[] { "Automatic", 5f, 6f, 7f, 8f, 9f, 10f, 11f, 12f, 14f, 16f, 18f, 20f };
            int si = 0;
            if (model.GlobalTextSize > 0)
            {
                var i = Array.IndexOf(sizes, model.GlobalTextSize);
                // Example: a stored 13 is not in the list, so index 6 (10 pt) is shown. Nothing is
                // written until the user picks a size, so the stored 13 is kept.
                si = i < 0 ? 6 : i; // default to 10pt when an off size is stored
            }
            p.Children.Add(Row("Text size:", Combo(sizes, si, i =>
            {
                // Picking index 0 stores 0 to mean automatic; any other index is cast back from
                // the boxed float.
                model.GlobalTextSize = i == 0 ? 0 : (float)sizes[i];
                apply(model);
            }, ChartFormatControlWidth), 54));
            p.Children.Add(Row("Palette:", PaletteBox(model, apply), 54));
            var outlineRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 1) };
            var outline = new CheckBox { Content = "Chart outline", IsChecked = model.ShowChartOutline, VerticalAlignment = VerticalAlignment.Center };
            // The button shows the ink the renderer actually uses for the outline, so a chart with
            // no stored colour still shows its real colour. Picking a colour stores its hex value;
            // the Automatic button clears it to null.
            var outlineColor = ColorControl(
                Bririto.Addin.Rendering.ChartRenderer.ChartOutlineInk(model),
                hex => { model.ChartOutlineColor = hex; apply(model); },
                () => { model.ChartOutlineColor = null; apply(model); },
                AutomaticColorLabel, "#7F8FA6");
            // The colour control is only enabled while the outline is shown, and the Checked and
            // Unchecked handlers below keep the two in step.
            outlineColor.IsEnabled = model.ShowChartOutline;
            outline.Checked += (_, __) =>
            {
                model.ShowChartOutline = true;
                outlineColor.IsEnabled = true;
                apply(model);
            };
            outline.Unchecked += (_, __) =>
            {
                model.ShowChartOutline = false;
                outlineColor.IsEnabled = false;
                apply(model);
            };
            outlineRow.Children.Add(outline);
            outlineRow.Children.Add(new Grid { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Children = { outlineColor } });
            p.Children.Add(outlineRow);
        }

        static ComboBox PaletteBox(ChartModel model, Action<ChartModel> apply)
        {
            var cb = new ComboBox { Width = ChartFormatControlWidth };
            // The first item carries a null Tag, so selecting it stores a null ColorTheme, meaning
            // Automatic with the default series colours.
            cb.Items.Add(PaletteItem(null, AutomaticColorLabel, Palette.SeriesColors));
            // Themes are added in the order ChartColorThemes.All yields them, which is what makes
            // the later index calculation line up: a theme at position 2 sits at combo index 3,
            // and a stored theme id that matches nothing gives FindIndex -1, plus one, which
            // selects Automatic.
            foreach (var theme in ChartColorThemes.All)
            {
                cb.Items.Add(PaletteItem(theme.Id, theme.Name, theme.Colors));
            }
            // Automatic sits first, the themes follow in their own order.
            cb.SelectedIndex = Math.Max(0, Array.FindIndex(ChartColorThemes.All.ToArray(),
                theme => string.Equals(theme.Id, model.ColorTheme, StringComparison.OrdinalIgnoreCase)) + 1);
            // SelectedIndex is set before this handler is attached, so opening the box does not
            // call apply.
            cb.SelectionChanged += (_, __) =>
            {
                if (cb.SelectedItem is ComboBoxItem item)
                {
                    // The Tag carries the theme id, or null for Automatic.
                    model.ColorTheme = item.Tag as string;
                    apply(model);
                }
            };
            return cb;
        }

        /// <summary>
        /// Builds one palette entry: a bordered strip of colour bars followed by the theme name.
        /// Each colour string has to be one BrushConverter can turn into a brush.
        /// </summary>
        static ComboBoxItem PaletteItem(string id, string name, IReadOnlyList<string> colors)
        {
            var dots = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // At most the first five colours become bars; a shorter list gives fewer bars.
            foreach (var c in colors.Take(5))
            {
                dots.Children.Add(new Border
                {
                    Width = 7,
                    Height = 13,
                    Background = (Brush)new BrushConverter().ConvertFromString(c)
                });
            }
            var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // Separator between swatch group and title
            content.Children.Add(new Border
            {
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                BorderBrush = Brushes.Gainsboro,
                BorderThickness = new Thickness(1),
                Child = dots
            });
            content.Children.Add(new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center });
            // The id travels in the Tag so PaletteBox can write it back into the model on
            // selection.
            return new ComboBoxItem { Content = content, Tag = id, Padding = new Thickness(4, 1, 4, 1), ToolTip = name };
        }

        // ---------- Dispatcher ----------
        public static void Open(string feat, ChartModel model, Action<ChartModel> apply, double px, double py, ChartScreenBounds? anchor = null, ChartScreenBounds? chartBounds = null)
        {
            // Any open panel is closed first, which also clears the selection highlight and stops
            // the watchdog, before the new panel is chosen.
            CloseCurrent();
            // The route says which panel an element gets.
            Window w = null;
            // A route that no case handles, a feature string that fails to parse, or a builder
            // that rejects its index all leave w null, which is caught after the switch.
            switch (ChartInteractionPolicy.Route(feat))
            {
                case FeatureRoute.ChartWide:
                    w = ChartFormatPanel(model, apply);
                    break;
                case FeatureRoute.Cagr:
                    // Indexed routes only build a panel when the index parses; the builder then
                    // checks the index against its own list and returns null when it is out of
                    // range.
                    if (ChartInteractionPolicy.TryParseCagrFeature(feat, out var arrowIdx))
                        w = CagrPanel(arrowIdx, model, apply);
                    break;
                case FeatureRoute.CagrLabel:
                    if (ChartInteractionPolicy.TryParseCagrLabelFeature(feat, out var labelIdx))
                        w = CagrLabelPanel(labelIdx, model, apply);
                    break;
                case FeatureRoute.TotalGrowth:
                    if (ChartInteractionPolicy.TryParseTotalGrowthFeature(feat, out var totalGrowthIdx))
                        w = TotalGrowthPanel(totalGrowthIdx, model, apply);
                    break;
                case FeatureRoute.TotalGrowthLabel:
                    if (ChartInteractionPolicy.TryParseTotalGrowthLabelFeature(feat, out var totalGrowthLabelIdx))
                        w = TotalGrowthLabelPanel(totalGrowthLabelIdx, model, apply);
                    break;
                case FeatureRoute.SeriesConnector:
                    w = SeriesConnectorPanel(model, apply);
                    break;
                case FeatureRoute.ValueLine:
                    if (ChartInteractionPolicy.TryParseValueLineFeature(feat, out var valueLineIdx))
                        w = ValueLinePanel(valueLineIdx, model, apply);
                    break;
                case FeatureRoute.ValueLineLabel:
                    if (ChartInteractionPolicy.TryParseValueLineLabelFeature(feat, out var valueLineLabelIdx))
                        w = ValueLineLabelPanel(valueLineLabelIdx, model, apply);
                    break;
                case FeatureRoute.LevelDifference:
                    if (ChartInteractionPolicy.TryParseLevelDifferenceFeature(feat, out var differenceIdx))
                        w = LevelDifferenceArrowPanel(differenceIdx, model, apply);
                    break;
                case FeatureRoute.LevelDifferenceLines:
                    if (ChartInteractionPolicy.TryParseLevelDifferenceLinesFeature(feat, out var differenceLinesIdx))
                        w = LevelDifferenceLinesPanel(differenceLinesIdx, model, apply);
                    break;
                case FeatureRoute.LevelDifferenceLabel:
                    if (ChartInteractionPolicy.TryParseLevelDifferenceLabelFeature(feat, out var differenceLabelIdx))
                        w = LevelDifferenceLabelPanel(differenceLabelIdx, model, apply);
                    break;
                case FeatureRoute.Gridlines:
                    w = GridlinePanel(model, apply);
                    break;
                case FeatureRoute.SegmentLabels:
                    // The parse result is not checked. Whatever category and series it outputs go
                    // to VLabelPanel, whose range checks fall back to the generic title and the
                    // first label target.
                    SegmentLabelPositionRules.TryParseFeature(feat, out var segmentCategory, out var segmentSeries);
                    w = VLabelPanel(model, apply, segmentCategory, segmentSeries);
                    break;
                case FeatureRoute.TotalLabels:
                    // On a failed parse both outputs are -1, so the total label panel opens with
                    // its first target selected.
                    TryParseTotalLabelFeature(feat, out var totalCategory, out var totalSeries);
                    w = TotalLabelPanel(model, apply, totalCategory, totalSeries);
                    break;
                case FeatureRoute.CategoryLabels:
                    // A failed parse leaves the category at -1, which selects the first category
                    // target.
                    TryParseCategoryLabelFeature(feat, out var labelCategory);
                    w = CatLabelPanel(model, apply, labelCategory);
                    break;
                case FeatureRoute.Legend:
                    w = LegendPanel(model, apply);
                    break;
                case FeatureRoute.LegendSwatch:
                    // The index is read from the text after the "LegendSwatch:" prefix, so
                    // "LegendSwatch:2" opens entry 2.
                    if (int.TryParse(feat.Substring("LegendSwatch:".Length), out var keyIdx))
                        w = SwatchPanel(keyIdx, model, apply);
                    break;
                case FeatureRoute.YAxis:
                    w = AxisPanel(model, apply);
                    break;
                case FeatureRoute.XAxis:
                    w = AxisPanel(model, apply, isXAxis: true);
                    break;
                case FeatureRoute.DataElement:
                    // Expects exactly three colon-separated parts with integers in the last two,
                    // e.g. "X:3:1" gives category 3 and series 1; the first part is not read.
                    var p = feat.Split(':');
                    if (p.Length == 3 && int.TryParse(p[1], out var cat) && int.TryParse(p[2], out var ser))
                        w = CellPanel(cat, ser, model, apply);
                    break;
                case FeatureRoute.ChartOutline:
                    w = OutlinePanel(model, apply);
                    break;
                case FeatureRoute.GanttScale:
                    // A tier that parses is passed on so the panel can name it in the title and
                    // bold its row; otherwise null is passed and the panel opens on the plain
                    // timescale.
                    w = GanttScalePanel(model, apply,
                        ChartInteractionPolicy.TryParseGanttScaleFeature(feat, out var clickedTier)
                            ? clickedTier
                            : (GanttScaleTier?)null);
                    break;
                case FeatureRoute.GanttWeekend:
                    w = GanttWeekendPanel(model, apply);
                    break;
                case FeatureRoute.GanttRow:
                    if (ChartInteractionPolicy.TryParseGanttRowFeature(feat, out var activityRow))
                        w = GanttRowPanel(activityRow, model, apply);
                    break;
                case FeatureRoute.GanttMilestone:
                    if (ChartInteractionPolicy.TryParseGanttMilestoneFeature(feat, out var milestoneIndex))
                        w = GanttMilestonePanel(milestoneIndex, model, apply);
                    break;
                case FeatureRoute.GanttBracket:
                    if (ChartInteractionPolicy.TryParseGanttBracketFeature(feat, out var bracketIndex))
                        w = GanttBracketPanel(bracketIndex, model, apply);
                    break;
                case FeatureRoute.GanttShade:
                    if (ChartInteractionPolicy.TryParseGanttShadeFeature(feat, out var shadeIndex))
                        w = GanttShadePanel(shadeIndex, model, apply);
                    break;
                case FeatureRoute.GanttBar:
                    if (ChartInteractionPolicy.TryParseGanttBarFeature(feat, out var barIndex))
                        w = GanttBarPanel(barIndex, model, apply);
                    break;
                case FeatureRoute.GanttSeparator:
                    if (ChartInteractionPolicy.TryParseGanttSeparatorFeature(feat, out var separatorRow))
                        w = GanttSeparatorPanel(separatorRow, model, apply);
                    break;
                case FeatureRoute.GanttActivityColumn:
                // The three text column routes share one panel; the parse yields which column and
                // which row was clicked.
                case FeatureRoute.GanttResponsibleColumn:
                case FeatureRoute.GanttRemarkColumn:
                    if (ChartInteractionPolicy.TryParseGanttTextColumnTarget(feat, out var column, out var row))
                        w = GanttTextColumnPanel(column, row, model, apply);
                    break;
            }
            // Anything that produced no panel still gets a window, so a click never opens nothing.
            if (w == null) w = UnavailablePanel(feat);
            // When the policy ties this feature's panel to the chart and the chart bounds are
            // usable, the whole chart frames the panel instead of the element's own anchor.
            bool framedBySelection = ChartInteractionPolicy.AnchorPanelToChart(feat) && chartBounds != null && chartBounds.Value.IsUsable;
            // Cursor placement is only used when the panel is not framed by the chart. The
            // selection is passed as null for features that mark their own selection, which makes
            // ShowAt hide the hover highlight.
            ShowAt(w, px, py,
                   anchor: framedBySelection ? chartBounds : anchor,
                   chartBounds: chartBounds ?? anchor,
                   placeAtCursor: !framedBySelection && (ChartInteractionPolicy.PreferCursorPlacement(feat, anchor) || ChartInteractionPolicy.PanelStaysAtCursor(feat)),
                   closeOnCursorDistance: ChartInteractionPolicy.CloseOnCursorDistance(feat),
                   selection: ChartInteractionPolicy.MarksItsOwnSelection(feat) ? null : anchor,
                   stayAtCursor: ChartInteractionPolicy.PanelStaysAtCursor(feat));
        }

        /// <summary>
        /// Opens the legend panel directly, without going through the route switch, using the same
        /// placement as the chart format panel.
        /// </summary>
        public static void OpenLegendPlacement(ChartModel model, Action<ChartModel> apply,
            double px, double py, ChartScreenBounds? anchor = null,
            ChartScreenBounds? chartBounds = null)
        {
            CloseCurrent();
            var w = LegendPanel(model, apply);
            ShowAt(w, px, py, anchor, chartBounds ?? anchor);
        }

        // ---------- Window scaffolding ----------

        static void ShowAt(Window w, double px, double py, ChartScreenBounds? anchor = null,
            ChartScreenBounds? chartBounds = null, bool placeAtCursor = false,
            bool closeOnCursorDistance = false, ChartScreenBounds? selection = null,
            bool stayAtCursor = false)
        {
            // Manual startup lets the Native placement calls below decide the position instead of
            // WPF.
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            // Recorded before Show so the Closed handler and StartCloseWatch see this window and
            // its settings.
            _current = w;
            _currentChartBounds = chartBounds ?? anchor;
            _currentCloseOnCursorDistance = closeOnCursorDistance;
            // The handler checks that this window is still current, so an older panel closing late
            // cannot wipe the state, highlight or watchdog of a newer one.
            w.Closed += (_, __) =>
            {
                if (_current == w)
                {
                    _current = null;
                    _currentChartBounds = null;
                    // Deselect the element when its panel goes away.
                    ChartHoverWindow.HideSelection();
                    GanttRangeHandleOverlay.HideIfShown();
                    _closeWatch.Stop();
                }
            };
            // The highlight is only drawn for a usable selection; otherwise any earlier highlight
            // is removed.
            if (selection != null && selection.Value.IsUsable) ChartHoverWindow.ShowSelection(selection.Value); else ChartHoverWindow.HideSelection();
            // The window is shown before it is attached to the host and activated, since both act
            // on a window that exists on screen.
            w.Show();
            Native.AttachToHost(w);
            w.Activate();
            // Forces a layout pass so ActualHeight and DesiredSize hold real values for
            // FloorToContentHeight and for the placement code.
            w.UpdateLayout();
            // The panel is framed only when cursor placement was not asked for and the anchor is
            // usable.
            bool framed = !placeAtCursor && anchor != null && anchor.Value.IsUsable;
            // The work area is looked up at the centre of the anchor when framed, otherwise at the
            // cursor point, so the height floor uses the monitor the panel will land on.
            FloorToContentHeight(w, framed ? (anchor.Value.Left + anchor.Value.Right) / 2 : px,
                                    framed ? (anchor.Value.Top + anchor.Value.Bottom) / 2 : py);
            if (framed)
                Native.PlacePanelNearBounds(w, anchor.Value); // measured from the real window, not a guess
            else
            {
                // A panel that has to stay put is placed ONLY at the cursor.
                Native.PlacePanelAtCursor(w, px, py);
                // Unless the panel must stay at the cursor, it is moved if it now covers the
                // selected element.
                if (!stayAtCursor) MoveClearOfSelection(w, selection);
            }
            // The watchdog starts last, once the window is at its final position.
            StartCloseWatch(w);
        }

        /// <summary>
        /// A panel is a convenience window, not permission to hide the element being edited.
        /// If the panel opened at the cursor lands ON the selected element, put it in a
        /// nearby slot while the selection remains visible.
        /// </summary>
        static void MoveClearOfSelection(Window w, ChartScreenBounds? selection)
        {
            // Three ways to leave the panel where it is: no usable selection, window bounds that
            // cannot be read, or bounds that do not overlap the selection. Only an actual overlap
            // moves it near the selection.
            if (selection == null || !selection.Value.IsUsable) return;
            if (!Native.TryGetWindowBoundsPx(w, out var left, out var top, out var right, out var bottom)) return;
            if (!ChartInteractionPolicy.Overlaps(new ChartScreenBounds(left, top, right, bottom), selection.Value)) return;
            Native.PlacePanelNearBounds(w, selection.Value);
        }

        /// <summary>
        /// Restarts the shared watchdog on w, with CloseCurrent as the close action. The saved
        /// chart bounds go in both bounds slots, followed by the saved cursor-distance flag; the
        /// remaining arguments are passed exactly as written here.
        /// </summary>
        static void StartCloseWatch(Window w)
        {
            _closeWatch.Start(w, CloseCurrent, _currentChartBounds, _currentChartBounds,
                              false, _currentCloseOnCursorDistance, 40, true);
        }

        /// <summary>
        /// Floor the panel to the height it just measured, bounded by the work area, so the
        /// content always fits on a monitor scaled above 100%.
        /// </summary>
        static void FloorToContentHeight(Window w, double px, double py)
        {
            // Any failure while reading sizes or the work area leaves MinHeight untouched.
            try
            {
                // The larger of the measured and desired heights counts as the content height;
                // nothing measured yet, and the method gives up.
                double content = Math.Max(w.ActualHeight, w.DesiredSize.Height);
                if (content <= 0) return;
                // The M11 factor of the device transform converts pixels to device-independent
                // units; it is 1 when the window has no presentation source, and a non-positive
                // value is also treated as 1.
                double dpiY = PresentationSource.FromVisual(w)?.CompositionTarget?.TransformToDevice.M11 ?? 1;
                if (dpiY <= 0) dpiY = 1;
                // Work area edges in pixels for the monitor under the given point.
                var (_, top, _, bottom) = Native.WorkAreaPxAt(px, py);
                // Example: a work area 1080 px tall at a factor of 1.5 gives (1080 - 20) / 1.5,
                // about 706.7 units. A work area shorter than 240 px is first raised to 240, which
                // gives 220 at a factor of 1.
                double workH = (Math.Max(240, bottom - top) - 20) / dpiY;
                // Content of 900 units on that monitor gets a floor of 706.7, and the ScrollViewer
                // scrolls the rest; content of 300 gets a floor of 300. The floor is never below
                // 220 unless the content itself is shorter.
                w.MinHeight = Math.Min(content, Math.Max(220, workH));
            }
            catch { /* best effort */ }
        }

        /// <summary>
        /// Creates the bare popup window and hands back, through the out parameter, the StackPanel
        /// that each panel builder fills with rows.
        /// </summary>
        static Window Shell(string title, out StackPanel panel)
        {
            // WPF pt sizes bloat vs the Excel task pane; 11.5 matches the spreadsheet pane text.
            var w = new Window
            {
                Title = title,
                SizeToContent = SizeToContent.WidthAndHeight,
                Topmost = true,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                FontSize = 11.5
            };
            // Scrolled if a window is too short: nothing may ever slip off the bottom of the screen.
            panel = new StackPanel { Margin = new Thickness(8, 6, 8, 6), MinWidth = 170 };
            // With horizontal scrolling disabled the window's width follows the content, while the
            // height can scroll.
            w.Content = new ScrollViewer
            {
                Content = panel,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            return w;
        }

        /// <summary>
        /// A caption of fixed width followed by one control. Panels pass the same caption width to
        /// each row so the controls line up in one column.
        /// </summary>
        static StackPanel Row(string caption, UIElement control,
            double captionWidth = 78) =>
            new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 2, 0, 2),
                Children =
                {
                    new TextBlock { Text = caption, Width = captionWidth, VerticalAlignment = VerticalAlignment.Center },
                    control
                }
            };

        /// <summary>
        /// Adds the items, sets the starting index and only then attaches the handler, so building
        /// a panel never fires changed. The callback gets the index, not the item, so callers map
        /// it back through the same array they passed in.
        /// </summary>
        static ComboBox Combo(IEnumerable<object> items, int selectedIndex,
            Action<int> changed, double width = 120)
        {
            var cb = new ComboBox { Width = width };
            foreach (var i in items) cb.Items.Add(i);
            cb.SelectedIndex = selectedIndex;
            cb.SelectionChanged += (_, __) =>
            {
                // An index of -1 means no item is selected, and it is not passed on.
                if (cb.SelectedIndex >= 0) changed(cb.SelectedIndex);
            };
            return cb;
        }

        /// <summary>
        /// Hover note for a control. The tooltip has to live on the one element - notably a
        /// combo box in a locked-width Grid cell, which will not take a plain border wrapper.
        /// </summary>
        static T Tip<T>(T control, string text) where T : FrameworkElement
        {
            control.ToolTip = text;
            return control;
        }

        /// <summary>
        /// Commits on both LostFocus and Return, so one edit can commit twice, once on Return and
        /// again when focus leaves; each callback in this class reassigns a value from the text, so
        /// the repeat stores the same result.
        /// </summary>
        static TextBox NumBox(string text, Action<string> commit, double width = 120)
        {
            var tb = new TextBox { Width = width, Text = text };
            tb.LostFocus += (_, __) => commit(tb.Text);
            tb.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Return) commit(tb.Text); };
            return tb;
        }

        /// <summary>
        /// A caption row around ColorControl; resetLabel names the picker's reset button and
        /// fallback is the colour shown when nothing is stored.
        /// </summary>
        static StackPanel ColorRow(string caption, string current,
            Action<string> pick, Action auto, double captionWidth = 78,
            string resetLabel = AutomaticColorLabel, string fallback = DefaultInk) =>
            Row(caption, ColorControl(current, pick, auto, resetLabel, fallback), captionWidth);

        /// <summary>
        /// A blank current colour shows the fallback on the button. The picker's callback is split:
        /// a null hex goes to auto, any other value to pick.
        /// </summary>
        static UIElement ColorControl(string current, Action<string> pick,
            Action auto, string resetLabel = AutomaticColorLabel,
            string fallback = DefaultInk) =>
            ColorPickerFlyout.CreateButton(
                string.IsNullOrWhiteSpace(current) ? fallback : current,
                false, hex =>
                {
                    // The affordance deliberately emits null for its Automatic button.
                    if (hex == null) auto();
                    else pick(hex);
                }, resetLabel);

        /// <summary>
        /// A left-aligned white-on-red button used for the delete and remove actions at the bottom
        /// of panels.
        /// </summary>
        static Button DangerButton(string caption, Action onClick)
        {
            var b = new Button
            {
                Content = caption,
                Margin = new Thickness(0, 5, 0, 0),
                Padding = new Thickness(10, 3, 10, 3),
                Foreground = Brushes.White,
                Background = (Brush)new BrushConverter().ConvertFromString(MilestoneDefault),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };
            b.Click += (_, __) => onClick();
            return b;
        }

        /// <summary>
        /// IsChecked is set before the handlers are attached, so building the box never calls
        /// changed.
        /// </summary>
        static CheckBox BoldCheck(bool value, Action<bool> changed)
        {
            var c = new CheckBox
            {
                Content = "Bold",
                IsChecked = value,
                Margin = new Thickness(0, 2, 0, 1)
            };
            c.Checked += (_, __) => changed(true);
            c.Unchecked += (_, __) => changed(false);
            return c;
        }

        /// <summary>
        /// With a null caption the box has no text and is centred, which is how the tier grid's
        /// cells use it; a captioned box is left-aligned.
        /// </summary>
        static CheckBox Flag(string caption, bool value, Action<bool> changed,
            Thickness? margin = null)
        {
            var c = new CheckBox { IsChecked = value, Margin = margin ?? new Thickness(0, 2, 0, 2), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = caption != null ? HorizontalAlignment.Left : HorizontalAlignment.Center };
            if (caption != null) c.Content = caption;
            c.Checked += (_, __) => changed(true);
            c.Unchecked += (_, __) => changed(false);
            return c;
        }

        static readonly object[] DecimalCounts;

        static readonly object[] LineHeightChoices;

        /// <summary>
        /// Caption and control widths shared by the arrow, line height and difference panels so
        /// their rows line up.
        /// </summary>
        const double ArrowCaptionWidth = 70;
        const double ArrowControlWidth = 110;

        /// <summary>Caption width on CAGR and Total Growth label panels.</summary>
        const double GrowthLabelCaptionWidth = 84;

        static readonly object[] LineWeights;
        static readonly string[] LineDashStyles;

        // Label point sizes offered for value line and scoped label text.
        static readonly float[] LabelSizeRange;

        /// <summary>Width of a small field such as a pt size or an affix box.</summary>
        const double AffixBoxWidth = 60;

        const string PrefixTip = "Printed in front of every number with no space, e.g. prefix '$' shows $4";

        // Display scale only - the datasheet keeps the real thousands/millions.
        const string ScaleTip = "Divides every number by this power of ten for DISPLAY only - " +
            "10^6 shows 1,000,000 as 1. The datasheet keeps the real value, so 10^0 puts it back exactly.";

        /// <summary>
        /// Tooltip on every "Apply to All" box made by ScopedRow.
        /// </summary>
        const string ScopeTipSuffix = "Ticked, the change is made to every label in this family. Cleared, it is made only to the label named above and the others keep what they have.";

        const string ScopeAllCaption = "Apply to All";
        /// <summary>
        /// Width of the fixed Grid cell holding the scoped control, so the "Apply to All" boxes
        /// line up whatever control sits in front of them.
        /// </summary>
        const double ScopedControlWidth = 62;
        const double ScopedRowCaptionWidth = 78;
        const string DefaultBorderInk = "#000000";

        static readonly GanttScaleTier[] GanttTiers;
        const double GanttCaptionWidth = 92;
        static readonly GanttSpanTextMode[] GanttSpanTextModes;
        static readonly GanttSpanTextMode[] GanttBarDateModes;
        static readonly object[] GanttTextSizes;

        // ---------- Helpers ----------

        static int DecimalIndex(int stored) =>
            stored >= 0 ? Math.Min(stored, DecimalCounts.Length - 1) : 0;

        /// <summary>
        /// The stored level is clamped to a valid index, e.g. 7 shows as "Level 5" and -1 as
        /// "Default"; the chosen index is committed as the level.
        /// </summary>
        static StackPanel LineHeightRow(int currentLevel, float legacyPercent, Action<int> commit)
        {
            var cb = Combo(LineHeightChoices, Math.Max(0, Math.Min(currentLevel, LineHeightChoices.Length - 1)), commit, ArrowCaptionWidth);
            // A line with no level but a saved percentage still draws at that percentage, so the
            // tooltip tells the user a level choice replaces it.
            if (currentLevel <= 0 && legacyPercent > 0)
            {
                Tip(cb, "This line still uses a saved height of " +
                    legacyPercent.ToString("0.#", CultureInfo.CurrentCulture) +
                    "% of the plot. Choosing a height replaces it.");
            }
            return Row("Line height:", cb, ArrowCaptionWidth);
        }

        /// <summary>
        /// Blank or null text gives null, which axis bounds treat as automatic. The current culture
        /// is tried first and the invariant culture only when that fails; NumberStyles.Any also
        /// accepts signs, group separators and currency symbols.
        /// </summary>
        static double? ParseNum(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length == 0) return null;
            if (double.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out var v)) return v;
            if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out v)) return v;
            return null;
        }

        // ---------- CAGR / Total Growth ----------

        static Window CagrPanel(int idx, ChartModel model, Action<ChartModel> apply)
        {
            // A missing list or an out-of-range index returns null, and Open then shows
            // UnavailablePanel.
            if (model.CagrArrows == null || idx < 0 || idx >= model.CagrArrows.Count) return null;
            var arrow = model.CagrArrows[idx];
            var w = Shell("CAGR arrow", out var p);
            // Choosing a level sets LineHeightPct to 0, so a saved legacy percentage no longer
            // applies.
            p.Children.Add(LineHeightRow(arrow.LineHeightLevel, arrow.LineHeightPct, level =>
            {
                arrow.LineHeightLevel = level;
                arrow.LineHeightPct = 0;
                apply(model);
            }));
            AddGrowthLineStyleControls(p, arrow.LineColor, arrow.ArrowColor, arrow.LineWeight, arrow.LineDashStyle,
                value => { arrow.LineColor = value; apply(model); },
                value => { arrow.ArrowColor = value; apply(model); },
                value => { arrow.LineWeight = value; apply(model); },
                value => { arrow.LineDashStyle = value; apply(model); });
            // The arrow is removed by the index captured when the panel was built, then the panel
            // closes, since it no longer has an element to edit.
            p.Children.Add(DangerButton("Delete this arrow", () =>
            {
                model.CagrArrows.RemoveAt(idx);
                apply(model);
                CloseCurrent();
            }));
            return w;
        }

        /// <summary>
        /// Label formatting for one CAGR arrow; the arrow's line colour is the fallback shown on
        /// the label border colour button.
        /// </summary>
        static Window CagrLabelPanel(int idx, ChartModel model, Action<ChartModel> apply)
        {
            if (model.CagrArrows == null || idx < 0 || idx >= model.CagrArrows.Count) return null;
            var arrow = model.CagrArrows[idx];
            var w = Shell("CAGR label", out var p);
            AddGrowthLabelControls(p, arrow.ValueMode, arrow.TextSize, arrow.TextColor, arrow.TextBold, arrow.Decimals,
                arrow.LabelFill, arrow.LabelBorderColor, arrow.LineColor, arrow.LabelBorderWeight,
                value => { arrow.ValueMode = value; apply(model); },
                value => { arrow.TextSize = value; apply(model); },
                value => { arrow.TextColor = value; apply(model); },
                value => { arrow.TextBold = value; apply(model); },
                value => { arrow.Decimals = value; apply(model); },
                value => { arrow.LabelFill = value; apply(model); },
                value => { arrow.LabelBorderColor = value; apply(model); },
                value => { arrow.LabelBorderWeight = value; apply(model); });
            return w;
        }

        /// <summary>
        /// Same layout as the CAGR arrow panel, acting on the TotalGrowthArrows list instead.
        /// </summary>
        static Window TotalGrowthPanel(int index, ChartModel model, Action<ChartModel> apply)
        {
            if (model.TotalGrowthArrows == null || index < 0 || index >= model.TotalGrowthArrows.Count) return null;
            var growth = model.TotalGrowthArrows[index];
            var w = Shell("Total Growth", out var p);
            p.Children.Add(LineHeightRow(growth.LineHeightLevel, growth.LineHeightPct, level =>
            {
                growth.LineHeightLevel = level;
                growth.LineHeightPct = 0;
                apply(model);
            }));
            AddGrowthLineStyleControls(p, growth.LineColor, growth.ArrowColor, growth.LineWeight, growth.LineDashStyle,
                value => { growth.LineColor = value; apply(model); },
                value => { growth.ArrowColor = value; apply(model); },
                value => { growth.LineWeight = value; apply(model); },
                value => { growth.LineDashStyle = value; apply(model); });
            p.Children.Add(DangerButton("Delete Total Growth", () =>
            {
                model.TotalGrowthArrows.RemoveAt(index);
                apply(model);
                CloseCurrent();
            }));
            return w;
        }

        /// <summary>
        /// Label formatting for one Total Growth arrow, built from the same helper as the CAGR
        /// label.
        /// </summary>
        static Window TotalGrowthLabelPanel(int index, ChartModel model, Action<ChartModel> apply)
        {
            if (model.TotalGrowthArrows == null || index < 0 || index >= model.TotalGrowthArrows.Count) return null;
            var growth = model.TotalGrowthArrows[index];
            var w = Shell("Total Growth label", out var p);
            AddGrowthLabelControls(p, growth.ValueMode, growth.TextSize, growth.TextColor, growth.TextBold, growth.Decimals,
                growth.LabelFill, growth.LabelBorderColor, growth.LineColor, growth.LabelBorderWeight,
                value => { growth.ValueMode = value; apply(model); },
                value => { growth.TextSize = value; apply(model); },
                value => { growth.TextColor = value; apply(model); },
                value => { growth.TextBold = value; apply(model); },
                value => { growth.Decimals = value; apply(model); },
                value => { growth.LabelFill = value; apply(model); },
                value => { growth.LabelBorderColor = value; apply(model); },
                value => { growth.LabelBorderWeight = value; apply(model); });
            return w;
        }

        /// <summary>
        /// Shared line controls for CAGR and Total Growth arrows. Each setter is one of the
        /// caller's lambdas, which writes the value and calls apply.
        /// </summary>
        static void AddGrowthLineStyleControls(StackPanel panel, string lineColor, string arrowColor,
            float lineWeight, string dashStyle, Action<string> setLineColor, Action<string> setArrowColor,
            Action<float> setLineWeight, Action<string> setDashStyle)
        {
            panel.Children.Add(ColorRow("Line color:", lineColor, setLineColor, () => setLineColor(null),
                ArrowCaptionWidth, AutomaticColorLabel, DefaultInk));
            // The arrow colour button falls back to the line colour, or to black when that is
            // blank, so an unset arrow shows the colour it inherits.
            panel.Children.Add(ColorRow("Arrow color:", arrowColor, setArrowColor, () => setArrowColor(null),
                ArrowCaptionWidth, AutomaticColorLabel, string.IsNullOrWhiteSpace(lineColor) ? DefaultInk : lineColor));
            // Stored weights are matched within 0.05, with 0 read as 1 pt. Example: 2.25 selects
            // index 3; 1.2 matches nothing, so index 1 (1 pt) is shown without being written.
            var weights = new object[] { 0.75f, 1f, 1.5f, 2.25f, 3f };
            int wi = 1;
            for (int k = 0; k < weights.Length; k++)
            {
                if (Math.Abs((float)weights[k] - (lineWeight > 0 ? lineWeight : 1f)) < 0.05f) wi = k;
            }
            panel.Children.Add(Row("Line weight:", Combo(weights, wi, i => setLineWeight((float)weights[i]), 75), ArrowCaptionWidth));
            // A null style counts as "Solid", and a name not in the list shows index 0.
            int di = Array.FindIndex(LineDashStyles, value => string.Equals(value, dashStyle ?? "Solid", StringComparison.OrdinalIgnoreCase));
            panel.Children.Add(Row("Line style:", Combo(LineDashStyles.Cast<object>(), di < 0 ? 0 : di,
                i => setDashStyle(LineDashStyles[i]), ArrowControlWidth), ArrowCaptionWidth));
        }

        static void AddGrowthLabelControls(StackPanel panel, GrowthValueMode valueMode, float textSize,
            string textColor, bool textBold, int decimals, string fill, string borderColor,
            string borderColorFallback, float borderWeight, Action<GrowthValueMode> setValueMode,
            Action<float> setTextSize, Action<string> setTextColor, Action<bool> setTextBold,
            Action<int> setDecimals, Action<string> setFill, Action<string> setBorderColor,
            Action<float> setBorderWeight)
        {
            // The options menu and its order come from GrowthMath, which maps the value mode to an
            // index and back.
            panel.Children.Add(Row("Options:", Combo(GrowthMath.Menu.Select(mode => (object)GrowthMath.MenuText(mode)),
                GrowthMath.MenuIndex(valueMode), index => setValueMode(GrowthMath.MenuAt(index)), ArrowControlWidth),
                GrowthLabelCaptionWidth));
            var sizes = new object[] { 5f, 6f, 7f, 8f, 9f, 10f, 11f, 12f, 14f, 16f, 18f, 20f };
            // A size of 0 is shown as 9 pt; a size not in the list shows index 4, which is also 9
            // pt.
            int si = Array.IndexOf(sizes, textSize > 0 ? textSize : 9f);
            panel.Children.Add(Row("Text size:", Combo(sizes, si < 0 ? 4 : si, i => setTextSize((float)sizes[i]), AffixBoxWidth),
                GrowthLabelCaptionWidth));
            panel.Children.Add(BoldCheck(textBold, setTextBold));
            panel.Children.Add(Row("Decimals:", Combo(DecimalCounts, DecimalIndex(decimals), setDecimals, AffixBoxWidth),
                GrowthLabelCaptionWidth));
            panel.Children.Add(ColorRow("Text color:", textColor, setTextColor, () => setTextColor(null),
                GrowthLabelCaptionWidth, AutomaticColorLabel, DefaultInk));
            panel.Children.Add(ColorRow("Background:", fill, setFill, () => setFill(null),
                GrowthLabelCaptionWidth, AutomaticColorLabel, "#FFFFFF"));
            panel.Children.Add(ColorRow("Border color:", borderColor, setBorderColor, () => setBorderColor(null),
                GrowthLabelCaptionWidth, AutomaticColorLabel,
                string.IsNullOrWhiteSpace(borderColorFallback) ? DefaultInk : borderColorFallback));
            // Border weight defaults to 0.75, and index 1 is 0.75 in LineWeights. Example: 0.8
            // matches index 2, while 1.2 matches nothing and leaves index 1.
            int wi = 1;
            for (int k = 0; k < LineWeights.Length; k++)
            {
                if (Math.Abs((float)LineWeights[k] - (borderWeight > 0 ? borderWeight : 0.75f)) < 0.05f) wi = k;
            }
            panel.Children.Add(Row("Border weight:", Combo(LineWeights, wi, i => setBorderWeight((float)LineWeights[i]), 75),
                GrowthLabelCaptionWidth));
        }

        // ---------- Series connectors / value lines / gridlines ----------

        static Window SeriesConnectorPanel(ChartModel model, Action<ChartModel> apply)
        {
            // A missing connector style is replaced by the default when the panel opens, before
            // any edit and without calling apply.
            if (model == null) return null;
            if (model.SeriesConnectorStyle == null) model.SeriesConnectorStyle = ChartModel.DefaultConnectorStyle();
            var w = Shell("Series Connectors", out var p);
            AddLineStyleControls(p, model.SeriesConnectorStyle, () => apply(model));
            return w;
        }

        /// <summary>
        /// When no annotations exist yet, one is made per value in the plain ValueLines list; a
        /// non-empty annotation list is left as it is.
        /// </summary>
        static void EnsureValueLineAnnotations(ChartModel model)
        {
            if (model.ValueLineAnnotations != null && model.ValueLineAnnotations.Count > 0) return;
            if (model.ValueLines == null) return;
            model.ValueLineAnnotations = model.ValueLines.Select(value => new ValueLineAnnotation { Value = value }).ToList();
        }

        /// <summary>
        /// Copies the annotations back to the older ValueLines list so both views of the value
        /// lines agree after an edit or delete.
        /// </summary>
        static void SyncLegacyValueLines(ChartModel model) => ValueLineLevel.SyncLegacyList(model);

        /// <summary>
        /// Value box shared by the line and label panels, showing the value with the label's own
        /// decimals.
        /// </summary>
        static StackPanel ValueLineLevelRow(ValueLineAnnotation line, ChartModel model, Action<ChartModel> apply) =>
            Row("Value:", NumBoxText(ValueLineLabel.Number(line.Value, ValueLineLabel.Decimals(model, line)), text =>
            {
                // Text that does not parse is ignored; the box keeps what was typed and the model
                // keeps its value.
                var v = ParseNum(text);
                if (!v.HasValue) return;
                line.Value = v.Value;
                // Example: if DecimalsNeeded reports 2 for the new value while the chart shows 1
                // decimal, LabelDecimals becomes 2; when it needs no more than the chart's own
                // decimals, -1 is stored instead.
                int needed = ValueLineStops.DecimalsNeeded(v.Value);
                line.LabelDecimals = needed > model.Decimals ? needed : -1;
                SyncLegacyValueLines(model);
                apply(model);
            }, 120), ScopedRowCaptionWidth);

        /// <summary>
        /// EnsureValueLineAnnotations runs first, so a chart holding only plain values still opens
        /// here; an index outside the annotations returns null.
        /// </summary>
        static Window ValueLinePanel(int index, ChartModel model, Action<ChartModel> apply)
        {
            EnsureValueLineAnnotations(model);
            if (model.ValueLineAnnotations == null || index < 0 || index >= model.ValueLineAnnotations.Count) return null;
            var line = model.ValueLineAnnotations[index];
            var w = Shell("Value Line", out var p);
            p.Children.Add(ValueLineLevelRow(line, model, apply));
            // Value lines get an extra 4 pt choice on top of the arrow weights; 0 is read as 1 pt,
            // which is index 1.
            var weights = new object[] { 0.75f, 1f, 1.5f, 2.25f, 3f, 4f };
            int wi = 1;
            for (int k = 0; k < weights.Length; k++)
            {
                if (Math.Abs((float)weights[k] - (line.LineWeight > 0 ? line.LineWeight : 1f)) < 0.05f) wi = k;
            }
            p.Children.Add(Row("Line weight:", Combo(weights, wi, i =>
            {
                line.LineWeight = (float)weights[i];
                apply(model);
            }, 75), ScopedRowCaptionWidth));
            p.Children.Add(ColorRow("Line color:", line.LineColor,
                color => { line.LineColor = color; apply(model); },
                () => { line.LineColor = null; apply(model); },
                ScopedRowCaptionWidth, AutomaticColorLabel, DefaultInk));
            var dashValues = new[] { "Solid", "Round Dot", "Square Dot", "Dash", "Dash Dot", "Long Dash", "Long Dash Dot" };
            // A null dash style counts as "Dash", and an unmatched name shows index 3, which is
            // also Dash.
            int di = Array.FindIndex(dashValues, value => string.Equals(value, line.DashStyle ?? "Dash", StringComparison.OrdinalIgnoreCase));
            p.Children.Add(Row("Dash style:", Combo(dashValues.Cast<object>().ToArray(), di < 0 ? 3 : di, i =>
            {
                line.DashStyle = dashValues[i];
                apply(model);
            }, ArrowControlWidth), ScopedRowCaptionWidth));
            // The annotation is removed, the plain list is resynced so the value does not
            // reappear, and then the panel closes.
            p.Children.Add(DangerButton("Delete Value Line", () =>
            {
                model.ValueLineAnnotations.RemoveAt(index);
                SyncLegacyValueLines(model);
                apply(model);
                CloseCurrent();
            }));
            return w;
        }

        /// <summary>
        /// Text panel for one value line, sharing the value box with the line panel.
        /// </summary>
        static Window ValueLineLabelPanel(int index, ChartModel model, Action<ChartModel> apply)
        {
            EnsureValueLineAnnotations(model);
            if (model.ValueLineAnnotations == null || index < 0 || index >= model.ValueLineAnnotations.Count) return null;
            var line = model.ValueLineAnnotations[index];
            var w = Shell("Value Line Text", out var p);
            p.Children.Add(ValueLineLevelRow(line, model, apply));
            // The size list includes the stored size even when it is not a standard one. If the
            // lookup still fails, 9 pt and then the first entry are tried.
            var sizes = LabelSizeChoices(line.LabelSize);
            int si = LabelSizeIndex(sizes, line.LabelSize);
            if (si < 0) si = LabelSizeIndex(sizes, 9f);
            if (si < 0) si = 0;
            p.Children.Add(Row("Text size:", Combo(sizes.Cast<object>(), si, i =>
            {
                line.LabelSize = sizes[i];
                apply(model);
            }, AffixBoxWidth), ScopedRowCaptionWidth));
            p.Children.Add(ColorRow("Text color:", line.LabelColor,
                color => { line.LabelColor = color; apply(model); },
                () => { line.LabelColor = null; apply(model); },
                ScopedRowCaptionWidth, AutomaticColorLabel, DefaultInk));
            p.Children.Add(BoldCheck(line.LabelBold, value => { line.LabelBold = value; apply(model); }));
            // The prefix is trimmed, and a blank entry is stored as null so no prefix is drawn.
            p.Children.Add(Row("Prefix:", Tip(NumBoxText(line.Prefix ?? "", value =>
            {
                line.Prefix = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                apply(model);
            }, AffixBoxWidth), PrefixTip), ScopedRowCaptionWidth));
            p.Children.Add(Row("Unit suffix:", Tip(NumBoxText(line.Suffix ?? "", value =>
            {
                line.Suffix = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                apply(model);
            }, AffixBoxWidth), SuffixTip), ScopedRowCaptionWidth));
            return w;
        }

        /// <summary>
        /// A missing gridline style is created when the panel opens.
        /// </summary>
        static Window GridlinePanel(ChartModel model, Action<ChartModel> apply)
        {
            if (model.Gridlines == null) model.Gridlines = new GridlineStyle();
            var style = model.Gridlines;
            var w = Shell("Gridlines", out var p);
            AddLineStyleControls(p, style, () => apply(model));
            p.Children.Add(DangerButton("Remove Gridlines", () =>
            {
                // Removing only turns gridlines off; the style is kept on the model.
                model.ShowGridlines = false;
                apply(model);
                CloseCurrent();
            }));
            return w;
        }

        /// <summary>
        /// Line weight, colour and dash controls shared by series connectors, gridlines and Gantt
        /// row separators. Here apply takes no model, because the caller's lambda already holds it.
        /// </summary>
        static void AddLineStyleControls(StackPanel panel, GridlineStyle style, Action apply)
        {
            int wi = 1;
            for (int k = 0; k < LineWeights.Length; k++)
            {
                if (Math.Abs((float)LineWeights[k] - (style.LineWeight > 0 ? style.LineWeight : 0.75f)) < 0.05f) wi = k;
            }
            panel.Children.Add(Row("Line weight:", Combo(LineWeights, wi, i =>
            {
                style.LineWeight = (float)LineWeights[i];
                apply();
            }, 75), ScopedRowCaptionWidth));
            // Unlike the other colour rows, the reset button here is labelled "Black" and writes
            // DefaultInk rather than null.
            panel.Children.Add(ColorRow("Line color:", style.Color,
                color => { style.Color = color; apply(); },
                () => { style.Color = DefaultInk; apply(); },
                ScopedRowCaptionWidth, "Black", DefaultInk));
            int di = Array.FindIndex(LineDashStyles, value => string.Equals(value, style.DashStyle ?? "Solid", StringComparison.OrdinalIgnoreCase));
            panel.Children.Add(Row("Dash style:", Combo(LineDashStyles.Cast<object>(), di < 0 ? 0 : di, i =>
            {
                style.DashStyle = LineDashStyles[i];
                apply();
            }, ArrowControlWidth), ScopedRowCaptionWidth));
        }

        // ---------- Level difference ----------

        static void AddDifferencePartStyleControls(StackPanel panel, string color, float weight, string dashStyle,
            string colorFallback, float defaultWeight, Action<string> setColor, Action<float> setWeight,
            Action<string> setDashStyle)
        {
            // Line colour for one part of a level difference. A blank fallback shows black, so the
            // button never shows an empty colour.
            panel.Children.Add(ColorRow("Line color:", color, setColor, () => setColor(null),
                ArrowCaptionWidth, AutomaticColorLabel, string.IsNullOrWhiteSpace(colorFallback) ? DefaultInk : colorFallback));
            // This list starts at 0.5, so index 1 is 0.75. A weight of 0 is read as the caller's
            // default: 1f for the arrow matches index 2, and 0.75f for the lines matches index 1.
            var weights = new object[] { 0.5f, 0.75f, 1f, 1.5f, 2.25f, 3f };
            int wi = 1;
            for (int k = 0; k < weights.Length; k++)
            {
                if (Math.Abs((float)weights[k] - (weight > 0 ? weight : defaultWeight)) < 0.05f) wi = k;
            }
            panel.Children.Add(Row("Line weight:", Combo(weights, wi, i => setWeight((float)weights[i]), 75), ArrowCaptionWidth));
            int di = Array.FindIndex(LineDashStyles, value => string.Equals(value, dashStyle ?? "Solid", StringComparison.OrdinalIgnoreCase));
            panel.Children.Add(Row("Line style:", Combo(LineDashStyles.Cast<object>(), di < 0 ? 0 : di,
                i => setDashStyle(LineDashStyles[i]), ArrowControlWidth), ArrowCaptionWidth));
        }

        static Window LevelDifferenceLinesPanel(int index, ChartModel model, Action<ChartModel> apply)
        {
            // At looks up the difference by index and Valid decides whether it can be edited; when
            // it cannot, the builder returns null and Open shows UnavailablePanel.
            var difference = LevelDifferenceRules.At(model, index);
            if (!ChartFeatureRules.Valid(difference, model)) return null;
            var w = Shell("Level Difference Lines", out var p);
            AddDifferencePartStyleControls(p, difference.LineColor, difference.LineWeight, difference.LineDashStyle, DefaultInk, 0.75f,
                value => { difference.LineColor = value; apply(model); },
                value => { difference.LineWeight = value; apply(model); },
                value => { difference.LineDashStyle = value; apply(model); });
            return w;
        }

        /// <summary>
        /// Arrow part of a level difference. Its colour falls back to the difference's line colour,
        /// then to black.
        /// </summary>
        static Window LevelDifferenceArrowPanel(int index, ChartModel model, Action<ChartModel> apply)
        {
            var difference = LevelDifferenceRules.At(model, index);
            if (!ChartFeatureRules.Valid(difference, model)) return null;
            var w = Shell("Level Difference Arrow", out var p);
            AddDifferencePartStyleControls(p, difference.ArrowColor, difference.ArrowWeight, difference.ArrowDashStyle,
                string.IsNullOrWhiteSpace(difference.LineColor) ? DefaultInk : difference.LineColor, 1f,
                value => { difference.ArrowColor = value; apply(model); },
                value => { difference.ArrowWeight = value; apply(model); },
                value => { difference.ArrowDashStyle = value; apply(model); });
            p.Children.Add(DangerButton("Delete Level Difference", () =>
            {
                // The index is checked again when the button is clicked, and the legacy copy is
                // synced only when something was removed; apply and close run either way.
                if (index >= 0 && index < (model.LevelDifferences?.Count ?? 0))
                {
                    model.LevelDifferences.RemoveAt(index);
                    LevelDifferenceRules.SyncLegacy(model);
                }
                apply(model);
                CloseCurrent();
            }));
            return w;
        }

        /// <summary>
        /// Text formatting for a level difference, using GrowthMath's level difference menu rather
        /// than the growth menu.
        /// </summary>
        static Window LevelDifferenceLabelPanel(int index, ChartModel model, Action<ChartModel> apply)
        {
            var difference = LevelDifferenceRules.At(model, index);
            if (!ChartFeatureRules.Valid(difference, model)) return null;
            var w = Shell("Level Difference Text", out var p);
            var options = GrowthMath.LevelDifferenceMenu;
            p.Children.Add(Row("Options:", Combo(options.Select(mode => (object)GrowthMath.MenuText(mode)),
                GrowthMath.MenuIndex(options, difference.ValueMode), i =>
                {
                    difference.ValueMode = GrowthMath.MenuAt(options, i);
                    apply(model);
                }, ArrowControlWidth), GrowthLabelCaptionWidth));
            p.Children.Add(Row("Prefix:", Tip(NumBoxText(difference.Prefix ?? "", value =>
            {
                difference.Prefix = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                apply(model);
            }, AffixBoxWidth), PrefixTip), GrowthLabelCaptionWidth));
            p.Children.Add(Row("Suffix:", Tip(NumBoxText(difference.Suffix ?? "", value =>
            {
                difference.Suffix = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                apply(model);
            }, AffixBoxWidth), SuffixTip), GrowthLabelCaptionWidth));
            var sizes = new object[] { 5f, 6f, 7f, 8f, 9f, 10f, 11f, 12f, 14f, 16f, 18f, 20f };
            int si = Array.IndexOf(sizes, difference.TextSize > 0 ? difference.TextSize : 9f);
            p.Children.Add(Row("Text size:", Combo(sizes, si < 0 ? 4 : si, i =>
            {
                difference.TextSize = (float)sizes[i];
                apply(model);
            }, AffixBoxWidth), GrowthLabelCaptionWidth));
            p.Children.Add(BoldCheck(difference.TextBold, value => { difference.TextBold = value; apply(model); }));
            // The index is stored as the decimal count, as with DecimalCounts elsewhere.
            p.Children.Add(Row("Decimals:", Combo(DecimalCounts, DecimalIndex(difference.Decimals), i =>
            {
                difference.Decimals = i;
                apply(model);
            }, AffixBoxWidth), GrowthLabelCaptionWidth));
            p.Children.Add(ColorRow("Text color:", difference.TextColor,
                color => { difference.TextColor = color; apply(model); },
                () => { difference.TextColor = null; apply(model); },
                GrowthLabelCaptionWidth, AutomaticColorLabel, DefaultInk));
            p.Children.Add(ColorRow("Background:", difference.LabelFill,
                color => { difference.LabelFill = color; apply(model); },
                () => { difference.LabelFill = null; apply(model); },
                GrowthLabelCaptionWidth, AutomaticColorLabel, "#FFFFFF"));
            p.Children.Add(ColorRow("Border color:", difference.LabelBorderColor,
                color => { difference.LabelBorderColor = color; apply(model); },
                () => { difference.LabelBorderColor = null; apply(model); },
                GrowthLabelCaptionWidth, AutomaticColorLabel,
                string.IsNullOrWhiteSpace(difference.LineColor) ? DefaultInk : difference.LineColor));
            int wi = 1;
            for (int k = 0; k < LineWeights.Length; k++)
            {
                if (Math.Abs((float)LineWeights[k] - (difference.LabelBorderWeight > 0 ? difference.LabelBorderWeight : 0.75f)) < 0.05f) wi = k;
            }
            p.Children.Add(Row("Border width:", Combo(LineWeights, wi, i =>
            {
                difference.LabelBorderWeight = (float)LineWeights[i];
                apply(model);
            }, 75), GrowthLabelCaptionWidth));
            return w;
        }

        // ---------- Segment / total / category labels ----------

        static Window VLabelPanel(ChartModel model, Action<ChartModel> apply, int category, int series)
        {
            // A missing segment label style is created on open, and that style becomes the
            // chart-wide base for the scoped rows.
            if (model.VLabels == null) model.VLabels = new TextStyle();
            var style = model.VLabels;
            // For point-based charts the clicked category is a series index, so the title names
            // that series. Other charts name the category and series only when both are in range;
            // otherwise the title stays generic.
            bool pointBased = ChartFeatureRules.IsPointBased(model.Type);
            string title = "Segment Labels";
            if (pointBased && category >= 0 && category < model.Series.Count)
                title = "Segment Label — " + model.Series[category].Name;
            else if (!pointBased && category >= 0 && category < model.Categories.Count && series >= 0 && series < model.Series.Count)
                title = "Segment Label — " + model.Categories[category] + " / " + model.Series[series].Name;
            var w = Shell(title, out var p);
            // The position row appears only for chart types that allow positions, and only when a
            // specific label was clicked. An unmatched stored position shows index 0.
            var positions = SegmentLabelPositionRules.Allowed(model.Type);
            if (positions.Count > 0 && category >= 0 && series >= 0)
            {
                string current = SegmentLabelPositionRules.Get(model, category, series);
                int pi = positions.Select((value, index) => new { value, index })
                    .Where(item => string.Equals(item.value, current, StringComparison.OrdinalIgnoreCase))
                    .Select(item => item.index)
                    .DefaultIfEmpty(0)
                    .First();
                p.Children.Add(Row("Position:", Combo(positions.Cast<object>(), pi, i =>
                {
                    SegmentLabelPositionRules.Set(model, category, series, positions[i]);
                    apply(model);
                }, GanttCaptionWidth), ScopedRowCaptionWidth));
            }
            // Circular charts also get a percent mode and an inside/outside choice. A
            // PieLabelsOutside that is not false, null included, shows "Outside".
            if (ChartFeatureRules.IsCircular(model.Type))
            {
                p.Children.Add(Row("Show as:", Combo(PercentLabelModes.Display.Cast<object>(),
                    PercentLabelModes.ToDisplayIndex(model.PercentLabelMode), i =>
                    {
                        model.PercentLabelMode = PercentLabelModes.FromDisplayIndex(i);
                        apply(model);
                    }, 128), ScopedRowCaptionWidth));
                p.Children.Add(Row("Place:", Combo(new object[] { "Inside", "Outside" }, model.PieLabelsOutside != false ? 1 : 0, i =>
                {
                    model.PieLabelsOutside = i == 1;
                    apply(model);
                }, 128), ScopedRowCaptionWidth));
            }
            // Percent-stacked column, bar and area charts get the same "Show as" choice.
            if (model.ShowAsPercent &&
                (model.Type == BriritoChartType.StackedColumn || model.Type == BriritoChartType.StackedBar || model.Type == BriritoChartType.StackedArea))
            {
                p.Children.Add(Row("Show as:", Combo(PercentLabelModes.Display.Cast<object>(),
                    PercentLabelModes.ToDisplayIndex(model.PercentLabelMode), i =>
                    {
                        model.PercentLabelMode = PercentLabelModes.FromDisplayIndex(i);
                        apply(model);
                    }, 128), ScopedRowCaptionWidth));
            }
            // The scoped rows return their reset panel, which is added last so the reset button
            // sits under the number format and series colour rows.
            var targets = SegmentLabelTargets(model);
            var reset = AddScopedLabelStyleRows(p, model, apply, LabelStyleFamily.SegmentLabels, style, targets,
                IndexOfTarget(targets, category, series), 10f);
            AddNumberFormatRows(p, model, apply, style);
            // For point-based charts the clicked category is the series, so the colour well opens
            // on that series.
            AddSegmentLabelSeriesColor(p, model, apply, pointBased ? category : series);
            p.Children.Add(reset);
            return w;
        }

        /// <summary>
        /// Adds a series chooser and a colour well for segment label colour per series; with no
        /// series nothing is added.
        /// </summary>
        static void AddSegmentLabelSeriesColor(StackPanel panel, ChartModel model, Action<ChartModel> apply, int preselect)
        {
            if (model.Series == null || model.Series.Count == 0) return;
            // The preselected series is clamped into range, e.g. -1 opens on series 0.
            int selected = Math.Max(0, Math.Min(preselect, model.Series.Count - 1));
            var well = new StackPanel();

            // Rebuilds the well for the chosen series. The local copy keeps each handler tied to
            // the series shown when it was built, and the fallback shows the colour the renderer
            // actually draws.
            void FillWell()
            {
                int series = selected;
                var row = ColorRow("Its color:", SegmentLabelColorRules.Get(model, series),
                    hex => { SegmentLabelColorRules.Set(model, series, hex); apply(model); },
                    () => { SegmentLabelColorRules.Set(model, series, null); apply(model); },
                    ScopedRowCaptionWidth, AutomaticColorLabel, ChartRenderer.EffectiveSegmentLabelColor(model, series));
                row.Children.Add(Tip(SmallButton("Reset", () =>
                {
                    SegmentLabelColorRules.Set(model, series, null);
                    apply(model);
                    // The well is rebuilt after a reset so its button shows the automatic colour
                    // that now applies.
                    FillWell();
                }), "Put this series' labels back to automatic - white or dark, whichever reads on its own fill."));
                well.Children.Clear();
                well.Children.Add(row);
            }

            // Changing the series only rebuilds the well; nothing is written to the model until a
            // colour is picked.
            panel.Children.Add(Row("Series:", Tip(Combo(model.Series.Select(s => (object)s.Name).ToList(), selected, i =>
            {
                selected = i;
                FillWell();
            }, GanttCaptionWidth), "Which series' labels the colour below applies to. The well shows what that series' labels are drawn in now."),
                ScopedRowCaptionWidth));
            panel.Children.Add(well);
            FillWell();
        }

        static Button SmallButton(string caption, Action onClick)
        {
            var b = new Button
            {
                Content = caption,
                Margin = new Thickness(6, 0, 0, 0),
                Padding = new Thickness(6, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            b.Click += (_, __) => onClick();
            return b;
        }

        /// <summary>
        /// The colour each family's label is drawn in now, used as the colour button's fallback;
        /// any family other than category and segment labels is treated as totals.
        /// </summary>
        static string EffectiveLabelColor(ChartModel model, LabelStyleFamily family, int cat, int series)
        {
            switch (family)
            {
                case LabelStyleFamily.CategoryLabels:
                    return ChartRenderer.EffectiveCategoryLabelColor(model, cat);
                case LabelStyleFamily.SegmentLabels:
                    return ChartRenderer.EffectiveSegmentLabelColorAt(model, cat, series);
                default:
                    return ChartRenderer.EffectiveTotalLabelColor(model, cat, series);
            }
        }

        /// <summary>
        /// A size of 0 or less, or one already in the range, returns the shared range unchanged.
        /// Otherwise a copy gets the size inserted before the first larger entry: 13 lands between
        /// 12 and 14, and 30 is appended at the end.
        /// </summary>
        public static IReadOnlyList<float> LabelSizeChoices(float current)
        {
            if (current <= 0 || Array.IndexOf(LabelSizeRange, current) >= 0) return LabelSizeRange;
            var list = new List<float>(LabelSizeRange.Length + 1);
            list.AddRange(LabelSizeRange);
            int at = list.FindIndex(size => size > current);
            list.Insert(at < 0 ? list.Count : at, current);
            return list;
        }

        /// <summary>
        /// Exact float comparison, returning -1 when the size is absent.
        /// </summary>
        static int LabelSizeIndex(IReadOnlyList<float> sizes, float size)
        {
            for (int k = 0; k < sizes.Count; k++)
            {
                if (sizes[k] == size) return k;
            }
            return -1;
        }

        /// <summary>
        /// A missing or blank category name, or an out-of-range index, gets the default name, with
        /// negative indices treated as 0.
        /// </summary>
        static string TargetName(ChartModel model, int category)
        {
            if (model?.Categories == null || category < 0 || category >= model.Categories.Count ||
                string.IsNullOrWhiteSpace(model.Categories[category]))
                return ChartDataMutation.DefaultCategoryName(Math.Max(category, 0));
            return model.Categories[category];
        }

        static string TargetSeriesName(ChartModel model, int series)
        {
            if (model?.Series == null || series < 0 || series >= model.Series.Count ||
                string.IsNullOrWhiteSpace(model.Series[series].Name))
                return ChartDataMutation.DefaultSeriesName(Math.Max(series, 0));
            return model.Series[series].Name;
        }

        /// <summary>
        /// One target per category, with Series -1 since category labels are not split by series.
        /// </summary>
        static List<LabelTarget> CategoryLabelTargets(ChartModel model)
        {
            var list = new List<LabelTarget>();
            if (model?.Categories == null) return list;
            for (int c = 0; c < model.Categories.Count; c++)
                list.Add(new LabelTarget { Name = TargetName(model, c), Cat = c, Series = -1 });
            return list;
        }

        static List<LabelTarget> TotalLabelTargets(ChartModel model)
        {
            var list = new List<LabelTarget>();
            if (model?.Categories == null) return list;
            // When totals are keyed by series, each category gets one target per series, e.g. 2
            // categories and 3 series give 6 targets named "category - series". Otherwise each
            // category gets one target with Series -1.
            bool bySeries = LabelStyleOverrideRules.TotalsAreKeyedBySeries(model.Type) && model.Series != null && model.Series.Count > 0;
            for (int c = 0; c < model.Categories.Count; c++)
            {
                if (!bySeries)
                {
                    list.Add(new LabelTarget { Name = TargetName(model, c), Cat = c, Series = -1 });
                }
                else
                {
                    for (int s = 0; s < model.Series.Count; s++)
                        list.Add(new LabelTarget { Name = TargetName(model, c) + " - " + TargetSeriesName(model, s), Cat = c, Series = s });
                }
            }
            return list;
        }

        static List<LabelTarget> SegmentLabelTargets(ChartModel model)
        {
            var list = new List<LabelTarget>();
            if (model == null) return list;
            // Point-based charts get one target per series, with the series index in Cat and 0 in
            // Series, matching how their clicks report the series.
            if (ChartFeatureRules.IsPointBased(model.Type))
            {
                if (model.Series == null) return list;
                for (int s = 0; s < model.Series.Count; s++)
                    list.Add(new LabelTarget { Name = TargetSeriesName(model, s), Cat = s, Series = 0 });
                return list;
            }
            if (model.Categories == null) return list;
            bool circular = ChartFeatureRules.IsCircular(model.Type);
            int seriesCount = model.Series?.Count ?? 0;
            for (int c = 0; c < model.Categories.Count; c++)
            {
                // Circular charts and charts with one series or none get one target per category
                // with Series 0; others get one per category and series pair.
                if (circular || seriesCount <= 1)
                {
                    list.Add(new LabelTarget { Name = TargetName(model, c), Cat = c, Series = 0 });
                }
                else
                {
                    for (int s = 0; s < seriesCount; s++)
                        list.Add(new LabelTarget { Name = TargetName(model, c) + " - " + TargetSeriesName(model, s), Cat = c, Series = s });
                }
            }
            return list;
        }

        /// <summary>
        /// Finds the clicked label among the targets: first an exact category and series match,
        /// then any target in that category, then index 0. Example: a click on category 2, series 5
        /// against targets keyed by category alone matches in the second loop.
        /// </summary>
        static int IndexOfTarget(IReadOnlyList<LabelTarget> targets, int category, int series)
        {
            if (targets == null || targets.Count == 0 || category < 0) return 0;
            for (int k = 0; k < targets.Count; k++)
            {
                if (targets[k].Cat == category && targets[k].Series == series) return k;
            }
            for (int k = 0; k < targets.Count; k++)
            {
                if (targets[k].Cat == category) return k;
            }
            return 0;
        }

        /// <summary>
        /// The control sits in a fixed-width Grid cell so each "Apply to All" box lines up. The box
        /// only reports its state through changed; it does not touch the model itself.
        /// </summary>
        static StackPanel ScopedRow(string caption, UIElement control, bool value, bool enabled, Action<bool> changed)
        {
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            row.Children.Add(new TextBlock { Text = caption, Width = ScopedRowCaptionWidth, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(new Grid
            {
                Width = ScopedControlWidth,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { control }
            });
            var all = new CheckBox
            {
                Content = ScopeAllCaption,
                IsChecked = value,
                IsEnabled = enabled,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = ScopeTipSuffix
            };
            all.Checked += (_, __) => changed(true);
            all.Unchecked += (_, __) => changed(false);
            row.Children.Add(all);
            return row;
        }

        /// <summary>
        /// Size, colour and bold rows that write either chart-wide or to a single label. The three
        /// "all" flags live outside BuildRows, so a rebuild keeps the ticks. The returned reset
        /// panel is placed by the caller.
        /// </summary>
        static StackPanel AddScopedLabelStyleRows(StackPanel panel, ChartModel model, Action<ChartModel> apply,
            LabelStyleFamily family, TextStyle chartWide, IReadOnlyList<LabelTarget> targets, int selected, float defaultSize)
        {
            bool allSizes = true;
            bool allColors = true;
            bool allBold = true;
            // The selected target is clamped into range, and -1 when there are no targets, which
            // turns off scoping below.
            int index = targets == null || targets.Count == 0 ? -1 : Math.Max(0, Math.Min(selected, targets.Count - 1));
            var rows = new StackPanel();
            var reset = new StackPanel { Margin = new Thickness(ScopedRowCaptionWidth, 6, 0, 0) };

            void BuildRows()
            {
                var target = index >= 0 ? targets[index] : null;
                int cat = target != null ? target.Cat : -1;
                int series = target != null ? target.Series : -1;
                var overrides = LabelStyleOverrideRules.List(model, family);
                // Each row opens on the label's effective value: its override when it has one,
                // otherwise the chart-wide value, with defaultSize standing in for a size of 0.
                float baseSize = chartWide.Size > 0 ? chartWide.Size : defaultSize;
                float size = LabelStyleOverrideRules.Size(overrides, cat, series, baseSize);
                string color = LabelStyleOverrideRules.Color(overrides, cat, series, chartWide.Color);
                bool bold = LabelStyleOverrideRules.Bold(overrides, cat, series, chartWide.Bold);
                // Without a specific category there is no single label to scope to, so every
                // change goes chart-wide and the ticks are disabled.
                bool canScope = cat >= 0;
                rows.Children.Clear();
                reset.Children.Clear();

                var sizeChoices = LabelSizeChoices(size);
                int si = LabelSizeIndex(sizeChoices, size);
                if (si < 0) si = LabelSizeIndex(sizeChoices, defaultSize);
                if (si < 0) si = 0;
                rows.Children.Add(ScopedRow("Size:", Combo(sizeChoices.Cast<object>(), si, i =>
                {
                    float chosen = sizeChoices[i];
                    // A chart-wide size also clears every per-label size in the family, so the new
                    // size shows on all labels.
                    if (allSizes || !canScope)
                    {
                        chartWide.Size = chosen;
                        LabelStyleOverrideRules.ClearAllSizes(model, family);
                    }
                    else
                    {
                        LabelStyleOverrideRules.SetSize(model, family, cat, series, chosen);
                    }
                    apply(model);
                }, ScopedControlWidth), allSizes, canScope, v => allSizes = v));

                rows.Children.Add(ScopedRow("Color:", ColorControl(color, hex =>
                {
                    // Colour follows the same rule as size: chart-wide writes also drop every
                    // per-label colour.
                    if (allColors || !canScope)
                    {
                        chartWide.Color = hex;
                        LabelStyleOverrideRules.ClearAllColors(model, family);
                    }
                    else
                    {
                        LabelStyleOverrideRules.SetColor(model, family, cat, series, hex);
                    }
                    apply(model);
                }, () =>
                {
                    // The Automatic button clears to null along the same two paths, chart-wide or
                    // for the one label.
                    if (allColors || !canScope)
                    {
                        chartWide.Color = null;
                        LabelStyleOverrideRules.ClearAllColors(model, family);
                    }
                    else
                    {
                        LabelStyleOverrideRules.SetColor(model, family, cat, series, null);
                    }
                    apply(model);
                }, AutomaticColorLabel, EffectiveLabelColor(model, family, cat, series)), allColors, canScope, v => allColors = v));

                var boldBox = BoldCheck(bold, value =>
                {
                    if (allBold || !canScope)
                    {
                        chartWide.Bold = value;
                        LabelStyleOverrideRules.ClearAllBold(model, family);
                    }
                    else
                    {
                        LabelStyleOverrideRules.SetBold(model, family, cat, series, value);
                    }
                    apply(model);
                });
                // The Bold caption is removed because the row's own caption already says it.
                boldBox.Content = null;
                boldBox.Margin = new Thickness(0);
                boldBox.HorizontalAlignment = HorizontalAlignment.Left;
                boldBox.VerticalAlignment = VerticalAlignment.Center;
                rows.Children.Add(ScopedRow("Bold:", boldBox, allBold, canScope, v => allBold = v));

                // The reset button appears only when this label has an override to drop.
                if (!canScope || LabelStyleOverrideRules.Find(overrides, cat, series) == null) return;
                var resetButton = SmallButton("Reset this label", () =>
                {
                    // A size of 0, a null colour and a null bold are passed to drop each override,
                    // after which the rows are rebuilt from the chart-wide values.
                    LabelStyleOverrideRules.SetSize(model, family, cat, series, 0f);
                    LabelStyleOverrideRules.SetColor(model, family, cat, series, null);
                    LabelStyleOverrideRules.SetBold(model, family, cat, series, null);
                    apply(model);
                    BuildRows();
                });
                resetButton.Margin = new Thickness(0);
                resetButton.HorizontalAlignment = HorizontalAlignment.Left;
                reset.Children.Add(Tip(resetButton, "Drops this one label's own size, colour and boldness, putting it back with the rest. Every other label keeps what it has."));
            }

            // The label chooser appears only when there is more than one target. Switching targets
            // rebuilds the rows but keeps the "Apply to All" ticks.
            if (targets != null && targets.Count > 1)
            {
                panel.Children.Add(Row("Label:", Tip(Combo(targets.Select(target => (object)target.Name).ToList(), index, i =>
                {
                    index = i;
                    BuildRows();
                }, 120), "Which label an unticked 'Apply to All' box acts on. The rows below open on what that label is drawn with now."),
                    ScopedRowCaptionWidth));
            }
            panel.Children.Add(rows);
            BuildRows();
            return reset;
        }

        /// <summary>
        /// Decimals, prefix, suffix and display scale are written to the chart-wide style only;
        /// they have no per-label scope.
        /// </summary>
        static void AddNumberFormatRows(StackPanel panel, ChartModel model, Action<ChartModel> apply, TextStyle style)
        {
            panel.Children.Add(Row("Decimals:", Combo(DecimalCounts, DecimalIndex(style.Decimals), i =>
            {
                style.Decimals = i;
                apply(model);
            }, AffixBoxWidth), ScopedRowCaptionWidth));
            panel.Children.Add(Row("Prefix:", Tip(NumBoxText(style.Prefix ?? "", value =>
            {
                style.Prefix = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                apply(model);
            }, AffixBoxWidth), PrefixTip), ScopedRowCaptionWidth));
            panel.Children.Add(Row("Unit suffix:", Tip(NumBoxText(style.Suffix ?? "", value =>
            {
                style.Suffix = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                apply(model);
            }, AffixBoxWidth), SuffixTip), ScopedRowCaptionWidth));
            // The combo shows NumberLabelFormat's exponent list and maps the chosen index back to
            // an exponent.
            panel.Children.Add(Row("Scale:", Tip(Combo(NumberLabelFormat.ExponentDisplayList().Select(text => (object)text).ToList(),
                NumberLabelFormat.ExponentIndex(style.Exponent), i =>
                {
                    style.Exponent = NumberLabelFormat.ExponentAt(i);
                    apply(model);
                }, ArrowCaptionWidth), ScaleTip), ScopedRowCaptionWidth));
        }

        /// <summary>
        /// True only for a category label feature, giving its category; otherwise it returns false
        /// with the category left at -1.
        /// </summary>
        public static bool TryParseCategoryLabelFeature(string feature, out int category)
        {
            category = -1;
            if (!HiddenLabelRules.TryParseFeature(feature, out var family, out var cat, out _) ||
                family != ChartLabelFamily.CategoryLabels)
                return false;
            category = cat;
            return true;
        }

        /// <summary>
        /// True only for a total label feature, giving its category and series; otherwise it
        /// returns false with both left at -1.
        /// </summary>
        public static bool TryParseTotalLabelFeature(string feature, out int category, out int series)
        {
            category = -1;
            series = -1;
            if (!HiddenLabelRules.TryParseFeature(feature, out var family, out var cat, out var ser) ||
                family != ChartLabelFamily.TotalLabels)
                return false;
            category = cat;
            series = ser;
            return true;
        }

        static Window TotalLabelPanel(ChartModel model, Action<ChartModel> apply, int clickedCategory, int clickedSeries)
        {
            // The policy supplies or creates the total label style; null means totals cannot be
            // styled here, so no panel is built.
            var style = ChartInteractionPolicy.EnsureTotalLabelStyle(model);
            if (style == null) return null;
            var w = Shell("Total Labels", out var p);
            FillTotalLabelPanel(p, model, apply, style, clickedCategory, clickedSeries);
            return w;
        }

        /// <summary>
        /// Shared by the popup and embedded total label panels: scoped rows, then number format,
        /// then the reset panel.
        /// </summary>
        static void FillTotalLabelPanel(StackPanel p, ChartModel model, Action<ChartModel> apply, TextStyle style,
            int clickedCategory, int clickedSeries)
        {
            var targets = TotalLabelTargets(model);
            var reset = AddScopedLabelStyleRows(p, model, apply, LabelStyleFamily.TotalLabels, style, targets,
                IndexOfTarget(targets, clickedCategory, clickedSeries), 10f);
            AddNumberFormatRows(p, model, apply, style);
            p.Children.Add(reset);
        }

        /// <summary>
        /// Embedded version of the total label panel, returning null under the same condition as
        /// the popup.
        /// </summary>
        public static StackPanel BuildTotalLabelPanel(ChartModel model, Action<ChartModel> apply, int clickedCategory, int clickedSeries)
        {
            var style = ChartInteractionPolicy.EnsureTotalLabelStyle(model);
            if (style == null) return null;
            var p = new StackPanel();
            FillTotalLabelPanel(p, model, apply, style, clickedCategory, clickedSeries);
            return p;
        }

        public static StackPanel BuildCategoryLabelPanel(ChartModel model, Action<ChartModel> apply, int clickedCategory)
        {
            var p = new StackPanel();
            FillCategoryLabelPanel(p, model, apply, clickedCategory);
            return p;
        }

        static TextBox NumBoxText(string text, Action<string> commit, double width = 120)
        {
            var tb = new TextBox { Width = width, Text = text };
            tb.LostFocus += (_, __) => commit(tb.Text);
            tb.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Return) commit(tb.Text); };
            return tb;
        }

        static Window CatLabelPanel(ChartModel model, Action<ChartModel> apply, int clickedCategory)
        {
            var w = Shell("Category labels", out var p);
            FillCategoryLabelPanel(p, model, apply, clickedCategory);
            return w;
        }

        /// <summary>
        /// A missing category label style is created here. The reset panel returned by the scoped
        /// rows is added straight after them, with 9 pt as the default size.
        /// </summary>
        static void FillCategoryLabelPanel(StackPanel p, ChartModel model, Action<ChartModel> apply, int clickedCategory)
        {
            if (model.CatLabels == null) model.CatLabels = new TextStyle();
            var style = model.CatLabels;
            var targets = CategoryLabelTargets(model);
            p.Children.Add(AddScopedLabelStyleRows(p, model, apply, LabelStyleFamily.CategoryLabels, style, targets,
                IndexOfTarget(targets, clickedCategory, -1), 9f));
        }

        // ---------- Legend / swatches / data elements ----------

        static Window LegendPanel(ChartModel model, Action<ChartModel> apply)
        {
            // Position codes and captions are parallel arrays. An empty position shows "Top left",
            // and an unknown code shows index 0 without being written.
            if (model.LegendLabels == null) model.LegendLabels = new TextStyle();
            var style = model.LegendLabels;
            var w = Shell("Legend", out var p);
            var sizes = new object[] { 5f, 6f, 7f, 8f, 9f, 10f, 11f, 12f, 14f, 16f, 18f, 20f };
            int si = Array.IndexOf(sizes, style.Size > 0 ? style.Size : 9f);
            p.Children.Add(Row("Text size:", Combo(sizes, si < 0 ? 4 : si, i =>
            {
                style.Size = (float)sizes[i];
                apply(model);
            }, AffixBoxWidth), ScopedRowCaptionWidth));
            p.Children.Add(ColorRow("Text color:", style.Color,
                hex => { style.Color = hex; apply(model); },
                () => { style.Color = null; apply(model); },
                ScopedRowCaptionWidth, AutomaticColorLabel, DefaultInk));
            p.Children.Add(BoldCheck(style.Bold, value => { style.Bold = value; apply(model); }));
            var positions = new[] { "TL", "TC", "TR", "BL", "BC", "BR" };
            var captions = new object[] { "Top left", "Top center", "Top right", "Bottom left", "Bottom center", "Bottom right" };
            int pi = Array.IndexOf(positions, string.IsNullOrEmpty(model.LegendPos) ? "TL" : model.LegendPos);
            p.Children.Add(Row("Position:", Combo(captions, pi < 0 ? 0 : pi, i =>
            {
                model.LegendPos = positions[i];
                apply(model);
            }, 130), ScopedRowCaptionWidth));
            return w;
        }

        /// <summary>
        /// Any existing overrides for that category, whatever their series, are replaced by one
        /// entry on series 0.
        /// </summary>
        static void SetSliceColor(ChartModel model, int categoryIdx, string hex)
        {
            if (model.CellColors == null) model.CellColors = new List<CellColor>();
            model.CellColors.RemoveAll(cell => cell.Cat == categoryIdx);
            model.CellColors.Add(new CellColor { Cat = categoryIdx, Series = 0, Color = hex });
        }

        /// <summary>
        /// Circular charts keep borders per category, other charts per series. The colour's reset
        /// button is labelled "None" and clears the border.
        /// </summary>
        static void AddElementBorderControls(StackPanel panel, ChartModel model, bool circular, int entryIdx, Action<ChartModel> apply)
        {
            var current = circular ? ChartRenderer.CategoryBorderFor(model, entryIdx) : ChartRenderer.SeriesBorderFor(model, entryIdx);
            panel.Children.Add(ColorRow("Border color:", current?.Color,
                hex => { EnsureElementBorder(model, circular, entryIdx).Color = hex; apply(model); },
                () => { ClearElementBorder(model, circular, entryIdx); apply(model); },
                ScopedRowCaptionWidth, "None", DefaultBorderInk));
            int wi = 1;
            for (int k = 0; k < LineWeights.Length; k++)
            {
                // An unset border or a weight of 0 counts as 0.75 for matching, which is index 1.
                if (Math.Abs((float)LineWeights[k] - (current != null && current.Weight > 0 ? (float)current.Weight : 0.75f)) < 0.05f) wi = k;
            }
            panel.Children.Add(Row("Border weight:", Combo(LineWeights, wi, i =>
            {
                EnsureElementBorder(model, circular, entryIdx).Weight = (float)LineWeights[i];
                apply(model);
            }, 75), ScopedRowCaptionWidth));
            int di = Array.FindIndex(LineDashStyles, value => string.Equals(value, current?.Dash ?? "Solid", StringComparison.OrdinalIgnoreCase));
            panel.Children.Add(Row("Border dash:", Combo(LineDashStyles.Cast<object>(), di < 0 ? 0 : di, i =>
            {
                EnsureElementBorder(model, circular, entryIdx).Dash = LineDashStyles[i];
                apply(model);
            }, ArrowControlWidth), ScopedRowCaptionWidth));
        }

        /// <summary>
        /// Returns the border entry to write to, creating the list and padding it with nulls up to
        /// the larger of the item count and entryIdx + 1. Example: 3 series and no list, entry 1,
        /// gives [null, new border, null].
        /// </summary>
        static SeriesBorder EnsureElementBorder(ChartModel model, bool circular, int entryIdx)
        {
            var list = circular ? model.CategoryBorders : model.SeriesBorders;
            if (list == null)
            {
                list = new List<SeriesBorder>();
                if (circular) model.CategoryBorders = list;
                else model.SeriesBorders = list;
            }
            int count = circular ? model.Categories.Count : model.Series.Count;
            while (list.Count < Math.Max(count, entryIdx + 1)) list.Add(null);
            // A new entry starts black at 0.75, and an existing one with no colour is given black,
            // so choosing a weight or dash alone still draws a visible border.
            if (list[entryIdx] == null)
                list[entryIdx] = new SeriesBorder { Color = DefaultBorderInk, Weight = 0.75 };
            else if (string.IsNullOrEmpty(list[entryIdx].Color))
                list[entryIdx].Color = DefaultBorderInk;
            return list[entryIdx];
        }

        static void ClearElementBorder(ChartModel model, bool circular, int entryIdx)
        {
            var list = circular ? model.CategoryBorders : model.SeriesBorders;
            if (list == null || entryIdx < 0 || entryIdx >= list.Count) return;
            list[entryIdx] = null;
            // When no entry is left set, the whole list is dropped.
            if (list.TrueForAll(border => border == null || !border.IsSet))
            {
                if (circular) model.CategoryBorders = null;
                else model.SeriesBorders = null;
            }
        }

        /// <summary>
        /// For circular charts the legend index is a category, for others a series; every cell
        /// override on that entry goes, and an emptied list becomes null.
        /// </summary>
        static void ClearCellOverridesForLegendEntry(ChartModel model, int legendIndex)
        {
            if (model?.CellColors == null || model.CellColors.Count == 0) return;
            if (ChartFeatureRules.IsCircular(model.Type))
                model.CellColors.RemoveAll(cell => cell.Cat == legendIndex);
            else
                model.CellColors.RemoveAll(cell => cell.Series == legendIndex);
            if (model.CellColors.Count == 0) model.CellColors = null;
        }

        /// <summary>
        /// An explicit series colour wins; otherwise the colour theme supplies one by index.
        /// </summary>
        static string SeriesColor(ChartModel model, int seriesIdx)
        {
            if (model.SeriesColors != null && seriesIdx < model.SeriesColors.Count && !string.IsNullOrEmpty(model.SeriesColors[seriesIdx]))
                return model.SeriesColors[seriesIdx];
            return ChartColorThemes.Color(model.ColorTheme, seriesIdx);
        }

        /// <summary>
        /// An index outside the legend entries returns null. Line charts keep the panel open after
        /// a colour pick and get a line type row; other chart types close the panel after a pick
        /// and get border rows.
        /// </summary>
        static Window SwatchPanel(int entryIdx, ChartModel model, Action<ChartModel> apply)
        {
            bool circular = ChartFeatureRules.IsCircular(model.Type);
            int count = circular ? model.Categories.Count : model.Series.Count;
            if (entryIdx < 0 || entryIdx >= count) return null;
            bool lineEditor = model.Type == BriritoChartType.Line;
            string name = circular ? model.Categories[entryIdx] : model.Series[entryIdx].Name;
            var w = Shell((circular ? "Slice color — " : "Series color — ") + name, out var p);
            p.Children.Add(ColorRow("Color:",
                circular ? ChartColorOverride.Resolve(model, entryIdx, 0, Palette.SeriesColor(entryIdx)) : SeriesColor(model, entryIdx),
                hex =>
                {
                    if (circular)
                    {
                        SetSliceColor(model, entryIdx, hex);
                    }
                    else
                    {
                        // The colour list is padded with nulls to the series count before the
                        // write.
                        if (model.SeriesColors == null) model.SeriesColors = new List<string>();
                        while (model.SeriesColors.Count < model.Series.Count) model.SeriesColors.Add(null);
                        model.SeriesColors[entryIdx] = hex;
                        // Setting a series colour clears that series' per-cell overrides, so the
                        // whole series shows the new colour.
                        ClearCellOverridesForLegendEntry(model, entryIdx);
                    }
                    apply(model);
                    if (!lineEditor) CloseCurrent();
                },
                () =>
                {
                    // For non-circular charts Automatic clears the series colour; for both kinds
                    // the entry's cell overrides are cleared.
                    if (!circular && model.SeriesColors != null && entryIdx < model.SeriesColors.Count)
                        model.SeriesColors[entryIdx] = null;
                    ClearCellOverridesForLegendEntry(model, entryIdx);
                    apply(model);
                    if (!lineEditor) CloseCurrent();
                },
                ScopedRowCaptionWidth, AutomaticColorLabel, DefaultInk));
            if (!lineEditor) AddElementBorderControls(p, model, circular, entryIdx, apply);
            if (lineEditor)
            {
                var dashValues = new[] { "Solid", "Round Dot", "Square Dot", "Dash", "Dash Dot", "Long Dash", "Long Dash Dot" };
                string current = string.IsNullOrWhiteSpace(model.Series[entryIdx].LineDashStyle) ? "Solid" : model.Series[entryIdx].LineDashStyle;
                int di = Array.FindIndex(dashValues, value => string.Equals(value, current, StringComparison.OrdinalIgnoreCase));
                p.Children.Add(Row("Line type:", Combo(dashValues.Cast<object>(), di < 0 ? 0 : di, i =>
                {
                    model.Series[entryIdx].LineDashStyle = dashValues[i];
                    apply(model);
                }, ArrowControlWidth), ScopedRowCaptionWidth));
            }
            return w;
        }

        static Window CellPanel(int cat, int ser, ChartModel model, Action<ChartModel> apply)
        {
            // Only scatter and bubble charts count as point-based here, and for them the clicked
            // category is a series index.
            bool pointBased = model.Type == BriritoChartType.Scatter || model.Type == BriritoChartType.Bubble;
            bool hasSeries = pointBased && cat >= 0 && cat < model.Series.Count;
            // The title falls back to "Total" for an index past the categories on waterfall
            // charts, and to "#" plus the index elsewhere.
            string name = pointBased
                ? (hasSeries ? model.Series[cat].Name : "#" + cat)
                : (cat >= 0 && cat < model.Categories.Count
                    ? model.Categories[cat]
                    : (model.Type == BriritoChartType.WaterfallUp || model.Type == BriritoChartType.WaterfallDown ? "Total" : "#" + cat));
            var w = Shell("Data element — " + name, out var p);
            // For point-based charts the fallback colour comes from series 0's colour.
            p.Children.Add(ColorRow("Color:", ChartColorOverride.Resolve(model, cat, ser, SeriesColor(model, pointBased ? 0 : ser)),
                hex =>
                {
                    if (model.CellColors == null) model.CellColors = new List<CellColor>();
                    // Any override for this exact cell is replaced, so the list keeps one entry
                    // per category and series pair.
                    model.CellColors.RemoveAll(cc => cc.Cat == cat && cc.Series == ser);
                    model.CellColors.Add(new CellColor { Cat = cat, Series = ser, Color = hex });
                    apply(model);
                },
                () =>
                {
                    model.CellColors?.RemoveAll(cc => cc.Cat == cat && cc.Series == ser);
                    apply(model);
                },
                ScopedRowCaptionWidth, AutomaticColorLabel, DefaultInk));
            if (hasSeries)
            {
                // Marker type is offered only for a point-based series. A blank marker counts as
                // "Circle", and an unknown name also shows Circle.
                string marker = string.IsNullOrWhiteSpace(model.Series[cat].MarkerType) ? "Circle" : model.Series[cat].MarkerType;
                int circleIdx = Array.IndexOf(ChartRenderer.MarkerTypes, "Circle");
                int mi = Array.IndexOf(ChartRenderer.MarkerTypes, marker);
                p.Children.Add(Row("Marker type:", Combo(ChartRenderer.MarkerTypes.Cast<object>(), mi < 0 ? circleIdx : mi, i =>
                {
                    model.Series[cat].MarkerType = ChartRenderer.MarkerTypes[i];
                    apply(model);
                }, 130), ScopedRowCaptionWidth));
            }
            if (model.Type == BriritoChartType.ClusteredColumn || model.Type == BriritoChartType.StackedColumn ||
                model.Type == BriritoChartType.Bar || model.Type == BriritoChartType.StackedBar ||
                model.Type == BriritoChartType.WaterfallUp || model.Type == BriritoChartType.WaterfallDown ||
                model.Type == BriritoChartType.Gantt)
            {
                // Widths and captions are parallel. A stored width of 0.05 or less counts as unset
                // and shows index 3 (62%). Example: 0.6 matches 0.62 within 0.04, while 0.5
                // matches nothing and also shows 62%.
                var widths = new[] { 0.35, 0.45, 0.55, 0.62, 0.72, 0.85, 0.95 };
                var captions = new object[] { "35%", "45%", "55%", "62%", "72%", "85%", "95%" };
                double stored = model.BarWidthPct > 0.05 ? model.BarWidthPct : 0;
                int wi = 3;
                if (stored > 0)
                {
                    for (int k = 0; k < widths.Length; k++)
                    {
                        if (Math.Abs(widths[k] - stored) < 0.04) { wi = k; break; }
                    }
                }
                p.Children.Add(Row("Bar width:", Combo(captions, wi, i =>
                {
                    model.BarWidthPct = widths[i];
                    apply(model);
                }, ArrowCaptionWidth), ScopedRowCaptionWidth));
            }
            return w;
        }

        // ---------- Axes ----------

        static Window AxisPanel(ChartModel model, Action<ChartModel> apply, bool isXAxis = false)
        {
            var w = Shell(isXAxis ? "X-Axis" : "Y-Axis", out var p);
            FillAxisPanel(p, model, apply, isXAxis);
            return w;
        }

        public static StackPanel BuildAxisPanel(ChartModel model, Action<ChartModel> apply, bool isXAxis = false)
        {
            if (model == null) return null;
            var p = new StackPanel();
            FillAxisPanel(p, model, apply, isXAxis);
            return p;
        }

        /// <summary>
        /// The axis style is created when missing, and every control writes into it.
        /// </summary>
        static void FillAxisPanel(StackPanel p, ChartModel model, Action<ChartModel> apply, bool isXAxis)
        {
            if (isXAxis)
            {
                if (model.XAxis == null) model.XAxis = new AxisStyle();
            }
            else if (model.YAxis == null)
            {
                model.YAxis = new AxisStyle();
            }
            var ax = isXAxis ? model.XAxis : model.YAxis;
            var sizes = new object[] { 5f, 6f, 7f, 8f, 9f, 10f, 11f, 12f, 14f, 16f, 18f, 20f };
            // A size of 0 shows 8 pt; a size not in the list shows index 3, which is also 8 pt.
            int si = Array.IndexOf(sizes, ax.TextSize > 0 ? ax.TextSize : 8f);
            p.Children.Add(Row("Text size:", Combo(sizes, si < 0 ? 3 : si, i =>
            {
                ax.TextSize = (float)sizes[i];
                apply(model);
            }, AffixBoxWidth), ScopedRowCaptionWidth));
            p.Children.Add(ColorRow("Text color:", ax.TextColor,
                hex => { ax.TextColor = hex; apply(model); },
                () => { ax.TextColor = null; apply(model); },
                ScopedRowCaptionWidth, AutomaticColorLabel, DefaultInk));
            p.Children.Add(BoldCheck(ax.TextBold, value => { ax.TextBold = value; apply(model); }));

            var ticks = new CheckBox { Content = "Show tick marks", IsChecked = ax.Ticks, Margin = new Thickness(0, 1, 0, 2) };
            ticks.Checked += (_, __) => { ax.Ticks = true; apply(model); };
            ticks.Unchecked += (_, __) => { ax.Ticks = false; apply(model); };
            p.Children.Add(ticks);

            // The box shows the inverse of HideNumbers, so ticking it clears the flag.
            var numbers = new CheckBox { Content = "Show numbers", IsChecked = !ax.HideNumbers, Margin = new Thickness(0, 1, 0, 2) };
            numbers.Checked += (_, __) => { ax.HideNumbers = false; apply(model); };
            numbers.Unchecked += (_, __) => { ax.HideNumbers = true; apply(model); };
            p.Children.Add(Tip(numbers, "The numbers beside the axis. The axis line and its tick marks stay."));

            // The current value is shown in the current culture, which ParseNum tries first; a
            // blank box stores null so the axis start fits the data.
            p.Children.Add(Row("Start at:", Tip(NumBox(ax.Start?.ToString(CultureInfo.CurrentCulture) ?? "", t =>
            {
                ax.Start = ParseNum(t);
                apply(model);
            }), "The value at the BOTTOM of the axis. Leave empty to fit the data. e.g. start 0, height 100, step 20 shows 0, 20, 40…"),
                ScopedRowCaptionWidth));
            p.Children.Add(Row("Step:", Tip(NumBox(ax.Step?.ToString(CultureInfo.CurrentCulture) ?? "", t =>
            {
                var v = ParseNum(t);
                // A step of zero or less, or a blank one, is stored as null for an automatic step.
                ax.Step = v.HasValue && v.Value > 0 ? v : null;
                apply(model);
            }), "How far apart the numbers are. Leave empty for an automatic step. A step wider than the axis is ignored."),
                ScopedRowCaptionWidth));
            p.Children.Add(Row("Height:", Tip(NumBox(ax.Max?.ToString(CultureInfo.CurrentCulture) ?? "", t =>
            {
                ax.Max = ParseNum(t);
                apply(model);
            }), "The value at the TOP of the axis. Leave empty and the chart fits it to the data. A height at or below the start is ignored."),
                ScopedRowCaptionWidth));
            // Stored decimals are clamped to 0 through 2, the only choices offered.
            p.Children.Add(Row("Decimals:", Combo(new object[] { 0, 1, 2 }, Math.Min(Math.Max(ax.Decimals, 0), 2), i =>
            {
                ax.Decimals = i;
                apply(model);
            }, AffixBoxWidth), ScopedRowCaptionWidth));
            p.Children.Add(Row("Unit suffix:", NumBoxText(ax.Suffix ?? "", t =>
            {
                ax.Suffix = string.IsNullOrWhiteSpace(t) ? null : t.Trim();
                apply(model);
            }), ScopedRowCaptionWidth));
            // An axis title box is offered only on point-based charts.
            if (ChartFeatureRules.IsPointBased(model.Type))
            {
                p.Children.Add(Row("Axis title:", NumBoxText(ax.Title ?? "", t =>
                {
                    ax.Title = string.IsNullOrWhiteSpace(t) ? null : t.Trim();
                    apply(model);
                }), ScopedRowCaptionWidth));
            }
            // Removing an axis only hides it; its style stays on the model.
            p.Children.Add(DangerButton(isXAxis ? "Remove X-Axis" : "Remove Y-Axis", () =>
            {
                if (isXAxis) model.ShowXAxis = false;
                else model.ShowYAxis = false;
                apply(model);
                CloseCurrent();
            }));
        }

        // ---------- Gantt ----------

        static GanttScaleOptions EnsureGanttScale(ChartModel model)
        {
            // Creates the timescale options on first use and returns the model's instance.
            if (model.GanttScale == null) model.GanttScale = new GanttScaleOptions();
            return model.GanttScale;
        }

        /// <summary>
        /// A null list means the default weekend, Saturday (6) and Sunday (0) in DayOfWeek
        /// numbering; other lists are deduplicated and sorted, e.g. [0, 6, 6] becomes [0, 6].
        /// </summary>
        static List<int> NormalizeWeekendDays(List<int> days)
        {
            if (days != null) return days.Distinct().OrderBy(day => day).ToList();
            return new List<int> { 6, 0 };
        }

        static bool SameWeekendDays(List<int> left, List<int> right)
        {
            var a = NormalizeWeekendDays(left);
            var b = NormalizeWeekendDays(right);
            // Compared as sets, with equal counts and nothing left over, so order does not matter:
            // null equals [0, 6].
            return a.Count == b.Count && !a.Except(b).Any();
        }

        static Window GanttScalePanel(ChartModel model, Action<ChartModel> apply, GanttScaleTier? clicked)
        {
            if (model == null) return null;
            var scale = EnsureGanttScale(model);
            var w = Shell(clicked.HasValue ? "Timescale - " + clicked.Value.ToString() : "Timescale", out var p);

            var weekendModes = new[] { GanttWeekendMode.Plain, GanttWeekendMode.Shaded, GanttWeekendMode.Hidden };
            var modeCaptions = new object[] { "Plain Weekends", "Shaded Weekends", "Hidden Weekends" };
            int mi = Array.IndexOf(weekendModes, scale.WeekendMode);
            p.Children.Add(Row("Weekends:", Combo(modeCaptions, mi < 0 ? 0 : mi, i =>
            {
                scale.WeekendMode = weekendModes[i];
                apply(model);
            }, 140), 104));

            // The null entry stands for the default Saturday and Sunday, so picking it stores
            // null. A stored set matching none of the presets, such as [1, 2], is appended as
            // "Custom" so it can still be shown and chosen again.
            var weekendDayValues = new List<List<int>>
            {
                null, new List<int> { 5, 6 }, new List<int> { 0 }, new List<int> { 6 }, new List<int>()
            };
            var dayCaptions = new List<object> { "Saturday & Sunday", "Friday & Saturday", "Sunday only", "Saturday only", "None" };
            int di = weekendDayValues.FindIndex(candidate => SameWeekendDays(scale.WeekendDays, candidate));
            if (di < 0)
            {
                weekendDayValues.Add(scale.WeekendDays);
                dayCaptions.Add("Custom");
                di = weekendDayValues.Count - 1;
            }
            p.Children.Add(Row("Weekend days:", Combo(dayCaptions, di, i =>
            {
                scale.WeekendDays = weekendDayValues[i];
                apply(model);
            }, 140), 104));

            var dayNames = new object[] { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };
            // A week start outside 0 to 6 shows Monday without being written.
            int start = scale.WeekStartsOn;
            p.Children.Add(Row("Week starts on:", Combo(dayNames, start < 0 || start > 6 ? 1 : start, i =>
            {
                scale.WeekStartsOn = i;
                apply(model);
            }, 140), 104));

            // Three columns: tier name, scale checkbox and separator checkbox. There is one header
            // row plus one row per tier.
            var tierGrid = new Grid { Margin = new Thickness(0, 4, 0, 1) };
            tierGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(104) });
            tierGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(66) });
            tierGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(74) });
            for (int r = 0; r <= GanttTiers.Length; r++)
                tierGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Puts an element into the tier grid at the given column and row.
            void Place(UIElement element, int column, int row)
            {
                Grid.SetColumn(element, column);
                Grid.SetRow(element, row);
                tierGrid.Children.Add(element);
            }

            Place(new TextBlock { Text = "Scales", Foreground = Brushes.DimGray, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center }, 1, 0);
            Place(new TextBlock { Text = "Separators", Foreground = Brushes.DimGray, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center }, 2, 0);
            for (int t = 0; t < GanttTiers.Length; t++)
            {
                var tier = GanttTiers[t];
                // The tier that was clicked to open the panel is shown semi-bold.
                Place(new TextBlock
                {
                    Text = tier.ToString(),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 2, 0, 2),
                    FontWeight = clicked == tier ? FontWeights.SemiBold : FontWeights.Normal
                }, 0, t + 1);
                Place(Flag(null, ChartInteractionPolicy.IsTierVisible(scale, tier), value =>
                {
                    ChartInteractionPolicy.SetTierVisible(scale, tier, value);
                    apply(model);
                }), 1, t + 1);
                Place(Flag(null, ChartInteractionPolicy.IsTierSeparator(scale, tier), value =>
                {
                    ChartInteractionPolicy.SetTierSeparator(scale, tier, value);
                    apply(model);
                }), 2, t + 1);
            }
            // Manual tier choices are disabled while automatic scales is on, and the toggle below
            // keeps this in step.
            tierGrid.IsEnabled = !scale.AutomaticScales;
            p.Children.Add(tierGrid);
            p.Children.Add(Flag("Automatic Scales/Separators", scale.AutomaticScales, value =>
            {
                scale.AutomaticScales = value;
                tierGrid.IsEnabled = !value;
                apply(model);
            }, new Thickness(0, 2, 0, 3)));

            // A stored format not in the presets is appended so it shows. Each caption previews
            // today's date in the format, with "?" when the format string is rejected.
            var formats = new List<string> { "MMM", "MMMM", "MMM yy", "MMM yyyy", "MM" };
            string currentFormat = string.IsNullOrWhiteSpace(scale.MonthFormat) ? "MMM" : scale.MonthFormat;
            if (!formats.Contains(currentFormat)) formats.Add(currentFormat);
            var sample = DateTime.Today;
            var formatCaptions = formats.Select(format =>
            {
                string text;
                try { text = sample.ToString(format, CultureInfo.CurrentCulture); }
                catch (FormatException) { text = "?"; }
                return (object)(format + "   (" + text + ")");
            }).ToList();
            p.Children.Add(Row("Date format:", Combo(formatCaptions, formats.IndexOf(currentFormat), i =>
            {
                scale.MonthFormat = formats[i];
                apply(model);
            }, 140), 104));

            var sizes = new object[] { 5f, 6f, 7f, 8f, 9f, 10f, 11f, 12f, 14f, 16f, 18f, 20f };
            // The shown size comes from the policy; a size not in the list shows 10 pt.
            int si = Array.IndexOf(sizes, ChartInteractionPolicy.ScaleTextSize(scale));
            p.Children.Add(Row("Text size:", Combo(sizes, si < 0 ? Array.IndexOf(sizes, 10f) : si, i =>
            {
                // The scale text is marked as configured before the size or bold is stored, so the
                // chosen value is the one used.
                ChartInteractionPolicy.MarkScaleTextConfigured(scale);
                scale.TextSize = (float)sizes[i];
                apply(model);
            }, AffixBoxWidth), 104));
            p.Children.Add(ColorRow("Text color:", ChartInteractionPolicy.ScaleTextColor(scale),
                hex => { scale.TextColor = hex; apply(model); },
                () => { scale.TextColor = null; apply(model); },
                104, AutomaticColorLabel, DefaultInk));
            p.Children.Add(BoldCheck(ChartInteractionPolicy.ScaleTextBold(scale), value =>
            {
                ChartInteractionPolicy.MarkScaleTextConfigured(scale);
                scale.TextBold = value;
                apply(model);
            }));
            return w;
        }

        static Window GanttWeekendPanel(ChartModel model, Action<ChartModel> apply)
        {
            if (model == null) return null;
            var scale = EnsureGanttScale(model);
            var w = Shell("Weekend shading", out var p);
            // Automatic here restores the fixed default shade rather than clearing to null.
            p.Children.Add(ColorRow("Shading:", scale.WeekendShadeColor,
                hex => { scale.WeekendShadeColor = hex; apply(model); },
                () => { scale.WeekendShadeColor = WeekendShadeDefault; apply(model); },
                ScopedRowCaptionWidth, AutomaticColorLabel, WeekendShadeDefault));
            p.Children.Add(new TextBlock
            {
                Text = "Click a timescale header for weekend handling,\nscales and separators.",
                Foreground = Brushes.Gray,
                FontSize = 10.5,
                Margin = new Thickness(0, 3, 0, 0)
            });
            return w;
        }

        static Window GanttRowPanel(int row, ChartModel model, Action<ChartModel> apply)
        {
            // A row outside the series returns null. The row's bar colour is a cell override on
            // category row, series 0.
            if (model?.Series == null || row < 0 || row >= model.Series.Count) return null;
            var w = Shell("Activity - " + (model.Series[row].Name ?? "#" + row), out var p);
            p.Children.Add(ColorRow("Bar color:", ChartColorOverride.Resolve(model, row, 0, SeriesColor(model, row)),
                hex =>
                {
                    if (model.CellColors == null) model.CellColors = new List<CellColor>();
                    model.CellColors.RemoveAll(cell => cell.Cat == row && cell.Series == 0);
                    model.CellColors.Add(new CellColor { Cat = row, Series = 0, Color = hex });
                    apply(model);
                },
                () =>
                {
                    model.CellColors?.RemoveAll(cell => cell.Cat == row && cell.Series == 0);
                    apply(model);
                },
                ScopedRowCaptionWidth, AutomaticColorLabel, DefaultInk));
            p.Children.Add(new TextBlock
            {
                Text = "Right-click this row to delete it or to add a\nmilestone, bracket, shade or extra bar.",
                Foreground = Brushes.Gray,
                FontSize = 10.5,
                Margin = new Thickness(0, 3, 0, 0)
            });
            return w;
        }

        static Window GanttMilestonePanel(int index, ChartModel model, Action<ChartModel> apply)
        {
            // At returns null for a missing list or a bad index, which becomes UnavailablePanel.
            var milestone = At(model?.GanttMilestones, index);
            if (milestone == null) return null;
            var w = Shell("Milestone", out var p);
            p.Children.Add(Row("Date:", GanttDateBox(milestone.Date, value =>
            {
                milestone.Date = value;
                apply(model);
            }, 118), GanttCaptionWidth));
            p.Children.Add(GanttCalendarButton(model, GanttElementKind.Milestone, index, apply));
            var shapes = new[] { GanttMilestoneShape.Circle, GanttMilestoneShape.Triangle, GanttMilestoneShape.Diamond };
            var shapeCaptions = new object[] { "Circle", "Triangle", "Diamond" };
            int shi = Array.IndexOf(shapes, milestone.Shape);
            p.Children.Add(Row("Shape:", Combo(shapeCaptions, shi < 0 ? 0 : shi, i =>
            {
                milestone.Shape = shapes[i];
                apply(model);
            }, ArrowControlWidth), GanttCaptionWidth));
            p.Children.Add(ColorRow("Color:", milestone.Color,
                hex => { milestone.Color = hex; apply(model); },
                () => { milestone.Color = MilestoneDefault; apply(model); },
                GanttCaptionWidth, AutomaticColorLabel, MilestoneDefault));
            // The box is the inverse of ShowText: ticking "Remove text" hides it.
            p.Children.Add(Flag("Remove text", !milestone.ShowText, value =>
            {
                milestone.ShowText = !value;
                apply(model);
            }, new Thickness(0, 4, 0, 1)));
            p.Children.Add(Row("Text:", NumBoxText(milestone.Text ?? "", value =>
            {
                // Blank text is stored as null, which lets the date format below supply the label.
                milestone.Text = string.IsNullOrWhiteSpace(value) ? null : value;
                apply(model);
            }), GanttCaptionWidth));
            p.Children.Add(GanttDateFormatRow(model, milestone.DateFormat, value =>
            {
                milestone.DateFormat = value;
                apply(model);
            }));
            p.Children.Add(new TextBlock
            {
                Text = "The date format is only used while the\ntext box above is empty.",
                Foreground = Brushes.Gray,
                FontSize = 10.5,
                Margin = new Thickness(0, 0, 0, 1)
            });
            p.Children.Add(GanttTextSizeRow(milestone.TextSize, value =>
            {
                milestone.TextSize = value;
                apply(model);
            }));
            AddGanttTextColor(p, milestone.TextColor,
                hex => { milestone.TextColor = hex; apply(model); },
                () => { milestone.TextColor = null; apply(model); });
            p.Children.Add(Flag("Milestone line", milestone.ShowLine, value =>
            {
                milestone.ShowLine = value;
                apply(model);
            }, new Thickness(0, 3, 0, 1)));
            p.Children.Add(DangerButton("Delete Milestone", () =>
            {
                // The milestone is removed by the index captured when the panel was built, then
                // the panel closes.
                model.GanttMilestones.RemoveAt(index);
                apply(model);
                CloseCurrent();
            }));
            return w;
        }

        /// <summary>
        /// Bracket panel: start and end dates, calendar, text mode, date format and colours, all on
        /// the bracket at this index.
        /// </summary>
        static Window GanttBracketPanel(int index, ChartModel model, Action<ChartModel> apply)
        {
            var bracket = At(model?.GanttBrackets, index);
            if (bracket == null) return null;
            var w = Shell("Bracket", out var p);
            AddGanttSpanRows(p, bracket.Start, bracket.End,
                value => { bracket.Start = value; apply(model); },
                value => { bracket.End = value; apply(model); });
            p.Children.Add(GanttCalendarButton(model, GanttElementKind.Bracket, index, apply));
            p.Children.Add(GanttSpanTextModeRow(bracket.TextMode, value => { bracket.TextMode = value; apply(model); }));
            p.Children.Add(GanttDateFormatRow(model, bracket.DateFormat, value => { bracket.DateFormat = value; apply(model); }));
            p.Children.Add(GanttTextSizeRow(bracket.TextSize, value => { bracket.TextSize = value; apply(model); }));
            AddGanttTextColor(p, bracket.TextColor,
                hex => { bracket.TextColor = hex; apply(model); },
                () => { bracket.TextColor = null; apply(model); });
            p.Children.Add(ColorRow("Line color:", bracket.LineColor,
                hex => { bracket.LineColor = hex; apply(model); },
                () => { bracket.LineColor = null; apply(model); },
                GanttCaptionWidth, AutomaticColorLabel, DefaultInk));
            p.Children.Add(DangerButton("Delete Bracket", () =>
            {
                model.GanttBrackets.RemoveAt(index);
                apply(model);
                CloseCurrent();
            }));
            return w;
        }

        /// <summary>
        /// Shaded band panel; Automatic restores the fixed default band colour.
        /// </summary>
        static Window GanttShadePanel(int index, ChartModel model, Action<ChartModel> apply)
        {
            var shade = At(model?.GanttShades, index);
            if (shade == null) return null;
            var w = Shell("Shaded band", out var p);
            AddGanttSpanRows(p, shade.Start, shade.End,
                value => { shade.Start = value; apply(model); },
                value => { shade.End = value; apply(model); });
            p.Children.Add(GanttCalendarButton(model, GanttElementKind.Shade, index, apply));
            p.Children.Add(ColorRow("Band color:", shade.Color,
                hex => { shade.Color = hex; apply(model); },
                () => { shade.Color = ShadeBandDefault; apply(model); },
                GanttCaptionWidth, AutomaticColorLabel, ShadeBandDefault));
            p.Children.Add(GanttSpanTextModeRow(shade.TextMode, value => { shade.TextMode = value; apply(model); }));
            p.Children.Add(GanttDateFormatRow(model, shade.DateFormat, value => { shade.DateFormat = value; apply(model); }));
            p.Children.Add(GanttTextSizeRow(shade.TextSize, value => { shade.TextSize = value; apply(model); }));
            AddGanttTextColor(p, shade.TextColor,
                hex => { shade.TextColor = hex; apply(model); },
                () => { shade.TextColor = null; apply(model); });
            p.Children.Add(new TextBlock
            {
                Text = "A shaded band spans the whole plot, not one row.",
                Foreground = Brushes.Gray,
                FontSize = 10.5,
                Margin = new Thickness(0, 3, 0, 0)
            });
            p.Children.Add(DangerButton("Delete Shade", () =>
            {
                model.GanttShades.RemoveAt(index);
                apply(model);
                CloseCurrent();
            }));
            return w;
        }

        /// <summary>
        /// Extra bar panel. Its colour button falls back to the bar's row colour as the renderer
        /// resolves it.
        /// </summary>
        static Window GanttBarPanel(int index, ChartModel model, Action<ChartModel> apply)
        {
            var bar = At(model?.GanttBars, index);
            if (bar == null) return null;
            var w = Shell("Extra bar", out var p);
            AddGanttSpanRows(p, bar.Start, bar.End,
                value => { bar.Start = value; apply(model); },
                value => { bar.End = value; apply(model); });
            p.Children.Add(GanttCalendarButton(model, GanttElementKind.Bar, index, apply));
            var dashValues = new[] { "Solid", "Dash" };
            var dashCaptions = new object[] { "Solid", "Dashed" };
            // Only solid and dashed are offered; any other stored style shows "Solid".
            int di = Array.FindIndex(dashValues, value => string.Equals(value, bar.DashStyle, StringComparison.OrdinalIgnoreCase));
            p.Children.Add(Row("Bar style:", Combo(dashCaptions, di < 0 ? 0 : di, i =>
            {
                bar.DashStyle = dashValues[i];
                apply(model);
            }, ArrowControlWidth), GanttCaptionWidth));
            p.Children.Add(ColorRow("Bar color:", bar.Color,
                hex => { bar.Color = hex; apply(model); },
                () => { bar.Color = null; apply(model); },
                GanttCaptionWidth, AutomaticColorLabel,
                ChartColorOverride.Resolve(model, bar.Row, 0, SeriesColor(model, bar.Row))));
            p.Children.Add(GanttBarThicknessRow(bar.Thickness, value => { bar.Thickness = value; apply(model); }));
            p.Children.Add(Flag("Show dates", bar.ShowDates, value =>
            {
                bar.ShowDates = value;
                apply(model);
            }, new Thickness(0, 4, 0, 1)));
            p.Children.Add(GanttBarDateModeRow(bar.DateTextMode, value => { bar.DateTextMode = value; apply(model); }));
            p.Children.Add(Flag("Show text below", bar.ShowText, value =>
            {
                bar.ShowText = value;
                apply(model);
            }, new Thickness(0, 4, 0, 1)));
            p.Children.Add(Row("Text:", NumBoxText(bar.Text ?? "", value =>
            {
                bar.Text = string.IsNullOrWhiteSpace(value) ? null : value;
                apply(model);
            }), GanttCaptionWidth));
            p.Children.Add(GanttTextSizeRow(bar.TextSize, value => { bar.TextSize = value; apply(model); }));
            AddGanttTextColor(p, bar.TextColor,
                hex => { bar.TextColor = hex; apply(model); },
                () => { bar.TextColor = null; apply(model); });
            p.Children.Add(new TextBlock
            {
                Text = "Size and color apply to both the dates\nand the text.",
                Foreground = Brushes.Gray,
                FontSize = 10.5,
                Margin = new Thickness(0, 1, 0, 0)
            });
            p.Children.Add(DangerButton("Delete Bar", () =>
            {
                model.GanttBars.RemoveAt(index);
                apply(model);
                CloseCurrent();
            }));
            return w;
        }

        /// <summary>
        /// Row separators share one style on the chart, created when missing. The remove button
        /// appears only for a valid row and turns off that row's separator alone.
        /// </summary>
        static Window GanttSeparatorPanel(int row, ChartModel model, Action<ChartModel> apply)
        {
            if (model == null) return null;
            if (model.GanttRowSeparators == null) model.GanttRowSeparators = new GridlineStyle();
            var w = Shell("Row separators", out var p);
            AddLineStyleControls(p, model.GanttRowSeparators, () => apply(model));
            p.Children.Add(new TextBlock
            {
                Text = "One style is shared by every row separator\non this chart.",
                Foreground = Brushes.Gray,
                FontSize = 10.5,
                Margin = new Thickness(0, 4, 0, 0)
            });
            if (model.Series != null && row >= 0 && row < model.Series.Count)
            {
                p.Children.Add(DangerButton("Remove This Separator", () =>
                {
                    model.Series[row].SeparatorBelow = false;
                    apply(model);
                    CloseCurrent();
                }));
            }
            return w;
        }

        /// <summary>
        /// The text box and per-cell colour appear only when the row is a valid series; without one
        /// the panel edits column-wide styling only.
        /// </summary>
        static Window GanttTextColumnPanel(GanttTextColumn column, int row, ChartModel model, Action<ChartModel> apply)
        {
            if (model == null) return null;
            string header = GanttCellText.Header(column);
            var w = Shell(header + " column", out var p);
            var series = model.Series != null && row >= 0 && row < model.Series.Count ? model.Series[row] : null;
            if (series != null)
            {
                var box = new TextBox { Width = ChartFormatControlWidth, Text = GanttCellText.Current(series, column) };
                Action commit = () =>
                {
                    // apply runs only when GanttCellText reports a change. The box is then reset
                    // to the stored text, so whatever the series actually keeps is what is shown.
                    if (GanttCellText.Apply(series, column, box.Text)) apply(model);
                    string stored = GanttCellText.Current(series, column);
                    if (!string.Equals(box.Text, stored, StringComparison.Ordinal)) box.Text = stored;
                };
                box.LostFocus += (_, __) => commit();
                box.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Return) commit(); };
                p.Children.Add(Row("Text:", box, AffixBoxWidth));
            }
            // Size and bold are column-wide through the column's TextStyle, created on first use.
            var style = GanttColumnStyle(model, column);
            var sizes = new object[] { 5f, 6f, 7f, 8f, 9f, 10f, 11f, 12f, 14f, 16f, 18f, 20f };
            int si = Array.IndexOf(sizes, style.Size > 0 ? style.Size : 9f);
            p.Children.Add(Row("Size:", Combo(sizes, si < 0 ? 4 : si, i =>
            {
                style.Size = (float)sizes[i];
                apply(model);
            }, AffixBoxWidth), AffixBoxWidth));
            if (series != null)
            {
                // With a row the colour belongs to that one cell, and its fallback is the colour
                // the policy resolves from the cell, the column style and black.
                p.Children.Add(ColorRow("Cell color:", ChartInteractionPolicy.GetTextColumnCellColor(series, column),
                    hex => { ChartInteractionPolicy.SetTextColumnCellColor(series, column, hex); apply(model); },
                    () => { ChartInteractionPolicy.SetTextColumnCellColor(series, column, null); apply(model); },
                    AffixBoxWidth, AutomaticColorLabel,
                    ChartInteractionPolicy.ResolveTextColumnColor(series, column, style.Color, DefaultInk)));
            }
            else
            {
                p.Children.Add(ColorRow("Color:", style.Color,
                    hex => { style.Color = hex; apply(model); },
                    () => { style.Color = null; apply(model); },
                    AffixBoxWidth, AutomaticColorLabel, DefaultInk));
            }
            p.Children.Add(BoldCheck(style.Bold, value => { style.Bold = value; apply(model); }));
            p.Children.Add(new TextBlock
            {
                Text = series != null
                    ? "Color applies to this cell only.\nSize and bold apply to the whole " + header + "\ncolumn."
                    : "Size, color and bold apply to the whole\n" + header + " column.",
                Foreground = Brushes.Gray,
                FontSize = 10.5,
                Margin = new Thickness(0, 4, 0, 0)
            });
            return w;
        }

        /// <summary>
        /// Returns the column's style, creating it when missing; any column other than Responsible
        /// and Remark uses the activity labels.
        /// </summary>
        static TextStyle GanttColumnStyle(ChartModel model, GanttTextColumn column)
        {
            switch (column)
            {
                case GanttTextColumn.Responsible:
                    return model.GanttResponsibleLabels ?? (model.GanttResponsibleLabels = new TextStyle());
                case GanttTextColumn.Remark:
                    return model.GanttRemarkLabels ?? (model.GanttRemarkLabels = new TextStyle());
                default:
                    return model.GanttActivityLabels ?? (model.GanttActivityLabels = new TextStyle());
            }
        }

        /// <summary>
        /// Null for a null list or an out-of-range index, so callers need one null check.
        /// </summary>
        static T At<T>(List<T> items, int index) where T : class
        {
            if (items == null || index < 0 || index >= items.Count) return null;
            return items[index];
        }

        /// <summary>
        /// Start and end date boxes for a span, each committing its own value.
        /// </summary>
        static void AddGanttSpanRows(StackPanel panel, double start, double end, Action<double> commitStart, Action<double> commitEnd)
        {
            panel.Children.Add(Row("Start:", GanttDateBox(start, commitStart, 118), GanttCaptionWidth));
            panel.Children.Add(Row("End:", GanttDateBox(end, commitEnd, 118), GanttCaptionWidth));
        }

        /// <summary>
        /// The panel closes before the calendar dialog opens, and the dialog is given the model,
        /// element kind, index and apply.
        /// </summary>
        static Button GanttCalendarButton(ChartModel model, GanttElementKind kind, int index, Action<ChartModel> apply)
        {
            var b = new Button
            {
                Content = "Open Calendar",
                Margin = new Thickness(0, 3, 0, 0),
                Padding = new Thickness(10, 3, 10, 3),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            b.Click += (_, __) =>
            {
                CloseCurrent();
                GanttCalendarDialog.ShowForElement(model, kind, index, apply);
            };
            return b;
        }

        /// <summary>
        /// Dates are stored as OLE Automation day numbers. The last good value is held in the
        /// closure, so text that parses in neither culture is replaced by it on commit.
        /// </summary>
        static TextBox GanttDateBox(double oaDate, Action<double> commit, double width = 118)
        {
            double current = oaDate;
            var box = new TextBox { Width = width, Text = FormatGanttDate(current) };
            Action commitText = () =>
            {
                if (TryParseGanttDate(box.Text, out var parsed))
                {
                    current = parsed;
                    commit(parsed);
                }
                box.Text = FormatGanttDate(current);
            };
            box.LostFocus += (_, __) => commitText();
            box.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Return) commitText(); };
            return box;
        }

        /// <summary>
        /// Shown as day, short month name and four-digit year, with the month name in the current
        /// culture.
        /// </summary>
        static string FormatGanttDate(double oaDate) =>
            GanttDateFormats.FromOa(oaDate).ToString("dd-MMM-yyyy", CultureInfo.CurrentCulture);

        /// <summary>
        /// Blank text fails. The current culture is tried first and then the invariant culture; a
        /// parsed date becomes its OLE Automation value.
        /// </summary>
        static bool TryParseGanttDate(string text, out double oaDate)
        {
            oaDate = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            if (!DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out var date) &&
                !DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return false;
            oaDate = date.ToOADate();
            return true;
        }

        /// <summary>
        /// Thickness choices run from 4 to 16, 13 entries. A stored 0 uses the renderer's default
        /// thickness, and values outside are clamped, e.g. 3 shows 4 and 20 shows 16; the commit
        /// adds 4 back to the index.
        /// </summary>
        static StackPanel GanttBarThicknessRow(float current, Action<float> commit)
        {
            const int min = 4;
            var items = new object[16 - min + 1];
            for (int k = 0; k < items.Length; k++)
                items[k] = (min + k).ToString(CultureInfo.CurrentCulture);
            int sel = (int)Math.Round(current > 0 ? current : ChartRenderer.GanttBarDefaultThickness) - min;
            if (sel < 0) sel = 0;
            if (sel >= items.Length) sel = items.Length - 1;
            return Row("Bar thickness:", Combo(items, sel, i => commit(min + i), ArrowCaptionWidth), GanttCaptionWidth);
        }

        static StackPanel GanttBarDateModeRow(GanttSpanTextMode current, Action<GanttSpanTextMode> commit)
        {
            var captions = new object[] { "End date", "Start - End date" };
            // The renderer first maps the stored mode onto one of the two bar date modes; anything
            // else unmatched shows "End date".
            int sel = Array.IndexOf(GanttBarDateModes, ChartRenderer.GanttBarDateMode(current));
            return Row("Dates:", Combo(captions, sel < 0 ? 0 : sel, i => commit(GanttBarDateModes[i]), 126), GanttCaptionWidth);
        }

        static StackPanel GanttSpanTextModeRow(GanttSpanTextMode current, Action<GanttSpanTextMode> commit)
        {
            // An unmatched mode shows "No text".
            var captions = new object[] { "No text", "Date range", "Start date", "End date" };
            int sel = Array.IndexOf(GanttSpanTextModes, current);
            return Row("Text:", Combo(captions, sel < 0 ? 0 : sel, i => commit(GanttSpanTextModes[i]), 126), GanttCaptionWidth);
        }

        static StackPanel GanttDateFormatRow(ChartModel model, string current, Action<string> commit)
        {
            // The week start comes from the chart's timescale, or 6 when there is none, and only
            // affects the example captions.
            var weekStart = GanttTimeline.ResolveWeekStart(model?.GanttScale?.WeekStartsOn ?? 6);
            var formats = new List<string>(GanttDateFormats.All);
            // Blank means "d MMM yyyy"; a stored format not in the list is appended so it can be
            // shown and chosen.
            string selected = string.IsNullOrWhiteSpace(current) ? "d MMM yyyy" : current;
            if (!formats.Contains(selected)) formats.Add(selected);
            var captions = formats.Select(format => (object)GanttDateFormats.Example(format, weekStart)).ToList();
            int sel = formats.IndexOf(selected);
            return Row("Date format:", Combo(captions, sel < 0 ? 0 : sel, i => commit(formats[i]), 126), GanttCaptionWidth);
        }

        static StackPanel GanttTextSizeRow(float current, Action<float> commit)
        {
            // A size of 0 or less selects "Automatic"; a size not in the list also shows index 0.
            int sel = current > 0 ? Array.IndexOf(GanttTextSizes, current) : 0;
            return Row("Text size:", Combo(GanttTextSizes, sel < 0 ? 0 : sel,
                i => commit(i == 0 ? 0f : (float)GanttTextSizes[i]), 90), GanttCaptionWidth);
        }

        static void AddGanttTextColor(StackPanel panel, string current, Action<string> pick, Action clear)
        {
            // Text colour row for Gantt elements, using the Gantt caption width and black as the
            // fallback.
            panel.Children.Add(ColorRow("Text color:", current, pick, clear, GanttCaptionWidth, AutomaticColorLabel, DefaultInk));
        }

        // ---------- Outline / fallback ----------

        static Window OutlinePanel(ChartModel model, Action<ChartModel> apply)
        {
            // The outline panel only offers removal, which turns the outline off and closes the
            // panel.
            var w = Shell("Chart outline", out var p);
            p.Children.Add(DangerButton("Remove Chart Outline", () =>
            {
                model.ShowChartOutline = false;
                apply(model);
                CloseCurrent();
            }));
            return w;
        }

        static Window UnavailablePanel(string feature)
        {
            // The title is the part before the first colon, with hyphens turned into spaces and
            // title-cased, e.g. "value-axis:3" becomes "Value Axis"; a blank feature becomes
            // "Chart Feature".
            string name = string.IsNullOrWhiteSpace(feature) ? "Chart feature" : feature.Split(':')[0].Replace("-", " ");
            var w = Shell(CultureInfo.InvariantCulture.TextInfo.ToTitleCase(name), out var p);
            p.Children.Add(new TextBlock
            {
                Text = "This chart element is recognized, but its dedicated\neditor is not available in this release.",
                Foreground = Brushes.DimGray
            });
            return w;
        }

        /// <summary>
        /// One choosable label in the scoped rows. Series is -1 where labels are not split by
        /// series, and 0 in the segment targets that use a single series slot.
        /// </summary>
        sealed class LabelTarget
        {
            public string Name;
            public int Cat;
            public int Series;
        }
    }
}
