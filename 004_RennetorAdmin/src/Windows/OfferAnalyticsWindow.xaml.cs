/*
 * Shows a summary of offer sales and a per-package table. The constructor subscribes to the admin
 * service's analytics event and requests data straight away. Each summary that arrives fills the
 * totals text blocks and replaces the rows of the observable collection bound to the grid. Refresh
 * repeats the request, and closing unsubscribes before returning focus to the owner.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Rennetor.Admin.Services;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;

namespace Rennetor.Admin.Windows;

/// <summary>
/// Flat grid row for one package that keeps raw numbers next to preformatted strings, so money is
/// formatted once, in the current currency, when the row is built.
/// </summary>
public class PackageRow
{
    public string Name { get; set; } = "";
    public OfferType Type { get; set; }
    public decimal Price { get; set; }
    public string PriceDisplay { get; set; } = "";
    public string SoldMaxDisplay { get; set; } = "";
    public decimal Revenue { get; set; }
    public string RevenueDisplay { get; set; } = "";
    public int ActiveCount { get; set; }
    public int ConsumedCount { get; set; }
    public int VoidedCount { get; set; }
    public int ExpiredCount { get; set; }
}

public partial class OfferAnalyticsWindow : Window
{
    private readonly AdminService _svc;
    public ObservableCollection<PackageRow> Rows { get; } = new();

    public OfferAnalyticsWindow(AdminService svc)
    {
        InitializeComponent();
        _svc = svc;
        // Binding before the first request means rows added by the first response appear in the
        // grid without rebinding.
        PackagesGrid.ItemsSource = Rows;
        _svc.OfferAnalyticsReceived += OnAnalytics;
        _svc.GetOfferAnalyticsAsync();
    }

    private void OnAnalytics(OfferAnalyticsSummary summary)
    {
        // Control and collection updates run synchronously on the application's dispatcher; if
        // Application.Current is null the summary is dropped.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            TxtTotalRevenue.Text        = MoneyFormatter.Format(summary.TotalRevenue, _svc.CurrentCurrencyCode);
            TxtTotalSold.Text           = $"{summary.TotalOffersSold:N0}";
            TxtBonusOutstanding.Text    = MoneyFormatter.Format(summary.TotalBonusOutstanding, _svc.CurrentCurrencyCode);
            TxtDiscountApplied.Text     = MoneyFormatter.Format(summary.TotalDiscountApplied, _svc.CurrentCurrencyCode);
            TxtBonusUsed.Text           = MoneyFormatter.Format(summary.TotalBonusUsedInSessions, _svc.CurrentCurrencyCode);
            TxtPendingGifts.Text        = $"{summary.PendingGiftRequests:N0}";

            // Clearing first makes each response replace the table rather than append to it, so
            // repeated refreshes don't duplicate packages.
            Rows.Clear();
            foreach (var p in summary.Packages)
            {
                // A cap of zero or below reads as unlimited: 12 sold with a cap of 50 shows "12 /
                // 50", and with a cap of 0 it shows "12 / ∞".
                Rows.Add(new PackageRow
                {
                    Name           = p.Name,
                    Type           = p.Type,
                    Price          = p.Price,
                    PriceDisplay   = MoneyFormatter.Format(p.Price, _svc.CurrentCurrencyCode),
                    SoldMaxDisplay = p.MaxSoldCount > 0 ? $"{p.SoldCount} / {p.MaxSoldCount}" : $"{p.SoldCount} / ∞",
                    Revenue        = p.Revenue,
                    RevenueDisplay = MoneyFormatter.Format(p.Revenue, _svc.CurrentCurrencyCode),
                    ActiveCount    = p.ActiveCount,
                    ConsumedCount  = p.ConsumedCount,
                    VoidedCount    = p.VoidedCount,
                    ExpiredCount   = p.ExpiredCount
                });
            }
        });
    }

    private void BtnRefresh_Click(object sender, RoutedEventArgs e) => _svc.GetOfferAnalyticsAsync();
    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    private void Window_DragMove(object sender, System.Windows.Input.MouseButtonEventArgs e) { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); }

    protected override void OnClosed(EventArgs e)
    {
        // Unsubscribing keeps later responses from updating a closed window.
        _svc.OfferAnalyticsReceived -= OnAnalytics;
        Owner?.Activate();
        base.OnClosed(e);
    }
}
