/*
 * Four WPF dialogs each edit one part of a chart model. Each opens a non-modal window built by
 * DialogKit.Shell and fills its controls from the model. On OK it writes the chosen values back
 * into that same model, closes the window and hands the model to the apply callback. The
 * total-difference and axis-break dialogs turn invalid input into "no feature" (a null arrow or a
 * zero break). The combination and Mekko dialogs validate the model before the window opens, which
 * can throw. On OK they validate a candidate rebuilt from the model's JSON and write to the live
 * model only if it passes; on failure a message box appears and the window stays open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Controls;
using Model = Bririto.Addin.Model;

namespace Bririto.Addin.UI
{
    public class TotalDifferenceArrowDialog
    {
        public static void Show(Model.ChartModel model, Action<Model.ChartModel> apply)
        {
            var win = DialogKit.Shell("Total Difference Arrow");
            var panel = new StackPanel { Margin = new Thickness(14), MinWidth = 240 };
            panel.Children.Add(new TextBlock { Text = "Compare complete category totals between two columns:", Margin = new Thickness(0,0,0,6) });
            var current = model.TotalDifference;
            ComboBox fromCombo = Category(model, current != null ? current.FromCat : 0);
            // With no existing arrow, the default target is the last category, for example index 3
            // of 4 categories. If there are fewer than two categories it is 1, which Category
            // treats as out of range, so "(none)" is selected.
            ComboBox toCombo = Category(model, current != null ? current.ToCat : Math.Max(model.Categories.Count - 1, 1));
            panel.Children.Add(new TextBlock { Text = "From total:" }); panel.Children.Add(fromCombo);
            panel.Children.Add(new TextBlock { Text = "To total:" }); panel.Children.Add(toCombo);
            panel.Children.Add(DialogKit.Ok(delegate {
                // Subtracting one undoes the "(none)" offset added in Category, so "(none)"
                // becomes -1.
                int from = fromCombo.SelectedIndex - 1;
                int to = toCombo.SelectedIndex - 1;
                // An invalid pair, including any pair that uses -1, clears the arrow. A valid pair
                // keeps the existing Decimals, or 1 for a new arrow.
                model.TotalDifference = Model.ChartFeatureRules.ValidCategoryPair(from, to, model.Categories.Count)
                    ? new Model.TotalDifferenceArrow { FromCat = from, ToCat = to, Decimals = current != null ? current.Decimals : 1 }
                    : null;
                win.Close(); apply(model); }));
            win.Content = panel; win.Show(); win.Activate();
        }

        static ComboBox Category(Model.ChartModel model, int selected)
        {
            var combo = new ComboBox { Margin = new Thickness(0, 2, 0, 2) };
            combo.Items.Add("(none)");
            foreach (var category in model.Categories) combo.Items.Add(category);
            // Combo index 0 is "(none)", so a valid category index is shifted by one. For example,
            // category 2 is item 3, and -1 or an index past the end selects "(none)".
            combo.SelectedIndex = selected >= 0 && selected < model.Categories.Count ? selected + 1 : 0;
            return combo;
        }
    }

    public class AxisBreakDialog
    {
        public static void Show(Model.ChartModel model, Action<Model.ChartModel> apply)
        {
            var win = DialogKit.Shell("Axis break");
            var panel = new StackPanel { Margin = new Thickness(14), MinWidth = 260 };
            panel.Children.Add(new TextBlock { Text = "Compress bars above this value so smaller bars\nstay readable (empty = no break):", Margin = new Thickness(0,0,0,6) });
            // A break value of zero or less means no break, and it is shown as an empty box.
            var box = new TextBox { Text = model.AxisBreakAt > 0 ? model.AxisBreakAt.ToString(CultureInfo.CurrentCulture) : "" };
            panel.Children.Add(box);
            var scalePanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            scalePanel.Children.Add(new TextBlock { Text = "Compression:  ", VerticalAlignment = VerticalAlignment.Center });
            var scaleCombo = new ComboBox { Width = 90 };
            // Each item's Tag holds the compression fraction that is read back on OK.
            foreach (var opt in new[] { ("strong 10%", 0.10), ("medium 15%", 0.15), ("light 30%", 0.30) })
                scaleCombo.Items.Add(new ComboBoxItem { Content = opt.Item1, Tag = opt.Item2 });
            // A stored scale is matched to the nearest preset by thresholds, so 0.10 gives strong,
            // 0.15 gives medium and 0.25 gives light.
            scaleCombo.SelectedIndex = model.AxisBreakScale <= 0.12 ? 0 : model.AxisBreakScale <= 0.2 ? 1 : 2;
            scalePanel.Children.Add(scaleCombo);
            panel.Children.Add(scalePanel);
            panel.Children.Add(DialogKit.Ok(delegate {
                double v;
                // Empty, unparseable, zero or negative text all store 0, which turns the break
                // off.
                model.AxisBreakAt = double.TryParse(box.Text.Trim(), NumberStyles.Any, CultureInfo.CurrentCulture, out v) && v > 0 ? v : 0;
                model.AxisBreakScale = (double)((ComboBoxItem)scaleCombo.SelectedItem).Tag;
                win.Close(); apply(model); }));
            win.Content = panel; win.Show(); win.Activate();
        }
    }

    public class CombinationSeriesDialog
    {
        public static void Show(Model.ChartModel model, Action<Model.ChartModel> apply)
        {
            Model.CombinationChartRules.Validate(model);
            var win = DialogKit.Shell("Combination series");
            var panel = new StackPanel { Margin = new Thickness(14), MinWidth = 390 };
            panel.Children.Add(new TextBlock { Text = "Choose how each series is drawn and which value scale it uses.\nColumns and bars cannot be mixed; lines follow the chart orientation.", Margin = new Thickness(0,0,0,8) });
            // The rows are added in the same order as model.Series, so row i in the OK handler
            // belongs to series i.
            var rows = new List<Tuple<ComboBox, ComboBox>>();
            foreach (var series in model.Series)
            {
                var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(105) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(105) });
                var name = new TextBlock { Text = series.Name, VerticalAlignment = VerticalAlignment.Center };
                var role = new ComboBox { Margin = new Thickness(4, 0, 4, 0) };
                foreach (Model.SeriesChartRole option in Enum.GetValues(typeof(Model.SeriesChartRole))) role.Items.Add(option);
                role.SelectedItem = series.ChartRole;
                var axis = new ComboBox { Margin = new Thickness(4, 0, 0, 0) };
                foreach (Model.SeriesValueAxis option in Enum.GetValues(typeof(Model.SeriesValueAxis))) axis.Items.Add(option);
                axis.SelectedItem = series.ValueAxis;
                Grid.SetColumn(name, 0); Grid.SetColumn(role, 1); Grid.SetColumn(axis, 2);
                grid.Children.Add(name); grid.Children.Add(role); grid.Children.Add(axis);
                panel.Children.Add(grid);
                rows.Add(Tuple.Create(role, axis));
            }
            panel.Children.Add(DialogKit.Ok(delegate {
                // Edits go to a candidate rebuilt from the model's JSON, so a rejected combination
                // never reaches the live model.
                var candidate = Model.ChartModel.FromJson(model.ToJson());
                for (int i = 0; i < candidate.Series.Count; i++) {
                    candidate.Series[i].ChartRole = (Model.SeriesChartRole)rows[i].Item1.SelectedItem;
                    candidate.Series[i].ValueAxis = (Model.SeriesValueAxis)rows[i].Item2.SelectedItem;
                }
                // Returning without closing lets the user correct the choices after reading the
                // rule's message.
                try { Model.CombinationChartRules.Validate(candidate); }
                catch (InvalidOperationException ex) { MessageBox.Show(ex.Message, "Bririto"); return; }
                // Only role and axis are copied back, so the rest of the live model is untouched.
                for (int i = 0; i < model.Series.Count; i++) {
                    model.Series[i].ChartRole = candidate.Series[i].ChartRole;
                    model.Series[i].ValueAxis = candidate.Series[i].ValueAxis;
                }
                win.Close(); apply(model); }));
            win.Content = panel; win.Show(); win.Activate();
        }
    }
    public class MekkoWidthsDialog
    {
        public static void Show(Model.ChartModel model, Action<Model.ChartModel> apply)
        {
            Model.MekkoChartRules.Validate(model);
            var win = DialogKit.Shell("Mekko category widths");
            var panel = new StackPanel { Margin = new Thickness(14), MinWidth = 310 };
            panel.Children.Add(new TextBlock { Text = "Set a positive relative width for each category.\nBririto normalizes these values when drawing.", Margin = new Thickness(0, 0, 0, 8) });
            var boxes = new List<TextBox>();
            for (int i = 0; i < model.Categories.Count; i++)
            {
                var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
                var label = new TextBlock { Text = model.Categories[i], VerticalAlignment = VerticalAlignment.Center };
                // A category without a width shows an empty box. That box will fail the
                // positive-number check on OK.
                var box = new TextBox { Text = model.MekkoWidths[i].HasValue ? model.MekkoWidths[i].Value.ToString(CultureInfo.CurrentCulture) : "", Margin = new Thickness(4, 0, 0, 0) };
                Grid.SetColumn(label, 0); Grid.SetColumn(box, 1); grid.Children.Add(label); grid.Children.Add(box); panel.Children.Add(grid); boxes.Add(box);
            }
            panel.Children.Add(DialogKit.Ok(delegate {
                var candidate = Model.ChartModel.FromJson(model.ToJson());
                candidate.MekkoWidths = new List<double?>();
                foreach (var box in boxes)
                {
                    double value;
                    // The current culture is tried first without thousands separators, then the
                    // invariant culture. In a comma-decimal culture, "1.5" fails the first parse
                    // and the second reads it as 1.5. Zero or negative values are rejected, as are
                    // values that neither parse accepts.
                    if (!(double.TryParse(box.Text.Trim(), NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value)
                        || double.TryParse(box.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out value)) || value <= 0)
                    { MessageBox.Show("Every category width must be a positive number.", "Bririto"); return; }
                    candidate.MekkoWidths.Add(value);
                }
                try { Model.MekkoChartRules.Validate(candidate); }
                catch (InvalidOperationException ex) { MessageBox.Show(ex.Message, "Bririto"); return; }
                // The model gets the candidate's list, which holds exactly one value per text box.
                model.MekkoWidths = candidate.MekkoWidths; win.Close(); apply(model); }));
            win.Content = panel; win.Show(); win.Activate();
        }
    }



}
