/*
 * Builds the add-in's small chart-setting dialogs as non-modal WPF windows. Each dialog's Show
 * gets a window from DialogKit.Shell, which registers it in a shared set until it closes. It then
 * fills a StackPanel with controls preset from the ChartModel and ends with the Apply button from
 * DialogKit.Ok. The model is not touched until Apply is clicked; the click handler then writes the
 * control values into that same model instance, closes the window and passes the instance to the
 * apply callback, so closing a dialog any other way leaves the model unchanged. DialogKit.CloseAll
 * closes whatever dialogs are still registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Bririto.Addin.Model;

namespace Bririto.Addin.UI
{
    /// <summary>Shared chrome for the dialogs: a small always-on-top window and an Apply button.</summary>
    internal static class DialogKit
    {
        /// <summary>
        /// Holds every window made by Shell that has not yet raised Closed; being static, it spans
        /// all dialogs in the process.
        /// </summary>
        private static readonly HashSet<Window> OpenWindows = new HashSet<Window>();

        /// <summary>
        /// Creates a hidden, fixed-size window centred on screen that sizes itself to its content,
        /// and registers it for CloseAll. The caller sets Content and calls Show.
        /// </summary>
        public static Window Shell(string title)
        {
            var window = new Window
            {
                Title = title,
                SizeToContent = SizeToContent.WidthAndHeight,
                Topmost = true,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            OpenWindows.Add(window);
            // Unregistering on Closed keeps the set free of closed windows, whether a window was
            // closed by Apply, by the user or by CloseAll.
            window.Closed += (_, __) => OpenWindows.Remove(window);
            return window;
        }

        /// <summary>Closes every dialog that is still open.</summary>
        public static void CloseAll()
        {
            // Enumerates a copy because each Close raises Closed, whose handler removes the window
            // from OpenWindows; changing the set while enumerating it directly would throw.
            foreach (var window in new List<Window>(OpenWindows))
            {
                // A failing Close is ignored so the remaining windows are still closed.
                try { window.Close(); } catch { }
            }
            // Also drops any window whose Close threw and so never removed itself.
            OpenWindows.Clear();
        }

        /// <summary>
        /// IsDefault makes Enter inside the dialog click this button. The handler runs onClick on
        /// every click; the dialogs' callbacks close the window themselves.
        /// </summary>
        public static Button Ok(Action onClick)
        {
            var button = new Button
            {
                Content = "Apply",
                Padding = new Thickness(16, 4, 16, 4),
                Margin = new Thickness(0, 10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                IsDefault = true
            };
            button.Click += (s, e) => onClick();
            return button;
        }
    }

    public class LabelsDialog
    {
        /// <summary>
        /// Presets four check boxes and a 0 to 2 decimal picker from the model; Apply writes all
        /// five back.
        /// </summary>
        public static void Show(ChartModel model, Action<ChartModel> apply)
        {
            var win = DialogKit.Shell("Labels and legend");
            var panel = new StackPanel { Margin = new Thickness(14), MinWidth = 220 };
            var cbValues = new CheckBox { Content = "Segment Labels", IsChecked = model.ShowValueLabels, Margin = new Thickness(0, 2, 0, 2) };
            var cbTotals = new CheckBox { Content = "Total Labels (stacked charts)", IsChecked = model.ShowTotals, Margin = new Thickness(0, 2, 0, 2) };
            var cbLegend = new CheckBox { Content = "Legend (multi-series)", IsChecked = model.ShowLegend, Margin = new Thickness(0, 2, 0, 2) };
            var cbCats = new CheckBox { Content = "Category labels", IsChecked = model.ShowCategoryLabels, Margin = new Thickness(0, 2, 0, 2) };
            var decimalsRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            decimalsRow.Children.Add(new TextBlock { Text = "Decimal places:  ", VerticalAlignment = VerticalAlignment.Center });
            var decCombo = new ComboBox { Width = 60 };
            for (int d = 0; d <= 2; d++) decCombo.Items.Add(d);
            // Values above 2 show as 2, so Decimals 4 selects 2, and Apply then stores 2.
            decCombo.SelectedItem = System.Math.Min(model.Decimals, 2);
            decimalsRow.Children.Add(decCombo);
            panel.Children.Add(cbValues); panel.Children.Add(cbTotals); panel.Children.Add(cbLegend); panel.Children.Add(cbCats); panel.Children.Add(decimalsRow);
            panel.Children.Add(DialogKit.Ok(() =>
            {
                // IsChecked is a nullable bool; comparing with true maps both unchecked and
                // indeterminate to false.
                model.ShowValueLabels = cbValues.IsChecked == true;
                model.ShowTotals = cbTotals.IsChecked == true;
                model.ShowLegend = cbLegend.IsChecked == true;
                model.ShowCategoryLabels = cbCats.IsChecked == true;
                model.Decimals = (int)decCombo.SelectedItem;
                // The window closes before apply runs, so apply works on the updated model after
                // the dialog is gone.
                win.Close();
                apply(model);
            }));
            win.Content = panel;
            // Show is non-modal and returns at once; Activate brings the new window to the
            // foreground.
            win.Show();
            win.Activate();
        }
    }

    public class ValueLinesDialog
    {
        /// <summary>
        /// Edits the reference line values as one comma-separated text and keeps
        /// ValueLineAnnotations in step with the parsed values.
        /// </summary>
        public static void Show(ChartModel model, Action<ChartModel> apply)
        {
            var win = DialogKit.Shell("Value lines");
            var panel = new StackPanel { Margin = new Thickness(14), MinWidth = 260 };
            panel.Children.Add(new TextBlock
            {
                Text = "Horizontal reference lines at these values\n(comma-separated, leave empty for none):",
                Margin = new Thickness(0, 0, 0, 6)
            });
            var box = new TextBox
            {
                Text = model.ValueLines == null ? "" : string.Join(", ", model.ValueLines.Select(v => v.ToString(System.Globalization.CultureInfo.InvariantCulture)))
            };
            panel.Children.Add(box);
            panel.Children.Add(DialogKit.Ok(() =>
            {
                var parsed = new List<double>();
                // Both comma and semicolon separate entries, and empty pieces from doubled
                // separators or a trailing comma are skipped, so a comma never reaches the parser
                // as a decimal mark.
                foreach (var part in box.Text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    double v;
                    // Invariant culture is tried first, then current, so "1.5" still parses where
                    // the comma is the decimal mark. Entries that fail both are silently dropped.
                    if (double.TryParse(part.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v) ||
                        double.TryParse(part.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out v))
                        parsed.Add(v);
                }
                // An empty result is stored as null, not as an empty list.
                model.ValueLines = parsed.Count > 0 ? parsed : null;
                // Annotations are matched to values by position: with two existing annotations and
                // three parsed values, the first two keep their other settings and take the new
                // values, and the third is a fresh ValueLineAnnotation. Existing annotations
                // beyond the new count are dropped.
                var existing = model.ValueLineAnnotations ?? new List<ValueLineAnnotation>();
                model.ValueLineAnnotations = parsed.Count == 0
                    ? null
                    : parsed.Select((value, index) =>
                    {
                        var annotation = index < existing.Count ? existing[index] : new ValueLineAnnotation();
                        annotation.Value = value;
                        return annotation;
                    }).ToList();
                win.Close();
                apply(model);
            }));
            win.Content = panel;
            win.Show();
            win.Activate();
        }
    }

    public class DiffArrowDialog
    {
        /// <summary>
        /// Picks a series and a From and To category for the level difference arrow. The arrow is
        /// set only when ChartFeatureRules.ValidCategoryPair accepts the pair, with a (none) choice
        /// passed as -1; otherwise LevelDifference becomes null.
        /// </summary>
        public static void Show(ChartModel model, Action<ChartModel> apply)
        {
            var win = DialogKit.Shell("Level Difference Arrow");
            var panel = new StackPanel { Margin = new Thickness(14), MinWidth = 240 };
            panel.Children.Add(new TextBlock { Text = "Compare one series or stacked level between two categories:", Margin = new Thickness(0, 0, 0, 6) });
            var current = model.LevelDifference;
            var seriesCombo = new ComboBox { Margin = new Thickness(0, 2, 0, 4) };
            foreach (var series in model.Series)
                seriesCombo.Items.Add(series.Name);
            // A stored series index outside the current series list falls back to the first
            // series.
            seriesCombo.SelectedIndex = current != null && current.SeriesIndex >= 0 && current.SeriesIndex < model.Series.Count
                ? current.SeriesIndex
                : 0;
            var fromCombo = CategoryCombo(model, current?.FromCat ?? 0);
            // The default To is the last category but at least index 1. With five categories it is
            // 4; with a single category it is 1, which is out of range, so the combo shows (none).
            var toCombo = CategoryCombo(model, current?.ToCat ?? System.Math.Max(model.Categories.Count - 1, 1));
            panel.Children.Add(new TextBlock { Text = "Series / level:" });
            panel.Children.Add(seriesCombo);
            panel.Children.Add(new TextBlock { Text = "From:" });
            panel.Children.Add(fromCombo);
            panel.Children.Add(new TextBlock { Text = "To:" });
            panel.Children.Add(toCombo);
            panel.Children.Add(DialogKit.Ok(() =>
            {
                // Combo index 0 is (none), so subtracting 1 turns it into -1, and category i,
                // shown at combo index i+1, back into i.
                var fromIndex = fromCombo.SelectedIndex - 1;
                var toIndex = toCombo.SelectedIndex - 1;
                // A new arrow is built instead of editing the current one. Its text and colour
                // settings are copied so that reopening and applying keeps them; without a current
                // arrow the defaults are 1 decimal, text size 0 and bold text.
                model.LevelDifference = ChartFeatureRules.ValidCategoryPair(fromIndex, toIndex, model.Categories.Count)
                    ? new LevelDifferenceArrow
                    {
                        SeriesIndex = System.Math.Max(seriesCombo.SelectedIndex, 0),
                        FromCat = fromIndex,
                        ToCat = toIndex,
                        Decimals = current?.Decimals ?? 1,
                        TextSize = current?.TextSize ?? 0f,
                        TextColor = current?.TextColor,
                        TextBold = current?.TextBold ?? true,
                        ArrowColor = current?.ArrowColor,
                        LineColor = current?.LineColor
                    }
                    : null;
                win.Close();
                apply(model);
            }));
            win.Content = panel;
            win.Show();
            win.Activate();
        }

        /// <summary>
        /// Builds a category picker with (none) first; a selected index outside the category list
        /// selects (none).
        /// </summary>
        private static ComboBox CategoryCombo(ChartModel model, int selected)
        {
            var combo = new ComboBox { Margin = new Thickness(0, 2, 0, 2) };
            combo.Items.Add("(none)");
            foreach (var cat in model.Categories) combo.Items.Add(cat);
            combo.SelectedIndex = selected >= 0 && selected < model.Categories.Count ? selected + 1 : 0;
            return combo;
        }
    }
}
