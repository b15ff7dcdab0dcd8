/*
 * Lets the operator choose how each pending cart item will be paid before confirming. The
 * constructor fills the pay-all combo with non-balance methods. It then builds one card per item,
 * grouped under category headers, each showing its deductions, its charge and a method combo. Row
 * combos and the pay-all combo write the chosen method id straight into the item objects, which
 * belong to the caller, so ConfirmedItems hands back the same list with the selections filled in.
 * Confirm checks that every charged item has a method, then closes with a true result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Rennetor.Shared.Models;
using Rennetor.Shared.Helpers;

namespace Rennetor.Admin.Windows;

public partial class PayAllPendingDialog : Window
{
    /// <summary>
    /// Holds the input list only after a confirm that passes validation; until then it stays an
    /// empty list.
    /// </summary>
    public List<PayCartItem> ConfirmedItems { get; private set; } = new();

    private readonly List<PayCartItem>        _items;
    private readonly List<PaymentMethod>      _nonBalanceMethods;
    private readonly string                   _currency;
    /// <summary>
    /// Row combos in build order; the pay-all handler uses this list to push one method into every
    /// enabled row.
    /// </summary>
    private readonly List<ComboBox>           _rowCombos = new();
    /// <summary>
    /// Guards Confirm so a second click after a successful validation does nothing.
    /// </summary>
    private bool                              _confirmed;

    public PayAllPendingDialog(
        List<PayCartItem>   items,
        List<PaymentMethod> nonBalanceMethods,
        PaymentMethod       balanceMethod,
        string              currency)
    {
        InitializeComponent();
        _items             = items;
        _nonBalanceMethods = nonBalanceMethods;
        _currency          = currency;

        CmbPayAll.ItemsSource    = nonBalanceMethods;
        // With no non-balance methods the pay-all combo starts with nothing selected.
        CmbPayAll.SelectedIndex  = nonBalanceMethods.Count > 0 ? 0 : -1;

        TxtSubtitle.Text = $"{items.Count} item(s) pending payment";
        // Rows are built after the pay-all default is set, and each charged row also starts at the
        // first non-balance method, so both combos begin in agreement.
        BuildItemRows();
        // The total is the sum of the charges and doesn't depend on which methods are picked, so
        // it is computed once here; an empty list shows zero.
        RefreshTotalCharge();
    }

    private void BuildItemRows()
    {
        PanelItems.Children.Clear();
        _rowCombos.Clear();

        // Groups are ranked by CategoryOrder. OrderBy is stable, so categories with the same rank,
        // such as two unknown ones both at 99, keep the order in which they first appear among the
        // items.
        var grouped = _items.GroupBy(i => i.Category)
                            .OrderBy(g => CategoryOrder(g.Key));

        foreach (var group in grouped)
        {
            var categoryHeader = new TextBlock
            {
                Text       = group.Key.ToUpper(),
                Foreground = new SolidColorBrush(Color.FromRgb(123, 120, 168)),
                FontSize   = 10,
                FontWeight = FontWeights.Bold,
                Margin     = new Thickness(0, 10, 0, 4)
            };
            PanelItems.Children.Add(categoryHeader);

            foreach (var item in group)
            {
                PanelItems.Children.Add(BuildItemRow(item));
            }
        }
    }

    /// <summary>
    /// Builds a four-column card: the label takes the free width, followed by optional deduction
    /// badges, the charge amount and a fixed-width method combo; the combo is also registered in
    /// _rowCombos.
    /// </summary>
    private Border BuildItemRow(PayCartItem item)
    {
        var grid = new Grid { Margin = new Thickness(0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });

        // Label
        var lbl = new TextBlock
        {
            Text              = item.Label,
            Foreground        = Brushes.White,
            FontSize          = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(lbl, 0);
        grid.Children.Add(lbl);

        // Deduction badges (discount / unused / paid / balance shown on one row)
        if (item.BalanceOffset > 0 || item.DiscountUsed > 0 || item.UnusedAmount > 0 || item.AlreadyPaidAmount > 0)
        {
            var badgePanel = new StackPanel
            {
                Orientation       = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin            = new Thickness(0, 0, 12, 0)
            };

            // A badge gets an 8-pixel right gap only when a later badge will also be shown. For
            // example, with a discount and a balance offset, the discount badge gets 8 and the
            // balance badge, being last, gets none.
            if (item.DiscountUsed > 0)
            {
                var txt = string.IsNullOrEmpty(item.DiscountOfferName)
                    ? $"−{MoneyFormatter.Format(item.DiscountUsed, _currency)}"
                    : $"−{MoneyFormatter.Format(item.DiscountUsed, _currency)} ({item.DiscountOfferName})";
                badgePanel.Children.Add(new TextBlock
                {
                    Text              = txt,
                    Foreground        = new SolidColorBrush(Color.FromRgb(255, 193, 7)),
                    FontSize          = 11,
                    Margin            = new Thickness(0, 0, (item.BalanceOffset > 0 || item.UnusedAmount > 0 || item.AlreadyPaidAmount > 0) ? 8 : 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            if (item.UnusedAmount > 0)
            {
                badgePanel.Children.Add(new TextBlock
                {
                    Text              = $"−{MoneyFormatter.Format(item.UnusedAmount, _currency)} unused",
                    Foreground        = new SolidColorBrush(Color.FromRgb(255, 107, 107)),
                    FontSize          = 11,
                    Margin            = new Thickness(0, 0, (item.BalanceOffset > 0 || item.AlreadyPaidAmount > 0) ? 8 : 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            if (item.AlreadyPaidAmount > 0)
            {
                badgePanel.Children.Add(new TextBlock
                {
                    Text              = $"−{MoneyFormatter.Format(item.AlreadyPaidAmount, _currency)} paid",
                    Foreground        = new SolidColorBrush(Color.FromRgb(43, 224, 139)),
                    FontSize          = 11,
                    Margin            = new Thickness(0, 0, item.BalanceOffset > 0 ? 8 : 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            if (item.BalanceOffset > 0)
            {
                badgePanel.Children.Add(new TextBlock
                {
                    Text              = $"−{MoneyFormatter.Format(item.BalanceOffset, _currency)} bal",
                    Foreground        = new SolidColorBrush(Color.FromRgb(43, 224, 139)),
                    FontSize          = 11,
                    VerticalAlignment = VerticalAlignment.Center
                });
            }

            Grid.SetColumn(badgePanel, 1);
            grid.Children.Add(badgePanel);
        }

        // Charge amount
        var amtTb = new TextBlock
        {
            Text       = MoneyFormatter.Format(item.ChargeAmount, _currency),
            Foreground = item.ChargeAmount == 0
                ? new SolidColorBrush(Color.FromRgb(43, 224, 139))
                : Brushes.White,
            FontWeight         = FontWeights.Bold,
            FontSize           = 12,
            Margin             = new Thickness(0, 0, 12, 0),
            VerticalAlignment  = VerticalAlignment.Center
        };
        Grid.SetColumn(amtTb, 2);
        grid.Children.Add(amtTb);

        // Per-row payment method combo
        var combo = new ComboBox
        {
            Width      = 160,
            Background = new SolidColorBrush(Color.FromRgb(34, 32, 58)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Padding    = new Thickness(6, 4, 6, 4),
            Tag        = item
        };

        if (item.ChargeAmount == 0)
        {
            // Fully covered by balance — no payment needed
            combo.IsEnabled          = false;
            combo.DisplayMemberPath  = "DisplayLabel";
            combo.ItemsSource        = new[] { new PaymentMethod { Name = "Balance (auto)" } };
            combo.SelectedIndex      = 0;
            // Id 0 marks the item as settled without a chosen method; because it isn't negative,
            // Confirm validation passes for this item.
            item.SelectedPaymentMethodId = 0;
        }
        else
        {
            combo.DisplayMemberPath  = "DisplayLabel";
            combo.ItemsSource        = _nonBalanceMethods;
            combo.SelectedIndex      = _nonBalanceMethods.Count > 0 ? 0 : -1;
            // With no methods the item's id is left as it arrived, so whether Confirm blocks this
            // item depends on that incoming id.
            if (_nonBalanceMethods.Count > 0)
                item.SelectedPaymentMethodId = _nonBalanceMethods[0].Id;

            // Keeps the item in step with manual changes and with selections pushed in from the
            // pay-all combo.
            combo.SelectionChanged += (_, _) =>
            {
                if (combo.SelectedItem is PaymentMethod pm)
                    item.SelectedPaymentMethodId = pm.Id;
            };
        }

        Grid.SetColumn(combo, 3);
        grid.Children.Add(combo);
        _rowCombos.Add(combo);

        // Outer border card
        var card = new Border
        {
            Background        = new SolidColorBrush(Color.FromRgb(22, 20, 42)),
            CornerRadius      = new CornerRadius(6),
            Padding           = new Thickness(10, 8, 10, 8),
            Margin            = new Thickness(0, 0, 0, 6),
            Child             = grid
        };

        return card;
    }

    // ── Events ────────────────────────────────────────────────────────────────

    private void CmbPayAll_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared pay-all selection is ignored, so the rows keep their current methods.
        if (CmbPayAll.SelectedItem is not PaymentMethod pm) return;
        // Apply to all rows that are enabled (charge > 0)
        foreach (var combo in _rowCombos.Where(c => c.IsEnabled))
            combo.SelectedItem = pm;

        // Also writes the id directly into the items that have a charge, which are the same items
        // whose combos are enabled.
        foreach (var item in _items.Where(i => i.ChargeAmount > 0))
            item.SelectedPaymentMethodId = pm.Id;
    }

    private void RefreshTotalCharge()
    {
        decimal total = _items.Sum(i => i.ChargeAmount);
        TxtTotalCharge.Text = MoneyFormatter.Format(total, _currency);
    }

    private void BtnConfirm_Click(object sender, RoutedEventArgs e)
    {
        if (_confirmed) return;

        // Validate: all charged items (> 0) must have a payment method selected
        if (_items.Any(i => i.ChargeAmount > 0 && i.SelectedPaymentMethodId < 0))
        {
            DarkMessageBox.Show(
                "Select a payment method for all items before confirming.",
                "Missing Payment Method",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        _confirmed = true;
        // Returns the same list that was passed in, so the caller sees the selections on its own
        // items.
        ConfirmedItems = _items;
        // Setting DialogResult on a modal window closes it, and ShowDialog then returns true.
        DialogResult = true;
    }

    /// <summary>
    /// Cancel and Escape both close with false and leave ConfirmedItems empty, though the combos
    /// may already have changed the item ids.
    /// </summary>
    private void BtnCancel_Click(object sender, RoutedEventArgs e)
        => DialogResult = false;

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            DialogResult = false;
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static int CategoryOrder(string cat) => cat switch
    {
        "Sessions"        => 0,
        "Products"        => 1,
        "Time Credits"    => 2,
        "Offers"          => 3,
        "Negative Balance"=> 4,
        _                 => 99
    };
}
