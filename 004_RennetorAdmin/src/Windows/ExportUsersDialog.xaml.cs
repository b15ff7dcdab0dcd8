/*
 * Lets the user pick which member columns to export and which separator to use. AllFields is a
 * fixed, shared list of MemberExportField entries, each pairing a header label with a function
 * that reads one value from a Member. The constructor turns every entry into a checked box in the
 * same order, and two flag-guarded handlers keep the all-fields box and the per-field boxes in
 * step. Confirm copies the checked fields and the separator into public properties and sets
 * DialogResult true; unlike the log export, there is no date range to check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Rennetor.Shared.Models;

namespace Rennetor.Admin.Windows
{
    /// <summary>
    /// One selectable field (column) of a member export: a spreadsheet header and
    /// a function that pulls the value out of a <see cref="Member"/>.
    /// </summary>
    public sealed class MemberExportField
    {
        public string Key { get; }
        public string Label { get; }
        /// <summary>
        /// Returns object? so one list can hold text, numbers, dates and flags, and the result may
        /// be null.
        /// </summary>
        public Func<Member, object?> Value { get; }

        public MemberExportField(string key, string label, Func<Member, object?> value)
        {
            Key = key; Label = label; Value = value;
        }
    }

    public partial class ExportUsersDialog : Window
    {
        /// <summary>Every exportable member column, in display order.</summary>
        public static readonly IReadOnlyList<MemberExportField> AllFields = new List<MemberExportField>
        {
            new("Username",       "Username",            m => m.Username),
            new("FullName",       "Full Name",           m => m.FullName),
            new("Phone",          "Phone",               m => m.Phone),
            new("Balance",        "Balance",             m => m.Balance),
            new("BonusBalance",   "Bonus Balance",       m => m.BonusBalance),
            new("TimeBalance",    "Time Balance",        m => m.TimeBalance),
            new("MaxDebt",        "Max Debt",            m => m.MaxDebt),
            new("TotalSpent",     "Total Spent",         m => m.TotalSpent),
            new("TotalMinutesUsed","Total Minutes Used", m => m.TotalMinutesUsed),
            new("UserGroupName",  "User Group",          m => m.UserGroupName),
            new("CreatedAt",      "Created At",          m => m.CreatedAt),
            new("LastLogin",      "Last Login",          m => m.LastLogin),
            new("BirthDate",      "Birth Date",          m => m.BirthDate),
            new("IsActive",       "Is Active",           m => m.IsActive),
            new("IsLocked",       "Is Locked",           m => m.IsLocked),
            new("IsGuest",        "Is Guest",            m => m.IsGuest),
            new("RulesAccepted",  "Rules Accepted",      m => m.RulesAccepted),
            new("Notes",          "Notes",               m => m.Notes),
            new("Outstanding",    "Outstanding (debt)",  m => m.Outstanding),
            new("HasOutstandingDebt", "Has Outstanding Debt", m => m.HasOutstandingDebt),
            new("LastLogoutTime", "Last Logout Time",    m => m.LastLogoutTime),
            new("LastLogoutDeviceName", "Last Logout Device", m => m.LastLogoutDeviceName),
        };

        /// <summary>
        /// Filled in AllFields order, because the boxes are created in that order and filtered
        /// without sorting. Stays empty until a confirm.
        /// </summary>
        public List<MemberExportField> SelectedFields { get; private set; } = new();
        public char Separator { get; private set; } = ',';

        private readonly List<CheckBox> _fieldBoxes = new();
        private bool _suppressAllToggle;

        /// <summary>
        /// Builds one box per AllFields entry, each starting checked, so by default all 22 columns
        /// are exported.
        /// </summary>
        public ExportUsersDialog()
        {
            InitializeComponent();

            // Build the per-field checkbox list so any future column added to
            // AllFields shows up here automatically.
            foreach (var field in AllFields)
            {
                // The Tag holds the field object itself, which the confirm handler casts back
                // instead of looking fields up by label.
                var box = new CheckBox
                {
                    Content    = field.Label,
                    IsChecked  = true,
                    Foreground = Brushes.White,
                    Margin     = new Thickness(0, 3, 0, 3),
                    Tag        = field
                };
                // Both events go to the same handler, so every check or uncheck refreshes the
                // all-fields box.
                box.Checked   += FieldBox_Toggled;
                box.Unchecked += FieldBox_Toggled;
                _fieldBoxes.Add(box);
                PanelFields.Children.Add(box);
            }
        }

        private void ChkAllFields_Toggled(object sender, RoutedEventArgs e)
        {
            // Returns early while FieldBox_Toggled is updating the all-fields box, so that update
            // does not overwrite the individual boxes. A null state counts as unchecked.
            if (_suppressAllToggle) return;
            bool check = ChkAllFields.IsChecked == true;
            // Each box whose state changes raises FieldBox_Toggled, which recomputes the
            // all-fields state while the flag is set.
            foreach (var b in _fieldBoxes) b.IsChecked = check;
        }

        private void FieldBox_Toggled(object sender, RoutedEventArgs e)
        {
            _suppressAllToggle = true;
            int count = _fieldBoxes.Count(b => b.IsChecked == true);
            // All checked gives true, none gives false, and a mix such as 5 of 22 gives null,
            // shown as indeterminate.
            ChkAllFields.IsChecked = count == _fieldBoxes.Count ? true : count == 0 ? false : null;
            _suppressAllToggle = false;
        }

        private char CurrentSeparator()
        {
            // Tab wins over semicolon, and comma is used when neither is checked.
            if (RbTab.IsChecked == true) return '\t';
            if (RbSemicolon.IsChecked == true) return ';';
            return ',';
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            // Reassigned on every confirm, so a rejected attempt leaves an empty list.
            SelectedFields = _fieldBoxes.Where(b => b.IsChecked == true)
                                        .Select(b => (MemberExportField)b.Tag).ToList();
            if (SelectedFields.Count == 0)
            {
                DarkMessageBox.Show("Select at least one field to export.", "Export Users",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Separator = CurrentSeparator();
            // Closes the modal window with a true result. SelectedFields and Separator are already
            // set at this point, so callers see the chosen values.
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
