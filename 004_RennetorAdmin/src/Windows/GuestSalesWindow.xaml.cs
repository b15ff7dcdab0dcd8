/*
 * Runs a walk-in sale screen: active, admin-visible products come from the cache or from
 * AdminService events, are split into group tabs and filtered by search, and clicking a card adds
 * a line to an observable cart. The cart total is recomputed whenever lines are added or removed
 * or a quantity changes. Checkout asks for a payment method, sends product ids with quantities to
 * AddGuestSaleCartAsync, and on success subtracts what was sold from the cart. _checkoutPending
 * keeps the checkout button disabled while a sale is in flight. Service event handlers are
 * attached in the constructor and detached when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Controls;
using Rennetor.Admin.Services;
using Rennetor.Shared.Models;
using Rennetor.Shared.Helpers;

namespace Rennetor.Admin.Windows
{
    /// <summary>
    /// One cart line; UnitPrice and ProductName are copied from the product when the line is
    /// created, so only Quantity changes afterwards through the UI.
    /// </summary>
    public class CartItem : INotifyPropertyChanged
    {
        public int ProductId { get; set; }
        public string ProductName { get; set; } = "";
        public decimal UnitPrice { get; set; }

        private int _quantity;
        public int Quantity
        {
            get => _quantity;
            set
            {
                // Assigning the same value raises no events, so the total is not recomputed
                // needlessly.
                if (_quantity == value) return;
                _quantity = value;
                OnPropertyChanged(nameof(Quantity));
                // LineTotal is computed from Quantity, so bindings on it must be told it changed
                // too.
                OnPropertyChanged(nameof(LineTotal));
            }
        }
        /// <summary>
        /// For example, UnitPrice 2.50 with Quantity 3 gives 7.50.
        /// </summary>
        public decimal LineTotal => UnitPrice * Quantity;

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Card wrapper whose IsPinned is read once at construction, which is why ApplyFilter builds
    /// new wrappers after every pin toggle.
    /// </summary>
    public class ProductDisplayItem
    {
        public Product Product { get; }
        public bool IsPinned { get; }

        public string Name => Product.Name;
        public decimal Price => Product.Price;
        public int Stock => Product.Stock;

        public ProductDisplayItem(Product p)
        {
            Product = p;
            IsPinned = PinnedProductsStore.IsPinned(p.Id);
        }
    }

    public partial class GuestSalesWindow : Window
    {
        private readonly AdminService _svc;
        private readonly AdminCacheService? _cache;

        /// <summary>
        /// Holds only products with IsActive and ShowInAdmin set; _filtered is the subset currently
        /// shown.
        /// </summary>
        private List<Product> _allProducts = new();
        private List<Product> _filtered = new();
        private List<PaymentMethod> _paymentMethods = new();

        // null = All, -1 = Pinned, >0 = real group_id
        private int? _selectedGroupId = null;

        private readonly ObservableCollection<CartItem> _cart = new();
        /// <summary>
        /// True while a sale request is awaited; each place that re-enables checkout checks it so
        /// adding items mid-sale cannot enable a second submit.
        /// </summary>
        private bool _checkoutPending;

        public GuestSalesWindow(AdminService svc, AdminCacheService? cache = null)
        {
            InitializeComponent();
            // The clip uses the border's actual size, so it is rebuilt on load and on every
            // resize.
            Loaded += (_, _) => ApplyRoundedClip();
            SizeChanged += (_, _) => ApplyRoundedClip();

            _svc   = svc;
            _cache = cache;

            CartList.ItemsSource = _cart;
            // New lines get the quantity handler so edits refresh the total, and removed lines
            // lose it; any add or remove also refreshes the total.
            _cart.CollectionChanged += (_, e) =>
            {
                if (e.NewItems != null)
                    foreach (CartItem item in e.NewItems)
                        item.PropertyChanged += CartItem_PropertyChanged;
                if (e.OldItems != null)
                    foreach (CartItem item in e.OldItems)
                        item.PropertyChanged -= CartItem_PropertyChanged;
                RefreshTotal();
            };

            _svc.ProductListReceived        += OnProductsReceived;
            _svc.ProductStockUpdated        += OnProductStockUpdated;
            _svc.PaymentMethodListReceived  += OnPaymentMethodsReceived;

            // With a cache the lists are handed straight to the handlers; without one the requests
            // are sent and the results arrive through the subscribed service events.
            Loaded += async (_, _) =>
            {
                if (_cache != null) OnProductsReceived(await _cache.Products.GetAsync());
                else await _svc.GetProductListAsync();

                if (_cache != null) OnPaymentMethodsReceived(await _cache.PaymentMethods.GetAsync());
                else await _svc.GetPaymentMethodsAsync();
            };
            // Detaching keeps the service from calling into this window after it has closed.
            Closed += (_, _) =>
            {
                _svc.ProductListReceived        -= OnProductsReceived;
                _svc.ProductStockUpdated        -= OnProductStockUpdated;
                _svc.PaymentMethodListReceived  -= OnPaymentMethodsReceived;
            };
        }

        private void OnProductsReceived(List<Product> products)
        {
            // Dispatcher.Invoke runs the update on the UI thread, so the service may raise this
            // event from any thread.
            Dispatcher.Invoke(() =>
            {
                _allProducts = products.Where(p => p.IsActive && p.ShowInAdmin).ToList();
                // Tabs are rebuilt before filtering so the group set matches the new product list.
                RebuildGroupTabs();
                ApplyFilter();
            });
        }

        private void OnProductStockUpdated(int productId, int newStock)
        {
            Dispatcher.Invoke(() =>
            {
                var p = _allProducts.Find(x => x.Id == productId);
                // Stock changes for products not kept in _allProducts are ignored.
                if (p == null) return;
                // The shared Product object is changed in place, then the cards are rebuilt to
                // show the new stock.
                p.Stock = newStock;
                ApplyFilter();
            });
        }

        private void OnPaymentMethodsReceived(List<PaymentMethod> methods)
        {
            Dispatcher.Invoke(() =>
            {
                // Balance payment methods are never offered for a walk-in sale, and inactive
                // ones are hidden.
                _paymentMethods = methods.Where(pm =>
                    pm.IsActive && pm.Type != PaymentMethodType.Balance).ToList();
            });
        }

        /// <summary>
        /// Builds "All" (null) and "Pinned" (-1), then one tab for each distinct GroupId among
        /// products with a group name, sorted by name; DistinctBy keeps the name from the first
        /// product seen for that id.
        /// </summary>
        private void RebuildGroupTabs()
        {
            GroupTabsPanel.Children.Clear();
            AddGroupTab("All",       null);
            AddGroupTab("★ Pinned",  -1);

            var groups = _allProducts
                .Where(p => !string.IsNullOrEmpty(p.GroupName))
                .Select(p => new { p.GroupId, p.GroupName })
                .DistinctBy(g => g.GroupId)
                .OrderBy(g => g.GroupName);

            foreach (var g in groups)
                AddGroupTab(g.GroupName!, g.GroupId);
        }

        private void AddGroupTab(string label, int? groupId)
        {
            // The highlight is decided only here, so each tab click rebuilds every tab to move it.
            var isSelected = groupId == _selectedGroupId;
            var btn = new Button
            {
                Content           = label,
                Margin            = new Thickness(0, 0, 4, 0),
                Padding           = new Thickness(10, 4, 10, 4),
                Background        = isSelected
                    ? new SolidColorBrush(Color.FromRgb(0, 212, 255))
                    : new SolidColorBrush(Color.FromRgb(22, 33, 62)),
                Foreground        = isSelected
                    ? new SolidColorBrush(Color.FromRgb(15, 15, 26))
                    : Brushes.White,
                BorderThickness   = new Thickness(0),
                Cursor            = Cursors.Hand,
                Tag               = groupId
            };
            btn.Click += (_, _) =>
            {
                // Tag holds the boxed int?, and the All tab's null Tag unboxes back to null.
                _selectedGroupId = (int?)btn.Tag;
                RebuildGroupTabs();
                ApplyFilter();
            };
            GroupTabsPanel.Children.Add(btn);
        }

        private void ApplyFilter()
        {
            // Trimming and lowercasing here, together with lowercasing names below, makes the
            // match case-insensitive; an empty query shows the hint.
            var q = SearchBox.Text?.Trim().ToLower() ?? "";
            SearchHint.Visibility = string.IsNullOrEmpty(q) ? Visibility.Visible : Visibility.Collapsed;

            bool pinnedTab = _selectedGroupId == -1;

            // The Pinned tab ignores groups and other tabs ignore the pin state when filtering;
            // for example, query "cola" on group 3 lists group 3 products containing "cola", with
            // pinned ones first and then by name.
            _filtered = _allProducts
                .Where(p =>
                    (pinnedTab
                        ? PinnedProductsStore.IsPinned(p.Id)
                        : (_selectedGroupId == null || p.GroupId == _selectedGroupId)) &&
                    (string.IsNullOrEmpty(q) || p.Name.ToLower().Contains(q)))
                .OrderByDescending(p => PinnedProductsStore.IsPinned(p.Id))
                .ThenBy(p => p.Name)
                .ToList();

            ProductItemsControl.ItemsSource = _filtered.Select(p => new ProductDisplayItem(p)).ToList();
        }

        private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
            => ApplyFilter();

        private void ProductCard_Click(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is ProductDisplayItem item)
                AddToCart(item.Product);
        }

        private void PinBtn_Click(object sender, RoutedEventArgs e)
        {
            // Marks the click handled so it stops routing to parent elements.
            e.Handled = true;
            if ((sender as FrameworkElement)?.Tag is not ProductDisplayItem item) return;
            PinnedProductsStore.Toggle(item.Product.Id);
            ApplyFilter();
            if (_selectedGroupId.HasValue)
                RebuildGroupTabs();
        }

        private void AddToCart(Product product)
        {
            // Adding a product that is already in the cart raises that line's quantity instead of
            // creating a duplicate; a new line starts at 1.
            var existing = _cart.FirstOrDefault(c => c.ProductId == product.Id);
            if (existing != null)
                existing.Quantity++;
            else
                _cart.Add(new CartItem
                {
                    ProductId   = product.Id,
                    ProductName = product.Name,
                    UnitPrice   = product.Price,
                    Quantity    = 1
                });
            RefreshTotal();
            // Checkout stays disabled while a sale is pending even though the cart now has items.
            BtnCheckout.IsEnabled = _cart.Count > 0 && !_checkoutPending;
            BtnCheckout.Focus();
        }

        private void CartQtyUp_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not CartItem item) return;
            item.Quantity++;
            BtnCheckout.Focus();
        }

        private void CartQtyDown_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not CartItem item) return;
            // Stepping down from 1 reaches 0, which removes the line; the removal refreshes the
            // total.
            item.Quantity--;
            if (item.Quantity <= 0) _cart.Remove(item);
            BtnCheckout.IsEnabled = _cart.Count > 0 && !_checkoutPending;
            if (BtnCheckout.IsEnabled) BtnCheckout.Focus();
        }

        private void CartQty_PreviewTextInput(object sender, TextCompositionEventArgs e)
            => e.Handled = !e.Text.All(char.IsDigit);

        private void CartQty_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                CommitQtyEdit(sender as FrameworkElement);
                BtnCheckout.Focus();
            }
        }

        private void CartQty_Commit(object sender, RoutedEventArgs e)
            => CommitQtyEdit(sender as FrameworkElement);

        /// <summary>
        /// A positive number sets the quantity, zero or a negative number removes the line, and
        /// text that does not parse as an int (empty, or "99999999999") restores the current
        /// quantity.
        /// </summary>
        private void CommitQtyEdit(FrameworkElement? el)
        {
            if (el is not TextBox tb || tb.Tag is not CartItem item) return;
            if (int.TryParse(tb.Text, out int qty) && qty > 0)
                item.Quantity = qty;
            else if (int.TryParse(tb.Text, out int zero) && zero <= 0)
            {
                _cart.Remove(item);
                BtnCheckout.IsEnabled = _cart.Count > 0 && !_checkoutPending;
            }
            else
                tb.Text = item.Quantity.ToString();
        }

        private void BtnClearCart_Click(object sender, RoutedEventArgs e)
        {
            _cart.Clear();
            // An emptied cart cannot be checked out, so the button is disabled directly.
            BtnCheckout.IsEnabled = false;
            RefreshTotal();
        }

        private void CartItem_PropertyChanged(object? sender, PropertyChangedEventArgs e)
            => RefreshTotal();

        private void RefreshTotal()
        {
            // An empty cart sums to 0, which is formatted with the service's current currency
            // code.
            decimal total = _cart.Sum(c => c.LineTotal);
            TotalLabel.Text = MoneyFormatter.Format(total, _svc.CurrentCurrencyCode);
        }

        private async void BtnCheckout_Click(object sender, RoutedEventArgs e)
        {
            if (_cart.Count == 0) return;

            // The list is empty until methods arrive, or when every method is inactive or of
            // Balance type.
            if (_paymentMethods.Count == 0)
            {
                DarkMessageBox.Show("Payment methods not loaded yet. Please wait.",
                    "Guest Sales", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new PaymentMethodDialog(_paymentMethods, false) { Owner = this };
            // Cancelling the dialog or choosing nothing leaves the cart untouched.
            if (dlg.ShowDialog() != true || dlg.SelectedMethod == null) return;
            int paymentMethodId = dlg.SelectedMethod.Id;

            // Quantities are snapshotted before the await, so edits made during the request are
            // not sent.
            var items = _cart.Select(c => (c.ProductId, c.Quantity)).ToList();
            BtnCheckout.IsEnabled = false;
            _checkoutPending = true;

            try
            {
                await _svc.AddGuestSaleCartAsync(items, paymentMethodId);
                DarkMessageBox.Show("Sale recorded successfully.",
                    "Guest Sales", MessageBoxButton.OK, MessageBoxImage.Information);
                // The sold lines are removed only on success. On error the cart stays intact for a retry.
                foreach (var (productId, qty) in items)
                {
                    // Only the snapshot quantity is subtracted; if a line sent as 3 was raised to
                    // 5 during the request, 2 remain, and if it was lowered to 2 or below it is
                    // removed.
                    var line = _cart.FirstOrDefault(c => c.ProductId == productId);
                    if (line == null) continue;
                    if (line.Quantity > qty) line.Quantity -= qty;
                    else _cart.Remove(line);
                }
                RefreshTotal();
            }
            catch (Exception ex)
            {
                // On failure nothing is removed, so the same cart can be sent again.
                DarkMessageBox.Show($"Error: {ex.Message}",
                    "Guest Sales", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Checkout is re-enabled only if lines remain.
                _checkoutPending = false;
                // Runs after success or failure; an empty cart keeps checkout disabled.
                BtnCheckout.IsEnabled = _cart.Count > 0;
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private void Window_DragMove(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while a mouse button is held, so it is called only on a press.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void ApplyRoundedClip()
        {
            // The 12-unit corner radius is applied only when the window's content is a Border.
            if (Content is Border b)
                b.Clip = new RectangleGeometry(new Rect(0, 0, b.ActualWidth, b.ActualHeight), 12, 12);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Returns focus to the owning window when this one closes.
            Owner?.Activate();
            base.OnClosed(e);
        }
    }
}
