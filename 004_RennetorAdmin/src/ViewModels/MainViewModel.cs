using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json;
using Rennetor.Admin.Services;
using Rennetor.Admin.Windows;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;

namespace Rennetor.Admin.ViewModels;

/// <summary>
/// The main window's model. It owns the service, the cache and each page's model, the saved
/// connection settings (admin_config.json under the admin data folder), signing in, the page
/// switch, and the reaction to the connection's events.
/// </summary>
public class MainViewModel : BaseViewModel
{
    private static readonly string ConfigPath = Path.Combine(AppPaths.Admin, "admin_config.json");

    private enum Page { Dashboard, Members, Bookings, Traffic, Requests, Debts, Logs, Reports, StockControl, Settings }

    private AdminConfig _config;
    private Page _page = Page.Dashboard;

    public AdminService      AdminSvc { get; }
    public AdminCacheService CacheSvc { get; }

    public DashboardViewModel       DashboardVM { get; }
    public MembersViewModel         MembersVM   { get; }
    public BookingsViewModel        BookingsVM  { get; }
    public TrafficViewModel         TrafficVM   { get; }
    public ProductRequestsViewModel RequestsVM  { get; }
    public DebtsViewModel           DebtsVM     { get; }
    public LogsViewModel            LogsVM      { get; }
    public ReportsViewModel         ReportsVM   { get; }
    public StockControlViewModel    StockVM     { get; }
    public SettingsViewModel        SettingsVM  { get; }

    // ── Sign-in ───────────────────────────────────────────────────────────
    private string _serverHost;
    private int    _serverPort;
    private string _adminUser;
    private string _adminPass = "";
    private bool   _isConnected;
    private bool   _showLoginOverlay = true;
    private string _statusText = "";

    public string ServerHost { get => _serverHost; set => Set(ref _serverHost, value); }
    public int    ServerPort { get => _serverPort; set => Set(ref _serverPort, value); }
    public string AdminUser  { get => _adminUser;  set => Set(ref _adminUser, value); }
    /// <summary>Copied from the password box right before connecting; cleared when the overlay hides.</summary>
    public string AdminPass  { get => _adminPass;  set => Set(ref _adminPass, value); }

    public bool IsConnected
    {
        get => _isConnected;
        private set => Set(ref _isConnected, value);
    }

    /// <summary>True while the login overlay covers the window: before sign-in, after a disconnect and on the idle lock.</summary>
    public bool ShowLoginOverlay
    {
        get => _showLoginOverlay;
        set => Set(ref _showLoginOverlay, value);
    }

    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }

    /// <summary>Idle minutes before the login overlay locks the window, from the server's AdminTimeoutMinutes setting; 0 turns the lock off.</summary>
    public int AdminTimeoutMinutes { get; private set; }

    public string CurrentCurrencyCode => AdminSvc.CurrentCurrencyCode;

    // ── Pages ─────────────────────────────────────────────────────────────
    public bool IsOnDashboard    => _page == Page.Dashboard;
    public bool IsOnMembers      => _page == Page.Members;
    public bool IsOnBookings     => _page == Page.Bookings;
    public bool IsOnTraffic      => _page == Page.Traffic;
    public bool IsOnRequests     => _page == Page.Requests;
    public bool IsOnDebts        => _page == Page.Debts;
    public bool IsOnLogs         => _page == Page.Logs;
    public bool IsOnReports      => _page == Page.Reports;
    public bool IsOnStockControl => _page == Page.StockControl;
    public bool IsOnSettings     => _page == Page.Settings;

    // A page is open to the signed-in employee when he has full access or its key.
    public bool NavDashboard    => HasPerm(PermissionKey.AdminDashboard);
    public bool NavMembers      => HasPerm(PermissionKey.AdminMembers);
    public bool NavBookings     => HasPerm(PermissionKey.AdminBookings);
    public bool NavTraffic      => HasPerm(PermissionKey.AdminTraffic);
    public bool NavRequests     => HasPerm(PermissionKey.AdminRequests);
    public bool NavDebts        => HasPerm(PermissionKey.AdminDebts);
    public bool NavLogs         => HasPerm(PermissionKey.AdminLogs);
    public bool NavReports      => HasPerm(PermissionKey.AdminReports);
    public bool NavStockControl => HasPerm(PermissionKey.ServerStockControl);
    public bool NavSettings     => HasPerm(PermissionKey.AdminSettings);

    public RelayCommand ShowDashboardCommand    { get; }
    public RelayCommand ShowMembersCommand      { get; }
    public RelayCommand ShowBookingsCommand     { get; }
    public RelayCommand ShowTrafficCommand      { get; }
    public RelayCommand ShowRequestsCommand     { get; }
    public RelayCommand ShowDebtsCommand        { get; }
    public RelayCommand ShowLogsCommand         { get; }
    public RelayCommand ShowReportsCommand      { get; }
    public RelayCommand ShowStockControlCommand { get; }
    public RelayCommand ShowSettingsCommand     { get; }
    public RelayCommand ShowGuestSalesCommand   { get; }
    public RelayCommand ShowLoginOverlayCommand { get; }
    public AsyncRelayCommand ConnectCommand     { get; }

    // ── Toolbar ───────────────────────────────────────────────────────────
    /// <summary>Add time needs the Dashboard and a selected PC with a member on it.</summary>
    public bool CanToolbarAddTime => IsOnDashboard && ToolbarTargets().Any(c => c.MemberId != null);
    /// <summary>Turn on needs a selected PC that is not connected.</summary>
    public bool CanToolbarTurnOn  => ToolbarTargets().Any(c => !c.IsConnected);
    /// <summary>Turn off needs a selected PC that is connected.</summary>
    public bool CanToolbarTurnOff => ToolbarTargets().Any(c => c.IsConnected);

    public MainViewModel()
    {
        _config = LoadConfig();
        _serverHost = _config.Host;
        _serverPort = _config.Port;
        _adminUser  = _config.User;
        TtsHelper.Enabled = _config.SoundEnabled;

        AdminSvc = new AdminService();
        CacheSvc = new AdminCacheService(AdminSvc);

        DashboardVM = new DashboardViewModel(AdminSvc, CacheSvc);
        MembersVM   = new MembersViewModel(AdminSvc, CacheSvc);
        BookingsVM  = new BookingsViewModel(AdminSvc, CacheSvc);
        TrafficVM   = new TrafficViewModel(AdminSvc);
        RequestsVM  = new ProductRequestsViewModel(AdminSvc, CacheSvc);
        DebtsVM     = new DebtsViewModel(AdminSvc, CacheSvc);
        LogsVM      = new LogsViewModel(AdminSvc);
        ReportsVM   = new ReportsViewModel(AdminSvc);
        StockVM     = new StockControlViewModel(AdminSvc, CacheSvc);
        SettingsVM  = new SettingsViewModel(this);

        ShowDashboardCommand    = new RelayCommand(_ => Navigate(Page.Dashboard),    _ => NavDashboard);
        ShowMembersCommand      = new RelayCommand(_ => Navigate(Page.Members),      _ => NavMembers);
        ShowBookingsCommand     = new RelayCommand(_ => Navigate(Page.Bookings),     _ => NavBookings);
        ShowTrafficCommand      = new RelayCommand(_ => Navigate(Page.Traffic),      _ => NavTraffic);
        ShowRequestsCommand     = new RelayCommand(_ => Navigate(Page.Requests),     _ => NavRequests);
        ShowDebtsCommand        = new RelayCommand(_ => Navigate(Page.Debts),        _ => NavDebts);
        ShowLogsCommand         = new RelayCommand(_ => Navigate(Page.Logs),         _ => NavLogs);
        ShowReportsCommand      = new RelayCommand(_ => Navigate(Page.Reports),      _ => NavReports);
        ShowStockControlCommand = new RelayCommand(_ => Navigate(Page.StockControl), _ => NavStockControl);
        ShowSettingsCommand     = new RelayCommand(_ => Navigate(Page.Settings),     _ => NavSettings);
        ShowGuestSalesCommand   = new RelayCommand(_ =>
            new GuestSalesWindow(AdminSvc, CacheSvc) { Owner = Application.Current?.MainWindow }.Show());
        ShowLoginOverlayCommand = new RelayCommand(_ => ShowLoginOverlay = true);
        ConnectCommand          = new AsyncRelayCommand(_ => ConnectAsync(false));

        AdminSvc.Error                     += msg => OnUi(() => StatusText = msg);
        AdminSvc.Disconnected              += () => OnUi(OnDisconnected);
        AdminSvc.ForceDisconnectedReceived += reason => OnUi(() =>
        {
            // Disconnect cancels the receive loop, so the loss is reported once (by Disconnect).
            AdminSvc.Disconnect();
            StatusText = reason;
        });
        AdminSvc.EmployeeProfileReceived   += _ => OnUi(ApplyPermissions);
        AdminSvc.CurrencyReceived          += _ => OnUi(() => OnPropertyChanged(nameof(CurrentCurrencyCode)));
        AdminSvc.LanguageReceived          += code => OnUi(() => App.ApplyLanguage(code));
        AdminSvc.CalendarSystemReceived    += _ => OnUi(BookingsVM.OnCalendarChanged);
        AdminSvc.UpdateStatusChanged       += text => OnUi(() => StatusText = text);
        AdminSvc.SettingsListReceived      += s => AdminTimeoutMinutes =
            s.TryGetValue("AdminTimeoutMinutes", out var v) && int.TryParse(v, out var m) ? m : 0;
        AdminSvc.BookingReminderReceived   += b => AdminToast.Show($"Booking soon: {b.CustomerName} on PC-{b.ComputerNumber:D2} at {b.StartTime:HH:mm}");

        DashboardVM.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(DashboardViewModel.SelectedComputer)
                or nameof(DashboardViewModel.HasMultiSelection) or nameof(DashboardViewModel.HasSession))
                RaiseToolbar();
        };
    }

    /// <summary>Writes the current connection settings to admin_config.json.</summary>
    public void SaveConfigPublic() => SaveConfig();

    // ── Connect / sign in ─────────────────────────────────────────────────
    private async Task ConnectAsync(bool forceDisconnect)
    {
        // Locked by the idle timer on a live connection: sign in again over it (the server may
        // switch the employee). A changed server or port drops it and is connected to below.
        if (IsConnected && (ServerHost != App.ServerIp || ServerPort != App.Port))
            AdminSvc.Disconnect();
        if (IsConnected)
        {
            if (await AdminSvc.ReAuthAsync(AdminUser, AdminPass))
            {
                App.Username = AdminUser;
                App.Password = AdminPass;
                StatusText = "";
                ShowLoginOverlay = false;
            }
            return;
        }

        // No server saved yet: ask the local network for one.
        if (string.IsNullOrWhiteSpace(ServerHost))
        {
            StatusText = "Looking for the server...";
            if (await AdminSvc.DiscoverServerAsync() is { } found)
            {
                ServerHost = found.host;
                ServerPort = found.port;
            }
            else { StatusText = "No server found. Enter its address."; return; }
        }

        StatusText = "Connecting...";
        var result = await AdminSvc.ConnectAsync(ServerHost, ServerPort, AdminUser, AdminPass,
            _config.AdminDeviceId, forceDisconnect, _config.RequestViewAll);
        switch (result)
        {
            case AdminConnectResult.Success:
                IsConnected = true;
                App.ServerIp = ServerHost;
                App.Port     = ServerPort;
                App.Username = AdminUser;
                App.Password = AdminPass;
                SaveConfig();
                StatusText = "";
                ShowLoginOverlay = false;
                RaiseToolbar();
                _ = LoadStartDataAsync();
                // False is no update, a timeout or a failed check: the check's own status line is
                // cleared, and a newer message stays.
                _ = AdminSvc.CheckForUpdateAsync().ContinueWith(t => OnUi(() =>
                {
                    if (!t.Result && StatusText == "Checking for updates...") StatusText = "";
                }));
                break;
            case AdminConnectResult.RequiresConfirmation:
                // The server's message (already in StatusText) says what continuing does.
                if (DarkMessageBox.Show(StatusText, "Device in use", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    await ConnectAsync(true);
                break;
        }
    }

    private void OnDisconnected()
    {
        IsConnected = false;
        StatusText = "Disconnected from the server.";
        ShowLoginOverlay = true;
        RaiseToolbar();
    }

    /// <summary>
    /// Fills the lists the pages and dialogs read before their own page was opened: settings (the
    /// idle lock's timeout), members, groups, payment methods, products, apps and the time-credit presets.
    /// </summary>
    private async Task LoadStartDataAsync()
    {
        try
        {
            await CacheSvc.Settings.GetAsync();
            await CacheSvc.Members.GetAsync();
            await CacheSvc.UserGroups.GetAsync();
            await CacheSvc.PaymentMethods.GetAsync();
            await CacheSvc.Products.GetAsync();
            await CacheSvc.Apps.GetAsync();
            await AdminSvc.GetTimeCreditPresetsAsync();
        }
        catch (Exception ex) { AppLogger.Warn($"Start data: {ex.Message}"); }
    }

    // ── Pages and permissions ─────────────────────────────────────────────
    private void Navigate(Page page)
    {
        _page = page;
        OnPropertyChanged(nameof(IsOnDashboard));
        OnPropertyChanged(nameof(IsOnMembers));
        OnPropertyChanged(nameof(IsOnBookings));
        OnPropertyChanged(nameof(IsOnTraffic));
        OnPropertyChanged(nameof(IsOnRequests));
        OnPropertyChanged(nameof(IsOnDebts));
        OnPropertyChanged(nameof(IsOnLogs));
        OnPropertyChanged(nameof(IsOnReports));
        OnPropertyChanged(nameof(IsOnStockControl));
        OnPropertyChanged(nameof(IsOnSettings));
        RaiseToolbar();
    }

    private bool HasPerm(string key)
    {
        var e = AdminSvc?.CurrentEmployee;
        // With no employee profile yet everything is open, as in DashboardViewModel.HasPerm.
        return e == null || e.IsFullAccess || PermissionKey.Has(e.Permissions, key);
    }

    private void ApplyPermissions()
    {
        MembersVM.CanViewTotalSpent  = HasPerm(PermissionKey.AdminViewFinancials);
        MembersVM.CanResetPassword   = HasPerm(PermissionKey.AdminResetPassword);
        MembersVM.CanClearNotes      = HasPerm(PermissionKey.AdminClearNotes);
        StockVM.CanAdjustStock       = HasPerm(PermissionKey.ServerAdjustStock);
        StockVM.CanSubmitStockReport = HasPerm(PermissionKey.ServerStockControl);

        foreach (var name in new[] { nameof(NavDashboard), nameof(NavMembers), nameof(NavBookings), nameof(NavTraffic),
                     nameof(NavRequests), nameof(NavDebts), nameof(NavLogs), nameof(NavReports),
                     nameof(NavStockControl), nameof(NavSettings) })
            OnPropertyChanged(name);
        foreach (var c in new[] { ShowDashboardCommand, ShowMembersCommand, ShowBookingsCommand, ShowTrafficCommand,
                     ShowRequestsCommand, ShowDebtsCommand, ShowLogsCommand, ShowReportsCommand,
                     ShowStockControlCommand, ShowSettingsCommand })
            c.RaiseCanExecuteChanged();
    }

    private IEnumerable<ComputerTileViewModel> ToolbarTargets()
    {
        if (DashboardVM == null) return Enumerable.Empty<ComputerTileViewModel>();
        if (DashboardVM.HasMultiSelection) return DashboardVM.SelectedComputers;
        return DashboardVM.SelectedComputer is { } single ? new[] { single } : Enumerable.Empty<ComputerTileViewModel>();
    }

    private void RaiseToolbar()
    {
        OnPropertyChanged(nameof(CanToolbarAddTime));
        OnPropertyChanged(nameof(CanToolbarTurnOn));
        OnPropertyChanged(nameof(CanToolbarTurnOff));
    }

    // ── admin_config.json ─────────────────────────────────────────────────
    private static AdminConfig LoadConfig()
    {
        AdminConfig? cfg = null;
        try
        {
            if (File.Exists(ConfigPath))
                cfg = JsonConvert.DeserializeObject<AdminConfig>(File.ReadAllText(ConfigPath));
        }
        catch (Exception ex) { AppLogger.Exception("Load admin_config.json", ex); }
        cfg ??= new AdminConfig("", 7000, "");
        // The server knows an admin PC by this id (device conflicts, allowed computers); one is
        // made on first start and kept.
        if (string.IsNullOrEmpty(cfg.AdminDeviceId))
        {
            cfg = cfg with { AdminDeviceId = Guid.NewGuid().ToString("N") };
            SaveConfig(cfg);
        }
        return cfg;
    }

    private void SaveConfig()
    {
        _config = _config with { Host = ServerHost ?? "", Port = ServerPort, User = AdminUser ?? "" };
        SaveConfig(_config);
    }

    private static void SaveConfig(AdminConfig cfg)
    {
        try { File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(cfg, Formatting.Indented)); }
        catch (Exception ex) { AppLogger.Exception("Save admin_config.json", ex); }
    }

    /// <summary>Service events arrive on the receive loop's thread; the view model changes on the dispatcher.</summary>
    private static void OnUi(Action a)
    {
        var d = Application.Current?.Dispatcher;
        if (d == null || d.CheckAccess()) a();
        else d.Invoke(a);
    }
}
