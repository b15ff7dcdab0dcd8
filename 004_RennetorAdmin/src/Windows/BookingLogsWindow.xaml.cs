/*
 * Shows one booking's header details and its log entries in a grid. The booking is given at
 * construction, and ShowLoading and LoadLogs go through the dispatcher, so callers off the UI
 * thread can use them.
 */
using System.Windows;
using Rennetor.Shared.Models;

namespace Rennetor.Admin.Windows
{
    public partial class BookingLogsWindow : Window
    {
        private int _bookingId;

        public BookingLogsWindow(Booking booking)
        {
            InitializeComponent();
            SetBooking(booking);
        }

        public void SetBookingId(int id) => _bookingId = id;

        private void SetBooking(Booking b)
        {
            _bookingId = b.Id;
            HeaderText.Text = $"Booking #{b.Id} — {b.CustomerName}";
            SubHeaderText.Text = $"{CalendarHelper.Format(b.StartTime, "fullt")} – {b.EndTime:HH:mm}  |  {b.ComputerNumbers}  |  Created by {b.CreatedByName}  on  {CalendarHelper.Format(b.CreatedAt, "fullt")}";
        }

        /// <summary>
        /// Empties the grid until LoadLogs supplies the entries.
        /// </summary>
        public void ShowLoading() => Dispatcher.Invoke(() => LogGrid.ItemsSource = null);
        public void LoadLogs(List<BookingLogEntry> logs) => Dispatcher.Invoke(() => LogGrid.ItemsSource = logs);
    }
}
