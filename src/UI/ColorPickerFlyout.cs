using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Bririto.Addin.Model;

namespace Bririto.Addin.UI
{
    /// <summary>
    /// A swatch button for the format panels: clicking it opens a flyout with the formatting
    /// palette's colours and, where the caller allows one, a reset choice that picks null
    /// (Automatic, or No Color).
    /// </summary>
    internal static class ColorPickerFlyout
    {
        private const string NoColorLabel = "No Color";

        /// <summary>
        /// Raised with true when a flyout opens and false when it closes. The panels pause their
        /// close watchdog meanwhile, since the flyout lies outside their bounds.
        /// </summary>
        public static event Action<bool> ModalScopeChanged;

        /// <summary>
        /// The button showing <paramref name="current"/> ("#RRGGBB", or null for none).
        /// <paramref name="pick"/> gets the chosen hex, or null for the reset choice, which is
        /// offered when <paramref name="resetLabel"/> is given or <paramref name="allowNoColor"/>
        /// is set (then labelled No Color).
        /// </summary>
        public static UIElement CreateButton(string current, bool allowNoColor, Action<string> pick, string resetLabel = null)
        {
            string reset = resetLabel ?? (allowNoColor ? NoColorLabel : null);

            var swatch = new Border
            {
                Width = 36,
                Height = 14,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(0.5)
            };
            var button = new Button
            {
                Content = swatch,
                Padding = new Thickness(3),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            Action<string> showColor = hex =>
            {
                swatch.Background = ToBrush(hex);
                button.ToolTip = string.IsNullOrWhiteSpace(hex) ? (reset ?? NoColorLabel) : hex;
            };
            showColor(current);

            var panel = new StackPanel();
            var popup = new Popup
            {
                PlacementTarget = button,
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                Child = new Border
                {
                    Background = Brushes.White,
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(6),
                    Child = panel
                }
            };

            // The flyout closes before the pick is applied, so the panel's watchdog is running
            // again when the chart redraws.
            Action<string> choose = hex =>
            {
                popup.IsOpen = false;
                showColor(hex);
                pick?.Invoke(hex);
            };

            if (reset != null)
            {
                var resetButton = new Button
                {
                    Content = reset,
                    Height = 24,
                    Margin = new Thickness(0, 0, 0, 6),
                    ToolTip = reset
                };
                resetButton.Click += (s, e) => choose(null);
                panel.Children.Add(resetButton);
            }

            // The formatting palette's colours, seven to a row as in its window.
            var chips = new UniformGrid { Columns = 7 };
            foreach (var hex in FormattingPaletteRules.Colors)
            {
                var chip = new Button
                {
                    Width = 20,
                    Height = 20,
                    Margin = new Thickness(1.5),
                    Padding = new Thickness(0),
                    Background = ToBrush(hex),
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(0.5),
                    ToolTip = hex,
                    Tag = hex
                };
                chip.Click += (s, e) => choose((string)((Button)s).Tag);
                chips.Children.Add(chip);
            }
            panel.Children.Add(chips);

            popup.Opened += (s, e) => ModalScopeChanged?.Invoke(true);
            popup.Closed += (s, e) => ModalScopeChanged?.Invoke(false);
            button.Click += (s, e) => popup.IsOpen = true;
            return button;
        }

        /// <summary>A brush for "#RRGGBB"; null or an unreadable value shows as transparent.</summary>
        private static Brush ToBrush(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return Brushes.Transparent;
            try { return (Brush)new BrushConverter().ConvertFromString(hex); }
            catch { return Brushes.Transparent; }
        }
    }
}
