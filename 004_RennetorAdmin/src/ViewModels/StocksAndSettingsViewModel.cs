/*
 * Backs a stock-control screen that lists products which are stock-tracked, active and shown in
 * admin, adjusts their stock by a step amount, and submits counted quantities as a stock report.
 * Handlers for admin-service events run their work through the UI dispatcher before they touch
 * bound collections. Report history for a date range is split into sessions wherever timestamps
 * are more than 60 minutes apart, and is shown through a grouped view. A pending-submit flag keeps
 * the submit command disabled until a result, an error message or a disconnect clears it. A small
 * settings view model hands the main view model's admin service to its pricing section.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Rennetor.Admin.Services;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;

namespace Rennetor.Admin.ViewModels
{
    public class SettingsViewModel : BaseViewModel
    {
        public MainViewModel Main { get; }
        /// <summary>Pricing profiles and daily caps, a section of the Settings page.</summary>
        public PricingViewModel Pricing { get; }
        /// <summary>
        /// Pricing gets main.AdminSvc, so it uses the same service instance as the main view model.
        /// </summary>
        public SettingsViewModel(MainViewModel main) { Main = main; Pricing = new PricingViewModel(main.AdminSvc); }
    }

    public class StockControlViewModel : BaseViewModel
    {
        private readonly AdminService _svc;
        private readonly AdminCacheService _cache;
        /// <summary>
        /// Holds the full received list, not just the filtered rows, so stock updates also reach
        /// products that have no row.
        /// </summary>
        private List<Product> _allProducts = new();
        private StockReportRow? _selectedProduct;
        private int _adjustAmount = 1;
        private bool _canAdjustStock;
        private bool _canSubmitStockReport;
        /// <summary>
        /// Set when a report is sent and cleared by the result, error or disconnect handlers; the
        /// submit command's predicate reads it to block a second submission.
        /// </summary>
        private bool _submitInFlight;
        private string _statusText = "";
        /// <summary>
        /// The default range runs from midnight two days ago to midnight today; run on day D, From
        /// is D-2 00:00 and To is D 00:00.
        /// </summary>
        private DateTime? _fromDate = DateTime.Now.AddDays(-2).Date;
        private DateTime? _toDate = DateTime.Now.Date;

        public DateTime? FromDate
        {
            get => _fromDate;
            set => Set(ref _fromDate, value);
        }

        public DateTime? ToDate
        {
            get => _toDate;
            set => Set(ref _toDate, value);
        }

        public ObservableCollection<StockReportRow>   StockProducts  { get; }
        public ObservableCollection<StockReportHistoryItem> ReportHistory  { get; }
        public ICollectionView ReportHistoryView { get; }

        public StockReportRow? SelectedProduct
        {
            get => _selectedProduct;
            // Both adjust commands test SelectedProduct in their predicates, so they are
            // re-evaluated on every selection change.
            set { Set(ref _selectedProduct, value); AddStockCommand.RaiseCanExecuteChanged(); RemoveStockCommand.RaiseCanExecuteChanged(); }
        }
        public int AdjustAmount
        {
            get => _adjustAmount;
            // Values below 1 are clamped, so 0 or -5 become 1; only the choice of Add or Remove
            // decides the sign.
            set => Set(ref _adjustAmount, Math.Max(1, value));
        }
        public bool CanAdjustStock
        {
            get => _canAdjustStock;
            set { Set(ref _canAdjustStock, value); AddStockCommand.RaiseCanExecuteChanged(); RemoveStockCommand.RaiseCanExecuteChanged(); }
        }

        public bool CanSubmitStockReport
        {
            get => _canSubmitStockReport;
            set { Set(ref _canSubmitStockReport, value); SubmitStockReportCommand.RaiseCanExecuteChanged(); }
        }

        public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }

        public RelayCommand RefreshCommand         { get; }
        public RelayCommand AddStockCommand        { get; }
        public RelayCommand RemoveStockCommand     { get; }
        public RelayCommand RefreshHistoryCommand  { get; }
        public RelayCommand SubmitStockReportCommand { get; }

        public StockControlViewModel(AdminService svc, AdminCacheService cache)
        {
            _svc   = svc;
            _cache = cache;

            StockProducts  = new ObservableCollection<StockReportRow>();
            ReportHistory  = new ObservableCollection<StockReportHistoryItem>();
            _svc.ProductListReceived            += OnProductListReceived;
            _svc.ProductStockUpdated            += OnProductStockUpdated;
            _svc.StockReportHistoryReceived     += OnStockReportHistoryReceived;
            _svc.StockReportSubmitResultReceived += OnStockReportSubmitResultReceived;
            // Releasing the submit lock on any error or disconnect keeps the submit button from
            // staying disabled after a failed send.
            _svc.ErrorMessage   += _ => ClearSubmitInFlight();
            _svc.Disconnected   += ClearSubmitInFlight;

            // Grouping the default view by GroupKey places each entry under its session header
            // string.
            var view = CollectionViewSource.GetDefaultView(ReportHistory);
            view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(StockReportHistoryItem.GroupKey)));
            ReportHistoryView = view;

            RefreshCommand = new RelayCommand(_ =>
            {
                // The returned tasks are discarded; the screen changes only when the matching
                // service events fire.
                _ = _cache.Products.RefreshAsync();
                // ToDate is a midnight date, so adding one day extends the query through that
                // whole day; a null ToDate stays null.
                _ = _svc.GetStockReportHistoryAsync(FromDate, ToDate?.AddDays(1));
            });

            RefreshHistoryCommand = new RelayCommand(_ =>
                _ = _svc.GetStockReportHistoryAsync(FromDate, ToDate?.AddDays(1)));

            AddStockCommand = new RelayCommand(_ =>
            {
                // Re-checks the selection because the command can run without its predicate being
                // consulted.
                if (SelectedProduct == null) return;
                StatusText = "";
                _ = _svc.AdjustProductStockAsync(SelectedProduct.Id, AdjustAmount);
            }, _ => SelectedProduct != null && CanAdjustStock);

            RemoveStockCommand = new RelayCommand(_ =>
            {
                if (SelectedProduct == null) return;
                StatusText = "";
                // The amount is negated, so removing with AdjustAmount 3 sends -3.
                _ = _svc.AdjustProductStockAsync(SelectedProduct.Id, -AdjustAmount);
            }, _ => SelectedProduct != null && CanAdjustStock);

            SubmitStockReportCommand = new RelayCommand(_ => SubmitStockReport(),
                _ => CanSubmitStockReport && !_submitInFlight);
        }

        private void SubmitStockReport()
        {
            // Only rows whose CountedQty parses to an integer of 0 or more are sent, keyed by
            // product id; blank, "abc" or "-1" rows are skipped, so a partial count submits just
            // the filled rows.
            var counts = new Dictionary<int, int>();
            foreach (var row in StockProducts)
                if (int.TryParse(row.CountedQty, out int counted) && counted >= 0)
                    counts[row.Id] = counted;

            if (counts.Count == 0)
            {
                DarkMessageBox.Show("Enter counted quantities first.", "Stock Report", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            // The lock is set before the async call, and the command is re-evaluated at once so
            // the button disables immediately.
            _submitInFlight = true;
            SubmitStockReportCommand.RaiseCanExecuteChanged();
            _ = _svc.SubmitStockReportAsync(counts);
        }

        private void OnProductListReceived(List<Product> products)
        {
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                // Rows are rebuilt as new objects, so the selection is restored by id; if that
                // product no longer passes the filter, the selection becomes null.
                int? prevId = SelectedProduct?.Id;
                _allProducts = products;
                StockProducts.Clear();
                foreach (var p in products.Where(p => p.TrackStock && p.IsActive && p.ShowInAdmin))
                    StockProducts.Add(new StockReportRow(p));
                // Assigning the field and raising change notices by hand updates SelectedProduct
                // once and refreshes the adjust commands a single time.
                _selectedProduct = prevId.HasValue
                    ? StockProducts.FirstOrDefault(p => p.Id == prevId.Value)
                    : null;
                OnPropertyChanged(nameof(SelectedProduct));
                AddStockCommand.RaiseCanExecuteChanged();
                RemoveStockCommand.RaiseCanExecuteChanged();
            });
        }

        private void OnProductStockUpdated(int productId, int newStock)
        {
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                // The new stock is written to both the cached product and the row's product, and
                // the row is then told to notify its bindings.
                var p = _allProducts?.Find(x => x.Id == productId);
                if (p != null) p.Stock = newStock;
                var row = StockProducts.FirstOrDefault(r => r.Id == productId);
                if (row != null) { row.Product.Stock = newStock; row.NotifyStockChanged(); }
            });
        }

        private void OnStockReportHistoryReceived(List<StockReportEntry> entries)
        {
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                // Group entries into sessions: a gap of more than 60 min to the previous entry starts a new session
                var sorted = entries.OrderBy(e => e.Timestamp).ToList();
                // groupIndices runs parallel to sorted. For example, timestamps 10:00, 10:30 and
                // 12:00 give groups 0, 0, 1, because the 90-minute gap exceeds 60.
                var groupIndices = new int[sorted.Count];
                int currentGroup = 0;
                for (int i = 0; i < sorted.Count; i++)
                {
                    if (i > 0 && (sorted[i].Timestamp - sorted[i - 1].Timestamp).TotalMinutes > 60)
                        currentGroup++;
                    groupIndices[i] = currentGroup;
                }

                var groupKeys = new Dictionary<int, string>();
                // Each session header holds its earliest time, the first entry's employee name,
                // its entry count and, when there are any, the count of entries with nonzero
                // Missing.
                for (int g = 0; g <= currentGroup; g++)
                {
                    var groupEntries = sorted.Where((e, i) => groupIndices[i] == g).ToList();
                    if (groupEntries.Count == 0) continue;
                    var groupTime = groupEntries.Min(e => e.Timestamp);
                    var empName   = groupEntries.First().EmployeeName;
                    int productCount  = groupEntries.Count;
                    int mismatchCount = groupEntries.Count(e => e.Missing != 0);
                    groupKeys[g] = mismatchCount > 0
                        ? $"{CalendarHelper.Format(groupTime, "fullt")}  ·  {empName}  ·  {productCount} products, {mismatchCount} mismatches"
                        : $"{CalendarHelper.Format(groupTime, "fullt")}  ·  {empName}  ·  {productCount} products";
                }

                // For each product entry, remember the Missing of the previous entry for the same product
                var deltaLookup = new Dictionary<(string Name, DateTime Ts), int>();
                foreach (var group in sorted.GroupBy(e => e.ProductName))
                {
                    // Each entry's key of product name and timestamp maps to the Missing of that
                    // product's previous entry; the earliest entry for each product gets no key,
                    // so its delta is null.
                    var gs = group.OrderBy(e => e.Timestamp).ToList();
                    for (int i = 1; i < gs.Count; i++)
                        deltaLookup[(group.Key, gs[i].Timestamp)] = gs[i - 1].Missing;
                }

                ReportHistory.Clear();
                // Sessions are added newest first, and entries within a session newest first; the
                // session index g becomes SortOrder.
                for (int g = currentGroup; g >= 0; g--)
                {
                    if (!groupKeys.TryGetValue(g, out string key)) continue;
                    foreach (var e in sorted.Where((e, i) => groupIndices[i] == g).OrderByDescending(e => e.Timestamp))
                    {
                        // The delta is current Missing minus previous Missing. For example,
                        // previous 2 and now 5 gives +3; with no earlier entry the delta is null.
                        int? delta = deltaLookup.TryGetValue((e.ProductName, e.Timestamp), out int d) ? e.Missing - d : (int?)null;
                        ReportHistory.Add(new StockReportHistoryItem(e, key, g, delta));
                    }
                }
                // Refreshing the view re-applies grouping after the collection was rebuilt.
                ReportHistoryView.Refresh();
            });
        }

        private void ClearSubmitInFlight()
        {
            // When nothing is pending, the early return avoids a dispatcher round-trip; this check
            // reads the flag on the calling thread.
            if (!_submitInFlight) return;
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                _submitInFlight = false;
                SubmitStockReportCommand.RaiseCanExecuteChanged();
            });
        }

        private void OnStockReportSubmitResultReceived(List<StockReportEntry> mismatches)
        {
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                _submitInFlight = false;
                SubmitStockReportCommand.RaiseCanExecuteChanged();
                // Every counted field is cleared whatever the outcome, ready for the next count.
                foreach (var row in StockProducts) row.CountedQty = "";

                if (mismatches.Count == 0)
                {
                    DarkMessageBox.Show("All counted quantities match. No discrepancies found.",
                        "Stock Report Submitted", MessageBoxButton.OK, MessageBoxImage.None);
                    return;
                }

                // Warn if any product's missing count increased vs the last submitted report
                var prevByProduct = ReportHistory
                    .GroupBy(h => h.ProductName)
                    .ToDictionary(
                        g => g.Key,
                        g => g.OrderByDescending(h => h.Timestamp).First().Missing);

                var increased = mismatches
                    .Where(m => prevByProduct.TryGetValue(m.ProductName, out int prev) && m.Missing > prev)
                    .ToList();

                // For example, a previous 2 and a new 5 lists "• Name: 2 → 5 (+3)". Otherwise the
                // discrepancy count is shown, with "discrepancy" for exactly 1 and "discrepancies"
                // for any other count.
                string msg = increased.Count > 0
                    ? $"Missing count increased vs previous report:\n\n" +
                      string.Join("\n", increased.Select(m => $"• {m.ProductName}: {prevByProduct[m.ProductName]} → {m.Missing} (+{m.Missing - prevByProduct[m.ProductName]})"))
                    : $"{mismatches.Count} discrepanc{(mismatches.Count == 1 ? "y" : "ies")} found. No missing count increased vs previous report.";

                DarkMessageBox.Show(msg, "Stock Report Submitted",
                    MessageBoxButton.OK, MessageBoxImage.None);
            });
        }
    }

    /// <summary>
    /// An immutable display row for one history entry, carrying its session header, its session
    /// order and presentation helpers for Missing and its change since the product's previous
    /// entry.
    /// </summary>
    public class StockReportHistoryItem
    {
        public string   GroupKey      { get; }
        public int      SortOrder     { get; }
        public DateTime Timestamp     { get; }
        public int      EmployeeId    { get; }
        public string   EmployeeName  { get; }
        public string   ProductName   { get; }
        public int      StockAtReport { get; }
        public int      CountedQty    { get; }
        public int      Missing       { get; }
        /// <summary>
        /// Shows the magnitude only; the sign comes from MissingIsNegative, so -3 displays "3" with
        /// the negative flag set.
        /// </summary>
        public string MissingDisplay    => Math.Abs(Missing).ToString();
        public bool   MissingIsNegative => Missing < 0;
        public bool   MissingIsZero     => Missing == 0;
        public int?   MissingsDelta { get; }
        public bool MissingImproved => MissingsDelta.HasValue && MissingsDelta.Value < 0;
        public bool MissingWorsened => MissingsDelta.HasValue && MissingsDelta.Value > 0;
        /// <summary>
        /// A delta of -2 shows "↓ 2", 4 shows "↑ 4", 0 shows "–", and null shows an empty string.
        /// </summary>
        public string MissingsDeltaDisplay =>
            MissingsDelta == null ? "" :
            MissingsDelta.Value < 0 ? $"↓ {-MissingsDelta.Value}" :
            MissingsDelta.Value > 0 ? $"↑ {MissingsDelta.Value}" : "–";

        public StockReportHistoryItem(StockReportEntry e, string groupKey, int sortOrder, int? missingsDelta = null)
        {
            GroupKey      = groupKey;
            SortOrder     = sortOrder;
            Timestamp     = e.Timestamp;
            EmployeeId    = e.EmployeeId;
            EmployeeName  = e.EmployeeName;
            ProductName   = e.ProductName;
            StockAtReport = e.StockAtReport;
            CountedQty    = e.CountedQty;
            Missing       = e.Missing;
            MissingsDelta = missingsDelta;
        }
    }
}
