/*
 * Lists sessions that have ended and lets the operator mark selected ones as paid. AddEntry can be
 * called from any thread; it moves onto the UI thread, appends the row, refreshes the status line
 * and shows and activates the window. Closing only hides the window, so one instance keeps
 * collecting entries. Marking paid updates each row and passes its session id to an optional
 * callback.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace Rennetor.Admin.Windows
{
    /// <summary>
    /// Only IsPaid changes are announced, and only through NotifyPaidChanged, which must be called
    /// after setting IsPaid for the grid to redraw it.
    /// </summary>
    public class LogoutEntry : INotifyPropertyChanged
    {
        public int SessionId { get; set; }
        public string MemberName { get; set; } = "";
        public int ComputerNumber { get; set; }
        public DateTime LoggedOutAt { get; set; } = DateTime.Now;
        public int SessionCost { get; set; }
        public int MemberBalance { get; set; }
        public int MemberMaxDebt { get; set; }
        public bool IsPaid { get; set; }

        public bool IsNegativeBalance => MemberBalance < 0;

        public event PropertyChangedEventHandler? PropertyChanged;

        public void NotifyPaidChanged() => PropertyChanged?.Invoke(this,
            new PropertyChangedEventArgs(nameof(IsPaid)));
    }

    public partial class LogoutNotificationWindow : Window
    {
        private readonly ObservableCollection<LogoutEntry> _entries = new();
        private readonly Action<int>? _markPaidCallback;

        public LogoutNotificationWindow(Action<int>? markPaidCallback = null)
        {
            InitializeComponent();
            _markPaidCallback = markPaidCallback;
            SessionGrid.ItemsSource = _entries;
        }

        public void AddEntry(LogoutEntry entry)
        {
            Dispatcher.Invoke(() =>
            {
                _entries.Add(entry);
                UpdateStatus();
                if (!IsVisible) Show();
                Activate();
            });
        }

        private void UpdateStatus()
        {
            // Counts rows that are unpaid and have a negative balance: with three rows, one unpaid
            // at -500, the text reads "1 unpaid session(s) with negative balance"; with none it
            // shows the total count.
            int unpaid = _entries.Count(e => !e.IsPaid && e.MemberBalance < 0);
            StatusText.Text = unpaid > 0
                ? $"{unpaid} unpaid session(s) with negative balance"
                : $"{_entries.Count} session(s) ended";
        }

        private void SelectAll_Checked(object sender, RoutedEventArgs e)
            => SessionGrid.SelectAll();

        private void SelectAll_Unchecked(object sender, RoutedEventArgs e)
            => SessionGrid.UnselectAll();

        private void BtnMarkPaid_Click(object sender, RoutedEventArgs e)
        {
            var selected = SessionGrid.SelectedItems.OfType<LogoutEntry>().ToList();
            if (!selected.Any())
            {
                AdminToast.Show("Select one or more sessions first.", false);
                return;
            }

            foreach (var entry in selected)
            {
                // Rows already paid are processed again, so the callback runs for every selected
                // row.
                entry.IsPaid = true;
                entry.NotifyPaidChanged();
                _markPaidCallback?.Invoke(entry.SessionId);
            }

            UpdateStatus();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Hide();

        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancelling the close and hiding keeps the window and its entries alive for later
            // AddEntry calls.
            e.Cancel = true;
            Hide();
        }
    }
}
