/*
 * Backs the admin booking screen in WPF. It holds every booking the service reports, a filtered
 * copy for display, device lists for a Gantt chart and a device picker, and a new-booking form
 * whose end time is derived from its start plus a duration in minutes. Service events for
 * bookings, members, computers and messages are marshalled onto the UI dispatcher and rebuild the
 * bound collections; a success message also triggers a fresh booking fetch. Adding and editing
 * first scan the loaded bookings for time overlaps on the chosen devices before calling the
 * service, and cancel, release, delete and log commands act on the selected booking.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Rennetor.Admin.Services;
using Rennetor.Shared.Models;

namespace Rennetor.Admin.ViewModels
{
    public class BookingsViewModel : BaseViewModel
    {
        private readonly AdminService _svc;
        /// <summary>
        /// Used only to reseed Members when member-added or member-deleted events arrive, since
        /// those events' payloads are ignored.
        /// </summary>
        private readonly AdminCacheService _cache;
        private Booking? _selected;
        private bool _isGanttView = true;
        private bool _showReleased = true;
        /// <summary>
        /// By default released bookings are listed and cancelled ones are hidden.
        /// </summary>
        private bool _showCancelled = false;
        private bool _suppressSuccessMsg;

        /// <summary>
        /// Bookings always holds the full last list from the service; FilteredBookings is rebuilt
        /// from it by ApplyFilter, so filtering never removes anything from Bookings.
        /// </summary>
        public ObservableCollection<Booking> Bookings { get; } = new();
        public ObservableCollection<Booking> FilteredBookings { get; } = new();
        /// <summary>
        /// Names and numbers are filled in the same loop in device-number order, so index i in one
        /// list matches index i in the other.
        /// </summary>
        public ObservableCollection<string> GanttDeviceNames { get; } = new();
        public ObservableCollection<int> GanttDeviceNumbers { get; } = new();
        public ObservableCollection<PcBookingItem> PcBookingSelections { get; } = new();
        public ObservableCollection<Member> Members { get; } = new();
        // Raised by the Today command so the view can scroll to "now"
        public event System.Action? RequestScrollToNow;

        public bool ShowReleased
        {
            get => _showReleased;
            // The flag is stored before ApplyFilter runs, so the filter reads the new value.
            set { Set(ref _showReleased, value); ApplyFilter(); }
        }
        public bool ShowCancelled
        {
            get => _showCancelled;
            set { Set(ref _showCancelled, value); ApplyFilter(); }
        }

        /// <summary>
        /// Runs synchronously on the UI dispatcher and does nothing when no Application exists;
        /// released and cancelled bookings are dropped unless their flags are on, and every other
        /// status is always kept.
        /// </summary>
        private void ApplyFilter()
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                FilteredBookings.Clear();
                foreach (var b in Bookings)
                {
                    if (b.Status == BookingStatus.Released && !_showReleased) continue;
                    if (b.Status == BookingStatus.Cancelled && !_showCancelled) continue;
                    FilteredBookings.Add(b);
                }
            });
        }

        /// <summary>
        /// Rebuilt on each read; ticking devices named A and B gives "A, B", and with none ticked
        /// the placeholder text is returned.
        /// </summary>
        public string SelectedPcsDisplay
        {
            get
            {
                var names = PcBookingSelections
                    .Where(p => p.IsSelected)
                    .Select(p => p.Name);
                var joined = string.Join(", ", names);
                return string.IsNullOrEmpty(joined) ? "Select devices..." : joined;
            }
        }

        /// <summary>
        /// The default window starts at midnight yesterday and spans 72 hours, so it covers
        /// yesterday, today and tomorrow.
        /// </summary>
        private DateTime _ganttStart = DateTime.Today.AddDays(-1);
        public DateTime GanttStart
        {
            get => _ganttStart;
            set
            {
                Set(ref _ganttStart, value);
                OnPropertyChanged(nameof(GanttStart));     // Gantt binding
                OnPropertyChanged(nameof(GanttRangeDisplay));
            }
        }

        private int _ganttHours = 72;
        public int GanttHours
        {
            get => _ganttHours;
            set { Set(ref _ganttHours, value); OnPropertyChanged(nameof(GanttRangeDisplay)); }
        }

        public RelayCommand GanttPrevCommand { get; }
        public RelayCommand GanttNextCommand { get; }
        public RelayCommand GanttTodayCommand { get; }

        public string GanttRangeDisplay
        {
            get
            {
                var from = GanttStart.Date;
                // One second is taken off so a window ending exactly at midnight shows the
                // previous day: yesterday 00:00 plus 72 hours is 00:00 the day after tomorrow,
                // minus 1 s is tomorrow 23:59:59, giving "yesterday — tomorrow".
                var to = GanttStart.AddHours(GanttHours).AddSeconds(-1).Date;
                return $"{FormatGanttDay(from)} — {FormatGanttDay(to)}";
            }
        }

        private static string FormatGanttDay(DateTime d)
        {
            var scheme = Rennetor.Shared.Models.CalendarHelper.Current;
            // The "Christian" scheme uses the standard .NET format directly; any other scheme is
            // formatted by CalendarHelper.FormatDate.
            if (scheme == "Christian") return d.ToString("ddd, MMM d");
            return Rennetor.Shared.Models.CalendarHelper.FormatDate(d, scheme);
        }

        /// <summary>
        /// Only raises change notifications; both texts are recomputed on their next read with the
        /// current calendar scheme.
        /// </summary>
        public void OnCalendarChanged()
        {
            OnPropertyChanged(nameof(GanttRangeDisplay));
            OnPropertyChanged(nameof(StartCountdownDisplay));
        }

        public Booking? SelectedBooking
        {
            get => _selected;
            // HasSelection is computed from _selected, so its change has to be raised here by
            // hand.
            set { Set(ref _selected, value); OnPropertyChanged(nameof(HasSelection)); }
        }
        public bool HasSelection => _selected != null;

        public RelayCommand ToggleViewCommand { get; }
        public bool IsGanttView
        {
            get => _isGanttView;
            set { Set(ref _isGanttView, value); OnPropertyChanged(nameof(IsTableView)); }
        }
        public bool IsTableView => !_isGanttView;

        private string _custName = "";
        public string CustName { get => _custName; set => Set(ref _custName, value); }

        private string _phone = "";
        public string Phone { get => _phone; set => Set(ref _phone, value); }

        private string _notes = "";
        public string Notes { get => _notes; set => Set(ref _notes, value); }

        private int _compNum = 1;
        public int CompNum { get => _compNum; set => Set(ref _compNum, value); }

        private bool _useUsername;
        public bool UseUsername { get => _useUsername; set => Set(ref _useUsername, value); }
        public RelayCommand ToggleUsernameModeCommand { get; }

        private Member? _selectedBookingMember;
        public Member? SelectedBookingMember
        {
            get => _selectedBookingMember;
            set
            {
                Set(ref _selectedBookingMember, value);
                // Picking a member copies name and phone into the form; clearing the member, as
                // Add does, leaves the typed fields as they are.
                if (value != null)
                {
                    CustName = value.FullName;
                    Phone = value.Phone;
                }
            }
        }

        private string _amountPaidStr = "";
        public string AmountPaid { get => _amountPaidStr; set => Set(ref _amountPaidStr, value); }

        private DateTime _startDate = DateTime.Today;
        /// <summary>
        /// A new start date re-derives the end from the current duration.
        /// </summary>
        public DateTime StartDate { get => _startDate; set { Set(ref _startDate, value); OnPropertyChanged(nameof(StartCountdownDisplay)); RecalcEnd(); } }

        private DateTime _endDate = DateTime.Today;
        public DateTime EndDate { get => _endDate; set => Set(ref _endDate, value); }

        private int _startHour = DateTime.Now.Hour;
        public int StartHour
        {
            get => _startHour;
            set
            {
                // Out-of-range input is clamped rather than rejected, e.g. 25 becomes 23 and -3
                // becomes 0.
                var clamped = Math.Max(0, Math.Min(23, value));
                Set(ref _startHour, clamped);
                OnPropertyChanged(nameof(StartTimePreview));
                OnPropertyChanged(nameof(StartCountdownDisplay));
                RecalcEnd();
            }
        }

        private int _startMinute = DateTime.Now.Minute;
        public int StartMinute
        {
            get => _startMinute;
            set
            {
                var clamped = Math.Max(0, Math.Min(59, value));
                Set(ref _startMinute, clamped);
                OnPropertyChanged(nameof(StartTimePreview));
                OnPropertyChanged(nameof(StartCountdownDisplay));
                RecalcEnd();
            }
        }

        /// <summary>
        /// The 13:00 default is overwritten by RecalcEnd in the constructor whenever the duration
        /// parses.
        /// </summary>
        private int _endHour = 13;
        public int EndHour
        {
            get => _endHour;
            set { Set(ref _endHour, value); OnPropertyChanged(nameof(EndTimePreview)); }
        }

        private int _endMinute = 0;
        public int EndMinute
        {
            get => _endMinute;
            set { Set(ref _endMinute, value); OnPropertyChanged(nameof(EndTimePreview)); }
        }

        private string _durationMinutesStr = "60";
        public string DurationMinutes
        {
            get => _durationMinutesStr;
            set
            {
                // Set returns false for an unchanged value, so the end is only recomputed on a
                // real change.
                if (!Set(ref _durationMinutesStr, value)) return;
                RecalcEnd();
            }
        }

        /// <summary>
        /// Writes the end backing fields directly and raises their notifications itself, so the
        /// EndDate/EndHour/EndMinute setters never run; an unparsable or non-positive duration
        /// leaves the end untouched. Example: start 22:30 with "90" gives end 00:00 on the next
        /// day, and EndDate moves forward.
        /// </summary>
        private void RecalcEnd()
        {
            if (!int.TryParse(_durationMinutesStr, out int mins) || mins <= 0) return;
            var end = CombinedStart.AddMinutes(mins);
            _endDate = end.Date;
            _endHour = end.Hour;
            _endMinute = end.Minute;
            OnPropertyChanged(nameof(EndDate));
            OnPropertyChanged(nameof(EndHour));
            OnPropertyChanged(nameof(EndMinute));
            OnPropertyChanged(nameof(EndTimePreview));
        }

        public string StartTimePreview => $"{StartHour:D2}:{StartMinute:D2}";
        public string EndTimePreview => $"{EndHour:D2}:{EndMinute:D2}";

        // Countdown till start in days, hours and minutes, e.g.
        // 3 Days 5 Hours 9 Minutes till start
        // 5 Hours 9 Minutes till start
        // 9 Minutes till start
        public string StartCountdownDisplay
        {
            get
            {
                // Measured against the clock at read time, so the text only updates when a change
                // notification for it is raised.
                var diff = CombinedStart - DateTime.Now;
                if (diff <= TimeSpan.Zero) return "Start time is in the past";

                int days = diff.Days;
                int hours = diff.Hours;
                int mins = diff.Minutes;

                var parts = new System.Collections.Generic.List<string>();
                if (days  > 0) parts.Add($"{days} Day{(days == 1 ? "" : "s")}");
                if (hours > 0) parts.Add($"{hours} Hour{(hours == 1 ? "" : "s")}");
                // Minutes are shown whenever nothing else is, so a start 30 seconds away reads "0
                // Minutes till start", while exactly two days away reads "2 Days till start".
                if (mins  > 0 || parts.Count == 0)
                    parts.Add($"{mins} Minute{(mins == 1 ? "" : "s")}");

                return string.Join(" ", parts) + " till start";
            }
        }

        public int[] Hours { get; }
        public int[] Minutes { get; }
        /// <summary>
        /// Only the date part of StartDate is used, so any time held in it is ignored.
        /// </summary>
        private DateTime CombinedStart => StartDate.Date.AddHours(StartHour).AddMinutes(StartMinute);
        private DateTime CombinedEnd   => EndDate.Date.AddHours(EndHour).AddMinutes(EndMinute);

        /// <summary>
        /// If the form still holds the pristine default values (nothing typed,
        /// no devices picked, etc.) the Start date/time is refreshed to "now";
        /// otherwise a booking the user is mid-way through creating is left alone.
        /// </summary>
        public void ResetStartToNowIfFormUntouched()
        {
            // The checked defaults match the values AddCommand resets to: empty text fields,
            // duration "60" and no device ticked; member choice and the start fields are not
            // checked.
            if (!string.IsNullOrEmpty(_custName) ||
                !string.IsNullOrEmpty(_phone) ||
                !string.IsNullOrEmpty(_notes) ||
                _amountPaidStr != "" ||
                _durationMinutesStr != "60" ||
                PcBookingSelections.Any(p => p.IsSelected))
                return;

            var now = DateTime.Now;
            // Each setter recalculates the end, so intermediate ends are briefly based on a mix of
            // old and new parts; the last call leaves the end matching the new start.
            StartDate = now.Date;
            StartHour = now.Hour;
            StartMinute = now.Minute;
        }

        // ── Commands ──
        public AsyncRelayCommand RefreshCommand { get; }
        public AsyncRelayCommand AddCommand { get; }
        public AsyncRelayCommand CancelCommand { get; }
        public AsyncRelayCommand ReleaseCommand { get; }
        public AsyncRelayCommand DeleteCommand { get; }
        public AsyncRelayCommand ViewLogsCommand { get; }
        public event System.Action<int>? RequestShowBookingLogs;

        public BookingsViewModel(AdminService svc, AdminCacheService cache)
        {
            _svc = svc; _cache = cache;
            Hours = GenerateRange(0, 23);
            // Minute choices step by five: 0, 5, … 55, twelve values in all.
            Minutes = GenerateRange(0, 59, 5);
            // Aligns the end fields with the default 60-minute duration from the initial start.
            RecalcEnd();
            _svc.BookingListReceived += OnBookings;
            // Every success message refetches bookings (without awaiting), so add, cancel,
            // release, delete and edit all show up by reloading the list rather than patching it
            // locally.
            _svc.SuccessMessage += msg => { if (!_suppressSuccessMsg) { ShowStatus(msg); svc.GetBookingsAsync(); } };
            _svc.ErrorMessage += msg => ShowStatus(msg, true);

            RefreshCommand = new AsyncRelayCommand(async _ => await _svc.GetBookingsAsync());
            ToggleViewCommand = new RelayCommand(_ => IsGanttView = !IsGanttView);
            ToggleUsernameModeCommand = new RelayCommand(_ => UseUsername = !UseUsername);
            GanttPrevCommand = new RelayCommand(_ => GanttStart = GanttStart.AddDays(-1));
            GanttNextCommand = new RelayCommand(_ => GanttStart = GanttStart.AddDays(1));
            GanttTodayCommand = new RelayCommand(_ =>
            {
                GanttStart = DateTime.Today.AddDays(-1);
                RequestScrollToNow?.Invoke();
            });

            _svc.MemberListReceived += SeedMembers;
            _svc.MemberAddedFull += _ => ReseedMembersFromCache();
            _svc.MemberDeleted += _ => ReseedMembersFromCache();

            // A new computer list rebuilds the picker items, so any devices ticked before it
            // arrived are lost.
            _svc.ComputerListReceived += list =>
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    GanttDeviceNames.Clear();
                    GanttDeviceNumbers.Clear();
                    PcBookingSelections.Clear();
                    foreach (var c in list.OrderBy(c => c.Number))
                    {
                        GanttDeviceNames.Add(c.Name);
                        GanttDeviceNumbers.Add(c.Number);
                        var item = new PcBookingItem(c.Number, c.Name);
                        // Each item's change re-raises SelectedPcsDisplay so the picker's text
                        // follows the ticks.
                        item.PropertyChanged += (_, _) => OnPropertyChanged(nameof(SelectedPcsDisplay));
                        PcBookingSelections.Add(item);
                    }
                    // Notify the ComboBox that display text changed
                    OnPropertyChanged(nameof(SelectedPcsDisplay));
                });

            // Checks run in order: name, at least one device, hour and minute range, positive
            // duration, past start, overlap, then amount; the first failure shows a status and
            // stops.
            AddCommand = new AsyncRelayCommand(async _ =>
            {
                if (string.IsNullOrWhiteSpace(CustName)) { ShowStatus("Customer name is required.", true); return; }

                var selectedPcs = PcBookingSelections.Where(p => p.IsSelected).ToList();
                if (selectedPcs.Count == 0) { ShowStatus("Select at least one device.", true); return; }

                if (StartHour < 0 || StartHour > 23) { ShowStatus("Start hour must be between 0 and 23.", true); return; }
                if (StartMinute < 0 || StartMinute > 59) { ShowStatus("Start minute must be between 0 and 59.", true); return; }

                if (!int.TryParse(DurationMinutes, out int mins) || mins <= 0)
                { ShowStatus("Duration must be a positive number of minutes.", true); return; }
                var start = CombinedStart;
                var end   = start.AddMinutes(mins);

                // Past start-time guard
                if (start < DateTime.Now)
                { ShowStatus("Start time cannot be in the past.", false); return; }
                if (end <= start)
                    { ShowStatus("End time must be after start time.", true); return; }

                var conflicts = new List<string>();
                foreach (var pc in selectedPcs)
                {
                    // Intervals are treated as half-open: a booking ending 14:00 does not clash
                    // with one starting 14:00. Released bookings still count; only cancelled ones
                    // are skipped, and only the first clash per device is reported.
                    var existing = Bookings.FirstOrDefault(b =>
                        b.AllDeviceNumbers.Contains(pc.Number) &&
                        b.Status != BookingStatus.Cancelled &&
                        b.StartTime < end && b.EndTime > start);
                    if (existing != null)
                        conflicts.Add($"  • PC-{pc.Number:D2}: '{existing.CustomerName}' booked {existing.StartTime:HH:mm}–{existing.EndTime:HH:mm}");
                }

                if (conflicts.Count > 0)
                {
                    DarkMessageBox.Show($"Booking conflict on {conflicts.Count} device(s):\n\n" + string.Join("\n", conflicts), "Overlap Detected", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // A blank amount means 0; anything else must parse as a decimal in the current
                // culture.
                decimal amtPaid = 0;
                if (!string.IsNullOrWhiteSpace(AmountPaid) && !decimal.TryParse(AmountPaid, out amtPaid))
                { ShowStatus("Amount paid must be a valid number.", true); return; }

                // Selections keep the picker's number order, so the primary is the lowest selected
                // number: ticking 7 and 3 gives primaryPc 3 and allPcs "3,7".
                int primaryPc = selectedPcs[0].Number;
                string allPcs = string.Join(",", selectedPcs.Select(p => p.Number));

                var b = new Booking
                {
                    CustomerName   = CustName,
                    Phone          = Phone,
                    ComputerNumber = primaryPc,     // keep for legacy
                    ComputerNumbers = allPcs,       // store all
                    StartTime = start,
                    EndTime   = end,
                    AmountPaid = amtPaid,
                    Notes = Notes
                };

                // The form is reset only after the service call completes without throwing.
                await _svc.AddBookingAsync(b);
                CustName = Phone = Notes = "";
                SelectedBookingMember = null;
                // Duration is reset before the start fields so the start setters recompute the end
                // with 60 minutes.
                DurationMinutes = "60";
                AmountPaid = "";
                var fresh = DateTime.Now;
                StartHour = fresh.Hour;
                StartMinute = fresh.Minute;
                StartDate = fresh.Date;
                foreach (var item in PcBookingSelections) item.IsSelected = false;
            });
            // Only cancel asks for confirmation; delete and release act on the selected booking
            // immediately.
            CancelCommand = new AsyncRelayCommand(async _ => { if (_selected == null) return; if (DarkMessageBox.Show($"Cancel booking for '{_selected.CustomerName}'?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return; await _svc.CancelBookingAsync(_selected.Id); });
            DeleteCommand = new AsyncRelayCommand(async _ => { if (_selected == null) return; await _svc.DeleteBookingAsync(_selected.Id); });
            ReleaseCommand = new AsyncRelayCommand(async _ => { if (_selected == null) return; await _svc.ReleaseBookingAsync(_selected.Id); });
            ViewLogsCommand = new AsyncRelayCommand(async _ => {
                if (_selected == null) return;
                // The request is raised before fetching so the view can open its log display
                // before the logs arrive.
                RequestShowBookingLogs?.Invoke(_selected.Id);
                await _svc.GetBookingLogsAsync(_selected.Id);
            });
        }
        /// <summary>
        /// Replaces the member list on the UI thread, sorted by username.
        /// </summary>
        private void SeedMembers(List<Member> list) =>
            Application.Current?.Dispatcher.Invoke(() =>
            {
                Members.Clear();
                foreach (var m in list.OrderBy(m => m.Username))
                    Members.Add(m);
            });

        /// <summary>
        /// Does nothing when the cache holds no member list.
        /// </summary>
        private void ReseedMembersFromCache()
        {
            var list = _cache.Members.Data;
            if (list != null) SeedMembers(list);
        }

        /// <summary>
        /// Replaces Bookings on the UI thread and then rebuilds FilteredBookings from it.
        /// </summary>
        private void OnBookings(List<Booking> list) =>
            Application.Current?.Dispatcher.Invoke(() => { Bookings.Clear(); foreach (var b in list) Bookings.Add(b); OnPropertyChanged(nameof(Bookings)); ApplyFilter(); });

        // Admin edit — same overlap checks as Add, but excludes the booking
        // being edited from the conflict scan.
        public async Task<bool> EditBookingAsync(Booking oldBooking, Booking newBooking)
        {
            var start = newBooking.StartTime;
            var end = newBooking.EndTime;
            var pcs = newBooking.AllDeviceNumbers.ToList();

            var conflicts = new List<string>();
            foreach (var pcNum in pcs)
            {
                var existing = Bookings.FirstOrDefault(b =>
                    b.Id != oldBooking.Id &&
                    b.AllDeviceNumbers.Contains(pcNum) &&
                    b.Status != BookingStatus.Cancelled &&
                    b.StartTime < end && b.EndTime > start);
                if (existing != null)
                    conflicts.Add($"  • PC-{pcNum:D2}: '{existing.CustomerName}' booked {existing.StartTime:HH:mm}–{existing.EndTime:HH:mm}");
            }
            if (conflicts.Count > 0)
            {
                DarkMessageBox.Show($"Booking conflict on {conflicts.Count} device(s):\n\n" + string.Join("\n", conflicts),
                    "Overlap Detected", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            await _svc.EditBookingAsync(oldBooking.Id, newBooking);
            return true;
        }
        /// <summary>
        /// err marks the toast as an error.
        /// </summary>
        private void ShowStatus(string msg, bool err = false) => AdminToast.Show(msg, err);
        /// <summary>
        /// Both ends are inclusive, so (0, 23) yields 24 values; step must be positive for the loop
        /// to finish.
        /// </summary>
        private static int[] GenerateRange(int from, int to, int step = 1) { var list = new System.Collections.Generic.List<int>(); for (int i = from; i <= to; i += step) list.Add(i); return list.ToArray(); }
    }
}
