using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Newtonsoft.Json.Linq;
using Rennetor.Admin.ViewModels;
using Rennetor.Shared.Models;

namespace Rennetor.Admin.Windows
{
    /// <summary>
    /// Small always-on-top list of sessions that ended while it is open, fed by the server's
    /// SessionEndedNotify. Pay opens the pay window for the selected rows' members. Closing really
    /// closes it; MainWindow opens a fresh one on the next notice.
    /// </summary>
    public partial class MiniLogoutsWindow : Window
    {
        private readonly MainViewModel _vm;
        private readonly ObservableCollection<LogoutEntry> _entries = new();

        public MiniLogoutsWindow(MainViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            SessionGrid.ItemsSource = _entries;

            // The notice that opens this window is passed in by MainWindow through AddNotice; the
            // ones after it come through this subscription.
            _vm.AdminSvc.SessionEndedNotifyReceived += AddNotice;
            Closed += (_, _) => _vm.AdminSvc.SessionEndedNotifyReceived -= AddNotice;
            UpdateStatus();
        }

        /// <summary>Adds one ended session; callable from any thread.</summary>
        public void AddEntry(LogoutEntry entry)
        {
            Dispatcher.Invoke(() =>
            {
                _entries.Add(entry);
                UpdateStatus();
            });
        }

        /// <summary>Adds the session named by a SessionEndedNotify payload.</summary>
        public void AddNotice(JObject notice)
        {
            AddEntry(new LogoutEntry
            {
                SessionId      = (int?)notice["SessionId"] ?? 0,
                MemberName     = (string?)notice["MemberName"] ?? "",
                ComputerNumber = (int?)notice["ComputerNumber"] ?? 0,
                SessionCost    = (int)((decimal?)notice["SessionCost"] ?? 0m),
                MemberBalance  = (int)((decimal?)notice["MemberBalance"] ?? 0m),
                MemberMaxDebt  = (int)((decimal?)notice["MemberMaxDebt"] ?? 0m),
            });
        }

        private void UpdateStatus()
        {
            int unpaid = _entries.Count(e => !e.IsPaid && e.MemberBalance < 0);
            StatusText.Text = unpaid > 0
                ? $"{unpaid} unpaid session(s) with negative balance"
                : $"{_entries.Count} session(s) ended";
        }

        private void SelectAll_Checked(object sender, RoutedEventArgs e)
            => SessionGrid.SelectAll();

        private void SelectAll_Unchecked(object sender, RoutedEventArgs e)
            => SessionGrid.UnselectAll();

        private async void BtnMarkPaid_Click(object sender, RoutedEventArgs e)
        {
            var selected = SessionGrid.SelectedItems.OfType<LogoutEntry>().ToList();
            if (!selected.Any())
            {
                AdminToast.Show("Select one or more sessions first.", false);
                return;
            }

            // The rows name members by username; the pay window needs the member records.
            List<Member> all;
            try { all = await _vm.CacheSvc.Members.GetAsync(); }
            catch (TimeoutException) { AdminToast.Show("Could not load the member list.", true); return; }
            var members = selected
                .Select(en => all.FirstOrDefault(m => string.Equals(m.Username, en.MemberName, StringComparison.OrdinalIgnoreCase)))
                .OfType<Member>()
                .Distinct()
                .ToList();
            if (members.Count == 0)
            {
                AdminToast.Show("No member found for the selected sessions.", true);
                return;
            }

            // As in the older LogoutNotificationWindow, the rows are marked paid locally when the
            // payment is handed on.
            foreach (var entry in selected)
            {
                entry.IsPaid = true;
                entry.NotifyPaidChanged();
            }
            UpdateStatus();

            new PayMembersWindow(members, _vm) { Owner = this }.ShowDialog();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private void Window_DragMove(object sender, System.Windows.Input.MouseButtonEventArgs e) { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); }
    }
}
