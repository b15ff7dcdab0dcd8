/*
 * Shows the last 24 hours of activity logs with type and text filters, whole-set sorting and pages
 * of 100. Refresh first shows logs from a JSON cache on disk, then asks the service only for
 * entries newer than the highest cached id, or for the full list if the cache is empty.
 * OnLogsReceived either merges or replaces the data, trims it to 24 hours, writes the cache back
 * and refilters. Every filter, search or sort change runs ApplyFilter, which rebuilds the sorted
 * filtered list, and RenderPage then copies one page of it into Logs and refreshes the paging
 * state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Rennetor.Admin.Services;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;
using Newtonsoft.Json;

namespace Rennetor.Admin.ViewModels;

public class LogsViewModel : BaseViewModel
{
    private readonly AdminService _svc;
    private static readonly string CacheDir  = AppPaths.Admin;
    private static readonly string CacheFile = Path.Combine(CacheDir, "logs_cache.json");

    /// <summary>
    /// Every log held for the last 24 hours, unsorted and unfiltered. _filtered is the sorted,
    /// filtered view of it from which pages are cut.
    /// </summary>
    private List<ActivityLog> _allLogs  = new();
    private List<ActivityLog> _filtered = new();

    public string CurrentCurrencyCode => _svc.CurrentCurrencyCode;

    public ObservableCollection<ActivityLog> Logs { get; } = new();

    /// <summary>Entries rendered per page. Sort and filter always apply across the whole set.</summary>
    public const int PageSize = 100;

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        private set => Set(ref _isLoading, value);
    }

    private LogType? _typeFilter;
    public LogType? TypeFilter
    {
        get => _typeFilter;
        set
        {
            // The page resets and the list refilters even when the value is unchanged.
            Set(ref _typeFilter, value);
            _currentPage = 1;
            ApplyFilter();
            // Notify all toggle radios so they reflect the current filter
            OnPropertyChanged(nameof(FilterAll));
            OnPropertyChanged(nameof(FilterSystem));
            OnPropertyChanged(nameof(FilterSession));
            OnPropertyChanged(nameof(FilterFinancial));
            OnPropertyChanged(nameof(FilterMember));
            OnPropertyChanged(nameof(FilterDevice));
            OnPropertyChanged(nameof(FilterEmployee));
        }
    }

    private string _search = "";
    public string Search
    {
        get => _search;
        // A new search term also sends the view back to page 1.
        set { Set(ref _search, value); _currentPage = 1; ApplyFilter(); }
    }

    // Toggle bindings — one per LogType group
    public bool FilterAll        { get => _typeFilter == null;               set { if (value) TypeFilter = null; } }
    /// <summary>
    /// Setting a toggle to false is ignored, so unchecking one radio never clears the filter. Only
    /// the newly checked radio writes TypeFilter.
    /// </summary>
    public bool FilterSystem     { get => _typeFilter == LogType.System;     set { if (value) TypeFilter = LogType.System; } }
    public bool FilterSession    { get => _typeFilter == LogType.Session;    set { if (value) TypeFilter = LogType.Session; } }
    public bool FilterFinancial  { get => _typeFilter == LogType.Financial;  set { if (value) TypeFilter = LogType.Financial; } }
    public bool FilterMember     { get => _typeFilter == LogType.Member;     set { if (value) TypeFilter = LogType.Member; } }
    public bool FilterDevice     { get => _typeFilter == LogType.Device;     set { if (value) TypeFilter = LogType.Device; } }
    public bool FilterEmployee   { get => _typeFilter == LogType.Employee;   set { if (value) TypeFilter = LogType.Employee; } }

    public string StatusText { get; private set; } = "";

    // ── Pagination ────────────────────────────────────────────────────────

    private int    _currentPage = 1;
    public  int    CurrentPage => _currentPage;
    /// <summary>
    /// Ceiling division with a floor of one page. For example, 250 entries give (250 + 99) / 100 =
    /// 3 pages, and 0 entries still give 1 page.
    /// </summary>
    public  int    TotalPages  => Math.Max(1, (_filtered.Count + PageSize - 1) / PageSize);
    public  string PageText    => $"Page {CurrentPage:N0} / {TotalPages:N0}";
    public  bool   CanPrevPage => _currentPage > 1;
    public  bool   CanNextPage => _currentPage < TotalPages;

    public RelayCommand FirstPageCommand { get; }
    public RelayCommand PrevPageCommand  { get; }
    public RelayCommand NextPageCommand  { get; }
    public RelayCommand LastPageCommand  { get; }

    public AsyncRelayCommand RefreshCommand { get; }

    // ── Sorting (whole-dataset) ───────────────────────────────────────────

    private string                 _sortProperty  = nameof(ActivityLog.DateTime);
    /// <summary>
    /// By default the newest entries come first.
    /// </summary>
    private ListSortDirection      _sortDirection = ListSortDirection.Descending;

    public LogsViewModel(AdminService svc)
    {
        _svc = svc;
        _svc.ActivityLogListReceived += OnLogsReceived;

        // The can-execute checks are re-queried after each render, so the buttons grey out at
        // either end of the list.
        FirstPageCommand = new RelayCommand(_ => GoToPage(1),             _ => CanPrevPage);
        PrevPageCommand  = new RelayCommand(_ => GoToPage(_currentPage-1), _ => CanPrevPage);
        NextPageCommand  = new RelayCommand(_ => GoToPage(_currentPage+1), _ => CanNextPage);
        LastPageCommand  = new RelayCommand(_ => GoToPage(TotalPages),    _ => CanNextPage);

        RefreshCommand = new AsyncRelayCommand(async _ =>
        {
            IsLoading = true;
            // Cached entries are shown at once so the grid isn't empty while the service request
            // is pending.
            var cached = LoadCache();
            if (cached.Count > 0)
            {
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                    _allLogs = cached;
                    ApplyFilter();
                    StatusText = $"{_filtered.Count:N0} entries (cached) · refreshing…";
                    OnPropertyChanged(nameof(StatusText));
                });
            }
            // The highest cached id becomes the incremental cursor. It is also stored in
            // _lastSinceId so the reply can be told apart from a full list.
            var since = cached.Count > 0 ? cached.Max(l => l.Id) : 0;
            _lastSinceId = since;
            if (since > 0) await _svc.GetActivityLogsSinceAsync(since);
            else           await _svc.GetActivityLogsAsync();
        });
    }

    /// <summary>
    /// Unsubscribes from the service event. Otherwise the service's delegate keeps this instance
    /// alive and it keeps handling pushes.
    /// </summary>
    public void Detach() => _svc.ActivityLogListReceived -= OnLogsReceived;

    /// <summary>
    /// Applies a sort triggered by a click on any column header. Sorting covers the whole
    /// filtered set; the view renders one page at a time.
    /// </summary>
    public void SetSort(string propertyName, ListSortDirection direction)
    {
        // A null or empty column name leaves the current sort as it is.
        if (string.IsNullOrEmpty(propertyName)) return;
        _sortProperty  = propertyName;
        _sortDirection = direction;
        _currentPage   = 1;
        ApplyFilter();
    }

    private void GoToPage(int page)
    {
        // With 3 pages, a request for page 0 becomes 1 and a request for page 7 becomes 3. A
        // request for the page already shown does nothing.
        int clamped = Math.Min(Math.Max(1, page), TotalPages);
        if (clamped == _currentPage) return;
        _currentPage = clamped;
        RenderPage();
    }

    // Highest cached ID sent with the last incremental fetch; a response that
    // still contains IDs at or below it is taken as a full reload.
    private int _lastSinceId;

    private void OnLogsReceived(List<ActivityLog> incoming)
    {
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            // Incoming ids at or below the cursor mean the reply was a full list, so it replaces
            // the cache. Otherwise only ids not already held are appended.
            if (_lastSinceId > 0 && incoming.Any(l => l.Id <= _lastSinceId))
                _allLogs = new List<ActivityLog>(incoming);
            else
            {
                var seenIds = new HashSet<int>(_allLogs.Select(l => l.Id));
                foreach (var log in incoming)
                    if (!seenIds.Contains(log.Id))
                        _allLogs.Add(log);
            }

            // Always trim to the last 24 h on the client — guards against a
            // server that returns full history even when given a sinceId.
            var cutoff = DateTime.Now.AddHours(-24);
            // Entries older than 24 hours from now are dropped before the data is cached, filtered
            // or shown.
            _allLogs = _allLogs.Where(l => l.DateTime >= cutoff).ToList();

            SaveCache(_allLogs);
            IsLoading = false;
            ApplyFilter();
        });
    }

    private void ApplyFilter()
    {
        // The match is a case-insensitive substring search over action, details, member and
        // employee name. A blank search disables it.
        var q   = _search?.Trim().ToLower() ?? "";
        var src = _allLogs.AsEnumerable();

        if (_typeFilter != null)
            src = src.Where(l => l.LogType == _typeFilter.Value);

        if (!string.IsNullOrEmpty(q))
            src = src.Where(l =>
                l.Action.ToLower().Contains(q)          ||
                l.Details.ToLower().Contains(q)         ||
                l.MemberUsername.ToLower().Contains(q)  ||
                l.EmployeeName.ToLower().Contains(q));

        // Sorting runs over the whole filtered set before paging. The page is then clamped,
        // because a narrower filter can leave fewer pages than the current page number.
        _filtered = Sort(src).ToList();

        if (_currentPage > TotalPages) _currentPage = TotalPages;
        RenderPage();
    }

    private IEnumerable<ActivityLog> Sort(IEnumerable<ActivityLog> source)
    {
        // Column names map to sort keys; any unknown name falls back to the timestamp. The log
        // type is cast to int, so it sorts by numeric enum value.
        Func<ActivityLog, object?> keySelector = _sortProperty switch
        {
            nameof(ActivityLog.LogType)        => l => (int)l.LogType,
            nameof(ActivityLog.ComputerNumber) => l => l.ComputerNumber,
            nameof(ActivityLog.EmployeeName)   => l => l.EmployeeName,
            nameof(ActivityLog.MemberUsername) => l => l.MemberUsername,
            nameof(ActivityLog.Action)         => l => l.Action,
            nameof(ActivityLog.Details)        => l => l.Details,
            nameof(ActivityLog.Cost)           => l => l.Cost,
            _                                  => l => l.DateTime,
        };

        return _sortDirection == ListSortDirection.Descending
            ? source.OrderByDescending(keySelector)
            : source.OrderBy(keySelector);
    }

    private void RenderPage()
    {
        int total = _filtered.Count;
        // Page 2 skips 100 entries and takes entries 101 to 200.
        int skip  = (_currentPage - 1) * PageSize;
        if (skip < 0) skip = 0;

        Logs.Clear();
        foreach (var log in _filtered.Skip(skip).Take(PageSize))
            Logs.Add(log);

        // With 250 entries, page 3 reads "201–250 of 250". An empty list reads "0–0 of 0".
        int from = total == 0 ? 0 : skip + 1;
        int to   = Math.Min(skip + PageSize, total);
        StatusText = $"{from:N0}–{to:N0} of {total:N0} entries · last 24 h";

        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(CurrentPage));
        OnPropertyChanged(nameof(TotalPages));
        OnPropertyChanged(nameof(PageText));
        OnPropertyChanged(nameof(CanPrevPage));
        OnPropertyChanged(nameof(CanNextPage));
        // Makes each page button re-check whether it can run.
        FirstPageCommand.RaiseCanExecuteChanged();
        PrevPageCommand.RaiseCanExecuteChanged();
        NextPageCommand.RaiseCanExecuteChanged();
        LastPageCommand.RaiseCanExecuteChanged();
    }

    private static List<ActivityLog> LoadCache()
    {
        try
        {
            // A missing file, an unreadable file or JSON that deserializes to null all give an
            // empty list, and so a full fetch.
            if (!File.Exists(CacheFile)) return new();
            var logs = JsonConvert.DeserializeObject<List<ActivityLog>>(File.ReadAllText(CacheFile)) ?? new();
            var cutoff = DateTime.Now.AddHours(-24);
            var filtered = logs.Where(l => l.DateTime >= cutoff).OrderByDescending(l => l.DateTime).ToList();
            // The file is rewritten only when expired entries were removed.
            if (filtered.Count != logs.Count) SaveCache(filtered);
            return filtered;
        }
        catch { return new(); }
    }

    private static void SaveCache(List<ActivityLog> logs)
    {
        // The cache folder is created if needed, and any write failure is ignored, so the cache
        // never blocks the log view.
        try { Directory.CreateDirectory(CacheDir); File.WriteAllText(CacheFile, JsonConvert.SerializeObject(logs)); }
        catch { }
    }
}
