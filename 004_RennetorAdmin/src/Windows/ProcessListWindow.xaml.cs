/*
 * Lists process names reported by one remote computer, either for checking or as a task manager
 * that can kill processes. Load replaces the full sorted list and re-applies the search filter.
 * Refresh shows a placeholder and sends a TASKLIST or VERIFY command through AdminService, so the
 * real list must arrive through a later Load call.
 */
using Rennetor.Admin.Services;
using System.Windows;
using System.Windows.Controls;

namespace Rennetor.Admin.Windows
{
    public partial class ProcessListWindow : Window
    {
        private readonly AdminService _svc;
        private readonly int          _computerNumber;
        /// <summary>
        /// The unfiltered, sorted list; every filter pass starts from it.
        /// </summary>
        private List<string>          _allProcesses = new();

        public bool IsTaskManagerMode { get; }
        public int  ComputerNumber    => _computerNumber;

        public ProcessListWindow(int computerNumber, List<string> processes, AdminService svc,
                                  bool isTaskManager = false)
        {
            InitializeComponent();
            _svc              = svc;
            _computerNumber   = computerNumber;
            IsTaskManagerMode = isTaskManager;

            Title = isTaskManager
                ? $"Task Manager — PC-{computerNumber:D2}"
                : $"Verify Programs — PC-{computerNumber:D2}";
            TitleLabel.Text = Title;

            // Show Kill only in task manager mode
            KillBtn.Visibility = isTaskManager ? Visibility.Visible : Visibility.Collapsed;

            // Kill is enabled only while a row is selected.
            ProcessList.SelectionChanged += (_, _) =>
                KillBtn.IsEnabled = ProcessList.SelectedItem != null;

            Load(processes);
        }

        public void Load(List<string> processes)
        {
            // CountLabel shows the total count, not the number of filtered rows.
            _allProcesses = processes.OrderBy(p => p).ToList();
            CountLabel.Text = $"{_allProcesses.Count} processes";
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            var filter = SearchBox.Text.Trim();
            // A case-insensitive substring match; a blank filter shows everything.
            var filtered = string.IsNullOrWhiteSpace(filter)
                ? _allProcesses
                : _allProcesses.Where(p =>
                    p.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
            ProcessList.ItemsSource = filtered;
        }

        private void Search_Changed(object sender, TextChangedEventArgs e) => ApplyFilter();

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            Load(new List<string> { "Requesting…" });
            // Fire-and-forget: the task is not awaited, so its result and exceptions are not
            // observed here.
            _ = _svc.SendCommandAsync(_computerNumber,
                IsTaskManagerMode ? "TASKLIST" : "VERIFY");
        }

        private void Kill_Click(object sender, RoutedEventArgs e)
        {
            if (ProcessList.SelectedItem is not string processName) return;
            var confirm = DarkMessageBox.Show(
                $"Kill all '{processName}' processes on PC-{_computerNumber:D2}?",
                "Confirm Kill", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.OK) return;
            // The command is KILL:: followed by the selected name, sent only after the user
            // confirms.
            _ = _svc.SendCommandAsync(_computerNumber, $"KILL::{processName}");
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
