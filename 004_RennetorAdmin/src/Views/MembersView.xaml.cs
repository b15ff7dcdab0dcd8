/*
 * Code-behind for a WPF members grid that keeps one PropertyChanged subscription to its
 * MembersViewModel, moving it when DataContext changes, dropping it on Unloaded and restoring it
 * on Loaded. That subscription keeps the TotalSpent column visibility in line with
 * CanViewTotalSpent and clears the PasswordBox when the view model empties NewPassword. Grid,
 * filter, sort and context-menu events are forwarded either to the view model or to the admin and
 * cache services found on the main window's MainViewModel, with input and message boxes used for
 * prompts. Preview text handlers limit typed characters to digits, one decimal point, or phone
 * characters.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using Rennetor.Admin.ViewModels;
using Rennetor.Admin.Windows;

namespace Rennetor.Admin.Views
{
    public partial class MembersView : UserControl
    {
        /// <summary>
        /// The view model currently subscribed to, or null when none is; DetachVm resets it to null
        /// so Loaded can tell whether a new subscription is needed.
        /// </summary>
        private MembersViewModel? _subscribedVm;

        public MembersView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            // The view model's event holds a delegate to this view, so detaching on unload stops a
            // view model that outlives the view from keeping it referenced and updating it.
            Unloaded += (_, _) => DetachVm();
            // Loaded restores the subscription when the view comes back with the same DataContext.
            Loaded += (_, _) =>
            {
                // The null check keeps a second handler from being added when DataContextChanged
                // has already subscribed before Loaded fires.
                if (_subscribedVm == null && DataContext is MembersViewModel vm)
                {
                    _subscribedVm = vm;
                    vm.PropertyChanged += OnVmPropertyChanged;
                    SyncTotalSpentColumn();
                }
            };

            // Right-click selects the row before the context menu opens, so the menu acts on that row.
            MembersGrid.PreviewMouseRightButtonDown += (s, e) =>
            {
                // ContainerFromElement walks up from the clicked element to its row; clicks on
                // headers or empty space give null and leave the selection unchanged.
                var row = ItemsControl.ContainerFromElement(MembersGrid, e.OriginalSource as DependencyObject) as DataGridRow;
                if (row != null) row.IsSelected = true;
            };
        }

        private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaching first means switching view models never leaves the previous one still
            // raising events into this view.
            DetachVm();
            if (DataContext is MembersViewModel vm)
            {
                _subscribedVm = vm;
                vm.PropertyChanged += OnVmPropertyChanged;
            }
            // Runs even when the new DataContext is not a MembersViewModel; SyncTotalSpentColumn
            // then returns early and the column keeps its last visibility.
            SyncTotalSpentColumn();
        }

        private void DetachVm()
        {
            if (_subscribedVm != null)
            {
                _subscribedVm.PropertyChanged -= OnVmPropertyChanged;
                _subscribedVm = null;
            }
        }

        private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Uses the sender rather than DataContext, so the update reflects the view model that
            // actually raised the event.
            if (sender is not MembersViewModel vm) return;
            if (e.PropertyName == nameof(MembersViewModel.CanViewTotalSpent))
            {
                // WPF column Visibility doesn't follow CanViewTotalSpent — update explicitly
                // whenever the property changes.
                ApplyColumnVisibility(vm);
            }
            else if (e.PropertyName == nameof(MembersViewModel.NewPassword))
            {
                // PasswordBox.Password isn't bindable — when the VM clears it after a reset,
                // sync the visible dots back so the field doesn't keep showing the old value.
                if (vm.NewPassword == "" && NewPasswordBox.Password != "")
                    NewPasswordBox.Password = "";
            }
        }

        /// <summary>
        /// Pairs with the NewPassword branch of OnVmPropertyChanged: clearing the box there raises
        /// this handler, which writes "" back, and that branch's non-empty check stops the loop
        /// after one pass.
        /// </summary>
        private void NewPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is MembersViewModel vm)
                vm.NewPassword = NewPasswordBox.Password;
        }

        private void SyncTotalSpentColumn()
        {
            if (DataContext is not MembersViewModel vm) return;
            ApplyColumnVisibility(vm);
        }

        private void ApplyColumnVisibility(MembersViewModel vm)
        {
            TotalSpentColumn.Visibility = vm.CanViewTotalSpent ? Visibility.Visible : Visibility.Collapsed;
        }

        private void DaysFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is not MembersViewModel vm) return;
            if (sender is ComboBox cb && cb.SelectedItem is ComboBoxItem item)
            {
                // The day count comes from the item's Tag, so an item tagged "30" sets FilterDays
                // to 30; a missing or non-integer Tag leaves the filter unchanged.
                if (int.TryParse(item.Tag?.ToString(), out int days))
                    vm.FilterDays = days;
            }
        }

        private void Members_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is not MembersViewModel vm) return;
            if (vm.SelectedMember == null) return;
            // Services are reached through the main window's DataContext; if that is not a
            // MainViewModel the double-click does nothing.
            var mainVm = Application.Current?.MainWindow?.DataContext as MainViewModel;
            if (mainVm == null) return;

            MemberDetailWindow.OpenSingle(
                vm.SelectedMember, mainVm.AdminSvc, vm.UserGroups, vm.TopUpPaymentMethods, mainVm.DashboardVM.TimeCreditAutoPresets, Window.GetWindow(this), mainVm.CacheSvc);
        }

        private async void MemberCtx_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MembersViewModel vm) return;
            if (vm.SelectedMember == null) return;

            // Menu items are told apart by their x:Name; a name matching no case falls through the
            // switch with no effect.
            string tag = (sender as FrameworkElement)?.Name ?? "";
            switch (tag)
            {
                // Lock and Unlock both run the same toggle command, so the state check makes each
                // item act only in its own direction and otherwise shows a toast.
                case "MCtxUnlock":
                    if (!vm.SelectedMember.IsLocked) AdminToast.Show("Account is not locked.");
                    else vm.ToggleLockCommand.Execute(null);
                    break;
                case "MCtxLock":
                    if (vm.SelectedMember.IsLocked) AdminToast.Show("Account is already locked.");
                    else vm.ToggleLockCommand.Execute(null);
                    break;
                case "MCtxResetPwd":
                    if (!vm.CanResetPassword) { AdminToast.Show("Permission denied.", true); break; }
                    vm.ResetPasswordCommand.Execute(null);
                    break;
                case "MCtxDetails":
                    var mainVm2 = Application.Current?.MainWindow?.DataContext as MainViewModel;
                    if (mainVm2 == null) break;
                    MemberDetailWindow.OpenSingle(
                        vm.SelectedMember, mainVm2.AdminSvc, vm.UserGroups, vm.TopUpPaymentMethods, mainVm2.DashboardVM.TimeCreditAutoPresets, Window.GetWindow(this), mainVm2.CacheSvc);
                    break;
                case "MCtxAddTime":
                    var mainVmT = Application.Current?.MainWindow?.DataContext as MainViewModel;
                    if (mainVmT == null) break;
                    // Time credit is added only when ShowDialog returns true; false or null adds
                    // nothing, and the dialog's Amount, IsPaid and Notes are passed as entered.
                    var timeWin = new AddTimeCreditWindow(new(), mainVmT.AdminSvc.CurrentCurrencyCode)
                    {
                        Owner = Window.GetWindow(this)
                    };
                    if (timeWin.ShowDialog() == true)
                        await mainVmT.AdminSvc.AddTimeCreditAsync(vm.SelectedMember.Id, timeWin.Amount, timeWin.IsPaid, timeWin.Notes);
                    break;
                case "MCtxAddMoney":
                    var mainVm = Application.Current?.MainWindow?.DataContext as MainViewModel;
                    if (mainVm == null) break;
                    // The copy fixes the order that the numbered prompt shows, so the user's
                    // 1-based choice maps to methods[choice - 1]; with three methods, "2" picks
                    // methods[1] while "0" or "4" quietly ends the action.
                    var methods = new System.Collections.Generic.List<Rennetor.Shared.Models.PaymentMethod>(vm.TopUpPaymentMethods);
                    if (methods.Count == 0) { AdminToast.Show("No payment methods available.", true); break; }
                    var methodChoice = DarkInputBox.Show(
                        $"Select payment method number:\n{string.Join("\n", System.Linq.Enumerable.Select(methods, (m, i) => $"{i + 1}. {m.DisplayLabel}"))}",
                        "Add Money", "1");
                    if (!int.TryParse(methodChoice, out int mIdx) || mIdx < 1 || mIdx > methods.Count) break;
                    var selectedMethod = methods[mIdx - 1];
                    var amtInput = DarkInputBox.Show($"Amount to add ({mainVm.AdminSvc.CurrentCurrencyCode}):", "Add Money", "10000");
                    // Input that does not parse as a decimal, or is zero or negative, ends the
                    // action without a message.
                    if (!decimal.TryParse(amtInput, out decimal a) || a <= 0) break;
                    await mainVm.AdminSvc.AddBalanceAsync(vm.SelectedMember.Id, a, selectedMethod.Id);
                    break;
                case "MCtxAddProduct":
                    var mainVmP = Application.Current?.MainWindow?.DataContext as MainViewModel;
                    if (mainVmP == null) break;
                    // When the product list is empty a fetch is made through the cache service,
                    // and the second check decides on whatever DashboardVM.Products holds
                    // afterwards.
                    if (mainVmP.DashboardVM.Products.Count == 0)
                        await mainVmP.CacheSvc.Products.GetAsync();
                    if (mainVmP.DashboardVM.Products.Count == 0)
                    {
                        AdminToast.Show("No products found. Add products in the Settings tab first.", true);
                        break;
                    }
                    // Only active products are offered and numbered; if every product is inactive
                    // the list is empty and any choice fails the range check, ending the action
                    // silently.
                    var prodList = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(mainVmP.DashboardVM.Products, p => p.IsActive));
                    var prodNames = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(prodList, p => $"{p.Name} ({Rennetor.Shared.Helpers.MoneyFormatter.Format(p.Price, mainVmP.AdminSvc.CurrentCurrencyCode)})"));
                    var prodChoice = DarkInputBox.Show(
                        $"Enter product number:\n{string.Join("\n", System.Linq.Enumerable.Select(prodNames, (n, i) => $"{i + 1}. {n}"))}",
                        "Add Product", "1");
                    if (!int.TryParse(prodChoice, out int pIdx) || pIdx < 1 || pIdx > prodList.Count) break;
                    var selProd = prodList[pIdx - 1];
                    var qtyInput = DarkInputBox.Show($"Quantity:", "Add Product", "1");
                    if (!int.TryParse(qtyInput, out int qty) || qty <= 0) break;
                    // The total is only shown in the confirmation; for a price of 5000 and
                    // quantity 3 it reads 15000, and the service is passed the product and
                    // quantity, not this figure.
                    var totalCost = selProd.Price * qty;
                    var confirm = DarkMessageBox.Show(
                        $"Add {qty}x {selProd.Name} = {Rennetor.Shared.Helpers.MoneyFormatter.Format(totalCost, mainVmP.AdminSvc.CurrentCurrencyCode)}\nDeduct from '{vm.SelectedMember.FullName}' balance?",
                        "Confirm", MessageBoxButton.YesNoCancel);
                    // Yes passes true, matching the prompt's balance deduction, No passes false,
                    // and Cancel adds no charge.
                    if (confirm == MessageBoxResult.Cancel) break;
                    if (confirm == MessageBoxResult.Yes)
                        await mainVmP.AdminSvc.AddProductChargeToMemberAsync(vm.SelectedMember.Id, selProd.Id, qty, true);
                    else
                        await mainVmP.AdminSvc.AddProductChargeToMemberAsync(vm.SelectedMember.Id, selProd.Id, qty, false);
                    break;
                case "MCtxDelete":
                    vm.DeleteMemberCommand.Execute(null);
                    break;
            }
        }

        private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var rows = MembersGrid.SelectedItems.Cast<Rennetor.Shared.Models.Member>().ToList();
            // The bulk buttons need at least two selected rows plus at least one member in the
            // matching state; with three selected of which one is locked, both buttons are
            // enabled.
            bool isMulti = rows.Count >= 2;
            MultiSelectLabel.Text = isMulti ? $"{rows.Count} selected" : "Multi-select";
            BtnLockSelected.IsEnabled = isMulti && rows.Any(m => !m.IsLocked);
            BtnUnlockSelected.IsEnabled = isMulti && rows.Any(m => m.IsLocked);
        }

        private async void LockSelected_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MembersViewModel vm) return;
            // Only unlocked members are targeted, so the count in the prompt is the number
            // actually changed.
            var targets = MembersGrid.SelectedItems.Cast<Rennetor.Shared.Models.Member>().Where(m => !m.IsLocked).ToList();
            if (targets.Count == 0) return;
            var confirm = DarkMessageBox.Show($"Do you want to Lock {targets.Count} Users?", "Lock Users",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;
            await vm.SetMembersLockedAsync(targets, true);
        }

        private async void UnlockSelected_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MembersViewModel vm) return;
            var targets = MembersGrid.SelectedItems.Cast<Rennetor.Shared.Models.Member>().Where(m => m.IsLocked).ToList();
            if (targets.Count == 0) return;
            var confirm = DarkMessageBox.Show($"Do you want to Unlock {targets.Count} Users?", "Unlock Users",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;
            await vm.SetMembersLockedAsync(targets, false);
        }

        private void MembersGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            if (DataContext is not MembersViewModel vm) return;
            var path = e.Column.SortMemberPath;
            if (string.IsNullOrEmpty(path)) return;

            // Marking the event handled stops the DataGrid's built-in sort, leaving ordering to
            // the view model.
            e.Handled = true;

            // Ascending flips to Descending and anything else, including an unsorted column,
            // becomes Ascending, so the first click on a column always sorts ascending.
            var direction = e.Column.SortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;

            // Clearing every column's direction leaves the sort arrow on the clicked column alone.
            foreach (var col in MembersGrid.Columns)
                col.SortDirection = null;

            e.Column.SortDirection = direction;
            vm.SortBy(path, direction);
        }

        private void NumberOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // All returns true for empty text, so an empty composition is let through; any
            // non-digit character blocks the whole input.
            e.Handled = !e.Text.All(char.IsDigit);
        }

        private void DecimalOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // A point is accepted only while the box has none yet; any other non-digit, a comma
            // included, is blocked.
            if (e.Text == "." && sender is TextBox tb && !tb.Text.Contains('.'))
            {
                e.Handled = false;
                return;
            }
            e.Handled = !e.Text.All(char.IsDigit);
        }

        private void PhoneOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // A plus sign is accepted in any position and any number of times alongside digits.
            e.Handled = !e.Text.All(c => char.IsDigit(c) || c == '+');
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) { }
    }
}
