/*
 * Opens a modeless date-picking window over a scrolling grid of months. It serves two cases: the
 * chart-wide Gantt bar range (Show) and the dates of one drawn element (ShowForElement). Each
 * entry point computes a starting selection, clamps it to the grid's year limits, and passes Open
 * a commit callback. Open links the grid, summary, fit checkboxes and out-of-range warning through
 * one refresh routine. On OK it runs the commit, closing the window and calling apply only when
 * the commit returns true. CommitScale stores OLE-automation dates on the scale, writing null for
 * an end that fits to data. CommitElement writes through ChartInteractionPolicy. A validation
 * failure shows a message box and leaves the window open.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Bririto.Addin.Model;
using Bririto.Addin.Rendering;
using Bririto.Addin.Services;

namespace Bririto.Addin.UI
{
    /// <summary>
    /// Calendar whose months stand together on a weekday grid. Click or drag across the days to say
    /// when the bars run, or which day a single element sits on; pick a month or type a year and the
    /// calendar moves to it.
    /// </summary>
    public class GanttCalendarDialog
    {
        /// <summary>The chart's bar span, and the chart-level "Set date range..." target.</summary>
        public static void Show(ChartModel model, Action<ChartModel> apply)
        {
            // A null model opens nothing; a missing scale is created because Open reads the week
            // start and weekend days from it.
            if (model == null) return;
            if (model.GanttScale == null) model.GanttScale = new GanttScaleOptions();
            var scale = model.GanttScale;

            // The stored range converted to clamped dates; each end stays null when the scale has
            // no value for it.
            DateTime? stored = FromOa(scale.RangeStart);
            DateTime? storedEnd = FromOa(scale.RangeEnd);
            DateTime? dataMin, dataMax;
            ActivitySpan(model, out dataMin, out dataMax);

            // Each end falls back in turn: start from the stored start, then the earliest data
            // date, then today; end from the stored end, then the latest data date, then start
            // plus 29 days. With no range and no data on 10 March, the selection runs from 10
            // March to 8 April, thirty days inclusive.
            DateTime start = Clamp(stored ?? dataMin ?? DateTime.Today);
            DateTime end = Clamp(storedEnd ?? dataMax ?? start.AddDays(29));

            // An end with no stored value opens with its fit box checked, because it was already
            // following the data. No drawn range is passed, so this chart-level picker never shows
            // the out-of-range warning.
            Open(model, "Gantt calendar", pointMode: false, allowFit: true, start, end,
                stored == null, storedEnd == null,
                drawnRange: null,
                (from, to, blankFrom, blankTo) =>
                    CommitScale(scale, from, to, blankFrom, blankTo),
                apply);
        }

        /// <summary>
        /// The same picker narrowed to one drawn element: a point element gets the single day it sits
        /// on, any other element the two dates its bar spans. A warning shows when the pick falls
        /// outside the drawn chart's range.
        /// </summary>
        public static void ShowForElement(ChartModel model, GanttElementKind kind, int index,
                                          Action<ChartModel> apply)
        {
            if (model == null) return;
            double oldStart, oldEnd;
            // If the element's span cannot be read, nothing opens.
            if (!ChartInteractionPolicy.TryGetGanttElementSpan(model, kind, index, out oldStart, out oldEnd))
                return;
            if (model.GanttScale == null) model.GanttScale = new GanttScaleOptions();

            bool pointMode = ChartInteractionPolicy.IsGanttPointElement(kind);
            DateTime start = Clamp(GanttDateFormats.FromOa(oldStart));
            // A point element opens with both ends on its single day; other elements use their
            // stored end as well.
            DateTime end = pointMode ? start : Clamp(GanttDateFormats.FromOa(oldEnd));

            // Fitting is disabled for elements, and the drawn chart's window is passed so picks
            // outside it raise the warning.
            Open(model, "Place " + ChartInteractionPolicy.GanttElementNoun(kind),
                 pointMode, allowFit: false, start, end,
                 fitStart: false, fitEnd: false,
                 drawnRange: DrawnRange(model),
                 (from, to, blankFrom, blankTo) =>
                     CommitElement(model, kind, index, from, to, pointMode),
                 apply);
        }

        /// <summary>The shared calendar window; both entry points differ only in what a commit sets.</summary>
        private static void Open(ChartModel model, string title, bool pointMode, bool allowFit,
                                 DateTime start, DateTime end, bool fitStart, bool fitEnd,
                                 DrawnWindow? drawnRange,
                                 Func<DateTime, DateTime, bool, bool, bool> commit,
                                 Action<ChartModel> apply)
        {
            GanttScaleOptions scale = model.GanttScale;
            DayOfWeek weekStart = GanttTimeline.ResolveWeekStart(scale.WeekStartsOn);

            // The ends are put in order first, so a reversed pair still yields a valid range
            // before point mode and the cap are applied.
            if (end < start) { DateTime swap = start; start = end; end = swap; }
            if (pointMode) end = start; // one day, whatever endpoint it was clicked on
            // The span is counted inclusively, and a span over the maximum keeps its start and is
            // cut to exactly MaxSpanDays days. With a cap of 100, a 150-day pick would end at
            // start plus 99 days.
            if ((end - start).TotalDays + 1 > GanttTimeline.MaxSpanDays)
                end = start.AddDays(GanttTimeline.MaxSpanDays - 1);

            var win = DialogKit.Shell(title);

            var column = new StackPanel { Margin = new Thickness(14) };

            // The grid's fit flags start checked only when fitting is allowed, matching the boxes
            // below.
            var grid = new GanttMonthGrid(weekStart, scale.WeekendDays, start, end)
            {
                FitStart = allowFit && fitStart,
                FitEnd = allowFit && fitEnd,
                PointMode = pointMode
            };
            var summary = new TextBlock
            {
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            var fitStartBox = new CheckBox
            {
                Content = "Fit start to data",
                IsChecked = fitStart,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 0)
            };
            var fitEndBox = new CheckBox
            {
                Content = "Fit end to data",
                IsChecked = fitEnd,
                VerticalAlignment = VerticalAlignment.Center
            };
            // An amber note, shown when the picked dates fall outside the drawn chart's range.
            var warning = new TextBlock
            {
                Foreground = OutOfRangeInk,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 708,
                Margin = new Thickness(0, 4, 0, 0),
                Visibility = Visibility.Collapsed
            };

            // This is the single routine that brings the grid, summary and warning in line with
            // the boxes and the selection. A fit box counts as off when fitting is not allowed. A
            // fitted end reaches the summary as null, so it is described as following the data.
            // The warning always uses the grid's actual selection and is collapsed whenever there
            // is no drawn range or no note.
            Action refreshFits = () =>
            {
                bool fs = allowFit && fitStartBox.IsChecked == true;
                bool fe = allowFit && fitEndBox.IsChecked == true;
                grid.FitStart = fs;
                grid.FitEnd = fe;
                grid.InvalidateVisual();
                summary.Text = pointMode
                    ? GanttRangeSummary.DescribePoint(grid.SelectionStart)
                    : GanttRangeSummary.Describe(fs ? (DateTime?)null : grid.SelectionStart,
                                                 fe ? (DateTime?)null : grid.SelectionEnd);
                string note = drawnRange == null
                    ? null
                    : GanttRangeSummary.OutsideRangeNote(grid.SelectionStart, grid.SelectionEnd,
                                                         drawnRange.Value.Start,
                                                         drawnRange.Value.EndInclusive);
                warning.Text = note ?? string.Empty;
                warning.Visibility = note == null ? Visibility.Collapsed : Visibility.Visible;
            };
            fitStartBox.Checked += (s, e) => refreshFits();
            fitStartBox.Unchecked += (s, e) => refreshFits();
            fitEndBox.Checked += (s, e) => refreshFits();
            fitEndBox.Unchecked += (s, e) => refreshFits();

            // A new selection clears both fits.
            grid.SelectionChanged += () =>
            {
                fitStartBox.IsChecked = false;
                fitEndBox.IsChecked = false;
                refreshFits();
            };

            // With CanContentScroll off, the viewer scrolls by pixels, which is what
            // OffsetOfMonth's values are given in. Horizontal scrolling is disabled, so the grid
            // fits the fixed width.
            var scroller = new ScrollViewer
            {
                Content = grid,
                Height = 448,
                Width = 726,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Visible,
                CanContentScroll = false,
                Focusable = false
            };
            grid.Viewport = scroller;

            column.Children.Add(TopBar(grid, scroller, summary, start));
            column.Children.Add(CalendarFrame(weekStart, scroller));
            column.Children.Add(new TextBlock
            {
                Text = pointMode
                    ? "Click a day to place it."
                    : "Drag across the days to pick a range, or click one day and shift-click another.",
                Foreground = GanttGridMetrics.HeadInk,
                FontSize = 11,
                Margin = new Thickness(0, 6, 0, 0)
            });
            column.Children.Add(warning);
            // When fitting is not allowed the boxes are not passed, so BottomBar leaves them out.
            column.Children.Add(BottomBar(allowFit ? fitStartBox : null, allowFit ? fitEndBox : null, win,
                                          () =>
                                          {
                                              // A false return keeps the window open after the
                                              // commit's message, so the user can correct the
                                              // pick.
                                              if (!commit(grid.SelectionStart, grid.SelectionEnd,
                                                          allowFit && fitStartBox.IsChecked == true,
                                                          allowFit && fitEndBox.IsChecked == true))
                                                  return;
                                              // The window is closed before apply runs, so apply
                                              // sees the model already committed.
                                              win.Close();
                                              apply(model);
                                          }));
            // Runs once before the window shows, to fill the summary and warning for the opening
            // selection.
            refreshFits();

            // Scroll to the selection's first month once laid out.
            scroller.Loaded += (s, e) =>
            {
                // The layout is forced so the grid has measured its months before the offset is
                // read. The scroll lands 22 pixels above the month's offset.
                scroller.UpdateLayout();
                scroller.ScrollToVerticalOffset(
                    grid.OffsetOfMonth(grid.SelectionStart.Year, grid.SelectionStart.Month)
                    - 22);
            };

            win.Content = column;
            win.Show();
            win.Activate();
        }

        /// <summary>
        /// Builds the go-to controls (month list, year box, up/down arrows) on the left, with the
        /// summary text right-aligned in the remaining space.
        /// </summary>
        private static UIElement TopBar(GanttMonthGrid grid, ScrollViewer scroller,
                                        TextBlock summary, DateTime opensAt)
        {
            var bar = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var go = new StackPanel { Orientation = Orientation.Horizontal };
            go.Children.Add(new TextBlock { Text = "Go to", VerticalAlignment = VerticalAlignment.Center,
                                            Margin = new Thickness(0, 0, 6, 0) });
            var months = new ComboBox { Width = 104, VerticalAlignment = VerticalAlignment.Center };
            // Month names follow the current culture; list index 0 to 11 stands for months 1 to
            // 12, hence the +1 in goTo.
            for (int m = 1; m <= 12; m++) months.Items.Add(CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(m));
            months.SelectedIndex = opensAt.Month - 1;
            var years = new TextBox
            {
                Width = 52,
                Margin = new Thickness(6, 0, 0, 0),
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Text = opensAt.Year.ToString(CultureInfo.InvariantCulture)
            };

            // Text that does not parse, or a year outside the grid limits, is ignored silently, so
            // an empty box moves nothing. EnsureYearVisible comes first so the year exists in the
            // grid, and UpdateLayout makes the offset reflect any months just added.
            Action goTo = () =>
            {
                int year;
                if (!int.TryParse(years.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out year)) return;
                if (year < GanttGridMetrics.MinYear || year > GanttGridMetrics.MaxYear) return;
                grid.EnsureYearVisible(year);
                scroller.UpdateLayout();
                scroller.ScrollToVerticalOffset(grid.OffsetOfMonth(year, months.SelectedIndex + 1)
                                                - 22);
            };
            // Steps the typed year, clamped; the text change then moves the calendar.
            Action<int> stepYear = (by) =>
            {
                int current;
                if (!int.TryParse(years.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture,
                                  out current)) current = opensAt.Year;
                years.Text = GanttGridMetrics.ClampYear(current + by)
                                             .ToString(CultureInfo.InvariantCulture);
            };
            // Changing either the month or the year jumps the calendar, including the text written
            // by the arrow buttons.
            months.SelectionChanged += (s, e) => goTo();
            years.TextChanged += (s, e) => goTo();

            // ▲/▼ stacked beside the year.
            var spin = new StackPanel { Margin = new Thickness(2, 0, 0, 0),
                                        VerticalAlignment = VerticalAlignment.Center };
            spin.Children.Add(SpinButton("▲", () => stepYear(1)));
            spin.Children.Add(SpinButton("▼", () => stepYear(-1)));

            go.Children.Add(months);
            go.Children.Add(years);
            go.Children.Add(spin);

            Grid.SetColumn(go, 0);
            Grid.SetColumn(summary, 1);
            bar.Children.Add(go);
            bar.Children.Add(summary);
            return bar;
        }

        /// <summary>A small repeating arrow button.</summary>
        private static RepeatButton SpinButton(string glyph, Action onClick)
        {
            // A RepeatButton raises Click repeatedly while held down, so holding an arrow keeps
            // stepping the year. As a non-focusable control it does not take focus when clicked.
            var b = new RepeatButton
            {
                Content = glyph,
                Width = 18,
                Height = 11,
                FontSize = 6,
                Padding = new Thickness(0),
                Focusable = false
            };
            b.Click += (s, e) => onClick();
            return b;
        }

        /// <summary>Weekday header above the scrolling days, in one bordered frame.</summary>
        private static UIElement CalendarFrame(DayOfWeek weekStart, ScrollViewer scroller)
        {
            var frame = new StackPanel();
            frame.Children.Add(new GanttWeekdayHeader(weekStart)
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 708
            });
            frame.Children.Add(scroller);

            return new Border
            {
                BorderBrush = GanttGridMetrics.Rule,
                BorderThickness = new Thickness(1),
                Background = Brushes.White,
                Child = frame
            };
        }

        /// <summary>The two fits on the left; Cancel and OK on the right.</summary>
        private static UIElement BottomBar(CheckBox fitStart, CheckBox fitEnd, Window win, Action onApply)
        {
            // The star column pushes the fit boxes to the left and the auto column keeps Cancel
            // and OK at their natural width on the right.
            var bar = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The fit boxes are shown only when both are supplied.
            if (fitStart != null && fitEnd != null)
            {
                var fits = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(0, 0, 0, 10)
                };
                fits.Children.Add(fitStart);
                fits.Children.Add(fitEnd);
                Grid.SetColumn(fits, 0);
                bar.Children.Add(fits);
            }

            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            // IsCancel lets Escape trigger this button as well as a mouse click; either way the
            // window closes without committing.
            var cancel = new Button
            {
                Content = "Cancel",
                Padding = new Thickness(16, 4, 16, 4),
                Margin = new Thickness(0, 10, 8, 0),
                IsCancel = true
            };
            cancel.Click += (s, e) => win.Close();
            buttons.Children.Add(cancel);
            buttons.Children.Add(DialogKit.Ok(onApply));
            Grid.SetColumn(buttons, 1);
            bar.Children.Add(buttons);
            return bar;
        }

        /// <summary>
        /// Writes the picked range to the scale, clearing an end that fits to data rather than
        /// persisting it. Refuses, with a message, an invalid span unless an end fits to data, and
        /// always refuses one outside the storable range.
        /// </summary>
        private static bool CommitScale(GanttScaleOptions scale, DateTime from, DateTime to,
                                        bool fitFrom, bool fitTo)
        {
            DateTime storedFrom;
            DateTime storedTo;
            double oleFrom;
            double oleTo;
            // The range is checked as a span, never as a single point, and yields the
            // OLE-automation values written below.
            GanttSpanIssue issue = ChartInteractionPolicy.ValidateGanttSpan(from, to, false,
                                                                            out storedFrom, out storedTo,
                                                                            out oleFrom, out oleTo);
            // Any issue is refused unless at least one end fits to data. Even then, a span outside
            // the storable range is refused.
            if (issue != GanttSpanIssue.None && !fitFrom && !fitTo) return Refuse(issue);
            if (issue == GanttSpanIssue.OutOfStorableRange) return Refuse(issue);

            // A fitted end is stored as null, so it follows the data; the next Show opens that end
            // with its box checked.
            scale.RangeStart = fitFrom ? (double?)null : oleFrom;
            scale.RangeEnd = fitTo ? (double?)null : oleTo;
            return true;
        }

        /// <summary>Writes the picked dates to one drawn element, and reports one that is gone.</summary>
        private static bool CommitElement(ChartModel model, GanttElementKind kind, int index,
                                          DateTime from, DateTime to, bool pointMode)
        {
            DateTime storedFrom;
            DateTime storedTo;
            double oleFrom;
            double oleTo;
            GanttSpanIssue issue = ChartInteractionPolicy.ValidateGanttSpan(from, to, pointMode,
                                                                            out storedFrom, out storedTo,
                                                                            out oleFrom, out oleTo);
            // Elements have no fitting, so every validation issue is refused here.
            if (issue != GanttSpanIssue.None) return Refuse(issue);

            // A failed write means the element could not be set. The message names it in lower
            // case, and false keeps the window open.
            if (!ChartInteractionPolicy.SetGanttElementSpan(model, kind, index, oleFrom, oleTo))
            {
                System.Windows.MessageBox.Show("That " +
                    ChartInteractionPolicy.GanttElementNoun(kind).ToLowerInvariant() + " is no longer on the chart.",
                    "Bririto");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false so callers can refuse and report in one return statement.
        /// </summary>
        private static bool Refuse(GanttSpanIssue issue)
        {
            System.Windows.MessageBox.Show(ChartInteractionPolicy.DescribeGanttSpanIssue(issue), "Bririto");
            return false;
        }

        /// <summary>The drawn chart's date window, or null when it cannot be built.</summary>
        private static DrawnWindow? DrawnRange(ChartModel model)
        {
            // The window is built from the data span. With no data it covers today alone, and with
            // only a start the last day equals the first.
            DateTime? min, max;
            ActivitySpan(model, out min, out max);
            DateTime first = min ?? DateTime.Today;
            DateTime last = max ?? first;
            try
            {
                GanttTimeline window = GanttTimeline.Build(model.GanttScale, first, last);
                // The timeline's exclusive end minus one day gives the last drawn day: an
                // exclusive end of 1 July gives 30 June.
                return new DrawnWindow { Start = window.Start, EndInclusive = window.EndExclusive.AddDays(-1) };
            }
            catch (InvalidOperationException) { return null; }
            catch (ArgumentException) { return null; }
        }

        /// <summary>
        /// Each series' first value is its start and its optional second value its end. A series
        /// that is null, empty or has a null start is skipped. A single value counts as one day,
        /// and a reversed pair is swapped. The results are the earliest start and latest end over
        /// all series, or both null when none qualify.
        /// </summary>
        private static void ActivitySpan(ChartModel model, out DateTime? min, out DateTime? max)
        {
            min = null;
            max = null;
            var series = model.Series;
            if (series == null) return;

            foreach (var s in series)
            {
                if (s == null || s.Values == null || s.Values.Count == 0) continue;
                double? lo = s.Values[0];
                double? hi = s.Values.Count > 1 ? s.Values[1] : (double?)null;
                if (lo == null) continue;

                DateTime a = Clamp(GanttDateFormats.FromOa(lo.Value));
                DateTime b = hi != null ? Clamp(GanttDateFormats.FromOa(hi.Value)) : a;
                if (b < a) { DateTime swap = a; a = b; b = swap; }

                if (min == null || a < min) min = a;
                if (max == null || b > max) max = b;
            }
        }

        private static DateTime? FromOa(double? oleDate)
        {
            // A missing value stays null rather than turning into a date.
            if (oleDate == null) return null;
            return Clamp(GanttDateFormats.FromOa(oleDate.Value));
        }

        /// <summary>
        /// A year below the grid's minimum becomes 1 January of that year, and a year above the
        /// maximum becomes 31 December. Any other date just loses its time of day.
        /// </summary>
        private static DateTime Clamp(DateTime date)
        {
            if (date.Year < GanttGridMetrics.MinYear)
                return new DateTime(GanttGridMetrics.MinYear, 1, 1);
            if (date.Year > GanttGridMetrics.MaxYear)
                return new DateTime(GanttGridMetrics.MaxYear, 12, 31);
            return date.Date;
        }

        private static readonly Brush OutOfRangeInk =
            new SolidColorBrush(Color.FromRgb(179, 90, 24));

        /// <summary>
        /// Both ends are inclusive days; null means no drawn window could be built.
        /// </summary>
        private struct DrawnWindow { public DateTime Start; public DateTime EndInclusive; }
    }
}
