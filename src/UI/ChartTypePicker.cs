using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Bririto.Addin.Model;
using Bririto.Addin.Services;

namespace Bririto.Addin.UI
{
    /// <summary>
    /// A modeless tool window listing the chart types that can be inserted; clicking one hands it
    /// to the caller and closes the picker.
    /// </summary>
    internal sealed class ChartTypePicker : Window
    {
        /// <summary>Open pickers, so CloseAll can close them; each removes itself when it closes.</summary>
        private static readonly HashSet<ChartTypePicker> OpenPickers = new HashSet<ChartTypePicker>();

        private readonly Action<BriritoChartType> _picked;

        public ChartTypePicker(BriritoChartType current, Action<BriritoChartType> picked)
        {
            _picked = picked;
            Title = "Change Chart Type";
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStyle = WindowStyle.ToolWindow;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            var grid = new UniformGrid { Columns = 5, Margin = new Thickness(8), Background = Brushes.White };
            // The sidebar's chart list gives the order and label of each type.
            foreach (var command in SidebarCommandCatalog.Charts)
            {
                if (!Enum.TryParse(command.Tag, out BriritoChartType type) || !ChartTypeAvailability.CanInsert(type))
                    continue;
                grid.Children.Add(TypeButton(type, command.Label, type == current));
            }
            Content = grid;

            OpenPickers.Add(this);
            Closed += (s, e) => OpenPickers.Remove(this);
        }

        /// <summary>Closes every picker that is still open.</summary>
        public static void CloseAll()
        {
            // A copy, because each Close removes its picker from the set.
            foreach (var picker in new List<ChartTypePicker>(OpenPickers))
            {
                try { picker.Close(); } catch { }
            }
            OpenPickers.Clear();
        }

        private Button TypeButton(BriritoChartType type, string label, bool isCurrent)
        {
            var button = new Button
            {
                Content = new TextBlock
                {
                    Text = label,
                    Width = 86,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 11.5
                },
                Margin = new Thickness(3),
                Padding = new Thickness(4),
                ToolTip = label,
                // The chart's present type is marked in the accent colour.
                BorderBrush = isCurrent ? new SolidColorBrush(Color.FromRgb(0x44, 0x72, 0xC4)) : Brushes.LightGray,
                BorderThickness = new Thickness(isCurrent ? 2 : 1),
                Background = Brushes.White
            };
            button.Click += (s, e) => Pick(type);
            return button;
        }

        private void Pick(BriritoChartType type)
        {
            // Closed first, so the redraw that follows is not covered by the picker.
            Close();
            try { _picked?.Invoke(type); }
            catch (Exception ex)
            {
                Log.Error("ChartTypePicker:" + type, ex);
                MessageBox.Show(ex.Message, "Bririto", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }
    }
}
