/*
 * Keeps one floating palette window through which the user colours a shape. It has three columns
 * (Fill, Border, Text), each holding a grid of colour chips built from
 * FormattingPaletteRules.Colors. Fill and Border also get a button that removes the fill or
 * border. Every click goes to BriritoCommandRuntime.ApplyFormatting with the column's operation
 * and either the chip's hex string or null. ShowNearCursor creates the window on first use,
 * rebuilds it when a different service instance is passed, then shows it and moves it to the
 * cursor. A user close only hides it; Shutdown is the one path that really closes it and drops the
 * static reference.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Bririto.Addin.Model;
using Bririto.Addin.Services;

namespace Bririto.Addin.UI
{
    /// <summary>
    /// A modeless tool window placed beside the cursor, whose chips apply a fill, border or text
    /// colour to the targeted shape.
    /// </summary>
    internal sealed class FormattingPaletteWindow : Window
    {
        /// <summary>
        /// The single palette behind the static methods: null until first shown, and null again
        /// after Shutdown.
        /// </summary>
        private static FormattingPaletteWindow _instance;

        /// <summary>
        /// In this class it is read only by ShowNearCursor, which compares it by reference to
        /// decide whether the window must be rebuilt.
        /// </summary>
        private readonly ShapeFormattingService _service;
        /// <summary>
        /// Set only by Shutdown just before Close, so the Closing handler lets that close go
        /// through instead of turning it into a hide.
        /// </summary>
        private bool _shutdown;

        private FormattingPaletteWindow(ShapeFormattingService service)
        {
            _service = service;
            Title = "Bririto Formatting Palette";
            Width = 545;
            Height = 275;
            WindowStyle = WindowStyle.ToolWindow;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            Content = BuildContent();

            // A close from the user is cancelled and turned into Hide, so the same instance and
            // its chips can be shown again without rebuilding.
            Closing += (s, e) =>
            {
                if (_shutdown) return;
                e.Cancel = true;
                Hide();
            };
        }

        public static void ShowNearCursor(ShapeFormattingService service)
        {
            // Identity, not equality, decides: passing a different service object closes the old
            // window through Shutdown and builds a fresh one bound to the new service.
            if (_instance == null || !ReferenceEquals(_instance._service, service))
            {
                Shutdown();
                _instance = new FormattingPaletteWindow(service);
            }

            // Show is only called when hidden; Activate then brings the window forward in either
            // case, and the window is moved only after it is visible.
            if (!_instance.IsVisible) _instance.Show();
            _instance.Activate();
            // The cursor position is read in pixels, and its two tuple items are passed on as the
            // target coordinates.
            var cursor = Native.CursorPx();
            Native.PlacePanelAtCursor(_instance, cursor.Item1, cursor.Item2);
        }

        /// <summary>Hides the palette if it is showing.</summary>
        public static void HideIfShown()
        {
            if (_instance?.IsVisible == true) _instance.Hide();
        }

        public static void Shutdown()
        {
            if (_instance == null) return;
            // The flag must be set before Close, or the Closing handler would cancel the close and
            // only hide the window. Any exception from Close is swallowed so the static reference
            // is still cleared.
            _instance._shutdown = true;
            try { _instance.Close(); } catch { }
            _instance = null;
        }

        private UIElement BuildContent()
        {
            return new Grid
            {
                Margin = new Thickness(12),
                Background = Brushes.White,
                ColumnDefinitions =
                {
                    new ColumnDefinition(),
                    new ColumnDefinition(),
                    new ColumnDefinition()
                },
                Children =
                {
                    Column("Fill", ShapeFormattingOperation.Fill, "No Fill",
                        () => BriritoCommandRuntime.ApplyFormatting(ShapeFormattingOperation.NoFill, null), 0),
                    Column("Border", ShapeFormattingOperation.Border, "No Border",
                        () => BriritoCommandRuntime.ApplyFormatting(ShapeFormattingOperation.NoBorder, null), 1),
                    Column("Text", ShapeFormattingOperation.Text, null, null, 2)
                }
            };
        }

        /// <summary>
        /// Builds one column from top to bottom: a title, then either the removal button or a
        /// same-height spacer, then the chip grid. The panel is assigned to the given column of the
        /// outer grid. Passing a null action gives the spacer instead of the button.
        /// </summary>
        private UIElement Column(string title, ShapeFormattingOperation operation, string specialLabel,
                                 Action special, int column)
        {
            var panel = new StackPanel { Margin = new Thickness(5, 0, 5, 0) };
            panel.Children.Add(new TextBlock
            {
                Text = title,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(38, 68, 120)),
                FontSize = 14,
                Margin = new Thickness(2, 0, 2, 7)
            });

            // Fill and Border lead with a "No" button (no fill / no border) above the palette
            // colours; Text leads straight with the palette.
            if (special != null)
            {
                var specialButton = new Button
                {
                    Content = specialLabel,
                    Height = 27,
                    Margin = new Thickness(0, 0, 0, 7),
                    ToolTip = specialLabel
                };
                specialButton.Click += (s, e) => special();
                panel.Children.Add(specialButton);
            }
            else
            {
                // Reserve the "No" button's height so the chips line up across the
                // three columns.
                panel.Children.Add(
                    new Border { Height = 34, Background = Brushes.Transparent });
            }

            // Chips flow into rows of seven, so fourteen colours would make two full rows.
            var palette = new UniformGrid { Columns = 7 };
            foreach (var hex in FormattingPaletteRules.Colors)
            {
                // The background is parsed from the hex string by BrushConverter, so a string it
                // cannot parse makes building the window throw.
                var chip = new Button
                {
                    Width = 20,
                    Height = 20,
                    Margin = new Thickness(1.5),
                    Padding = new Thickness(0),
                    Background = (Brush)new BrushConverter().ConvertFromString(hex),
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(0.5),
                    ToolTip = title + ": " + hex,
                    Tag = hex
                };
                // The hex is read back from the clicked button's Tag, so each handler applies its
                // own chip's colour together with the operation of the column that built it.
                chip.Click += (s, e) =>
                    BriritoCommandRuntime.ApplyFormatting(operation, (string)((Button)s).Tag);
                palette.Children.Add(chip);
            }
            panel.Children.Add(palette);

            Grid.SetColumn(panel, column);
            return panel;
        }
    }
}
