/*
 * Collects the options for a log export in a modal window: a date range, a set of LogType values
 * and a field separator. The constructor fills a panel with one checked box for each LogType
 * value. Two handlers keep the all-types box and the per-type boxes in step, using a flag so that
 * one does not undo the other. On confirm the inputs are validated and copied into the public
 * properties before DialogResult is set true, so callers should read those properties only after a
 * true result.
 */
using Rennetor.Shared.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Rennetor.Admin.Windows
{
    public partial class ExportLogsDialog : Window
    {
        /// <summary>
        /// Both dates hold midnight values taken from the pickers. They keep their defaults until a
        /// confirm succeeds.
        /// </summary>
        public DateTime DateFrom { get; private set; }
        public DateTime DateTo { get; private set; }
        public HashSet<LogType> SelectedTypes { get; private set; } = new();
        public char Separator { get; private set; } = ',';

        private readonly List<CheckBox> _typeBoxes = new();
        private bool _suppressAllToggle;

        /// <summary>
        /// Defaults the range to the last 30 days, with To = today and From = today minus 30 days,
        /// so both pickers start filled.
        /// </summary>
        public ExportLogsDialog()
        {
            InitializeComponent();
            DpTo.SelectedDate = DateTime.Today;
            DpFrom.SelectedDate = DateTime.Today.AddDays(-30);

            // Build the per-type checkbox list from the LogType enum so any
            // new log source added later shows up here automatically.
            foreach (LogType type in Enum.GetValues(typeof(LogType)))
            {
                // Each box starts checked, so by default every type is exported. Its Tag carries
                // the enum value, which the confirm handler casts back.
                var box = new CheckBox
                {
                    Content    = type.ToString(),
                    IsChecked  = true,
                    Foreground = Brushes.White,
                    Margin     = new Thickness(0, 3, 0, 3),
                    Tag        = type
                };
                box.Checked   += TypeBox_Toggled;
                box.Unchecked += TypeBox_Toggled;
                _typeBoxes.Add(box);
                PanelTypes.Children.Add(box);
            }
        }

        private void ChkAllTypes_Toggled(object sender, RoutedEventArgs e)
        {
            // Set while TypeBox_Toggled updates the all-types box, so that update is not pushed
            // back onto every type box.
            if (_suppressAllToggle) return;
            // A null (indeterminate) state counts as unchecked here.
            bool check = ChkAllTypes.IsChecked == true;
            foreach (var b in _typeBoxes) b.IsChecked = check;
        }

        private void TypeBox_Toggled(object sender, RoutedEventArgs e)
        {
            _suppressAllToggle = true;
            // Gives a three-way result: all checked gives true, none gives false, and a mix such
            // as 3 of 5 gives null, shown as indeterminate.
            int count = _typeBoxes.Count(b => b.IsChecked == true);
            ChkAllTypes.IsChecked = count == _typeBoxes.Count ? true : count == 0 ? false : null;
            _suppressAllToggle = false;
        }

        private char CurrentSeparator()
        {
            // Tab takes precedence over semicolon, and with neither option checked the separator
            // falls back to a comma.
            if (RbTab.IsChecked == true) return '\t';
            if (RbSemicolon.IsChecked == true) return ';';
            return ',';
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            if (DpFrom.SelectedDate == null || DpTo.SelectedDate == null)
            {
                DarkMessageBox.Show("Please pick both a From and To date.", "Export Activity Logs",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Only the date parts are compared, so the same day in both pickers is accepted.
            if (DpFrom.SelectedDate.Value.Date > DpTo.SelectedDate.Value.Date)
            {
                DarkMessageBox.Show("The From date must be on or before the To date.", "Export Activity Logs",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Assigned before the empty check, so a rejected confirm leaves SelectedTypes as an
            // empty set.
            SelectedTypes = _typeBoxes.Where(b => b.IsChecked == true)
                                      .Select(b => (LogType)b.Tag).ToHashSet();
            if (SelectedTypes.Count == 0)
            {
                DarkMessageBox.Show("Select at least one log type to export.", "Export Activity Logs",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DateFrom  = DpFrom.SelectedDate.Value.Date;
            DateTo    = DpTo.SelectedDate.Value.Date;
            Separator = CurrentSeparator();
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            DialogResult = true;
        }

        // Cancel the whole export: close (Esc) + Cancel button.
        private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) DialogResult = false;
        }
    }
}
