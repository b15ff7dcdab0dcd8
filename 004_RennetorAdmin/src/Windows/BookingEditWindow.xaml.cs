/*
 * Collects a booking's customer details, start date and time, duration, amount paid and devices in
 * a dialog, either filled from an existing booking or seeded with defaults. On Save it builds a
 * new Booking into Result and closes with DialogResult true. Start time and duration live in four
 * integer fields that the spinner buttons and mouse wheel change, and RefreshSpinners writes them
 * into the display text boxes; Save first checks and reads back whatever was typed into those
 * boxes. The date is held in two pickers kept in step, and the calendar choice from CalendarHelper
 * decides which one is visible; its change event is subscribed while the window is open.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Rennetor.Admin.ViewModels;
using Rennetor.Shared.Models;
using Rennetor.Controls;

namespace Rennetor.Admin.Windows;

public partial class BookingEditWindow : Window
{
    /// <summary>
    /// New items built from the supplied ones, so ticking a device changes only this dialog's list;
    /// Save reads IsSelected from it.
    /// </summary>
    private readonly List<PcBookingItem> _computers;

    // Local spinner state — not coupled to the calendar picker
    private int _startHour;
    /// <summary>
    /// Start hour runs 0–23 and start minute 0–59. Duration hours stay within 0–23 when changed by
    /// buttons or wheel. Duration minutes step by 5 but can hold any 0–59 value taken from a
    /// booking or from typed text.
    /// </summary>
    private int _startMinute;
    private int _durHours;
    private int _durMinutes;

    /// <summary>
    /// Stays null unless Save passes every check; it carries only the fields set in Save_Click.
    /// </summary>
    public Booking? Result { get; private set; }

    public BookingEditWindow(Booking? booking, IEnumerable<PcBookingItem> computers,
        IEnumerable<int>? preselectNumbers = null, IEnumerable<Member>? members = null)
    {
        InitializeComponent();
        // The clip needs the border's actual size, which is known only after layout, so it is
        // rebuilt on load and again on every resize.
        Loaded += (_, _) => ApplyRoundedClip();
        SizeChanged += (_, _) => ApplyRoundedClip();

        var memberList = members?.ToList();
        // The member search panel is shown only when at least one member is supplied; a null or
        // empty list leaves it as declared.
        if (memberList is { Count: > 0 })
        {
            UserSearch.ItemsSource  = memberList;
            UsernamePanel.Visibility = Visibility.Visible;
        }

        // An existing booking's device numbers take precedence over preselectNumbers; with
        // neither, no device starts ticked.
        var selectedNums = booking?.AllDeviceNumbers.ToHashSet()
                        ?? preselectNumbers?.ToHashSet()
                        ?? new HashSet<int>();

        _computers = computers.Select(c => new PcBookingItem(c.Number, c.Name) { IsSelected = selectedNums.Contains(c.Number) }).ToList();
        ComputerList.ItemsSource = _computers;

        if (booking is not null)
        {
            NameBox.Text        = booking.CustomerName;
            PhoneBox.Text       = booking.Phone;
            NoteBox.Text        = booking.Notes;
            AmountPaidBox.Text  = booking.AmountPaid.ToString();
            SetSelectedDate(booking.StartTime.Date);

            if (!string.IsNullOrEmpty(booking.CreatedByName))
            {
                BookedByLabel.Text       = $"Booked by {booking.CreatedByName}  ·  {CalendarHelper.Format(booking.CreatedAt, "fullt")}";
                BookedByLabel.Visibility = Visibility.Visible;
            }

            _startHour   = booking.StartTime.Hour;
            _startMinute = booking.StartTime.Minute;
            // Split into whole hours and leftover minutes, e.g. 14:00 to 16:30 gives 2 and 30.
            var dur = booking.EndTime - booking.StartTime;
            _durHours    = (int)dur.TotalHours;
            _durMinutes  = dur.Minutes;
        }
        else
        {
            // A new booking defaults to the top of the hour after now and lasts one hour, e.g. at
            // 21:40 the start is 22:00, and at 23:40 it is 00:00 on the next day's date.
            var defaultStart = DateTime.Now.AddHours(1);
            SetSelectedDate(defaultStart.Date);
            AmountPaidBox.Text = "0";
            _startHour   = defaultStart.Hour;
            _startMinute = 0;
            _durHours    = 1;
            _durMinutes  = 0;
        }

        RefreshSpinners();
        NameBox.Focus();

        ApplyCalendarVisibility(CalendarHelper.Current);
        // Removed on Closed so the static event stops holding and calling into a closed window.
        CalendarHelper.CalendarChanged += OnCalendarChanged;
        Closed += (_, _) => CalendarHelper.CalendarChanged -= OnCalendarChanged;
    }

    // -------------------------------------------------------------------------
    // Calendar type
    // -------------------------------------------------------------------------

    private void OnCalendarChanged(string cal) =>
        Dispatcher.Invoke(() => ApplyCalendarVisibility(cal));

    /// <summary>
    /// Reads the date from the currently chosen picker, then writes it to both, so the newly
    /// visible picker shows the same day.
    /// </summary>
    private void ApplyCalendarVisibility(string cal)
    {
        bool solar = cal == "Solar";
        var  date  = GetSelectedDate();
        StartDatePicker.Visibility = solar ? Visibility.Collapsed : Visibility.Visible;
        PdpStartDate.Visibility    = solar ? Visibility.Visible   : Visibility.Collapsed;
        if (date.HasValue) SetSelectedDate(date.Value);
    }

    /// <summary>
    /// Only the picker that matches the current calendar is read, which is why SetSelectedDate
    /// writes to both.
    /// </summary>
    private DateTime? GetSelectedDate() =>
        CalendarHelper.Current == "Solar" ? PdpStartDate.SelectedDate : StartDatePicker.SelectedDate;

    private void SetSelectedDate(DateTime date)
    {
        StartDatePicker.SelectedDate = date;
        PdpStartDate.SelectedDate    = date;
    }

    // -------------------------------------------------------------------------
    // Spinner display + sync
    // -------------------------------------------------------------------------

    private void RefreshSpinners()
    {
        // Start hour, start minute and duration minutes are padded to two digits (7 shows as 07);
        // duration hours are not.
        StartHourDisplay.Text   = _startHour.ToString("D2");
        StartMinuteDisplay.Text = _startMinute.ToString("D2");
        DurHoursDisplay.Text    = _durHours.ToString();
        DurMinutesDisplay.Text  = _durMinutes.ToString("D2");
    }

    // Called on Save — picks up anything the admin typed directly
    private void SyncFromTextBoxes()
    {
        // Text that doesn't parse leaves the field unchanged; parsed values are clamped to their
        // ranges.
        if (int.TryParse(StartHourDisplay.Text, out var sh))   _startHour   = Math.Clamp(sh,  0, 23);
        if (int.TryParse(StartMinuteDisplay.Text, out var sm)) _startMinute = Math.Clamp(sm,  0, 59);
        if (int.TryParse(DurHoursDisplay.Text, out var dh))    _durHours    = Math.Clamp(dh,  0, 23);
        if (int.TryParse(DurMinutesDisplay.Text, out var dm))  _durMinutes  = Math.Clamp(dm,  0, 59);
    }

    // -------------------------------------------------------------------------
    // Spinner button handlers
    // -------------------------------------------------------------------------

    private void EditHourUp_Click(object sender, RoutedEventArgs e)   { _startHour   = (_startHour + 1) % 24;               RefreshSpinners(); }
    /// <summary>
    /// Adding 23 modulo 24 steps back one hour and wraps 0 to 23 without a negative remainder; the
    /// minute handlers do the same with 59 and 60.
    /// </summary>
    private void EditHourDown_Click(object sender, RoutedEventArgs e) { _startHour   = (_startHour + 23) % 24;              RefreshSpinners(); }
    private void EditMinuteUp_Click(object sender, RoutedEventArgs e) { _startMinute = (_startMinute + 1) % 60;             RefreshSpinners(); }
    private void EditMinuteDown_Click(object sender, RoutedEventArgs e) { _startMinute = (_startMinute + 59) % 60;          RefreshSpinners(); }

    private void StartHourWheel_Edit(object sender, MouseWheelEventArgs e)
    {
        // Any positive wheel delta counts as a single step up, whatever its size.
        _startHour = e.Delta > 0 ? (_startHour + 1) % 24 : (_startHour + 23) % 24;
        RefreshSpinners(); e.Handled = true;
    }

    private void StartMinuteWheel_Edit(object sender, MouseWheelEventArgs e)
    {
        _startMinute = e.Delta > 0 ? (_startMinute + 1) % 60 : (_startMinute + 59) % 60;
        RefreshSpinners(); e.Handled = true;
    }

    private void DurHoursUp_Click(object sender, RoutedEventArgs e)
    {
        // Duration hours stop at 0 and 23 instead of wrapping, unlike the start fields.
        _durHours = Math.Min(23, _durHours + 1);
        RefreshSpinners();
    }

    private void DurHoursDown_Click(object sender, RoutedEventArgs e)
    {
        _durHours = Math.Max(0, _durHours - 1);
        RefreshSpinners();
    }

    private void DurMinutesUp_Click(object sender, RoutedEventArgs e)
    {
        // Steps by 5 and wraps, so 55 goes to 0; a value off the 5-minute grid such as 32 moves to
        // 37 here or 27 going down.
        _durMinutes = (_durMinutes + 5) % 60;
        RefreshSpinners();
    }

    private void DurMinutesDown_Click(object sender, RoutedEventArgs e)
    {
        // Adding 60 keeps the remainder non-negative, e.g. 0 becomes 55.
        _durMinutes = (_durMinutes - 5 + 60) % 60;
        RefreshSpinners();
    }

    private void DurHoursWheel_Edit(object sender, MouseWheelEventArgs e)
    {
        _durHours = Math.Clamp(_durHours + (e.Delta > 0 ? 1 : -1), 0, 23);
        RefreshSpinners(); e.Handled = true;
    }

    private void DurMinutesWheel_Edit(object sender, MouseWheelEventArgs e)
    {
        // Adding 55 modulo 60 is a step back of 5, the same as DurMinutesDown_Click.
        _durMinutes = (_durMinutes + (e.Delta > 0 ? 5 : 55)) % 60;
        RefreshSpinners(); e.Handled = true;
    }

    // -------------------------------------------------------------------------
    // Input restriction handlers
    // -------------------------------------------------------------------------

    public void NumericOnly_Input(object sender, System.Windows.Input.TextCompositionEventArgs e)
        => e.Handled = !e.Text.All(char.IsDigit);

    public void DecimalOnly_Input(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // A dot is let through only while the box has none yet; any other input must be all
        // digits.
        if (e.Text == "." && sender is TextBox tb && !tb.Text.Contains('.')) { e.Handled = false; return; }
        e.Handled = !e.Text.All(char.IsDigit);
    }

    public void PhoneOnly_Input(object sender, System.Windows.Input.TextCompositionEventArgs e)
        => e.Handled = !e.Text.All(c => char.IsDigit(c) || c == '+');

    // -------------------------------------------------------------------------
    // Save / Cancel
    // -------------------------------------------------------------------------

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Validate direct text input before syncing
        if (int.TryParse(StartHourDisplay.Text, out var sh))   { if (sh < 0 || sh > 23)  { AdminToast.Show("Start hour must be between 0 and 23.", isError: true); return; } }
        if (int.TryParse(StartMinuteDisplay.Text, out var sm)) { if (sm < 0 || sm > 59)  { AdminToast.Show("Start minute must be between 0 and 59.", isError: true); return; } }
        // Only text that parses is range-checked here; text that doesn't parse keeps the value
        // already in the field.
        if (int.TryParse(DurHoursDisplay.Text, out int dh))    { if (dh > 23)              { AdminToast.Show("Duration hours must be between 0 and 23.", isError: true); return; } }
        if (int.TryParse(DurMinutesDisplay.Text, out int dm))  { if (dm > 59)              { AdminToast.Show("Duration minutes must be between 0 and 59.", isError: true); return; } }

        // Copies the typed values into the fields that the remaining checks and the new booking
        // use.
        SyncFromTextBoxes();

        if (string.IsNullOrWhiteSpace(NameBox.Text)) { AdminToast.Show("Name is required.", isError: true); return; }

        var date = GetSelectedDate();
        if (!date.HasValue) { AdminToast.Show("Select a start date.", isError: true); return; }

        // The chosen day at midnight plus the spinner time, e.g. hour 18 and minute 30 give 18:30
        // that day.
        var start        = date.Value.Date.AddHours(_startHour).AddMinutes(_startMinute);
        // Compared with local now, so this also applies when an existing booking is being edited.
        if (start < DateTime.Now) { AdminToast.Show("Start time cannot be in the past.", isError: true); return; }

        // E.g. 1 hour and 45 minutes give 105; 0 and 0 is rejected.
        var totalMinutes = _durHours * 60 + _durMinutes;
        if (totalMinutes <= 0) { AdminToast.Show("Play time must be > 0.", isError: true); return; }

        var selected = _computers.Where(p => p.IsSelected).ToList();
        if (selected.Count == 0) { AdminToast.Show("Select at least one device.", isError: true); return; }

        // Can fall on the next day, e.g. 23:00 plus 90 minutes ends at 00:30.
        var end = start.AddMinutes(totalMinutes);
        // Text that doesn't parse under the current culture leaves amountPaid at 0.
        decimal.TryParse(AmountPaidBox.Text, out var amountPaid);

        // ComputerNumber is the first ticked device in list order, and ComputerNumbers lists all
        // of them joined by commas, e.g. 3,5,7.
        Result = new Booking
        {
            CustomerName    = NameBox.Text.Trim(),
            Phone           = PhoneBox.Text.Trim(),
            Notes           = NoteBox.Text.Trim(),
            AmountPaid      = amountPaid,
            StartTime       = start,
            EndTime         = end,
            ComputerNumber  = selected[0].Number,
            ComputerNumbers = string.Join(",", selected.Select(p => p.Number))
        };

        // Setting DialogResult closes a window that was opened with ShowDialog.
        DialogResult = true;
    }
    private void UserSearch_MemberChosen(object sender, RoutedEventArgs e)
    {
        var member = UserSearch.SelectedMember;
        if (member == null) return;
        // Copies the chosen member's name and phone into the boxes, then clears the search; both
        // boxes stay editable.
        NameBox.Text  = member.FullName;
        PhoneBox.Text = member.Phone;
        UserSearch.Clear();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Window_DragMove(object sender, MouseButtonEventArgs e)
    {
        // Starts a drag only while the button that raised the event is still pressed.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void ApplyRoundedClip()
    {
        // Clips only when the content is a Border, using a corner radius of 12 on both axes.
        if (Content is System.Windows.Controls.Border b)
            b.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, b.ActualWidth, b.ActualHeight), 12, 12);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Returns focus to the owner window once this one closes.
        Owner?.Activate();
        base.OnClosed(e);
    }
}
