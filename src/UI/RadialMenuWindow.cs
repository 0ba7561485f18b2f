/*
 * A single reusable borderless, topmost WPF window that lays out item buttons on a ring around a
 * small centre close button and places itself at the cursor. ShowMenu rebuilds the canvas, sizes
 * the window from the item count, shows and attaches it through Native, then starts the close
 * watchdog and a 30 ms tracking timer. Each tick converts the cursor position into DIPs from the
 * wheel centre, asks WheelPlacement which sector is focused, and updates the button backing, the
 * highlight wedge and the hover tip. When the watchdog calls back, a release over an enabled
 * sector runs that item's action; anything else just hides the wheel. Hiding stops the timer and
 * watchdog and clears focus, and only Shutdown really closes the window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Bririto.Addin.Services;

namespace Bririto.Addin.UI
{
    // Radial wheel shown at the cursor.
    //
    // Interaction rules:
    //   - Releasing over a sector runs its action and hides the wheel.
    //   - A body-button click runs its action and hides the wheel.
    //   - The centre X button hides the wheel.
    //   - Escape or the right mouse button dissolves it.
    //   - Re-showing over an active wheel rebuilds it in place
    //     at the new cursor position.
    public class RadialMenuWindow : Window
    {
        /// <summary>
        /// Passed to WheelPlacement.FocusedIndex as the inner limit, and the wedge's inner radius
        /// is set 5 below it (15 DIP).
        /// </summary>
        private const double DeadZoneDip = 20;              // no target under this radius
        /// <summary>
        /// Added to the half size to form _reachDip, so the pointer may still focus a sector up to
        /// 96 DIP outside the window's edge.
        /// </summary>
        private const double FocusReachMarginDip = 96;      // and none beyond wheel here
        /// <summary>
        /// In the shown code this only shifts the hover tip horizontally away from the pointer.
        /// </summary>
        private const double ProximityMarginSlackDip = 16;
        /// <summary>
        /// Caps the wedge's half-angle; PlaceTip also reuses it as the tip's vertical offset below
        /// the pointer.
        /// </summary>
        private const double MaxWedgeHalfAngleDeg = 18;     // widest highlight either side
        private const int TrackIntervalMs = 30;             // redraw, about two frames

        /// <summary>
        /// Created lazily by Instance and set back to null by Shutdown, so the next Instance call
        /// builds a fresh window.
        /// </summary>
        private static RadialMenuWindow _inst;

        private readonly Canvas _canvas;
        /// <summary>
        /// Lets the Closing handler tell a real close from a user close, which it turns into Hide.
        /// </summary>
        private bool _reallyClose;
        private readonly DispatcherTimer _track;
        private Popup _tip;
        private TextBlock _tipText;
        /// <summary>
        /// _halfSizeDip is the canvas centre on both axes, since the window is square; _reachDip is
        /// the outer focus limit.
        /// </summary>
        private double _halfSizeDip, _reachDip;             // refreshed by ShowMenu
        private double _wedgeInnerDip, _wedgeOuterDip;      // wedge geometry, DIP

        public static RadialMenuWindow Instance
        {
            get { return _inst ?? (_inst = new RadialMenuWindow()); }
        }

        public static bool IsShown { get { return _inst != null && _inst.IsVisible; } }

        public static void HideIfShown()
        {
            if (_inst != null && _inst.IsVisible) _inst.Hide();
        }

        public static void Shutdown()
        {
            if (_inst != null)
            {
                _inst._closeWatch.Stop();
                _inst._track.Stop();
                _inst.CloseTip();
                _inst._reallyClose = true;
                _inst.Close();
                _inst = null;
            }
        }

        /// <summary>
        /// Started on every ShowMenu call with OnWatchdogClose as its callback, and stopped
        /// whenever the window is hidden or shut down.
        /// </summary>
        private readonly PanelCloseWatchdog _closeWatch = new PanelCloseWatchdog();
        private readonly System.Windows.Shapes.Path _wedge =
            new System.Windows.Shapes.Path { IsHitTestVisible = false };
        /// <summary>
        /// _items and _buttons are parallel: index i in both is the same ring sector, and the
        /// centre close button is in neither.
        /// </summary>
        private readonly List<RadialItem> _items = new List<RadialItem>();
        private readonly List<Border> _buttons = new List<Border>();
        /// <summary>
        /// -1 means no sector is focused; any other value indexes _buttons.
        /// </summary>
        private int _focusIndex = -1;
        private static readonly Brush FocusBacking = Frozen("#E6E6E6");
        private static readonly Brush RestBacking = Brushes.White;

        private RadialMenuWindow()
        {
            // No title bar, no taskbar identity, no activation steal.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            ResizeMode = ResizeMode.NoResize;
            // Only an initial size; ShowMenu resizes the window from the item count before each
            // showing.
            Width = 230; Height = 230;
            _canvas = new Canvas();
            Content = _canvas;

            // Create the native window handle without a visible first-frame flash.
            new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();

            _track = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(TrackIntervalMs) };
            _track.Tick += OnTrackTick;

            // Cancelling the close and hiding instead keeps the one window object alive for reuse;
            // Shutdown sets _reallyClose first so its Close goes through.
            Closing += (s, e) => { if (!_reallyClose) { e.Cancel = true; Hide(); } };
            IsVisibleChanged += (s, e) =>
            {
                // Every way of hiding (an action, the X button, Escape, the watchdog) passes
                // through here, so timer, watchdog, tip and focus are always reset together.
                if (!IsVisible) { _closeWatch.Stop(); _track.Stop(); CloseTip(); ApplyFocus(-1, 0); }
            };
        }

        /// <summary>
        /// Screen coordinates are in pixels; calling this while the wheel is visible clears and
        /// rebuilds it without hiding the window.
        /// </summary>
        public void ShowMenu(double screenPxX, double screenPxY, IList<RadialItem> items)
        {
            _canvas.Children.Clear();
            _items.Clear();
            _buttons.Clear();
            _focusIndex = -1;

            double size = items.Count > 12 ? 40 : 44;
            // The ring's circumference is set to about count × (size + 5), leaving roughly 5 DIP
            // between buttons, with a floor of 46. Example: 8 items give 8 × 49 / 2π ≈ 62.4; 4
            // items give ≈ 31.2, so 46 is used.
            double ring = Math.Max(46.0, items.Count * (size + 5) / (2 * Math.PI));
            // Ring radius plus half a button plus a 7 DIP margin, doubled: for 8 items, 2 × (62.4
            // + 22 + 7) ≈ 182.8 DIP square.
            double surfaceSize = 2 * (ring + size / 2 + 7);
            Width = surfaceSize;
            Height = surfaceSize;
            double cx = surfaceSize / 2, cy = surfaceSize / 2;

            _halfSizeDip = cx;
            _reachDip = cx + RadialMenuWindow.FocusReachMarginDip;

            // Wedge spans the sector band: dead zone → just outside the ring.
            _wedgeInnerDip = RadialMenuWindow.DeadZoneDip - 5;
            // The outer radius reaches 2 DIP past the buttons' outer edge.
            _wedgeOuterDip = ring + size / 2 + 2;
            _wedge.Visibility = Visibility.Collapsed;
            // The brush is rebuilt each time because its absolute centre and radius change with
            // the surface size.
            _wedge.Fill = RadialMenuWindow.WedgeBrush(cx, cy, _wedgeOuterDip);
            // Added before the buttons so the wedge is drawn beneath them.
            _canvas.Children.Add(_wedge);

            for (int i = 0; i < items.Count; i++)
            {
                // Item 0 sits at the top (-90°), and because screen y points down the items
                // advance clockwise: with 4 items they land at top, right, bottom and left.
                double ang = (-90 + i * 360.0 / items.Count) * Math.PI / 180;
                // Subtracting half the button size centres each button on its ring point rather
                // than placing its corner there.
                double bx = cx + ring * Math.Cos(ang) - size / 2;
                double by = cy + ring * Math.Sin(ang) - size / 2;
                var btn = MakeButton(items[i], size, false);
                Canvas.SetLeft(btn, bx);
                Canvas.SetTop(btn, by);
                _canvas.Children.Add(btn);
                _items.Add(items[i]);
                _buttons.Add(btn);
            }
            // The close button's action does nothing; its click dissolves the wheel only because
            // MakeButton's click handler hides in its finally block.
            var closeBtn = MakeButton(new RadialItem
            {
                Glyph = "✕",
                Tooltip = "Close",
                Accent = "#999999",
                Action = () => { /* dissolve */ }
            }, 26, true);
            Canvas.SetLeft(closeBtn, cx - 13);
            Canvas.SetTop(closeBtn, cy - 13);
            _canvas.Children.Add(closeBtn);

            if (!IsVisible) Show();

            Native.AttachToHost(this);
            Native.PlaceWindowAtCursor(this, screenPxX, screenPxY, surfaceSize);

            // The meaning of the positional arguments lies with PanelCloseWatchdog.Start.
            _closeWatch.Start(this, OnWatchdogClose, null, null, true, true, 112, false);

            // An immediate tick applies focus and the wedge at once rather than after the first 30
            // ms interval.
            _track.Start(); OnTrackTick(null, EventArgs.Empty);
        }

        private void OnWatchdogClose()
        {
            // Only a release over a sector runs an action; Escape,
            // the right button or any other release dissolves the wheel.
            if (Native.IsEscapeKeyDown() || Native.IsRightMouseButtonDown() || !TryActivateFocused())
                RadialMenuWindow.HideIfShown();
        }

        // Runs the sector under the pointer, if any.
        private bool TryActivateFocused()
        {
            // Returns true only when an enabled sector under the pointer was run; unreadable
            // bounds, the dead zone, outside the reach or a disabled item all return false, and
            // the caller then hides the wheel.
            double dx, dy;
            if (!TryReadPointer(out dx, out dy)) return false;
            int i = WheelPlacement.FocusedIndex(_items.Count, dx, dy, RadialMenuWindow.DeadZoneDip, _reachDip);
            if (i < 0) return false;
            RadialItem it = _items[i];
            if (!it.IsEnabled) return false; // dissolve with no action
            // An exception is logged and shown, but the finally still hides the wheel and the
            // method still returns true, so the caller does not hide it a second time.
            try { it.Action?.Invoke(); }
            catch (Exception ex)
            {
                Log.Error("RadialAimAction:" + it.Tooltip, ex);
                MessageBox.Show(ex.Message, "Bririto", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            finally { Hide(); }
            return true;
        }

        // Follows the pointer: focused sector, wedge and tip.
        private void OnTrackTick(object sender, EventArgs e)
        {
            try
            {
                // The timer stops itself once the window is no longer visible.
                if (!IsVisible)
                {
                    _track.Stop();
                    return;
                }
                double dx, dy;
                if (!TryReadPointer(out dx, out dy)) { ApplyFocus(-1, 0); return; }
                // The wedge is centred on the raw pointer angle, not the sector's centre, so it
                // follows the pointer within a sector.
                ApplyFocus(WheelPlacement.FocusedIndex(_items.Count, dx, dy,
                    RadialMenuWindow.DeadZoneDip, _reachDip), WheelPlacement.PointerAngleDegrees(dx, dy));
                // Runs after ApplyFocus, so a tip it has just opened is positioned on the same
                // tick.
                PlaceTip(dx, dy);
            }
            catch { /* survive a stray tick mid-layout */ }
        }

        // Pointer in canvas DIPs, measured from the wheel's centre.
        private bool TryReadPointer(out double offsetXDip, out double offsetYDip)
        {
            offsetXDip = offsetYDip = 0;
            double L, T, R, B;
            // The window bounds in pixels give the wheel centre; dividing the cursor offset by the
            // monitor scale turns pixels into DIPs. Example: at scale 1.5, a cursor 30 px right of
            // centre gives 20 DIP, the dead-zone edge. A non-positive scale falls back to 1.
            if (!Native.TryGetWindowBoundsPx(this, out L, out T, out R, out B)) return false;
            double wcx = (L + R) / 2.0, wcy = (T + B) / 2.0;
            double scale = Native.ScaleAt(wcx, wcy);
            if (scale <= 0) scale = 1;
            ValueTuple<double, double> cur = Native.CursorPx();
            offsetXDip = (cur.Item1 - wcx) / scale;
            offsetYDip = (cur.Item2 - wcy) / scale;
            return true;
        }

        /// <summary>
        /// Backing colours and the tip change only when the focused index changes, but the wedge
        /// geometry is rebuilt on every focused call so it tracks the pointer angle.
        /// </summary>
        private void ApplyFocus(int index, double pointerAngleDeg)
        {
            if (index >= _buttons.Count) index = -1;   // the fixed close button is never an action
            if (index != _focusIndex)
            {
                // Bounds-checked because _focusIndex can hold an index from before _buttons
                // changed.
                if (_focusIndex >= 0 && _focusIndex < _buttons.Count)
                    _buttons[_focusIndex].Background = RestBacking;
                _focusIndex = index;
                if (index >= 0) _buttons[index].Background = FocusBacking;
                ShowTipFor(index);
            }
            if (index < 0) { _wedge.Visibility = Visibility.Collapsed; return; }

            // The half-angle is min(18, 180 / count): 8 items give 22.5, capped to 18; 12 items
            // give 15. Max(1, …) avoids dividing by zero for an empty wheel.
            _wedge.Data = BuildWedge(_halfSizeDip, _halfSizeDip,
                _wedgeInnerDip, _wedgeOuterDip,
                pointerAngleDeg,
                Math.Min(MaxWedgeHalfAngleDeg, 180.0 / Math.Max(1, _items.Count)));
            _wedge.Visibility = Visibility.Visible;
        }

        // Radial focus wedge: donut sector between two radii about centreX, centreY.
        // Closed geometry: radial edge → outer arc → radial edge → inner arc.
        private static System.Windows.Media.Geometry BuildWedge(double centreX, double centreY,
            double innerRadius, double outerRadius, double centreAngleDeg, double halfAngleDeg)
        {
            // Angles are in radians and y points down, so increasing angles turn clockwise on
            // screen.
            Point At(double radius, double angle)
            {
                return new Point(centreX + radius * Math.Cos(angle), centreY + radius * Math.Sin(angle));
            }
            double alpha = (centreAngleDeg - halfAngleDeg) * Math.PI / 180;
            double beta = (centreAngleDeg + halfAngleDeg) * Math.PI / 180;

            var figure = new System.Windows.Media.PathFigure
            {
                StartPoint = At(innerRadius, alpha),
                IsClosed = true,
                IsFilled = true
            };
            // The false arguments leave every segment unstroked, so only the fill shows. With at
            // most 18° either side the span is at most 36°, so the small-arc choice (isLargeArc
            // false) is right.
            figure.Segments.Add(new System.Windows.Media.LineSegment(At(outerRadius, alpha), false));
            figure.Segments.Add(new System.Windows.Media.ArcSegment(At(outerRadius, beta),
                new Size(outerRadius, outerRadius), 0, false,
                System.Windows.Media.SweepDirection.Clockwise, false));
            figure.Segments.Add(new System.Windows.Media.LineSegment(At(innerRadius, beta), false));
            // Returning counterclockwise along the inner radius to the start point closes the
            // donut sector.
            figure.Segments.Add(new System.Windows.Media.ArcSegment(figure.StartPoint,
                new Size(innerRadius, innerRadius), 0, false,
                System.Windows.Media.SweepDirection.Counterclockwise, false));

            var geometry = new System.Windows.Media.PathGeometry { Figures = { figure } };
            // Freezing makes the geometry immutable and cheaper for WPF to render.
            geometry.Freeze();
            return geometry;
        }

        // Translucent grey radial fill, fading toward the outer radius.
        private static Brush WedgeBrush(double centreX, double centreY, double outerRadius)
        {
            // Absolute mapping puts the gradient's centre in canvas coordinates on the wheel
            // centre; opacity falls from 0xE0 at the centre to 0x66 at the outer radius.
            var brush = new System.Windows.Media.RadialGradientBrush
            {
                MappingMode = BrushMappingMode.Absolute,
                Center = new Point(centreX, centreY),
                GradientOrigin = new Point(centreX, centreY),
                RadiusX = outerRadius,
                RadiusY = outerRadius,
                GradientStops =
                {
                    new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(0xE0, 0xC9, 0xCD, 0xD2), 0.0),
                    new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(0x66, 0xDE, 0xE2, 0xE6), 1.0)
                }
            };
            brush.Freeze();
            return brush;
        }

        // Transient hover label.
        private void EnsureTip()
        {
            // The popup is built once, on first use, and reused after that.
            if (_tip != null) return;
            _tipText = new TextBlock
            {
                FontSize = 12,
                Foreground = Frozen("#333333"),
                TextWrapping = TextWrapping.NoWrap
            };
            // Placed relative to this window, so PlaceTip's offsets are measured from the window's
            // top-left corner; StaysOpen keeps it from closing on outside clicks, leaving its
            // lifetime to ShowTipFor and CloseTip.
            _tip = new Popup
            {
                AllowsTransparency = true,
                StaysOpen = true,
                PopupAnimation = PopupAnimation.None,
                Placement = PlacementMode.Relative,
                PlacementTarget = this,
                Child = new Border
                {
                    Background = Brushes.White,
                    BorderBrush = Frozen("#C8C8C8"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(7, 3, 7, 4),
                    IsHitTestVisible = false,
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                        { BlurRadius = 6, ShadowDepth = 1, Opacity = 0.30 },
                    Child = _tipText
                }
            };
        }

        private void ShowTipFor(int index)
        {
            // No focused sector or an empty tip text closes the popup rather than showing an empty
            // box.
            if (index < 0 || index >= _items.Count) { CloseTip(); return; }
            string tip = TipTextFor(_items[index]);
            if (string.IsNullOrEmpty(tip)) { CloseTip(); return; }
            EnsureTip();
            _tipText.Text = tip;
            _tip.IsOpen = true;
        }

        private void PlaceTip(double offsetXDip, double offsetYDip)
        {
            if (_tip == null || !_tip.IsOpen) return;
            // Pointer offset plus half size gives the pointer's position in the window; the tip
            // sits 16 DIP right and 18 DIP below it. Example: pointer 10 DIP right of centre on a
            // 182.8 wide wheel puts the tip's left edge at 10 + 91.4 + 16 = 117.4.
            _tip.HorizontalOffset = offsetXDip + _halfSizeDip + ProximityMarginSlackDip;
            _tip.VerticalOffset = offsetYDip + _halfSizeDip + MaxWedgeHalfAngleDeg;
        }

        private void CloseTip()
        {
            if (_tip != null) _tip.IsOpen = false;
        }

        private static string TipTextFor(RadialItem item)
        {
            // Disabled items append their DisabledReason, or a default text when it is null.
            if (!item.IsEnabled)
                return item.Tooltip + " — " + (item.DisabledReason ?? "Unavailable for this chart");
            return item.Tooltip;
        }

        /// <summary>
        /// hoverBacking is true only for the centre close button in ShowMenu: it alone gets a WPF
        /// ToolTip and a hover colour, while ring buttons get feedback from the tracking timer's
        /// tip and backing.
        /// </summary>
        private Border MakeButton(RadialItem item, double size, bool hoverBacking)
        {
            var grid = new Grid { Width = size, Height = size };
            UIElement visual;
            // Without an IconKey the glyph is drawn as text in the item's Accent colour, parsed
            // from its string form; 15 pt for buttons of 40 DIP or more, else 10 pt.
            if (string.IsNullOrEmpty(item.IconKey))
            {
                visual = new TextBlock
                {
                    Text = item.Glyph,
                    FontSize = size >= 40 ? 15 : 10,
                    FontFamily = new FontFamily("Segoe UI Symbol, Segoe UI"),
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new System.Windows.Media.BrushConverter().ConvertFromString(item.Accent) as Brush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }
            else
            {
                // Icon size follows the same rule: 24 for buttons of 40 DIP or more, else 15.
                visual = RadialIconFactory.Create(item.IconKey, size >= 40 ? 24 : 15);
            }
            grid.Children.Add(visual);
            var border = new Border
            {
                Width = size, Height = size,
                CornerRadius = new CornerRadius(size / 2),
                Background = RestBacking,
                BorderBrush = new System.Windows.Media.BrushConverter().ConvertFromString("#D9D9D9") as Brush,
                BorderThickness = new Thickness(1),
                Child = grid,
                Cursor = item.IsEnabled ? Cursors.Hand : Cursors.Arrow,
                ToolTip = hoverBacking ? TipTextFor(item) : null,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 6, ShadowDepth = 1, Opacity = 0.30 }
            };
            // Disabled buttons are dimmed and get the arrow cursor, and their click handler
            // returns without running anything.
            if (!item.IsEnabled) border.Opacity = 0.38;
            // Optional small remove action appears at the lower-right of
            // ACTIVE buttons.
            if (item.IsActive && item.RemoveAction != null && !string.IsNullOrEmpty(item.FeatureName))
            {
                var rm = new Border
                {
                    Width = 15, Height = 15,
                    CornerRadius = new CornerRadius(7.5),
                    Background = new System.Windows.Media.BrushConverter().ConvertFromString("#F2F2F2") as Brush,
                    BorderBrush = new System.Windows.Media.BrushConverter().ConvertFromString("#7F8FA6") as Brush,
                    BorderThickness = new Thickness(1),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(0, 0, 1, 1),
                    Cursor = Cursors.Hand,
                    ToolTip = "Remove " + item.FeatureName,
                    Child = new TextBlock
                    {
                        Text = "×", FontSize = 10, FontWeight = FontWeights.Bold,
                        Foreground = new System.Windows.Media.BrushConverter().ConvertFromString("#203864") as Brush,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        TextAlignment = TextAlignment.Center
                    }
                };
                rm.MouseLeftButtonUp += (s, e) =>
                {
                    // Marking the event handled stops it bubbling up to the host button's
                    // MouseLeftButtonUp handler, so removing does not also run the item's main
                    // action.
                    e.Handled = true;
                    try { item.RemoveAction(); }
                    catch (Exception ex)
                    {
                        Log.Error("RadialRemove:" + item.FeatureName, ex);
                        MessageBox.Show(ex.Message, "Bririto", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                    finally { Hide(); }
                };
                grid.Children.Add(rm);
            }
            if (hoverBacking)
            {
                border.MouseEnter += (s, e) => border.Background = Frozen("#EEF4FB");
                border.MouseLeave += (s, e) => border.Background = RestBacking;
            }
            border.MouseLeftButtonUp += (s, e) =>
            {
                // Left only.
                e.Handled = true;
                // A click on a disabled button returns before the finally block, so the wheel
                // stays open.
                if (!item.IsEnabled) return;
                // Whatever happens in the action, success or an exception that is logged and
                // shown, the finally hides the wheel.
                try { item.Action?.Invoke(); }
                catch (Exception ex)
                {
                    Log.Error("RadialAction:" + item.Tooltip, ex);
                    MessageBox.Show(ex.Message, "Bririto", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                finally { Hide(); }
            };
            return border;
        }

        // ---- Shared chrome -------------------------------------------------
        private static Brush Frozen(string hex)
        {
            // Frozen brushes are immutable, so one instance can be shared by several elements.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
    }
}
