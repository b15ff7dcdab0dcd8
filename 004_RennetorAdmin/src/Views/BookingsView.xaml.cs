/*
 * Code-behind for a bookings tab that connects a Gantt chart, sidebar buttons and input boxes to
 * the BookingsViewModel found in DataContext. Gantt clicks and right-click menu items first set
 * SelectedBooking and then run view-model commands, which take no parameter and act on that
 * selection. Subscriptions to the admin service's log event and to CalendarChanged are added on
 * Loaded and removed on Unloaded. Log lists flow into the single logs window held in a field. Each
 * time the tab becomes visible, the chart scrolls to now, the start fields are reset if the form
 * is untouched, and the data refreshes.
 */
using System;
using Rennetor.Admin.Windows;
using Rennetor.Admin.ViewModels;
using Rennetor.Shared.Models;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Rennetor.Admin.Controls;

namespace Rennetor.Admin.Views
{
    public partial class BookingsView : UserControl
    {
        /// <summary>
        /// The one logs window that OnLogsReceived fills; opening logs again closes it and replaces
        /// it.
        /// </summary>
        private BookingLogsWindow? _logsWin;

        public BookingsView()
        {
            InitializeComponent();

            // Wire gantt events
            GanttCtrl.BookingDeselected  += ()  => { if (DataContext is BookingsViewModel bvm) bvm.SelectedBooking = null; };
            GanttCtrl.BookingSelected   += (bk) => { if (DataContext is BookingsViewModel bvm) bvm.SelectedBooking = bk; };

            DataContextChanged += (_, __) =>
            {
                if (DataContext is BookingsViewModel vm)
                {
                    // Any add, remove or reset in the filtered list makes the chart redraw its
                    // bookings.
                    vm.FilteredBookings.CollectionChanged += (_, __) =>
                        GanttCtrl.InvalidateBookings();
                    // Removing before adding keeps a single subscription if the same view model is
                    // assigned again.
                    vm.RequestScrollToNow -= OnRequestScrollToNow;
                    vm.RequestScrollToNow += OnRequestScrollToNow;
                }
            };

            Loaded += (_, __) =>
            {
                // The admin service comes from the main window's view model; without it, no log
                // lists reach this view.
                if (Application.Current?.MainWindow?.DataContext is MainViewModel mainVm)
                {
                    mainVm.AdminSvc.BookingLogListReceived += OnLogsReceived;
                    // Unsubscribing on Unloaded stops a detached view from receiving log lists.
                    Unloaded += (_, __) => mainVm.AdminSvc.BookingLogListReceived -= OnLogsReceived;
                }
                // Apply calendar immediately if already set, then keep watching
                ApplyCalendarLanguage(CalendarHelper.Current);
                CalendarHelper.CalendarChanged += ApplyCalendarLanguage;
            };
            Unloaded += (_, __) => CalendarHelper.CalendarChanged -= ApplyCalendarLanguage;

            IsVisibleChanged += (_, e) =>
            {
                // NewValue is true only when the view becomes visible; hiding it does nothing.
                if ((bool)e.NewValue)
                {
                    GanttCtrl.ScrollToNow();
                    // Auto-reset StartDate/Hour/Minute to now each time this tab is opened.
                    if (DataContext is BookingsViewModel bvm)
                    {
                        bvm.ResetStartToNowIfFormUntouched();
                        bvm.RefreshCommand.Execute(null);
                    }
                }
            };
        }

        private void OnRequestScrollToNow() => GanttCtrl.ScrollToNow();

        // ── Calendar picker ───────────────────────────────────────────────
        private void ApplyCalendarLanguage(string cal)
        {
            // Invoke runs the update on the UI thread, so CalendarChanged may be raised from any
            // thread.
            Dispatcher.Invoke(() =>
            {
                // Only the exact string "Solar" shows the solar picker; any other value shows the
                // standard DatePicker.
                bool solar = cal == "Solar";
                DpBookingStart.Visibility  = solar ? Visibility.Collapsed : Visibility.Visible;
                PdpBookingStart.Visibility = solar ? Visibility.Visible   : Visibility.Collapsed;
                // On switching to solar, the current date is copied across so both pickers show
                // the same day; nothing is copied in the other direction here.
                if (solar && DpBookingStart.SelectedDate.HasValue)
                    PdpBookingStart.SelectedDate = DpBookingStart.SelectedDate.Value;

                (DataContext as BookingsViewModel)?.OnCalendarChanged();
            });
        }

        private void PdpBookingStart_SelectedDateChanged(object sender, RoutedEventArgs e)
        {
            // The solar picker has no binding here, so its choice is pushed into StartDate by
            // hand; clearing it leaves StartDate unchanged.
            if (DataContext is BookingsViewModel vm && PdpBookingStart.SelectedDate.HasValue)
                vm.StartDate = PdpBookingStart.SelectedDate.Value;
        }

        private void GanttCtrl_BookingRightClicked(Booking booking)
        {
            // Selection is set before the menu is built because Release, Cancel and Delete act on
            // SelectedBooking.
            if (DataContext is not BookingsViewModel vm) return;
            vm.SelectedBooking = booking;

            // A new menu is built on every right-click, so the header and the edit state reflect
            // this booking.
            var menu = new ContextMenu { Background = Brushes.Black };

            var headerItem = new MenuItem
            {
                Header     = $"{booking.CustomerName}  —  {CalendarHelper.Format(booking.StartTime, "shortt")}",
                IsEnabled  = false,
                Foreground = Brushes.Gray,
                FontWeight = FontWeights.Bold,
            };
            menu.Items.Add(headerItem);
            menu.Items.Add(new Separator());

            // Uses local DateTime.Now. For example, a start of 14:00 checked at 14:05 disables
            // Edit and adds "(already started)" to its label.
            bool hasStarted = DateTime.Now >= booking.StartTime;
            var editItem = new MenuItem
            {
                Header     = hasStarted ? "✏ Edit Booking  (already started)" : "✏ Edit Booking",
                Foreground = Brushes.DeepSkyBlue,
                IsEnabled  = !hasStarted,
            };
            editItem.Click += (_, _) => OpenEditDialog(vm, booking);

            var releaseItem = new MenuItem { Header = "▶ Release (Start Session)",  Foreground = Brushes.LightGreen };
            releaseItem.Click += (_, _) => vm.ReleaseCommand.Execute(null);

            var cancelItem  = new MenuItem { Header = "⊘ Cancel Booking",            Foreground = Brushes.Orange    };
            cancelItem.Click += (_, _) => vm.CancelCommand.Execute(null);

            var deleteItem  = new MenuItem { Header = "✕ Delete Permanently",        Foreground = Brushes.OrangeRed };
            deleteItem.Click += (_, _) =>
            {
                // Only a Yes answer deletes; closing the box or choosing No leaves the booking.
                if (DarkMessageBox.Show($"Delete booking for '{booking.CustomerName}'?",
                    "Confirm", MessageBoxButton.YesNo, MessageBoxImage.None) == MessageBoxResult.Yes)
                    vm.DeleteCommand.Execute(null);
            };

            menu.Items.Add(editItem);
            menu.Items.Add(new Separator());
            menu.Items.Add(releaseItem);
            menu.Items.Add(cancelItem);
            menu.Items.Add(new Separator());
            menu.Items.Add(deleteItem);

            menu.IsOpen = true;
        }

        private void SidebarViewLogsBtn_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not BookingsViewModel vm || vm.SelectedBooking == null) return;
            // IsLoaded skips closing a window that has already been closed.
            if (_logsWin != null && _logsWin.IsLoaded) _logsWin.Close();

            // The window shows a loading state until the command's reply arrives through
            // OnLogsReceived.
            _logsWin = new BookingLogsWindow(vm.SelectedBooking) { Owner = Window.GetWindow(this) };
            _logsWin.ShowLoading();
            _logsWin.Show();
            vm.ViewLogsCommand.Execute(null);
        }

        /// <summary>
        /// If no logs window has been opened, the received list is dropped.
        /// </summary>
        private void OnLogsReceived(List<BookingLogEntry> logs) =>
            Dispatcher.Invoke(() => _logsWin?.LoadLogs(logs));

        private void SidebarDeleteBtn_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not BookingsViewModel vm || vm.SelectedBooking == null) return;
            if (DarkMessageBox.Confirm($"Delete booking for '{vm.SelectedBooking.CustomerName}' permanently?", "Confirm Delete"))
                vm.DeleteCommand.Execute(null);
        }

        private void SidebarEditBtn_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is BookingsViewModel vm && vm.SelectedBooking != null)
                OpenEditDialog(vm, vm.SelectedBooking);
        }

        // ── Hour / Minute scrollers ───────────────────────────────────────

        private void StartHourUp_Click(object sender, RoutedEventArgs e)
        {
            // Modulo wraps the hour, so 23 + 1 gives 0.
            if (DataContext is BookingsViewModel vm) vm.StartHour = (vm.StartHour + 1) % 24;
        }

        private void StartHourDown_Click(object sender, RoutedEventArgs e)
        {
            // Adding 23 steps back one hour without going negative: 0 becomes 23.
            if (DataContext is BookingsViewModel vm) vm.StartHour = (vm.StartHour + 23) % 24;
        }

        private void StartMinuteUp_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is BookingsViewModel vm) vm.StartMinute = (vm.StartMinute + 1) % 60;
        }

        private void StartMinuteDown_Click(object sender, RoutedEventArgs e)
        {
            // Adding 59 steps back one minute: 0 becomes 59.
            if (DataContext is BookingsViewModel vm) vm.StartMinute = (vm.StartMinute + 59) % 60;
        }

        private void StartHourWheel(object sender, MouseWheelEventArgs e)
        {
            if (DataContext is BookingsViewModel vm)
                vm.StartHour = e.Delta > 0 ? (vm.StartHour + 1) % 24 : (vm.StartHour + 23) % 24;
            // The wheel event is marked handled even without a view model, so it never scrolls a
            // parent.
            e.Handled = true;
        }

        private void StartMinuteWheel(object sender, MouseWheelEventArgs e)
        {
            if (DataContext is BookingsViewModel vm)
                vm.StartMinute = e.Delta > 0 ? (vm.StartMinute + 1) % 60 : (vm.StartMinute + 59) % 60;
            e.Handled = true;
        }

        // ── Input filters ─────────────────────────────────────────────────
        private void NumericOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // The whole typed chunk is rejected if any character in it is not a digit.
            e.Handled = !e.Text.All(char.IsDigit);
        }

        private void DecimalOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // A "." is allowed only once per box. For example, "12" accepts ".", but "12.5"
            // rejects a second one.
            if (e.Text == "." && sender is TextBox tb && !tb.Text.Contains('.'))
            {
                e.Handled = false;
                return;
            }
            e.Handled = !e.Text.All(char.IsDigit);
        }

        private void PhoneOnly_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // '+' is accepted at any position and any number of times.
            e.Handled = !e.Text.All(c => char.IsDigit(c) || c == '+');
        }

        private void OpenEditDialog(BookingsViewModel vm, Booking booking)
        {
            var dlg = new BookingEditWindow(booking, vm.PcBookingSelections, null, vm.Members)
                { Owner = Window.GetWindow(this) };

            // Cancelling or getting a null result leaves the booking unchanged.
            if (dlg.ShowDialog() != true || dlg.Result == null) return;
            var updated      = dlg.Result;
            updated.Status   = booking.Status;   // BookingEditWindow doesn't carry status — preserve original
            // The call is not awaited, so this method returns before the edit completes.
            vm.EditBookingAsync(booking, updated);
        }
    }
}
