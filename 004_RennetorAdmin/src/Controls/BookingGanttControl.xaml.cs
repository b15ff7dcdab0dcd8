/*
 * Draws a scrollable timeline of bookings with one row per device, built in code on three
 * canvases: a header of day and hour bands, a left column of device names, and the main grid
 * holding the booking blocks. Setting Bookings, DeviceNames, DeviceNumbers or ViewHours redraws
 * everything and scrolls to the current time, while a ViewStart change or a calendar change only
 * redraws. Nothing is drawn until the control is loaded. MainScroll is the scroller the user
 * drives, and the header and name column follow its offsets. A left press on empty grid space
 * raises BookingDeselected and starts a horizontal drag-pan, a left click on a block raises
 * BookingSelected, and a right-click on a block raises BookingRightClicked with that block's
 * booking.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;

namespace Rennetor.Admin.Controls;

public partial class BookingGanttControl : UserControl
{
    /// <summary>
    /// Pixels per hour. Every x position is the hours since ViewStart times this value, so the
    /// default 36-hour view is 2160 px wide.
    /// </summary>
    private const double HourWidth = 60;
    /// <summary>
    /// Height of one device row; row i starts at y = i * 30.
    /// </summary>
    private const double RowHeight = 30;
    /// <summary>
    /// The date band sits on top of the header, and the hour band starts at y = DateBandH, so the
    /// header is 44 px tall in all.
    /// </summary>
    private const double DateBandH = 22;
    private const double HourBandH = 22;

    /// <summary>Fires when a booking block is right-clicked.</summary>
    public event Action<Booking>? BookingRightClicked;

    /// <summary>Fires when a booking block is left-clicked — used to show details.</summary>
    public event Action<Booking>? BookingSelected;

    /// <summary>Fires when an empty area of the gantt is clicked to dismiss the details.</summary>
    public event Action? BookingDeselected;

    /// <summary>
    /// Set only when a left press lands on empty grid space, and cleared by button release or by
    /// the pointer leaving the canvas.
    /// </summary>
    private bool _isDragging;
    private Point _dragStartPos;
    /// <summary>
    /// Each move sets an absolute offset from this starting value instead of adding up deltas, so
    /// small pointer jitter cannot drift the view.
    /// </summary>
    private double _dragStartHOffset;

    // ── Dependency properties ─────────────────────────────────────────────────
    public static readonly DependencyProperty BookingsProperty =
        DependencyProperty.Register(nameof(Bookings), typeof(IEnumerable<Booking>),
            typeof(BookingGanttControl), new PropertyMetadata(null, OnDataChanged));

    /// <summary>
    /// Rows follow this sequence's order: row i shows the i-th name.
    /// </summary>
    public static readonly DependencyProperty DeviceNamesProperty =
        DependencyProperty.Register(nameof(DeviceNames), typeof(IEnumerable<string>),
            typeof(BookingGanttControl), new PropertyMetadata(null, OnDataChanged));

    /// <summary>
    /// Paired with DeviceNames by index, up to the shorter of the two lists, to map a booking's
    /// device numbers to rows.
    /// </summary>
    public static readonly DependencyProperty DeviceNumbersProperty =
        DependencyProperty.Register(nameof(DeviceNumbers), typeof(IEnumerable<int>),
            typeof(BookingGanttControl), new PropertyMetadata(null, OnDataChanged));

    /// <summary>
    /// Unlike the other properties, changing only the start redraws without scrolling to the
    /// current time.
    /// </summary>
    public static readonly DependencyProperty ViewStartProperty =
        DependencyProperty.Register(nameof(ViewStart), typeof(DateTime),
            typeof(BookingGanttControl), new PropertyMetadata(DateTime.Today, OnViewStartChanged));

    /// <summary>
    /// Length of the visible range in hours; it also sets the width of the header and grid
    /// canvases.
    /// </summary>
    public static readonly DependencyProperty ViewHoursProperty =
        DependencyProperty.Register(nameof(ViewHours), typeof(int),
            typeof(BookingGanttControl), new PropertyMetadata(36, OnDataChanged));

    public IEnumerable<Booking>? Bookings
    {
        get => (IEnumerable<Booking>?)GetValue(BookingsProperty);
        set => SetValue(BookingsProperty, value);
    }
    public IEnumerable<string>? DeviceNames
    {
        get => (IEnumerable<string>?)GetValue(DeviceNamesProperty);
        set => SetValue(DeviceNamesProperty, value);
    }
    public IEnumerable<int>? DeviceNumbers
    {
        get => (IEnumerable<int>?)GetValue(DeviceNumbersProperty);
        set => SetValue(DeviceNumbersProperty, value);
    }
    public DateTime ViewStart
    {
        get => (DateTime)GetValue(ViewStartProperty);
        set => SetValue(ViewStartProperty, value);
    }
    public int ViewHours
    {
        get => (int)GetValue(ViewHoursProperty);
        set => SetValue(ViewHoursProperty, value);
    }

    // ── Constructor ───────────────────────────────────────────────────────────
    public BookingGanttControl()
    {
        InitializeComponent();
        // Redraw when laid out so ViewportWidth is real
        Loaded += (_, _) =>
        {
            // A control loaded again after Unloaded takes back its calendar subscription; removing
            // first keeps a single handler.
            CalendarHelper.CalendarChanged -= OnCalendarChanged;
            CalendarHelper.CalendarChanged += OnCalendarChanged;
            Redraw();
            ScrollToNow();
        };
        // Subscribed here as well as in Loaded, which removes the handler before adding it, so the
        // first load leaves a single handler. Unloaded drops it so the static event stops holding
        // and redrawing a detached control.
        CalendarHelper.CalendarChanged += OnCalendarChanged;
        Unloaded += (_, _) => CalendarHelper.CalendarChanged -= OnCalendarChanged;

        // --- Drag and Deselection Events ---
        GanttCanvas.MouseLeftButtonDown += GanttCanvas_MouseLeftButtonDown;
        // Registered after the deselect handler on the same event, so an empty-space press raises
        // deselection first and then begins the drag.
        GanttCanvas.MouseLeftButtonDown += GanttCanvas_DragStart;
        GanttCanvas.MouseMove += GanttCanvas_DragMove;
        GanttCanvas.MouseLeftButtonUp += GanttCanvas_DragStop;
        // Leaving the canvas ends a drag just as releasing the button does.
        GanttCanvas.MouseLeave += GanttCanvas_DragStop;
    }

    /// <summary>
    /// Dispatcher.Invoke runs Redraw on the control's own thread and waits for it, so this handler
    /// works whichever thread raises the event.
    /// </summary>
    private void OnCalendarChanged(string _) => Dispatcher.Invoke(Redraw);

    private static string FormatDayLabel(DateTime day)
    {
        // Prepend the weekday to the date written in the current calendar.
        var cal = CalendarHelper.Current;
        // Only the exact name "Christian" uses .NET's own date pattern. Any other calendar name
        // goes to FormatDate, and the weekday name still comes from .NET formatting in both cases.
        if (cal == "Christian")
            return day.ToString("dddd, MMM d, yyyy");
        return day.ToString("dddd") + ", " + CalendarHelper.FormatDate(day, cal);
    }

    private static void OnDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var ctrl = (BookingGanttControl)d;
        // Redraw does nothing before the control is loaded; the Loaded handler draws it then.
        ctrl.Redraw();
        ctrl.ScrollToNow();
    }
    private static void OnViewStartChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((BookingGanttControl)d).Redraw();

    // ── Sync scroll ───────────────────────────────────────────────────────────
    private void MainScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // The header follows only horizontally and the name column only vertically, so device
        // names stay pinned at the left and hour labels stay pinned at the top.
        HeaderScroll.ScrollToHorizontalOffset(e.HorizontalOffset);
        LeftScroll.ScrollToVerticalOffset(e.VerticalOffset);
    }

    // Mouse wheel scrolls horizontally — what a timeline is used to. Holding
    // Shift scrolls vertically instead.
    private void MainScroll_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // Delta is positive when the wheel turns away from the user, so subtracting it moves left
        // or up. A standard 120-unit notch moves 120 px, which is two hours.
        if (System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift))
            MainScroll.ScrollToVerticalOffset(MainScroll.VerticalOffset - e.Delta);
        else
            MainScroll.ScrollToHorizontalOffset(MainScroll.HorizontalOffset - e.Delta);
        // Marked handled so the ScrollViewer's default vertical wheel scroll does not also run.
        e.Handled = true;
    }

    /// <summary>Scrolls the chart so the present moment sits near the visible middle.</summary>
    public void ScrollToNow()
    {
        // Deferred at Background priority so it runs after pending layout, when ViewportWidth has
        // its real value. If it ran immediately on first load, the width could still be zero.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            var nowX = (DateTime.Now - ViewStart).TotalHours * HourWidth;
            if (nowX < 0 || MainScroll.ViewportWidth <= 0) return;
            // Example: with ViewStart at midnight and the time at 14:30, nowX is 870; a 600 px
            // viewport gives offset 570, which puts the present 300 px in, at the middle. Nothing
            // scrolls if the present is before ViewStart or the viewport is unmeasured.
            var offset = System.Math.Max(0, nowX - MainScroll.ViewportWidth / 2);
            MainScroll.ScrollToHorizontalOffset(offset);
        }));
    }

    private void GanttCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks that land on a Canvas or on a row rectangle or line count as empty space; clicks
        // on booking blocks or labels are other elements and neither deselect nor drag.
        if (e.OriginalSource is System.Windows.Controls.Canvas or Shape)
        {
            BookingDeselected?.Invoke();
        }
    }

    private void GanttCanvas_DragStart(object sender, MouseButtonEventArgs e)
    {
        // Same empty-space test as deselection, so a drag starts exactly when a deselect fires.
        if (e.OriginalSource is System.Windows.Controls.Canvas or Shape)
        {
            _isDragging = true;
            // Measured relative to MainScroll rather than the canvas, because the canvas moves
            // under the pointer as it scrolls. Measured against the canvas, the drag distance
            // would shrink while the offset changed.
            _dragStartPos = e.GetPosition(MainScroll);
            _dragStartHOffset = MainScroll.HorizontalOffset;
            // Capturing keeps MouseMove and button-up events arriving while the pointer is outside
            // the canvas during a drag.
            GanttCanvas.CaptureMouse();
            GanttCanvas.Cursor = System.Windows.Input.Cursors.ScrollWE;
        }
    }

    private void GanttCanvas_DragMove(object sender, MouseEventArgs e)
    {
        if (!_isDragging) return;
        var pos = e.GetPosition(MainScroll);
        // Example: a drag starts at x 300 with offset 500, and the pointer moves left to 200. diff
        // is 100, so the offset becomes 600 and the content follows the pointer.
        var diff = _dragStartPos.X - pos.X;
        MainScroll.ScrollToHorizontalOffset(_dragStartHOffset + diff);
    }

    private void GanttCanvas_DragStop(object sender, MouseEventArgs e)
    {
        if (!_isDragging) return;
        _isDragging = false;
        GanttCanvas.ReleaseMouseCapture();
        GanttCanvas.Cursor = System.Windows.Input.Cursors.Arrow;
    }

    // ── Core draw ────────────────────────────────────────────────────────────
    private void Redraw()
    {
        if (!IsLoaded) return;

        // Each sequence is copied once, so the draw methods share stable lists. A null property
        // becomes an empty list and gives an empty grid.
        var devices = DeviceNames?.ToList() ?? new List<string>();
        var deviceNums = DeviceNumbers?.ToList() ?? new List<int>();
        var bookings = Bookings?.ToList() ?? new List<Booking>();
        var totalW = ViewHours * HourWidth;
        // The height is at least 120 px, four rows, so an empty or short device list still leaves
        // an area to click and drag. For example, 10 devices give 300 px.
        var totalH = Math.Max(devices.Count * RowHeight, 120);

        DrawHeader(totalW);
        DrawDeviceNames(devices, totalH);
        DrawGantt(devices, deviceNums, bookings, totalW, totalH);
    }

    // ── Header: every day gets its own band that repeats across the whole
    //    range. Day separators are the bright boundaries. ────────────────────
    private void DrawHeader(double totalW)
    {
        HeaderCanvas.Children.Clear();
        HeaderCanvas.Width = totalW;

        var end = ViewStart.AddHours(ViewHours);

        // Per-day date bands — drawn once per day so the range reads "Mon,
        // Tue, Wed…" end to end.
        for (var d = ViewStart.Date; d <= end.Date; d = d.AddDays(1))
        {
            // Each band is clipped to [0, totalW]. Example: ViewStart at 06:00 with 36 hours gives
            // a first band from max(0, -360) = 0 to 1080 and a second from 1080 to min(2160, 2520)
            // = 2160. If the range ends exactly at midnight, the last day gets x1 = x2 = totalW
            // and the width test skips it.
            var x1 = Math.Max(0, (d - ViewStart).TotalHours * HourWidth);
            var x2 = Math.Min(totalW, (d.AddDays(1) - ViewStart).TotalHours * HourWidth);
            if (x2 - x1 > 0)
            {
                var dayRect = new Rectangle
                {
                    Width = x2 - x1, Height = DateBandH,
                    Fill = new SolidColorBrush(Color.FromRgb(13, 13, 26))
                };
                Canvas.SetLeft(dayRect, x1);
                Canvas.SetTop(dayRect, 0);
                HeaderCanvas.Children.Add(dayRect);

                var dateLabel = MakeText(FormatDayLabel(d),
                    Brushes.White, 11, FontWeights.Bold);
                Canvas.SetLeft(dateLabel, x1 + 4);
                Canvas.SetTop(dateLabel, 3);
                HeaderCanvas.Children.Add(dateLabel);
            }

            // Day separator — strong line at midnight
            var sep = (d - ViewStart).TotalHours * HourWidth;
            // Separators exactly at an edge are skipped. When ViewStart is not midnight, the first
            // day's position is negative and gets no separator. Each separator spans both bands,
            // 44 px.
            if (sep > 0 && sep < totalW)
                AddLine(HeaderCanvas, sep, 0, sep, DateBandH + HourBandH,
                    Color.FromRgb(124, 92, 255), 1.5);
        }

        // Hour band background
        var tR = new Rectangle
        {
            Width = totalW, Height = HourBandH,
            Fill = new SolidColorBrush(Color.FromRgb(22, 20, 42))
        };
        Canvas.SetLeft(tR, 0);
        Canvas.SetTop(tR, DateBandH);
        HeaderCanvas.Children.Add(tR);

        // Hour labels (2-digit, no AM/PM — 24-hour clock to match booking
        // blocks). Every hour gets a faint tick so the whole range is
        // scannable side to side; hours at 3-hour marks are a touch brighter.
        for (int h = 0; h < ViewHours; h++)
        {
            var hx = h * HourWidth;
            var hTime = ViewStart.AddHours(h);

            // The label shows the clock hour, so it wraps from 23 to 00. The brighter labels are
            // chosen by h counted from ViewStart, not by clock hour: with ViewStart at 01:00, the
            // bright ones are 01, 04, 07 and so on.
            var lbl = MakeText(hTime.Hour.ToString("D2"),
                h % 3 == 0
                    ? Brushes.White
                    : new SolidColorBrush(Color.FromRgb(162, 159, 189)), 10);
            Canvas.SetLeft(lbl, hx + 2);
            Canvas.SetTop(lbl, DateBandH + 4);
            HeaderCanvas.Children.Add(lbl);

            // One tick at the start of each hour. The loop stops before ViewHours, so the right
            // edge of the header gets no tick.
            AddLine(HeaderCanvas,
                hx, DateBandH, hx, DateBandH + HourBandH,
                Color.FromRgb(51, 58, 70), 1);
        }
    }

    // ── Left sticky device names ──────────────────────────────────────────────
    private void DrawDeviceNames(List<string> devices, double totalH)
    {
        LeftCanvas.Children.Clear();
        LeftCanvas.Height = totalH;
        for (int i = 0; i < devices.Count; i++)
        {
            var y = i * RowHeight;
            // 110 px wide and one pixel shorter than the row, and the divider line is drawn in
            // that last pixel. Shading alternates on i % 2, the same as the grid rows, so each
            // name lines up with its shaded row.
            var r = new Rectangle
            {
                Width = 110, Height = RowHeight - 1,
                Fill = new SolidColorBrush(i % 2 == 0
                    ? Color.FromRgb(22, 20, 42) : Color.FromRgb(15, 14, 26))
            };
            Canvas.SetLeft(r, 0); Canvas.SetTop(r, y);
            LeftCanvas.Children.Add(r);

            var lbl = MakeText(devices[i], Brushes.White, 11);
            Canvas.SetLeft(lbl, 8); Canvas.SetTop(lbl, y + 8);
            LeftCanvas.Children.Add(lbl);

            AddLine(LeftCanvas, 0, y + RowHeight - 1, 110, y + RowHeight - 1, Color.FromRgb(51, 58, 70), 1);
        }
    }

    // ── Gantt chart ───────────────────────────────────────────────────────────
    private void DrawGantt(List<string> devices, List<int> deviceNums, List<Booking> bookings,
                            double totalW, double totalH)
    {
        GanttCanvas.Children.Clear();
        GanttCanvas.Width = totalW;
        GanttCanvas.Height = totalH;
        // A Canvas with a background is hit-testable across its whole area, so clicks below the
        // last row still reach the empty-space test and can deselect or start a drag.
        GanttCanvas.Background = new SolidColorBrush(Color.FromRgb(15, 14, 26));

        // Row backgrounds
        for (int i = 0; i < devices.Count; i++)
        {
            var y = i * RowHeight;
            var row = new Rectangle
            {
                Width = totalW, Height = RowHeight,
                Fill = new SolidColorBrush(i % 2 == 0
                    ? Color.FromRgb(22, 20, 42) : Color.FromRgb(15, 14, 26))
            };
            Canvas.SetLeft(row, 0); Canvas.SetTop(row, y);
            GanttCanvas.Children.Add(row);
            AddLine(GanttCanvas, 0, y + RowHeight - 1, totalW, y + RowHeight - 1, Color.FromRgb(51, 58, 70), 0.5);
        }

        // Vertical grid lines — bold purple exactly at midnight, faint gray on
        // every other hour. Drawn full-height so they cross every device row,
        // matching the header's day boundaries.
        for (int h = 0; h <= ViewHours; h++)
        {
            // The loop includes h == ViewHours, so a line closes the right edge. Midnight is
            // judged by clock hour, so it matches the header separators whatever time ViewStart
            // has.
            var x = h * HourWidth;
            bool isMidnight = ViewStart.AddHours(h).Hour == 0;
            AddLine(GanttCanvas, x, 0, x, totalH,
                isMidnight ? Color.FromRgb(124, 92, 255) : Color.FromRgb(51, 58, 70),
                isMidnight ? 1.5 : 0.5);
        }

        // NOW line
        var now = DateTime.Now;
        var nowX = (now - ViewStart).TotalHours * HourWidth;
        // Both ends are inclusive, so a present moment exactly at the start or end of the range
        // still gets a line.
        if (nowX >= 0 && nowX <= totalW)
        {
            AddLine(GanttCanvas, nowX, 0, nowX, totalH, Color.FromRgb(255, 84, 112), 2);
            var nowLbl = MakeText("NOW", new SolidColorBrush(Color.FromRgb(255, 84, 112)), 9, FontWeights.Bold);
            Canvas.SetLeft(nowLbl, nowX + 2); Canvas.SetTop(nowLbl, 2);
            GanttCanvas.Children.Add(nowLbl);
        }

        // Booking blocks. Each booking is drawn on EVERY device it owns so a
        // multi-computer booking reads as one session spanning several rows.
        var currentNow = DateTime.Now;
        var bookingList = bookings;

        // Maps a device number to its row index. If a number repeats, the later row wins because
        // the indexer overwrites.
        var deviceIndexByNumber = new Dictionary<int, int>();
        for (int i = 0; i < deviceNums.Count && i < devices.Count; i++)
            deviceIndexByNumber[deviceNums[i]] = i;

        foreach (var booking in bookingList)
        {
            var rows = new List<int>();
            foreach (var num in booking.AllDeviceNumbers)
            {
                if (deviceIndexByNumber.TryGetValue(num, out var idx)) rows.Add(idx);
                else
                {
                    // Fallback for numbers missing from the map: 7 becomes "PC-07", which is
                    // compared case-insensitively against the names, and the first matching row is
                    // used.
                    var name = $"PC-{num:D2}";
                    for (int i = 0; i < devices.Count; i++)
                        if (devices[i].Equals(name, StringComparison.OrdinalIgnoreCase)) { rows.Add(i); break; }
                }
            }
            // Bookings with no device shown in the grid are not drawn at all.
            if (rows.Count == 0) continue;

            var primaryRow = rows[0];
            var x1 = (booking.StartTime - ViewStart).TotalHours * HourWidth;
            var x2 = (booking.EndTime - ViewStart).TotalHours * HourWidth;
            // Skips bookings wholly outside the range; partly visible ones are clipped on the next
            // line.
            if (x2 < 0 || x1 > totalW) continue;

            x1 = Math.Max(0, x1); x2 = Math.Min(totalW, x2);
            // The 4 px minimum keeps very short or edge-clipped bookings visible and clickable.
            // Example: with ViewStart at midnight, a 13:30–15:00 booking gives x1 810, x2 900 and
            // width 90.
            double barW = Math.Max(4, x2 - x1);
            // A 24 px bar that, placed 3 px below the row top, is centred in its 30 px row.
            double barH = RowHeight - 6;

            Color bgColor, fgColor;
            // The first colour of each pair fills the block and the second outlines it. Completed
            // and Cancelled are coloured by status alone. Any other status is coloured by time
            // against currentNow: ended is dark red, spanning the present (inclusive at both ends)
            // is orange, and future is purple.
            if (booking.Status == BookingStatus.Completed)
            { fgColor = Color.FromRgb(26, 110, 58); bgColor = Color.FromRgb(43, 224, 139); }
            else if (booking.Status == BookingStatus.Cancelled)
            { fgColor = Color.FromRgb(40, 40, 40); bgColor = Color.FromRgb(85, 85, 85); }
            else
            {
                var bPast = booking.EndTime < currentNow;
                var bNow = booking.StartTime <= currentNow && booking.EndTime >= currentNow;
                fgColor = bPast ? Color.FromRgb(136, 34, 34)
                        : bNow ? Color.FromRgb(255, 137, 0) : Color.FromRgb(15, 52, 96);
                bgColor = bPast ? Colors.DarkRed
                         : bNow ? Colors.Orange : Color.FromRgb(124, 92, 255);
            }

            // The tooltip text built here is reused by every per-row block below. It shows the
            // customer, ComputerNumber as two digits, start and end as 24-hour times, the status,
            // the amount paid formatted with the current currency code, and the notes.
            var block = new Border
            {
                Width = barW, Height = barH,
                Background = new SolidColorBrush(fgColor),
                CornerRadius = new CornerRadius(3),
                BorderBrush = new SolidColorBrush(bgColor),
                BorderThickness = new Thickness(1),
                ToolTip = $"{booking.CustomerName}  |  PC-{booking.ComputerNumber:D2}\n"
                         + $"{booking.StartTime:HH:mm} – {booking.EndTime:HH:mm}\n"
                         + $"Status: {booking.Status}\n"
                         + $"Paid: {MoneyFormatter.Format(booking.AmountPaid, ViewModels.ComputerTileViewModel.CurrentCurrencyCode)}\n"
                         + booking.Notes,
                ClipToBounds = true,
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = booking
            };
            var blbl = new TextBlock
            {
                Text = booking.CustomerName,
                Foreground = Brushes.White,
                FontSize = 10, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 2, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            block.Child = blbl;
            block.MouseRightButtonUp += OnBookingRightClick;

            // Stretch the block across every row this booking occupies.
            foreach (var rowIndex in rows)
            {
                var blockTop = rowIndex * RowHeight + 3;
                // Each occupied row gets its own block with the same x and width, so a
                // multi-device booking shows as aligned blocks stacked across those rows.
                var block2 = new Border
                {
                    Width = barW, Height = barH,
                    Background = new SolidColorBrush(fgColor),
                    CornerRadius = new CornerRadius(3),
                    BorderBrush = new SolidColorBrush(bgColor),
                    BorderThickness = new Thickness(1),
                    ToolTip = block.ToolTip,
                    ClipToBounds = true,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Tag = booking
                };
                var lbl = new TextBlock
                {
                    Text = booking.CustomerName,
                    Foreground = Brushes.White,
                    FontSize = 10, FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0, 2, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                block2.Child = lbl;
                block2.MouseRightButtonUp += OnBookingRightClick;
                // Left clicks are not marked handled, but they bubble to the canvas with a Border
                // or TextBlock as source, so the empty-space test fails and no deselect or drag
                // follows.
                block2.MouseLeftButtonDown += OnBookingLeftClick;
                Canvas.SetLeft(block2, x1);
                Canvas.SetTop(block2, blockTop);
                GanttCanvas.Children.Add(block2);
            }
        }
    }

    /// <summary>Re-renders the gantt chart from current Bookings property.</summary>
    public void InvalidateBookings() => Redraw();

    // ── Helpers ───────────────────────────────────────────────────────────────
    private static TextBlock MakeText(string text, Brush fg, double size,
        FontWeight? weight = null)
        => new() { Text = text, Foreground = fg, FontSize = size,
                    FontWeight = weight ?? FontWeights.Normal };

    private static void AddLine(Canvas c, double x1, double y1, double x2, double y2,
        Color color, double thickness)
    {
        // Each line gets its own brush, created on every redraw.
        c.Children.Add(new Line
        {
            X1 = x1, Y1 = y1, X2 = x2, Y2 = y2,
            Stroke = new SolidColorBrush(color), StrokeThickness = thickness
        });
    }

    private void OnBookingRightClick(object s, MouseButtonEventArgs e)
    {
        // Each drawn block carries its booking in Tag; any other sender is ignored.
        var b = (s as FrameworkElement)?.Tag as Booking;
        if (b == null) return;
        // Marked handled so the right-button release stops routing at the block and goes no
        // further up the tree.
        e.Handled = true;
        BookingRightClicked?.Invoke(b);
    }

    private void OnBookingLeftClick(object s, MouseButtonEventArgs e)
    {
        var b = (s as FrameworkElement)?.Tag as Booking;
        if (b == null) return;
        // The booking comes from the clicked block's Tag, the same lookup the right-click handler
        // uses.
        BookingSelected?.Invoke(b);
    }
}
