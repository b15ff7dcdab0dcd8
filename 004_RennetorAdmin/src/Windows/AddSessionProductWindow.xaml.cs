/*
 * Window for adding products to a session. It lists products, lets the operator build a cart, and
 * sends each cart line to the service with a chosen payment method. Products and payment methods
 * come from the optional cache, or from service events after a request; stock updates arrive by
 * event too, and these handlers are detached on close. Group tabs, search and pins all feed
 * ApplyFilter, which rebuilds the product cards. Changes to the observable cart drive
 * RefreshTotal, and checkout repeats the same discount formula.
 */
using Rennetor.Admin.Controls;
using Rennetor.Admin.Services;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using Button = System.Windows.Controls.Button;

namespace Rennetor.Admin.Windows;

public partial class AddSessionProductWindow : Window
{
    private readonly AdminService _svc;
    private readonly AdminCacheService? _cache;
    private readonly int _sessionId;
    private readonly int? _userSessionId;
    private readonly int? _memberId;
    /// <summary>
    /// Decides whether the balance payment method is offered: it must cover the whole discounted
    /// total.
    /// </summary>
    private readonly decimal _memberBalance;
    private readonly decimal _memberBonusBalance;
    /// <summary>
    /// Percentage taken off the cart total, so 10 means 10%.
    /// </summary>
    private readonly decimal _productDiscountPercent;

    private List<Product> _allProducts = new();
    private List<Product> _filtered = new();
    /// <summary>
    /// The value -1 selects the pinned tab instead of a group.
    /// </summary>
    private int? _selectedGroupId = null; // null = All
    private List<PaymentMethod> _paymentMethods = new();
    /// <summary>
    /// Set once a balance charge has gone through with a successful add. A retry after a failure
    /// then does not charge the member again.
    /// </summary>
    private bool _memberCreditCharged;

    /// <summary>
    /// Bound to CartList. The constructor hooks each item's PropertyChanged so quantity edits
    /// refresh the total.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<CartItem> _cart = new();

    public AddSessionProductWindow(AdminService svc, int sessionId, string deviceLabel = "",
        int? userSessionId = null, int? memberId = null,
        decimal memberBalance = 0, decimal memberBonusBalance = 0,
        decimal productDiscountPercent = 0m,
        AdminCacheService? cache = null)
    {
        InitializeComponent();
        Loaded += (_, _) => ApplyRoundedClip();
        SizeChanged += (_, _) => ApplyRoundedClip();
        _svc                   = svc;
        _cache                 = cache;
        _sessionId             = sessionId;
        _userSessionId         = userSessionId;
        _memberId              = memberId;
        _memberBalance         = memberBalance;
        _memberBonusBalance    = memberBonusBalance;
        _productDiscountPercent = productDiscountPercent;
        if (!string.IsNullOrEmpty(deviceLabel))
            Title = $"Add Product — {deviceLabel}";

        CartList.ItemsSource = _cart;
        // Subscribes added items and unsubscribes removed ones, so a removed item no longer
        // refreshes the total.
        _cart.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null)
                foreach (CartItem item in e.NewItems) item.PropertyChanged += CartItem_PropertyChanged;
            if (e.OldItems != null)
                foreach (CartItem item in e.OldItems) item.PropertyChanged -= CartItem_PropertyChanged;
            RefreshTotal();
        };

        // The service handlers run while the window is open. The Closed handler below detaches
        // them so a closed window gets no more updates.
        _svc.ProductListReceived += OnProductsReceived;
        _svc.ProductStockUpdated += OnProductStockUpdated;
        _svc.PaymentMethodListReceived += OnPaymentMethodsReceived;

        // With a cache, the lists are fetched and applied directly. Without one, only a request is
        // sent, and the lists arrive later through the handlers subscribed above.
        Loaded += async (_, _) =>
        {
            if (_cache != null)
                OnProductsReceived(await _cache.Products.GetAsync());
            else
                await _svc.GetProductListAsync();

            if (_cache != null)
                OnPaymentMethodsReceived(await _cache.PaymentMethods.GetAsync());
            else
                await _svc.GetPaymentMethodsAsync();
        };
        Closed += (_, _) =>
        {
            _svc.ProductListReceived       -= OnProductsReceived;
            _svc.ProductStockUpdated       -= OnProductStockUpdated;
            _svc.PaymentMethodListReceived -= OnPaymentMethodsReceived;
        };
    }

    private void OnPaymentMethodsReceived(List<PaymentMethod> methods)
    {
        // Runs on the window's dispatcher so the handler also works when the service raises it
        // from another thread. Inactive methods are dropped here, so checkout never offers them.
        Dispatcher.Invoke(() =>
            _paymentMethods = methods.Where(m => m.IsActive).ToList());
    }

    private void OnProductStockUpdated(int productId, int newStock)
    {
        Dispatcher.Invoke(() =>
        {
            var p = _allProducts.Find(x => x.Id == productId);
            // Stock updates for products this window does not show are ignored.
            if (p == null) return;
            p.Stock = newStock;
            // Re-filtering rebuilds the cards so the new stock is displayed.
            ApplyFilter();
        });
    }

    private void OnProductsReceived(List<Product> products)
    {
        Dispatcher.Invoke(() =>
        {
            // Only active products marked ShowInAdmin are kept. Every tab and search works on this
            // list.
            _allProducts = products.Where(p => p.IsActive && p.ShowInAdmin).ToList();
            RebuildGroupTabs();
            ApplyFilter();
        });
    }

    private void RebuildGroupTabs()
    {
        GroupTabsPanel.Children.Clear();
        AddGroupTab("All", null);
        AddGroupTab("★ Pinned", -1);
        // Products without a group name appear only under All and Pinned. DistinctBy keeps the
        // first name seen for each GroupId.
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
        // Tabs are recreated on every selection, so this comparison restyles the active tab,
        // including All (null) and Pinned (-1).
        bool isActive = groupId == _selectedGroupId;
        var btn = new Button
        {
            Content    = label,
            Margin     = new Thickness(0, 0, 4, 0),
            Padding    = new Thickness(10, 4, 10, 4),
            Background = isActive
                ? new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x00, 0xD4, 0xFF))
                : new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x16, 0x21, 0x3E)),
            Foreground = isActive
                ? new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x0F, 0x0F, 0x1A))
                : System.Windows.Media.Brushes.White,
            BorderThickness = new Thickness(0),
            Cursor     = System.Windows.Input.Cursors.Hand,
            Tag        = groupId
        };
        btn.Click += (_, _) =>
        {
            // Tag carries the group id, so each click restores the id its tab was built with.
            _selectedGroupId = (int?)btn.Tag;
            RebuildGroupTabs();
            ApplyFilter();
        };
        GroupTabsPanel.Children.Add(btn);
    }

    private void ApplyFilter()
    {
        // Matching is a case-insensitive substring test: "co" matches "Cola".
        var q = SearchBox.Text?.Trim().ToLower() ?? "";
        SearchHint.Visibility = string.IsNullOrEmpty(q) ? Visibility.Visible : Visibility.Collapsed;
        bool pinnedTab = _selectedGroupId == -1;
        // The Pinned tab ignores groups and shows pinned products only. Other tabs filter by
        // group, or not at all for All. Pinned products sort first, then by name.
        _filtered = _allProducts
            .Where(p =>
                (pinnedTab ? PinnedProductsStore.IsPinned(p.Id)
                           : (!_selectedGroupId.HasValue || p.GroupId == _selectedGroupId)) &&
                (string.IsNullOrEmpty(q) || p.Name.ToLower().Contains(q)))
            .OrderByDescending(p => PinnedProductsStore.IsPinned(p.Id))
            .ThenBy(p => p.Name)
            .ToList();

        ProductItemsControl.ItemsSource = _filtered.Select(p => new ProductDisplayItem(p)).ToList();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void ProductCard_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is ProductDisplayItem item)
            AddToCart(item.Product);
    }

    private void PinBtn_Click(object sender, RoutedEventArgs e)
    {
        // Stops the routed event here.
        e.Handled = true;
        if ((sender as FrameworkElement)?.Tag is ProductDisplayItem item)
        {
            PinnedProductsStore.Toggle(item.Product.Id);
            ApplyFilter();
            if (_selectedGroupId.HasValue) RebuildGroupTabs();
        }
    }

    private void AddToCart(Product product)
    {
        // Adding a product already in the cart raises its quantity instead of adding a second
        // line. The price is copied when the line is created.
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
        BtnAddToSession.IsEnabled = _cart.Count > 0;
        BtnAddToSession.Focus();
    }

    private void CartQtyUp_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is CartItem item)
        {
            // The total refreshes through the item's PropertyChanged subscription, not by a direct
            // call.
            item.Quantity++;
            BtnAddToSession.Focus();
        }
    }

    private void CartQtyDown_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is CartItem item)
        {
            item.Quantity--;
            // Going from 1 to 0 removes the line. Removing the last line disables the add button.
            if (item.Quantity <= 0)
                _cart.Remove(item);

            BtnAddToSession.IsEnabled = _cart.Count > 0;
            if (BtnAddToSession.IsEnabled) BtnAddToSession.Focus();
        }
    }

    private void CartQty_PreviewTextInput(object sender, TextCompositionEventArgs e)
        => e.Handled = !e.Text.All(char.IsDigit);

    private void CartQty_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CommitQtyEdit(sender as FrameworkElement);
            BtnAddToSession.Focus();
        }
    }

    private void CartQty_Commit(object sender, RoutedEventArgs e)
        => CommitQtyEdit(sender as FrameworkElement);

    private void CommitQtyEdit(FrameworkElement? el)
    {
        if (el is not System.Windows.Controls.TextBox tb) return;
        if (tb.Tag is not CartItem item) return;
        // A positive number sets the quantity. Zero or a negative number removes the line. Text
        // that does not parse, such as an empty box or a value too large for int, is reset to the
        // current quantity.
        if (int.TryParse(tb.Text, out int val) && val > 0)
            item.Quantity = val;
        else if (int.TryParse(tb.Text, out int valZero) && valZero <= 0)
        {
            _cart.Remove(item);
            BtnAddToSession.IsEnabled = _cart.Count > 0;
        }
        else
            tb.Text = item.Quantity.ToString();
    }

    private void BtnClearCart_Click(object sender, RoutedEventArgs e)
    {
        _cart.Clear();
        BtnAddToSession.IsEnabled = false;
        RefreshTotal();
    }

    private void CartItem_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => RefreshTotal();

    private void RefreshTotal()
    {
        // Example: lines of 25.00 at 10% give a discount of 2.5000 and a total of 22.50. The
        // discount is rounded to four decimals. The row is hidden when the discount is zero.
        decimal lineTotal  = _cart.Sum(c => c.LineTotal);
        decimal discount   = Math.Round(lineTotal * _productDiscountPercent / 100m, 4);
        decimal grandTotal = lineTotal - discount;

        if (discount > 0)
        {
            DiscountRow.Visibility  = Visibility.Visible;
            DiscountLabel.Text      = $"-{MoneyFormatter.Format(discount, _svc.CurrentCurrencyCode)}";
        }
        else
        {
            DiscountRow.Visibility  = Visibility.Collapsed;
        }

        TotalLabel.Text = MoneyFormatter.Format(grandTotal, _svc.CurrentCurrencyCode);
    }

    private async void BtnAddToSession_Click(object sender, RoutedEventArgs e)
    {
        if (_cart.Count == 0) return;

        decimal lineTotal    = _cart.Sum(c => c.LineTotal);
        // Must match the formula in RefreshTotal so the charged total equals the displayed one.
        decimal grandTotal   = lineTotal - Math.Round(lineTotal * _productDiscountPercent / 100m, 4);

        var nonCreditMethods = _paymentMethods
            .Where(m => m.Type != PaymentMethodType.Balance)
            .ToList();
        var creditMethod = _paymentMethods
            .FirstOrDefault(m => m.Type == PaymentMethodType.Balance);

        // The balance method is offered first, and only when the member balance covers a positive
        // total. Example: a balance of 20 with a total of 22.50 leaves it out.
        var dlgMethods = creditMethod != null && grandTotal > 0 && grandTotal <= _memberBalance
            ? nonCreditMethods.Prepend(creditMethod).ToList()
            : nonCreditMethods;

        var dlg = new PaymentMethodDialog(dlgMethods, showPayLater: true)
            { Owner = this };
        if (dlg.ShowDialog() != true) return;

        // Pay later sends payment method id 0.
        int paymentMethodId   = dlg.IsPayLater ? 0 : (dlg.SelectedMethod?.Id ?? 0);
        bool chargeToBalance  = !dlg.IsPayLater && dlg.SelectedMethod?.Type == PaymentMethodType.Balance;
        // The whole discounted total is charged to the balance with the first item sent, and later
        // items carry zero.
        decimal memberCost    = chargeToBalance && !_memberCreditCharged ? grandTotal : 0m;

        // Iterates over a copy because sent items are removed from the cart inside the loop.
        foreach (var item in _cart.ToList())
        {
            try
            {
                await _svc.AddProductToSessionAsync(_sessionId, item.ProductId, item.Quantity,
                    paymentMethodId, _userSessionId, _memberId, memberCost);
            }
            catch (Exception ex)
            {
                AdminToast.Show($"Failed to add {item.ProductName}: {ex.Message}", isError: true);
                // A failure stops the loop and keeps the window open. Items already sent stay on
                // the session and have been removed from the cart.
                return;
            }

            _cart.Remove(item);
            BtnAddToSession.IsEnabled = _cart.Count > 0;
            // Marks the charge as done only after the add succeeded. If the first item fails, a
            // retry charges the balance again.
            if (memberCost > 0m) _memberCreditCharged = true;

            memberCost = 0m; // Only charge on first item
        }
        // The window closes only after every line has been sent.
        Close();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    private void Window_DragMove(object sender, MouseButtonEventArgs e)
    {
        // DragMove requires a pressed mouse button.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void ApplyRoundedClip()
    {
        // Clips the root Border to a rectangle with rounded corners of radius 12. This is
        // recomputed on load and on every resize because the rectangle uses the current size.
        if (Content is System.Windows.Controls.Border border)
            border.Clip = new System.Windows.Media.RectangleGeometry(
                new System.Windows.Rect(0, 0, border.ActualWidth, border.ActualHeight), 12, 12);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Brings the owner window back to the front once this window closes.
        Owner?.Activate();
        base.OnClosed(e);
    }
}
