using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Rennetor.Admin.ViewModels;
using Rennetor.Admin.Windows;
using Rennetor.Shared.Models;

namespace Rennetor.Admin.Views
{
    public partial class ProductRequestsView : UserControl
    {
        /// <summary>
        /// Set while ClearOtherGrids runs, so the SelectionChanged events raised by UnselectAll
        /// re-enter it and return at once instead of clearing grids again.
        /// </summary>
        private bool _clearingSelection;

        public ProductRequestsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clears the selection of all data grids except the specified one.
        /// This ensures only one grid has an active selection at any time.
        /// _clearingSelection guard prevents cascading SelectionChanged events.
        /// </summary>
        private void ClearOtherGrids(DataGrid except)
        {
            // A nested call made from a SelectionChanged handler during clearing is ignored here;
            // the outer call finishes the job.
            if (_clearingSelection) return;
            _clearingSelection = true;
            // The finally block resets the guard even if a view-model setter throws, so later
            // clears are not blocked for good.
            try
            {
                if (except != RequestsGrid)
                {
                    RequestsGrid.UnselectAll();
                    if (DataContext is ProductRequestsViewModel vmSt)
                    {
                        vmSt.SelectedRequests.Clear();
                        vmSt.SelectedRequest = null;
                    }
                }
                if (except != GiftRequestsGrid)
                {
                    GiftRequestsGrid.UnselectAll();
                    if (DataContext is ProductRequestsViewModel vmGr)
                        vmGr.SelectedGiftRequest = null;
                }
                if (except != GameWishesGrid)
                {
                    GameWishesGrid.UnselectAll();
                    if (DataContext is ProductRequestsViewModel vmGw)
                        vmGw.SelectedGameWish = null;
                }
                if (except != BookingRequestsGrid)
                {
                    BookingRequestsGrid.UnselectAll();
                    if (DataContext is ProductRequestsViewModel vmBr)
                        vmBr.SelectedBookingRequest = null;
                }
            }
            finally
            {
                _clearingSelection = false;
            }
        }

        private void RequestsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is not ProductRequestsViewModel vm) return;

            // Other grids are cleared only when this grid gains a selection; an emptied selection
            // leaves them alone.
            if (RequestsGrid.SelectedItems.Count > 0) ClearOtherGrids(RequestsGrid);

            // SelectedRequests is rebuilt from the grid on every change, so it always mirrors the
            // current multi-selection.
            vm.SelectedRequests.Clear();
            foreach (object? item in RequestsGrid.SelectedItems)
                if (item is ProductRequest pr) vm.SelectedRequests.Add(pr);

            vm.SelectedRequest = RequestsGrid.SelectedItem as ProductRequest;
            vm.NotifySelectionChanged();
        }

        private void OtherGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is DataGrid dg && dg.SelectedItem != null)
                ClearOtherGrids(dg);
        }

        private async void AcceptSelected_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ProductRequestsViewModel vm) return;

            // The multi-selection takes priority; if it is empty, the single SelectedRequest is
            // used instead.
            List<ProductRequest>? selected = vm.SelectedRequests.Count > 0
                ? vm.SelectedRequests.ToList()
                : vm.SelectedRequest != null
                    ? new List<ProductRequest> { vm.SelectedRequest }
                    : null;

            if (selected == null || selected.Count == 0) return;

            // A request with no MemberId belongs to a guest, and a guest has no balance to pay from.
            bool hasGuest = selected.Any(r => !r.MemberId.HasValue);

            // Check if any member's balance goes negative after this order
            bool hasNegativeBalance = CheckBalanceNegative(selected, vm);

            // The Balance method is taken out for the whole batch if even one guest request is
            // present or one member would go negative.
            var availableMethods = (hasGuest || hasNegativeBalance)
                ? vm.PaymentMethods.Where(m => m.Type != PaymentMethodType.Balance).ToList()
                : vm.PaymentMethods.ToList();

            var dlg = new PaymentMethodDialog(availableMethods, true)
                { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;

            // Pay-later is passed on as method id 0 instead of a real method id.
            int methodId = dlg.IsPayLater ? 0 : dlg.SelectedMethod.Id;

            await vm.AcceptWithPaymentAsync(methodId);
        }

        private async void AcceptAll_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ProductRequestsViewModel vm) return;
            // With an empty list there is nothing to confirm or pay for, so no dialog is shown.
            if (vm.Requests.Count == 0) return;

            var confirm = DarkMessageBox.Show(
                $"Accept all {vm.Requests.Count} pending requests?",
                "Confirm", MessageBoxButton.YesNo);
            if (confirm != MessageBoxResult.Yes) return;

            // The same Balance rule applies across every pending request, not only the selected
            // ones.
            bool hasGuest = vm.Requests.Any(r => !r.MemberId.HasValue);

            // Check if any member's balance goes negative after this order
            bool hasNegativeBalance = CheckBalanceNegative(vm.Requests.ToList(), vm);

            var availableMethods = (hasGuest || hasNegativeBalance)
                ? vm.PaymentMethods.Where(m => m.Type != PaymentMethodType.Balance).ToList()
                : vm.PaymentMethods.ToList();

            var dlg = new PaymentMethodDialog(availableMethods, true)
                { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;

            int methodId = dlg.IsPayLater ? 0 : dlg.SelectedMethod.Id;

            await vm.AcceptAllWithPaymentAsync(methodId);
        }

        /// <summary>
        /// Checks if any member with linked requests would end up with
        /// negative balance after accepting all their requests.
        /// </summary>
        private static bool CheckBalanceNegative(List<ProductRequest> requests, ProductRequestsViewModel vm)
        {
            // Costs are added up per member before the balance check, so the combined total is
            // what gets tested. For example, requests of 2 × 30 and 1 × 50 against a balance of
            // 100 give 110, which goes negative even though each one alone would not.
            var memberDebt = requests.Where(r => r.MemberId.HasValue)
                .GroupBy(r => r.MemberId!.Value)
                .Select(g => new
                {
                    MemberId = g.Key,
                    TotalCost = g.Sum(r => r.UnitPrice * r.Quantity)
                });

            foreach (var d in memberDebt)
            {
                var member = vm.Members.FirstOrDefault(m => m.Id == d.MemberId);
                // A member not found in vm.Members is skipped, so that member's requests never
                // block pay-later.
                if (member == null) continue;
                if (member.Balance - d.TotalCost < 0) return true;
            }
            return false;
        }
    }
}
