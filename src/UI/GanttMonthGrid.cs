using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Bririto.Addin.Rendering;

namespace Bririto.Addin.UI
{
    /// <summary>
    /// The shared rendering constants of the picker. Every pixel the grid draws
    /// and the one its handler hit-tests against come from these, so they cannot
    /// drift apart.
    /// </summary>
    internal static class GanttGridMetrics
    {
        public const double CellW = 18;
        public const double DayBandH = 20;
        public const double WeekBandH = 12;
        public const double MonthRowH = 32;
        public const double YearHeadH = 22;
        public const double LabelWidth = 42;
        /// <summary>
        /// 37 columns is the most a month can span: 31 days plus up to six leading blank columns.
        /// </summary>
        public const int Columns = 37;

        /// <summary>The grid's total intrinsic width.</summary>
        public const double TotalWidth = LabelWidth + Columns * CellW;

        /// <summary>The range of years the picker offers.</summary>
        public const int MinYear = 1900;
        public const int MaxYear = 2199;

        /// <summary>
        /// The weekday letter for a column, counted from the requested week start.
        /// </summary>
        public static string WeekdayLetter(int column, DayOfWeek weekStartsOn)
        {
            // Wraps around the week: with Monday as start, column 6 is Sunday and column 7 is
            // Monday again.
            var day = (DayOfWeek)(((int)weekStartsOn + column) % 7);
            var name = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetShortestDayName(day);
            return string.IsNullOrEmpty(name) ? "?" : name.Substring(0, 1).ToUpper(System.Globalization.CultureInfo.CurrentCulture);
        }

        /// <summary>The column (0-based from the week start) a month's first day falls in.</summary>
        public static int FirstColumn(DateTime firstOfMonth, DayOfWeek weekStartsOn)
        {
            // Adding 7 before the modulo keeps the result in 0..6 when the first day is earlier in
            // the enum than the week start, e.g. Sunday (0) with Monday (1) start gives column 6.
            return ((int)firstOfMonth.DayOfWeek - (int)weekStartsOn + 7) % 7;
        }

        /// <summary>Clamps a year to the representable range.</summary>
        public static int ClampYear(int year) =>
            year < MinYear ? MinYear : year > MaxYear ? MaxYear : year;

        static Brush Frozen(string argb)
        {
            var b = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(argb));
            // Frozen brushes and pens are immutable and can be shared across every render without
            // change tracking.
            b.Freeze();
            return b;
        }

        static Pen FrozenPen(Brush brush, double thickness)
        {
            var p = new Pen(brush, thickness);
            p.Freeze();
            return p;
        }

        public static readonly Brush Ink = Frozen("#FF333333");
        public static readonly Brush MutedInk = Frozen("#FF9A9A9A");
        public static readonly Brush WeekInk = Frozen("#FF808080");
        public static readonly Brush HeadInk = Frozen("#FF666666");
        public static readonly Brush YearInk = Frozen("#FF264478");
        public static readonly Brush SelectedInk = Frozen("#FF264478");
        public static readonly Brush CapInk = Frozen("#FFFFFFFF");
        public static readonly Brush TodayInk = Frozen("#FFB35A18");
        public static readonly Brush Cap = Frozen("#FF4472C4");
        public static readonly Brush Band = Frozen("#FFD9E2F3");
        public static readonly Brush TodayFill = Frozen("#FFFDE9DA");
        public static readonly Brush Rule = Frozen("#FFE3E6EA");
        public static readonly Pen CapPen = FrozenPen(Cap, 1);
        public static readonly Pen TodayPen = FrozenPen(Frozen("#FFED7D31"), 1.4);
        public static readonly Pen RulePen = FrozenPen(Rule, 1);

        // The typefaces the grid paints with, taken from the system message font.
        public static readonly Typeface Face = new Typeface(
            SystemFonts.MessageFontFamily,
            FontStyles.Normal,
            FontWeights.Normal,
            FontStretches.Normal);

        public static readonly Typeface BoldFace = new Typeface(
            SystemFonts.MessageFontFamily,
            FontStyles.Normal,
            FontWeights.Bold,
            FontStretches.Normal);
    }

    /// <summary>
    /// The one weekday letter per column, at 9.5 pt.
    /// </summary>
    internal sealed class GanttWeekdayHeader : FrameworkElement
    {
        readonly DayOfWeek _weekStart;
        readonly GanttTextCache _text = new GanttTextCache();

        public GanttWeekdayHeader(DayOfWeek weekStart)
        {
            _weekStart = weekStart;
            Height = 18;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            return new Size(GanttGridMetrics.TotalWidth, 18);
        }

        protected override void OnRender(DrawingContext dc)
        {
            _text.Sync(this);

            dc.DrawRectangle(Brushes.Transparent, null,
                new Rect(0, 0, GanttGridMetrics.TotalWidth, 18));

            for (int col = 0; col < GanttGridMetrics.Columns; col++)
            {
                // Column 0 starts after the month-label gutter, so x runs from 42 in steps of 18.
                double x = GanttGridMetrics.LabelWidth + col * GanttGridMetrics.CellW;

                // A week divider every seven columns.
                if (col % 7 == 0)
                    dc.DrawRectangle(GanttGridMetrics.Rule, null,
                        new Rect(x, 0, 1, 18));

                var text = _text.Get(
                    GanttGridMetrics.WeekdayLetter(col, _weekStart), 9.5,
                    GanttGridMetrics.HeadInk, bold: false);
                dc.DrawText(text, new Point(
                    x + (GanttGridMetrics.CellW - text.Width) / 2,
                    (18 - text.Height) / 2));
            }

            // Drawn at a half-pixel so the 1-px rule lands on a single device row rather than
            // blurring across two.
            dc.DrawLine(GanttGridMetrics.RulePen,
                new Point(0, 17.5), new Point(GanttGridMetrics.TotalWidth, 17.5));
        }
    }

    /// <summary>
    /// FormattedText objects cached by text, size and brush. The picker repaints
    /// on every mouse drag, and the set of strings it draws is small and fixed -
    /// twelve month names, a handful of week numbers and the day numbers - so
    /// re-laying-out each one per frame is pure waste.
    /// </summary>
    internal sealed class GanttTextCache
    {
        readonly Dictionary<string, FormattedText> _items = new Dictionary<string, FormattedText>();
        double _pixelsPerDip = 1.0;

        public void Sync(Visual visual)
        {
            double ppd = 1.0;
            try { ppd = VisualTreeHelper.GetDpi(visual).PixelsPerDip; }
            catch (InvalidOperationException) { /* not attached yet */ }

            // A non-positive scale is treated as 1 so FormattedText is never built with an invalid
            // pixels-per-dip.
            if (ppd <= 0) ppd = 1.0;

            if (Math.Abs(ppd - _pixelsPerDip) < 0.0001) return;

            _pixelsPerDip = ppd;
            // Cached text was laid out for the old scale, so a DPI change empties the cache.
            _items.Clear();
        }

        public FormattedText Get(string text, double size, Brush brush, bool bold)
        {
            string key = text + "|" + size.ToString(System.Globalization.CultureInfo.InvariantCulture)
                         + "|" + (bold ? "b" : "n") + "|" + brush.GetHashCode().ToString(System.Globalization.CultureInfo.InvariantCulture);

            if (_items.TryGetValue(key, out var cached)) return cached;

            var formatted = new FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                bold ? GanttGridMetrics.BoldFace : GanttGridMetrics.Face,
                size,
                brush,
                _pixelsPerDip);

            _items[key] = formatted;
            return formatted;
        }
    }

    /// <summary>
    /// The 37-column calendar that scrolls inside the picker. Press starts a
    /// selection, drag extends it, and the range is kept in date order.
    ///
    /// Every frame is drawn by hand with `OnRender`, and only the years the
    /// viewport covers are painted.
    ///
    /// `FitStart` and `FitEnd` mark the selection's ends as pinned, which
    /// paints them as open rings rather than filled dots.
    /// </summary>
    internal sealed class GanttMonthGrid : FrameworkElement
    {
        readonly DayOfWeek _weekStart;
        readonly HashSet<DayOfWeek> _weekend;

        int _firstYear;

        int _lastYear;

        double _height;

        DateTime _selStart;

        DateTime _selEnd;

        DateTime _anchor;

        bool _dragging;

        // Point mode keeps the selection to a single day.
        bool _pointMode;

        ScrollViewer _viewport;

        readonly GanttTextCache _text = new GanttTextCache();

        readonly DateTime _today = DateTime.Today;

        public GanttMonthGrid(
            DayOfWeek weekStart,
            IEnumerable<int> weekendDays,
            DateTime selectionStart,
            DateTime selectionEnd)
        {
            _weekStart = weekStart;
            // Weekend days decide only which unselected days are painted in muted ink.
            _weekend = GanttTimeline.ResolveWeekendDays(weekendDays);

            _selStart = selectionStart.Date;
            _selEnd = selectionEnd.Date;
            if (_selEnd < _selStart)
            {
                var t = _selStart;
                _selStart = _selEnd;
                _selEnd = t;
            }

            // A new drag without Shift replaces the anchor, so this start only matters for a
            // Shift-press before any other press.
            _anchor = _selStart;

            Focusable = false;

            // Builds the initial window around the selection, so its years are laid out on the
            // first frame.
            SetYearWindow(_selStart.Year, _selEnd.Year);
        }

        /// <summary>Fires on every committed change, so the owner can keep its inputs synced.</summary>
        public event Action SelectionChanged;

        public DateTime SelectionStart => _selStart;

        public DateTime SelectionEnd => _selEnd;

        /// <summary>
        /// Marks the selection's end as pinned, which paints as an open ring
        /// rather than a filled dot.
        /// </summary>
        public bool FitEnd { get; set; }

        public bool FitStart { get; set; }

        /// <summary>
        /// Marks the grid as a point picker. A press jumps the selection to one
        /// day and a drag moves that day, instead of extending a range.
        /// </summary>
        public bool PointMode
        {
            get { return _pointMode; }
            set
            {
                _pointMode = value;

                // Collapse the selection to its start the moment point mode
                // switches on, so what is painted is a single day.
                if (value && _selEnd != _selStart)
                {
                    _selEnd = _selStart;
                    _anchor = _selStart;
                    InvalidateVisual();
                }
            }
        }

        /// <summary>
        /// The scroll host this grid paints inside. Assigning it subscribes to its
        /// `ScrollChanged`, so the grid repaints the years that scroll into view.
        /// </summary>
        public ScrollViewer Viewport
        {
            get { return _viewport; }
            set
            {
                if (ReferenceEquals(_viewport, value)) return;

                if (_viewport != null)
                    _viewport.ScrollChanged -= OnViewportScrolled;

                _viewport = value;

                if (_viewport != null)
                    _viewport.ScrollChanged += OnViewportScrolled;

            }
        }

        // One heading plus twelve month rows per year.
        static double YearBlockHeight => GanttGridMetrics.YearHeadH + 12 * GanttGridMetrics.MonthRowH;

        protected override Size MeasureOverride(Size availableSize)
        {
            return new Size(GanttGridMetrics.TotalWidth, _height);
        }

        /// <summary>
        /// Builds the calendar around the given year range, with one year either
        /// side of padding. A month block is a fixed height, so the extent is
        /// computable exactly before anything is laid out - the scroll bar is
        /// true from the first frame rather than chasing a growing estimate.
        /// </summary>
        public void SetYearWindow(int fromYear, int toYear)
        {
            // The padding year is clamped too, so a selection in 1900 starts the window at 1900
            // rather than 1899.
            int first = GanttGridMetrics.ClampYear(Math.Min(fromYear, toYear) - 1);
            int last = GanttGridMetrics.ClampYear(Math.Max(fromYear, toYear) + 1);
            if (last < first) last = first;

            // The window never spans more than twelve years.
            const int MaxSpan = 12;
            // Twelve years at 406 px cap the grid's height at 4872 px; a longer selection keeps
            // its first year and loses its tail.
            if (last - first > MaxSpan - 1)
                last = first + MaxSpan - 1;

            if (last > GanttGridMetrics.MaxYear) last = GanttGridMetrics.MaxYear;

            // The height check lets the constructor's first call through even when both years
            // happen to match the zero defaults.
            if (first == _firstYear && last == _lastYear && _height > 0) return;

            _firstYear = first;
            _lastYear = last;
            _height = (last - first + 1) * YearBlockHeight;

            InvalidateMeasure();
            InvalidateVisual();
        }

        /// <summary>Moves the window if a year outside it has been navigated to.</summary>
        public void EnsureYearVisible(int year)
        {
            year = GanttGridMetrics.ClampYear(year);
            if (year >= _firstYear && year <= _lastYear) return;
            // The window then runs from the year before to four years after, 1 + 4 padding years
            // included, well inside the twelve-year cap.
            SetYearWindow(year, year + 3);
        }

        /// <summary>The vertical offset of a month's top edge, from the grid's top.</summary>
        public double OffsetOfMonth(int year, int month)
        {
            year = GanttGridMetrics.ClampYear(year);
            // Years outside the current window map to its first or last year, so the offset always
            // lies inside the grid.
            if (year < _firstYear) year = _firstYear;
            if (year > _lastYear) year = _lastYear;
            if (month < 1) month = 1;
            if (month > 12) month = 12;

            return (year - _firstYear) * YearBlockHeight
                + GanttGridMetrics.YearHeadH
                + (month - 1) * GanttGridMetrics.MonthRowH;
        }

        /// <summary>Replaces the selection, putting its ends in date order.</summary>
        public void SetSelection(DateTime start, DateTime end)
        {
            var s = start.Date;
            var e = end.Date;
            if (e < s) { var t = s; s = e; e = t; }

            // No SelectionChanged is raised here, so the owner pushing its own inputs into the
            // grid does not echo back.
            if (s == _selStart && e == _selEnd) return;

            _selStart = s;
            _selEnd = e;
            InvalidateVisual();
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            // Presses outside a real day cell, on headings, gutters or blank columns, start no
            // drag.
            var day = DayAt(e.GetPosition(this), clamp: false);
            if (!day.HasValue) return;

            // Shift extends from the existing anchor, except in point mode.
            if (_pointMode || (Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.Shift)
                _anchor = day.Value;

            Apply(day.Value);

            _dragging = true;
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            if (!_dragging) return;

            var pos = e.GetPosition(this);
            AutoScroll(pos);

            // During a drag an out-of-range column or a blank cell snaps to the nearest day of
            // that month, so the range keeps following the cursor.
            var day = DayAt(pos, clamp: true);
            if (day.HasValue) Apply(day.Value);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);

            if (!_dragging) return;

            _dragging = false;
            ReleaseMouseCapture();
            e.Handled = true;
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // Covers capture lost without a button-up, e.g. to another window, so a later move
            // does not keep extending.
            _dragging = false;
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);

            // Scrolled by hand only while dragging, when this grid holds the mouse.
            if (!_dragging || _viewport == null) return;

            // Half the wheel delta: one 120-unit notch scrolls 60 px.
            _viewport.ScrollToVerticalOffset(_viewport.VerticalOffset - e.Delta / 2.0);
            e.Handled = true;
        }

        void Apply(DateTime day)
        {
            // The range is ordered around the anchor, so dragging back past it flips which end
            // moves.
            var start = _pointMode ? day : (_anchor <= day ? _anchor : day);
            var end = _pointMode ? day : (_anchor <= day ? day : _anchor);

            if (start == _selStart && end == _selEnd) return;

            _selStart = start;
            _selEnd = end;
            InvalidateVisual();

            // Raised only for changes made by the user's pointer, never for SetSelection.
            SelectionChanged?.Invoke();
        }

        /// <summary>While dragging near the viewport's edge, pages it along.</summary>
        void AutoScroll(Point p)
        {
            if (_viewport == null || _viewport.ViewportHeight <= 0) return;

            double top = _viewport.VerticalOffset;
            double bottom = top + _viewport.ViewportHeight;

            // Measured in the grid's own coordinates (year block = 406 px), so
            // the threshold is sized for this widget and nothing else.
            const double Band = 32;

            // Each move event inside the band steps one month row, so holding still near an edge
            // scrolls only as mouse moves keep arriving.
            if (p.Y < top + Band) _viewport.ScrollToVerticalOffset(top - Band);
            else if (p.Y > bottom - Band) _viewport.ScrollToVerticalOffset(top + Band);
        }

        /// <summary>The day under a point, or null if it falls outside the grid.</summary>
        DateTime? DayAt(Point p, bool clamp)
        {
            int col = (int)Math.Floor((p.X - GanttGridMetrics.LabelWidth) / GanttGridMetrics.CellW);
            if (col < 0)
            {
                if (!clamp) return null;
                col = 0;
            }
            if (col >= GanttGridMetrics.Columns)
            {
                if (!clamp) return null;
                col = GanttGridMetrics.Columns - 1;
            }

            if (p.Y < 0) return null;

            // A y in the 406 px block of the window's nth year gives n; beyond the last year
            // yields null.
            int yearOffset = (int)(p.Y / YearBlockHeight);
            if (yearOffset < 0 || yearOffset > _lastYear - _firstYear) return null;

            double inYear = p.Y - yearOffset * YearBlockHeight;
            // The year heading strip holds no days.
            if (inYear < GanttGridMetrics.YearHeadH) return null;

            int month = (int)((inYear - GanttGridMetrics.YearHeadH) / GanttGridMetrics.MonthRowH);
            if (month < 0 || month > 11) return null;

            int year = _firstYear + yearOffset;
            // month is 0-based here, hence the + 1 for DateTime.
            var first = new DateTime(year, month + 1, 1);
            int firstCol = GanttGridMetrics.FirstColumn(first, _weekStart);

            int dim = DateTime.DaysInMonth(year, month + 1);
            // With the month's first day in column 3, column 3 is day 1 and column 2 gives day 0,
            // a blank.
            int day = col - firstCol + 1;

            if (day < 1)
            {
                if (!clamp) return null;
                day = 1;
            }
            if (day > dim)
            {
                if (!clamp) return null;
                day = dim;
            }

            return new DateTime(year, month + 1, day);
        }

        void OnViewportScrolled(object sender, ScrollChangedEventArgs e)
        {
            // Only the visible years are painted, so a vertical scroll or a
            // resized viewport needs a repaint.
            if (Math.Abs(e.VerticalChange) > 0.01 || Math.Abs(e.ViewportHeightChange) > 0.01)
                InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            _text.Sync(this);

            dc.DrawRectangle(Brushes.Transparent, null,
                new Rect(0, 0, GanttGridMetrics.TotalWidth, Math.Max(_height, 1)));

            // Only years the viewport covers are drawn. Without this clip the
            // whole year window is painted on every frame.
            double viewTop = 0;
            double viewBottom = _height;
            if (_viewport != null && _viewport.ViewportHeight > 0)
            {
                // One month row of slack on each side keeps rows at the viewport's edges fully
                // painted while scrolling.
                viewTop = _viewport.VerticalOffset - GanttGridMetrics.MonthRowH;
                viewBottom = _viewport.VerticalOffset + _viewport.ViewportHeight + GanttGridMetrics.MonthRowH;
            }

            for (int year = _firstYear; year <= _lastYear; year++)
            {
                double yearTop = (year - _firstYear) * YearBlockHeight;

                // Years are laid out in order, so once one starts below the view, none after it
                // can be visible.
                if (yearTop > viewBottom) break;
                if (yearTop + YearBlockHeight < viewTop) continue;

                if (yearTop + GanttGridMetrics.YearHeadH >= viewTop
                    && yearTop <= viewBottom)
                {
                    DrawYearHeading(dc, year, yearTop);
                }

                for (int m = 1; m <= 12; m++)
                {
                    double rowTop = yearTop + GanttGridMetrics.YearHeadH + (m - 1) * GanttGridMetrics.MonthRowH;
                    if (rowTop > viewBottom) break;
                    if (rowTop + GanttGridMetrics.MonthRowH < viewTop) continue;

                    DrawMonth(dc, year, m, rowTop);
                }
            }
        }

        void DrawYearHeading(DrawingContext dc, int year, double y)
        {
            var text = _text.Get(
                year.ToString(System.Globalization.CultureInfo.InvariantCulture),
                12, GanttGridMetrics.YearInk, bold: true);

            dc.DrawText(text, new Point(6, y + (GanttGridMetrics.YearHeadH - text.Height) / 2));

            // Floor minus a half pixel puts the 1-px rule on one device row at the heading's
            // bottom.
            double rule = Math.Floor(y + GanttGridMetrics.YearHeadH) - 0.5;
            dc.DrawLine(GanttGridMetrics.RulePen,
                new Point(0, rule), new Point(GanttGridMetrics.TotalWidth, rule));
        }

        void DrawMonth(DrawingContext dc, int year, int month, double y)
        {
            var first = new DateTime(year, month, 1);
            int offset = GanttGridMetrics.FirstColumn(first, _weekStart);
            int days = DateTime.DaysInMonth(year, month);

            var name = _text.Get(first.ToString("MMM", System.Globalization.CultureInfo.CurrentCulture),
                10, GanttGridMetrics.HeadInk, bold: false);
            dc.DrawText(name, new Point(
                Math.Max(2, GanttGridMetrics.LabelWidth - 6 - name.Width),
                y + (GanttGridMetrics.DayBandH - name.Height) / 2));

            DrawWeekBand(dc, year, month, offset, days, y);
            DrawDays(dc, year, month, offset, days, y);
        }

        void DrawWeekBand(DrawingContext dc, int year, int month, int offset, int days, double y)
        {
            double weekY = y + GanttGridMetrics.DayBandH;

            // A week spans seven columns from the week start, so its divider
            // falls on every seventh column of the grid, whatever the month.
            for (int boundary = 0; boundary < GanttGridMetrics.Columns; boundary += 7)
            {
                int firstDay = Math.Max(boundary, offset);
                // Clamping to the month's own columns skips weeks it does not touch and picks the
                // week's first real day for its number.
                int lastDay = Math.Min(boundary + 6, offset + days - 1);
                if (firstDay > lastDay) continue;

                double x = GanttGridMetrics.LabelWidth + boundary * GanttGridMetrics.CellW;
                dc.DrawRectangle(GanttGridMetrics.Rule, null,
                    new Rect(x, y, 1, GanttGridMetrics.MonthRowH - 1));

                int week = GanttDateFormats.WeekOfYear(
                    new DateTime(year, month, firstDay - offset + 1), _weekStart);

                var number = _text.Get(week.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    9, GanttGridMetrics.WeekInk, bold: false);
                dc.DrawText(number, new Point(
                    x + 3,
                    weekY + (GanttGridMetrics.WeekBandH - number.Height) / 2));
            }
        }

        void DrawDays(DrawingContext dc, int year, int month, int offset, int days, double y)
        {
            // The dot's centre is 9 px down, centred in the 20-px day band; the week band sits
            // under it.
            double dayY = y + 9;
            // min(18, 20) / 2 − 1 gives an 8-px radius, so the dot fits its cell with a pixel to
            // spare.
            double radius = Math.Min(GanttGridMetrics.CellW, GanttGridMetrics.DayBandH) / 2 - 1;

            for (int day = 1; day <= days; day++)
            {
                var date = new DateTime(year, month, day);
                double cellX = GanttGridMetrics.LabelWidth + (offset + day - 1) * GanttGridMetrics.CellW;

                bool selected = date >= _selStart && date <= _selEnd;
                bool start = selected && date == _selStart;
                bool end = selected && date == _selEnd;
                bool today = date == _today;

                // A span shows as a band through every cell it covers; at the
                // range's two ends the band covers only the inner half.
                if (selected && !(start && end))
                {
                    if (start)
                        dc.DrawRectangle(GanttGridMetrics.Band, null,
                            new Rect(cellX + 9, y, 9, GanttGridMetrics.DayBandH));
                    else if (end)
                        dc.DrawRectangle(GanttGridMetrics.Band, null,
                            new Rect(cellX, y, 9, GanttGridMetrics.DayBandH));
                    else
                        dc.DrawRectangle(GanttGridMetrics.Band, null,
                            new Rect(cellX, y, GanttGridMetrics.CellW, GanttGridMetrics.DayBandH));
                }

                var centre = new Point(cellX + 9, dayY + 1);

                Brush ink;
                // A pinned flag only affects its own end: FitStart rings the start, FitEnd the
                // end.
                if ((start || end) && (start && FitStart || end && FitEnd))
                {
                    // A pinned end is drawn as a ring, not a filled dot.
                    dc.DrawEllipse(Brushes.Transparent, GanttGridMetrics.CapPen, centre, radius, radius);
                    ink = GanttGridMetrics.Cap;
                }
                else if (start || end)
                {
                    dc.DrawEllipse(GanttGridMetrics.Cap, GanttGridMetrics.CapPen, centre, radius, radius);
                    ink = GanttGridMetrics.CapInk;
                }
                else if (today)
                {
                    dc.DrawEllipse(GanttGridMetrics.TodayFill, GanttGridMetrics.TodayPen, centre, radius, radius);
                    ink = GanttGridMetrics.TodayInk;
                }
                else if (selected)
                {
                    ink = GanttGridMetrics.SelectedInk;
                }
                else
                {
                    // The weekend shade applies only to days with no other marking.
                    ink = _weekend.Contains(date.DayOfWeek) ? GanttGridMetrics.MutedInk : GanttGridMetrics.Ink;
                }

                // An end that is also today keeps a today ring around its dot.
                if (today && (start || end))
                    dc.DrawEllipse(null, GanttGridMetrics.TodayPen,
                        centre, radius + 1.5, radius + 1.5);

                var label = _text.Get(day.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    10, ink, bold: false);

                dc.DrawText(label, new Point(
                    cellX + (GanttGridMetrics.CellW - label.Width) / 2,
                    y + (GanttGridMetrics.DayBandH - label.Height) / 2));
            }
        }
    }
}
