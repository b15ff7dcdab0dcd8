/*
 * Holds the bindable state behind the server admin screens as one part of MainViewModel: the app
 * entry form, admin sign-in, general and client settings, licence display, client theme, and
 * device and employee selection. Most members pair a backing field with a setter that raises
 * OnChanged, so bound views refresh. Computed values such as IsLocked, the Tab flags and the
 * licence strings have no setter of their own, so the setters or refresh methods that change their
 * inputs announce them. Signing in sets CurrentEmployee, which re-raises every tab flag and
 * re-checks edit rights through CanEditEmployee. Theme setters rebuild PreviewTheme after each
 * edit, and EnforceDeviceLimit trims computers to the licence cap.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using System.IO;
using Rennetor.Shared.Models;

namespace Rennetor.Server.ViewModels;

public partial class MainViewModel : INotifyPropertyChanged
{
    // App form properties
    public string AppImagePath
    {
        // These form setters only store the value and raise OnChanged. The literal names must
        // match the property names exactly, or bound controls never see the change.
        get => _appImg;
        set { _appImg = value; OnChanged("AppImagePath"); }
    }

    public string AppWorkingDir
    {
        get => _appWd;
        set { _appWd = value; OnChanged("AppWorkingDir"); }
    }

    public string AppLaunchUri
    {
        get => _appLaunchUri;
        set { _appLaunchUri = value; OnChanged("AppLaunchUri"); }
    }
    public string AppProcessName
    {
        get => _appProcessName;
        set { _appProcessName = value; OnChanged(nameof(AppProcessName)); }
    }
    public string AppSortOrder
    {
        get => _appSortOrder;
        set { _appSortOrder = value; OnChanged(nameof(AppSortOrder)); }
    }
    public bool AppEnabled
    {
        get => _appEnabled;
        set { _appEnabled = value; OnChanged(nameof(AppEnabled)); }
    }

    public bool AppAllowLeaderboard
    {
        get => _appAllowLeaderboard;
        set { _appAllowLeaderboard = value; OnChanged("AppAllowLeaderboard"); }
    }

    public bool AppDisableSecurity
    {
        get => _appDisableSecurity;
        set { _appDisableSecurity = value; OnChanged("AppDisableSecurity"); }
    }

    public bool AppAllowExclusiveFullscreen
    {
        get => _appAllowExclusiveFullscreen;
        set { _appAllowExclusiveFullscreen = value; OnChanged("AppAllowExclusiveFullscreen"); }
    }

    public bool AppSuspendShellOnLaunch
    {
        get => _appSuspendShellOnLaunch;
        set { _appSuspendShellOnLaunch = value; OnChanged(nameof(AppSuspendShellOnLaunch)); }
    }

    public Rennetor.Shared.Models.SecurityProfile AppSecurityProfileObj
    {
        get => _appSecurityProfileObj;
        set { _appSecurityProfileObj = value; OnChanged("AppSecurityProfileObj"); }
    }

    public int AppCategoryIndex
    {
        get => _appCatIdx;
        set { _appCatIdx = value; OnChanged("AppCategoryIndex"); }
    }
    public Rennetor.Shared.Models.AppType NewAppType
    {
        get => _newAppType;
        set { _newAppType = value; OnChanged("NewAppType"); }
    }
    /// <summary>
    /// Built once from every AppType value in declaration order, so a new enum member appears in
    /// the picker without further code.
    /// </summary>
    public Rennetor.Shared.Models.AppType[] AppTypeOptions { get; } = System.Enum.GetValues<Rennetor.Shared.Models.AppType>();

    // ===== Authentication (Admin Login) =====
    public bool IsAuthenticated
    {
        // IsLocked is derived from the same field, so the setter raises both names. Without the
        // second notification, a control bound to IsLocked would keep its old state.
        get => _isAuthenticated;
        set
        {
            _isAuthenticated = value;
            OnChanged(nameof(IsAuthenticated));
            OnChanged(nameof(IsLocked));
        }
    }

    public bool IsLocked => !_isAuthenticated;
    // The employee currently signed in (null until a successful login).
    public Rennetor.Shared.Models.Employee? CurrentEmployee
    {
        // Besides storing the signed-in employee, the setter re-announces everything that depends
        // on who is signed in: the tab flags, edit rights over the selected row, the permission
        // editor's state, and whether the password-change command may run.
        get => _currentEmployee;
        set
        {
            _currentEmployee = value;
            // Every permission checkbox item stays bound to the selected employee row, whichever
            // employee is signed in. SelectedEmployee rebinds them when a row is picked.
            foreach (var pi in AllPermItems) pi.Employee = _selectedEmployee;
            NotifyTabVisibility();
            OnChanged(nameof(CanEditSelectedEmployee));
            OnChanged(nameof(PermEditorVisible));
            OnChanged(nameof(PermEditorBlockReason));
            ChangeEmployeePasswordCommand?.RaiseCanExecuteChanged();
        }
    }

    // Tab visibility: a logged-in staff member only sees the screens they hold permission for.
    private bool CanTab(string key) => _currentEmployee == null
        || _currentEmployee.IsFullAccess
        || Rennetor.Shared.Models.PermissionKey.HasAccess(_currentEmployee.Permissions, key);

    private void NotifyTabVisibility()
    {
        // Raises a change for each tab flag, grouped sections included. The flags are computed, so
        // a view re-reads them only when they are named here; a new Tab property must be added to
        // this list to react to sign-in.
        string[] tabProps = { nameof(TabDashboard), nameof(TabDevices), nameof(TabDeviceTypes), nameof(TabProducts),
            nameof(TabProductCats), nameof(TabEmployees), nameof(TabUserGroups), nameof(TabApps), nameof(TabAppCats),
            nameof(TabSettings), nameof(TabPaymentMethods), nameof(TabOfferPackages), nameof(TabPricing), nameof(TabNews),
            nameof(TabAdminDevices), nameof(TabSecurityProfiles), nameof(TabEmployeeGroups), nameof(TabAppearance),
            nameof(TabClientSettings), nameof(TabFinancialSettings), nameof(TabDbCleanup), nameof(TabApplications),
            nameof(TabAdminConfig), nameof(TabFinancials), nameof(TabPersonalFiles) };
        foreach (var p in tabProps) OnChanged(p);
    }

    public bool TabDashboard     => true;
    /// <summary>
    /// CanTab returns true when nobody is signed in or the employee has full access. Otherwise it
    /// defers to PermissionKey.HasAccess with the employee's permission string and this key.
    /// Dashboard is the one tab shown unconditionally.
    /// </summary>
    public bool TabDevices       => CanTab("server:devices");
    public bool TabDeviceTypes   => CanTab("server:devicetypes");
    public bool TabProducts      => CanTab("server:products");
    public bool TabProductCats   => CanTab("server:productcats");
    public bool TabEmployees     => CanTab("server:employees");
    public bool TabUserGroups    => CanTab("server:usergroups");
    public bool TabApps          => CanTab("server:apps");
    public bool TabAppCats       => CanTab("server:appcats");
    public bool TabSettings      => CanTab("server:settings");
    public bool TabPaymentMethods=> CanTab("server:paymentmethods");
    public bool TabOfferPackages => CanTab("server:offers");
    public bool TabPricing       => CanTab("server:pricing");
    public bool TabNews          => CanTab("server:news");
    public bool TabAdminDevices  => CanTab("server:admindevices");
    public bool TabSecurityProfiles => CanTab("server:securityprofiles");
    public bool TabPersonalFiles => CanTab("server:personalfiles");
    public bool TabEmployeeGroups => CanTab("server:employeegroups");
    public bool TabAppearance    => CanTab("server:appearance");
    public bool TabClientSettings => CanTab("server:clientsettings");
    public bool TabFinancialSettings => CanTab("server:financialsettings");
    public bool TabDbCleanup     => CanTab("server:dbcleanup");
    // Grouped nav sections — visible when ANY of their sub-tabs is permitted.
    public bool TabApplications  => TabApps || TabAppCats;
    public bool TabAdminConfig   => TabEmployees || TabEmployeeGroups || TabAdminDevices;
    /// <summary>
    /// For example, an employee holding only server:products gets TabProducts true and therefore
    /// TabFinancials true, while TabPricing, TabOfferPackages and the rest stay false.
    /// </summary>
    public bool TabFinancials    => TabPricing || TabProducts || TabOfferPackages || TabPaymentMethods || TabFinancialSettings;

    public string AuthUsername
    {
        get => _authUser;
        set { _authUser = value; OnChanged(nameof(AuthUsername)); }
    }

    public string AuthPassword
    {
        get => _authPass;
        set { _authPass = value; OnChanged(nameof(AuthPassword)); }
    }

    public string AuthError
    {
        get => _authError;
        // HasAuthError is computed from the same field, so both names are raised. A null or empty
        // message hides the error.
        set { _authError = value; OnChanged(nameof(AuthError)); OnChanged(nameof(HasAuthError)); }
    }
    public bool HasAuthError => !string.IsNullOrEmpty(_authError);

    /// <summary>
    /// Both commands hold null until assigned through the private setter. The null-forgiving
    /// initializer only silences the nullable warning.
    /// </summary>
    public RelayCommand AuthCommand { get; private set; } = null!;
    public RelayCommand LogoutCommand { get; private set; } = null!;

    /// <summary>Lock the admin session.</summary>
    public void Lock()
    {
        // Returns early when already locked, so a repeated call neither clears the form again nor
        // writes a second log line.
        if (!IsAuthenticated) return;
        // Going through the property rather than the field raises IsAuthenticated and IsLocked
        // together.
        IsAuthenticated = false;
        AuthUsername = "";
        AuthPassword = "";
        AuthError = "";
        // CurrentEmployee is left as it is here, so the log line still names who locked the
        // session. "unknown" appears only when no employee was set.
        AddLog($"[Auth] '{CurrentEmployee?.Username ?? "unknown"}' locked the session.");
    }

    // ---- Personal Files Preset ----
    public string SecretHotkey
    {
        get => _secretKey;
        set { _secretKey = value; OnChanged(nameof(SecretHotkey)); }
    }

    // ===== General Settings =====
    public bool AllowEmpFreeLogin
    {
        get => _allowEmpFreeLogin;
        set { _allowEmpFreeLogin = value; OnChanged("AllowEmpFreeLogin"); }
    }

    /// <summary>
    /// The minute values are stored as given, with no range check in these setters.
    /// </summary>
    public int AutoShutdownMinutes
    {
        get => _autoShutdownMinutes;
        set { _autoShutdownMinutes = value; OnChanged("AutoShutdownMinutes"); }
    }

    public int AdminTimeoutMinutes
    {
        get => _adminTimeoutMinutes;
        set { _adminTimeoutMinutes = value; OnChanged("AdminTimeoutMinutes"); }
    }

    public int AutoScreenOffMinutes
    {
        get => _autoScreenOffMinutes;
        set { _autoScreenOffMinutes = value; OnChanged("AutoScreenOffMinutes"); }
    }

    public bool ClientBookingReminder
    {
        get => _clientBookingReminder;
        set { _clientBookingReminder = value; OnChanged("ClientBookingReminder"); }
    }

    /// <summary>Whether launched clients may transfer wallet balance to another user (peer-to-peer).</summary>
    public bool AllowBalanceTransfer
    {
        get => _allowBalanceTransfer;
        set { _allowBalanceTransfer = value; OnChanged(nameof(AllowBalanceTransfer)); }
    }

    /// <summary>
    /// These feature flags start true, so a fresh view model has news, leaderboard and broadcast
    /// enabled before anything assigns them.
    /// </summary>
    private bool _enableNews = true;
    public bool EnableNews
    {
        get => _enableNews;
        set { _enableNews = value; OnChanged("EnableNews"); }
    }

    private bool _enableLeaderboard = true;
    public bool EnableLeaderboard
    {
        get => _enableLeaderboard;
        set { _enableLeaderboard = value; OnChanged(nameof(EnableLeaderboard)); }
    }

    public int DefaultLeaderboardGameId
    {
        get => _defaultLeaderboardGameId;
        set { _defaultLeaderboardGameId = value; OnChanged(nameof(DefaultLeaderboardGameId)); }
    }

    /// <summary>Games available to the client Leaderboard.</summary>
    public ObservableCollection<LeaderboardGame> LeaderboardGameOptions { get; } = new();

    private bool _enableBroadcast = true;
    public bool EnableBroadcast
    {
        get => _enableBroadcast;
        set { _enableBroadcast = value; OnChanged("EnableBroadcast"); }
    }

    public bool RequireRulesAcceptance
    {
        get => _requireRulesAcceptance;
        set { _requireRulesAcceptance = value; OnChanged("RequireRulesAcceptance"); }
    }

    public string ClientRulesText
    {
        get => _clientRulesText;
        set { _clientRulesText = value; OnChanged("ClientRulesText"); }
    }

    // ===== Client Settings =====
    public string CenterName
    {
        get => _centerName;
        set { _centerName = value; OnChanged("CenterName"); }
    }

    public bool ClientShowRulesButton
    {
        get => _clientShowRulesButton;
        set { _clientShowRulesButton = value; OnChanged("ClientShowRulesButton"); }
    }

    public bool RulesEditorOpen
    {
        get => _rulesEditorOpen;
        set { _rulesEditorOpen = value; OnChanged("RulesEditorOpen"); }
    }

    public bool ClientShowTransactions
    {
        get => _clientShowTransactions;
        set { _clientShowTransactions = value; OnChanged("ClientShowTransactions"); }
    }

    public bool ClientShowMilestones
    {
        get => _clientShowMilestones;
        set { _clientShowMilestones = value; OnChanged("ClientShowMilestones"); }
    }

    public bool ClientShowHardwareInfo
    {
        get => _clientShowHardwareInfo;
        set { _clientShowHardwareInfo = value; OnChanged("ClientShowHardwareInfo"); }
    }

    /// <summary>
    /// The client feature buttons in this group also default to shown; ClientShowProductOrdering
    /// and the others without an initializer start false.
    /// </summary>
    private bool _clientShowBookSeat = true;
    public bool ClientShowBookSeat
    {
        get => _clientShowBookSeat;
        set { _clientShowBookSeat = value; OnChanged("ClientShowBookSeat"); }
    }
    private bool _clientShowGiftOffer = true;
    public bool ClientShowGiftOffer
    {
        get => _clientShowGiftOffer;
        set { _clientShowGiftOffer = value; OnChanged("ClientShowGiftOffer"); }
    }
    private bool _clientShowGameWish = true;
    public bool ClientShowGameWish
    {
        get => _clientShowGameWish;
        set { _clientShowGameWish = value; OnChanged("ClientShowGameWish"); }
    }
    public bool ClientShowProductOrdering
    {
        get => _clientShowProductOrdering;
        set { _clientShowProductOrdering = value; OnChanged("ClientShowProductOrdering"); }
    }
    private bool _clientShowOnlineMembers = true;
    public bool ClientShowOnlineMembers
    {
        get => _clientShowOnlineMembers;
        set { _clientShowOnlineMembers = value; OnChanged("ClientShowOnlineMembers"); }
    }

    private bool _clientShowHelpRequest = true;
    public bool ClientShowHelpRequest
    {
        get => _clientShowHelpRequest;
        set { _clientShowHelpRequest = value; OnChanged("ClientShowHelpRequest"); }
    }

    public bool ClientShowAccentColorPicker
    {
        get => _clientShowAccentColorPicker;
        set { _clientShowAccentColorPicker = value; OnChanged(nameof(ClientShowAccentColorPicker)); }
    }

    /// <summary>Comma-separated FeatureIds hidden from the client top bar.</summary>
    public string HiddenTrayIcons
    {
        get => _hiddenTrayIcons;
        set { _hiddenTrayIcons = value; OnChanged("HiddenTrayIcons"); }
    }
    // Per-event notification sounds.
    private bool _enableSoundRemaining10m = true;
    /// <summary>
    /// Each notification sound defaults to on and is toggled on its own.
    /// </summary>
    public bool EnableSoundRemaining10m
    {
        get => _enableSoundRemaining10m;
        set { _enableSoundRemaining10m = value; OnChanged("EnableSoundRemaining10m"); }
    }

    private bool _enableSoundMessageFromAdmin = true;
    public bool EnableSoundMessageFromAdmin
    {
        get => _enableSoundMessageFromAdmin;
        set { _enableSoundMessageFromAdmin = value; OnChanged("EnableSoundMessageFromAdmin"); }
    }

    private bool _enableSoundBooking30m = true;
    public bool EnableSoundBooking30m
    {
        get => _enableSoundBooking30m;
        set { _enableSoundBooking30m = value; OnChanged("EnableSoundBooking30m"); }
    }

    private bool _enableSoundBooking10m = true;
    public bool EnableSoundBooking10m
    {
        get => _enableSoundBooking10m;
        set { _enableSoundBooking10m = value; OnChanged("EnableSoundBooking10m"); }
    }

    public bool AllowReplyToMessages
    {
        get => _allowReplyToMessages;
        set { _allowReplyToMessages = value; OnChanged("AllowReplyToMessages"); }
    }

    public int BackupIntervalValue
    {
        get => _backupIntervalValue;
        set { _backupIntervalValue = value; OnChanged("BackupIntervalValue"); }
    }

    public string BackupIntervalUnit
    {
        get => _backupIntervalUnit;
        set { _backupIntervalUnit = value; OnChanged("BackupIntervalUnit"); }
    }
    /// <summary>
    /// The unit options are fixed strings. BackupIntervalUnit holds one of them and
    /// BackupIntervalValue the count, for example 6 with "Hours".
    /// </summary>
    public string[] BackupIntervalUnitOptions { get; } = new[] { "Minutes", "Hours", "Days" };

    public int BackupRetentionDays
    {
        get => _backupRetentionDays;
        set { _backupRetentionDays = value; OnChanged("BackupRetentionDays"); }
    }

    public string AutoLoginUsername
    {
        get => _autoLoginUsername;
        set { _autoLoginUsername = value; OnChanged("AutoLoginUsername"); }
    }

    public string AutoLoginPassword
    {
        get => _autoLoginPassword;
        set { _autoLoginPassword = value; OnChanged("AutoLoginPassword"); }
    }

    /// <summary>
    /// Read through from the backup service on each get. It has no setter and raises no change of
    /// its own.
    /// </summary>
    public string BackupFolderPath => _backupService.BackupDir;

    public string LastBackupAtDisplay
    {
        get
        {
            // Read fresh from the database on every get rather than cached. An empty or
            // unparseable value shows "Never". TryParse uses the current culture, and a parsed
            // value is always re-shown in the fixed year-month-day 24-hour layout.
            string raw = _db.GetSetting("LastBackupAt", "");
            if (System.DateTime.TryParse(raw, out var dt))
                return dt.ToString("yyyy-MM-dd HH:mm:ss");
            return "Never";
        }
    }

    public string LanguageServer
    {
        get => _languageServer;
        // Setting the server language also updates CurrentLanguageCode and applies the language to
        // the running app before the change is announced. LanguageAdmin and LanguageClient only
        // store their value.
        set { _languageServer = value; CurrentLanguageCode = value; Rennetor.Server.App.ApplyLanguage(value); OnChanged("LanguageServer"); }
    }
    public string LanguageAdmin
    {
        get => _languageAdmin;
        set { _languageAdmin = value; OnChanged("LanguageAdmin"); }
    }
    public string LanguageClient
    {
        get => _languageClient;
        set { _languageClient = value; OnChanged("LanguageClient"); }
    }
    public int PortSetting
    {
        get => _portSetting;
        set { _portSetting = value; OnChanged("PortSetting"); }
    }
    public Rennetor.Shared.Models.LocaleInfo[] LanguageOptions { get; } = Rennetor.Shared.Models.LocaleCatalog.All;

    public string Currency
    {
        get => _currency;
        // Also copies the code into CurrentCurrencyCode, so anything reading that value follows
        // the setting as soon as it changes.
        set { _currency = value; CurrentCurrencyCode = value; OnChanged("Currency"); }
    }
    public Rennetor.Shared.Models.CurrencyInfo[] CurrencyOptions { get; } = Rennetor.Shared.Models.CurrencyCatalog.All;

    public string CalendarSystem
    {
        get => _calendarSystem;
        set { _calendarSystem = value; OnChanged("CalendarSystem"); }
    }
    public string[] CalendarOptions { get; } = { "Christian", "Solar", "Lunar" };

    // ===== License (server side) =====
    public string LicenseStatusDisplay => _license.Status switch
    {
        Rennetor.Shared.Licensing.LicenseStatus.Valid => "Active",
        Rennetor.Shared.Licensing.LicenseStatus.Missing => "Not Activated",
        Rennetor.Shared.Licensing.LicenseStatus.BadSignature => "Invalid Key",
        Rennetor.Shared.Licensing.LicenseStatus.HardwareMismatch => "Wrong Hardware",
        Rennetor.Shared.Licensing.LicenseStatus.Expired => "Expired",
        Rennetor.Shared.Licensing.LicenseStatus.ClockRollback => "Clock Error",
        Rennetor.Shared.Licensing.LicenseStatus.DeviceLimitExceeded => "Device Limit Exceeded",
        Rennetor.Shared.Licensing.LicenseStatus.Revoked => "Revoked",
        Rennetor.Shared.Licensing.LicenseStatus.ActivationRequiresInternet => "Needs Internet",
        _ => "Unknown",
    };

    /// <summary>
    /// Only LicenseStatus.Valid is shown green; every other status is red. That includes any status
    /// missing from the switch above, which falls to its discard arm and reads "Unknown".
    /// </summary>
    public string LicenseStatusColor => _license.Status == Rennetor.Shared.Licensing.LicenseStatus.Valid ? "#2BE08B" : "#FF5470";

    public string LicenseCustomerName => _license.CurrentLicense?.CustomerName ?? "—";
    public string LicenseExpiryDisplay => _license.CurrentLicense == null ? "—"
        : Rennetor.Shared.Helpers.DateFormatter.FormatDate(_license.CurrentLicense.ExpiresAtUtc.ToLocalTime());
    /// <summary>
    /// Pairs the Computers count with the licence cap, so 7 computers under MaxDevices 10 give "7 /
    /// 10". Without a licence, the cap side shows a dash.
    /// </summary>
    public string LicenseDevicesDisplay => $"{Computers.Count} / {(_license.CurrentLicense != null ? _license.CurrentLicense.MaxDevices.ToString() : "—")}";
    public string LicenseHardwareId => _license.HardwareId;

    public RelayCommand CopyHardwareIdCommand { get; }

    public void RefreshLicenseDisplay()
    {
        // These strings are computed from the licence service and the Computers list. This method
        // must run after either changes, or the view keeps showing the old text.
        OnChanged(nameof(LicenseStatusDisplay));
        OnChanged(nameof(LicenseStatusColor));
        OnChanged(nameof(LicenseCustomerName));
        OnChanged(nameof(LicenseExpiryDisplay));
        OnChanged(nameof(LicenseDevicesDisplay));
        // CanStart reads the licence status, so the Start button is re-queried with it.
        StartCommand?.RaiseCanExecuteChanged();
    }

    // ----- Device-limit enforcement -----
    /// <summary>
    /// Removes every computer above the active license's MaxDevices cap, keeping the OLDEST
    /// (lowest Id = the ones added/configured first); the newest ones are the ones dropped.
    /// Does nothing when there is no license.
    /// </summary>
    public void EnforceDeviceLimit()
    {
        // A null MaxDevices, meaning no licence is loaded, applies no cap: nothing is removed and
        // nothing is broadcast.
        var max = _license.CurrentLicense?.MaxDevices;
        if (max == null) return;
        var excess = Computers.Count - max.Value;

        // Take the NEWEST machines beyond the cap.
        var victims = Computers.OrderByDescending(c => c.Id).Take(Math.Max(0, excess)).ToList();

        // Excess is clamped at zero, so 8 computers under a cap of 10 yield an empty list. With 12
        // computers under a cap of 10, the two highest Ids are chosen. ToList snapshots them
        // first, because removing from Computers while enumerating it would throw.
        foreach (var pc in victims)
        {
            // Each dropped machine leaves the database, the bound Computers collection and the TCP
            // server's internal list, so all three agree afterwards.
            _db.DeleteComputer(pc.Id);
            Computers.Remove(pc);
            _tcpServer.RemoveComputerFromInternalList(pc.Number);
            AddLog($"[License] Device '{pc.Name}' (PC #{pc.Number}) removed automatically — exceeds license device limit ({max}).");
        }
        // Runs whenever a licence exists, even if nothing was removed. The task is discarded, so
        // this method returns without waiting and does not observe broadcast failures.
        _ = _tcpServer.BroadcastComputerListAsync();
    }

    public bool TaxEnabled
    {
        get => _taxEnabled;
        set { _taxEnabled = value; OnChanged("TaxEnabled"); }
    }

    public decimal SessionTaxRate
    {
        get => _sessionTaxRate;
        set { _sessionTaxRate = value; OnChanged("SessionTaxRate"); }
    }

    public Rennetor.Shared.Models.TaxMode SessionTaxMode
    {
        get => _sessionTaxMode;
        set { _sessionTaxMode = value; OnChanged("SessionTaxMode"); }
    }

    public decimal ProductTaxRate
    {
        get => _productTaxRate;
        set { _productTaxRate = value; OnChanged("ProductTaxRate"); }
    }

    public Rennetor.Shared.Models.TaxMode ProductTaxMode
    {
        get => _productTaxMode;
        set { _productTaxMode = value; OnChanged("ProductTaxMode"); }
    }
    /// <summary>
    /// Only Excluded and Included are offered to the tax mode pickers, in that order.
    /// </summary>
    public Rennetor.Shared.Models.TaxMode[] TaxModeOptions { get; } = new[] { Rennetor.Shared.Models.TaxMode.Excluded, Rennetor.Shared.Models.TaxMode.Included };

    /// <summary>
    /// Each array is filled once with every value of its enum, in declaration order.
    /// </summary>
    public Rennetor.Shared.Models.BackgroundStyle[] BackgroundStyleOptions { get; } = System.Enum.GetValues<Rennetor.Shared.Models.BackgroundStyle>();
    public Rennetor.Shared.Models.ButtonFx[] ButtonFxOptions { get; } = System.Enum.GetValues<Rennetor.Shared.Models.ButtonFx>();
    public Rennetor.Shared.Models.TileFx[] TileFxOptions { get; } = System.Enum.GetValues<Rennetor.Shared.Models.TileFx>();

    /// <summary>
    /// Starts as a default theme and is replaced as a whole by RefreshPreviewTheme. Assigning a new
    /// instance fires the PreviewTheme notification, so bound preview controls re-read every field.
    /// </summary>
    private Rennetor.Shared.Models.ClientThemeConfig _previewTheme = new();
    public Rennetor.Shared.Models.ClientThemeConfig PreviewTheme
    {
        get => _previewTheme;
        set { _previewTheme = value; OnChanged(nameof(PreviewTheme)); }
    }

    /// <summary>
    /// Separate from ThemeGlow. It starts at 22, is not filled by LoadClientThemeFromSettings, and
    /// does not rebuild the preview.
    /// </summary>
    private double _themeGlowLevel = 22;
    public double ThemeGlowLevel
    {
        get => _themeGlowLevel;
        set { _themeGlowLevel = value; OnChanged(nameof(ThemeGlowLevel)); }
    }

    public Rennetor.Shared.Models.BackgroundStyle ThemeBackground
    {
        get => _themeBackground;
        // Most theme setters end with RefreshPreviewTheme, so the preview shows each edit at once.
        set { _themeBackground = value; OnChanged(nameof(ThemeBackground)); RefreshPreviewTheme(); }
    }

    public Rennetor.Shared.Models.BackgroundStyle ThemeSessionBackground
    {
        get => _themeSessionBackground;
        // The session background is not copied into PreviewTheme, so this setter only notifies and
        // leaves the preview as it is.
        set { _themeSessionBackground = value; OnChanged(nameof(ThemeSessionBackground)); }
    }

    public string ThemeAccentColor
    {
        get => _themeAccentColor;
        set { _themeAccentColor = value; OnChanged(nameof(ThemeAccentColor)); RefreshPreviewTheme(); }
    }

    public string ThemeAccentColor2
    {
        get => _themeAccentColor2;
        set { _themeAccentColor2 = value; OnChanged(nameof(ThemeAccentColor2)); RefreshPreviewTheme(); }
    }

    public int ThemeGlow
    {
        get => _themeGlow;
        set { _themeGlow = value; OnChanged(nameof(ThemeGlow)); RefreshPreviewTheme(); }
    }

    public bool ThemePulseGlow
    {
        get => _themePulseGlow;
        set { _themePulseGlow = value; OnChanged(nameof(ThemePulseGlow)); RefreshPreviewTheme(); }
    }

    public double ThemeSpeed
    {
        get => _themeSpeed;
        set { _themeSpeed = value; OnChanged(nameof(ThemeSpeed)); RefreshPreviewTheme(); }
    }

    public bool ThemeScanlines
    {
        get => _themeScanlines;
        set { _themeScanlines = value; OnChanged(nameof(ThemeScanlines)); RefreshPreviewTheme(); }
    }

    public Rennetor.Shared.Models.ButtonFx ThemeButtonFx
    {
        get => _themeButtonFx;
        set { _themeButtonFx = value; OnChanged(nameof(ThemeButtonFx)); RefreshPreviewTheme(); }
    }

    public Rennetor.Shared.Models.TileFx ThemeTileFx
    {
        get => _themeTileFx;
        set { _themeTileFx = value; OnChanged(nameof(ThemeTileFx)); RefreshPreviewTheme(); }
    }

    public string ThemeImagePath
    {
        get => _themeImagePath;
        set { _themeImagePath = value; OnChanged(nameof(ThemeImagePath)); RefreshPreviewTheme(); }
    }

    /// <summary>Server-side stored path of the client background video (empty = none).</summary>
    public string ThemeVideoPath
    {
        get => _themeVideoPath;
        set { _themeVideoPath = value; OnChanged(nameof(ThemeVideoPath)); RefreshPreviewTheme(); }
    }

    /// <summary>Dimming (0-100) applied over the background video.</summary>
    public int ThemeVideoDim
    {
        get => _themeVideoDim;
        set { _themeVideoDim = value; OnChanged(nameof(ThemeVideoDim)); RefreshPreviewTheme(); }
    }

    public string ThemeAllowedAccentColors
    {
        get => _themeAllowedAccentColors;
        // Holds the comma-joined list produced on load. Like the session background, it is not
        // part of the preview.
        set { _themeAllowedAccentColors = value; OnChanged(nameof(ThemeAllowedAccentColors)); }
    }

    private void RefreshPreviewTheme()
    {
        // Copies the current property values into a new config. SessionBackground, ImageChecksum
        // and AllowedAccentColors keep the config's defaults here.
        PreviewTheme = new Rennetor.Shared.Models.ClientThemeConfig
        {
            Background = ThemeBackground,
            AccentColor = ThemeAccentColor,
            AccentColor2 = ThemeAccentColor2,
            Glow = ThemeGlow,
            PulseGlow = ThemePulseGlow,
            Speed = ThemeSpeed,
            Scanlines = ThemeScanlines,
            ButtonFx = ThemeButtonFx,
            TileFx = ThemeTileFx,
            ImagePath = ThemeImagePath,
            VideoPath = ThemeVideoPath,
            VideoDim = ThemeVideoDim,
        };
    }

    private void LoadClientThemeFromSettings()
    {
        // A blank setting and JSON that deserializes to null both yield a default
        // ClientThemeConfig. Malformed JSON is not caught here, so the Newtonsoft exception
        // reaches the caller.
        string tJson = _db.GetSetting("ClientTheme", "");
        var theme = string.IsNullOrWhiteSpace(tJson)
            ? new Rennetor.Shared.Models.ClientThemeConfig()
            : Newtonsoft.Json.JsonConvert.DeserializeObject<Rennetor.Shared.Models.ClientThemeConfig>(tJson) ?? new Rennetor.Shared.Models.ClientThemeConfig();
        
        // Backing fields are written directly instead of through the setters. This avoids a
        // notification and a preview rebuild per field; the single RefreshPreviewTheme at the end
        // builds the preview once from the final values.
        _themeBackground = theme.Background;
        _themeSessionBackground = theme.SessionBackground;
        _themeAccentColor = theme.AccentColor;
        _themeAccentColor2 = theme.AccentColor2;
        _themeGlow = theme.Glow;
        _themePulseGlow = theme.PulseGlow;
        _themeSpeed = theme.Speed;
        _themeScanlines = theme.Scanlines;
        _themeButtonFx = theme.ButtonFx;
        _themeTileFx = theme.TileFx;
        // Settings hold the store-relative filename; resolve to the full local path for the UI (blank if unset).
        _themeImagePath = string.IsNullOrWhiteSpace(theme.ImagePath)
            ? ""
            : System.IO.Path.Combine(Rennetor.Shared.Helpers.AppPaths.ServerData, "BackgroundImages", theme.ImagePath);
        // The checksum is carried over as stored, not recomputed from the file here.
        _themeImageChecksum = theme.ImageChecksum;
        // The video path follows the image rule: a stored filename is joined under
        // BackgroundVideos in the server data folder, and a blank value stays blank.
        _themeVideoPath = string.IsNullOrWhiteSpace(theme.VideoPath)
            ? ""
            : System.IO.Path.Combine(Rennetor.Shared.Helpers.AppPaths.ServerData, "BackgroundVideos", theme.VideoPath);
        _themeVideoDim = theme.VideoDim;
        // The allowed accent colors become one comma-separated string so a single text field can
        // edit them.
        _themeAllowedAccentColors = string.Join(",", theme.AllowedAccentColors);
        RefreshPreviewTheme();
    }

    private static string ComputeFileChecksum(string path)
    {
        // Streams the file through SHA-256 and returns the 32-byte hash as 64 lowercase hex
        // characters. File.OpenRead throws if the file is missing or cannot be opened, and nothing
        // here catches it.
        using var sha = System.Security.Cryptography.SHA256.Create();
        using var stream = System.IO.File.OpenRead(path);
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }

    public Computer? SelectedDevice
    {
        get => _selectedDevice;
        set { 
            // The handler is detached from the previous device before switching. Edits to a
            // deselected device then stop refreshing the command states, and re-selecting the same
            // device does not subscribe twice.
            if (_selectedDevice != null) _selectedDevice.PropertyChanged -= OnSelectedDevicePropertyChanged;
            _selectedDevice = value; 
            if (_selectedDevice != null) _selectedDevice.PropertyChanged += OnSelectedDevicePropertyChanged;
            OnChanged("SelectedDevice"); 
            // SelectedDeviceTypeDefinition is computed from the selected device, so it is
            // re-announced with it.
            OnChanged("SelectedDeviceTypeDefinition"); 
            RemoveDeviceCommand?.RaiseCanExecuteChanged();
            SaveDevicesCommand?.RaiseCanExecuteChanged();
        }
    }

    private void OnSelectedDevicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsInUse is watched. The remove and save commands re-check whether they may run when
        // the selected device's in-use state flips.
        if (e.PropertyName == "IsInUse") { RemoveDeviceCommand?.RaiseCanExecuteChanged(); SaveDevicesCommand?.RaiseCanExecuteChanged(); }
    }

    public DeviceTypeDefinition? SelectedDeviceTypeDefinition
    {
        // Matches on the device type's integer value. It returns null when no device is selected
        // or no definition has that value.
        get => _selectedDevice != null ? DeviceTypeDefinitions.FirstOrDefault(d => d.DeviceTypeInt == (int)_selectedDevice.DeviceType) : null;
        set
        {
            // A null value or a missing device is ignored, so clearing the picker never resets the
            // device's type. The enum and its display name are written together so they stay in
            // step.
            if (_selectedDevice != null && value != null)
            {
                _selectedDevice.DeviceType = (Rennetor.Shared.Models.DeviceType)value.DeviceTypeInt;
                _selectedDevice.DeviceTypeName = value.Name;
                OnChanged("SelectedDeviceTypeDefinition");
            }
        }
    }

    // Selected row in the server "Products" grid.
    public Rennetor.Shared.Models.Product? SelectedProduct
    {
        get => _selectedProduct;
        set { _selectedProduct = value; OnChanged(nameof(SelectedProduct)); }
    }

    public Rennetor.Shared.Models.Employee? SelectedEmployee
    {
        get => _selectedEmployee;
        set
        {
            // Raises every property derived from the selection, so the edit state and the
            // permission editor follow the newly picked row.
            _selectedEmployee = value;
            OnChanged(nameof(SelectedEmployee));
            OnChanged(nameof(HasSelectedEmployee));
            OnChanged(nameof(CanEditSelectedEmployee));
            OnChanged(nameof(PermEditorVisible));
            OnChanged(nameof(PermEditorBlockReason));
            // Re-bind every permission checkbox's Employee reference so Save writes to the new selection.
            foreach (var pi in AllPermItems) pi.Employee = value;
        }
    }
    public bool HasSelectedEmployee => _selectedEmployee != null;

    // Protects staff accounts from being edited by someone holding fewer permissions than they do.
    public bool CanEditSelectedEmployee => CanEditEmployee(_selectedEmployee);

    /// <summary>
    /// The same rule for any row: the Employees grid, Save employees and the group buttons use it
    /// as the permission editor does.
    /// </summary>
    public bool CanEditEmployee(Rennetor.Shared.Models.Employee? emp)
    {
        // No signed-in editor or no row means no editing. Nobody edits their own account through
        // this rule, not even a full-access admin.
        if (_currentEmployee == null || emp == null) return false;
        if (_currentEmployee.Id == emp.Id) return false; // editing own account
        if (_currentEmployee.IsFullAccess) return true;
        if (emp.IsFullAccess) return false; // only a full-access admin may demote an admin
        // Otherwise the editor's own permission sheet is the ceiling.
        var mine = _currentEmployee.Permissions.Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        // Both permission strings are split on commas with empty entries dropped, then put into
        // sets, so order and duplicates do not matter. Matching is case-sensitive, and surrounding
        // spaces are kept as part of a key.
        var theirs = emp.Permissions.Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        // A row is editable only if the editor also holds every one of its keys. With mine =
        // a,b,c, a target of a,c passes and a,d fails. A target with no permissions passes, since
        // the empty set is a subset of any set.
        return theirs.IsSubsetOf(mine);
    }

    /// <summary>
    /// The editor shows only for a selected row that the signed-in employee may edit. The setters
    /// that change its inputs raise PermEditorBlockReason alongside it.
    /// </summary>
    public bool PermEditorVisible => HasSelectedEmployee && CanEditSelectedEmployee;
}
