/*
 * Requests a leaderboard report from AdminService for a date range, optionally limited to one
 * game, and shows the ranked rows it returns. Requests are sent without awaiting; results arrive
 * through the service's LeaderboardReportReceived event and are applied on the UI thread, which
 * also rebuilds the game list from the payload. Each date has two pickers, one shown for the
 * "Solar" calendar and one otherwise, with CalendarHelper deciding which is visible and the Set
 * methods writing both. The window opens with a report for the last seven days and drops its event
 * subscriptions when it closes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Rennetor.Admin.Services;
using Rennetor.Shared.Models;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace Rennetor.Admin.Windows
{
    public partial class LeaderboardReportWindow : Window
    {
        private readonly AdminService _svc;
        /// <summary>
        /// Placed first in the game list with Id -1; a request translates that id to no game
        /// filter.
        /// </summary>
        private static readonly LeaderboardGame AllGamesOption = new() { Id = -1, Name = "All Games" };

        public ObservableCollection<LeaderboardRow> Rows { get; } = new();

        public LeaderboardReportWindow(AdminService svc)
        {
            InitializeComponent();
            _svc = svc;
            ResultsGrid.ItemsSource = Rows;
            ApplyCalendarVisibility(CalendarHelper.Current);
            // CalendarHelper's event is static, so the handler is removed on Closed to stop a
            // closed window reacting to calendar changes.
            CalendarHelper.CalendarChanged += OnCalendarChanged;
            Closed += (_, _) =>
            {
                CalendarHelper.CalendarChanged -= OnCalendarChanged;
            };

            DateTime today = DateTime.Today;
            DateTime weekAgo = today.AddDays(-7);
            SetFromDate(weekAgo);
            SetToDate(today);

            _svc.LeaderboardReportReceived += OnReport;
            // The upper date sent is one day past the shown end date, matching BtnGenerate_Click:
            // with today the 10th, the pickers show the 3rd to the 10th and the request carries
            // the 3rd and the 11th.
            _svc.GetLeaderboardReportAsync(weekAgo, today.AddDays(1));
        }

        private void OnCalendarChanged(string cal)
        {
            // Marshals onto this window's dispatcher because the pickers may only be touched from
            // the UI thread.
            Dispatcher.Invoke(() =>
            {
                ApplyCalendarVisibility(cal);
            });
        }

        private void ApplyCalendarVisibility(string cal)
        {
            bool isSolar = cal == "Solar";
            // Reads the dates through whichever picker CalendarHelper.Current points at, then
            // writes them back to both pickers so the newly visible one shows the same dates.
            var fromDate = GetFromDate();
            var toDate = GetToDate();

            FromDatePicker.Visibility = isSolar ? Visibility.Collapsed : Visibility.Visible;
            PdpFromDate.Visibility    = isSolar ? Visibility.Visible  : Visibility.Collapsed;

            ToDatePicker.Visibility = isSolar ? Visibility.Collapsed : Visibility.Visible;
            PdpToDate.Visibility    = isSolar ? Visibility.Visible   : Visibility.Collapsed;

            if (fromDate.HasValue)
                SetFromDate(fromDate.Value);
            if (toDate.HasValue)
                SetToDate(toDate.Value);
        }

        private DateTime? GetFromDate() =>
            CalendarHelper.Current != "Solar" ? FromDatePicker.SelectedDate : PdpFromDate.SelectedDate;

        private DateTime? GetToDate() =>
            CalendarHelper.Current != "Solar" ? ToDatePicker.SelectedDate : PdpToDate.SelectedDate;

        /// <summary>
        /// Writing both pickers keeps them in step, so switching calendar never reveals an outdated
        /// date.
        /// </summary>
        private void SetFromDate(DateTime date)
        {
            FromDatePicker.SelectedDate = date;
            PdpFromDate.SelectedDate    = date;
        }

        private void SetToDate(DateTime date)
        {
            ToDatePicker.SelectedDate = date;
            PdpToDate.SelectedDate    = date;
        }

        private void OnReport(LeaderboardPayload payload)
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                // Remembers the chosen game before the list is rebuilt; if that game is absent
                // from the new payload the combo falls back to All Games.
                var selectedGameId = (GameCombo.SelectedItem as LeaderboardGame)?.Id;

                // Clearing ItemsSource first makes the combo drop its old items before the new
                // list is assigned.
                GameCombo.ItemsSource = null;
                var options = new System.Collections.Generic.List<LeaderboardGame> { AllGamesOption };
                options.AddRange(payload.Games);
                GameCombo.ItemsSource = options;
                GameCombo.SelectedItem = options.FirstOrDefault(g => g.Id == selectedGameId) ?? AllGamesOption;

                Rows.Clear();
                foreach (var e in payload.Entries)
                {
                    // Hours come from TotalHours, so they are not wrapped at 24: 90061 seconds
                    // shows as 25:01:01.
                    var ts = TimeSpan.FromSeconds(e.TotalSeconds);
                    Rows.Add(new LeaderboardRow
                    {
                        Rank        = e.Rank,
                        DisplayName = e.DisplayName,
                        TimeDisplay = $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}"
                    });
                }
            });
        }

        private void BtnGenerate_Click(object sender, RoutedEventArgs e)
        {
            DateTime? from = GetFromDate();
            DateTime? to   = GetToDate();
            // Nothing is requested while either date is empty.
            if (!from.HasValue || !to.HasValue) return;

            var selectedGameId = (GameCombo.SelectedItem as LeaderboardGame)?.Id;
            // Both an empty selection and the All Games sentinel (-1) send a null game id.
            int? gameId = selectedGameId is null or -1 ? null : selectedGameId;
            _svc.GetLeaderboardReportAsync(from.Value, to.Value.AddDays(1), gameId);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private void Window_DragMove(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        /// <summary>
        /// Detaches from the service event so later reports no longer reach this window, then
        /// returns focus to the owner.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _svc.LeaderboardReportReceived -= OnReport;
            Owner?.Activate();
            base.OnClosed(e);
        }
    }

    public class LeaderboardRow
    {
        public int    Rank        { get; set; }
        public string DisplayName { get; set; } = "";
        public string TimeDisplay { get; set; } = "";
    }
}
