/*
 * Code-behind for the debts screen: it triggers the view-model's first refresh once the control is
 * both visible and bound to a DebtsViewModel, then turns grid selection, double-clicks and per-row
 * button clicks into dialogs and view-model calls. Row buttons take their Member from their own
 * DataContext, while the multi-select buttons read the grid's SelectedItems. Services, other
 * view-models and the computer list come from the main window's MainViewModel, so several actions
 * quietly do nothing when it is absent. Debt transfer and time-credit write-off pass a permission
 * check before any prompt is shown.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Rennetor.Admin.ViewModels;
using Rennetor.Admin.Windows;
using Rennetor.Shared.Models;

namespace Rennetor.Admin.Views;

public partial class DebtsView : UserControl
{
    /// <summary>
    /// Set on the first load so later visibility or DataContext changes don't refresh again.
    /// </summary>
    private bool _loaded;

    public DebtsView()
    {
        InitializeComponent();
        // Initial load: react to first IsVisible (even if already visible when the DataContext
        // lands) and to DataContext arriving while visible - whichever happens last.
        IsVisibleChanged += (_, _) => TryInitLoad();
        DataContextChanged += (_, _) => TryInitLoad();
    }

    /// <summary>
    /// Resolved on each access, so it reflects the main window's current DataContext; null when
    /// there is no application, no main window or no MainViewModel.
    /// </summary>
    private MainViewModel? MainVm => Application.Current?.MainWindow?.DataContext as MainViewModel;

    /// <summary>
    /// Allows the action when no current employee is known, when the employee has full access, or
    /// when their permissions include the transfer key; both debt transfer and writing off time
    /// credit use this check.
    /// </summary>
    private bool CanTransferDebt()
    {
        var emp = MainVm?.AdminSvc?.CurrentEmployee;
        return emp == null || emp.IsFullAccess || PermissionKey.Has(emp.Permissions, "admin:transferdebt");
    }

    private void TryInitLoad()
    {
        // All three conditions must hold, so whichever event arrives last passes; _loaded is set
        // before executing so a re-entrant event can't start a second refresh.
        if (_loaded || !IsVisible || DataContext is not DebtsViewModel vm) return;
        _loaded = true;
        vm.RefreshCommand.Execute(null);
    }

    private void DebtorsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A click on one of the per-row action buttons shouldn't also open the
        // member's detail. Skip if the click bubbled from a Button in the tree.
        for (var d = e.OriginalSource as DependencyObject;
             d != null && d != DebtorsGrid;
             d = VisualTreeHelper.GetParent(d))
        {
            // The walk stops at the grid itself, so only Buttons between the clicked element and
            // the grid count.
            if (d is Button) return;
        }
        // Acts on the selected item rather than the clicked element, which is the row the first
        // click of the double-click selected.
        if (DebtorsGrid.SelectedItem is Member mem) OpenMemberDetail(mem);
    }

    private void DebtorsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var sel = DebtorsGrid.SelectedItems.Cast<Member>().ToList();
        // Multi-select actions need two or more rows; e.g. three selected with one owing enables
        // Dismiss and Pay, while three with none owing enables only Dismiss.
        bool multi = sel.Count >= 2;
        MultiSelectLabel.Text = multi ? $"{sel.Count} selected" : "Multi-select";
        BtnDismissSelected.IsEnabled = multi;
        BtnPaySelected.IsEnabled = multi && sel.Any(m => m.HasOutstandingDebt);

        // Focus the row's View button once a single row is selected.
        if (sel.Count == 1)
        {
            // Queued at Loaded priority so the row container and its template exist before the
            // search; a row with no generated container (for instance when virtualized) yields
            // null and is skipped.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                var container = DebtorsGrid.ItemContainerGenerator.ContainerFromItem(sel[0]);
                if (container != null)
                    FindTaggedButton(container as DataGridRow, "ViewBtn")?.Focus();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    /// <summary>Walk the visual tree depth-first for the first Button whose Tag == tag.</summary>
    private static Button? FindTaggedButton(DependencyObject? root, string tag)
    {
        if (root == null) return null;
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            // Tag must be a string equal to tag; a non-string Tag gives null and fails the
            // comparison. A child's descendants are searched before its later siblings.
            if (child is Button b && tag.Equals(b.Tag as string)) return b;
            var nested = FindTaggedButton(child, tag);
            if (nested != null) return nested;
        }
        return null;
    }

    private void ViewMember_Click(object sender, RoutedEventArgs e)
    {
        // The button inherits its row's Member as DataContext, so the clicked row is used even if
        // the grid selection is elsewhere.
        if ((sender as FrameworkElement)?.DataContext is Member mem) OpenMemberDetail(mem);
    }

    private void PayMember_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not Member mem) return;
        OpenPayWindow(new List<Member> { mem });
    }

    private async void TransferGuestDebt_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not Member guest) return;
        if (DataContext is not DebtsViewModel vm) return;
        if (!CanTransferDebt()) { AdminToast.Show("Permission denied.", isError: true); return; }

        // Everyone except the guest being transferred.
        var candidates = vm.AllMembers.Where(m => m.Id != guest.Id);

        // Where is deferred, so the candidate list is filtered when the picker enumerates it.
        var target = DarkMemberPickerBox.Show(
            $"Transfer all of {guest.Username}'s outstanding debt to which member?",
            "Transfer Debt",
            candidates);
        // Null means the picker was closed without a choice.
        if (target == null) return;

        // The guest is identified by Id and the target by Username.
        await vm.TransferGuestDebtAsync(guest.Id, target.Username);
    }

    private void MarkAsDone_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not Member mem) return;
        if (DataContext is not DebtsViewModel vm) return;
        // Rows without a resumable session or a recorded session id ignore the click with no
        // message; the permission check comes after, so those rows never show the denial toast.
        if (!mem.CanResumeSession || !mem.LastSessionId.HasValue) return;
        int sessionKey = mem.LastSessionId.Value;
        if (!CanTransferDebt()) { AdminToast.Show("Permission denied.", isError: true); return; }

        var result = DarkMessageBox.Show(
            $"Write off {mem.Username}'s unused Fixed Time credit? This can't be resumed afterward.",
            "Mark as Done", MessageBoxButton.YesNo, MessageBoxImage.None);
        if (result != MessageBoxResult.Yes) return;

        // The write-off task is started but not awaited, so the handler returns immediately.
        _ = vm.ResolveTimeCreditAsync(sessionKey);
    }

    private async void ContinueSession_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not Member mem) return;
        if (DataContext is not DebtsViewModel vm) return;
        if (!mem.CanResumeSession || !mem.LastSessionId.HasValue) return;
        int sessionKey = mem.LastSessionId.Value;

        var main = MainVm;
        if (main == null) return;

        // Default to the PC the paused session originally ran on. If that device
        // is missing or not free, fall back to a manual prompt so the admin can
        // enter another device number.
        int targetNumber = mem.LastSessionComputerNumber;
        var original = main.DashboardVM.Computers.FirstOrDefault(c => c.Number == targetNumber);
        // A device number with no matching computer is treated the same as a busy one.
        bool originalFree = original != null && original.IsFree;

        if (!originalFree)
        {
            string input = DarkInputBox.Show(
                $"PC-{targetNumber:D2} is not free. Enter a free device number to resume {mem.Username}'s remaining time on:",
                "Continue Session", "", false);
            // Blank, cancelled or non-numeric input aborts; the typed number is not checked here
            // against the computer list.
            if (string.IsNullOrWhiteSpace(input) || !int.TryParse(input.Trim(), out int newNumber))
                return;
            targetNumber = newNumber;
        }

        await vm.ContinueSessionAsync(sessionKey, targetNumber);
    }

    private void DismissSelected_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not DebtsViewModel vm) return;
        var sel = DebtorsGrid.SelectedItems.Cast<Member>().ToList();
        // Each selected member is dismissed one at a time through the same command as a single
        // dismissal.
        foreach (var m in sel) vm.DismissCommand.Execute(m);
    }

    private void PaySelected_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not DebtsViewModel vm) return;
        var sel = DebtorsGrid.SelectedItems.Cast<Member>().ToList();

        // Dismiss selected members without outstanding debt - they have nothing to pay.
        foreach (var m in sel.Where(m => !m.HasOutstandingDebt))
            vm.DismissCommand.Execute(m);

        var payable = sel.Where(m => m.HasOutstandingDebt).ToList();
        // When nobody selected owes anything, only the dismissals happen.
        if (payable.Count == 0) return;

        OpenPayWindow(payable);
    }

    /// <summary>
    /// Open the shared pay window as a dialog with the given debtor members.
    /// </summary>
    private void OpenPayWindow(List<Member> members)
    {
        var main = MainVm;
        if (main == null) return;

        // Owner keeps the dialog above the hosting window; ShowDialog blocks until the window
        // closes.
        var win = new PayMembersWindow(members, main) { Owner = Window.GetWindow(this) };
        win.ShowDialog();
    }

    private void OpenMemberDetail(Member member)
    {
        var main = MainVm;
        if (main == null) return;

        // Passes lookup lists from the members and dashboard view-models along with the admin and
        // cache services.
        MemberDetailWindow.OpenSingle(
            member,
            main.AdminSvc,
            main.MembersVM.UserGroups,
            main.MembersVM.TopUpPaymentMethods,
            main.DashboardVM.TimeCreditAutoPresets,
            Window.GetWindow(this),
            main.CacheSvc);
    }
}
