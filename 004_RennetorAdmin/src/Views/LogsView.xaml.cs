/*
 * Code-behind for the activity log screen: it loads once when visible and bound to a
 * LogsViewModel, shows one log's details in a dialog on double-click, hands column-header sorting
 * to the view-model, and copies selected rows to the clipboard as tab-separated text. The copy
 * button, context-menu item and Copy command all share one routine. Money in the dialog and in
 * copied rows is formatted with the view-model's currency code, falling back to "IRT" when there
 * is none.
 */
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Rennetor.Admin.ViewModels;
using Rennetor.Shared.Models;

namespace Rennetor.Admin.Views;

public partial class LogsView : UserControl
{
    /// <summary>
    /// Set on the first load so later visibility or DataContext changes don't refresh again.
    /// </summary>
    private bool _loaded;

    public LogsView()
    {
        InitializeComponent();
        // Initial load: react to first IsVisible (even if already visible when the DataContext
        // lands) and to DataContext arriving while visible - whichever happens last.
        IsVisibleChanged += (_, _) => TryInitLoad();
        DataContextChanged += (_, _) => TryInitLoad();
    }

    private void TryInitLoad()
    {
        // Whichever of the two events arrives last passes this check; _loaded is set before
        // executing so only one refresh is issued.
        if (_loaded || !IsVisible || DataContext is not LogsViewModel vm) return;
        _loaded = true;
        vm.RefreshCommand.Execute(null);
    }

    /// <summary>Show the double-clicked row's full details in a dark dialog.</summary>
    private void LogGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Uses the grid's selected item, which the first click of the double-click selected.
        if (LogGrid.SelectedItem is not ActivityLog log) return;

        var sb = new StringBuilder();
        sb.AppendLine($"ID:         {log.Id}");
        sb.AppendLine($"Time:       {CalendarHelper.Format(log.DateTime, "fulls")}");
        sb.AppendLine($"Type:       {log.LogType}");
        // Zero or negative numbers mean no PC; numbers are zero-padded to two digits, e.g. 7
        // becomes PC-07.
        if (log.ComputerNumber > 0) sb.AppendLine($"PC:         PC-{log.ComputerNumber:D2}");
        if (!string.IsNullOrEmpty(log.EmployeeName)) sb.AppendLine($"Employee:   {log.EmployeeName}");
        if (!string.IsNullOrEmpty(log.MemberUsername)) sb.AppendLine($"Member:     {log.MemberUsername}");
        sb.AppendLine($"Action:     {log.Action}");
        if (!string.IsNullOrEmpty(log.Details)) sb.AppendLine($"Details:    {log.Details}");
        // For financial logs the note is printed as the Payment line instead, so it appears only
        // once.
        bool sustain = log.IsFinancial && !string.IsNullOrEmpty(log.Note);
        if (!string.IsNullOrEmpty(log.Note) && !sustain) sb.AppendLine($"Note:       {log.Note}");
        if (log.IsFinancial)
        {
            string cur = (DataContext as LogsViewModel)?.CurrentCurrencyCode ?? "IRT";
            sb.AppendLine($"Cost:       {Rennetor.Shared.Helpers.MoneyFormatter.Format(log.Cost, cur)}");
            // A missing balance is shown as 0.
            sb.AppendLine($"Balance:    {Rennetor.Shared.Helpers.MoneyFormatter.Format(log.UserBalance ?? 0, cur)}");
            // The note wins over PaymentMethod; e.g. a financial log with an empty note and a
            // PaymentMethod set prints the enum name.
            string? payment = !string.IsNullOrEmpty(log.Note)
                ? log.Note
                : log.PaymentMethod.HasValue ? log.PaymentMethod.Value.ToString() : null;
            if (!string.IsNullOrEmpty(payment)) sb.AppendLine($"Payment:    {payment}");
            sb.AppendLine($"Status:     {(log.IsPaid ? "Paid" : "Pay Later")}");
            if (log.IsPaid)
            {
                // Paid At is printed only when the log is paid and a paid time is recorded.
                if (log.PaidDateTime.HasValue)
                    sb.AppendLine($"Paid At:    {CalendarHelper.Format(log.PaidDateTime.Value, "fulls")}");
            }
        }
        DarkMessageBox.Show(sb.ToString(), $"Log #{log.Id} Details",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void CopyBtn_Click(object sender, RoutedEventArgs e) => CopySelectedLogs();
    private void CopyMenu_Click(object sender, RoutedEventArgs e) => CopySelectedLogs();
    private void Copy_Executed(object sender, ExecutedRoutedEventArgs e) => CopySelectedLogs();

    /// <summary>
    /// Intercept header clicks so sorting is done by the view-model. We cancel WPF's
    /// default in-memory sort, update the sort direction ourselves, then hand the
    /// sort to the view-model.
    /// </summary>
    private void LogGrid_Sorting(object sender, DataGridSortingEventArgs e)
    {
        if (DataContext is not LogsViewModel vm) return;

        var column = e.Column;
        string sortKey = column.SortMemberPath;
        // Columns without a SortMemberPath are marked handled so WPF doesn't sort them and the
        // view-model isn't asked.
        if (string.IsNullOrEmpty(sortKey)) { e.Handled = true; return; }

        // Ascending -> descending; anything else -> ascending.
        var next = column.SortDirection == ListSortDirection.Ascending
            ? ListSortDirection.Descending
            : ListSortDirection.Ascending;

        // Clearing every column first leaves a sort arrow on the clicked column only.
        foreach (var col in LogGrid.Columns) col.SortDirection = null;
        column.SortDirection = next;

        vm.SetSort(sortKey, next);
        // Handled stops WPF's own sort of the loaded rows, leaving ordering to the view-model.
        e.Handled = true;
    }

    private void CopySelectedLogs()
    {
        // Newest first, whatever the grid's order or the order the rows were selected in.
        var rows = LogGrid.SelectedItems.OfType<ActivityLog>().OrderByDescending(l => l.DateTime).ToList();
        if (rows.Count == 0) return;

        // Use the admin's configured currency for the Cost column so copied
        // rows match what's shown on screen.
        string cur = (DataContext as LogsViewModel)?.CurrentCurrencyCode ?? "IRT";

        var sb = new StringBuilder();
        // Header order matches the order of the values joined for each row below.
        sb.AppendLine("Time\tType\tPC\tEmployee\tMember\tAction\tDetails\tCost");
        foreach (var l in rows)
        {
            string pc = l.ComputerNumber > 0 ? $"PC-{l.ComputerNumber:D2}" : "";
            // Non-financial rows leave the Cost cell empty.
            string cost = l.IsFinancial ? Rennetor.Shared.Helpers.MoneyFormatter.Format(l.Cost, cur) : "";
            sb.AppendLine(string.Join("\t",
                CalendarHelper.Format(l.DateTime, "fulls"),
                l.LogType,
                pc,
                Clean(l.EmployeeName),
                Clean(l.MemberUsername),
                Clean(l.Action),
                Clean(l.Details),
                cost));
        }
        // Clipboard failures are swallowed: nothing is copied and no message is shown.
        try { Clipboard.SetText(sb.ToString()); } catch { /* clipboard busy - ignore */ }
    }

    /// <summary>Flatten a cell value so tab/newline can't break the row layout.</summary>
    private static string Clean(string? s) =>
        string.IsNullOrEmpty(s) ? "" : s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
}
