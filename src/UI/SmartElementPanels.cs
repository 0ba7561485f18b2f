using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Bririto.Addin.Model;
using Bririto.Addin.Rendering;
using Bririto.Addin.Services;

namespace Bririto.Addin.UI
{
    /// <summary>
    /// The single-click property panel for the Smart E-Elements.
    ///
    /// One panel is open at a time. Each control edits a working copy and hands it
    /// to the caller's apply callback on every change; the caller serialises that copy
    /// into the element's <c>%O%</c> and redraws — the designer's single-source
    /// path, so the panel never draws the symbol itself.
    /// </summary>
    public static class SmartElementPanels
    {
        private static Window _current;
        private static ChartScreenBounds? _currentBounds;
        private static readonly PanelCloseWatchdog _closeWatch = new PanelCloseWatchdog();

        /// <summary>
        /// The window reference can outlive visibility, so a hidden window does not count as open.
        /// </summary>
        public static bool IsOpen => _current != null && _current.IsVisible;

        static SmartElementPanels()
        {
            // While any colour flyout is modal the panel must not judge an
            // outside-click as an abandoned edit; when the flyout closes, resume
            // watching.
            ColorPickerFlyout.ModalScopeChanged += modal =>
            {
                // A flyout can change modality with no panel open. Starting a watch then would
                // have no window to guard.
                if (_current == null) return;

                // Stopping while modal lets a click inside the flyout, which lies outside the
                // panel bounds, leave the panel open.
                if (modal) _closeWatch.Stop();
                else StartCloseWatch(_current);
            };
        }

        public static void CloseCurrent()
        {
            // This must run before _currentElementName is cleared below, because it copies that
            // name.
            SuppressReopenEcho();
            try
            {
                // Close raises the Closed handler set in ShowAt, which clears the same fields. The
                // assignments below cover a window whose Close threw or which was never shown.
                _current?.Close();
            }
            catch { }
            _current = null;
            _currentBounds = null;
            _currentElementName = null;
            _closeWatch.Stop();
        }

        /// <summary>
        /// <paramref name="elementName"/> is the element's VDT name. When it is
        /// given, a click on the element that already owns the panel is a no-op:
        /// a fresh single-click must never rebuild a panel whose pickers are
        /// open, mid-drag, or awaiting a property write.
        /// </summary>
        public static void Open(SmartElementModel model,
                                Action<SmartElementModel> apply,
                                double px,
                                double py,
                                ChartScreenBounds? anchor = null,
                                string elementName = null)
        {
            if (model == null) return;

            // Only a named element can match the open panel. A null or empty name always rebuilds,
            // so unnamed callers get a fresh panel on every click.
            if (!string.IsNullOrEmpty(elementName)
                && IsOpen
                && string.Equals(elementName, _currentElementName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // This catches the selection echo that follows a close. It matches only the name
            // recorded by SuppressReopenEcho, for 500 ms after the close. A different element, or
            // the same one after the window has passed, opens normally.
            if (!string.IsNullOrEmpty(elementName)
                && string.Equals(elementName, _echoSuppressedName, StringComparison.OrdinalIgnoreCase)
                && (DateTime.UtcNow - _echoSuppressedAtUtc).TotalMilliseconds < ReopenSuppressionMs)
            {
                return;
            }

            // Clearing the name here means a stale suppression cannot outlive a panel that did
            // open. The close below records a new one from the outgoing element.
            _echoSuppressedName = null;
            // Order matters. The other panel family goes first, then this one. CloseCurrent
            // records the echo suppression from the outgoing _currentElementName, so the new name
            // may only be stored after it.
            FeaturePanels.CloseCurrent();
            CloseCurrent();
            _currentElementName = elementName;

            Window w;
            switch (model.Type)
            {
                case SmartElementType.HarveyBall: w = HarveyBallPanel(model, apply); break;
                case SmartElementType.TrafficLight: w = TrafficLightPanel(model, apply); break;
                case SmartElementType.Evaluation: w = EvaluationPanel(model, apply); break;
                case SmartElementType.PercentBar: w = PercentBarPanel(model, apply); break;
                case SmartElementType.Thermometer: w = ThermometerPanel(model, apply); break;
                default: return;
            }

            ShowAt(w, px, py, anchor);
        }

        // ------------------------------------------------------------ type panels

        private static Window HarveyBallPanel(SmartElementModel model, Action<SmartElementModel> apply)
        {
            Window w = Shell("Harvey Ball", out StackPanel p);
            p.Children.Add(Row("Percentage:", PercentBox(model.Percentage, v =>
            {
                model.Percentage = v; apply(model);
            })));
            AddFillColorControls(p, model, apply);
            AddBorderColorControls(p, model, apply);
            AddBorderWeight(p, model, apply);
            return w;
        }

        private static Window TrafficLightPanel(SmartElementModel model, Action<SmartElementModel> apply)
        {
            Window w = Shell("Traffic Light", out StackPanel p);

            p.Children.Add(Row("Active light:", LightChooser(model.ActiveLight, s =>
            {
                model.ActiveLight = s; apply(model);
            })));

            object[] orient = { "Vertical", "Horizontal" };
            // The array order must match the enum's numeric values, since the index is cast
            // straight to SmartElementOrientation. The same holds for the shape and bar-shape
            // arrays.
            p.Children.Add(Row("Orientation:", Combo(orient, (int)model.Orientation, i =>
            {
                model.Orientation = (SmartElementOrientation)i; apply(model);
            })));

            // A body colour of its own: the E-Designer tracks the drawing page,
            // but a diagram sits on a white (or black) page, so the body has to be
            // something the user can choose.
            p.Children.Add(Row("Housing color:", ColorPickerFlyout.CreateButton(model.HousingColor, false,
                hex => { model.HousingColor = hex; apply(model); })));

            AddBorderColorControls(p, model, apply);
            AddBorderWeight(p, model, apply);
            return w;
        }

        private static Window EvaluationPanel(SmartElementModel model, Action<SmartElementModel> apply)
        {
            Window w = Shell("Evaluation", out StackPanel p);

            object[] shapes = { "Star", "Triangle", "Circle", "Square", "Hexagon" };
            p.Children.Add(Row("Shape:", Combo(shapes, (int)model.StageShape, i =>
            {
                model.StageShape = (EvaluationShape)i; apply(model);
            })));

            object[] counts = { 3, 4, 5, 6, 7, 8, 9, 10 };
            // A count not in the list gives -1, and the combo then shows index 2, which is 5
            // stars. The model keeps its own count until the user picks one.
            int ci = Array.IndexOf(counts, model.StageCount);
            p.Children.Add(Row("Stars:", Combo(counts, ci < 0 ? 2 : ci, i =>
            {
                // Changing the count re-normalises the filled count so the model
                // never holds filled > count.
                model.StageCount = (int)counts[i];
                if (model.FilledStages > model.StageCount) model.FilledStages = model.StageCount;
                apply(model);
            })));

            object[] filled = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
            // Because filled[i] == i, the clamped value is also the index. For example, -3 shows 0
            // and 14 shows 10.
            int fi = Math.Min(Math.Max(model.FilledStages, 0), filled.Length - 1);
            p.Children.Add(Row("Filled:", Combo(filled, fi, i =>
            {
                // The chosen value is capped to the current count. With 5 stars, picking 8 stores
                // 5.
                model.FilledStages = Math.Min((int)filled[i], model.StageCount);
                apply(model);
            })));

            AddFillColorControls(p, model, apply);
            AddBorderColorControls(p, model, apply);
            AddBorderWeight(p, model, apply);
            return w;
        }

        private static Window PercentBarPanel(SmartElementModel model, Action<SmartElementModel> apply)
        {
            Window w = Shell("Percent Bar", out StackPanel p);
            p.Children.Add(Row("Percentage:", PercentBox(model.Percentage, v =>
            {
                model.Percentage = v; apply(model);
            })));

            object[] barShapes = { "Rounded", "Rectangle" };
            p.Children.Add(Row("Shape:", Combo(barShapes, (int)model.BarShape, i =>
            {
                model.BarShape = (PercentBarShape)i; apply(model);
            })));

            object[] orient = { "Vertical", "Horizontal" };
            p.Children.Add(Row("Orientation:", Combo(orient, (int)model.Orientation, i =>
            {
                model.Orientation = (SmartElementOrientation)i; apply(model);
            })));

            AddFillColorControls(p, model, apply);
            AddBorderColorControls(p, model, apply);
            AddBorderWeight(p, model, apply);
            return w;
        }

        private static Window ThermometerPanel(SmartElementModel model, Action<SmartElementModel> apply)
        {
            Window w = Shell("Thermometer", out StackPanel p);

            p.Children.Add(Row("Percentage:", PercentBox(model.Percentage, v =>
            {
                model.Percentage = v; apply(model);
            })));

            AddFillColorControls(p, model, apply);
            AddBorderColorControls(p, model, apply);
            AddBorderWeight(p, model, apply);
            return w;
        }

        private static void AddFillColorControls(StackPanel p, SmartElementModel model, Action<SmartElementModel> apply)
        {
            p.Children.Add(Row("Fill color:", ColorPickerFlyout.CreateButton(model.FillColor, false,
                hex => { model.FillColor = hex; apply(model); })));
        }

        /// <summary>
        /// One outline control rather than a visible/colour pair: choosing a colour
        /// shows the border, "No Color" hides it. The swatch itself carries the
        /// current state, and the transparent choice clears it.
        /// </summary>
        private static void AddBorderColorControls(StackPanel p, SmartElementModel model, Action<SmartElementModel> apply)
        {
            p.Children.Add(Row("Border color:", ColorPickerFlyout.CreateButton(
                model.BorderVisible ? model.BorderColor : null, true,
                hex =>
                {
                    // A null hex is the "No Color" choice. It hides the border but leaves
                    // BorderColor untouched, so the previous colour survives until another colour
                    // is picked.
                    model.BorderVisible = hex != null;
                    if (hex != null) model.BorderColor = hex;
                    apply(model);
                })));
        }

        private static readonly object[] BorderWeights = { 1, 2, 3, 4, 5 };

        /// <summary>
        /// Border weight chooser; an unset <c>BorderSize</c> shows as 2.
        /// </summary>
        private static void AddBorderWeight(StackPanel p, SmartElementModel model, Action<SmartElementModel> apply)
        {
            // An unset size (0 or less) maps to 2, which is index 1. A size outside 1..5, such as
            // 7, is not in the list, so the combo falls back to index 1 and also shows 2.
            int current = Array.IndexOf(BorderWeights, model.BorderSize > 0 ? model.BorderSize : 2);
            p.Children.Add(Row("Border weight:", Combo(BorderWeights, current < 0 ? 1 : current, i =>
            {
                model.BorderSize = (int)BorderWeights[i]; apply(model);
            }, 60)));
        }

        /// <summary>
        /// Three clickable ball states: red / yellow / green.
        /// </summary>
        private static UIElement LightChooser(TrafficLightState current, Action<TrafficLightState> pick)
        {
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
            List<Border> buttons = new List<Border>();
            TrafficLightState[] states =
            {
                TrafficLightState.Red, TrafficLightState.Yellow, TrafficLightState.Green,
            };
            string[] colors = { "#C00000", "#FFC000", "#43682B" };
            string[] names = { "Red", "Yellow", "Green" };

            void Paint(TrafficLightState chosen)
            {
                for (int i = 0; i < buttons.Count; i++)
                {
                    bool on = states[i] == chosen;
                    buttons[i].BorderBrush = on
                        ? (Brush)new BrushConverter().ConvertFromString("#264478")
                        : Brushes.Gainsboro;
                    buttons[i].BorderThickness = new Thickness(on ? 2.5 : 1);
                    buttons[i].Opacity = on ? 1.0 : 0.35;
                }
            }

            for (int i = 0; i < states.Length; i++)
            {
                TrafficLightState state = states[i];
                Border b = new Border
                {
                    Width = 22, Height = 22, Margin = new Thickness(0, 0, 6, 0),
                    CornerRadius = new CornerRadius(11),
                    Background = (Brush)new BrushConverter().ConvertFromString(colors[i]),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = names[i],
                };
                b.MouseLeftButtonUp += (s, e) =>
                {
                    // The chooser is never rebuilt after a change, so the highlight is repainted
                    // here before the choice is reported.
                    Paint(state);
                    pick(state);
                };
                buttons.Add(b);
                row.Children.Add(b);
            }

            // This sets the initial highlight. A state outside the three shown leaves every ball
            // dimmed.
            Paint(current);
            return row;
        }

        // ------------------------------------------------------------- utilities

        private static void ShowAt(Window w, double px, double py, ChartScreenBounds? anchor = null)
        {
            // Manual start lets the placement calls below decide the position instead of WPF.
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            _current = w;
            // The halo-expanded copy is used only as the stay-open region for the close watch.
            _currentBounds = WithHandleHalo(anchor);
            // Clear the tracker on ANY close path, including one the close-watch
            // triggers — otherwise the next CloseCurrent disposes a dead WPF window.
            w.Closed += (s, e) =>
            {
                // An older window can close after a newer one replaced it. The reference check
                // keeps that late event from wiping the new panel's state.
                if (ReferenceEquals(_current, w))
                {
                    SuppressReopenEcho();
                    _current = null;
                    _currentBounds = null;
                    _currentElementName = null;
                    _closeWatch.Stop();
                }
            };
            w.Show();

            // Refuse activation, parent it to the host, THEN place it, so a panel
            // the user did not ask for never takes foreground.
            SetNoActivate(w, true);
            Native.AttachToHost(w);

            // Measure against the width it will actually be drawn at, so a wrapping
            // editor cannot push the panel past the bottom of a small screen.
            w.UpdateLayout();

            // Floor the height at the content's own height, measured at the
            // anchor's centre when there is one and at the cursor otherwise. The
            // floor is capped below the work area height so a tall panel cannot
            // be pushed off the screen.
            FloorToContentHeight(w, anchor.HasValue && anchor.Value.IsUsable
                ? (anchor.Value.Left + anchor.Value.Right) / 2
                : px,
                anchor.HasValue && anchor.Value.IsUsable
                ? (anchor.Value.Top + anchor.Value.Bottom) / 2
                : py);

            if (anchor.HasValue && anchor.Value.IsUsable)
            {
                // With an anchor: beside the symbol it was drawn for.
                Native.PlacePanelNearBounds(w, anchor.Value);
            }
            else
            {
                // Fallback — no geometry to anchor to.
                Native.PlacePanelAtCursor(w, px, py);
            }

            // Allow activation again from here on.
            SetNoActivate(w, false);

            // A Window does not dismiss itself on outside clicks, so this plugs the gap.
            StartCloseWatch(w);
        }

        /// <summary>
        /// Floors the panel's height at its measured content height, capped to the
        /// monitor's work area at the given point.
        /// </summary>
        private static void FloorToContentHeight(Window w, double px, double py)
        {
            try
            {
                // ActualHeight can still be 0 right after the first layout pass, so the larger of
                // it and DesiredSize is taken.
                double wanted = Math.Max(w.ActualHeight, w.DesiredSize.Height);
                // An unmeasured window keeps whatever MinHeight it had.
                if (wanted <= 0) return;

                // WorkAreaPxAt is physical; DEVICE-independent content height is
                // what a window's Height is measured in, and at a non-96-DPI scale
                // the two differ by the scale factor.
                double scale = PresentationSource.FromVisual(w)?.CompositionTarget?.TransformToDevice.M11 ?? 1;
                // A missing or zero transform falls back to 1, treating physical pixels as DIPs.
                if (scale <= 0) scale = 1;

                var wa = Native.WorkAreaPxAt(px, py);

                // Ten pixels each way is the panel's own offset from the symbol.
                double available = (Math.Max(240, wa.Bottom - wa.Top) - 20) / scale;

                // The floor is allowed to exceed the available height on a very
                // small screen.
                w.MinHeight = Math.Min(wanted, Math.Max(220, available));
            }
            catch { }
        }

        /// <summary>
        /// Starts the outside-click close watch for a panel that is not dragged.
        /// </summary>
        private static void StartCloseWatch(Window w)
        {
            // The same halo-expanded bounds are passed for both region arguments.
            _closeWatch.Start(w, CloseCurrent, _currentBounds, _currentBounds,
                closeOnRightClick: false, closeOnCursorDistance: false, proximityMarginDip: 40.0, anchorAlwaysNear: false);
        }

        /// <summary>
        /// The stay-open region for a placed panel.
        ///
        /// The panel sits relative to a symbol handle whose hover halo can reach
        /// beyond the symbol. Expand only this keep-region copy by the 24 DIP
        /// halo; the publish/hit-test bounds stay exact.
        /// </summary>
        private const double SelectionHandleHaloDip = 24.0;

        private static ChartScreenBounds? WithHandleHalo(ChartScreenBounds? bounds)
        {
            if (!bounds.HasValue || !bounds.Value.IsUsable) return bounds;

            ChartScreenBounds b = bounds.Value;
            // The halo is converted to physical pixels at the symbol's centre. For example, 24 DIP
            // at 150 % scale is 36 px on each side.
            double haloPx = SelectionHandleHaloDip * Native.ScaleAt(
                (b.Left + b.Right) / 2,
                (b.Top + b.Bottom) / 2);
            return b.Inflate(haloPx, haloPx);
        }

        /// <summary>
        /// Forbids — or re-allows — the window taking foreground. Must be called once
        /// the window has an HWND (i.e. after Show).
        /// </summary>
        private static void SetNoActivate(Window w, bool refuse)
        {
            try
            {
                IntPtr h = new WindowInteropHelper(w).Handle;
                if (h == IntPtr.Zero) return;

                // A 32-bit process has no GetWindowLongPtr entry point, so the call is chosen by
                // pointer size. Both results are widened to long.
                long ex = IntPtr.Size == 8
                    ? GetWindowLongPtr64(h, GWL_EXSTYLE).ToInt64()
                    : GetWindowLong32(h, GWL_EXSTYLE).ToInt32();
                // Only WS_EX_NOACTIVATE is toggled, and every other extended style is kept.
                long n = refuse ? ex | WS_EX_NOACTIVATE : ex & ~WS_EX_NOACTIVATE;

                // When the bit is already in the wanted state, no write is made.
                if (n == ex) return;
                if (IntPtr.Size == 8) SetWindowLongPtr64(h, GWL_EXSTYLE, new IntPtr(n));
                else SetWindowLong32(h, GWL_EXSTYLE, new IntPtr((int)n));
            }
            catch { }
        }

        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_NOACTIVATE = 0x08000000;

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern IntPtr GetWindowLong32(IntPtr window, int index);
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
        private static extern IntPtr GetWindowLongPtr64(IntPtr window, int index);
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern IntPtr SetWindowLong32(IntPtr window, int index, IntPtr value);
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        private static extern IntPtr SetWindowLongPtr64(IntPtr window, int index, IntPtr value);

        /// <summary>
        /// A one-shot SUPPRESSION window, set when the panel is closed, so that a
        /// selection echo arriving right after the close does not reopen the panel
        /// for the same element.
        ///
        /// The window is SHORT (500 ms) and carries the name it was closed for.
        /// A different name is still a genuine reselection and passes through
        /// immediately.
        /// </summary>
        private const double ReopenSuppressionMs = 500.0;
        private static string _currentElementName;
        private static string _echoSuppressedName;
        private static DateTime _echoSuppressedAtUtc;

        private static void SuppressReopenEcho()
        {
            // A panel opened without a name sets no suppression, so its element can reopen at
            // once.
            if (string.IsNullOrEmpty(_currentElementName)) return;
            _echoSuppressedName = _currentElementName;
            _echoSuppressedAtUtc = DateTime.UtcNow;
        }

        /// <summary>Shell for a value panel — titled with the element's own name.</summary>
        private static Window Shell(string title, out StackPanel panel)
        {
            Window w = new Window
            {
                Title = title,
                // Width AND height both track content: a picker that grows on open
                // must be able to grow the panel's height too, or it clips.
                SizeToContent = SizeToContent.WidthAndHeight,
                Topmost = true,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                // Belt with the NoActivate braces: a panel must never raise the
                // host's main window over the builder.
                ShowActivated = false,
            };

            // MinWidth keeps a panel with narrow content wide enough for one caption plus one
            // control.
            panel = new StackPanel { Margin = new Thickness(10), MinWidth = 180 };

            // A ScrollViewer bounds the window's measured height, so however tall a
            // flyout opens the panel stays a panel instead of resizing into the
            // screen.
            w.Content = new ScrollViewer
            {
                Content = panel,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            };

            return w;
        }

        // Every editing row shares one caption width and the editing controls
        // share one width, so the label/box/arrow columns line up down the panel.
        private const double CaptionWidth = 84;
        private const double ControlWidth = 96;

        /// <summary>One labelled editing row, laid out in fixed columns so the
        /// captions, boxes and comboboxes up a panel line up with each other.</summary>
        private static StackPanel Row(string caption, UIElement control)
        {
            StackPanel row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 2, 0, 2),
            };

            row.Children.Add(new TextBlock
            {
                Text = caption,
                MinWidth = CaptionWidth,
                VerticalAlignment = VerticalAlignment.Center,
            });

            row.Children.Add(control);
            return row;
        }

        // `width` defaults to the editing column width so the boxes and arrows up a
        // panel line up together; the Border-size combo is built narrower on purpose.
        private static ComboBox Combo(IReadOnlyList<object> items, int selectedIndex, Action<int> changed,
                                      double width = ControlWidth)
        {
            ComboBox cb = new ComboBox { Width = width };
            foreach (object item in items) cb.Items.Add(item);
            // The selection is set before the handler is attached, so building the panel never
            // calls apply.
            cb.SelectedIndex = selectedIndex;
            cb.SelectionChanged += (s, e) =>
            {
                // SelectedIndex is -1 when the selection is cleared, and that case is not
                // reported.
                if (cb.SelectedIndex >= 0) changed(cb.SelectedIndex);
            };
            return cb;
        }

        /// <summary>Text box committing on Enter / focus loss rather than every keystroke.</summary>
        private static TextBox NumBoxText(string text, Action<string> commit)
        {
            TextBox tb = new TextBox { Width = ControlWidth, Text = text };
            // Enter followed by focus loss commits the same text twice, so every commit callback
            // must tolerate repeats.
            tb.LostFocus += (s, e) => commit(tb.Text);
            tb.KeyDown += (s, e) =>
            {
                // Only Return commits. Escape and other keys leave the typed text uncommitted
                // until focus leaves.
                if (e.Key == System.Windows.Input.Key.Return) commit(tb.Text);
            };
            return tb;
        }

        /// <summary>A 0-100 percent box: clamped on commit, <see cref="CultureInfo.CurrentCulture"/> format.</summary>
        private static TextBox PercentBox(double current, Action<double> commit)
        {
            // The "0.#" format drops a trailing .0. For example, 45.0 shows as "45" and 12.34
            // shows as "12.3".
            return NumBoxText(current.ToString("0.#", CultureInfo.CurrentCulture), value =>
            {
                // The percent sign is stripped, so "45 %" and "45%" both parse to 45. Text that
                // fails to parse is ignored, and the box keeps it without reverting.
                double? parsed = ParseNum((value ?? "").Replace("%", "").Trim());
                if (parsed == null) return;
                commit(SmartElementLayout.ClampPercentage(parsed.Value));
            });
        }

        private static double? ParseNum(string s)
        {
            s = (s ?? "").Trim();
            // Empty or blank input yields null, so clearing the box changes nothing.
            if (s.Length == 0) return null;
            double v;
            // The current culture is tried first and wins whenever it parses. NumberStyles.Any
            // also accepts group separators, so in a culture that uses '.' for grouping, "12.5"
            // reads as 125 and never reaches the invariant fallback.
            if (double.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out v)) return v;
            if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out v)) return v;
            return null;
        }
    }
}
