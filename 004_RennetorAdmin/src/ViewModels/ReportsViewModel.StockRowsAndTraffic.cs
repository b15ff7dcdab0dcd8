/*
 * Defines three types: a stock-report row that wraps a Product and exposes its stock and delta
 * figures plus an admin-entered count, a label/span option for the chart range, and the traffic
 * view model. The view model merges traffic snapshots pushed by the service with a JSON file on
 * disk and keeps at most seven days of them. From that history it rebuilds the visible Snapshots
 * collection for the chosen range, inserting zero-valued points across long gaps. Financial tiles
 * come from a summary requested for the selected period preset and stay masked until the revenue
 * toggle is on. RefreshCommand first shows cached snapshots, then requests only snapshots newer
 * than the highest cached Id, then refreshes the financial summary.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Rennetor.Admin.Services;
using Rennetor.Controls;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;
using Newtonsoft.Json.Linq;
using System.Collections.ObjectModel;
using System.IO;

namespace Rennetor.Admin.ViewModels;

/// <summary>
/// Stock report row. Delta formatting and flags are computed here — never in XAML.
/// Implements INotifyPropertyChanged so per-row CountedQty stays editable with
/// sticky values (real-time updates don't wipe admin's input).
/// Wraps Product so row updates during the report lifetime propagate by reference.
/// </summary>
public class StockReportRow : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify([CallerMemberName] string? p = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));

    /// <summary>
    /// Rows hold the Product reference rather than copies of its values, so the pass-through
    /// getters always read current data. After the object's stock changes, NotifyStockChanged must
    /// be called for bindings to update.
    /// </summary>
    public Rennetor.Shared.Models.Product Product  { get; }

    public int     Id                { get => Product.Id; }
    public string  Name              { get => Product.Name; }
    public string  CategoryName      { get => Product.CategoryName; }
    public decimal Price             { get => Product.Price; }
    public int     Stock             { get => Product.Stock; }
    public int     LastReportedStock { get => Product.LastReportedStock; }
    public int     Delta             { get => Product.Delta; }

    /// <summary>
    /// Abs-valued delta string — sign communicated by color (red for shrinkage,
    /// gray for zero). Keeps the column visually balanced.
    /// </summary>
    public string DeltaDisplay      => Math.Abs(Product.Delta).ToString();
    public bool   DeltaIsNegative   => Product.Delta < 0;
    public bool   DeltaIsZero       => Product.Delta == 0;

    /// <summary>
    /// Admin-typed physical count for this row. Kept on the row VM, not in the
    /// entity, so unsaved input survives list updates.
    /// </summary>
    private string _countedQty = "";
    /// <summary>
    /// Held as a string so empty or partial input stays exactly as typed; nothing here parses it.
    /// Stock changes on the wrapped Product don't touch it.
    /// </summary>
    public string CountedQty
    {
        get => _countedQty;
        set { _countedQty = value; Notify(); }
    }

    public StockReportRow(Rennetor.Shared.Models.Product product)
    {
        Product = product;
    }

    /// <summary>Force re-evaluation of bindings that depend on Stock.</summary>
    public void NotifyStockChanged()
    {
        // The Product raises nothing through this wrapper, so Stock and every property derived
        // from Delta are announced by hand; LastReportedStock is not among them.
        Notify(nameof(Stock));
        Notify(nameof(Delta));
        Notify(nameof(DeltaDisplay));
        Notify(nameof(DeltaIsNegative));
        Notify(nameof(DeltaIsZero));
    }
}

public class ChartRangeOption
{
    public string  Label { get; set; } = "";
    public TimeSpan Span { get; set; }
    /// <summary>
    /// Returning Label lets a control that shows the object without a template display the label
    /// text.
    /// </summary>
    public override string ToString() => Label;
}

public class TrafficViewModel : BaseViewModel
{
    private static readonly string CacheDir  = AppPaths.Admin;
    private static readonly string CacheFile = Path.Combine(CacheDir, "traffic_cache.json");

    private readonly AdminService _svc;
    /// <summary>
    /// Full merged history, re-sorted by SnapshotTime and pruned to seven days after each merge;
    /// Snapshots holds only the filtered, zero-filled view of it for the current range.
    /// </summary>
    private List<TrafficSnapshot> _allSnapshots = new();

    // ── Financial Summary ────────────────────────────────────────────────────

    private decimal _sessionRevenue, _productRevenue, _totalRevenue;
    public decimal SessionRevenue
    {
        get => _sessionRevenue;
        set => Set(ref _sessionRevenue, value);
    }
    public decimal ProductRevenue
    {
        get => _productRevenue;
        set => Set(ref _productRevenue, value);
    }
    private int _totalSessions;
    public int TotalSessions
    {
        get => _totalSessions;
        set => Set(ref _totalSessions, value);
    }
    public decimal TotalRevenue
    {
        get => _totalRevenue;
        set => Set(ref _totalRevenue, value);
    }

    private bool _revenueVisible;
    public bool RevenueVisible
    {
        get => _revenueVisible;
        // RevenueHidden is computed, so its change is raised here by hand. The three Display
        // strings are not refreshed by this setter; the toggle command and OnFinancial raise them.
        set { Set(ref _revenueVisible, value); OnPropertyChanged(nameof(RevenueHidden)); }
    }
    public bool RevenueHidden => !_revenueVisible;

    /// <summary>
    /// While hidden this shows a fixed mask instead of the amount; when visible, the amount is
    /// formatted with the service's currency code as read at that moment.
    /// </summary>
    public string SessionRevenueDisplay => RevenueVisible
        ? Rennetor.Shared.Helpers.MoneyFormatter.Format(SessionRevenue, _svc.CurrentCurrencyCode)
        : "••••••";

    public string ProductRevenueDisplay => RevenueVisible
        ? Rennetor.Shared.Helpers.MoneyFormatter.Format(ProductRevenue, _svc.CurrentCurrencyCode)
        : "••••••";

    public string TotalRevenueDisplay => RevenueVisible
        ? Rennetor.Shared.Helpers.MoneyFormatter.Format(TotalRevenue, _svc.CurrentCurrencyCode)
        : "••••••";

    private int _peakSessions;
    public int PeakSessions
    {
        get => _peakSessions;
        set => Set(ref _peakSessions, value);
    }

    private int _totalDevices;
    public int TotalDevices
    {
        get => _totalDevices;
        set => Set(ref _totalDevices, value);
    }

    public string PeakDisplay => $"{PeakSessions}";

    // ── Chart range dropdown ─────────────────────────────────────────────────

    public List<ChartRangeOption> ChartRangeOptions { get; } = new()
    {
        new() { Label = "Last 24 Hours", Span = TimeSpan.FromHours(24) },
        new() { Label = "Last 2 Days",   Span = TimeSpan.FromDays(2)   },
        new() { Label = "Last 3 Days",   Span = TimeSpan.FromDays(3)   },
        new() { Label = "Last 4 Days",   Span = TimeSpan.FromDays(4)   },
        new() { Label = "Last 5 Days",   Span = TimeSpan.FromDays(5)   },
        new() { Label = "Last 6 Days",   Span = TimeSpan.FromDays(6)   },
        new() { Label = "Last 7 Days",   Span = TimeSpan.FromDays(7)   },
    };

    private ChartRangeOption _selectedChartRange;
    public ChartRangeOption SelectedChartRange
    {
        get => _selectedChartRange;
        set
        {
            // Only an actual change rebuilds the chart from the full history, so reselecting the
            // same range does no work; ChartTitle depends on the selection and is raised by hand.
            if (Set(ref _selectedChartRange, value))
            {
                RebuildSnapshots(_allSnapshots);
                OnPropertyChanged(nameof(ChartTitle));
            }
        }
    }

    public string ChartTitle => $"Active Sessions — {SelectedChartRange?.Label} (15-min intervals)";

    public ObservableCollection<TrafficSnapshot> Snapshots { get; } = new();

    // ── Top tile period presets ──────────────────────────────────────────────

    private TopTilePeriod _selectedPeriod = TopTilePeriod.Today;

    public bool IsPeriodToday
    {
        get => _selectedPeriod == TopTilePeriod.Today;
        set { if (value) SetPeriod(TopTilePeriod.Today); }
    }
    public bool IsPeriodYesterday
    {
        get => _selectedPeriod == TopTilePeriod.Yesterday;
        set { if (value) SetPeriod(TopTilePeriod.Yesterday); }
    }
    public bool IsPeriodLast7Days
    {
        get => _selectedPeriod == TopTilePeriod.Last7Days;
        set { if (value) SetPeriod(TopTilePeriod.Last7Days); }
    }
    public bool IsPeriodLast30Days
    {
        get => _selectedPeriod == TopTilePeriod.Last30Days;
        set { if (value) SetPeriod(TopTilePeriod.Last30Days); }
    }

    private void SetPeriod(TopTilePeriod period)
    {
        // Reselecting the active preset returns here without raising notifications or issuing
        // another financial request.
        if (_selectedPeriod == period) return;
        _selectedPeriod = period;
        OnPropertyChanged(nameof(IsPeriodToday));
        OnPropertyChanged(nameof(IsPeriodYesterday));
        OnPropertyChanged(nameof(IsPeriodLast7Days));
        OnPropertyChanged(nameof(IsPeriodLast30Days));
        // The returned task is discarded, so the setter returns without waiting for the request.
        _ = RefreshFinancialAsync();
    }

    private (DateTime from, DateTime to) GetSelectedPeriodRange()
    {
        var now = DateTime.Now;
        // Yesterday runs from the previous midnight to one second before today's midnight; at
        // 14:30 it covers 00:00:00 through 23:59:59 of the day before. Last7Days and Last30Days
        // are rolling windows ending now, not whole calendar days.
        return _selectedPeriod switch
        {
            TopTilePeriod.Today       => (now.Date,                 now),
            TopTilePeriod.Yesterday   => (now.Date.AddDays(-1),     now.Date.AddSeconds(-1)),
            TopTilePeriod.Last7Days   => (now.AddDays(-7),          now),
            TopTilePeriod.Last30Days  => (now.AddDays(-30),         now),
            _ => (now.Date, now),
        };
    }

    public RelayCommand      ToggleRevenueCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }

    public TrafficViewModel(AdminService svc)
    {
        _svc = svc;
        _selectedChartRange = ChartRangeOptions[0];
        _svc.TrafficStatsReceived += OnTraffic;
        _svc.FinancialSummaryReceived += OnFinancial;
        // The device count follows the latest pushed computer list. The update is marshalled to
        // the UI dispatcher before bound properties change, and nothing happens if there is no
        // current Application.
        _svc.ComputerListReceived += list =>
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                TotalDevices = list.Count;
                OnPropertyChanged(nameof(PeakDisplay));
            });

        ToggleRevenueCommand = new RelayCommand(_ =>
        {
            RevenueVisible = !RevenueVisible;
            OnPropertyChanged(nameof(SessionRevenueDisplay));
            OnPropertyChanged(nameof(ProductRevenueDisplay));
            OnPropertyChanged(nameof(TotalRevenueDisplay));
        });
        RefreshCommand = new AsyncRelayCommand(async _ =>
        {
            // Show cached data first
            var cached = LoadCache();
            // Cached snapshots reach the chart before any server call; an empty or unreadable
            // cache skips this step.
            if (cached.Count > 0)
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                    _allSnapshots = cached;
                    RebuildSnapshots(cached);
                });

            // Request only new data
            int lastId = cached.Count > 0 ? cached.Max(s => s.Id) : 0;
            // The highest cached Id marks the newest known snapshot: with cached Ids up to 40,
            // only later ones are requested. With no cache, lastId is 0 and the full set is
            // requested.
            if (lastId > 0)
                await _svc.GetTrafficStatsSinceAsync(lastId);
            else
                await _svc.GetTrafficStatsAsync();

            // Financial figures are requested after the traffic request completes, for whichever
            // period preset is selected.
            await RefreshFinancialAsync();
        });
    }

    /// <summary>
    /// Returns the task so RefreshCommand can await it, while SetPeriod discards it.
    /// </summary>
    public Task RefreshFinancialAsync()
    {
        var (from, to) = GetSelectedPeriodRange();
        return _svc.GetFinancialAsync(from, to);
    }

    private void OnTraffic(List<TrafficSnapshot> incoming)
    {
        // Merging runs inside the dispatcher call, as does the refresh command's cache load, so
        // both updates to _allSnapshots happen on the UI thread.
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            // Merge new snapshots (avoid duplicates by Id)
            var existingIds = new HashSet<int>(_allSnapshots.Select(s => s.Id));
            // Incoming Ids already held are skipped, so overlap between a since-request and cached
            // data doesn't duplicate points.
            foreach (var snap in incoming)
                if (!existingIds.Contains(snap.Id))
                    _allSnapshots.Add(snap);

            // Prune records older than 7 days so the in-memory cache stays bounded
            var cutoff = DateTime.Now.AddDays(-7);
            // Sorting after the merge matters because appended snapshots can be older than
            // existing ones, and ZeroFillGaps needs time order to detect gaps.
            _allSnapshots = _allSnapshots
                .Where(s => s.SnapshotTime >= cutoff)
                .OrderBy(s => s.SnapshotTime)
                .ToList();

            // Save to disk (keeps max 7 days of records)
            SaveCache(_allSnapshots);

            // Show based on current dropdown selection
            RebuildSnapshots(_allSnapshots);
        });
    }

    private void RebuildSnapshots(List<TrafficSnapshot> list)
    {
        // Falls back to 24 hours when no range is selected.
        var interval = SelectedChartRange?.Span ?? TimeSpan.FromHours(24);
        var cutoff = DateTime.Now - interval;
        var filtered = list.Where(s => s.SnapshotTime >= cutoff).ToList();

        Snapshots.Clear();
        // Zero-fill gaps so long downtimes show as 0 instead of frozen last-value.
        // Threshold is intentionally above the 15-min cron interval to avoid being
        // trigger-happy on a single skipped snapshot.
        foreach (var s in ZeroFillGaps(filtered))
            Snapshots.Add(s);

        // TotalDevices is seeded from the highest ConnectedClients seen only while it is still 0;
        // after a computer list sets a nonzero count, snapshots no longer change it.
        if (list.Count > 0 && TotalDevices == 0)
            TotalDevices = list.Max(s => s.ConnectedClients);
        OnPropertyChanged(nameof(Snapshots));
    }

    private static List<TrafficSnapshot> ZeroFillGaps(List<TrafficSnapshot> list)
    {
        // Fewer than two points can't contain a gap, so the input list itself is returned rather
        // than a copy.
        if (list.Count < 2) return list;

        var gap = TimeSpan.FromMinutes(30);
        var result = new List<TrafficSnapshot>(list.Count);
        for (int i = 0; i < list.Count; i++)
        {
            result.Add(list[i]);
            if (i == list.Count - 1) break;
            var next = list[i + 1];
            // The gap test is strictly greater than 30 minutes. Snapshots at 10:00 and 10:30 pass
            // untouched, while 10:00 and 11:15 get zero points at 10:01 and 11:14, so the line
            // drops to 0 and climbs back at the next real point. These synthetic points carry Id
            // -1 and go only into Snapshots, never into _allSnapshots or the saved file.
            if (next.SnapshotTime - list[i].SnapshotTime > gap)
            {
                // Flat-line to 0 until the next real snapshot so outages render as dips
                result.Add(new TrafficSnapshot
                {
                    Id = -1,
                    SnapshotTime = list[i].SnapshotTime.AddMinutes(1),
                    ActiveSessions = 0,
                    ConnectedClients = 0
                });
                result.Add(new TrafficSnapshot
                {
                    Id = -1,
                    SnapshotTime = next.SnapshotTime.AddMinutes(-1),
                    ActiveSessions = 0,
                    ConnectedClients = 0
                });
            }
        }
        return result;
    }

    private void OnFinancial(object obj)
    {
        // Anything other than a JObject is ignored; inside it, a missing field reads as 0.
        if (obj is not JObject fobj) return;
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            SessionRevenue  = fobj["SessionRevenue"]?.ToObject<decimal>() ?? 0;
            ProductRevenue  = fobj["ProductRevenue"]?.ToObject<decimal>() ?? 0;
            TotalSessions   = fobj["TotalSessions"]?.ToObject<int>() ?? 0;
            TotalRevenue    = fobj["TotalRevenue"]?.ToObject<decimal>() ?? 0;
            PeakSessions    = fobj["PeakActiveSessions"]?.ToObject<int>() ?? 0;
            OnPropertyChanged(nameof(SessionRevenueDisplay));
            OnPropertyChanged(nameof(ProductRevenueDisplay));
            OnPropertyChanged(nameof(TotalRevenueDisplay));
            OnPropertyChanged(nameof(PeakDisplay));
        });
    }

    private List<TrafficSnapshot> LoadCache()
    {
        try
        {
            // A missing file, unreadable JSON or a null deserialisation result all yield an empty
            // list, which makes RefreshCommand request the full history.
            if (!File.Exists(CacheFile)) return new List<TrafficSnapshot>();
            var json = File.ReadAllText(CacheFile);
            var all = Newtonsoft.Json.JsonConvert.DeserializeObject<List<TrafficSnapshot>>(json)
                      ?? new List<TrafficSnapshot>();
            // Safety: prune anything older than 7 days at load
            var cutoff = DateTime.Now.AddDays(-7);
            // Applies the same seven-day cutoff and time ordering as OnTraffic, since the file may
            // hold entries that aged past the cutoff after it was written.
            return all.Where(s => s.SnapshotTime >= cutoff).OrderBy(s => s.SnapshotTime).ToList();
        }
        catch (Exception) { return new List<TrafficSnapshot>(); }
    }

    private void SaveCache(List<TrafficSnapshot> list)
    {
        try
        {
            // Creates the folder on first save. Any I/O error is swallowed, leaving only the
            // in-memory history updated.
            Directory.CreateDirectory(CacheDir);
            File.WriteAllText(CacheFile, Newtonsoft.Json.JsonConvert.SerializeObject(list));
        }
        catch { }
    }
}
